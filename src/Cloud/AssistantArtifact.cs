/*
 * Plain field-only types: an artifact record of string metadata and a size, plus a spec holding
 * text content, column headers and rows.
 */
using System.Net.Http;
using System.Web.Script.Serialization;

namespace Misavex.Cloud {
sealed class GeneratedDocumentSpec {
  public string content = "";
  public string[] columns = new string[0];
  public string[][] rows = new string[0][];
}

sealed class AssistantArtifact {
  public string id, turn_id, filename, format, state;
  public string object_path, sha256, asset_id, error, latest_revision_id, document_json;
  public long size;
  /// <summary>
  /// Initialized so the spec and its arrays start empty rather than null.
  /// </summary>
  public GeneratedDocumentSpec spec = new GeneratedDocumentSpec();
}
}
