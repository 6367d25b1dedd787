using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Misavex.Cloud;

namespace Misavex {
    public sealed partial class P1Shell {
        private async Task SaveAssistantNameFromInput() {
            if (assistantNameSaving || assistantNameInput == null) return;
            // Text, account and version are captured before any await, so later edits or account
            // switches cannot change what is sent or checked.
            string originalName = assistantNameInput.Text, account = assistantAccount;
            long originalVersion = assistantNameDraftVersion;
            assistantNameSaving = true;
            assistantNameError.Visibility = Visibility.Collapsed;
            UpdateAssistantIdentitySettings();
            try {
                Exception saveError = null;
                try {
                    await SaveAssistantName(originalName, originalVersion);
                } catch (Exception exception) {
                    saveError = exception;
                }
                // The user may have switched accounts during the save, so results for the old
                // account must not touch this account's state or UI.
                if (account != assistantAccount) return;
                if (saveError == null) {
                    assistantNameDraft = null;
                    Note(UiText.T("助手名字已保存。"));
                    return;
                }
                string message = saveError.Message;
                try {
                    AssistantState latest = await cloudHost.Client.ReadAssistantIntelligence("state", null);
                    if (account != assistantAccount) return;
                    assistantState = latest;
                    if (latest.assistant_name_version != originalVersion) {
                        // Adopting the newer cloud version lets the next save succeed, while the
                        // typed name stays in the input for the user to compare.
                        assistantNameDraftVersion = latest.assistant_name_version;
                        message = UiText.T("云端名字已更新为“") + latest.assistant_name + UiText.T("”。你的输入已保留，请比较后再保存。");
                    }
                } catch {}
                if (assistantNameError != null) {
                    assistantNameError.Text = message;
                    assistantNameError.Visibility = Visibility.Visible;
                }
            } finally {
                assistantNameSaving = false;
                if (account == assistantAccount) UpdateAssistantIdentitySettings();
            }
        }
        // Built copy: SaveAssistantName in P1Shell.Assistant.cs.
#if FIRST_COMMIT_COPY
        private async Task SaveAssistantName(string name, long version) {
            commands.RequireWritable();
            string normalized = name.Trim();
            // Length is counted after trimming. Newlines count as control characters.
            if (normalized.Length < 1 || normalized.Length > 32 || normalized.Any(char.IsControl))
                throw new ArgumentException(UiText.T("助手名字请填写 1—32 个字符，不包含换行或控制字符。"));
            assistantState = await cloudHost.Client.AssistantPreferences("assistant_name",
                new { value = normalized, expected_version = version });
            SynchronizeAssistantIdentity();
            RenderAssistantMessagesKeepingScroll();
        }
#endif
        private async Task LoadAssistantArtifacts(AssistantTurn turn) {
            // Stops a second load of the same turn while one is still running.
            if (assistantArtifactLoading.Contains(turn.id) || !cloudHost.Online) return;
            string account = assistantAccount;
            assistantArtifactLoading.Add(turn.id);
            // The turn is marked loaded before the fetch, even if that fetch later fails.
            assistantArtifactLoaded.Add(turn.id);
            try {
                try {
                    AssistantArtifact[] artifacts = await cloudHost.Client.AssistantArtifacts(turn.id);
                    if (account != assistantAccount) return;
                    turn.result.artifacts = artifacts;
                    foreach (var file in artifacts) {
                        // Failed or still-generating files are skipped.
                        if (file.state == "failed" || file.state == "generating") continue;
                        try {
                            await cloudHost.Client.EnsureArtifact(file.id, true);
                            // A successful fetch clears that file's error from an earlier attempt.
                            assistantArtifactErrors.Remove(file.id);
                        } catch (Exception exception) {
                            assistantArtifactErrors[file.id] = exception.Message;
                        }
                    }
                } catch (Exception exception) {
                    if (account == assistantAccount) {
                        // Files already known for the turn get the error. If none are known, no
                        // error is recorded.
                        foreach (var file in turn.result.artifacts ?? new AssistantArtifact[0])
                            assistantArtifactErrors[file.id] = exception.Message;
                    }
                }
            } finally {
                assistantArtifactLoading.Remove(turn.id);
                if (account == assistantAccount) RenderAssistantMessagesKeepingScroll();
            }
        }

        // Built copy: OpenAssistantArtifact in P1Shell.Assistant.cs.
#if FIRST_COMMIT_COPY
        private async Task OpenAssistantArtifact(string id) {
            await OpenAssistantArtifact(id, error => DialogService.Error(this, UiText.T("打开云端附件"), error));
        }
#endif

        // Built copy: OpenAssistantArtifact in P1Shell.Assistant.cs.
#if FIRST_COMMIT_COPY
        private async Task OpenAssistantArtifact(string id, Action<string> onError) {
            try { Process.Start(new ProcessStartInfo(await cloudHost.Client.EnsureArtifact(id, cloudHost.Online)) { UseShellExecute = true }); }
            catch (Exception ex) { onError(UiText.T("附件未能打开：") + ex.Message); }
        }
#endif
    }
}
