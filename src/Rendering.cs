/*
 * Shows assistant replies in a read-only RichTextBox built from markdown or plain text. Each
 * content change rebuilds the whole FlowDocument, then carries any selection, and a focused table
 * cell, over to the new document. Tables are flattened through their own PlainText, both for the
 * PlainText property and for copying. AssistantCitationText turns http(s) links into numbered 〔n〕
 * links and gathers a source list. AssistantImageTile is a clickable image sized to its bitmap's
 * aspect ratio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Misavex {

sealed class AssistantMessageText : RichTextBox {
  /// <summary>
  /// The source field starts null, so this empty SetContent call is not skipped and installs a
  /// styled empty document.
  /// </summary>
  internal AssistantMessageText() {
    ConfigureReadOnly(this);
    DataObject.AddSettingDataHandler(this, SetTableCopyData);
    CommandManager.AddPreviewExecutedHandler(this, SelectReplyFromCell);
    SetContent("");
  }
  /// <summary>
  /// Static, so any RichTextBox can get this look; IsDocumentEnabled keeps embedded elements
  /// interactive while editing is off.
  /// </summary>
  internal static void ConfigureReadOnly(RichTextBox text) {
    text.IsReadOnly = true;
    text.IsDocumentEnabled = true;
    text.IsReadOnlyCaretVisible = false;
    text.IsUndoEnabled = false;
    text.BorderThickness = text.Padding = new Thickness(0);
    text.MinWidth = text.MinHeight = 0;
    text.Background = Brushes.Transparent;
    text.Foreground = UiTheme.Brush("#35435A");
    text.FontSize = 14;
    text.VerticalScrollBarVisibility = text.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
    text.FocusVisualStyle = null;
    text.ContextMenu = null;
    text.Cursor = Cursors.IBeam;
    AutomationProperties.SetIsOffscreenBehavior(text, IsOffscreenBehavior.FromClip);
  }
  /// <summary>
  /// Uses table-aware text when a table exists, else plain TextRange text; the final paragraph's
  /// trailing line breaks are trimmed.
  /// </summary>
  internal string PlainText {
    get {
      TextPointer start = Document.ContentStart, end = Document.ContentEnd;
      return (TextWithTables(start, end) ?? new TextRange(start, end).Text).TrimEnd('\r', '\n');
    }
  }
  internal void SelectText(int start, int end) {
    Selection.Select(At(Document, start), At(Document, end));
  }
  /// <summary>
  /// Binary search for the first symbol offset whose preceding text reaches textOffset characters;
  /// symbol offsets also count element tags, so the two scales differ.
  /// </summary>
  static TextPointer At(FlowDocument document, int textOffset) {
    int low = 0, high = document.ContentStart.GetOffsetToPosition(document.ContentEnd);
    while (low < high) {
      int middle = (low + high) / 2;
      TextPointer position = document.ContentStart.GetPositionAtOffset(middle);
      if (new TextRange(document.ContentStart, position).Text.Length < textOffset) low = middle + 1; else high = middle;
    }
    return document.ContentStart.GetPositionAtOffset(low).GetInsertionPosition(LogicalDirection.Forward) ?? document.ContentEnd;
  }
  /// <summary>
  /// Returns early when text and flags are unchanged; otherwise records the active selection,
  /// builds a fresh document and restores it, matching a table cell by its index.
  /// </summary>
  internal void SetContent(string text, bool isMarkdown = true, bool isStreaming = false) {
    text = text ?? "";
    if (source == text && markdown == isMarkdown && streaming == isStreaming) return;
    var cells = TableCells(Document).ToList();
    int cell = cells.FindIndex(cellBox => cellBox.IsKeyboardFocusWithin);
    bool cellFocused = cell >= 0;
    // A cell's own selection is only used when no cell has focus and the reply has nothing
    // selected.
    if (!cellFocused && Selection.IsEmpty) cell = cells.FindIndex(cellBox => !cellBox.Selection.IsEmpty);
    var target = cell < 0 ? this : cells[cell];
    var snapshot = cellFocused || !target.Selection.IsEmpty ? new SelectionSnapshot(target) : null;
    var document = new FlowDocument {PagePadding = new Thickness(0), FontSize = 14, LineHeight = 20, FontFamily = FontFamily,
      Foreground = Foreground, TextAlignment = TextAlignment.Left};
    if (isMarkdown) AssistantMarkdown.Apply(document, text, isStreaming);
    else document.Blocks.Add(new Paragraph(new Run(text)) {Margin = new Thickness(0)});
    Document = document; source = text; markdown = isMarkdown; streaming = isStreaming;
    if (snapshot == null) return;
    var restored = cell < 0 ? this : TableCells(document).ElementAtOrDefault(cell);
    // If the new document has fewer cells, the old index finds nothing and the selection is
    // dropped.
    if (restored == null) return;
    if (cellFocused) restored.Focus();
    snapshot.Restore(restored);
  }
  static IEnumerable<RichTextBox> TableCells(FlowDocument document) {
    return document.Blocks.OfType<AssistantMarkdownTable>().SelectMany(table => table.Cells);
  }
  /// <summary>
  /// Select All inside a cell would cover only that cell; this selects the whole reply instead.
  /// </summary>
  void SelectReplyFromCell(object sender, ExecutedRoutedEventArgs e) {
    if (e.Command != ApplicationCommands.SelectAll || !TableCells(Document).Any(cell => cell.IsKeyboardFocusWithin)) return;
    e.Handled = true; Focus(); SelectAll();
  }
  void SetTableCopyData(object sender, DataObjectSettingDataEventArgs e) {
    // Copies raised by nested cell boxes are ignored; a null result means no table is selected, so
    // default text stays.
    if (!ReferenceEquals(e.OriginalSource, this)) return;
    string plain = TextWithTables(Selection.Start, Selection.End); if (plain == null) return;
    e.DataObject.SetData(DataFormats.UnicodeText, plain, true); e.CancelCommand();
  }
  /// <summary>
  /// Appends the text between overlapping top-level tables and each table's whole PlainText, even
  /// when only part is in range. Returns null when no table overlaps.
  /// </summary>
  string TextWithTables(TextPointer start, TextPointer end) {
    StringBuilder result = null;
    var offset = start;
    foreach (AssistantMarkdownTable table in Document.Blocks.OfType<AssistantMarkdownTable>()) {
      if (table.ContentStart.CompareTo(end) >= 0 || table.ContentEnd.CompareTo(start) <= 0) continue;
      if (result == null) result = new StringBuilder();
      if (offset.CompareTo(table.ElementStart) < 0)
        result.Append(new TextRange(offset, table.ElementStart).Text);
      if (result.Length > 0 && result[result.Length - 1] != '\n') result.AppendLine();
      result.Append(table.PlainText);
      offset = table.ElementEnd;
      // A newline follows a table only when more of the range comes after it.
      if (offset.CompareTo(end) < 0) result.AppendLine();
    }
    if (result == null) return null;
    if (offset.CompareTo(end) < 0) result.Append(new TextRange(offset, end).Text);
    return result.ToString();
  }
  protected override Size MeasureOverride(Size constraint) {
    // Caps width at the widest unwrapped line plus 12, at least 8; a 50-unit line gives 62 when
    // more room exists.
    if (ShrinkToContent) {
      var formatted = new FormattedText(PlainText, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
        new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, Foreground,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);
      constraint.Width = Math.Min(constraint.Width, Math.Max(8, formatted.WidthIncludingTrailingWhitespace + 12));
    }
    return base.MeasureOverride(constraint);
  }
  internal bool ShrinkToContent;
  string source; bool markdown, streaming;
  /// <summary>
  /// Scrolling is disabled here, so the wheel is swallowed and re-raised as a bubbling MouseWheel
  /// on the parent.
  /// </summary>
  protected override void OnPreviewMouseWheel(MouseWheelEventArgs e) {
    var parent = Parent as UIElement;
    if (parent == null) {
      base.OnPreviewMouseWheel(e);
      return;
    }
    e.Handled = true;
    parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
      RoutedEvent = Mouse.MouseWheelEvent, Source = this
    });
  }

  // Collapsed streaming links change document length, so the live selection is
  // restored by symbol offset first and by text offset as a fallback.
  sealed class SelectionSnapshot {
    /// <summary>
    /// Symbol offsets count element tags, text offsets only characters; the selected text checks
    /// the first restore attempt.
    /// </summary>
    readonly int startSymbol, endSymbol, startText, endText;
    readonly string selected;
    internal SelectionSnapshot(RichTextBox box) {
      var start = box.Document.ContentStart;
      startSymbol = start.GetOffsetToPosition(box.Selection.Start);
      endSymbol = start.GetOffsetToPosition(box.Selection.End);
      startText = new TextRange(start, box.Selection.Start).Text.Length;
      endText = new TextRange(start, box.Selection.End).Text.Length;
      selected = box.Selection.Text;
    }
    /// <summary>
    /// Offsets are clamped to the new length; if symbol offsets reproduce the same text they stand,
    /// else text offsets are mapped through At.
    /// </summary>
    internal void Restore(RichTextBox box) {
      var document = box.Document;
      var start = document.ContentStart;
      int limit = start.GetOffsetToPosition(document.ContentEnd);
      box.Selection.Select(start.GetPositionAtOffset(Math.Min(startSymbol, limit)),
        start.GetPositionAtOffset(Math.Min(endSymbol, limit)));
      if (box.Selection.Text == selected) return;
      int textLimit = new TextRange(start, document.ContentEnd).Text.Length;
      box.Selection.Select(At(document, Math.Min(startText, textLimit)),
        At(document, Math.Min(endText, textLimit)));
    }
  }
}

// Accepts only http(s) URLs, strips tracking parameters, replaces inline URLs
// with numbered 〔n〕 links and collects them as sources.
sealed class AssistantCitationText {
  /// <summary>
  /// Matches a non-image markdown link, an angle-bracket autolink, or a bare URL not after a word
  /// character, quote or equals sign; only the first two capture url.
  /// </summary>
  static readonly Regex Link = new Regex(@"(?<!!)\[(?<title>[^\]\r\n]+)\]\((?<url>https?://[^\s)]+)\)|<(?<url>https?://[^\s>]+)>|(?<![\w\""'=])(https?://[^\s<>]+)");
  internal string Text;
  internal List<Cloud.AssistantWebSource> Sources = new List<Cloud.AssistantWebSource>();
  /// <summary>
  /// Returns null for relative, non-http(s) or credential-bearing URLs; drops empty query pairs and
  /// utm_*, fbclid, gclid, msclkid, so ?utm_source=x&amp;id=2 becomes ?id=2.
  /// </summary>
  internal static string SafeUrl(string value) {
    Uri uri;
    if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")
        || !string.IsNullOrEmpty(uri.UserInfo)) return null;
    var builder = new UriBuilder(uri);
    builder.Query = string.Join("&", uri.Query.TrimStart('?').Split('&').Where(q => q.Length > 0
      && !Regex.IsMatch(q, @"^(utm_[^=]*|fbclid|gclid|msclkid)=", RegexOptions.IgnoreCase)));
    return builder.Uri.AbsoluteUri;
  }
  internal static AssistantCitationText Parse(string text, Cloud.AssistantWebSource[] known = null) {
    var result = new AssistantCitationText();
    var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
    var output = new List<string>();
    bool invisibleFence = false;
    for (int index = 0; index < lines.Length; index++) {
      string line = lines[index];
      // One flag serves both ``` and ~~~ fences; fenced lines pass through unchanged.
      if (Regex.IsMatch(line, @"^\s*(```|~~~)")) { invisibleFence = !invisibleFence; output.Add(line); continue; }
      if (invisibleFence) { output.Add(line); continue; }
      // The capturing split leaves code spans at odd indexes, so only even pieces are rewritten.
      string[] spans = Regex.Split(line, @"(`+[^`]*`+)");
      for (int i = 0; i < spans.Length; i += 2) spans[i] = Link.Replace(spans[i], match => {
        string raw = match.Groups["url"].Success ? match.Groups["url"].Value : match.Value;
        string suffix = "";
        // Bare URLs shed trailing punctuation and unbalanced ")", which return as a suffix:
        // …/a_(b)). keeps …/a_(b) and moves ). after the link.
        if (!match.Groups["url"].Success) while (raw.Length > 0 && (".,;，。；）".Contains(raw[raw.Length - 1])
            || (raw[raw.Length - 1] == ')' && raw.Count(c => c == ')') > raw.Count(c => c == '(')))) {
          suffix = raw[raw.Length - 1] + suffix; raw = raw.Substring(0, raw.Length - 1);
        }
        string url = SafeUrl(raw);
        if (url == null) return match.Value;
        // Deduplicated on the cleaned URL, so repeats reuse a number.
        int existing = result.Sources.FindIndex(source => source.url == url);
        if (existing < 0) {
          var prior = (known ?? new Cloud.AssistantWebSource[0]).FirstOrDefault(source => SafeUrl(source.url) == url);
          string title = prior == null ? match.Groups["title"].Value : prior.title;
          // Empty titles, or ones that are just a domain led by digits, dots or middots, become
          // the host name.
          if (string.IsNullOrWhiteSpace(title) || Regex.IsMatch(title, @"^[\d·. ]*(www\.)?[^ ]+\.[a-z]{2,}$", RegexOptions.IgnoreCase))
            title = new Uri(url).Host;
          result.Sources.Add(new Cloud.AssistantWebSource { title = title, url = url }); existing = result.Sources.Count - 1;
        }
        // Numbers are 1-based; parentheses are percent-encoded so they cannot end the link target
        // early.
        return "[〔" + (existing + 1) + "〕](" + url.Replace("(", "%28").Replace(")", "%29") + ")" + suffix;
      });
      line = string.Concat(spans);
      // Trailing means only blank lines follow. Non-trailing lines holding only marks and
      // separators join the previous non-blank line, or vanish without one; other ones stay.
      if (Regex.IsMatch(line, @"^\s*(来源|参考来源|Sources?)\s*[:：]", RegexOptions.IgnoreCase)) {
        bool trailing = lines.Skip(index + 1).All(string.IsNullOrWhiteSpace);
        var content = Regex.Replace(line, @"^\s*(来源|参考来源|Sources?)\s*[:：]\s*", "", RegexOptions.IgnoreCase);
        bool sourcesOnly = Regex.Replace(content, @"\[〔\d+〕\]\(https?://[^)]+\)|[ ·、,，;；]", "").Trim().Length == 0;
        if (!trailing && sourcesOnly) { // Body references keep their marks and reserve no row.
          int previous = output.Count - 1; while (previous >= 0 && string.IsNullOrWhiteSpace(output[previous])) previous--;
          if (previous < 0) continue; output[previous] = output[previous] + " " + content; continue;
        }
        // Inline citations already own their marks. A final standalone source
        // list duplicates them, so omit the terminal row entirely.
        if (trailing) continue;
      }
      output.Add(line);
    }
    // Known sources that were not cited inline are appended after the cited ones.
    foreach (var learned in known ?? new Cloud.AssistantWebSource[0]) {
      string url = SafeUrl(learned.url);
      if (url != null && !result.Sources.Any(source => source.url == url)) result.Sources.Add(new Cloud.AssistantWebSource { title = learned.title ?? new Uri(url).Host, url = url });
    }
    result.Text = string.Join("\n", output).TrimEnd();
    return result;
  }
}

sealed class AssistantImageTile : Button {
  readonly Image picture;
  internal AssistantImageTile(BitmapSource source) {
    picture = new Image { Source = source, Stretch = Stretch.UniformToFill };
    Content = picture; MinHeight = MinWidth = 0; Padding = new Thickness(0); HorizontalAlignment = HorizontalAlignment.Left;
    SizeChanged += (s, e) => Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight), 8, 8);
  }
  protected override Size MeasureOverride(Size available) {
    var bitmap = picture.Source as BitmapSource;
    // Height over width in pixels, width floored at 1; a non-bitmap source counts as square.
    double ratio = bitmap == null ? 1 : (double)bitmap.PixelHeight / Math.Max(1, bitmap.PixelWidth);
    double width = Math.Min(420, double.IsInfinity(available.Width) ? 420 : Math.Max(0, available.Width));
    double height = width * ratio;
    // Height is capped at 380 by narrowing width: an 800x1200 image at 420 wide would be 630 tall,
    // so becomes about 253 by 380.
    if (height > 380) { width = 380 / ratio; height = 380; }
    var size = new Size(width, height); base.MeasureOverride(size); return size;
  }
}
}
