/*
 * Sends one assistant question on a thread, streams the reply into a turn that is shown live, and
 * then settles that turn as done, error or stopped. For the whole send, the thread is held in the
 * shared sets assistantSending, assistantStops and assistantAttachmentSends, and the finally block
 * removes it, so a second send on the same thread is refused meanwhile. The captured account is
 * checked again after each await and inside the stream callback, so a reply that arrives after an
 * account switch never touches the UI. A stop is confirmed with the server only after cleanup, and
 * a finished proposal may then be confirmed or applied automatically.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Web.Script.Serialization;
using Forms = System.Windows.Forms;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
/// <summary>
/// Returns the final turn only when a proposal finished on the same account. Every guard failure,
/// cancellation, error or account change yields null.
/// </summary>
async Task<AssistantTurn> SendAssistantMessage(string thread, string draftText, string followId, bool fromComposer)
{
    var account = assistantAccount; bool attached, receivedReply;
    // Only composer sends carry a skill id.
    string skillId = fromComposer && AssistantCurrentSkill != null ? AssistantCurrentSkill.id : null;
    string question = draftText.Trim();
    // If the trimmed question is empty, the thread is already sending, the account differs or the
    // host is offline, the method returns null before any state changes.
    if (question.Length == 0 || thread == null || assistantSending.Contains(thread) || !SameProjectFollowAccount(account) || !cloudHost.Online) return null;
    bool followComposer = fromComposer && thread == followingComposerThread;
    IList<LocalAttachment> localFiles = fromComposer ? CurrentAssistantAttachments() : new List<LocalAttachment>();
    attached = localFiles.Count > 0; bool proposalFinished = false; receivedReply = false;
    Point? sendOrigin = attached ? AssistantAttachmentSendOrigin() : (Point?)null;
    AssistantInputFile[] uploadFiles = attached ? localFiles.Select(f => new AssistantInputFile { name = f.name, parts = f.Parts.ToArray() }).ToArray() : null;
    // Retry records keep a turn id stable across resends. Following sends use their own map, keyed
    // by the follow id when there is one and by the thread otherwise.
    var retryMap = followComposer || followId != null ? followingMessageRetries : assistantAttachmentRetries;
    bool retryResolved = attached || followComposer || followId != null; string retryThread = followId ?? thread;
    AttachmentRetry retry;
    // A stored record is reused only when both question and skill match. Resending the same text
    // after a failed attachment send therefore reuses its id, and the old turn is replaced in
    // place instead of duplicated. Plain composer sends without files or follow context always get
    // a fresh id and store no record.
    if (!retryResolved || !retryMap.TryGetValue(retryThread, out retry) || retry.message != question || retry.skillId != skillId)
        retry = new AttachmentRetry { id = Guid.NewGuid().ToString(), message = question, skillId = skillId };
    if (retryResolved) retryMap[retryThread] = retry;
    var turn = new AssistantTurn { id = retry.id, message = question, skill_id = skillId, status = "running", created_at = DateTime.UtcNow.ToString("o"), input_files = attached ? AssistantFileLabels(localFiles) : null };
    // The attachments are taken off the thread while the send runs. The finally block puts them
    // back if no proposal finished.
    if (attached) { assistantAttachmentSends.Add(thread); assistantReadGeneration++; assistantAttachments.Remove(thread); }
    ClearAssistantMiloTerminal();
    if (!assistantTurns.ContainsKey(thread)) assistantTurns[thread] = new List<AssistantTurn>();
    // When the follow detail on screen belongs to this follow id, its turns supply the earlier
    // turn that is later used to judge explicit following requests.
    IEnumerable<AssistantTurn> displayedTurns = assistantTurns[thread]; if (followId != null && followingCurrentDetail != null && followingCurrentDetail.item != null && followingCurrentDetail.item.id == followId && followingCurrentDetail.turns != null) displayedTurns = followingCurrentDetail.turns;
    var previous = displayedTurns.Where(t => t.id != turn.id).OrderBy(t => ProjectTime(t.created_at)).LastOrDefault();
    int replacement = assistantTurns[thread].FindIndex(t => t.id == turn.id);
    if (replacement < 0) assistantTurns[thread].Add(turn); else assistantTurns[thread][replacement] = turn;
    // The cancellation source is published in assistantStops so a stop action can cancel this
    // send. It is disposed in finally.
    assistantSending.Add(thread); var stop = new System.Threading.CancellationTokenSource(); assistantStops[thread] = stop; Task<string> checkTask = null;
    try {
        if (fromComposer && thread == assistantThreadId) { assistantInput.Clear(); assistantNotice.Text = ""; }
        if (attached) RenderAssistantAttachments();
        RenderAssistantMessages();
        // The fly-in runs only for the thread and the pending count that are set here.
        if (sendOrigin.HasValue) { assistantDraftThreadId = thread; assistantPendingAttachmentAnimations++; }
        if (sendOrigin.HasValue) AnimateAssistantAttachmentSend(thread, turn.id, sendOrigin.Value);
        UpdateAssistantInput();
        var reply = await cloudHost.Client.AssistantSendStream(thread, turn.id, question, ModelForAssistantThread(thread), e => {
            // Only start, delta and artifact events count as a received reply. This flag decides
            // whether a failed attachment send keeps its turn or drops it.
            if (account == assistantAccount && (e.type == "start" || e.type == "delta" || e.type == "artifact")) receivedReply = true;
            if (account != assistantAccount) return;
            // A reset clears the streamed text but keeps any artifacts already received.
            if (e.type == "reset") turn.result = new AssistantResult { status = "running", text = "", artifacts = turn.result == null ? new AssistantArtifact[0] : turn.result.artifacts };
            else if (e.type == "artifact" && e.artifact != null) {
                if (turn.result == null) turn.result = new AssistantResult { status = "running", text = "" };
                var artifacts = turn.result.artifacts ?? new AssistantArtifact[0];
                // An artifact with an existing id replaces the old one and moves to the end. An
                // artifact with a new id is appended.
                turn.result.artifacts = artifacts.Where(f => f.id != e.artifact.id).Concat(new[] { e.artifact }).ToArray();
                assistantArtifactLoaded.Remove(turn.id);
                if (thread == assistantThreadId) RenderAssistantMessagesKeepingScroll();
            } else if (e.type == "delta") { if (turn.result == null) turn.result = new AssistantResult { status = "running", text = "" }; turn.result.text += e.text; }
            AssistantMessageText live;
            if (thread == assistantThreadId && assistantLiveAnswers.TryGetValue(turn.id, out live)) {
                var text = turn.result == null ? "" : turn.result.text;
                if (attached) text = FormatAssistantFileMarkers(text, null);
                // With no text yet, the live bubble shows a pulsing placeholder. Once text
                // arrives, the animation is removed and opacity is set back to full.
                if (string.IsNullOrEmpty(text)) { live.SetContent("•••", true); live.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.3, 1, TimeSpan.FromMilliseconds(650)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }); }
                else { live.BeginAnimation(UIElement.OpacityProperty, null); live.Opacity = 1; live.SetContent(AssistantCitationText.Parse(text, null).Text, true, true); }
                // The view scrolls only when nothing is selected and it is within 90 pixels of the
                // bottom, so a reader who scrolled up is not pulled down.
                var scroller = assistantScroll; if (scroller != null && live.Selection.IsEmpty && scroller.ScrollableHeight - scroller.VerticalOffset < 90) scroller.ScrollToEnd();
            }
            UpdateAssistantMilo();
        }, stop.Token, uploadFiles, skillId, projectFollowAvailable || followId != null || followComposer, followId, followComposer, followId != null && followingSelection == followId ? followingFindingId : null);
        // After an account switch the reply is dropped. The finally block still releases the
        // thread but skips UI updates.
        if (account != assistantAccount) return null;
        stop.Token.ThrowIfCancellationRequested();
        if (reply.turn != null) {
            receivedReply = true;
            // A turn counts as finished only when it is done and its result is neither an error
            // nor interrupted. This flag gates automatic confirmation and stops the error path
            // from overwriting the turn.
            proposalFinished = reply.turn.status == "done" && reply.turn.result != null && reply.turn.result.status != "error" && !reply.turn.result.interrupted;
            // Once the server turn is no longer running, its retry record is dropped, so a later
            // send of the same text gets a new id.
            if (retryResolved && reply.turn.status != "running") retryMap.Remove(retryThread);
            // File labels built before sending are copied onto the server turn.
            if (attached) reply.turn.input_files = turn.input_files;
            int replaced = assistantTurns[thread].FindIndex(t => t.id == turn.id);
            if (replaced >= 0) { assistantTurns[thread][replaced] = reply.turn; }
            turn = reply.turn;
        } else { turn.status = reply.pending ? "running" : "error"; turn.result = new AssistantResult { artifacts = turn.result == null ? new AssistantArtifact[0] : turn.result.artifacts, status = turn.status, text = reply.error ?? reply.text ?? UiText.T("暂未返回结果，请点击顶部刷新核对。") }; }
        if (fromComposer && thread == assistantThreadId) assistantNotice.Text = reply.error ?? (reply.pending ? reply.text : "");
        // A reply counts as complete only when it carries no draft and no actions. A result that
        // still waits for a decision signals nothing here.
        bool completedReply = reply.turn != null && reply.turn.status == "done" && reply.turn.result != null && !reply.turn.result.interrupted && reply.turn.result.draft == null && (reply.turn.result.actions ?? new AssistantAction[0]).Length == 0;
        bool terminalError = reply.turn != null && reply.turn.status == "error" || !string.IsNullOrEmpty(reply.error);
        if (completedReply) SignalAssistantMilo(thread, turn.id, "complete"); else if (terminalError) SignalAssistantMilo(thread, turn.id, "error");
        var threads = await cloudHost.Client.AssistantThreads();
        // The thread list, archive and history are refreshed only while the same account is
        // active.
        if (account == assistantAccount) { assistantModels.Remove(thread); assistantThreadList = threads; assistantArchivedThreads = (cloudHost.Client.ReadAssistantCache().archived) ?? new AssistantThread[0]; RenderAssistantThreads(); await cloudHost.Client.AssistantHistory(thread); RefreshAssistantTitles(); }
        stop.Token.ThrowIfCancellationRequested();
    } catch (OperationCanceledException) {
        if (account == assistantAccount) {
            proposalFinished = false;
            // A stopped turn is shown as done, with a stop message only if nothing had streamed.
            turn.status = "done"; if (turn.result == null) turn.result = new AssistantResult { status = "done", text = UiText.T("已停止生成。") };
            // A cancelled proposal is not applyable: discard any draft/action carried in this run's local object.
            turn.result.interrupted = true; turn.result.draft = null; turn.result.project_follow = null; turn.result.actions = new AssistantAction[0];
            if (retryResolved) retryMap.Remove(retryThread);
            SignalAssistantMilo(thread, turn.id, "stopped");
            if (fromComposer && thread == assistantThreadId) assistantNotice.Text = "";
            // The stop is reported to the server, and its answer is awaited after the finally
            // block so that cleanup is not delayed.
            checkTask = cloudHost.Client.ReviewAssistantProposal("stop", thread, turn.id, skillId);
        }
    } catch (Exception ex) {
        // A proposal that already finished stays intact even if a later step, such as the thread
        // refresh, throws.
        if (account == assistantAccount && !proposalFinished) {
            // Partial text is kept and an interruption note is appended. With no text yet, the
            // exception message is shown instead.
            turn.status = "error"; turn.result = new AssistantResult { artifacts = turn.result == null ? new AssistantArtifact[0] : turn.result.artifacts, status = "error", interrupted = true, text = turn.result != null && !string.IsNullOrEmpty(turn.result.text) ? turn.result.text + UiText.T("\n\n回复中断，内容尚未完整。") : ex.Message };
            SignalAssistantMilo(thread, turn.id, "error");
            if (fromComposer && thread == assistantThreadId) {
                assistantNotice.Text = UiText.T(attached ? "发送未完成，问题与附件已保留。" : "请先点击顶部刷新核对结果；原问题已保留。");
                if (string.IsNullOrEmpty(assistantInput.Text)) assistantInput.Text = question;
            }
        }
    } finally {
        assistantSending.Remove(thread); assistantStops.Remove(thread); assistantAttachmentSends.Remove(thread); stop.Dispose();
        if (account == assistantAccount) {
            // A failed attachment send restores the files and the untrimmed draft. The turn is
            // dropped only if nothing streamed; otherwise its partial reply stays visible.
            if (attached && !proposalFinished) {
                assistantAttachments[thread] = localFiles.ToList();
                if (!receivedReply) assistantTurns[thread].Remove(turn);
                assistantInputs[thread] = draftText; if (thread == assistantThreadId) assistantInput.Text = draftText;
            }
            if (thread == assistantThreadId) { if (attached) RenderAssistantAttachments(); RenderAssistantMessages(); }
            UpdateAssistantInput(); RefreshAssistantSuggestion();
        }
    }
    if (checkTask != null) {
        bool stopConfirmed;
        // A stop is confirmed only when the server answers "stopped". A cloud failure or
        // cancellation counts as unconfirmed.
        try { stopConfirmed = (await checkTask) == "stopped"; } catch (CloudFailure) { stopConfirmed = false; } catch (OperationCanceledException) { stopConfirmed = false; }
        // The warning appears only if this turn is still the last one on the visible composer
        // thread.
        if (!stopConfirmed && account == assistantAccount && thread == assistantThreadId && fromComposer && assistantTurns.TryGetValue(thread, out var all) && all.LastOrDefault() == turn) assistantNotice.Text = UiText.T("助手回复中断，请重新打开对话核对。");
    }
    // proposalFinished also guarantees that turn.result is set for the checks below.
    if (!proposalFinished || !SameProjectFollowAccount(account)) return null;
    // A project follow proposal is confirmed automatically only for an explicit following request.
    // Otherwise, a follow send that forms an explicit task batch has its actions applied.
    if (turn.result.project_follow != null && ExplicitFollowingRequest(question, previous, turn.result.project_follow, followComposer, followId)) await FinishProjectFollowProposal(turn, "confirm", thread);
    else if (followId != null && IsExplicitFollowingTaskBatch(question, previous, turn)) await ApplyAssistantActions(thread, turn);
    if (thread == assistantThreadId && IsAssistantPage) RenderAssistantMessagesKeepingScroll();
    return turn;
}
    }
}
