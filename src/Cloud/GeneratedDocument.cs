using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Misavex.Cloud;

namespace Misavex {
/// <summary>
/// Files that the assistant generates, built on this device from their document spec: plain text,
/// Markdown, CSV, Word (.docx) and Excel (.xlsx). Other formats are produced by the cloud.
/// </summary>
internal static class GeneratedDocument {
  /// <summary>
  /// A file name without path or reserved characters, at most 80 characters before the extension,
  /// always ending in "." + format.
  /// </summary>
  internal static string SafeName(string filename, string format) {
    // A blank format falls back to txt; " DOCX " becomes ".docx".
    string extension = "." + (string.IsNullOrWhiteSpace(format) ? "txt" : format.Trim().ToLowerInvariant());
    // Reserved and control characters become '_' and trailing dots are dropped, so "a/b." becomes
    // "a_b".
    string name = new string((filename ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
    // An extension already in the name is removed so it is not doubled: "Report.DOCX" with docx
    // gives "Report.docx".
    if (name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - extension.Length).Trim();
    // Trimming after the cut can leave fewer than 80 characters.
    if (name.Length > 80) name = name.Substring(0, 80).Trim();
    // Used when every character was stripped.
    if (name.Length == 0) name = UiText.T("生成文件");
    return name + extension;
  }
  internal static byte[] Build(AssistantArtifact file, string fonts) {
    if (file == null) throw new CloudFailure(UiText.T("文件不存在或已删除。"));
    return Render(file.format, file.spec ?? new GeneratedDocumentSpec());
  }
  internal static byte[] Render(string format, GeneratedDocumentSpec spec) {
    switch ((format ?? "").ToLowerInvariant()) {
      case "txt": case "md": return Encoding.UTF8.GetBytes(spec.content ?? "");
      // The UTF-8 preamble marks the encoding for readers that would otherwise assume a local code
      // page. Rows are joined by CRLF with no line break after the last.
      case "csv": return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(string.Join("\r\n", Table(spec).Select(r => string.Join(",", r.Select(Csv)))))).ToArray();
      case "xlsx": return Xlsx(spec);
      case "docx": return Docx(spec);
      default: throw new CloudFailure(UiText.T("这种文件需联网由云端生成，请连接云端后再打开。"), true);
    }
  }
  /// <summary>
  /// Checks that the file's bytes are of its format, so a mislabelled file is never opened.
  /// </summary>
  internal static void AssertPreviewable(string path, string format) {
    byte[] head = new byte[8]; int read;
    // At most 8 bytes are read; a shorter file fails the length checks below.
    using (FileStream stream = File.OpenRead(path)) read = stream.Read(head, 0, head.Length);
    string kind = (format ?? "").ToLowerInvariant();
    // docx and xlsx are ZIP packages, so they must start with the local file header "PK" 3 4. png
    // needs the full 8-byte signature. Text formats must decode as strict UTF-8, and any other
    // format is refused.
    bool valid =
      kind == "docx" || kind == "xlsx" ? read >= 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 3 && head[3] == 4 :
      kind == "pdf" ? read >= 5 && Encoding.ASCII.GetString(head, 0, 5) == "%PDF-" :
      kind == "png" ? read == 8 && head.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) :
      kind == "txt" || kind == "md" || kind == "csv" ? Utf8(path) : false;
    if (!valid) throw new InvalidDataException(UiText.T("文件内容与类型不符，无法预览。"));
  }
  static bool Utf8(string path) {
    // The throwing decoder makes any invalid byte sequence fail. The whole file is read into
    // memory.
    try { new UTF8Encoding(false, true).GetString(File.ReadAllBytes(path)); return true; }
    catch (DecoderFallbackException) { return false; }
  }
  static List<string[]> Table(GeneratedDocumentSpec spec) {
    List<string[]> table = new List<string[]>();
    // A header row is added only when columns are given.
    if (spec.columns != null && spec.columns.Length > 0) table.Add(spec.columns);
    // A null row becomes an empty row, so row positions are kept.
    foreach (string[] row in spec.rows ?? new string[0][]) table.Add(row ?? new string[0]);
    return table;
  }
  static string Csv(string value) {
    value = value ?? "";
    // Only values with a comma, quote or line break are quoted, with inner quotes doubled: a"b
    // becomes "a""b".
    return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
  }
  /// <summary>
  /// Escapes &amp;, &lt;, &gt;, " and ' so cell and paragraph text cannot break the XML.
  /// </summary>
  static string Xml(string value) { return SecurityElement.Escape(value ?? ""); }
  static byte[] Zip(Dictionary<string,string> parts) {
    using (MemoryStream output = new MemoryStream()) {
      // leaveOpen keeps output usable after the archive is disposed. The archive must be disposed
      // first, because that writes the central directory that ToArray needs.
      using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        foreach (KeyValuePair<string,string> part in parts)
          using (StreamWriter writer = new StreamWriter(zip.CreateEntry(part.Key).Open(), new UTF8Encoding(false))) writer.Write(part.Value);
      return output.ToArray();
    }
  }
  const string XmlHead = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>";
  /// <summary>
  /// Zero-based index to column letters with no zero digit: 0 gives A, 25 gives Z, 26 gives AA, 27
  /// gives AB.
  /// </summary>
  static string Column(int index) { string name = ""; for (index++; index > 0; index = (index - 1) / 26) name = (char)('A' + (index - 1) % 26) + name; return name; }
  static byte[] Xlsx(GeneratedDocumentSpec spec) {
    List<string[]> table = Table(spec);
    // With no table, each content line becomes one row in column A.
    if (table.Count == 0 && !string.IsNullOrEmpty(spec.content)) table = spec.content.Split('\n').Select(l => new[] { l.TrimEnd('\r') }).ToList();
    StringBuilder rows = new StringBuilder();
    for (int r = 0; r < table.Count; r++) {
      rows.Append("<row r=\"" + (r + 1) + "\">");
      // Inline strings avoid a shared-strings part. xml:space="preserve" keeps leading and
      // trailing spaces.
      for (int c = 0; c < table[r].Length; c++) rows.Append("<c r=\"" + Column(c) + (r + 1) + "\" t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Xml(table[r][c]) + "</t></is></c>");
      rows.Append("</row>");
    }
    return Zip(new Dictionary<string,string> {
      { "[Content_Types].xml", XmlHead + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>" },
      { "_rels/.rels", XmlHead + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>" },
      { "xl/workbook.xml", XmlHead + "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>" },
      { "xl/_rels/workbook.xml.rels", XmlHead + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>" },
      { "xl/worksheets/sheet1.xml", XmlHead + "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + rows + "</sheetData></worksheet>" } });
  }
  static byte[] Docx(GeneratedDocumentSpec spec) {
    StringBuilder body = new StringBuilder();
    // Each line becomes one paragraph; empty content still yields one empty paragraph.
    foreach (string line in (spec.content ?? "").Split('\n')) body.Append("<w:p><w:r><w:t xml:space=\"preserve\">" + Xml(line.TrimEnd('\r')) + "</w:t></w:r></w:p>");
    List<string[]> table = Table(spec);
    if (table.Count > 0) {
      body.Append("<w:tbl><w:tblPr><w:tblBorders><w:top w:val=\"single\" w:sz=\"4\"/><w:left w:val=\"single\" w:sz=\"4\"/><w:bottom w:val=\"single\" w:sz=\"4\"/><w:right w:val=\"single\" w:sz=\"4\"/><w:insideH w:val=\"single\" w:sz=\"4\"/><w:insideV w:val=\"single\" w:sz=\"4\"/></w:tblBorders></w:tblPr>");
      foreach (string[] row in table) body.Append("<w:tr>" + string.Concat(row.Select(cell => "<w:tc><w:p><w:r><w:t xml:space=\"preserve\">" + Xml(cell) + "</w:t></w:r></w:p></w:tc>")) + "</w:tr>");
      // The trailing empty paragraph makes the body end with a paragraph rather than the table.
      body.Append("</w:tbl><w:p/>");
    }
    return Zip(new Dictionary<string,string> {
      { "[Content_Types].xml", XmlHead + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>" },
      { "_rels/.rels", XmlHead + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>" },
      { "word/document.xml", XmlHead + "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + body + "</w:body></w:document>" } });
  }
}
/// <summary>
/// Builds a generated document from the JSON the cloud stores for it: the spec fields plus its
/// format (Word when none is given).
/// </summary>
internal static class AssistantDocuments {
  internal static byte[] Build(string documentJson) {
    // Blank JSON yields zero bytes, not an empty document.
    if (string.IsNullOrWhiteSpace(documentJson)) return new byte[0];
    Dictionary<string,object> values = Json.Read<Dictionary<string,object>>(documentJson); object format;
    // The same JSON is read twice, once for the format and once as the spec. A non-string format
    // falls back to docx.
    return GeneratedDocument.Render(values != null && values.TryGetValue("format", out format) && format is string ? (string)format : "docx", Json.Read<GeneratedDocumentSpec>(documentJson) ?? new GeneratedDocumentSpec());
  }
}
internal static class AttachmentStore {
  /// <summary>
  /// The cloud takes files of at most 50 MiB (52428800 bytes).
  /// </summary>
  internal static void EnforceImportServerLimit(string path) {
    // 50 × 1024 × 1024 = 52428800. The check is strictly greater, so a file of exactly that size
    // passes.
    if (new FileInfo(path).Length > 52428800L) throw new CloudFailure(UiText.T("文件超过云端允许大小（本版上限 50 MiB）。"));
  }
}
}
