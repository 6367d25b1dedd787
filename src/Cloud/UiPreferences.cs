/*
 * Holds an account id, a version number and a language preference defaulting to "system".
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Misavex.Cloud {
    internal sealed class UiPreferences {
        public string account_id;
        public long version;
        public string language = "system";
    }
}
