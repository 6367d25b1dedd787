// Stand-in for the WinRT type Windows.Foundation.TypedEventHandler, which the notification stand-ins
// (Windows.UI.Notifications.cs) raise their events through. The real type comes from the Windows SDK
// contracts, which can't be restored here. Only what DesktopNotifications (DesktopNotifications.cs) names.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}
