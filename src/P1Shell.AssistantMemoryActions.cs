/*
 * These methods run the assistant's memory actions against the cloud client: remembering one turn,
 * switching memory on or off, deleting one memory, loading the summary overlay, a two-step clear
 * (preview, then confirm with the preview's hash), and refreshing input suggestions. Each method
 * captures assistantAccount before awaiting and drops the reply if the account has changed since,
 * so a late answer never lands in another account's view. The preference, delete and clear-preview
 * actions share the assistantPreferenceSaving flag, so only one of them runs at a time. Each sets
 * the flag and re-renders before its request, then clears the flag in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
#pragma warning disable CS0436, CS1701, CS1702
namespace Misavex
{
public sealed partial class P1Shell
{
/// <summary>
/// Turns already being remembered are tracked by a "turn|role" key, so a repeated click on the same
/// message is ignored until the first request ends. The key is added before rendering, so the
/// render can show the turn as in progress.
/// </summary>
private async Task RememberCurrentTurnAsync(string thread, string turn, string role)
{
    var key = turn + "|" + role;
    if (assistantRemembering.Contains(key) || !assistantState.memory_enabled || !cloudHost.Online) return;
    var account = assistantAccount;
    assistantRemembering.Add(key);
    RenderAssistantMessagesKeepingScroll();
    try
    {
        var result = await cloudHost.Client.AssistantRemember(thread, turn, role);
        if (account != assistantAccount) return;
        // A pending result keeps the old state. Only a finished one reloads the full state with
        // the "state" request.
        if (result.pending) assistantNotice.Text = UiText.T("这条记忆仍在整理，请稍后刷新核对。");
        else
        {
            assistantState = await cloudHost.Client.ReadAssistantIntelligence("state", null);
            if (account != assistantAccount) return;
            assistantNotice.Text = UiText.T("已提炼并保存到记忆，可在设置 → 通用中查看记忆摘要。");
        }
    }
    catch (Exception error) { if (account == assistantAccount) assistantNotice.Text = error.Message; }
    finally
    {
        // The key is removed even when the account has changed, so the turn can be remembered
        // again later. Rendering is skipped in that case.
        assistantRemembering.Remove(key);
        if (account == assistantAccount)
        {
            RenderAssistantMessagesKeepingScroll();
            RenderAssistantMemorySettings();
        }
    }
}
/// <summary>
/// The request carries the memory_version the client last saw as expected_version, so the change is
/// tied to that known version.
/// </summary>
private async Task UpdateAssistantMemoryPreferenceAsync(bool enabled)
{
    if (assistantPreferenceSaving || !cloudHost.Online) return;
    assistantPreferenceSaving = true; assistantPreferenceError = null; RenderAssistantMemorySettings();
    var account = assistantAccount;
    try
    {
        // The reply is the whole new state and replaces assistantState outright.
        var next = await cloudHost.Client.ReadAssistantIntelligence("enabled", new { enabled, expected_version = assistantState.memory_version });
        if (account != assistantAccount) return;
        assistantState = next;
    }
    catch (Exception error) { if (account == assistantAccount) assistantPreferenceError = error.Message; }
    finally
    {
        assistantPreferenceSaving = false;
        if (account == assistantAccount) { RenderAssistantMessagesKeepingScroll(); RenderAssistantMemorySettings(); }
    }
}
/// <summary>
/// The item's own version goes with its id, so the delete is tied to the version of the memory
/// shown.
/// </summary>
private async Task DeleteAssistantMemoryAsync(Misavex.Cloud.AssistantMemory item)
{
    if (assistantPreferenceSaving || !cloudHost.Online) return;
    assistantPreferenceSaving = true; assistantPreferenceError = null; RenderAssistantMemorySettings();
    var account = assistantAccount;
    try
    {
        var next = await cloudHost.Client.ReadAssistantIntelligence("memory_delete", new { id = item.id, expected_version = item.version });
        if (account != assistantAccount) return;
        // Clearing assistantMemoryDelete happens only on success, so after a failure the pending
        // delete choice stays in place alongside the error.
        assistantState = next; assistantMemoryDelete = null;
    }
    catch (Exception error) { if (account == assistantAccount) assistantPreferenceError = error.Message; }
    finally
    {
        assistantPreferenceSaving = false;
        if (account == assistantAccount) { RenderAssistantMessagesKeepingScroll(); RenderAssistantMemorySettings(); }
    }
}
private async Task LoadAssistantMemoryOverviewAsync()
{
    if (assistantOverviewLoading || assistantMemoryOverlay == null) return;
    if (!cloudHost.Online) { assistantMemoryUpdated.Text = UiText.T("离线缓存"); return; }
    assistantOverviewLoading = true;
    var account = assistantAccount;
    var overlay = assistantMemoryOverlay;
    // Keep the last saved snapshot on screen while the model is working; a weak or
    // failed network request must never turn already-known memories into a blocker.
    RenderAssistantMemoryOverview(cloudHost.Client.ReadAssistantCache().overview ?? new Misavex.Cloud.AssistantMemoryOverview());
    try
    {
        // A stale reply gets exactly one more request. The second result is used even if it is
        // stale too.
        var overview = await cloudHost.Client.LoadAssistantMemory();
        if (overview.stale) overview = await cloudHost.Client.LoadAssistantMemory();
        // The overlay is compared by reference. If it was closed or reopened during the request,
        // this reply belongs to an old overlay and is not drawn.
        if (account != assistantAccount || overlay != assistantMemoryOverlay) return;
        assistantOverviewLoading = false;
        RenderAssistantMemoryOverview(overview);
        if (overview.pending) assistantMemoryBody.Children.Add(Txt(UiText.T("摘要仍在整理，可稍后重新打开查看。"), 12, false));
    }
    catch (Exception error)
    {
        if (account == assistantAccount && overlay == assistantMemoryOverlay)
        {
            assistantOverviewLoading = false;
            assistantMemoryUpdated.Text = UiText.T("更新未完成");
            assistantMemoryBody.Children.Add(Txt(error.Message, 12, false));
            assistantMemoryBody.Children.Add(Btn(UiText.T("重试"), async () => await LoadAssistantMemoryOverviewAsync(), false));
        }
    }
    finally
    {
        assistantOverviewLoading = false;
        // While loading, the guard at the top rejects new calls. So when a different overlay was
        // opened meanwhile, its load is started here once this one finishes.
        if (account == assistantAccount && assistantMemoryOverlay != null && overlay != assistantMemoryOverlay) LoadAssistantMemoryOverview();
    }
}
private async Task OpenAssistantMemoryClearAsync()
{
    // The overlay check stops a second preview while the clear dialog is already open.
    if (!cloudHost.Online || assistantPreferenceSaving || assistantMemoryClearOverlay != null) return;
    assistantPreferenceSaving = true; assistantPreferenceError = null; RenderAssistantMemorySettings();
    var account = assistantAccount;
    try
    {
        // With false and no hash the call only fetches a preview. ShowAssistantMemoryClear takes
        // it from there.
        var preview = await cloudHost.Client.ClearAssistantMemory(false, null);
        if (account != assistantAccount) return;
        ShowAssistantMemoryClear(preview);
    }
    catch (Exception error) { if (account == assistantAccount) assistantPreferenceError = error.Message; }
    finally
    {
        assistantPreferenceSaving = false;
        if (account == assistantAccount) RenderAssistantMemorySettings();
    }
}
private async Task ConfirmAssistantMemoryClearAsync()
{
    if (assistantClearSubmitting || assistantClearPreview == null || !cloudHost.Online) return;
    // Both dialog buttons are disabled together, so the dialog can be neither confirmed twice nor
    // cancelled mid-request.
    assistantClearSubmitting = true; assistantMemoryClearConfirm.IsEnabled = assistantMemoryClearCancel.IsEnabled = false;
    assistantMemoryClearError.Text = UiText.T("正在清除…");
    var account = assistantAccount;
    // The hash is read before the await, so the confirmation always matches the preview that was
    // shown when the user clicked.
    var hash = assistantClearPreview.hash;
    try
    {
        await cloudHost.Client.ClearAssistantMemory(true, hash);
        if (account != assistantAccount) return;
        // The state is taken from the local cache after clearing, because the clear call's result
        // is not used. With no cached state, the current one is kept with its memories emptied.
        assistantState = cloudHost.Client.ReadAssistantCache().state ?? assistantState;
        assistantState.memories = new Misavex.Cloud.AssistantMemory[0];
        CloseAssistantMemoryClear();
        assistantPreferenceError = null;
        if (assistantNotice != null) assistantNotice.Text = UiText.T("已清除记忆。对话和待办已保留。");
        RenderAssistantMessagesKeepingScroll(); RenderAssistantMemorySettings();
    }
    catch (Exception error) { if (account == assistantAccount && assistantMemoryClearError != null) assistantMemoryClearError.Text = error.Message; }
    finally
    {
        // This reset runs even after an account change. The buttons are touched only if the
        // confirm button still exists after the dialog may have closed.
        assistantClearSubmitting = false;
        if (assistantMemoryClearConfirm != null) assistantMemoryClearConfirm.IsEnabled = assistantMemoryClearCancel.IsEnabled = true;
    }
}

private async Task UpdateAssistantInputSuggestionsAsync()
{
    // Suggestions are skipped while the current thread is sending a message or is archived. A null
    // thread id is checked as the empty key.
    if (assistantHint == null || cloudHost == null || !cloudHost.Online || cloudHost.Client.Current == null
        || assistantSending.Contains(assistantThreadId ?? "") || AssistantCurrentArchived) return;
    var account = assistantAccount;
    var scope = AssistantSuggestionScope;
    // Requests are deduplicated per account and scope, so switching scope can start a new request
    // while another is still running.
    var scopeKey = account + "|" + scope;
    if (assistantSuggesting.Contains(scopeKey)) return;
    assistantSuggesting.Add(scopeKey);
    try
    {
        // The "recent" scope is sent as null. The call's return value is not read here; on the
        // same account the input is simply refreshed.
        await cloudHost.Client.LoadAssistantSuggestion(scope == "recent" ? null : scope);
        if (account == assistantAccount) UpdateAssistantInput();
    }
    catch (Exception) { }
    finally { assistantSuggesting.Remove(scopeKey); }
}
}
}
