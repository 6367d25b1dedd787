/*
 * Methods of the shell that keep project-follow findings in step with the cloud: they poll a
 * thread's findings feed, confirm or dismiss a proposal on an assistant turn, open a finding's
 * linked source and mark findings read. Every method that awaits the cloud first captures
 * assistantAccount and checks it again afterwards with SameProjectFollowAccount, so a reply that
 * arrives after an account switch is dropped. The methods share state: projectFollowFeeds caches
 * each thread's last feed, projectFollowBusy holds the turns with a request in flight and
 * projectFollowErrors holds a message for each turn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Converters;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using Misavex.Cloud;
using Clipboard = System.Windows.Clipboard;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>Announces project findings that crossed their follow-up deadline since the last completed check.</summary>
        private async Task AnnounceDueProjectFollowFindings(string thread, bool animate) {
            // Returns quietly when the feature is off, no thread is given, the assistant page is
            // not showing or the host is offline.
            if (!projectFollowSupported || thread == null || !IsAssistantPage || !cloudHost.Online) return;
            string account = assistantAccount;
            try {
                var reply = await cloudHost.Client.ProjectFollow("feed", new { thread_id = thread });
                // Drops the reply if the account changed or the user moved to another thread while
                // the request was running.
                if (!SameProjectFollowAccount(account) || thread != assistantThreadId) return;
                bool known = projectFollowFeeds.TryGetValue(thread, out var before);
                var feed = reply.findings ?? new ProjectFinding[0];
                // Compares the JSON of the new and the cached feed, so an unchanged feed causes no
                // re-render. The first feed for a thread is never compared; it is always stored
                // and rendered.
                if (known && Json.Write(feed) == Json.Write(before)) return;
                projectFollowFeeds[thread] = feed;
                // The view counts as at the bottom when less than 36 pixels of scroll remain.
                bool atBottom = assistantScroll.ScrollableHeight - assistantScroll.VerticalOffset < 36;
                // True when no message view has a text selection, since a re-render while
                // animating could disturb one.
                bool nonePainting = !assistantMessageViews.Values.Any(m => !m.Selection.IsEmpty);
                bool repeatAnimations = atBottom && nonePainting;
                if (known && animate) {
                    // New findings are those whose ids were not in the cached feed. For example, a
                    // cached feed {a,b} and a new feed {a,b,c,d} give [c,d]. If animations may
                    // repeat, only d is animated; otherwise c and d are both added to the hidden
                    // set.
                    var prior = new HashSet<string>((before ?? new ProjectFinding[0]).Select(f => f.id));
                    var added = feed.Where(f => !prior.Contains(f.id)).ToArray();
                    if (added.Length > 0 && repeatAnimations) projectFollowAnimated = added[added.Length - 1].id;
                    else foreach (var hidden in added) projectFollowHidden.Add(hidden.id);
                }
                // Adds a finding to the reminded set only when it is due now and was not already
                // due in the cached feed. On a thread's first load, every due finding is added.
                foreach (var f in feed.Where(f => f.reminder_due && (!known || !before.Any(old => old.id == f.id && old.reminder_due)))) projectFollowReminded.Add(f.id);
                // Findings that are no longer due leave the set, so a later due state counts as
                // new again.
                foreach (var f in feed.Where(f => !f.reminder_due)) projectFollowReminded.Remove(f.id);
                UpdateProjectFollowHeader();
                RenderAssistantMessagesCore(!repeatAnimations, false);
            } catch { }
        }

        /// <summary>Carries the user's explicit project decision line by line across app-server Free↔Enhanced transitions.</summary>
        private async Task<bool> FinishProjectFollowProposal(AssistantTurn turn, string action, string thread) {
            var proposal = turn.result.project_follow;
            // HashSet.Add both marks the turn as busy and returns false if it is already busy, so
            // a second click on the same turn does nothing.
            if (proposal.state != "pending" || !SameProjectFollowAccount(assistantAccount) || !cloudHost.Online || !projectFollowBusy.Add(turn.id)) return false;
            string account = assistantAccount;
            projectFollowErrors.Remove(turn.id);
            // Re-rendering here shows the busy state before the request starts.
            if (thread == assistantThreadId && IsAssistantPage) RenderAssistantMessagesCore(true, false);
            try {
                ProjectFollowReply reply = null;
                // A failed request leaves reply null, which sends the outcome to reconciliation
                // below.
                try { reply = await cloudHost.Client.ProjectFollow(action, new { thread_id = thread, envelope_id = turn.id }); } catch { }
                if (!SameProjectFollowAccount(account)) return false;
                if (reply == null) {
                    await ReconcileProjectFollowProposal(thread, turn, account);
                } else if ((new[] { "applied", "duplicate", "dismissed", "superseded" }).Contains(reply.state)) {
                    // A terminal state is copied onto the proposal. Any other reply state becomes
                    // an error message, and the proposal stays pending.
                    proposal.state = reply.state;
                    if (reply.item != null) proposal.id = reply.item.id;
                    if (reply.state == "applied") await RefreshProjectFollows(true);
                } else {
                    projectFollowErrors[turn.id] = ProjectFollowError(reply.state);
                }
                // Reads the state from the turn again, not from proposal, because reconciliation
                // may replace the turn's project_follow object.
                string outcome = turn.result.project_follow.state;
                // Only a confirm that ends applied or duplicate returns true. A successful dismiss
                // returns false.
                return action == "confirm" && (outcome == "applied" || outcome == "duplicate");
            } finally {
                // Clearing the busy mark and re-rendering happen only when the account is
                // unchanged.
                if (account == assistantAccount) {
                    projectFollowBusy.Remove(turn.id);
                    if (thread == assistantThreadId && IsAssistantPage) RenderAssistantMessagesCore(true, false);
                    if (IsFollowingPage && followingSelection != null) RenderFollowingDetail(true);
                }
            }
        }

        /// <summary>
        /// Finds out the real outcome of a request that failed by looking up the same turn id in
        /// the thread's history. A non-pending remote state is adopted. Otherwise the turn gets a
        /// retry message.
        /// </summary>
        private async Task ReconcileProjectFollowProposal(string thread, AssistantTurn turn, string account) {
            try {
                var entries = await cloudHost.Client.AssistantHistory(thread);
                var remote = entries.FirstOrDefault(t => t.id == turn.id);
                if (!SameProjectFollowAccount(account)) return;
                if (remote?.result?.project_follow != null && remote.result.project_follow.state != "pending") {
                    turn.result.project_follow = remote.result.project_follow;
                    await RefreshProjectFollows(true);
                    return;
                }
            } catch { }
            // Reached when the turn is missing from the history, is still pending, or the history
            // request failed.
            if (account == assistantAccount) projectFollowErrors[turn.id] = UiText.T("关注状态尚未确认，请重试。");
        }

        /// <summary>Opens the exact linked version when it still exists; otherwise showing the current item can only be neutral.</summary>
        private async Task OpenProjectFollowSource(ProjectFinding finding, ProjectFollowEvidence evidence, TextBlock feedback) {
            string account = assistantAccount;
            try {
                var reply = await cloudHost.Client.ProjectFollow("source", new { id = finding.id, key = evidence.key });
                if (!SameProjectFollowAccount(account)) return;
                if (reply.source == null) { feedback.Text = UiText.T("原版本不可用"); return; }
                // A historical source or a quote is shown as the stored version without a lookup
                // in the snapshot.
                if (reply.historical_source || reply.source.kind == "quote") {
                    ShowProjectFindingSourceVersion(finding, reply.source);
                    return;
                }
                // Refreshes the snapshot so the existence check uses current data. It stops if the
                // account changed or the snapshot belongs to another account.
                await cloudHost.Refresh(true);
                if (!SameProjectFollowAccount(account) || cloudHost.Snapshot == null || cloudHost.Snapshot.account_id != account) return;
                var source = reply.source;
                bool exists;
                // Quotes and assets are looked up in the ledger rows whose kind is the plural
                // table name, and they must match both id and version.
                if (source.kind == "quote" || source.kind == "asset") {
                    string table = source.kind == "quote" ? "quotes" : "assets";
                    exists = cloudHost.Snapshot.ledger.Where(l => l.kind == table).Select(l => l.Record()).Any(r => r.Id == source.id && r.Version == source.version);
                } else if (source.kind == "task") {
                    exists = cloudHost.Snapshot.tasks.Any(t => t.id == source.id && t.version == source.version);
                } else {
                    exists = cloudHost.Snapshot.records.Any(r => r.id == source.id && r.kind == source.kind && r.version == source.version);
                }
                // Opens the source only when the exact linked version still exists; a newer
                // version counts as unavailable.
                if (!exists) { feedback.Text = UiText.T("原版本不可用"); return; }
                // Closes the project-follow layer before navigating so the source is not hidden
                // behind it.
                if (projectFollowLayer != null) CloseProjectFollowLayer(false);
                OpenAssistantSource(source.kind, source.id);
            } catch {
                if (account == assistantAccount) feedback.Text = UiText.T("暂时无法打开来源，请重试。");
            }
        }

        /// <summary>Tells the cloud that a project finding has been read.</summary>
        private async Task MarkProjectFollowFindingRead(string id) {
            // Marking a finding read is best effort: nothing is sent while offline, and a failure
            // is ignored without a retry.
            if (cloudHost == null || !cloudHost.Online) return;
            try { await cloudHost.Client.ProjectFollow("read", new { id }); } catch { }
        }
    }
}
