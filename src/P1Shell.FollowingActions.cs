/*
 * Sends a follow-up instruction for a followed project item by one of three routes: a state
 * command applied through the cloud client, an approval that confirms a pending proposal in the
 * latest finished assistant turn, or an ordinary assistant message on the item's thread. Drafts
 * live in followingDrafts keyed by item id, and the followingSending and projectFollowBusy sets
 * stop a second send or state change for the same item while one is running. After each await the
 * captured account is compared again, so results are dropped if the account changed meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        async Task SendFollowingInstruction(ProjectFollowItem item)
        {
            // The followingSending.Add call comes last, so the item is only marked as sending once
            // every other check has passed, and a duplicate send returns here.
            if (!SameProjectFollowAccount(assistantAccount) || !cloudHost.Online || assistantSending.Contains(item.thread_id) || !followingDrafts.TryGetValue(item.id, out var messageSource) || string.IsNullOrWhiteSpace(messageSource) || !followingSending.Add(item.id)) return;
            // The untrimmed draft is kept so that later it can be compared with whatever the user
            // typed during the send.
            var account = assistantAccount; var message = messageSource.Trim();
            UpdateFollowingButtons();
            try
            {
                var stateCommand = FollowingStateCommand(message);
                // A null result means the message was neither a state command nor an accepted
                // approval, so it falls through to an ordinary message.
                var accepted = stateCommand != null ? null : await TryAcceptFollowingProposal(item.thread_id, message, item.id);
                bool handled;
                if (stateCommand != null)
                    handled = await ApplyFollowingState(item, stateCommand);
                else if (accepted.HasValue)
                    handled = accepted.Value;
                else
                {
                    // Returning here keeps the draft, and the finally block still clears the
                    // sending flag.
                    if (projectFollowWorkspaceSchema == 0) { ShowFollowingReplyStatus(item.id, UiText.T("继续交代需要新版云端接口，草稿已保留。")); return; }
                    if (assistantArchivedThreads.Any(t => t.id == item.thread_id)) { ShowFollowingReplyStatus(item.id, UiText.T("请先取消归档关联对话，草稿已保留。")); return; }
                    ShowFollowingReplyStatus(item.id, UiText.T("Milo 正在处理…"));
                    var turn = await SendAssistantMessage(item.thread_id, message, item.id, false);
                    // A reply counts as handled only when the turn names this same follow item.
                    handled = turn != null && turn.result.project_follow_id == item.id;
                    if (handled)
                    { if (followingSelection == item.id) { followingFindingId = null; followingLinkedFinding = null; await LoadFollowingDetail(item.id); } }
                    else
                        ShowFollowingReplyStatus(item.id, UiText.T("结果尚未确认，草稿已保留。可重试或打开关联对话核对。"));
                }
                if (handled && SameProjectFollowAccount(account))
                {
                    // The draft is removed only if it is unchanged since the send began, so text
                    // typed during the send is kept.
                    if (followingDrafts.TryGetValue(item.id, out var current) && current == messageSource)
                    {
                        followingDrafts.Remove(item.id);
                        if (followingSelection == item.id && followingInput != null) followingInput.Clear();
                    }
                    // The status line is cleared unless a state change has recorded an error for
                    // this item.
                    if (!followingErrors.ContainsKey(item.id)) ShowFollowingReplyStatus(item.id, "");
                }
            }
            finally { if (SameProjectFollowAccount(account)) followingSending.Remove(item.id); UpdateFollowingButtons(); }
        }

        void AttachFollowingHandlers(TextBox input, TextBlock hint, ProjectFollowItem item)
        {
            // Every edit saves the draft, and the hint shows only while the box is empty.
            input.TextChanged += (_, __) => { followingDrafts[item.id] = input.Text; hint.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; UpdateFollowingButtons(); };
            // Enter sends, but only while the send button is enabled; Shift+Enter is left to the
            // TextBox.
            input.KeyDown += async (_, e) => { if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && followingSend.IsEnabled) { e.Handled = true; await SafeAsync(() => SendFollowingInstruction(item)); } };
        }

        async Task<bool?> TryAcceptFollowingProposal(string thread, string message, string followId)
        {
            // Null tells the caller that this is not an approval and that it should send the
            // message normally.
            if (!FollowingApproval.IsMatch(message.Trim())) return null;
            IEnumerable<AssistantTurn> turns = null;
            // The open detail's turns are used when that detail is for this follow item; otherwise
            // the cached turns for the thread are used, and without either nothing is confirmed.
            if (followId != null && followingCurrentDetail != null && followingCurrentDetail.item != null && followingCurrentDetail.item.id == followId) turns = followingCurrentDetail.turns ?? new AssistantTurn[0];
            else if (assistantTurns.TryGetValue(thread, out var loaded)) turns = loaded;
            else return null;
            // Picks the newest finished, non-interrupted turn by creation time.
            var latest = turns.Where(t => t.status == "done" && t.result != null && !t.result.interrupted).OrderBy(t => ProjectTime(t.created_at)).LastOrDefault();
            // Confirms only a pending proposal that has no draft and no actions, and, when a
            // follow id is given, only one whose ids match it.
            if (latest == null || latest.result.project_follow == null || latest.result.project_follow.state != "pending" || latest.result.draft != null || (latest.result.actions ?? new AssistantAction[0]).Length > 0 || (followId != null && (latest.result.project_follow_id != followId || latest.result.project_follow.id != followId))) return null;
            var accepted = await FinishProjectFollowProposal(latest, "confirm", thread);
            if (followId != null && followingSelection == followId && accepted) await LoadFollowingDetail(followId);
            return accepted;
        }

        async Task<bool> ApplyFollowingState(ProjectFollowItem item, string action)
        {
            // Add fails if a state change for this item is already running.
            if (!SameProjectFollowAccount(assistantAccount) || !cloudHost.Online || !projectFollowBusy.Add(item.id)) return false;
            var account = assistantAccount;
            followingErrors.Remove(item.id);
            followingRetryActions.Remove(item.id);
            var applied = false;
            ProjectFollowReply reply = null;
            try
            {
                try
                {
                    // A failed call leaves reply null, which leads to the detail check below.
                    try { reply = await cloudHost.Client.ProjectFollow(action, new { id = item.id, version = item.version }); }
                    catch { }
                    if (!SameProjectFollowAccount(account)) return false;
                    var saved = reply == null ? null : reply.item;
                    if (reply == null)
                    {
                        try
                        {
                            var detailState = await cloudHost.Client.ProjectFollow("detail", new { id = item.id });
                            if (!SameProjectFollowAccount(account)) return false;
                            // For example, "pause" expects "paused" and "stop" expects "ended";
                            // any other action, such as retry, expects "active".
                            var expected = action == "pause" ? "paused" : action == "stop" ? "ended" : "active";
                            // The version must be newer than the one sent, so an unchanged item
                            // whose state already matched is not taken as the result.
                            if (detailState.item != null && detailState.item.version > item.version && detailState.item.state == expected)
                            {
                                // A retry counts only if the item no longer carries a failure.
                                if (action != "retry" || detailState.item.failure == null) saved = detailState.item;
                            }
                        }
                        catch { }
                    }
                    if (saved == null)
                    {
                        followingErrors[item.id] = reply == null ? UiText.T("关注状态尚未确认，请重试。") : ProjectFollowError(reply.state);
                        followingRetryActions[item.id] = action;
                    }
                    else
                    {
                        // Swaps in the saved row by id, building a new array.
                        projectFollowItems = projectFollowItems.Select(row => row.id == saved.id ? saved : row).ToArray();
                        if (followingCurrentDetail != null && followingSelection == saved.id) followingCurrentDetail.item = saved;
                    }
                    applied = saved != null;
                }
                catch
                {
                    if (SameProjectFollowAccount(account))
                    {
                        followingErrors[item.id] = UiText.T("关注状态尚未确认，请重试。");
                        followingRetryActions[item.id] = action;
                    }
                }
            }
            finally { projectFollowBusy.Remove(item.id); }
            // Skips re-rendering if the account changed or the following page is no longer shown.
            if (!SameProjectFollowAccount(account) || !IsFollowingPage) return applied;
            if (followingSelection == item.id) { RenderFollowingDetail(false); await LoadFollowingDetail(item.id); }
            else if (followingSelection == null) await LoadFollowingCatalog(false);
            return applied;
        }
    }
}
