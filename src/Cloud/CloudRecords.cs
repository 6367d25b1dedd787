using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Misavex.Cloud {
/// <summary>
/// Reply shapes of the project-follow, notification and assistant calls. Field names are the JSON
/// keys read by JavaScriptSerializer, so they stay snake_case.
/// </summary>
internal sealed class ProjectFollowActivity { public string @event, at, text; }
internal sealed class ProjectFollowSource {
  public string kind, id, title;
  public long version;
  public Dictionary<string,object> fields;
}
internal sealed class ProjectFollowEvidence {
  public string key;
  public ProjectFollowSource before, after;
  /// <summary>
  /// The record the change is about: its current version, or the last one seen when it left.
  /// </summary>
  [ScriptIgnore] public ProjectFollowSource Source { get { return after ?? before; } }
}
internal sealed class ProjectFinding {
  public string id, follow_id, goal, suggestion, deadline, found_at, read_at, remind_at, project_title;
  public bool can_remind, reminder_due;
  public ProjectFollowEvidence[] evidence;
}
internal sealed class ProjectFollowItem {
  public string id, state, goal, thread_id, project_id, project_title, failure, progress_text, progress_at, progress_turn_id, started_at, ended_at, last_success_at;
  public long version;
  public string[] scope;
  public bool? project_available;
  public bool checking;
  public int unread;
  public ProjectFinding latest_finding;
  public ProjectFollowActivity[] activity;
}
internal sealed class ProjectFollowPreferences { public bool in_app, system_notice; public long version; }
internal sealed class ProjectFollowProposal { public string id, state, project_title; }
internal sealed class ProjectFollowReply {
  public bool supported, available, historical_source;
  public int workspace_schema, matched;
  public Dictionary<string, int> counts;
  public string id, lease, state, finding_id;
  public ProjectFollowPreferences settings;
  public ProjectFollowItem item;
  public ProjectFollowItem[] items;
  public ProjectFinding finding;
  public ProjectFinding[] findings;
  public ProjectFollowSource source;
  public AssistantTurn[] turns;
  public CloudDocument[] documents;
}
/// <summary>
/// A document of the followed project, as the follow detail lists it.
/// </summary>
internal sealed class CloudDocument { public string kind, id, title; public long version; }
internal sealed class NotificationLease { public string notification_id, lease, expires_at; }
internal sealed class NotificationEnvelope { public string notification_id; public NotificationLease lease; }
internal sealed class NotificationHistoryPage { public NotificationHistory[] notifications; }
internal sealed class TestNotificationReply { public string state; }
internal sealed class AssistantSkill {
  public string id, name, description, icon;
  [ScriptIgnore] public string Name { get { return name; } }
  [ScriptIgnore] public string Description { get { return description; } }
  /// <summary>
  /// A usable skill has a GUID id and a name.
  /// </summary>
  [ScriptIgnore] public bool IsValid { get { Guid unused; return Guid.TryParse(id, out unused) && !string.IsNullOrWhiteSpace(name); } }
  /// <summary>
  /// An empty query matches every skill; otherwise the name or description must contain it,
  /// ignoring case.
  /// </summary>
  public bool Matches(string query) {
    query = (query ?? "").Trim();
    return query.Length == 0 || (name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 || (description ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
  }
}
internal sealed class AssistantSkills { public AssistantSkill[] items; }
internal sealed class AssistantArtifacts { public AssistantArtifact[] items; }
internal sealed class AssistantArtifactTokenReceipt { public string artifact_id, token, content_type, content_md5_base64; }
/// <summary>
/// The body of an rpc that takes no arguments; it is sent as {}.
/// </summary>
internal sealed class EmptyRequest { }
/// <summary>
/// Cached local file paths of cloud assets, keyed by asset id.
/// </summary>
internal sealed class AssetCache { public Dictionary<string,string> mappings = new Dictionary<string,string>(); }
}
