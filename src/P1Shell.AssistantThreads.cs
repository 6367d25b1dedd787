/*
 * Runs the assistant panel's asynchronous actions against the cloud client: approving a proposed
 * to-do draft, archiving, restoring or pinning a conversation, reloading archives, switching a
 * conversation's model, loading assistant state and refreshing generated titles. Each action notes
 * the current account before its first await and checks it again after each await, so replies for
 * an account that has since changed are dropped and do not touch the UI. In-flight sets keyed by
 * draft or thread id block duplicate requests, are shown in the UI while set, and are cleared in
 * finally blocks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using System.Linq;
using System;
using Misavex.Cloud;
using System.Threading.Tasks;

namespace Misavex;

public sealed partial class P1Shell
{
    /// <summary>
    /// Saves a draft as a task only if it is still the newest proposal in the open conversation and
    /// nothing has yet been decided for it.
    /// </summary>
    private async Task ApproveAssistantProposal(AssistantDraft draft)
    {
        // Does nothing if the conversation is archived, a message is being sent, this draft is
        // already saving, or a task with the draft's id already exists.
        if (AssistantCurrentArchived || assistantSending.Contains(assistantThreadId ?? "") ||
            assistantSaving.Contains(draft.id) || tasks.Any(t => t.Id == draft.id)) return;
        var current = assistantThreadId != null && assistantTurns.TryGetValue(assistantThreadId, out var turns)
            ? turns.LastOrDefault(t => t.result?.draft != null) : null;
        // A newer draft, a mismatched id or an existing disposition means this draft is stale, so
        // a notice is shown instead of saving.
        if (current == null || current.result.draft.id != draft.id || AssistantProposalDisposition(assistantThreadId, current) != null)
        { assistantNotice.Text = UiText.T("这份草稿已被替换，请确认最新的草稿。"); return; }
        // Account and thread are copied before any await because the user may switch either while
        // the save is running.
        var account = assistantAccount;
        var thread = assistantThreadId;
        ClearAssistantMiloTerminal();
        // The draft is marked as saving before rendering, so the message list shows it as busy and
        // a second click returns at the guard above.
        assistantSaving.Add(draft.id);
        RenderAssistantMessages();
        try
        {
            if (!await VerifyAssistantProposal(account, thread, current, draft: true)) return;
            commands.RequireWritable();
            var task = draft.TaskRecord();
            task.ValidatePlanDuration();
            await commands.SaveTask(task);
            assistantNotice.Text = UiText.T("已加入后台保存，请核对顶部云端状态。");
            // SaveTask only queues the save; WaitForSave reports whether the cloud confirmed it,
            // and that result chooses between the complete and error signals.
            var saved = await commands.WaitForSave("task", draft.id);
            if (account != assistantAccount) return;
            SignalAssistantMilo(thread, draft.id, saved ? "complete" : "error");
            assistantNotice.Text = saved ? UiText.T("待办已保存到云端。")
                : UiText.T("待办尚未确认保存，请在顶部云端图标查看并处理后台任务。");
            Refresh();
        }
        catch (Exception error) { if (account == assistantAccount) { SignalAssistantMilo(thread, draft.id, "error"); assistantNotice.Text = error.Message; } }
        finally { assistantSaving.Remove(draft.id); if (account == assistantAccount) RenderAssistantMessages(); }
    }

    /// <summary>
    /// Sends archive, restore, pin or unpin for a thread, then reloads the live and archived lists;
    /// the action string also selects the notice shown.
    /// </summary>
    private async Task OrganizeAssistantThread(AssistantThread thread, string action)
    {
        if (cloudHost == null || !cloudHost.Online || assistantOrganizing.Contains(thread.id) || assistantSending.Contains(thread.id)) return;
        var account = assistantAccount;
        assistantOrganizing.Add(thread.id);
        // The error is cleared up front so that the check after finally reflects only this
        // request.
        assistantOrganizationError = null;
        RenderAssistantThreads();
        RenderArchivedConversations();
        try
        {
            await cloudHost.Client.OrganizeAssistantThread(thread, action);
            if (account != assistantAccount) return;
            assistantThreadList = await cloudHost.Client.AssistantThreads();
            assistantArchivedThreads = cloudHost.Client.ReadAssistantCache().archived ?? Array.Empty<AssistantThread>();
            // Archiving the open conversation starts a new one so the user is not left in an
            // archived thread.
            if (action == "archive" && assistantThreadId == thread.id) NewAssistantConversation();
            assistantNotice.Text = action == "archive" ? "" : action == "restore" ? UiText.T("对话已取消归档。")
                : action == "pin" ? UiText.T("对话已置顶。") : UiText.T("已取消置顶。");
        }
        catch (Exception error) { if (account == assistantAccount) { assistantOrganizationError = error.Message; assistantNotice.Text = error.Message; } }
        finally { assistantOrganizing.Remove(thread.id); if (account == assistantAccount) { RenderAssistantThreads(); RenderArchivedConversations(); UpdateAssistantInput(); } }
        // After a failure, the lists are reloaded from the server so the UI matches what was
        // actually stored.
        if (assistantOrganizationError != null && account == assistantAccount) await LoadAssistantArchives();
    }

    /// <summary>
    /// Refreshes both thread lists; this checks the client's current account instead of
    /// assistantAccount.
    /// </summary>
    private async Task LoadAssistantArchives()
    {
        if (cloudHost == null || cloudHost.Client.Current == null || !cloudHost.Online) return;
        var account = cloudHost.Client.Current.account;
        try
        {
            var archived = await cloudHost.Client.AssistantThreads();
            // A sign-out or account switch during the fetch returns before rendering, so nothing
            // from the old account is shown.
            if (cloudHost.Client.Current == null || cloudHost.Client.Current.account != account) return;
            assistantThreadList = archived;
            assistantArchivedThreads = cloudHost.Client.ReadAssistantCache().archived ?? Array.Empty<AssistantThread>();
        }
        catch (Exception error) { assistantOrganizationError = error.Message; }
        RenderArchivedConversations();
        RenderAssistantThreads();
    }

    /// <summary>
    /// Changes the model of the open conversation, either as a local choice or on the server.
    /// </summary>
    private async Task ChangeAssistantModel(string model)
    {
        if (cloudHost == null || !cloudHost.Online || AssistantCurrentArchived || assistantThreadId == null) return;
        if (!AssistantAvailableModels.Contains(model)) { assistantNotice.Text = UiText.T("当前账号尚未开通推理模型。"); return; }
        var thread = assistantThreadId;
        var account = assistantAccount;
        var item = assistantThreadList.FirstOrDefault(t => t.id == thread);
        // A thread not yet in the server list only stores the model in assistantModels, which is
        // later sent when the thread is created.
        if (item == null) { assistantModels[thread] = model; UpdateAssistantModelButton(); return; }
        // The organizing set works as a per-thread lock that is shared with archive and pin
        // actions.
        if (assistantOrganizing.Contains(thread) || assistantSending.Contains(thread)) return;
        assistantOrganizing.Add(thread);
        UpdateAssistantModelButton();
        try
        {
            var updated = await cloudHost.Client.AssistantModel(item, model);
            if (account != assistantAccount) return;
            // The server's model and organization version are copied onto the cached item, and the
            // local override is then dropped because the server now holds the choice.
            item.model_id = updated.model_id;
            item.organization_version = updated.organization_version;
            assistantModels.Remove(thread);
            var threads = await cloudHost.Client.AssistantThreads();
            if (account != assistantAccount) return;
            assistantThreadList = threads;
        }
        catch (Exception error) { if (account == assistantAccount) assistantNotice.Text = error.Message; }
        finally { assistantOrganizing.Remove(thread); if (account == assistantAccount) { UpdateAssistantModelButton(); RenderAssistantThreads(); } }
    }

    /// <summary>
    /// Loads assistant state and refreshes the model button, identity, messages and memory settings
    /// from it; a failure only sets the preference error shown in memory settings.
    /// </summary>
    private async Task LoadAssistantState()
    {
        if (cloudHost == null || !cloudHost.Online) return;
        var account = assistantAccount;
        try
        {
            var state = await cloudHost.Client.ReadAssistantIntelligence("state", null);
            if (account != assistantAccount) return;
            assistantState = state;
            UpdateAssistantModelButton();
            SynchronizeAssistantIdentity();
            UpdateAssistantIdentitySettings();
            RenderAssistantMessagesKeepingScroll();
            RenderAssistantMemorySettings();
        }
        catch (Exception error)
        {
            if (account == assistantAccount)
            {
                assistantPreferenceError = error.Message; RenderAssistantMemorySettings();
            }
        }
    }

    /// <summary>
    /// Asks the server to title at most three untitled threads per call; assistantUpdatingTitles
    /// stops calls from overlapping and is reset in finally even after an early return.
    /// </summary>
    private async Task UpdateGeneratedAssistantTitles()
    {
        if (assistantUpdatingTitles || cloudHost == null || !cloudHost.Online) return;
        assistantUpdatingTitles = true;
        var account = assistantAccount;
        try
        {
            var targets = assistantThreadList.Where(t => !t.title_generated).Take(3).ToArray();
            foreach (var target in targets)
            {
                var reply = await cloudHost.Client.AssistantTitle(target.id);
                if (account != assistantAccount) return;
                // A pending reply waits 1.5 seconds before the list is fetched again, giving the
                // title time to be generated.
                if (reply.pending)
                {
                    await Task.Delay(1500);
                }
                // The whole list is fetched again after each target so that new titles appear one
                // at a time; all errors are ignored.
                assistantThreadList = await cloudHost.Client.AssistantThreads();
                if (account != assistantAccount) return;
                RenderAssistantThreads();
            }
        }
        catch { }
        finally { assistantUpdatingTitles = false; }
    }
}
