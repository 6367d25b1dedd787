// Stand-in for the AI services of the cloud backend: functions/v1/doto-assistant (a reply composed
// from the request by the simple rules of Compose, streamed as text/event-stream when the client
// asks for a stream), the doto_assistant_* functions (threads, turns and memories kept in memory),
// the project-follow items with findings drawn from the project's record history
// (doto_project_follow), and the REST-named routes of the assistant's files (artifacts,
// artifact-revisions) and of its skill catalogue (assistant/v1/skills). No model is called.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Misavex.StandIn {
sealed class AssistantSpace {
  internal readonly List<Dictionary<string,object>> Threads = new List<Dictionary<string,object>>();
  internal readonly Dictionary<string,List<Dictionary<string,object>>> Turns = new Dictionary<string,List<Dictionary<string,object>>>();
  internal readonly List<Dictionary<string,object>> Memories = new List<Dictionary<string,object>>();
  internal readonly Dictionary<string,Dictionary<string,object>> Artifacts = new Dictionary<string,Dictionary<string,object>>();
  /// <summary>The skill catalogue: a send naming one of these is answered under its id.</summary>
  internal readonly Dictionary<string,object>[] Skills = {
    Skill("2b6f0d52-3c1e-4c8a-9a57-0e4d8f6b1a01", "会议纪要", "把讨论整理成结论、待办和负责人。", "📝"),
    Skill("7d9a4e10-5b2f-4e6c-8d31-6f2a9c0b7e02", "周报", "汇总本周完成的事和下周计划。", "📅") };
  static Dictionary<string,object> Skill(string id, string name, string description, string icon) { return new Dictionary<string,object> { { "id", id }, { "name", name }, { "description", description }, { "icon", icon } }; }
  internal long MemoryVersion, AssistantNameVersion; internal bool MemoryEnabled = true;
  internal string AssistantName = "Milo";
  internal static readonly string[] Models = { "gpt-6-luna", "gpt-6.1-sol" };

  internal Dictionary<string,object> Thread(string id) { return Threads.FirstOrDefault(t => J.S(t, "id") == id); }
  internal Dictionary<string,object> NewThread(string title, string model, string id = null) {
    var thread = new Dictionary<string,object> { { "id", id ?? Guid.NewGuid().ToString() }, { "title", title }, { "updated_at", J.Now() }, { "model_id", model ?? Models[0] }, { "pinned_at", null }, { "archived_at", null },
      { "organization_version", 1L }, { "is_pinned", false }, { "title_generated", false }, { "command_running", false }, { "thread_type", "chat" } };
    Threads.Add(thread); Turns[J.S(thread, "id")] = new List<Dictionary<string,object>>(); return thread;
  }
  internal Dictionary<string,object> Turn(string thread, string id) { List<Dictionary<string,object>> turns; return Turns.TryGetValue(thread ?? "", out turns) ? turns.FirstOrDefault(t => J.S(t, "id") == id) : null; }
  static HttpError Missing() { return HttpError.Code("DOTO_ASSISTANT_THREAD_CONFLICT", 409); }

  internal Dictionary<string,object> State() {
    return new Dictionary<string,object> { { "memory_version", MemoryVersion }, { "assistant_name_version", AssistantNameVersion },
      { "memory_enabled", MemoryEnabled }, { "assistant_name", AssistantName }, { "available_models", Models }, { "memories", Memories.Select(J.Copy).ToArray() } };
  }
  string MemoryHash() { return CloudServer.Sha256(Encoding.UTF8.GetBytes(string.Join("|", Memories.Select(m => J.S(m, "id") + ":" + J.L(m, "version"))))); }

  // doto_assistant_session: the thread list and the archived threads.
  internal object Session() {
    return new Dictionary<string,object> { { "threads", Threads.Where(t => J.S(t, "archived_at") == null).ToArray() }, { "archived", Threads.Where(t => J.S(t, "archived_at") != null).ToArray() } };
  }
  /// <summary>Pin, unpin, archive or restore a thread (the thread list's menu and the archived list).</summary>
  internal Dictionary<string,object> ThreadCommand(Dictionary<string,object> body) {
    var thread = Thread(J.S(body, "thread"));
    if (thread == null) throw Missing();
    string action = J.S(body, "action"), now = J.Now();
    if (J.S(thread, "archived_at") != null && action != "restore" && action != "archive") throw HttpError.Code("DOTO_ASSISTANT_ARCHIVED");
    switch (action) {
      case "pin": thread["is_pinned"] = true; thread["pinned_at"] = now; break;
      case "unpin": thread["is_pinned"] = false; thread["pinned_at"] = null; break;
      case "archive": thread["archived_at"] = now; break;
      case "restore": thread["archived_at"] = null; break;
      default: throw HttpError.Code("DOTO_INVALID_INPUT");
    }
    // The client sends the thread's current pin state with every action; pin and unpin change it.
    if (J.Get(body, "pinned") != null && action != "pin" && action != "unpin") { thread["is_pinned"] = J.B(body, "pinned"); thread["pinned_at"] = J.B(body, "pinned") ? now : null; }
    thread["organization_version"] = J.L(thread, "organization_version") + 1; thread["updated_at"] = now;
    return thread;
  }
  /// <summary>The files of a turn, as the reply's artifacts list them.</summary>
  internal object[] ArtifactsOf(string turn) { return Artifacts.Values.Where(a => turn == null || J.S(a, "turn_id") == turn).Select(J.Copy).ToArray(); }
  /// <summary>Without confirmation a preview (count and hash); with it, the memories go if the hash still matches.</summary>
  internal object ClearMemory(Dictionary<string,object> body) {
    bool confirmed = J.B(body, "confirmed"); string hash = MemoryHash(); int count = Memories.Count;
    if (!confirmed) return new Dictionary<string,object> { { "count", count }, { "hash", hash }, { "cleared", false } };
    if (J.S(body, "request_hash") != hash) throw HttpError.Code("DOTO_ASSISTANT_MEMORY_CHANGED", 409);
    Memories.Clear(); MemoryVersion++;
    return new Dictionary<string,object> { { "count", count }, { "hash", MemoryHash() }, { "cleared", true } };
  }
  internal object Intelligence(Dictionary<string,object> body) {
    var data = J.M(body, "data") ?? new Dictionary<string,object>();
    switch (J.S(body, "action")) {
      case "model": {
        var thread = Thread(J.S(data, "thread_id"));
        if (thread == null || (J.Get(data, "expected_version") != null && J.L(data, "expected_version") != J.L(thread, "organization_version"))) throw Missing();
        if (!Models.Contains(J.S(data, "model"))) throw HttpError.Code("DOTO_ASSISTANT_MODEL_FORBIDDEN");
        thread["model_id"] = J.S(data, "model"); thread["organization_version"] = J.L(thread, "organization_version") + 1;
        return new Dictionary<string,object> { { "thread", thread } };
      }
      case "enabled": MemoryEnabled = J.B(data, "enabled"); MemoryVersion++; break;
      // The settings page sends the new name as value.
      case "assistant_name": { string name = J.S(data, "name") ?? J.S(data, "value"); if (!string.IsNullOrWhiteSpace(name)) { AssistantName = name.Trim(); AssistantNameVersion++; } break; }
      case "memory_delete": if (Memories.RemoveAll(m => J.S(m, "id") == J.S(data, "id")) > 0) MemoryVersion++; break;
    }
    return State();
  }
  internal Dictionary<string,object> Remember(string thread, string turnId, string role) {
    var turn = Turn(thread, turnId); if (turn == null) throw Missing();
    string text = role == "assistant" ? J.S(J.M(turn, "result"), "text") : J.S(turn, "message");
    var memory = new Dictionary<string,object> { { "id", Guid.NewGuid().ToString() }, { "source_thread_id", thread }, { "source_turn_id", turnId }, { "source_role", role ?? "user" },
      { "summary", (text ?? "").Length > 120 ? text.Substring(0, 120) : text }, { "created_at", J.Now() }, { "version", 1L } };
    Memories.Add(memory); MemoryVersion++; return memory;
  }
}

sealed partial class Workspace {
  readonly List<Dictionary<string,object>> follows = new List<Dictionary<string,object>>();
  readonly List<Dictionary<string,object>> findings = new List<Dictionary<string,object>>();
  /// <summary>The project of each pending follow proposal, by its turn.</summary>
  readonly Dictionary<string,string> proposedProjects = new Dictionary<string,string>();
  bool followInApp = true, followSystem = true; long followSettingsVersion = 1;

  /// <summary>The reply text: the question answered with the account's open work.</summary>
  internal string Answer(string message) {
    var open = Of("task").Where(Active).OrderBy(t => J.S(t, "planned_date") ?? "9999").ToList();
    var text = new StringBuilder("收到：" + (message ?? "").Trim() + "\n");
    if (open.Count == 0) text.Append("你当前没有进行中的待办。");
    else { text.Append("你当前有 " + open.Count + " 条进行中的待办："); text.Append(string.Join("；", open.Take(5).Select(t => J.S(t, "title") + (J.S(t, "planned_date") == null ? "" : "（" + J.S(t, "planned_date") + "）")))); text.Append("。"); }
    return text.ToString();
  }

  /// <summary>Two ids naming the same GUID, whatever their form (the client sends them hyphenated).</summary>
  internal static bool SameId(string a, string b) { Guid x, y; return Guid.TryParse(a ?? "", out x) && Guid.TryParse(b ?? "", out y) && x == y; }

  /// <summary>
  /// The result of a send, computed from the request by simple rules (README): a skill named by
  /// skill_id answers under its id; attached files are named back and cited; "新建待办：标题"
  /// drafts a task; a message naming an open task and 完成 proposes completing it; a message with
  /// 文档 gets a Markdown file; in the new-follow composer, or with 关注, a message naming an
  /// active project proposes following it; a send from a follow's detail belongs to that follow.
  /// </summary>
  internal Dictionary<string,object> Compose(Dictionary<string,object> body, string message, string turnId, Dictionary<string,object> skill, int history) {
    string model = J.S(body, "model"), text = (skill == null ? "" : "按技能「" + J.S(skill, "name") + "」整理：\n") + Answer(message);
    var result = new Dictionary<string,object> { { "status", "done" }, { "interrupted", false }, { "skill_id", J.S(skill, "id") }, { "actions", new object[0] }, { "sources", new object[0] },
      { "web_sources", new object[0] }, { "artifacts", new object[0] } };
    var files = ((J.Get(body, "input_files") as object[]) ?? new object[0]).OfType<Dictionary<string,object>>().ToList();
    if (files.Count > 0) {
      Func<Dictionary<string,object>,IEnumerable<Dictionary<string,object>>> parts = f => ((J.Get(f, "parts") as object[]) ?? new object[0]).OfType<Dictionary<string,object>>();
      result["input_files"] = files.Select(f => new Dictionary<string,object> { { "name", J.S(f, "name") }, { "sheets", parts(f).Select(x => J.S(x, "sheet")).Where(x => x != null).Distinct().ToArray() } }).ToArray();
      result["file_sources"] = files.Select(f => { string read = string.Concat(parts(f).Select(x => J.S(x, "text"))).Trim(); return new Dictionary<string,object> { { "name", J.S(f, "name") }, { "snippet", read.Length > 60 ? read.Substring(0, 60) : read }, { "excerpt", true } }; }).ToArray();
      text += "\n已读取附件：" + string.Join("、", files.Select((f, i) => "[[file:" + (i + 1) + "]]")) + "。";
    }
    var draft = System.Text.RegularExpressions.Regex.Match(message, "(?:新建|创建|添加)待办[：:]\\s*(.+)$");
    string title = draft.Success ? draft.Groups[1].Value.Trim().TrimEnd('。') : "";
    if (title.Length > 0) result["draft"] = new Dictionary<string,object> { { "id", Guid.NewGuid().ToString("N") }, { "title", title }, { "owner", "self" } };
    var task = title.Length > 0 || !message.Contains("完成") ? null : Of("task").Where(Active).FirstOrDefault(t => message.Contains(J.S(t, "title")));
    if (task != null) {
      // The command a client sends for the change: the task's own fields with the new status, at its version.
      var record = Fields["task"].Where(task.ContainsKey).ToDictionary(f => f, f => task[f]); record["id"] = J.S(task, "id"); record["status"] = "completed";
      result["actions"] = new object[] { new Dictionary<string,object> { { "request_id", Guid.NewGuid().ToString() }, { "kind", "task" }, { "id", J.S(task, "id") }, { "title", J.S(task, "title") }, { "operation", "complete" },
        { "reason", "按你的消息标记完成。" }, { "changes", new[] { new Dictionary<string,object> { { "field", "status" }, { "before", J.S(task, "status") }, { "after", "completed" } } } }, { "domain", "work" }, { "state", "pending" },
        { "command", new Dictionary<string,object> { { "kind", "task" }, { "action", "save" }, { "expected_version", J.L(task, "version") }, { "record", record } } } } };
    }
    if (message.Contains("文档")) {
      string id = Guid.NewGuid().ToString(), path = AccountId + "/artifacts/" + id + ".md", now = J.Now();
      byte[] bytes = Encoding.UTF8.GetBytes("# 助手文档\n\n" + text + "\n");
      Objects[path] = bytes;
      Assistant.Artifacts[id] = new Dictionary<string,object> { { "id", id }, { "turn_id", turnId }, { "filename", "助手文档.md" }, { "format", "md" }, { "state", "ready" }, { "object_path", path },
        { "sha256", CloudServer.Sha256(bytes) }, { "size", bytes.LongLength }, { "latest_revision_id", Guid.NewGuid().ToString() }, { "created_at", now }, { "updated_at", now } };
      result["artifacts"] = new[] { J.Copy(Assistant.Artifacts[id]) };
    }
    // From a follow's detail the client sends that follow's id as project_id.
    var followed = FollowItem(J.S(body, "project_id"));
    var project = followed == null && (J.S(body, "follow_mode") == "compose" || message.Contains("关注")) ? Of("project").Where(Active).FirstOrDefault(p => message.Contains(J.S(p, "title"))) : null;
    if (followed != null) result["project_follow_id"] = J.S(followed, "id");
    else if (project != null) {
      // A new follow has no id yet; project_follow_id is the one it gets when confirmed.
      result["project_follow"] = new Dictionary<string,object> { { "state", "pending" }, { "project_title", J.S(project, "title") } };
      result["project_follow_id"] = Guid.NewGuid().ToString(); proposedProjects[turnId] = J.S(project, "id");
    }
    result["text"] = text;
    result["usage"] = new Dictionary<string,object> { { "model_id", model }, { "input_tokens", message.Length }, { "output_tokens", text.Length }, { "context_budget", 32000 }, { "history_turns", history }, { "compacted", false } };
    return result;
  }

  /// <summary>
  /// The function's action_state: reads or sets the state of a turn's proposed action. An action
  /// whose save has arrived under its request id is done.
  /// </summary>
  internal string ActionState(Dictionary<string,object> body) {
    var turn = Assistant.Turn(J.S(body, "thread"), J.S(body, "turn"));
    var actions = turn == null ? null : J.Get(J.M(turn, "result"), "actions") as object[];
    int index = (int)J.L(body, "index", -1);
    if (actions == null || index < 0 || index >= actions.Length) throw HttpError.Code("DOTO_INVALID_INPUT");
    var action = (Dictionary<string,object>)actions[index]; string state = J.S(action, "state") ?? "pending", next = J.S(body, "state");
    if (state != "dismissed" && receipts.ContainsKey(J.S(action, "request_id") ?? "")) state = "done";
    else if (state != "done" && (next == "pending" || next == "submitted" || next == "dismissed")) state = next;
    action["state"] = state;
    return state;
  }

  /// <summary>
  /// The function's import: the assistant's ready file becomes a managed asset of the library (its
  /// stored bytes), linked to the project when one is named.
  /// </summary>
  internal Dictionary<string,object> Import(Dictionary<string,object> data, CloudServer server) {
    var file = Assistant.Artifacts.Values.FirstOrDefault(a => SameId(J.S(a, "id"), J.S(data, "id")));
    string projectId = J.S(data, "project"), title = string.IsNullOrWhiteSpace(J.S(data, "filename")) ? J.S(file, "filename") : J.S(data, "filename");
    var project = string.IsNullOrEmpty(projectId) ? null : Of("project").FirstOrDefault(p => SameId(J.S(p, "id"), projectId));
    if (file == null || J.S(file, "state") != "ready" || (projectId ?? "") != "" && project == null) return new Dictionary<string,object> { { "error", "文件或项目已不存在，请刷新后重试。" } };
    Receipt(Guid.NewGuid().ToString(), () => {
      var result = Ledger(new Dictionary<string,object> { { "kind", "assets" }, { "action", "save" }, { "expected_version", 0L }, { "link_kind", project == null ? null : "project" }, { "link_id", J.S(project, "id") },
        { "body", new Dictionary<string,object> { { "Id", Guid.NewGuid().ToString("N") }, { "Title", title }, { "OriginalName", title }, { "Source", "managed" }, { "Location", J.S(file, "object_path") }, { "Hash", J.S(file, "sha256") }, { "Size", J.L(file, "size") }, { "Files", new object[0] } } } }, server);
      file["asset_id"] = J.S(J.M(result, "ledger"), "Id"); file["updated_at"] = J.Now();
      return result;
    });
    return J.Copy(file);
  }

  /// <summary>
  /// Findings of a follow item: every record of its project changed since the last check, with
  /// the version before and after.
  /// </summary>
  void Check(Dictionary<string,object> item) {
    if (J.S(item, "state") != "active") return;
    string project = J.A(item, "scope").FirstOrDefault(), since = J.S(item, "checked_at"), now = J.Now();
    Func<Dictionary<string,object>,bool> inside = r => {
      if (r == null) return false;
      string kind = J.S(r, "kind"); if (kind == "project") return J.S(r, "id") == project;
      if (J.S(r, "project_id") == project || J.S(r, "direct_project_id") == project) return true;
      var matter = Get("matter", J.S(r, "matter_id")); return matter != null && J.S(matter, "project_id") == project;
    };
    foreach (var h in history.Where(h => string.CompareOrdinal(J.S(h, "recorded_at"), since) > 0 && inside(J.M(h, "snapshot"))).ToList()) {
      string kind = J.S(h, "kind"), id = J.S(h, "id"); long version = J.L(h, "version");
      var before = history.Where(x => J.S(x, "kind") == kind && J.S(x, "id") == id && J.L(x, "version") < version).OrderBy(x => J.L(x, "version")).LastOrDefault();
      Func<Dictionary<string,object>,object> source = x => x == null ? null : new Dictionary<string,object> { { "kind", kind }, { "id", id }, { "title", J.S(J.M(x, "snapshot"), "title") }, { "version", J.L(x, "version") }, { "fields", Out(J.M(x, "snapshot")) } };
      var finding = new Dictionary<string,object> { { "id", Guid.NewGuid().ToString() }, { "follow_id", J.S(item, "id") }, { "goal", J.S(item, "goal") },
        { "suggestion", (before == null ? "新增：" : "已更新：") + J.S(J.M(h, "snapshot"), "title") }, { "deadline", J.S(J.M(h, "snapshot"), "due_date") }, { "found_at", now }, { "read_at", null }, { "remind_at", null },
        { "project_title", J.S(item, "project_title") }, { "can_remind", true }, { "evidence", new[] { new Dictionary<string,object> { { "key", kind + "|" + id + "|" + version }, { "before", source(before) }, { "after", source(h) } } } } };
      findings.Add(finding); item["latest_finding"] = finding; item["unread"] = J.L(item, "unread") + 1;
      item["activity"] = ((J.Get(item, "activity") as object[]) ?? new object[0]).Concat(new[] { new Dictionary<string,object> { { "event", "finding" }, { "at", now }, { "text", J.S(finding, "suggestion") } } }).ToArray();
    }
    item["checked_at"] = now; item["last_success_at"] = now;
  }

  Dictionary<string,object> Settings() { return new Dictionary<string,object> { { "in_app", followInApp }, { "system_notice", followSystem }, { "version", followSettingsVersion } }; }
  Dictionary<string,object> FollowItem(string id) { return follows.FirstOrDefault(f => J.S(f, "id") == id); }
  Dictionary<string,object> Finding(string id) { return findings.FirstOrDefault(f => J.S(f, "id") == id); }

  internal object ProjectFollow(string action, Dictionary<string,object> data) {
    foreach (var item in follows) Check(item);
    var reply = new Dictionary<string,object> { { "supported", true }, { "available", true }, { "workspace_schema", 1 } };
    string id = J.S(data, "id") ?? J.S(data, "Item1") ?? J.S(data, "value");
    switch (action) {
      case "list": {
        // The following page asks for one state, a search text and a batch; it shows the counts.
        string status = J.S(data, "status"), query = J.S(data, "query") ?? "";
        var matched = follows.Where(f => (status == null || J.S(f, "state") == status) && ((J.S(f, "goal") ?? "") + (J.S(f, "project_title") ?? "")).Contains(query)).ToList();
        reply["settings"] = Settings(); reply["matched"] = matched.Count;
        reply["items"] = matched.Skip((int)J.L(data, "offset")).Take(J.Get(data, "limit") == null ? int.MaxValue : (int)J.L(data, "limit")).ToArray();
        reply["counts"] = new[] { "active", "paused", "ended" }.ToDictionary(s => s, s => follows.Count(f => J.S(f, "state") == s));
        break;
      }
      case "detail": {
        var item = FollowItem(id); List<Dictionary<string,object>> turns;
        reply["item"] = item; reply["findings"] = findings.Where(f => J.S(f, "follow_id") == id).ToArray();
        reply["turns"] = item != null && Assistant.Turns.TryGetValue(J.S(item, "thread_id") ?? "", out turns) ? turns.Select(J.Copy).ToArray() : new object[0];
        break;
      }
      case "feed": {
        var mine = new HashSet<string>(follows.Where(f => J.S(f, "thread_id") == J.S(data, "thread_id")).Select(f => J.S(f, "id")));
        reply["findings"] = findings.Where(f => mine.Contains(J.S(f, "follow_id"))).ToArray(); break;
      }
      case "finding": reply["finding"] = Finding(id); break;
      case "read":
        foreach (var f in findings.Where(f => J.S(f, "id") == id || J.S(f, "follow_id") == id)) if (J.S(f, "read_at") == null) f["read_at"] = J.Now();
        foreach (var item in follows.Where(f => J.S(f, "id") == id || findings.Any(x => J.S(x, "id") == id && J.S(x, "follow_id") == J.S(f, "id")))) item["unread"] = findings.Count(f => J.S(f, "follow_id") == J.S(item, "id") && J.S(f, "read_at") == null);
        reply["state"] = "read"; break;
      case "snooze": {
        var finding = Finding(id); var at = J.Time(J.S(data, "remind_at"));
        if (finding == null || at == null || at <= DateTimeOffset.UtcNow) { reply["state"] = "invalid_time"; break; }
        finding["remind_at"] = at.Value.UtcDateTime.ToString("o"); finding.Remove("lease"); reply["finding"] = finding; break;
      }
      case "source": {
        var finding = Finding(id); var evidence = finding == null ? null : ((object[])finding["evidence"]).Cast<Dictionary<string,object>>().FirstOrDefault(e => J.S(e, "key") == J.S(data, "key"));
        var source = evidence == null ? null : J.M(evidence, "after") ?? J.M(evidence, "before");
        reply["source"] = source;
        var current = source == null ? null : Get(J.S(source, "kind"), J.S(source, "id"));
        reply["historical_source"] = source != null && (current == null || J.L(current, "version") != J.L(source, "version"));
        break;
      }
      case "settings":
        if (J.L(data, "version") != followSettingsVersion) { reply["state"] = "conflict"; break; }
        followInApp = J.B(data, "in_app"); followSystem = J.B(data, "system") || J.B(data, "system_notice"); followSettingsVersion++; reply["settings"] = Settings(); break;
      case "system_claim": {
        if (!followSystem) break;
        var due = findings.FirstOrDefault(f => J.S(f, "read_at") == null && J.Get(f, "claimed") == null && (J.Time(J.S(f, "remind_at")) ?? DateTimeOffset.MinValue) <= DateTimeOffset.UtcNow);
        if (due != null) { due["claimed"] = J.Token(12); reply["id"] = J.S(due, "id"); reply["lease"] = J.S(due, "claimed"); }
        break;
      }
      case "system_ack": {
        var finding = Finding(id);
        if (finding == null || J.S(finding, "claimed") != J.S(data, "lease")) { reply["state"] = "conflict"; break; }
        if (!J.B(data, "delivered")) finding.Remove("claimed");
        reply["state"] = "acknowledged"; break;
      }
      case "pause": case "stop": case "resume": case "retry": {
        var item = FollowItem(id);
        if (item == null || J.S(item, "state") == "ended" || (J.Get(data, "version") != null && J.L(data, "version") != J.L(item, "version"))) { reply["state"] = "conflict"; break; }
        item["state"] = action == "pause" ? "paused" : action == "stop" ? "ended" : "active"; item["failure"] = null;
        if (action == "stop") item["ended_at"] = J.Now();
        item["version"] = J.L(item, "version") + 1; reply["item"] = item; reply["state"] = item["state"]; break;
      }
      case "confirm": case "dismiss": return Proposal(J.S(data, "thread_id"), J.S(data, "envelope_id"), action);
      default: reply["state"] = "unsupported"; break;
    }
    return reply;
  }

  /// <summary>Confirms or dismisses the follow proposal of an assistant turn; confirming starts the follow item.</summary>
  Dictionary<string,object> Proposal(string thread, string turnId, string action) {
    var turn = Assistant.Turn(thread, turnId); var result = J.M(turn, "result"); var proposal = J.M(result, "project_follow");
    if (proposal == null) return new Dictionary<string,object> { { "state", "missing" } };
    string id = J.S(result, "project_follow_id"); var item = FollowItem(id);
    if (J.S(proposal, "state") != "pending") return new Dictionary<string,object> { { "state", J.S(proposal, "state") == "applied" ? "duplicate" : J.S(proposal, "state") }, { "item", item } };
    if (action == "dismiss") { proposal["state"] = "dismissed"; return new Dictionary<string,object> { { "state", "dismissed" } }; }
    string now = J.Now(), project = proposedProjects[turnId];
    item = new Dictionary<string,object> { { "id", id }, { "state", "active" }, { "goal", J.S(turn, "message") }, { "thread_id", thread }, { "project_id", project }, { "project_title", J.S(proposal, "project_title") }, { "scope", new[] { project } },
      { "project_available", true }, { "checking", false }, { "unread", 0 }, { "version", 1L }, { "started_at", now }, { "checked_at", now }, { "last_success_at", now }, { "failure", null },
      { "activity", new object[] { new Dictionary<string,object> { { "event", "started" }, { "at", now }, { "text", "开始关注" } } } } };
    follows.Add(item); proposal["state"] = "applied"; proposal["id"] = id;
    return new Dictionary<string,object> { { "state", "applied" }, { "item", item } };
  }

  /// <summary>
  /// doto_assistant_proposal_review: check reads a turn's proposal disposition before it is applied
  /// (a saved draft, a decided follow or a stopped turn is no longer ready); stop records that the
  /// reply was stopped.
  /// </summary>
  internal object ProposalReview(Dictionary<string,object> body) {
    string turnId = J.S(body, "turn_id"), action = J.S(body, "action");
    var turn = Assistant.Turn(J.S(body, "thread_id"), turnId); if (turn == null) throw HttpError.Code("DOTO_ASSISTANT_THREAD_CONFLICT", 409);
    var result = J.M(turn, "result"); var reviewed = J.M(result, "proposal_review"); var follow = J.M(result, "project_follow");
    string state;
    if (action == "stop") { state = "stopped"; result["interrupted"] = true; result["proposal_review"] = new Dictionary<string,object> { { "turn_id", turnId }, { "state", state } }; }
    else if (action != "check") throw HttpError.Code("DOTO_INVALID_INPUT");
    else state = reviewed != null ? J.S(reviewed, "state") : follow != null && J.S(follow, "state") != "pending" ? J.S(follow, "state")
      : J.M(result, "draft") != null && Get("task", J.S(J.M(result, "draft"), "id")) != null ? "applied" : "ready";
    return new Dictionary<string,object> { { "turn_id", turnId }, { "state", state } };
  }
}

public sealed partial class CloudServer {
  /// <summary>
  /// The assistant's files: artifacts?select=&account_id=eq.&limit=&offset= (a page of rows with the
  /// selected columns), artifacts/&lt;id&gt; (the row, null when there is none) and
  /// rest/v1/artifact-revisions/&lt;revision&gt;/download (the bytes of the file's latest revision).
  /// </summary>
  Reply ArtifactRoute(Workspace space, Call call) {
    var files = space.Assistant.Artifacts.Values.OrderBy(a => J.S(a, "created_at")).ThenBy(a => J.S(a, "id")).ToList();
    string[] parts = call.Path.Split('/');
    if (parts[1] == "rest") {
      var file = parts.Length == 6 && parts[5] == "download" ? files.FirstOrDefault(a => Workspace.SameId(J.S(a, "latest_revision_id"), parts[4])) : null;
      byte[] bytes;
      if (file == null || !space.Objects.TryGetValue(J.S(file, "object_path") ?? "", out bytes)) throw new HttpError(404, new Dictionary<string,object> { { "message", "not found" } });
      return new Reply { ContentType = "application/octet-stream", Body = bytes };
    }
    if (parts.Length > 2) return Reply.Json(files.Where(a => Workspace.SameId(J.S(a, "id"), parts[2])).Select(J.Copy).FirstOrDefault());
    string owner = call.Param("account_id"); string[] columns = (call.Param("select") ?? "*").Split(','); int offset, limit;
    if (!int.TryParse(call.Param("offset"), out offset)) offset = 0;
    if (!int.TryParse(call.Param("limit"), out limit)) limit = int.MaxValue;
    return Reply.Json(files.Where(a => owner == null || owner == "eq." + space.AccountId).Skip(offset).Take(limit)
      .Select(a => columns.Contains("*") ? J.Copy(a) : columns.Where(a.ContainsKey).ToDictionary(c => c, c => a[c])).ToArray());
  }

  /// <summary>
  /// functions/v1/doto-assistant: the actions the client posts there. A send is answered once per
  /// request id; with stream set the reply goes out as status and delta events and a final event.
  /// </summary>
  Reply AssistantRoute(Call call) {
    Workspace space; Dictionary<string,object> body, turn = null, thread = null; string action;
    lock (gate) {
      var account = RestAccount(call); space = Space(account);
      body = call.Json; action = J.S(body, "action"); var a = space.Assistant;
      string threadId = J.S(body, "thread") ?? J.S(body, "thread_id");
      switch (action) {
        case "send": break;
        case "history": { List<Dictionary<string,object>> turns; return Reply.Json(a.Turns.TryGetValue(threadId ?? "", out turns) ? turns.ToArray() : new object[0]); }
        case "title": {
          thread = a.Thread(threadId); if (thread == null) return Reply.Json(new Dictionary<string,object> { { "error", "对话不存在。" } });
          var first = a.Turns[threadId].FirstOrDefault(); if (first != null) { string m = J.S(first, "message") ?? ""; thread["title"] = m.Length > 20 ? m.Substring(0, 20) : m; thread["title_generated"] = true; }
          return Reply.Json(new Dictionary<string,object> { { "thread", thread } });
        }
        case "remember": return Reply.Json(new Dictionary<string,object> { { "memory", a.Remember(threadId, J.S(body, "turn"), J.S(body, "role")) } });
        case "suggest": {
          var source = a.Turns.Where(p => threadId == null || p.Key == threadId).SelectMany(p => p.Value.Select(t => new { thread = p.Key, turn = t })).LastOrDefault();
          string text = source == null ? "今天有哪些待办需要先处理？" : "关于“" + J.S(source.turn, "message") + "”，下一步要安排谁来跟进？";
          return Reply.Json(new Dictionary<string,object> { { "suggestion", text }, { "source_turn_id", source == null ? null : J.S(source.turn, "id") }, { "source_thread_id", source == null ? null : source.thread }, { "pending", false } });
        }
        case "memory_summary":
          return Reply.Json(new Dictionary<string,object> { { "text", a.Memories.Count == 0 ? "暂无记忆。" : string.Join("\n", a.Memories.Select(m => "· " + J.S(m, "summary"))) }, { "updated_at", J.Now() }, { "pending", false }, { "stale", false } });
        case "model": return Reply.Json(J.M((Dictionary<string,object>)a.Intelligence(new Dictionary<string,object> { { "action", "model" }, { "data", new Dictionary<string,object> { { "thread_id", threadId }, { "model", J.S(body, "model") } } } }), "thread"));
        case "action_state": return Reply.Json(space.ActionState(body));
        case "artifacts": return Reply.Json(a.ArtifactsOf(J.S(body, "turn")));
        case "import": return Reply.Json(space.Import(J.M(body, "data") ?? new Dictionary<string,object>(), this));
        case "pin": case "unpin": case "archive": case "restore": return Reply.Json(a.ThreadCommand(body));
        default: return Reply.Json(new Dictionary<string,object> { { "error", "不支持此操作。" } });
      }
      // A send: one turn per request id, so a resend after a lost stream gets the same turn.
      string request = J.S(body, "request") ?? Guid.NewGuid().ToString(), message = J.S(body, "message") ?? "", skillId = J.S(body, "skill_id");
      if (string.IsNullOrWhiteSpace(message)) return Reply.Json(new Dictionary<string,object> { { "error", "请输入问题。" } });
      var skill = a.Skills.FirstOrDefault(k => J.S(k, "id") == skillId);
      if (skillId != null && skill == null) return Reply.Json(new Dictionary<string,object> { { "error", "这个技能已不可用，请重新选择。" } });
      thread = threadId == null ? null : a.Thread(threadId);
      // The page names a new conversation by an id of its own; its first send starts that thread.
      if (threadId != null && thread == null && !Guid.TryParse(threadId, out _)) return Reply.Json(new Dictionary<string,object> { { "error", "对话不存在。" } });
      if (thread != null && J.S(thread, "archived_at") != null) throw HttpError.Code("DOTO_ASSISTANT_ARCHIVED");
      if (thread == null) thread = a.NewThread(message.Length > 20 ? message.Substring(0, 20) : message, J.S(body, "model"), threadId);
      var list = a.Turns[J.S(thread, "id")];
      turn = list.FirstOrDefault(t => J.S(t, "request_id") == request);
      if (turn == null) {
        string id = Guid.NewGuid().ToString();
        turn = new Dictionary<string,object> { { "id", id }, { "request_id", request }, { "message", message }, { "status", "done" }, { "created_at", J.Now() }, { "skill_id", skillId }, { "result", space.Compose(body, message, id, skill, list.Count) } };
        list.Add(turn); thread["updated_at"] = J.Now();
      }
      turn = J.Copy(turn); thread = J.Copy(thread);
    }
    var reply = new Dictionary<string,object> { { "thread", thread }, { "turn", turn }, { "pending", false } };
    if (!J.B(body, "stream")) return Reply.Json(reply);
    string answer = J.S(J.M(turn, "result"), "text") ?? "";
    return new Reply { ContentType = "text/event-stream", Stream = response => {
      response.SendChunked = true; response.Headers["Cache-Control"] = "no-cache";
      var output = response.OutputStream;
      Action<object> send = value => { byte[] data = Encoding.UTF8.GetBytes("data: " + J.Write(value) + "\n\n"); output.Write(data, 0, data.Length); output.Flush(); };
      send(new Dictionary<string,object> { { "type", "status" }, { "text", "正在整理回复" } });
      for (int i = 0; i < answer.Length; i += 16) send(new Dictionary<string,object> { { "type", "delta" }, { "text", answer.Substring(i, Math.Min(16, answer.Length - i)) } });
      send(new Dictionary<string,object> { { "type", "final" }, { "reply", reply } });
    } };
  }
}
}
