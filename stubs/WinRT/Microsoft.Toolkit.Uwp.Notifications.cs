// Stand-in for the part of Microsoft.Toolkit.Uwp.Notifications (7.1.3) that DesktopNotifications
// (DesktopNotifications.cs) calls. The package does not restore for .NET Framework here (its dependency
// Microsoft.Windows.SDK.Contracts is not served). The builder and the argument parser do their real
// work (the launch string "key=value;key=value" with %25 / %3B / %3D escapes, and the toast XML),
// but there is no Windows notification center: Show displays nothing and no activation arrives.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; private set; }
    }

    public static class ToastNotificationManagerCompat
    {
        public static event OnActivated OnActivated;
        public static ToastNotifierCompat CreateToastNotifier() { return new ToastNotifierCompat(); }
    }

    public class ToastNotifierCompat
    {
        internal ToastNotifierCompat() { }
        /// <summary>
        /// This stub always reports Enabled, whereas the toolkit returns the app's actual setting,
        /// which can be disabled by the user, the app or group policy.
        /// </summary>
        public NotificationSetting Setting { get { return NotificationSetting.Enabled; } }
        public void Show(ToastNotification notification)
        {
            if (notification == null) throw new ArgumentNullException("notification");
        }
    }

    public sealed class ToastArguments
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public static ToastArguments Parse(string toastArgumentsStr)
        {
            var result = new ToastArguments();
            if (string.IsNullOrWhiteSpace(toastArgumentsStr)) return result;
            foreach (var pair in toastArgumentsStr.Split(';'))
            {
                if (pair.Length == 0) continue;
                int equals = pair.IndexOf('=');
                if (equals < 0) result.values[Decode(pair)] = null;
                else result.values[Decode(pair.Substring(0, equals))] = Decode(pair.Substring(equals + 1));
            }
            return result;
        }
        public bool Contains(string key) { return values.ContainsKey(key); }
        public string this[string key] { get { return values[key]; } }
        internal static string Encode(string value) { return (value ?? "").Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D"); }
        static string Decode(string value) { return value.Replace("%3D", "=").Replace("%3B", ";").Replace("%25", "%"); }
    }

    public class ToastContentBuilder
    {
        readonly List<KeyValuePair<string, string>> arguments = new List<KeyValuePair<string, string>>();
        readonly List<string> texts = new List<string>();
        public ToastContentBuilder AddArgument(string key, string value)
        {
            if (key == null) throw new ArgumentNullException("key");
            arguments.RemoveAll(a => a.Key == key);
            arguments.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }
        public ToastContentBuilder AddText(string text)
        {
            texts.Add(text ?? "");
            return this;
        }
        public ToastContent GetToastContent()
        {
            var launch = new StringBuilder();
            foreach (var a in arguments)
            {
                if (launch.Length > 0) launch.Append(';');
                launch.Append(ToastArguments.Encode(a.Key)).Append('=').Append(ToastArguments.Encode(a.Value));
            }
            return new ToastContent(launch.ToString(), texts.ToArray());
        }
    }

    public class ToastContent
    {
        readonly string launch;
        readonly string[] texts;
        internal ToastContent(string launch, string[] texts) { this.launch = launch; this.texts = texts; }
        public XmlDocument GetXml()
        {
            var xml = new XmlDocument();
            var toast = xml.CreateElement("toast");
            toast.SetAttribute("launch", launch);
            xml.AppendChild(toast);
            var binding = xml.CreateElement("binding");
            binding.SetAttribute("template", "ToastGeneric");
            toast.AppendChild(xml.CreateElement("visual")).AppendChild(binding);
            foreach (var text in texts) binding.AppendChild(xml.CreateElement("text")).InnerText = text;
            return xml;
        }
    }
}
