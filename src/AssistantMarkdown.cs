using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Misavex;
/// <summary>
/// Turns assistant markdown into WPF content. The FlowDocument overload pulls out pipe tables as
/// grid blocks and passes every other run of lines to the TextBlock overload. That overload handles
/// line-level syntax and hands each line's text to Append for inline formatting.
/// </summary>
internal static class AssistantMarkdown
{
    /// <summary>
    /// Hyperlink that swaps in its own automation peer, so UI Automation gets custom offscreen and
    /// geometry answers.
    /// </summary>
    private sealed class InlineLink : Hyperlink
    {
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new InlineLinkPeer(this);
        }
    }
    /// <summary>
    /// Peer that bases the link's offscreen state on the control hosting the text, not on the
    /// link's own layout.
    /// </summary>
    private sealed class InlineLinkPeer : HyperlinkAutomationPeer
    {
        internal InlineLinkPeer(Hyperlink owner) : base(owner)
        {
        }
        protected override bool IsOffscreenCore()
        {
            // Climbs through content elements such as Span, Paragraph and FlowDocument until it
            // reaches the first element that is not content, which is the hosting control.
            DependencyObject root = LogicalTreeHelper.GetParent(Owner);
            while (root is FrameworkContentElement parent)
            {
                root = LogicalTreeHelper.GetParent(parent);
            }
            // If the climb ends at null, at something other than a UIElement, or at a hidden host,
            // the link counts as offscreen.
            if (root is not UIElement element || !element.IsVisible)
            {
                return true;
            }
            // Otherwise the host's own peer decides; if no peer is created, the result is false.
            var peer = UIElementAutomationPeer.CreatePeerForElement(element);
            return peer != null && peer.IsOffscreen();
        }
        protected override Rect GetBoundingRectangleCore()
        {
            // An empty rectangle and a NaN point mean the link reports no geometry of its own.
            return Rect.Empty;
        }
        protected override Point GetClickablePointCore()
        {
            return new Point(double.NaN, double.NaN);
        }
    }
    /// <summary>
    /// Up to three leading spaces, then 1–6 hashes, then the text. An optional closing run of
    /// hashes is left out of group 2, so "## Title ##" gives "##" and "Title".
    /// </summary>
    private static readonly Regex Heading = new(@"^ {0,3}(#{1,6})[ \t]+(.+?)(?:[ \t]+#+[ \t]*)?$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the leading whitespace and group 2 the number, which only ordered items have.
    /// Group 3 is the item text, so "  3) x" gives "  ", "3" and "x".
    /// </summary>
    private static readonly Regex ListItem = new(@"^(\s*)(?:[-+*]|(\d{1,9})[.)])[ \t]+(.*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is a run of three or more backticks or tildes. Group 2 is the rest of the line,
    /// which may contain neither character.
    /// </summary>
    private static readonly Regex Fence = new(@"^ {0,3}(`{3,}|~{3,})([^`~]*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Group 1 is the text after "&gt;" and one optional space or tab.
    /// </summary>
    private static readonly Regex Quote = new(@"^ {0,3}>[ \t]?(.*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Three or more of the same character (*, - or _), with whitespace allowed between them.
    /// </summary>
    private static readonly Regex Rule = new(@"^ {0,3}(?:\*\s*){3,}$|^ {0,3}(?:-\s*){3,}$|^ {0,3}(?:_\s*){3,}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Scans lines for pipe tables outside fences and renders each table as its own block. Each
    /// unbroken run of other lines is buffered in body and becomes one Paragraph.
    /// </summary>
    internal static void Apply(FlowDocument document, string markdown, bool streaming = false)
    {
        document.Blocks.Clear();
        // CRLF and a lone CR each become a single line break, and null input counts as empty.
        string[] lines = (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var body = new List<string>();
        // Holds the opening fence marker while inside a fenced block and null otherwise, so table
        // rows are never detected inside code.
        string fence = null;
        // Renders the buffered lines through the TextBlock overload, then moves the inlines into a
        // new Paragraph. An inline can belong to only one collection, so each is removed from the
        // host before it is added.
        Action flush = () =>
        {
            if (body.Count == 0)
            {
                return;
            }
            var host = new TextBlock();
            // Trimming '\n' drops blank lines at the edges of the run, such as the blank line
            // before a table.
            Apply(host, string.Join("\n", body).Trim('\n'), streaming);
            var paragraph = new Paragraph { Margin = new Thickness(0) };
            while (host.Inlines.FirstInline is { } inline)
            {
                host.Inlines.Remove(inline);
                paragraph.Inlines.Add(inline);
            }
            document.Blocks.Add(paragraph);
            body.Clear();
        };
        for (int i = 0; i < lines.Length; i++)
        {
            var fenceMatch = Fence.Match(lines[i]);
            // A fence line opens a block when none is open. It closes the block only if it uses
            // the same character, is at least as long and has no info text; after "````", a "```"
            // line stays inside. Fence lines stay in body so the TextBlock overload tracks them as
            // well.
            if (fenceMatch.Success && (fence == null || (fenceMatch.Groups[1].Value[0] == fence[0] && fenceMatch.Groups[1].Length >= fence.Length && string.IsNullOrWhiteSpace(fenceMatch.Groups[2].Value))))
            {
                fence = fence == null ? fenceMatch.Groups[1].Value : null;
                body.Add(lines[i]);
                continue;
            }
            // The current line is treated as the header row and the next line as the delimiter
            // row.
            string[] headerCells = Cells(lines[i]);
            string[] separatorCells = i + 1 < lines.Length ? Cells(lines[i + 1]) : new string[0];
            // The header needs 2 to 10 cells and the delimiter row the same count. Each delimiter
            // cell must look like "---", ":---", "---:" or ":---:".
            if (fence == null && headerCells.Length > 1 && headerCells.Length <= 10 && separatorCells.Length == headerCells.Length && separatorCells.All(s => Regex.IsMatch(s, @"^:?-{3,}:?$")))
            {
                // Pending text is emitted first so blocks keep their document order.
                flush();
                var rows = new List<string[]> { headerCells };
                // Skips the header and delimiter lines, then reads rows until a row's cell count
                // differs or 101 rows are held (the header plus 100).
                for (i += 2; i < lines.Length && rows.Count < 101; i++)
                {
                    string[] cellsInRow = Cells(lines[i]);
                    if (cellsInRow.Length != headerCells.Length)
                    {
                        break;
                    }
                    rows.Add(cellsInRow);
                }
                // Whether the loop ends by break, by the row cap or at the end of input, i points
                // at the first line not consumed. Stepping back lets the outer increment land on
                // that line.
                i--;
                document.Blocks.Add(RenderTable(rows, separatorCells, streaming));
                continue;
            }
            body.Add(lines[i]);
        }
        flush();
        // Ensures at least one block, even for empty input.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph { Margin = new Thickness(0) });
        }
    }
    /// <summary>
    /// Builds one cell per row and column in row-major order, which AddCell and PlainText depend
    /// on.
    /// </summary>
    private static AssistantMarkdownTable RenderTable(List<string[]> rows, string[] separators, bool streaming)
    {
        var table = new AssistantMarkdownTable(rows.Count, separators.Length);
        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < separators.Length; c++)
            {
                string alignment = separators[c];
                // A trailing colon means right alignment and colons on both ends mean center;
                // anything else is left.
                var paragraph = new Paragraph
                {
                    Margin = new Thickness(0),
                    TextAlignment = alignment.EndsWith(":") ? alignment.StartsWith(":") ? TextAlignment.Center : TextAlignment.Right : TextAlignment.Left
                };
                // Cells get only inline parsing, so headings, quotes and list markers inside a
                // cell stay literal.
                Append(paragraph.Inlines, rows[r][c], streaming, 0);
                table.AddCell(paragraph, r, c);
            }
        }
        return table;
    }
    /// <summary>
    /// Splits a row on pipes that are neither escaped nor inside backtick code. Escapes keep their
    /// backslash here, and Append removes it later. "| a | `b|c` |" gives "a" and "`b|c`".
    /// </summary>
    private static string[] Cells(string line)
    {
        // A line without a pipe yields no cells, so it can never pass the table check, which needs
        // more than one cell.
        if (string.IsNullOrWhiteSpace(line) || !line.Contains("|"))
        {
            return new string[0];
        }
        var cells = new List<string>();
        var text = new StringBuilder();
        bool code = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\\' && i + 1 < line.Length)
            {
                text.Append(c);
                text.Append(line[++i]);
                continue;
            }
            if (c == '`')
            {
                code = !code;
            }
            if (c == '|' && !code)
            {
                cells.Add(text.ToString().Trim());
                text.Clear();
            }
            else
            {
                text.Append(c);
            }
        }
        cells.Add(text.ToString().Trim());
        // One empty cell is removed from each end, covering the outer pipes.
        if (cells.Count > 0 && cells[0] == "")
        {
            cells.RemoveAt(0);
        }
        if (cells.Count > 0 && cells[cells.Count - 1] == "")
        {
            cells.RemoveAt(cells.Count - 1);
        }
        return cells.ToArray();
    }
    /// <summary>
    /// Renders one Span per line, or a monospaced Run inside fences, with LineBreaks between lines.
    /// </summary>
    internal static void Apply(TextBlock target, string markdown, bool streaming = false)
    {
        target.Inlines.Clear();
        // Set once a line has been emitted, so every later line is preceded by a LineBreak and the
        // first is not.
        bool first = false;
        string fence = null;
        string[] lines = (markdown ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (string text in lines)
        {
            var fenceMatch = Fence.Match(text);
            // Fence lines produce nothing, not even a line break.
            if (fenceMatch.Success && (fence == null || (fenceMatch.Groups[1].Value[0] == fence[0] && fenceMatch.Groups[1].Length >= fence.Length && string.IsNullOrWhiteSpace(fenceMatch.Groups[2].Value))))
            {
                fence = fence == null ? fenceMatch.Groups[1].Value : null;
                continue;
            }
            if (first)
            {
                target.Inlines.Add(new LineBreak());
            }
            first = true;
            if (fence != null)
            {
                // Inside a fence the raw line is shown without inline parsing.
                target.Inlines.Add(Code(text));
                continue;
            }
            string body = text;
            var result = new Span();
            // All three patterns are matched up front but checked in a fixed order: heading,
            // quote, rule, list. So "- - -" becomes a rule even though ListItem also matches it.
            Match headingMatch = Heading.Match(body), quoteMatch = Quote.Match(body), itemMatch = ListItem.Match(body);
            if (headingMatch.Success)
            {
                result.FontWeight = FontWeights.SemiBold;
                // Levels 1–2 get size 18 and levels 3–6 size 14.
                result.FontSize = headingMatch.Groups[1].Length <= 2 ? 18 : 14;
                body = headingMatch.Groups[2].Value;
            }
            else if (quoteMatch.Success)
            {
                result.Foreground = UiTheme.Brush("#6E82A1");
                result.Inlines.Add(new Run("│  "));
                body = quoteMatch.Groups[1].Value;
            }
            else if (Rule.IsMatch(body))
            {
                result.Foreground = UiTheme.Brush("#6E82A1");
                result.Inlines.Add(new Run("────────────"));
                target.Inlines.Add(result);
                continue;
            }
            else if (itemMatch.Success)
            {
                // Tabs expand to four spaces. Ordered items keep their number but always show ".",
                // so "2) x" displays as "2.  x"; other items show a bullet.
                string indent = itemMatch.Groups[1].Value.Replace("\t", "    ");
                result.Inlines.Add(new Run(indent + (itemMatch.Groups[2].Success ? itemMatch.Groups[2].Value + ".  " : "•  ")));
                body = itemMatch.Groups[3].Value;
                // A leading "[ ] " or "[x] " (any case) becomes a checkbox glyph and is cut from
                // the text.
                if (body.StartsWith("[ ] "))
                {
                    result.Inlines.Add(new Run("☐  "));
                    body = body.Substring(4);
                }
                else if (body.StartsWith("[x] ", StringComparison.OrdinalIgnoreCase))
                {
                    result.Inlines.Add(new Run("☑  "));
                    body = body.Substring(4);
                }
            }
            Append(result.Inlines, body, streaming, 0);
            target.Inlines.Add(result);
        }
    }
    private static Run Code(string text)
    {
        return new Run(text) { FontFamily = new FontFamily("Consolas"), Background = UiTheme.Brush("#F4F6FA") };
    }
    /// <summary>
    /// Returns the first occurrence of the marker at or after from that is preceded by an even
    /// number of backslashes, or -1 if there is none. In "a\*b*" the escaped star is skipped.
    /// </summary>
    private static int Closing(string text, string marker, int from)
    {
        int p = from;
        while ((p = text.IndexOf(marker, p, StringComparison.Ordinal)) >= 0)
        {
            int slashes = 0;
            for (int j = p - 1; j >= 0 && text[j] == '\\'; j--)
            {
                slashes++;
            }
            if (slashes % 2 == 0)
            {
                return p;
            }
            p += marker.Length;
        }
        return -1;
    }
    /// <summary>
    /// Parses escapes, code spans, http(s) links, emphasis and strikethrough into output. Nested
    /// content recurses with depth + 1, and past depth 8 the text is added as-is.
    /// </summary>
    private static void Append(InlineCollection output, string text, bool streaming, int depth)
    {
        if (depth > 8)
        {
            output.Add(new Run(text));
            return;
        }
        var plain = new StringBuilder();
        Action Flush = () =>
        {
            if (plain.Length > 0)
            {
                output.Add(new Run(plain.ToString()));
                plain.Clear();
            }
        };
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            // A backslash before one of the listed punctuation characters outputs that character
            // literally.
            if (c == '\\' && i + 1 < text.Length && "\\`*_{}[]()#+-.!>~|".IndexOf(text[i + 1]) >= 0)
            {
                plain.Append(text[i + 1]);
                i += 2;
                continue;
            }
            if (c == '`')
            {
                int ticks = 1;
                while (i + ticks < text.Length && text[i + ticks] == '`')
                {
                    ticks++;
                }
                string fence = new string('`', ticks);
                // The code span closes at the next unescaped run of the same backticks. If none is
                // found, the backtick falls through as plain text.
                int end = Closing(text, fence, i + ticks);
                if (end >= 0)
                {
                    Flush();
                    output.Add(Code(text.Substring(i + ticks, end - i - ticks)));
                    i = end + ticks;
                    continue;
                }
            }
            // A bracket directly after "!" is not a link opener, so image syntax stays literal.
            if (c == '[' && (i == 0 || text[i - 1] != '!'))
            {
                int split = Closing(text, "]", i + 1);
                // The closing bracket must be followed immediately by "(".
                if (split < 0 || split + 1 >= text.Length || text[split + 1] != '(')
                {
                    split = -1;
                }
                int close = split < 0 ? -1 : text.IndexOf(')', split + 2);
                // Needs a non-empty label, a non-empty target and an absolute http or https URI.
                // Otherwise "[" is plain text, so "[a](b)" stays literal.
                if (split > i + 1 && close > split + 2 && Uri.TryCreate(text.Substring(split + 2, close - split - 2), UriKind.Absolute, out Uri target) && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
                {
                    Flush();
                    // The empty decoration collection removes the default underline. The tooltip
                    // shows the label and the host.
                    var link = new InlineLink { NavigateUri = target, ToolTip = text.Substring(i + 1, split - i - 1) + "\n" + target.Host, Foreground = UiTheme.Brush("#6E82A1"), TextDecorations = new TextDecorationCollection(), FontSize = 12 };
                    link.MouseEnter += (s, e) => link.Foreground = UiTheme.AccentInk;
                    link.MouseLeave += (s, e) => link.Foreground = UiTheme.Brush("#6E82A1");
                    // The label is parsed with streaming off, so an unclosed marker inside it
                    // stays literal.
                    Append(link.Inlines, text.Substring(i + 1, split - i - 1), false, depth + 1);
                    link.RequestNavigate += (s, e) =>
                    {
                        // Marks navigation as handled and opens the address through the shell. If
                        // starting the process fails, an information dialog is shown, owned by the
                        // link's window.
                        e.Handled = true;
                        try
                        {
                            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                        }
                        catch
                        {
                            DotoDialog.Show(Window.GetWindow(link), UiText.T("链接未能打开，请检查系统默认浏览器。"), UiText.T("打开链接"), MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    };
                    output.Add(link);
                    i = close + 1;
                    continue;
                }
            }
            string marker = null;
            // Longest marker first: three characters give bold italic, "**" or "__" bold, "~~"
            // strikethrough, and a single "*" or "_" italic.
            if (i + 3 <= text.Length && (text.Substring(i, 3) == "***" || text.Substring(i, 3) == "___"))
            {
                marker = text.Substring(i, 3);
            }
            else if (i + 2 <= text.Length && (text.Substring(i, 2) == "**" || text.Substring(i, 2) == "__" || text.Substring(i, 2) == "~~"))
            {
                marker = text.Substring(i, 2);
            }
            else if (c == '*' || c == '_')
            {
                marker = c.ToString();
            }
            // An underscore right after a letter or digit opens nothing, so in "a_b_c" the
            // underscores stay literal.
            if (marker != null && !(c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1])))
            {
                int end = Closing(text, marker, i + marker.Length);
                // While streaming, an unclosed marker formats the rest of the text, so emphasis
                // still arriving shows formatted. Otherwise an empty or unclosed span leaves the
                // marker as plain text.
                bool openEnded = end < 0 && streaming;
                if (end > i + marker.Length || openEnded)
                {
                    Flush();
                    var span = new Span();
                    if (marker == "~~")
                    {
                        span.TextDecorations = TextDecorations.Strikethrough;
                    }
                    else
                    {
                        if (marker.Length >= 2)
                        {
                            span.FontWeight = FontWeights.Bold;
                        }
                        if (marker.Length == 1 || marker.Length == 3)
                        {
                            span.FontStyle = FontStyles.Italic;
                        }
                    }
                    Append(span.Inlines, text.Substring(i + marker.Length, (openEnded ? text.Length : end) - i - marker.Length), streaming, depth + 1);
                    output.Add(span);
                    // Continues after the closing marker, or at the end when the span was
                    // open-ended.
                    i = openEnded ? text.Length : end + marker.Length;
                    continue;
                }
            }
            plain.Append(c);
            i++;
        }
        Flush();
    }
}
/// <summary>
/// Table block: a bordered Grid where each cell is a read-only RichTextBox. Cells must be added
/// row-major, because PlainText finds them at r * columns + c.
/// </summary>
internal sealed class AssistantMarkdownTable : BlockUIContainer
{
    private readonly Grid grid;
    private readonly Brush borderBrush;
    private readonly List<RichTextBox> cells;
    internal IReadOnlyList<RichTextBox> Cells => cells;
    internal AssistantMarkdownTable(int rows, int columns)
    {
        grid = new Grid();
        borderBrush = UiTheme.Brush("#DCE3EE");
        cells = new List<RichTextBox>();
        Margin = new Thickness(0, 8, 0, 14);
        for (int i = 0; i < rows; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        for (int i = 0; i < columns; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
        }
        Child = new Border { BorderBrush = borderBrush, BorderThickness = new Thickness(1), Child = grid };
    }
    internal void AddCell(Paragraph paragraph, int row, int column)
    {
        // The header row is semibold on a shaded background, and body rows are normal and
        // transparent.
        paragraph.FontWeight = row == 0 ? FontWeights.SemiBold : FontWeights.Normal;
        var document = new FlowDocument(paragraph) { PagePadding = new Thickness(0), LineHeight = 20 };
        var text = new RichTextBox(document) { IsTabStop = false };
        AssistantMessageText.ConfigureReadOnly(text);
        var border = new Border
        {
            Child = text,
            Padding = new Thickness(10, 8, 10, 8),
            Background = row == 0 ? UiTheme.Brush("#F4F6FA") : Brushes.Transparent,
            BorderBrush = borderBrush,
            BorderThickness = new Thickness(0, 0, column == grid.ColumnDefinitions.Count - 1 ? 0 : 1, row == grid.RowDefinitions.Count - 1 ? 0 : 1)
        };
        Grid.SetRow(border, row);
        Grid.SetColumn(border, column);
        grid.Children.Add(border);
        cells.Add(text);
    }
    /// <summary>
    /// Copies the table as text, with cells separated by tabs and rows by newlines. Line breaks
    /// that TextRange adds at the end of each cell are trimmed.
    /// </summary>
    internal string PlainText
    {
        get
        {
            int columns = grid.ColumnDefinitions.Count;
            var rows = new string[grid.RowDefinitions.Count];
            for (int r = 0; r < rows.Length; r++)
            {
                var values = new string[columns];
                for (int c = 0; c < columns; c++)
                {
                    FlowDocument document = cells[r * columns + c].Document;
                    values[c] = new TextRange(document.ContentStart, document.ContentEnd).Text.TrimEnd('\r', '\n');
                }
                rows[r] = string.Join("\t", values);
            }
            return string.Join(Environment.NewLine, rows);
        }
    }
}
