using System;

namespace Misavex
{
    /// <summary>
    /// The Milo character is shown when its frames are embedded and their manifest reads
    /// (MiloFrames throws on first use otherwise); without them the assistant page shows its plain
    /// brand lead.
    /// </summary>
    static class MiloFeature
    {
        static readonly Lazy<bool> enabled = new Lazy<bool>(delegate
        {
            try { return MiloFrames.Manifest != null; }
            catch { return false; }
        });

        internal static bool Enabled { get { return enabled.Value; } }
    }

    /// <summary>
    /// An at-sign typed in the assistant composer. Start is where the sign lands: the selection it
    /// replaces, read before the sign is inserted.
    /// </summary>
    sealed class AssistantSkillMention
    {
        internal readonly int Start;

        AssistantSkillMention(int start) { Start = start; }

        internal static AssistantSkillMention At(string text, int selectionStart, int selectionLength)
        {
            return new AssistantSkillMention(Math.Max(0, Math.Min(selectionStart, (text ?? "").Length)));
        }

        /// <summary>
        /// The query is the text between the sign and the caret. The mention no longer reads once
        /// the sign is gone, the caret leaves it, text is selected, or the query holds a space or a
        /// line break.
        /// </summary>
        internal bool Read(string text, int caret, int selectionLength, out string query)
        {
            query = null;
            text = text ?? "";
            if (selectionLength != 0 || Start >= text.Length || (text[Start] != '@' && text[Start] != '＠') || caret <= Start || caret > text.Length) return false;
            string typed = text.Substring(Start + 1, caret - Start - 1);
            foreach (char c in typed) if (char.IsWhiteSpace(c)) return false;
            query = typed;
            return true;
        }
    }
}
