using System;

namespace Misavex
{
    /// <summary>
    /// The pages of the sign-in surface (AuthenticationSurface).
    /// </summary>
    internal enum AuthenticationPage { Password, ResetPassword, RecoverPassword, EmailCode, Register, VerifyRegistration }

    /// <summary>
    /// Where the desktop update stands, as the About page and the title-bar badge show it.
    /// </summary>
    internal enum DesktopUpdatePhase { Idle, Checking, Latest, Available, Downloading, Preparing, Ready, DownloadFailed, CheckFailed }

    /// <summary>
    /// The title-bar update badge. None and Hidden are one state: no badge.
    /// </summary>
    internal enum UpdateBadgeState { None, Hidden = None, Available, Downloading, Ready }

    /// <summary>
    /// The part of a week-calendar block being dragged: its top edge, its bottom edge, or the
    /// whole block.
    /// </summary>
    internal enum WeekDragMode { Start, End, Move }

    /// <summary>
    /// Why an account-bound cloud call could not run.
    /// </summary>
    internal enum AccountBindingKind { Offline }

    /// <summary>
    /// The result of a connection probe.
    /// </summary>
    internal enum ConnectionState { Offline, Online }

    /// <summary>
    /// A cloud call that needs a bound account and has none to use.
    /// </summary>
    internal sealed class AccountBindingException : Exception
    {
        internal readonly AccountBindingKind Kind;
        internal AccountBindingException(AccountBindingKind kind) : base(Describe(kind)) { Kind = kind; }
        static string Describe(AccountBindingKind kind)
        {
            switch (kind)
            {
                case AccountBindingKind.Offline: return UiText.T("当前未连接云端，请连接后重试。");
                default: return kind.ToString();
            }
        }
    }

    /// <summary>
    /// A cloud service failure; Danger carries the service's own notice when it sent one.
    /// </summary>
    internal sealed class CloudServiceException : Exception
    {
        internal sealed class Notice { public string code, message; }
        internal readonly Notice Danger;
        internal CloudServiceException(string message, Notice danger = null) : base(message) { Danger = danger; }
    }

    /// <summary>
    /// One state in the Milo frame manifest (manifest.json in Milo.frames.zip). JavaScriptSerializer
    /// binds the public fields by name.
    /// </summary>
    sealed class MiloFrameSpec
    {
        public int count;
        public int frameDurationMs;
        public string label;
        public bool loop;
        public int staticFrame;
    }

    internal sealed class Pair<A, B>
    {
        internal readonly A First;
        internal readonly B Second;
        internal Pair(A first, B second) { First = first; Second = second; }
    }
}
