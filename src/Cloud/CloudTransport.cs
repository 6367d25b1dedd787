/*
 * Defines the data shapes exchanged with the cloud service: tasks, replies from the revision and
 * auth calls, the stored session, and queued saves that can hold a task, work, ledger or reminder
 * command. CloudFailure carries flags that tell callers whether a failure is transient, an invalid
 * login or a conflict. CaptchaProof holds a verification token that can be taken once, for one
 * action and email, within a short time window. Json wraps JavaScriptSerializer, which the other
 * types use for every copy and conversion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;

namespace Misavex.Cloud {
internal sealed class CloudTask {
  public string id, title, notes, status, planned_date, planned_time, due_date, due_time;
  /// <summary>
  /// When deserialized JSON lacks these keys, owner falls back to "self" and schedule_revision to
  /// 1.
  /// </summary>
  public string owner = "self", created_at, updated_at, completed_at;
  public long version, schedule_revision = 1;
  public string matter_id, direct_project_id, origin_meeting_id;
  public Dictionary<string,string> participants = new Dictionary<string,string>();
  public string waiting_person, follow_at, reminder_at, previous_status, previous_waiting, previous_follow, cancel_reason, cancelled_at;
  public int planned_minutes;
  public CloudTask Copy() { return Json.Read<CloudTask>(Json.Write(this)); }
  /// <summary>
  /// Only the basic fields are included; owner, links and participants are left out.
  /// </summary>
  public object Payload() { return new { id, title, notes, status, planned_date, planned_time, due_date, due_time }; }
  /// <summary>
  /// Keeps the first five characters, so "09:30:00" gives "09:30". An empty or null value gives
  /// null, and a value shorter than five characters throws.
  /// </summary>
  public static string Clock(string value) { return String.IsNullOrEmpty(value) ? null : value.Substring(0,5); }
}
internal sealed class RevisionReply { public string account_id; public long revision; }
internal sealed class AuthUser { public string id, email; }
internal sealed class AuthReply { public string access_token, refresh_token; public long expires_in; public AuthUser user; }
internal sealed class Session { public string project, account, email, access_token, refresh_token, status; public long expires_at; public bool remember; }
internal sealed class PendingSave { public string request_id; public long expected_version; public CloudTask task; public WorkCommand command; public LedgerCommand ledger; public ReminderCommand reminder; }
internal sealed class CloudFailure : Exception {
  public readonly bool Transient, AuthInvalid, Conflict;
  public readonly int RetrySeconds;
  public CloudFailure(string message, bool transient = false, bool invalid = false, bool conflict = false, int retrySeconds = 0) : base(message) { Transient = transient; AuthInvalid = invalid; Conflict = conflict; RetrySeconds = retrySeconds; }
}
internal sealed class CaptchaProof : IDisposable {
  private string token; private readonly string action, email; private readonly DateTime issued;
  internal CaptchaProof(string action, string email, string token, DateTime issued) {
    // Accepts only the four listed actions and a non-empty token of at most 2048 characters. The
    // email is normalized through RegistrationEmail.
    if (!new[] { "signup", "resend", "signin", "recovery" }.Contains(action) || String.IsNullOrEmpty(token) || token.Length > 2048) throw new ArgumentException(UiText.T("安全验证结果无效，请重试。"));
    this.action = action; this.email = CloudClient.RegistrationEmail(email); this.token = token; this.issued = issued;
  }
  internal string Consume(string expectedAction, string expectedEmail) {
    // The token is cleared before any check, so the proof can be used once even when the check
    // that follows throws.
    string result = token; token = null;
    // The action must match, and the normalized email must match regardless of case. issued may be
    // at most 5 seconds in the future and at most 3 minutes old.
    if (result == null || action != expectedAction || !String.Equals(email, CloudClient.RegistrationEmail(expectedEmail), StringComparison.OrdinalIgnoreCase) || issued > DateTime.UtcNow.AddSeconds(5) || issued < DateTime.UtcNow.AddMinutes(-3)) throw new CloudFailure(UiText.T("安全验证已失效，请重新验证；输入已保留。"));
    return result;
  }
  public void Dispose() { token = null; }
}
internal static class Json {
  /// <summary>
  /// A new serializer is made on each call, with MaxJsonLength raised to 16777216 characters.
  /// </summary>
  public static string Write(object value) { var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 }; return serializer.Serialize(value); }
  public static T Read<T>(string value) { var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216 }; return serializer.Deserialize<T>(value); }
  /// <summary>
  /// The items of a JSON array; a JSON null gives none.
  /// </summary>
  public static IEnumerable<object> ArrayItems(string value) { return Read<object[]>(value) ?? new object[0]; }
}
}
