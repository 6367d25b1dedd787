using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Misavex.Cloud
{
    internal sealed class AssistantDraft
    {
        public string id;
        public string title;
        public string notes;
        public string owner;
        public string matter_id;
        public string project_id;
        public string planned_date;
        public string planned_time;
        public int planned_minutes;
        public Todo TaskRecord()
        {
            return new Todo
            {
                Id = id,
                Title = title,
                Notes = notes,
                Owner = owner ?? "self",
                MatterId = matter_id,
                DirectProjectId = project_id,
                Planned = planned_date,
                PlannedTime = planned_time,
                PlannedMinutes = planned_minutes
            };
        }
    }
    internal sealed class AssistantSource { public string kind, id, title; }
    internal sealed class AssistantUsage
    {
        public string model_id;
        public int input_tokens, output_tokens, context_budget, history_turns;
        public bool compacted;
    }
    internal sealed class AssistantWebSource { public string title, url; }
    internal sealed class AssistantWebEvidence { public int attempts, completed; }
    internal sealed class AssistantProposalReview
    {
        public string turn_id, state;
    }
    internal sealed class AssistantResult
    {
        public string status;
        public string text;
        public string skill_id;
        public bool interrupted;
        public AssistantDraft draft;
        /// <summary>
        /// Empty arrays, not null, so callers can enumerate actions, sources, web sources and
        /// artifacts when the payload omits them; input_files and file_sources have no initializer
        /// and can be null.
        /// </summary>
        public AssistantAction[] actions = new AssistantAction[0];
        public AssistantSource[] sources = new AssistantSource[0];
        public AssistantUsage usage;
        public AssistantWebSource[] web_sources = new AssistantWebSource[0];
        public AssistantWebEvidence web_search;
        public AssistantArtifact[] artifacts = new AssistantArtifact[0];
        public AssistantInputFileInfo[] input_files;
        public AssistantFileSource[] file_sources;
        public AssistantProposalReview proposal_review;
        public ProjectFollowProposal project_follow;
        public string supersedes_follow;
        public string project_follow_id;
    }
    internal sealed class AssistantTurn
    {
        public string id;
        public string thread_id;
        public string message;
        public string status;
        public string created_at;
        public string skill_id;
        public AssistantResult result;
        public AssistantInputFileInfo[] input_files;
        /// <summary>
        /// Internal rather than public, so JavaScriptSerializer neither reads nor writes it; it is
        /// only ever set from code.
        /// </summary>
        internal ProjectFinding Finding;
    }
    internal sealed class AssistantThread
    {
        public string id;
        public string title;
        public string updated_at;
        /// <summary>
        /// These defaults hold when the payload lacks the keys: the model matches the first entry
        /// of AssistantState's default model list, and organization_version starts at 1.
        /// </summary>
        public string model_id = "gpt-6-luna";
        public string pinned_at;
        public string archived_at;
        public long organization_version = 1;
        public bool is_pinned, title_generated, command_running;
        public string thread_type;
    }
    internal sealed class AssistantMemory
    {
        public string id, source_thread_id, source_turn_id, source_role;
        public string summary, created_at;
        public long version;
    }
    internal sealed class AssistantState
    {
        public long memory_version, assistant_name_version, user_name_version;
        public string user_name;
        /// <summary>
        /// Memory is on, and the assistant name and model list have values, unless the payload
        /// supplies others.
        /// </summary>
        public bool memory_enabled = true;
        public string assistant_name = "Milo";
        public string[] available_models = new[] { "gpt-6-luna", "gpt-6.1-sol" };
        public AssistantMemory[] memories = new AssistantMemory[0];
    }
    internal sealed class AssistantMemoryOverview
    {
        public string text, updated_at;
        public bool pending, stale;
    }
    internal sealed class AssistantClearPreview
    {
        public int count;
        public string hash;
        public bool cleared;
    }
    internal sealed class AssistantSuggestion
    {
        public string suggestion;
        public string source_turn_id;
        public string source_thread_id;
        public bool pending;
    }
    /// <summary>
    /// One shape serves many kinds of response, so fields a given response does not carry stay null
    /// or false and must be checked before use.
    /// </summary>
    internal sealed class AssistantReply
    {
        public string error;
        public string text;
        public string updated_at;
        public string suggestion;
        public string source_turn_id;
        public string source_thread_id;
        public bool pending;
        public bool stale;
        public AssistantTurn turn;
        public AssistantThread thread;
        public AssistantTurn[] turns;
        public AssistantThread[] threads;
        public AssistantThread[] archived;
        public AssistantMemory memory;
        public AssistantSkill[] skills;
    }
    /// <summary>
    /// A new cache starts with empty collections and default state and memory overview, so it can
    /// be read before anything is loaded.
    /// </summary>
    internal sealed class AssistantCache
    {
        public Dictionary<string, AssistantArtifact> artifacts = new Dictionary<string, AssistantArtifact>();
        public AssistantThread[] threads = new AssistantThread[0];
        public AssistantThread[] archived = new AssistantThread[0];
        public Dictionary<string, AssistantTurn[]> turns = new Dictionary<string, AssistantTurn[]>();
        public AssistantState state = new AssistantState();
        public AssistantMemoryOverview overview = new AssistantMemoryOverview();
        public Dictionary<string, AssistantSuggestion> suggestions = new Dictionary<string, AssistantSuggestion>();
    }
    /// <summary>
    /// Only the fields present in an event's payload are set; the rest stay null.
    /// </summary>
    internal sealed class AssistantStreamEvent
    {
        public string type;
        public string text;
        public AssistantReply reply;
        public AssistantArtifact artifact;
    }
    internal sealed class AssistantChange
    {
        /// <summary>
        /// before and after are plain strings, whatever the type of the changed field.
        /// </summary>
        public string field, before, after;
    }
    internal sealed class AssistantAction
    {
        public string request_id;
        public string kind;
        public string id;
        public string title;
        public string operation;
        public string reason;
        public AssistantChange[] changes = new AssistantChange[0];
        public string domain;
        public string state;
        public string error;
        /// <summary>
        /// JavaScriptSerializer turns a nested JSON object into Dictionary&lt;string, object&gt;,
        /// so command keeps its keys and values in that untyped form.
        /// </summary>
        public Dictionary<string, object> command;
    }
    internal sealed class AssistantActionReceipt { public string state; }
}
