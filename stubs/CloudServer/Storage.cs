// Stand-in for the file storage of the cloud backend: the doto-files bucket under
// storage/v1/object (upload, download), resumable TUS uploads under storage/v1/upload/resumable
// (create, HEAD offset, PATCH chunks), and the file-transfer records that doto_file_transfer
// prepares. Objects live in memory, each account only under "<account id>/".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Misavex.StandIn {
sealed class TusUpload { internal string Id, Account, Path; internal long Length; internal byte[] Data = new byte[0]; }

public sealed partial class CloudServer {
  const string Bucket = "object/doto-files";
  const long FileLimit = 52428800, ChunkLimit = 6291456;
  readonly Dictionary<string,TusUpload> uploads = new Dictionary<string,TusUpload>();

  internal static string Sha256(byte[] bytes) {
    using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
  }
  static HttpError StorageError(int status, string error, string message) {
    return new HttpError(status, new Dictionary<string,object> { { "statusCode", status.ToString() }, { "error", error }, { "message", message } });
  }
  /// <summary>
  /// Responses carry Tus-Resumable, but requests are never checked for it. Under the TUS 1.0.0
  /// protocol, a server answers 412 when the client asks for a version it does not support.
  /// </summary>
  static Dictionary<string,string> Tus(Dictionary<string,string> more = null) {
    var headers = new Dictionary<string,string> { { "Tus-Resumable", "1.0.0" } };
    if (more != null) foreach (var pair in more) headers[pair.Key] = pair.Value;
    return headers;
  }
  /// <summary>An object path must lie inside the caller's own folder.</summary>
  static void Own(Account account, string path) {
    if (string.IsNullOrEmpty(path) || !path.StartsWith(account.Id + "/", StringComparison.Ordinal) || path.Split('/').Any(s => s.Length == 0 || s == "." || s == ".."))
      throw StorageError(403, "Unauthorized", "new row violates row-level security policy");
  }

  Reply StorageRoute(Call call, string route) {
    var account = TokenAccount(call.Bearer);
    if (account == null) throw StorageError(401, "Unauthorized", "jwt expired");
    var space = Space(account);
    if (route.StartsWith(Bucket + "/", StringComparison.Ordinal)) {
      string path = string.Join("/", route.Substring(Bucket.Length + 1).Split('/').Select(Uri.UnescapeDataString));
      Own(account, path); byte[] bytes;
      switch (call.Method) {
        case "GET":
          if (!space.Objects.TryGetValue(path, out bytes)) throw StorageError(404, "not_found", "Object not found");
          return new Reply { ContentType = "application/octet-stream", Body = bytes };
        case "POST":
          if (space.Objects.ContainsKey(path)) throw StorageError(409, "Duplicate", "The resource already exists");
          if (call.Body.LongLength > ChunkLimit) throw StorageError(413, "Payload too large", "The object exceeded the maximum allowed size");
          space.Objects[path] = call.Body;
          return Reply.Json(new Dictionary<string,object> { { "Key", "doto-files/" + path }, { "Id", Guid.NewGuid().ToString() } });
      }
    }
    if (route == "upload/resumable" && call.Method == "POST") {
      long length; if (!long.TryParse(call.Header("Upload-Length"), out length) || length < 0) throw StorageError(400, "invalid_upload", "Upload-Length is required");
      if (length > FileLimit) throw StorageError(413, "Payload too large", "The object exceeded the maximum allowed size");
      // A metadata pair with a key but no value is dropped here, though the TUS protocol allows
      // such keys.
      var meta = (call.Header("Upload-Metadata") ?? "").Split(',').Select(p => p.Trim().Split(' ')).Where(p => p.Length == 2)
        .ToDictionary(p => p[0], p => { try { return Encoding.UTF8.GetString(Convert.FromBase64String(p[1])); } catch (FormatException) { return null; } });
      string bucket, path; meta.TryGetValue("bucketName", out bucket); meta.TryGetValue("objectName", out path);
      if (bucket != "doto-files") throw StorageError(400, "invalid_upload", "bucketName must be doto-files");
      Own(account, path);
      if (space.Objects.ContainsKey(path)) throw StorageError(409, "Duplicate", "The resource already exists");
      var upload = new TusUpload { Id = Guid.NewGuid().ToString("N"), Account = account.Id, Path = path, Length = length };
      uploads[upload.Id] = upload;
      var created = new Reply { Status = 201, ContentType = null, Headers = Tus(new Dictionary<string,string> { { "Location", "/storage/v1/upload/resumable/" + upload.Id }, { "Upload-Offset", "0" } }) };
      return created;
    }
    if (route.StartsWith("upload/resumable/", StringComparison.Ordinal)) {
      TusUpload upload;
      if (!uploads.TryGetValue(route.Substring("upload/resumable/".Length), out upload) || upload.Account != account.Id) throw StorageError(404, "not_found", "Upload not found");
      if (call.Method == "HEAD")
        return new Reply { Status = 200, ContentType = null, Headers = Tus(new Dictionary<string,string> { { "Upload-Offset", upload.Data.LongLength.ToString() }, { "Upload-Length", upload.Length.ToString() }, { "Cache-Control", "no-store" } }) };
      if (call.Method == "PATCH") {
        long offset; if (!long.TryParse(call.Header("Upload-Offset"), out offset) || offset != upload.Data.LongLength)
          throw new HttpError(409, new Dictionary<string,object> { { "message", "Upload-Offset does not match the stored offset" } }, Tus(new Dictionary<string,string> { { "Upload-Offset", upload.Data.LongLength.ToString() } }));
        if (!(call.Raw.ContentType ?? "").StartsWith("application/offset+octet-stream", StringComparison.Ordinal)) throw new HttpError(415, new Dictionary<string,object> { { "message", "Content-Type must be application/offset+octet-stream" } });
        if (offset + call.Body.LongLength > upload.Length) throw StorageError(413, "Payload too large", "The chunk passes Upload-Length");
        upload.Data = upload.Data.Concat(call.Body).ToArray();
        // The object appears once the last byte has arrived.
        if (upload.Data.LongLength == upload.Length) space.Objects[upload.Path] = upload.Data;
        return new Reply { Status = 204, ContentType = null, Headers = Tus(new Dictionary<string,string> { { "Upload-Offset", upload.Data.LongLength.ToString() } }) };
      }
    }
    throw StorageError(404, "not_found", "unknown storage route " + route);
  }

  /// <summary>
  /// doto_file_transfer prepare: stages a transfer for an upload ticket, one object path per ticket
  /// and hash, ending in the ticket's extension so that the file keeps its type when it is fetched.
  /// </summary>
  object Transfer(Account account, Dictionary<string,object> body) {
    var space = Space(account);
    var transfer = J.M(body, "transfer") ?? new Dictionary<string,object>(); string id = J.S(transfer, "id");
    if (J.S(body, "action") != "prepare") throw HttpError.Code("DOTO_INVALID_INPUT");
    Dictionary<string,object> found;
    if (space.Transfers.TryGetValue(id ?? "", out found)) return J.Copy(found);
    string sha = J.S(transfer, "sha256"), extension = J.S(transfer, "ext") ?? ""; long size = J.L(transfer, "size", -1);
    if (id == null || !Regex.IsMatch(id, "^[0-9a-f]{32}$") || sha == null || !Regex.IsMatch(sha, "^[0-9a-f]{64}$") || !Regex.IsMatch(extension, "^(\\.[0-9A-Za-z]{1,15})?$") || size < 0 || size > FileLimit) throw HttpError.Code("DOTO_INVALID_INPUT");
    found = new Dictionary<string,object> { { "id", id }, { "asset_id", J.S(transfer, "asset_id") }, { "object_path", account.Id + "/" + id + "/" + sha + extension }, { "sha256", sha }, { "state", "staged" }, { "created_at", J.Now() }, { "size", size } };
    space.Transfers[id] = found; return J.Copy(found);
  }
}
}
