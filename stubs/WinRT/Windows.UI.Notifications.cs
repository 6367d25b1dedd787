// Stand-in for the WinRT toast types in Windows.UI.Notifications, as DesktopNotifications
// (DesktopNotifications.cs) uses them. There is no Windows notification center here: a toast built with these
// types is shown nowhere. Only the members the code calls.
using System;
using Windows.Foundation;

namespace Windows.UI.Notifications
{
    public enum NotificationSetting { Enabled, DisabledForApplication, DisabledForUser, DisabledByGroupPolicy, DisabledByManifest }

    public sealed class ToastNotification
    {
        public ToastNotification(System.Xml.XmlDocument content)
        {
            if (content == null) throw new ArgumentNullException("content");
        }
        public string Tag { get; set; }
        public string Group { get; set; }
        public DateTimeOffset? ExpirationTime { get; set; }
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;
    }

    public sealed class ToastFailedEventArgs
    {
        public Exception ErrorCode { get; private set; }
    }
}
