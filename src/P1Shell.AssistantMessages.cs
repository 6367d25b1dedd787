using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        // Built copy: LoadAssistantState and RefreshAssistantThreads in P1Shell.AssistantThreads.cs / P1Shell.WeekSavesAndAssistantInput.cs.
#if FIRST_COMMIT_COPY
        /// <summary>
        /// Load failures are swallowed and the existing state is kept.
        /// </summary>
        async System.Threading.Tasks.Task ReloadAssistant()
        {
            Misavex.Cloud.AssistantState state; try { state = await CloudApi.AssistantAsync(null, null, false); } catch { return; }
            // The previous profile is captured before any state is overwritten, so the identity
            // comparison below sees old against new.
            Misavex.Cloud.AssistantProfile savedProfile = assistantProfile;
            assistantState = state;
            assistantThreadId = state.thread.id;
            assistantArchivedThreads = state.archived_threads ?? new Misavex.Cloud.AssistantThread[] { };
            Dictionary<string, Misavex.Cloud.AssistantAttachment> restoredAttachments =
                state.attachments == null ? new Dictionary<string, Misavex.Cloud.AssistantAttachment>()
                : state.attachments.ToDictionary(item => item.id, item => item);
            // This drops selected attachments that the server no longer lists. Server entries are
            // then copied back over the map, so on a duplicate id the server value wins.
            foreach (string id in assistantSelectedAttachments.Where(homeAssistantAttachments.ContainsKey).ToArray())
                if (!restoredAttachments.ContainsKey(id))
                    homeAssistantAttachments.Remove(id);
            // Removing edit attachments clears the whole map, which is then rebuilt only from the
            // server list.
            if (RemoveUnavailableAssistantEditAttachments(state.thread))
                homeAssistantAttachments.Clear();
            foreach (var item in restoredAttachments) homeAssistantAttachments[item.Key] = item.Value;
            // Bumping the generation invalidates any thread read or earlier-history load started
            // before this reload.
            assistantHistoryGeneration++;
            assistantHistoryLoadQueued = false;
            assistantState = await MiloFeature.ActivateAsync(assistantState, AssistantSessionGeneration);
            bool identityUpdated = !MiloFeature.SameIdentity(savedProfile, assistantState);
            if (identityUpdated)
            {
                // A different identity discards every per-thread draft and resets the attachment
                // text.
                assistantInputs.Clear();
                assistantAttachmentText = AssistantDefaultAttachmentText();
            }
            // This stores the current composer text under the thread so the draft check in
            // ReadAssistantThread matches, unless the user types before the read returns.
            assistantInputs[assistantThreadId] = assistantInput.Text;
            RenderAssistant(); RenderAssistantMessages();
            bool historyEmpty = state.history == null || state.history.Length == 0;
            if (MiloFeature.Enabled && identityUpdated) KeepAssistantMiloWelcome();
            else if (MiloFeature.Enabled && assistantMessages != null && assistantMessages.Children.Count == 0
                     && MiloFeature.ShouldPlayWelcome(assistantState, AssistantSessionGeneration, historyEmpty))
                StartAssistantMiloWelcome();
            await ReadAssistantThread(assistantThreadId);
        }
#endif

        // Built copy: ReadAssistantThread in P1Shell.WeekSavesAndAssistantInput.cs.
#if FIRST_COMMIT_COPY
        async System.Threading.Tasks.Task ReadAssistantThread(string thread)
        {
            // A null thread is a no-op.
            if (thread == null) return;
            try
            {
                int expectedGeneration = assistantHistoryGeneration;
                Misavex.Cloud.AssistantThreadState state = await CloudApi.AssistantThreadAsync(thread);
                // Discard the result if the thread changed, a reload or re-render bumped the
                // generation, or the composer no longer matches the stored draft. A thread with no
                // stored draft compares against the empty string.
                if (assistantThreadId != thread || expectedGeneration != assistantHistoryGeneration || assistantInput.Text != (assistantInputs.ContainsKey(thread) ? assistantInputs[thread] : "")) return;
                // A missing state or turn list is treated as empty.
                List<Misavex.Cloud.AssistantTurn> merged = new List<Misavex.Cloud.AssistantTurn>(state == null || state.turns == null ? new Misavex.Cloud.AssistantTurn[] { } : state.turns);
                // Local projection turns are appended only when the server has no turn with the
                // same id.
                foreach (Misavex.Cloud.AssistantTurn local in ProjectFollowTimeline(thread))
                    if (!merged.Any(turn => turn.id == local.id)) merged.Add(local);
                if (state != null)
                {
                    state.turns = merged.ToArray();
                    assistantState.threads[thread] = state;
                    RenderAssistantMessagesCore(false);
                }
            }
            catch (Exception exception) { AssistantMiloFailure(exception); }
        }
#endif

        // Built copy: SubmitAssistantInput in P1Shell.WeekSavesAndAssistantInput.cs.
#if FIRST_COMMIT_COPY
        async System.Threading.Tasks.Task SendAssistant()
        {
            string thread = assistantThreadId; bool fromComposer = assistantInput.Text.Trim().Length > 0;
            // An empty composer sends a fixed closing prompt as a follow-up. Without a pending
            // follow id there is nothing to send.
            string text = fromComposer ? assistantInput.Text.Trim() : "请闭合当前可能已经完成的求索项目。"; string followId = PendingFollowId(thread); if (!fromComposer && followId == null) return;
            // Only one send per thread at a time; the mark is set below before the first await.
            if (assistantSending.Contains(thread)) return;
            if (fromComposer && text[0] == '/') text = (string)ExecuteAssistantSkillMention(text, "assistant-editor", null);
            // Labels longer than 18 characters keep the first 18 plus an ellipsis. A 30-character
            // message gives 18 characters and "…".
            assistantSessionLabel = text.Length <= 18 ? UiText.T(text) : UiText.T(text.Substring(0, 18)) + "…";
            Misavex.Cloud.AssistantState state = assistantState;
            if (AssistantActiveArchived(thread, state)) { assistantNotice.Text = UiText.T("归档线程不能继续，请返回会话。"); return; }
            Misavex.Cloud.AssistantSelectedFile[] selectedSources = AssistantProjectFileSources(thread);
            // Every scratch attachment must appear as a source whose project id is "scratch."
            // followed by the thread id. For example, two scratch attachments but only one
            // matching source means the scratch record was rolled back, so the send is aborted and
            // the list cleared.
            if (selectedSources.Count(source => source.project_id == string.Format("scratch.{0}", thread)) != assistantScratchAttachments.Count)
            {
                assistantScratchAttachments.Clear();
                assistantNotice.Text = UiText.T("草稿暂存记录已被回退，本次没有发送；请重新添加图片。");
                return;
            }
            bool localSource = selectedSources.Any(source => source.local_source);
            if (localSource && AssistantMiloSessionCurrent() && AssistantMiloComposer(fromComposer) is MiloComposerController composer)
            {
                composer.SourceTransientFailed();
                assistantNotice.Text = UiText.T("本地文件只用于本次整理；云端文件仍可继续对话。");
                return;
            }
            // Local-file sources are never sent. With a Milo composer the user gets a notice;
            // otherwise the send returns without one.
            if (localSource) return;
            assistantSending.Add(thread); assistantNotice.Text = ""; ResetAssistantSkillMention(); RenderAssistantAttachments(); RenderAssistantMessages();
            string draftText = fromComposer ? text : null;
            bool left = false;
            try
            {
                // This stays true until the transport wait above settles. While it is true, the
                // finally block releases the sending mark; after the handoff at the early release
                // it does not release it a second time.
                bool ownsSessionUntilAccepted = true;
                try
                {
                    if (fromComposer)
                    {
                        // A lone placeholder row tagged "milo-placeholder" on a thread without
                        // loaded history carries the request id in its automation id.
                        string miloRequestId = MiloFeature.Enabled && assistantMessages != null && assistantMessages.Children.Count == 1 && !AssistantHistoryLoaded(thread)
                            && (string)assistantMessages.Children[0].GetValue(AutomationProperties.ItemStatusProperty) == "milo-placeholder"
                                ? assistantMessages.Children[0].GetValue(AutomationProperties.AutomationIdProperty) as string
                                : null;
                        if (miloRequestId != null) draftText = MiloFeature.TextForRequest(miloRequestId, assistantInput.Text);
                        string[] sendingFileIds = selectedSources.Select(source => source.id).ToArray();
                        string[] sendingProjectFileIds = AssistantAttachedProjectFileIds(thread);
                        string[] sendingScratchFileIds = assistantScratchAttachments.ToArray();
                        RecordAssistantAttachmentBatch(selectedSources);
                        left = false; EventHandler leave = (_s, _e) => left = true;
                        if (MiloFeature.Enabled) MiloFeature.SessionEnded += leave;
                        Task<Misavex.Cloud.AssistantTurn> visibleSend = SendAssistantMessage(
                            thread, draftText, followId, true);
                        // The 2 second grace applies only while the composer still shows exactly
                        // the sent text. Otherwise the wait ends as soon as the send task does.
                        Task owningGrace = assistantInput.Text == text
                            ? Task.Delay(2000)
                            : Task.CompletedTask;
                Task settledStream = AssistantMiloSessionCurrent() && AssistantSendScreen().StreamSettled(thread, state)
                    ? AssistantSendScreen().Stream.WhenSettled(thread, state)
                    : Task.CompletedTask;
                        // This completes when the send or the grace delay ends, whatever the
                        // outcome. Send errors surface only at the later await of the send task.
                        Task transportObserved = Task.WhenAny(visibleSend, owningGrace).ContinueWith(_ => { });
                        await Task.WhenAny(transportObserved, settledStream);
                        if (MiloFeature.Enabled) MiloFeature.SessionEnded -= leave;
                        // The send counts as still current if the session ended during the wait or
                        // the state object was not replaced. Only then is the per-thread sending
                        // mark released early and ownership handed off.
                        bool transportCurrent = left || assistantState == state || assistantState.threads[thread] == state;
                        if (transportCurrent)
                        {
                            assistantSending.Remove(thread); RenderAssistant(); AssistantMiloComposer(assistantInput.Text == text)?.SendResolved();
                            ownsSessionUntilAccepted = false;
                        }
                        await visibleSend;
                        // Re-subscribing resets the session-left flag, so the second wait only
                        // sees endings that happen after the reply arrived.
                        left = false; if (MiloFeature.Enabled) MiloFeature.SessionEnded += leave;
                        await Task.WhenAny(owningGrace, settledStream);
                        if (MiloFeature.Enabled) MiloFeature.SessionEnded -= leave;
                        bool visible = assistantInput.Text == text;
                        // If the assistant state was replaced while the reply was in flight and
                        // the session was not left, the reply is dropped and a fixed apology is
                        // shown instead. The finally still runs, but the memory archive and timing
                        // steps below are skipped.
                        if (!left && assistantState != state)
                        {
                            string toolReply = "我忘了刚才想回答什么，可以再问一次吗？";
                            if (MiloFeature.Enabled && assistantMessageViews.TryGetValue("assistant|" + followId, out AssistantMessageText view)) view.WriteAttachedReply(toolReply);
                            AssistantMiloComposer(visible)?.ReplyResolved(toolReply);
                            return;
                        }
                        if (visible)
                        {
                            assistantInput.Text = ""; RemoveAssistantDraft(thread);
                            foreach (string id in sendingFileIds) { homeAssistantAttachments.Remove(id); assistantSelectedAttachments.Remove(id); }
                            foreach (string id in sendingScratchFileIds) assistantScratchAttachments.Remove(id);
                            foreach (string id in sendingProjectFileIds) AssistantRemoveProjectFile(id);
                            RenderAssistantAttachments();
                        }
                        else
                        {
                            // The user typed during the send. The sent text is put back as a
                            // prefix unless the composer already starts with it, so neither part
                            // is lost.
                            string inputAfterSend = assistantInput.Text;
                            if (!inputAfterSend.StartsWith(text, StringComparison.Ordinal))
                            {
                                inputAfterSend = text + inputAfterSend;
                                assistantInput.Text = inputAfterSend;
                                SaveAssistantDraft(thread);
                            }
                            HashSet<string> sendingIds = new HashSet<string>(sendingFileIds);
                            // A sent attachment stays selected only while its token is still in
                            // the edited composer text.
                            if (assistantSelectedAttachments.RemoveWhere(id => sendingIds.Contains(id) && !assistantInput.Text.Contains(AssistantAttachmentToken(id))) > 0)
                                UpdateAssistantAttachmentText();
                            HashSet<string> sendingProjectIds = new HashSet<string>(sendingProjectFileIds);
                            if (assistantProjectFiles.RemoveAll(file => sendingProjectIds.Contains(file.id) && !assistantInput.Text.Contains(AssistantAttachmentToken(file.id))) > 0)
                                RenderAssistantAttachments();
                        }
                    }
                    else { await SendAssistantMessage(thread, null, followId, false); }
                }
                finally { if (ownsSessionUntilAccepted) assistantSending.Remove(thread); RenderAssistant(); }
                byte[] archiveData = null;
                DateTimeOffset manualTime = DateTimeOffset.MinValue;
                // When memory is disabled this is always true. Composer sends use the thread's
                // autonomous flag; follow-ups read the state of the reply view.
                bool hadAutomaticMemory = !assistantState.memory_enabled || (
                    fromComposer
                    ? assistantState.threads[thread].autonomous
                    : MiloFeature.Enabled
                        ? assistantMessageViews.TryGetValue("assistant|" + followId, out AssistantMessageText closingView) && closingView.AutomaticMemoryWritten
                        : followId != null && assistantMessageViews.TryGetValue("assistant|" + followId, out AssistantMessageText projection) && !projection.HasMemoryStack);
                var timingCtx = new Misavex.Core.ApplyTimingContext(Misavex.Core.ApplyPipelineKind.Assistant);
                timingCtx.ModelDuration = Misavex.Core.ApplyStageDurations.Zero;
                // The archive build and the SQLite read run off the UI thread. The captured
                // results are read only after the await.
                System.Threading.Tasks.Task localApply = System.Threading.Tasks.Task.Run(() =>
                {
                    timingCtx.LocalWorkStarted();
                    archiveData = assistantState.memory_enabled ? AssistantEditArchive.Build(thread, assistantState, draftText, hadAutomaticMemory, followId != null) : null;
                    manualTime = SqliteState.Default.MemoryManualTime(thread);
                });
                await localApply;
                AssistantMiloTimeline(draftText == null && followId != null && !hadAutomaticMemory);
                if (MiloFeature.Enabled) AssistantMiloComposer(fromComposer)?.Settled(null);
                if (manualTime > DateTimeOffset.MinValue && AssistantMemoryUndoCanUpgrade(manualTime) && AssistantManualUndoAvailable(AssistantHomeView(), fromComposer, left))
                {
                    string id = Guid.NewGuid().ToString();
                    MiloUndoToast.Show(Window, "milo", AssistantManualUndoAction(id, () => ShowManualAssistantMemoryUndo(thread, manualTime), () => false), Window);
                }
                // The archive upload is queued on the background saver and not awaited here.
                if (archiveData != null)
                    BackgroundSaver.SubmitOwned(
                        new BackgroundSaveRequest { operation = BackgroundSaveOperation.AssistantEdit, keys = new[] { "assistant-edit" }, summary = UiText.T("递归编辑存档") },
                        async () => { await CloudApi.UploadAssistantEditArchiveAsync(archiveData); return true; });
                timingCtx.AcceptanceCompleted();
                timingCtx.VisiblePainted = true;
                ApplyTimingDiagnostics.Record(timingCtx, draftText != null, followId != null);
            }
            catch (Exception exception)
            {
                AssistantMiloFailure(exception);
                if (draftText == null && assistantMessages != null && assistantMessages.Children.Count == 0)
                {
                    StackPanel panel = new StackPanel();
                    foreach (UIElement child in assistantMessages.Children.OfType<UIElement>().ToArray())
                    { assistantMessages.Children.Remove(child); panel.Children.Add(child); }
                    if (assistantMessages.Children.Count == 0 && KeepAssistantMiloWelcome()) panel.Children.Add(assistantMiloWelcomePanel);
                    if (assistantMessages.Children.Count == 0) assistantMessages.Children.Add(AssistantRecordEmpty(UiText.T("本地缓存暂时没有可显示内容。"), null, null, false));
                    AssistantMiloFailure(exception);
                }
                // Composer sends keep their text in the input box, so only a notice is shown.
                if (draftText != null) assistantNotice.Text = disconnected ? UiText.T("连接失败，内容仍保留在输入框。") : exception.Message;
            }
        }
#endif

        // Built copy: SendAssistantMessage in P1Shell.AssistantSend.cs.
#if FIRST_COMMIT_COPY
        async System.Threading.Tasks.Task<Misavex.Cloud.AssistantTurn> SendAssistantMessage(string thread, string draftText, string followId, bool fromComposer)
        {
            // Streaming is used only when the thread is still the current one; otherwise the reply
            // arrives in one non-streaming call.
            Misavex.Cloud.AssistantState sendState = string.Equals(assistantThreadId, thread, StringComparison.Ordinal) ? assistantState : null;
            Misavex.Cloud.AssistantTurn turn = sendState != null ? await CloudApi.AssistantStreamAsync(thread, draftText, followId,
                        delta =>
                        {
                            // Deltas reach the reply view only while the thread still holds its
                            // sending mark.
                            if (assistantSending.Contains(thread) && assistantMessageViews.TryGetValue("assistant|" + followId, out var liveView)) liveView.AppendDelta(delta);
                            if (IsAssistantPage && assistantThreadId == thread && assistantLiveAnswers.TryGetValue(followId, out var live))
                            { live.SetContent(live.Text + delta, live.Markdown, true); InvalidateAssistantMessage(assistantScroll, assistantMessages, live);
                                // Auto-scroll follows the stream only when the view was within 2
                                // pixels of the bottom, so a user who scrolled up is left in
                                // place.
                                if (assistantScroll != null && Math.Abs(assistantScroll.VerticalOffset - assistantScroll.ScrollableHeight) < 2) assistantScroll.ScrollToEnd(); }
                        }, assistantProfile, sendState, assistantSessionCancellation.Token, assistantInput.Text.Trim().Length > 0) :
                    await CloudApi.AssistantAsync(draftText, followId, false); if (sendState != null) sendState.threads[thread] = turn;
        if (assistantMessageViews.TryGetValue("assistant|" + followId, out var finalView)) finalView.CompleteStream(true);
            if (MiloFeature.Enabled && assistantMessages != null && assistantMessages.Children.Count == 0)
            {
                StackPanel panel = new StackPanel();
                foreach (UIElement child in assistantMessages.Children.OfType<UIElement>().ToArray())
                { assistantMessages.Children.Remove(child); panel.Children.Add(child); }
                if (assistantMessages.Children.Count == 0 && KeepAssistantMiloWelcome()) panel.Children.Add(assistantMiloWelcomePanel);
                if (assistantMessages.Children.Count == 0) assistantMessages.Children.Add(AssistantRecordEmpty(UiText.T("本地缓存暂时没有可显示内容。"), null, null, false));
            }
            // Only follow-up sends resolve the pending follow.
            if (!fromComposer) ResolveFollowUp(thread, followId);
            // A reply that lands while the thread list is showing switches back to the session and
            // releases the sending mark.
            if (IsAssistantPage && assistantHomeView == "list" && string.Equals(assistantThreadId, thread, StringComparison.Ordinal))
            {
                assistantSending.Remove(thread); assistantHomeView = "session"; ResetAssistantSkillMention(); RenderAssistant(); assistantInput.Focus();
                assistantInput.CaretIndex = assistantInput.Text.Length;
            }
            return turn;
        }
#endif

        void RenderAssistantMessages() { RenderAssistantMessagesCore(false); }
        void RenderAssistantMessagesCore(bool keepScroll, bool reopen = false)
        {
            if (assistantMessages == null) return; double oldOffset = assistantScroll.VerticalOffset; bool selected = assistantMessageViews.Values.Any(HasSelection);
            AssistantMessageText focusedView = assistantMessageViews.Values.FirstOrDefault(HasKeyboardFocus);
            // A thread switch or forced reopen drops cached views, the history window, selection
            // and focus. It also bumps the generation so pending loads are ignored.
            if (reopen || assistantRenderedThread != assistantThreadId)
            {
                assistantMessageViews.Clear(); assistantRenderedThread = assistantThreadId;
                assistantHistoryFirstLoadedTurn = null; assistantHistoryGeneration++; keepScroll = false; selected = false; focusedView = null;
            }
            List<Misavex.Cloud.AssistantTurn> turns = ProjectFollowTimeline(assistantThreadId);
            if (turns.Count == 0 && KeepAssistantMiloWelcome()) return;
            // Only the clearing of children depends on the Milo check; the live-answer map is
            // always cleared here.
            if (!MiloFeature.Enabled) assistantMessages.Children.Clear(); assistantLiveAnswers.Clear();
            if (turns.Count == 0)
            {
                assistantMessages.Children.Clear();
                StackPanel panel = new StackPanel { Margin = new Thickness(20, 48, 20, 0) };
                if (MiloFeature.Enabled) assistantMiloWelcomePanel = panel;
                panel.Children.Add(MiloFeature.Enabled ? AssistantMiloWelcome() : AssistantBrandLead());
                panel.Children.Add(AssistantText(UiText.T("有什么需要我帮你整理？"), 18, true));
                TextBlock sub = AssistantText(UiText.T("可以查询记录、修改安排、记录进展或完成工作；变更前会请你确认。"), 14, false); sub.Foreground = Muted;
                panel.Children.Add(sub);
                string[] examples = new[] { UiText.T("查看今天的待办安排"), UiText.T("找出当前等待跟进的待办"), UiText.T("帮我安排一条新的待办") };
                foreach (string prompt in examples)
                {
                    Button example = AssistantButton(prompt, () => { assistantInput.Text = prompt; assistantHomeView = "session"; ResetAssistantSkillMention(); RenderAssistant(); assistantInput.Focus(); assistantInput.CaretIndex = assistantInput.Text.Length; }, false);
                    example.Style = (Style)Window.Resources["DetailAction"]; example.HorizontalAlignment = HorizontalAlignment.Left; example.Margin = new Thickness(0, 8, 0, 0); panel.Children.Add(example);
                }
                assistantMessages.Children.Add(panel); return;
            }
            int firstHistory = FirstAssistantHistoryIndex(turns); List<Misavex.Cloud.AssistantTurn> history = turns.GetRange(firstHistory, turns.Count - firstHistory);
            // Only the most recent turn with a draft gets confirm and edit buttons; older drafts
            // show as replaced.
            Misavex.Cloud.AssistantTurn latest = turns.LastOrDefault(draftTurn => draftTurn.result != null && draftTurn.result.draft != null);
            FinishAssistantMiloReplies(BuildAssistantRows(history, latest), history);
            // Views for turns outside the rendered window are forgotten and rebuilt if those turns
            // are loaded again.
            HashSet<string> activeIds = new HashSet<string>(history.SelectMany(turn => new[] { "user|" + turn.id, "assistant|" + turn.id, "exact-success|" + turn.id }));
            foreach (string key in assistantMessageViews.Keys.Where(key => !activeIds.Contains(key)).ToArray()) assistantMessageViews.Remove(key);
            // Focus is restored only if the view is still in the tree and the window is active, so
            // the window does not steal focus.
            if (focusedView != null && focusedView.IsDescendantOf(assistantMessages) && Window.IsActive) focusedView.Focus();
            int generation = assistantHistoryGeneration;
            // Scrolling is deferred to the dispatcher so it runs after the new rows are laid out. A
            // render asked to keep the place, or with text selected, keeps the old offset; a render
            // of an earlier generation leaves the scroll to the newer one.
            Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (assistantScroll == null || generation != assistantHistoryGeneration) return;
                if (keepScroll || selected) assistantScroll.ScrollToVerticalOffset(oldOffset);
                else if (assistantMessages.Children.Count > 0) ((FrameworkElement)assistantMessages.Children[assistantMessages.Children.Count - 1]).BringIntoView();
                else assistantScroll.ScrollToEnd();
                if (assistantMessages.Children.Count > 0) UpdateAssistantMilo();
            }));
        }

        int FirstAssistantHistoryIndex(List<Misavex.Cloud.AssistantTurn> turns)
        {
            if (assistantHistoryFirstLoadedTurn != null)
            { int oldest = turns.FindIndex(turn => turn.id == assistantHistoryFirstLoadedTurn); if (oldest >= 0) return oldest; }
            // With no loaded anchor, or an anchor no longer in the list, the last 8 turns are
            // shown. For 20 turns this starts at index 12.
            return Math.Max(0, turns.Count - 8);
        }

        void QueueEarlierAssistantHistory()
        {
            string thread = assistantThreadId; List<Misavex.Cloud.AssistantTurn> turns = ProjectFollowTimeline(thread);
            // This loads only within 64 pixels of the top, one load at a time, and only while
            // older turns remain.
            if (assistantHistoryLoadQueued || !IsAssistantPage || thread == null || assistantScroll.VerticalOffset > 64 || FirstAssistantHistoryIndex(turns) == 0) return;
            assistantHistoryLoadQueued = true; int generation = assistantHistoryGeneration;
            Window.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                try
                {
                    List<Misavex.Cloud.AssistantTurn> current = ProjectFollowTimeline(thread);
                    // Everything is re-checked after the dispatcher delay because the thread,
                    // generation or scroll position may have changed.
                    if (generation != assistantHistoryGeneration || thread != assistantThreadId || thread != assistantRenderedThread || !IsAssistantPage || assistantScroll.VerticalOffset > 64 || assistantMessages.Children.Count == 0) return;
                    int oldest = FirstAssistantHistoryIndex(current); if (oldest == 0) return;
                    // Older turns are loaded in pages of up to 8. With the oldest shown turn at
                    // index 5, turns 0 to 4 are inserted.
                    int count = Math.Min(oldest, 8); UIElement anchor = assistantMessages.Children[0]; double oldOffset = assistantScroll.VerticalOffset;
                    double oldAnchorY = anchor.TranslatePoint(new Point(), assistantMessages).Y;
                    Misavex.Cloud.AssistantTurn latest = current.LastOrDefault(turn => turn.result != null && turn.result.draft != null);
                    var rows = BuildAssistantRows(current.GetRange(oldest - count, count), latest);
                    for (int i = 0; i < rows.Count; i++) assistantMessages.Children.Insert(i, rows[i]);
                    assistantHistoryFirstLoadedTurn = current[oldest - count].id;
                    assistantScroll.UpdateLayout();
                    // The offset shifts by the distance the old first row moved, so the visible
                    // content stays put. An anchor moving from 0 to 600 with offset 10 gives 610.
                    double revealDelta = anchor.TranslatePoint(new Point(), assistantMessages).Y - oldAnchorY;
                    assistantScroll.ScrollToVerticalOffset(oldOffset + revealDelta); assistantScroll.UpdateLayout();
                }
                catch (Exception exception) { assistantNotice.Text = exception.Message; }
                finally { assistantHistoryLoadQueued = false; }
            }));
        }

        List<UIElement> BuildAssistantRows(IEnumerable<Misavex.Cloud.AssistantTurn> turns, Misavex.Cloud.AssistantTurn latestDraft)
        {
            List<UIElement> rows = new List<UIElement>();
            foreach (Misavex.Cloud.AssistantTurn turn in turns)
            {
                if (turn.Finding != null) { rows.Add(ProjectFindingRow(turn)); continue; }
                AssistantMessageText user = AssistantMessage("user|" + turn.id, turn.message, false, false);
                user.ShrinkToContent = true;
                user.Margin = new Thickness(0);
                AutomationProperties.SetName(user, UiText.T("用户消息正文"));
                // Input files from the result take precedence over the files recorded on the turn.
                AssistantInputFileInfo[] inputFiles = turn.result == null ? turn.input_files : turn.result.input_files ?? turn.input_files;
                UIElement userContent = user;
                if (inputFiles != null && inputFiles.Length > 0)
                {
                    StackPanel userFiles = new StackPanel();
                    userFiles.Children.Add(user);
                    AddAssistantInputFileLabels(userFiles, inputFiles);
                    userContent = userFiles;
                }
                Border sentMessage = new Border
                {
                    Background = UiTheme.Brush("#E8EFFF"), CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(48, 8, 0, assistantState.memory_enabled ? 2 : 16), HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 760, Child = userContent
                };
                rows.Add(sentMessage);
                StackPanel userMemoryButtons = new StackPanel(); AddAssistantMemoryButton(userMemoryButtons, turn, "user", true);
                // Memory buttons are moved out of the temporary panel so they become separate
                // rows.
                foreach (UIElement memoryButton in userMemoryButtons.Children.OfType<UIElement>().ToArray()) { userMemoryButtons.Children.Remove(memoryButton); rows.Add(memoryButton); }
                StackPanel reply = BeginAssistantMiloReply(turn);
                if (reply == null) { reply = new StackPanel { Margin = new Thickness(0, 0, 12, 14) };
                    StackPanel attribution = new StackPanel { Orientation = Orientation.Horizontal, Height = 24, Margin = new Thickness(16, 0, 0, 8) };
                    Image assistantBrand = AssistantBrandStamp();
                    AutomationProperties.SetName(assistantBrand, UiText.T("助手消息图标"));
                    attribution.Children.Add(assistantBrand);
                    TextBlock assistantName = AssistantText(AssistantDisplayName, 14, true);
                    assistantName.Margin = new Thickness(0); assistantName.VerticalAlignment = VerticalAlignment.Center;
                    assistantName.LineStackingStrategy = LineStackingStrategy.MaxHeight;
                    AutomationProperties.SetName(assistantName, UiText.T("助手消息名称"));
                    attribution.Children.Add(assistantName);
                    reply.Children.Add(attribution); }
                // A project-follow result replaces the answer text with its card, unless it was
                // interrupted.
                if (turn.result != null && turn.result.project_follow != null && !turn.result.interrupted) { reply.Children.Add(ProjectFollowCard(turn, null, null)); rows.Add(reply); continue; }
                string answer = turn.result == null ? (turn.status == "running" ? "•••" : UiText.T("暂未返回结果，请点击顶部刷新。")) : turn.result.text;
                AssistantFileSource[] fileSources = turn.result == null ? null : turn.result.file_sources;
                if (inputFiles != null) answer = FormatAssistantFileMarkers(answer, fileSources);
                if (turn.status == "running" && string.IsNullOrEmpty(answer)) answer = "•••";
                AssistantCitationText parsedAnswer = AssistantCitationText.Parse(answer, turn.result == null ? null : turn.result.web_sources);
                AssistantMessageText replyText = AssistantMessage("assistant|" + turn.id, parsedAnswer.Text, true, turn.status == "running");
                AutomationProperties.SetName(replyText, UiText.T("助手回答正文"));
                replyText.Margin = new Thickness(14, 0, 16, 10);
                reply.Children.Add(replyText);
                // Running turns are registered for live deltas. They pulse only while no text has
                // arrived yet, so a reused view's earlier pulse is stopped first.
                replyText.BeginAnimation(UIElement.OpacityProperty, null);
                if (turn.status == "running") { assistantLiveAnswers[turn.id] = replyText; if (string.IsNullOrEmpty(turn.result == null ? null : turn.result.text))
                    replyText.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.3, 1, new Duration(TimeSpan.FromMilliseconds(650))) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }); }
                AddAssistantFileSources(reply, fileSources);
                if (turn.result != null)
                {
                    if (turn.result.draft != null) reply.Children.Add(AssistantDraftCard(turn, ReferenceEquals(latestDraft, turn)));
                    if (turn.result.actions != null && turn.result.actions.Length > 0) reply.Children.Add(AssistantActionsCard(turn));
                }
                if (turn.result != null && (turn.result.artifacts ?? new Misavex.Cloud.AssistantArtifact[0]).Length > 0)
                    AddAssistantArtifacts(reply, turn);
                StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 0, 10) };
                AddAssistantSourceAction(actions, turn); AddAssistantChangedRecordAction(actions, turn); AddAssistantArtifactAction(actions, turn);
                if (actions.Children.Count > 0) reply.Children.Add(actions);
                AddAssistantMemoryButton(reply, turn, "assistant", false);
                rows.Add(reply);
            }
            return rows;
        }

        AssistantMessageText AssistantMessage(string key, string text, bool markdown, bool streaming)
        {
            // Views are reused per key. A reused view is first detached from its old parent,
            // because a WPF element can have only one parent.
            if (!assistantMessageViews.TryGetValue(key, out AssistantMessageText content)) { content = new AssistantMessageText(); assistantMessageViews[key] = content; } else
            {
                if (content.Parent is Panel oldParent) oldParent.Children.Remove(content);
                if (content.Parent is Border oldBorder) oldBorder.Child = null;
            }
            content.SetContent(text, markdown, streaming);
            return content;
        }

        Border AssistantDraftCard(Misavex.Cloud.AssistantTurn turn, bool latest)
        {
            Misavex.Cloud.AssistantDraft draft = turn.result.draft;
            string resolution = AssistantProposalDisposition(assistantThreadId, turn);
            // A draft counts as created once a task with the draft's id exists in the cloud
            // snapshot.
            bool accepted = cloudHost != null && cloudHost.Snapshot != null && cloudHost.Snapshot.tasks.Any(t => t.id == draft.id);
            bool running = cloudHost != null && cloudHost.Background != null && cloudHost.Background.Items.Any(j => j.keys.Contains("task|" + draft.id));
            StackPanel content = new StackPanel();

            // Status precedence is: created, then waiting on the cloud, then resolved, then
            // replaced by a newer draft, then actionable.
            TextBlock state = AssistantText(accepted ? UiText.T("已创建") : (assistantSaving.Contains(draft.id) || running ? UiText.T("待云端确认") : UiText.T("待确认")), 12, true);
            state.Foreground = accepted ? UiTheme.Brush("#27815A") : UiTheme.Brush("#A56712");
            content.Children.Add(state);
            content.Children.Add(AssistantText(draft.title, 18, true));
            content.Children.Add(new Border { Height = 1, Background = UiTheme.Brush("#DCE3EE"), Margin = new Thickness(0, 8, 0, 16) });
            content.Children.Add(AssistantText(UiText.T("所属事项   ") + M(draft.matter_id), 14, false));
            content.Children.Add(AssistantText(UiText.T("计划          ") + (draft.planned_date == null ? UiText.T("未安排") : draft.planned_date + " " + (draft.planned_time ?? UiText.T("全天"))) + (draft.planned_minutes > 0 ? " · " + draft.planned_minutes + UiText.T(" 分钟") : ""), 14, false));
            content.Children.Add(AssistantText(UiText.T("负责人       ") + P(draft.owner ?? "self"), 14, false));
            if (!string.IsNullOrWhiteSpace(draft.notes)) content.Children.Add(AssistantText(draft.notes, 14, false));

            WrapPanel actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) }; content.Children.Add(actions);
            if (accepted)
            {
                actions.Children.Add(AssistantRecordLink(UiText.T("打开待办"), () => Open("task", draft.id)));
            }
            else if (running)
            {
                Button progress = AssistantButton(UiText.T("查看后台任务"), () => cloudHost.OpenBackground(), false);
                progress.Style = (Style)Window.Resources["DetailAction"]; actions.Children.Add(progress);
            }
            else if (resolution != null)
            {
                state.Text = UiText.T(resolution == "dismissed" ? "已放弃" : "已替换");
            }
            else if (!latest)
            {
                state.Text = UiText.T("已替换"); actions.Children.Add(AssistantText(UiText.T("请确认下方最新的草稿。"), 12, false));
            }
            else
            {
                Button confirm = AssistantButton(UiText.T("确认创建"), () => ApproveAssistantProposal(draft), true);
                // Confirm is blocked on read-only commands, archived threads, and while this draft
                // is saving or the thread is sending.
                confirm.IsEnabled = commands.Writable && !AssistantCurrentArchived && !assistantSaving.Contains(draft.id) && !assistantSending.Contains(assistantThreadId);
                actions.Children.Add(confirm);
                Button edit = AssistantButton(UiText.T("修改内容"), () => EditAssistantDraft(draft, content), false);
                edit.Style = (Style)Window.Resources["DetailAction"]; edit.IsEnabled = !assistantSaving.Contains(draft.id); actions.Children.Add(edit);
            }

            Border card = new Border { Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(16), Margin = new Thickness(18, 4, 0, 8), Child = content };
            return card;
        }

        /// <summary>
        /// Editing does not touch the draft. It primes the composer so the assistant produces a
        /// replacement draft.
        /// </summary>
        void EditAssistantDraft(Misavex.Cloud.AssistantDraft draft, StackPanel content)
        {
            assistantInput.Text = UiText.T("请修改刚才的待办草稿：");
            assistantInput.Focus(); assistantInput.CaretIndex = assistantInput.Text.Length;
            assistantNotice.Text = UiText.T("说明要调整的内容，我会重新整理草稿，请确认最新一条。");
        }

        // Built copy: ApproveAssistantProposal in P1Shell.AssistantThreads.cs.
#if FIRST_COMMIT_COPY
        async System.Threading.Tasks.Task ConfirmAssistantDraft(Misavex.Cloud.AssistantDraft draft)
        {
            // The thread's context version is captured before any await and sent as the base, so
            // the cloud can reject confirms against a changed context.
            string thread = assistantThreadId, base_thread = thread == null ? null : assistantState.threads[thread].context_version;
            var timingCtx = new Misavex.Core.ApplyTimingContext(Misavex.Core.ApplyPipelineKind.Assistant);
            // This prevents a second confirm of the same draft and confirms during a send.
            if (assistantSending.Contains(thread) || assistantSaving.Contains(draft.id))
            {
                return;
            }
            string resolution = AssistantProposalDisposition(thread, new Misavex.Cloud.AssistantTurn { proposal_id = draft.proposal_id });
            if (base_thread == null || AssistantCurrentArchived)
            {
                assistantNotice.Text = UiText.T("上下文已变化，草稿仍保留；请重新确认。");
                return;
            }
            if (resolution != null || (commands != null && commands.Preview != null && commands.Preview.Visible))
            {
                assistantNotice.Text = UiText.T("其他待办操作正在处理，草稿已保留。");
                return;
            }
            // The saving mark disables the card's buttons and is always removed in the finally
            // block.
            assistantSaving.Add(draft.id);
            string stateLabel = null;
            if (AssistantMiloSessionCurrent())
            {
                AssistantMiloComposer()?.ToolRunning(out stateLabel);
                AssistantSendScreen().Stream.SetActivityLabel(stateLabel);
            }
            assistantNotice.Text = ""; RenderAssistant();
            bool contextMoved = false;
            try
            {
                Misavex.Cloud.ExactConfirmResult saved;
                try
                {
                    Task<Misavex.Cloud.ExactConfirmResult> visibleConfirm = Todo.UseCloud
                                    ? CloudApi.ConfirmAssistantDraftAsync(thread, draft.proposal_id, base_thread,
                                    new Misavex.Cloud.ExactApplyLease(AssistantSessionGeneration), Misavex.Core.ApplyPipelineKind.Assistant)
                                    : CloudApi.ConfirmAssistantDraftResultAsync(thread, draft.proposal_id, base_thread,
                                    new Misavex.Cloud.ExactApplyLease(AssistantSessionGeneration), Misavex.Core.ApplyPipelineKind.Assistant);
                    bool leftConfirm = false; EventHandler leaveConfirm = (_s, _e) => leftConfirm = true;
                    if (MiloFeature.Enabled) MiloFeature.SessionEnded += leaveConfirm;
                    // The grace delay applies only while the composer is empty.
                    Task confirmGrace = assistantInput.Text == "" ? Task.Delay(2000) : Task.CompletedTask;
                    Task confirmStream = AssistantMiloSessionCurrent() ? AssistantSendScreen().Stream.WhenSettled(thread, assistantState) : Task.CompletedTask;
                    Task confirmSettled = Task.WhenAny(visibleConfirm, confirmGrace, confirmStream);
                    Task confirmReceipt = AssistantMiloSessionCurrent()
                        ? AssistantSendScreen().Stream.ToolReceipt(stateLabel)
                        : Task.CompletedTask;
                    // This waits for the first of confirm, grace or stream and, in a Milo session,
                    // for the tool receipt.
                    await Task.WhenAll(confirmSettled, confirmReceipt);
                    if (MiloFeature.Enabled) MiloFeature.SessionEnded -= leaveConfirm;
                    if (MiloFeature.Enabled)
                        AssistantMiloComposer()?.SendResolved();
                    else if (thread == assistantThreadId)
                        AssistantSendScreen().Composer.SendResolved();
                    // Confirm errors surface here and reach the outer catch after the finally
                    // block runs.
                    saved = await visibleConfirm;
                    if (!leftConfirm && MiloFeature.Enabled)
                        AssistantMiloComposer()?.Confirmed(AssistantMiloPresentation(saved, thread));
                    timingCtx.LocalWorkStarted();
                    // All cached views are dropped so every row is rebuilt from the confirmed
                    // thread.
                    assistantMessageViews.Clear(); assistantState.threads[thread] = saved.thread; RenderAssistant();
                    timingCtx.AcceptanceCompleted();
                    timingCtx.VisiblePainted = true;
                    ApplyTimingDiagnostics.Record(timingCtx);
                    await confirmSettled;
                    if (MiloFeature.Enabled)
                        AssistantMiloComposer()?.ReplyResolved("confirmed", true);
                }
                finally { assistantSaving.Remove(draft.id); RenderAssistant(); if (AssistantMiloComposer() is MiloComposerController settle) settle.Settled(); }
                // The undo toast is offered only when the confirm moved the context version and a
                // manual memory time was recorded.
                if (turnContextVersion(saved.thread) != base_thread && saved.manual_memory_time > DateTimeOffset.MinValue && AssistantMemoryUndoCanUpgrade(saved.manual_memory_time) && AssistantManualUndoAvailable(AssistantHomeView(), true, false))
                {
                    string id = Guid.NewGuid().ToString();
                    MiloUndoToast.Show(Window, "checkmark", AssistantManualUndoAction(id, null, () => false), Window);
                }
            }
            catch (Exception exception)
            {
                AssistantMiloFailure(exception);
                // A context change made elsewhere keeps the draft and refreshes. The reload is not
                // awaited.
                if ((MiloFeature.Enabled && MiloFeature.TryExternalChange(exception, out Exception externalException)) || (!MiloFeature.Enabled && MiloFeature.TryExternalChange(exception, out externalException)))
                {
                    if (MiloFeature.Enabled)
                        EnterAssistantMiloRefresh();
                    else
                    {
                        assistantNotice.Text = UiText.T("上下文已变化，草稿仍保留；请重新确认。"); contextMoved = true; ReloadAssistant();
                    }
                }
                else assistantNotice.Text = disconnected ? UiText.T("草稿确认失败，请稍后重试。") : (MiloFeature.Enabled ? UiText.T("当前请求已经停止，资料没有被改动。") : exception.Message);
            }
        }
#endif

        bool AssistantCurrentArchived { get { return assistantArchivedThreads.Any(archived => archived.id == assistantThreadId); } }

        /// <summary>
        /// Menus are closed and the thread's stored draft is restored before re-rendering. The
        /// reopen flag forces a reset even if the same thread is selected again.
        /// </summary>
        void SelectAssistantThread(string id)
        {
            CloseAssistantAttachmentMenu(false); CloseAssistantProjectFiles(false, false); ResetAssistantSkillMention();
            assistantThreadId = id;
            assistantInput.Text = assistantInputs.ContainsKey(id) ? assistantInputs[id] : "";
            assistantNotice.Text = "";
            RenderAssistantSkillTag(); RenderAssistantAttachments(); RenderAssistantThreads(); UpdateAssistantTitle(); UpdateAssistantModelButton();
            RenderAssistantMessagesCore(false, true); UpdateAssistantInput();
            // This is not awaited; failures are reported inside ReadAssistantThread.
            ReadAssistantThread(id);
        }
    }
}
