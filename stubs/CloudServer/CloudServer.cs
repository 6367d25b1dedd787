// Stand-in for the cloud backend of the cloud program (src/Cloud/CloudClient*.cs), which is not in
// the repository: an HttpListener that serves {url}/auth/v1, {url}/rest/v1/rpc, {url}/storage/v1
// and {url}/functions/v1 in the shapes the client sends and reads (its requests are written in
// src/Cloud/CloudClient*.cs, its reply shapes in src/Cloud/Cloud*.cs, CloudRecords.cs and
// AssistantRecords.cs), keeping every account, workspace and file in memory, and only the routes
// the built client calls. This file holds the HTTP plumbing, the JSON helpers and the routing;
// Auth.cs, Workspace.cs, Storage.cs and Assistant.cs do the work.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Misavex.StandIn {
/// <summary>
/// A failed request: the status and the body to send back.
/// </summary>
sealed class HttpError : Exception {
  internal readonly int Status; internal readonly object Body; internal readonly Dictionary<string,string> Headers;
  internal HttpError(int status, object body, Dictionary<string,string> headers = null) : base(status.ToString()) { Status = status; Body = body; Headers = headers; }
  /// <summary>A PostgREST-shaped error carrying a DOTO_* code, which the client matches in the body.</summary>
  internal static HttpError Code(string code, int status = 400) { return new HttpError(status, new Dictionary<string,object> { { "code", "P0001" }, { "message", code }, { "details", null }, { "hint", null } }); }
  internal static HttpError Conflict() { return Code("DOTO_VERSION_CONFLICT", 409); }
  /// <summary>A GoTrue-shaped error with its error_code.</summary>
  internal static HttpError Auth(int status, string code, string message) { return new HttpError(status, new Dictionary<string,object> { { "code", status }, { "error_code", code }, { "msg", message } }); }
}

/// <summary>
/// One reply: status, content type, body bytes and extra headers.
/// </summary>
sealed class Reply {
  internal int Status = 200; internal string ContentType = "application/json; charset=utf-8"; internal byte[] Body = new byte[0];
  internal Dictionary<string,string> Headers = new Dictionary<string,string>();
  /// <summary>Written by the handler itself (the assistant's event stream); nothing is sent after it.</summary>
  internal Action<HttpListenerResponse> Stream;
  internal static Reply Json(object value, int status = 200) { return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(J.Write(value)) }; }
  internal static Reply Empty(int status = 204) { return new Reply { Status = status, ContentType = null }; }
}

/// <summary>
/// JSON in the client's own dialect (JavaScriptSerializer) and typed reads out of parsed maps.
/// </summary>
static class J {
  static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 200 }; }
  internal static string Write(object value) { return Serializer().Serialize(value); }
  internal static object Read(string text) { return string.IsNullOrWhiteSpace(text) ? null : Serializer().DeserializeObject(text); }
  internal static Dictionary<string,object> Map(object value) { return value as Dictionary<string,object>; }
  internal static Dictionary<string,object> Obj(string text) {
    try { return Map(Read(text)) ?? new Dictionary<string,object>(); }
    catch (ArgumentException) { throw HttpError.Code("DOTO_INVALID_INPUT"); }
    catch (InvalidOperationException) { throw HttpError.Code("DOTO_INVALID_INPUT"); }
  }
  internal static object Get(Dictionary<string,object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value : null; }
  internal static string S(Dictionary<string,object> map, string key) { object value = Get(map, key); return value == null ? null : value as string ?? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture); }
  internal static long L(Dictionary<string,object> map, string key, long fallback = 0) {
    object value = Get(map, key); if (value == null) return fallback;
    if (value is string) { long parsed; return long.TryParse((string)value, out parsed) ? parsed : fallback; }
    try { return Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); } catch (Exception) { return fallback; }
  }
  internal static bool B(Dictionary<string,object> map, string key) { object value = Get(map, key); return value is bool ? (bool)value : value is string && (string)value == "true"; }
  internal static Dictionary<string,object> M(Dictionary<string,object> map, string key) { return Get(map, key) as Dictionary<string,object>; }
  internal static string[] A(Dictionary<string,object> map, string key) { var items = Get(map, key) as System.Collections.IEnumerable; return items == null || items is string ? new string[0] : items.Cast<object>().Select(x => x as string).Where(x => x != null).ToArray(); }
  /// <summary>A deep copy, so stored maps are never shared with a reply or a draft.</summary>
  internal static Dictionary<string,object> Copy(Dictionary<string,object> map) { return map == null ? null : Map(Read(Write(map))); }
  internal static string Now() { return DateTime.UtcNow.ToString("o"); }
  internal static DateTimeOffset? Time(string value) {
    DateTimeOffset parsed;
    return !string.IsNullOrEmpty(value) && DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out parsed) ? parsed : (DateTimeOffset?)null;
  }
  internal static string Token(int bytes = 24) {
    var data = new byte[bytes]; using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(data);
    return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }
}

/// <summary>
/// One incoming request with its body read and, where it carries a known bearer token, its account.
/// </summary>
sealed class Call {
  internal string Method, Path, Query; internal byte[] Body; internal HttpListenerRequest Raw;
  internal string Header(string name) { return Raw.Headers[name]; }
  internal string Text { get { return Encoding.UTF8.GetString(Body); } }
  internal Dictionary<string,object> Json { get { return J.Obj(Text); } }
  internal string Param(string name) { return System.Web.HttpUtility.ParseQueryString(Query ?? "")[name]; }
  internal string Bearer { get { string value = Header("Authorization"); return value != null && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? value.Substring(7).Trim() : null; } }
}

/// <summary>
/// The stand-in server. Start(0) takes a free port of 127.0.0.1; BaseUrl is the `url` for
/// cloud-config.json. All state lives in this object and goes away with it.
/// </summary>
public sealed partial class CloudServer : IDisposable {
  readonly object gate = new object();
  HttpListener listener;
  public int Port { get; private set; }
  public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
  /// <summary>The publishable key the stand-in accepts in the apikey header ("sb_publishable_" + anything).</summary>
  public const string KeyPrefix = "sb_publishable_";

  public void Start(int port = 0) {
    for (int attempt = 0; ; attempt++) {
      int chosen = port;
      if (chosen == 0) { var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); chosen = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop(); }
      var next = new HttpListener(); next.Prefixes.Add("http://127.0.0.1:" + chosen + "/");
      // A port taken since the probe fails as HttpListenerException, or under Mono as SocketException.
      try { next.Start(); } catch (Exception error) when (error is HttpListenerException || error is SocketException) { next.Close(); if (port != 0 || attempt > 20) throw; continue; }
      listener = next; Port = chosen; break;
    }
    var running = listener;
    Task.Run(async () => {
      while (running.IsListening) {
        HttpListenerContext context;
        try { context = await running.GetContextAsync(); } catch (Exception) { break; }
        var ignored = Task.Run(() => Serve(context));
      }
    });
  }

  public void Stop() { var current = listener; listener = null; if (current != null) { try { current.Stop(); current.Close(); } catch (ObjectDisposedException) { } } }
  public void Dispose() { Stop(); }

  void Serve(HttpListenerContext context) {
    Reply reply;
    try {
      var call = new Call { Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath, Query = context.Request.Url.Query, Raw = context.Request };
      using (var body = new MemoryStream()) { context.Request.InputStream.CopyTo(body); call.Body = body.ToArray(); }
      reply = Route(call);
    } catch (HttpError error) {
      reply = Reply.Json(error.Body, error.Status); if (error.Headers != null) foreach (var header in error.Headers) reply.Headers[header.Key] = header.Value;
    } catch (Exception error) {
      reply = Reply.Json(new Dictionary<string,object> { { "code", "XX000" }, { "message", "stand-in failure: " + error.Message } }, 500);
    }
    try {
      var response = context.Response;
      response.StatusCode = reply.Status;
      foreach (var header in reply.Headers) response.Headers[header.Key] = header.Value;
      if (reply.ContentType != null) response.ContentType = reply.ContentType;
      if (reply.Stream != null) { reply.Stream(response); response.Close(); return; }
      if (context.Request.HttpMethod == "HEAD" || reply.Status == 204) { response.ContentLength64 = 0; response.Close(); return; }
      response.ContentLength64 = reply.Body.Length;
      response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
      response.Close();
    } catch (Exception) { try { context.Response.Abort(); } catch (Exception) { } }
  }

  Reply Route(Call call) {
    string path = call.Path;
    // The test-only mailbox: the codes that a real backend would mail.
    if (path == "/stand-in/v1/outbox" && call.Method == "GET") {
      string email = call.Param("email");
      lock (gate) return Reply.Json(outbox.Where(m => email == null || string.Equals(m.To, email, StringComparison.OrdinalIgnoreCase)).Select(m => new Dictionary<string,object> { { "to", m.To }, { "kind", m.Kind }, { "code", m.Code }, { "sent_at", m.SentAt } }).ToArray());
    }
    // The verification page (Verification.cs) is opened by the program's browser, without an apikey.
    if (path == VerificationPath && call.Method == "GET") return VerificationPage();
    // The update feed (UpdateFeed.cs) is read without an apikey, as DesktopUpdate sends none.
    if (path.StartsWith("/windows/x64/", StringComparison.Ordinal)) lock (gate) return UpdateRoute(call);
    // The browser step of Google sign-in carries no apikey; every other route needs one.
    if (path == "/auth/v1/authorize") lock (gate) return Authorize(call);
    string key = call.Header("apikey");
    if (key == null || !key.StartsWith(KeyPrefix, StringComparison.Ordinal))
      throw new HttpError(401, new Dictionary<string,object> { { "message", "No API key found in request" }, { "hint", "No `apikey` request header or url param was found." } });
    if (path.StartsWith("/auth/v1/", StringComparison.Ordinal)) lock (gate) return AuthRoute(call, path.Substring("/auth/v1/".Length));
    if (path.StartsWith("/rest/v1/rpc/", StringComparison.Ordinal)) {
      if (call.Method != "POST") throw new HttpError(405, new Dictionary<string,object> { { "message", "method not allowed" } });
      string function = path.Substring("/rest/v1/rpc/".Length);
      lock (gate) { var account = RestAccount(call); return Reply.Json(Rpc(account, function, call)); }
    }
    if (path.StartsWith("/storage/v1/", StringComparison.Ordinal)) lock (gate) return StorageRoute(call, path.Substring("/storage/v1/".Length));
    if (path == "/functions/v1/doto-assistant") return AssistantRoute(call);
    // The REST-named routes of the assistant's files and its skills (CloudClient.ArtifactsAndSignIn.cs).
    if (path == "/artifacts" || path.StartsWith("/artifacts/", StringComparison.Ordinal) || path.StartsWith("/rest/v1/artifact-revisions/", StringComparison.Ordinal)) lock (gate) return ArtifactRoute(Space(RestAccount(call)), call);
    if (path == "/assistant/v1/skills") lock (gate) { var account = RestAccount(call); int limit; return Reply.Json(new Dictionary<string,object> { { "items", Space(account).Assistant.Skills.Take(int.TryParse(call.Param("limit"), out limit) ? limit : int.MaxValue).ToArray() } }); }
    throw new HttpError(404, new Dictionary<string,object> { { "message", "not found: " + path } });
  }

  /// <summary>
  /// The rpc functions the client calls under rest/v1/rpc/, each with the signed-in account.
  /// </summary>
  object Rpc(Account account, string function, Call call) {
    var body = call.Json; var space = Space(account);
    switch (function) {
      case "doto_task_revision": return new Dictionary<string,object> { { "account_id", account.Id }, { "revision", space.Revision } };
      case "doto_task_snapshot": return space.Snapshot();
      case "doto_work_command": return space.Receipt(J.S(body, "p_request_id"), () => space.Work(J.M(body, "p_command")));
      case "doto_ledger_command": return space.Receipt(J.S(body, "p_request_id"), () => space.Ledger(J.M(body, "p_command"), this));
      case "doto_reminder_command_v2": return space.Receipt(J.S(body, "p_request_id"), () => space.ReminderCommand(J.M(body, "p_command")));
      case "doto_reminder_poll_v2": return space.Poll(body);
      case "doto_ui_language": return space.UiLanguage(body);
      case "doto_file_transfer": return Transfer(account, body);
      case "doto_project_follow": return space.ProjectFollow(J.S(body, "p_action"), J.M(body, "p_data") ?? new Dictionary<string,object>());
      case "doto_assistant_session": return space.Assistant.Session();
      case "doto_assistant_proposal_review": return space.ProposalReview(body);
      case "doto_assistant_clear_memory": return space.Assistant.ClearMemory(body);
      case "doto_assistant_intelligence": return space.Assistant.Intelligence(body);
    }
    throw new HttpError(404, new Dictionary<string,object> { { "code", "PGRST202" }, { "message", "Could not find the function public." + function } });
  }

  /// <summary>The account of a rest or function call; a missing, unknown or expired token is PostgREST's 401.</summary>
  Account RestAccount(Call call) {
    var account = TokenAccount(call.Bearer);
    if (account == null) throw new HttpError(401, new Dictionary<string,object> { { "code", "PGRST301" }, { "message", "JWT expired" }, { "details", null }, { "hint", null } });
    return account;
  }

  readonly Dictionary<string,Workspace> spaces = new Dictionary<string,Workspace>();
  Workspace Space(Account account) {
    Workspace space;
    if (!spaces.TryGetValue(account.Id, out space)) spaces[account.Id] = space = new Workspace(account.Id, string.IsNullOrWhiteSpace(account.Name) ? account.Email : account.Name, account.Email);
    return space;
  }
}
}
