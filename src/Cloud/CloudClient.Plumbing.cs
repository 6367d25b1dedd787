using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Misavex.Cloud {
/// <summary>
/// Requests and local caches that the other parts of CloudClient share.
/// </summary>
internal sealed partial class CloudClient : IDisposable {
  const int ArtifactPageSize = 50;
  readonly SemaphoreSlim foregroundRefreshGate = new SemaphoreSlim(1, 1);
  /// <summary>
  /// Row offset of the artifact page EnsureArtifact reads next; the page after it starts one page
  /// size further on.
  /// </summary>
  string searchCursor;
  string nextSearchCursor { get { int offset; int.TryParse(searchCursor, out offset); return (offset + ArtifactPageSize).ToString(); } }
  /// <summary>
  /// The session and runtime token of the previous sign-in, dropped when another sign-in completes.
  /// </summary>
  Session CurrentSession; string RuntimeToken;
  /// <summary>
  /// Server time minus local time, from the last reminder poll.
  /// </summary>
  internal TimeSpan ServerClockOffset { get; private set; }
  /// <summary>
  /// The reminder poll sends p_native and uses doto_reminder_poll_v2 while these are set.
  /// </summary>
  internal bool SupportsBoolArgRpc { get; set; } = true;
  internal bool SupportsReminderIsolationRpc { get; set; } = true;
  readonly Dictionary<string, CancellationTokenSource> assistantStreams = new Dictionary<string, CancellationTokenSource>();

  string AssistantUrl { get { return BaseUrl + "/functions/v1/doto-assistant"; } }

  async Task<T> Authorized<T>(string route, object body, CancellationToken cancellation = default(CancellationToken)) {
    return Json.Read<T>(await Authorized(route, body, cancellation));
  }

  /// <summary>
  /// Posts one assistant action and reads the reply as T. A reply object with an error text is
  /// raised as a failure; the reply is dropped if the account changed meanwhile.
  /// </summary>
  Task<T> Invoke<T>(object body, string title = null) { return InvokeCore<T>(assistantHttp, body, title); }

  /// <summary>
  /// The same as Invoke, on the client with the short request timeout.
  /// </summary>
  Task<T> InvokeFast<T>(object body) { return InvokeCore<T>(http, body, null); }

  async Task<T> InvokeCore<T>(HttpClient client, object body, string title) {
    await EnsureSession(false, null);
    string account = Current.account;
    using (CloudActivity.Operation operation = Activity.Begin(CloudActivityKind.Connection, string.IsNullOrEmpty(title) ? UiText.T("连接助手") : title))
    using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, AssistantUrl)) {
      if (!message.Headers.Contains("apikey") && client == assistantHttp) message.Headers.Add("apikey", publishable);
      message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.access_token);
      message.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
      CancellationToken cancel = Cancellation.Current;
      try {
        using (HttpResponseMessage response = await client.SendAsync(message, cancel)) {
          string text = await response.Content.ReadAsStringAsync();
          if (!response.IsSuccessStatusCode) throw new CloudFailure(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? UiText.T("登录已失效，请重新登录。") : UiText.T("助手暂时无法连接，请稍后点击顶部刷新。"), true, response.StatusCode == System.Net.HttpStatusCode.Unauthorized, false, 0);
          if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"), false, false, false, 0);
          if (text.TrimStart().StartsWith("{")) {
            Dictionary<string, object> envelope = Json.Read<Dictionary<string, object>>(text); object error;
            if (envelope != null && envelope.TryGetValue("error", out error) && error is string && ((string)error).Length > 0) throw new CloudFailure((string)error, false, false, false, 0);
          }
          T value = Json.Read<T>(text);
          operation.Success();
          return value;
        }
      } catch (Exception error) {
        operation.Fail(error);
        if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
        if (error is HttpRequestException || error is TaskCanceledException) { Connected = false; throw new CloudFailure(UiText.T("助手连接中断，请点击顶部刷新核对；问题已保留。"), true, false, false, 0); }
        throw;
      }
    }
  }

  /// <summary>
  /// Sends a streaming assistant action and returns its final reply. Delta and status events go
  /// to update; an error event goes to terminal and the call returns null.
  /// </summary>
  async Task<AssistantReply> AssistantReadStream(object body, Action<AssistantStreamEvent> update, Action<string> terminal) {
    await EnsureSession(false, null);
    string account = Current.account;
    Dictionary<string, object> fields = Json.Read<Dictionary<string, object>>(Json.Write(body));
    object requestValue; string request = fields.TryGetValue("request", out requestValue) ? requestValue as string : null;
    using (CancellationTokenSource stream = CancellationTokenSource.CreateLinkedTokenSource(Cancellation.Current))
    using (CloudActivity.Operation operation = Activity.Begin(CloudActivityKind.Save, UiText.T("助手回复")))
    using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, AssistantUrl)) {
      if (request != null) lock (assistantStreams) assistantStreams[request] = stream;
      message.Headers.Add("apikey", publishable);
      message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.access_token);
      message.Content = new StringContent(Json.Write(body), Encoding.UTF8, "application/json");
      try {
        using (HttpResponseMessage response = await assistantHttp.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, stream.Token)) {
          if (!response.IsSuccessStatusCode) throw new CloudFailure(UiText.T("助手暂时无法连接，请重试。"), true);
          if (response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != "text/event-stream") {
            AssistantReply immediate = Json.Read<AssistantReply>(await response.Content.ReadAsStringAsync());
            if (immediate != null && !string.IsNullOrEmpty(immediate.error)) { terminal(immediate.error); return null; }
            operation.Success();
            return immediate;
          }
          using (stream.Token.Register(() => response.Dispose()))
          using (StreamReader reader = new StreamReader(await response.Content.ReadAsStreamAsync(), Encoding.UTF8)) {
            List<string> data = new List<string>();
            for (string line; (line = await reader.ReadLineAsync()) != null;) {
              stream.Token.ThrowIfCancellationRequested();
              if (Current == null || Current.account != account) throw new CloudFailure(UiText.T("账号已切换，请重新打开助手。"));
              if (line.StartsWith("data:")) { data.Add(line.Substring(5).TrimStart()); continue; }
              if (line.Length != 0 || data.Count == 0) continue;
              AssistantStreamEvent value = Json.Read<AssistantStreamEvent>(string.Join("\n", data)); data.Clear();
              if (value.type == "error") { terminal(value.text); return null; }
              if (value.type == "final") { operation.Success(); return value.reply; }
              if (update != null) update(value);
            }
            // A stream that ends without a final event leaves the outcome unknown.
            throw new CloudFailure(UiText.T("助手回复中断，请重新打开对话核对。"), true);
          }
        }
      } catch (Exception error) {
        operation.Fail(error);
        if (stream.IsCancellationRequested) throw new OperationCanceledException(stream.Token);
        if (error is HttpRequestException || error is IOException || error is ObjectDisposedException) throw new CloudFailure(UiText.T("助手连接中断，请点击顶部刷新核对；问题已保留。"), true);
        throw;
      } finally {
        if (request != null) lock (assistantStreams) { CancellationTokenSource registered; if (assistantStreams.TryGetValue(request, out registered) && registered == stream) assistantStreams.Remove(request); }
      }
    }
  }

  /// <summary>
  /// Stops reading the streaming reply of request on this device.
  /// </summary>
  void AssistantCancel(string request) {
    CancellationTokenSource stream;
    lock (assistantStreams) if (request == null || !assistantStreams.TryGetValue(request, out stream)) return;
    try { stream.Cancel(); } catch (ObjectDisposedException) { }
  }

  static string AssistantReplyText(AssistantTurn turn) {
    return turn == null || turn.result == null ? "" : (turn.result.text ?? "").Trim();
  }

  /// <summary>
  /// Refreshes the artifact cache after a reply; a failure here leaves the reply in force.
  /// </summary>
  async Task AssistantArtifactsQuiet(string turn) {
    try { await AssistantArtifacts(turn); }
    catch (CloudFailure) { }
    catch (OperationCanceledException) { }
  }

  string CacheMappingsPath { get { return Path.Combine(AccountDirectory, "asset-cache.dpapi"); } }
  AssetCache ReadCacheMappings() {
    try { if (File.Exists(CacheMappingsPath)) { AssetCache cache = ProtectedRead<AssetCache>(CacheMappingsPath); if (cache != null && cache.mappings != null) return cache; } }
    catch (IOException) { } catch (System.Security.Cryptography.CryptographicException) { } catch (ArgumentException) { } catch (InvalidOperationException) { }
    return new AssetCache();
  }
  void CacheMappings(AssetCache cache) {
    try { ProtectWrite(CacheMappingsPath, cache); }
    catch (IOException) { CacheWarning = UiText.T("文件已打开，但本机缓存记录未能更新。"); }
    catch (UnauthorizedAccessException) { CacheWarning = UiText.T("文件已打开，但本机缓存记录未能更新。"); }
  }

  /// <summary>
  /// Reads the snapshot and/or the UI language of the signed-in account. With quiet set, a cloud
  /// failure is left for the next refresh.
  /// </summary>
  async Task ReadWorkspace(bool snapshot, bool language, bool quiet) {
    try {
      if (snapshot) await ReadSnapshot(Cancellation.Current);
      if (language) UiText.Select((await ReadUiLanguage(Cancellation.Current)).language);
    } catch (CloudFailure) { if (!quiet) throw; }
  }

  /// <summary>
  /// Downloads a REST resource to destination, replacing it only when the whole body arrived.
  /// </summary>
  async Task DownloadFile(string route, string destination, CancellationToken cancellation) {
    await EnsureSession(false, null);
    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/rest/v1/" + route)) {
      request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Current.access_token);
      try {
        using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation)) {
          StorageOK(response);
          using (Stream stream = await response.Content.ReadAsStreamAsync())
            AtomicWrite(destination, await ReadStreamBytes(stream, 52428800, UiText.T("文件超过云端允许大小（本版上限 50 MiB）。")));
        }
      } catch (HttpRequestException) { Connected = false; throw new CloudFailure(UiText.T("暂时无法连接云端，请检查网络后重试。"), true); }
    }
  }

  /// <summary>
  /// Runs a named server command with its arguments and returns the raw reply.
  /// </summary>
  Task<string> RunCommand(string name, Dictionary<string, object> arguments, CancellationToken cancellation, string label) {
    return Authorized("rest/v1/rpc/doto_run_command", new { p_command = name, p_arguments = arguments, p_label = label }, cancellation);
  }

  /// <summary>
  /// The JSON text of one member of a JSON object, or null when it is absent.
  /// </summary>
  static string JsonValue(string encoded, string key) {
    Dictionary<string, object> values = Json.Read<Dictionary<string, object>>(encoded); object value;
    return values != null && values.TryGetValue(key, out value) && value != null ? Json.Write(value) : null;
  }

  /// <summary>
  /// Reads the whole stream, failing with message once it passes limit bytes.
  /// </summary>
  static async Task<byte[]> ReadStreamBytes(Stream stream, int limit, string message) {
    using (MemoryStream output = new MemoryStream()) {
      byte[] buffer = new byte[65536]; int read;
      while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0) {
        if (output.Length + read > limit) throw new CloudFailure(message, false, false, false, 0);
        output.Write(buffer, 0, read);
      }
      return output.ToArray();
    }
  }

  /// <summary>
  /// Compares in time that depends only on the lengths, not on where the bytes differ.
  /// </summary>
  static bool SlowEquals(byte[] a, byte[] b) {
    if (a == null || b == null) return false;
    int difference = a.Length ^ b.Length;
    for (int i = 0; i < a.Length && i < b.Length; i++) difference |= a[i] ^ b[i];
    return difference == 0;
  }

  /// <summary>
  /// Stores a downloaded image under its content hash in the browser folder and returns its path.
  /// </summary>
  string WriteAssistantArtifact(byte[] content) {
    string path = Path.Combine(ArtifactBrowserDirectory, Hash(content) + ".png");
    if (!File.Exists(path) || FileHash(path) != Hash(content)) AtomicWrite(path, content);
    return path;
  }
}
/// <summary>
/// Told when the signed-in access token changes (an empty token means none); nothing in this
/// program listens for it.
/// </summary>
internal static class AccessTokenEvents {
  internal static void OnTokenChanged(string token) { }
}
}
