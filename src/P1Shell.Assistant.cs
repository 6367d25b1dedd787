using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        // Built copy: AssistantConfirmActions and ReconcileSubmittedAssistantAction (the dismissal) in P1Shell.AssistantActions.cs.
#if FIRST_COMMIT_COPY
        private async Task DismissAssistantActions(AssistantTurn turn)
        {
            // Dismiss and confirm submit the turn's message against its id. Dismiss omits the
            // final flag that confirm passes as true.
            if (!cloudHost.Online || !(await ConfirmDialog(UiText.T("确定不执行（Milo）"), UiText.T("这个操作会按 Milo 的建议退回，以后不再弹出。"), UiText.T("退回"), true))) return;
            // Look the turn up again after the dialog, because state may have reloaded while it
            // was open.
            var current = assistantState.turns.FirstOrDefault(item => item.id == turn.id);
            // Only a turn still waiting for confirmation can be declined.
            if (current == null || current.status != "need_confirm") return;
            // On success the input stays disabled here; only the failure path re-enables it.
            assistantInput.IsEnabled = false;
            assistantNotice.Text = UiText.T("正在退回…");
            try
            {
                await cloudHost.Client.SubmitAssistantMessage(current.message, "", 0, new string[0], turn.id);
                ClearAssistantDraftAttachment();
                assistantNotice.Text = UiText.T("已退回");
                await LoadAssistantState(assistantAccount);
            }
            catch (Exception exception) { assistantNotice.Text = AssistantFailureMessage(exception); assistantInput.IsEnabled = true; }
        }

        private async Task ConfirmAssistantActions(AssistantTurn turn)
        {
            if (!cloudHost.Online || !(await ConfirmDialog(UiText.T("确认执行"), UiText.T("将按照 Milo 的方案直接执行。如需修改，请先说明要求再决定。"), UiText.T("执行"), false))) return;
            // As with dismiss, only a turn still waiting for confirmation can be executed.
            var current = assistantState.turns.FirstOrDefault(item => item.id == turn.id);
            if (current == null || current.status != "need_confirm") return;
            assistantInput.IsEnabled = false;
            assistantNotice.Text = UiText.T("正在直接执行…");
            try
            {
                await cloudHost.Client.SubmitAssistantMessage(current.message, "", 0, new string[0], turn.id, true);
                ClearAssistantDraftAttachment();
                assistantNotice.Text = UiText.T("已执行");
                await LoadAssistantState(assistantAccount);
                // Read after the reload so the actions applied come from the refreshed turn.
                var answer = assistantState.turns.FirstOrDefault(item => item.id == turn.id);
                await ApplyAssistantActions(turn.thread_id, answer);
            }
            catch (Exception exception) { assistantNotice.Text = AssistantFailureMessage(exception); assistantInput.IsEnabled = true; }
        }
#endif

        // Built copy: ApplyAssistantActions in P1Shell.AssistantActions.cs.
#if FIRST_COMMIT_COPY
        private async Task ApplyAssistantActions(string thread, AssistantTurn turn)
        {
            await ExecuteAssistantActions(thread, turn, false);
        }
#endif

        private string AssistantDisplayName
        {
            // A blank name falls back to "Milo"; otherwise the name is trimmed.
            get { return string.IsNullOrWhiteSpace(assistantState.assistant_name) ? "Milo" : assistantState.assistant_name.Trim(); }
        }

        private string AssistantUserName
        {
            get
            {
                var user = cloudHost == null ? null : WorkData.Find(cloudHost.Snapshot, "person", "self");
                // The local person record wins only when it is at least as new as the name held in
                // assistant state.
                if (user == null || user.version < assistantState.user_name_version) return assistantState.user_name ?? UiText.T("未填写");
                return user.title;
            }
        }

        private void SynchronizeAssistantIdentity()
        {
            // Never apply one account's identity while another account is the current one.
            if (cloudHost == null || cloudHost.Client.Current == null || cloudHost.Client.Current.account != assistantAccount) return;
            var user = WorkData.Find(cloudHost.Snapshot, "person", "self");
            // Push the local name only when its version is at least the stored one and the title
            // or version differs. For example, stored "A" v3 and local "B" v3 syncs, but local v2
            // never does.
            if (user != null && user.version >= assistantState.user_name_version && (user.title != assistantState.user_name || user.version != assistantState.user_name_version))
            {
                // This must be read before the assignments below, which make the two names equal.
                var changed = user.title != assistantState.user_name;
                cloudHost.Client.SynchronizeAssistantUserName(user.title, user.version);
                assistantState.user_name = user.title;
                assistantState.user_name_version = user.version;
                // The memory overview is redrawn for a real rename, not for a version-only bump.
                if (changed && assistantMemoryOverlay != null) RenderAssistantMemoryOverview(new AssistantMemoryOverview());
            }
            UpdateAssistantTitle();
            if (sidebarLogo != null) { sidebarLogo.ToolTip = AssistantDisplayName; AutomationProperties.SetName(sidebarLogo, AssistantDisplayName + UiText.T("入口")); }
            if (assistantInput != null) AutomationProperties.SetName(assistantInput, UiText.F("向 {0} 发送消息", AssistantDisplayName));
        }

        private void AttachAssistantIdentitySettings(StackPanel content)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 22, 0, 0) };
            panel.Children.Add(Txt(UiText.T("助手"), 18, true));
            var row = new Grid { MinHeight = 64, Margin = new Thickness(18, 10, 18, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = Txt(UiText.T("助手名字"), 14, true); label.Margin = new Thickness(0); label.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(label);
            // Reuse an unsaved draft so rebuilding the panel keeps what the user typed.
            assistantNameInput = new TextBox { Width = 220, MaxLength = 32, VerticalAlignment = VerticalAlignment.Center, Text = assistantNameDraft ?? AssistantDisplayName, Margin = new Thickness(16, 0, 8, 0) };
            AutomationProperties.SetName(assistantNameInput, UiText.T("助手名字"));
            Grid.SetColumn(assistantNameInput, 1); row.Children.Add(assistantNameInput);
            // A pending draft keeps the version it was started against, and that version is what
            // the save sends.
            if (assistantNameDraft == null) assistantNameDraftVersion = assistantState.assistant_name_version;
            // Typing back the current name drops the draft, which disables Save.
            assistantNameInput.TextChanged += (s, e) => { assistantNameDraft = assistantNameInput.Text == AssistantDisplayName ? null : assistantNameInput.Text; UpdateAssistantIdentitySettings(); };
            assistantNameSave = Btn(UiText.T("保存"), SaveAssistantIdentitySetting, false);
            assistantNameSave.Margin = new Thickness(0); assistantNameSave.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(assistantNameSave, UiText.T("保存助手名字"));
            Grid.SetColumn(assistantNameSave, 2); row.Children.Add(assistantNameSave);
            panel.Children.Add(new Border { Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = row });
            assistantNameError = Txt("", 12, false); assistantNameError.Foreground = UiTheme.Brush("#B22222"); assistantNameError.Visibility = Visibility.Collapsed;
            panel.Children.Add(assistantNameError);
            content.Children.Add(panel);
            UpdateAssistantIdentitySettings();
        }

        private void UpdateAssistantIdentitySettings()
        {
            // Only update while the general section with this input is shown.
            if (assistantNameInput == null || accountSection != "general") return;
            // Without a draft, mirror the saved name into the box. Setting Text raises
            // TextChanged, which re-enters this method once and then stops because the text now
            // matches.
            if (assistantNameDraft == null && assistantNameInput.Text != AssistantDisplayName) { assistantNameInput.Text = AssistantDisplayName; assistantNameDraftVersion = assistantState.assistant_name_version; }
            if (assistantNameDraft == null) assistantNameDraftVersion = assistantState.assistant_name_version;
            assistantNameInput.IsEnabled = cloudHost.Online && !assistantNameSaving;
            if (assistantNameSave != null) assistantNameSave.IsEnabled = cloudHost.Online && !assistantNameSaving && assistantNameDraft != null;
        }

        private async Task SaveAssistantIdentitySetting()
        {
            // The draft is trimmed on save; the box limits it to 32 characters.
            if (!cloudHost.Online || assistantNameDraft == null) { UpdateAssistantIdentitySettings(); return; }
            await SaveAssistantName(assistantNameDraft.Trim(), assistantNameDraftVersion);
        }

        private async Task SaveAssistantName(string name, long version)
        {
            // The flag is set before the await so input and Save are disabled while the request
            // runs.
            assistantNameSaving = true; if (assistantNameError != null) assistantNameError.Visibility = Visibility.Collapsed; UpdateAssistantIdentitySettings();
            try
            {
                var saved = await cloudHost.Client.ReadAssistantIntelligence("assistant_name", new { value = name, expected_version = version });
                assistantState.assistant_name = saved.assistant_name;
                assistantState.assistant_name_version = saved.assistant_name_version;
                // Clear the draft before syncing so the settings box is refreshed to the saved
                // name.
                assistantNameDraft = null;
                SynchronizeAssistantIdentity();
            }
            catch (Exception exception) { if (assistantNameError != null) { assistantNameError.Text = AssistantFailureMessage(exception); assistantNameError.Visibility = Visibility.Visible; } }
            finally { assistantNameSaving = false; UpdateAssistantIdentitySettings(); }
        }

        private string AssistantIdentityOverview()
        {
            return "## " + UiText.T("称呼") + "\n\n" + UiText.F("用户姓名：{0}。\n助手名字：{1}。", AssistantUserName, AssistantDisplayName);
        }

        private AssistantSource[] AssistantWebSources(AssistantTurn turn)
        {
            if (turn.result == null) return new AssistantSource[0];
            var text = AssistantCitationText.Parse(turn.result.text, turn.result.web_sources);
            // Sources come from the parsed citations, and each URL becomes the id that is later
            // opened.
            return text.Sources.Select(source => new AssistantSource { kind = "web", id = source.url, title = source.title }).ToArray();
        }

        private void AddAssistantSourceAction(StackPanel actions, AssistantTurn turn)
        {
            var sources = AssistantWebSources(turn);
            if (sources.Length == 0) return;
            // Captured at render time so a click after an account switch does nothing.
            var account = assistantAccount;
            var button = new Button { Width = 28, Height = 28, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), Margin = new Thickness(2, 0, 0, 0), Style = (Style)Window.Resources["WindowTool"], Foreground = Muted, ToolTip = sources.Length == 1 ? (UiText.T("网页来源：") + sources[0].title) : (UiText.T("网页来源 · ") + sources.Length + UiText.T(" 条")) };
            button.Content = AssistantActionIcon("sources", button);
            AutomationProperties.SetName(button, UiText.T("查看网页来源"));
            button.Click += (s, e) =>
            {
                if (account != assistantAccount) return;
                // A single source opens directly; several open a menu to choose from.
                if (sources.Length == 1) { OpenAssistantWeb(sources[0].id); return; }
                button.ContextMenu = AssistantChangedMenu(button, sources, account, new AssistantSource[0]);
                button.ContextMenu.IsOpen = true;
            };
            actions.Children.Add(button);
        }

        private void OpenAssistantWeb(string url)
        {
            // URLs rejected by SafeUrl are silently not opened.
            var safe = AssistantCitationText.SafeUrl(url); if (safe == null) return;
            try { Process.Start(new ProcessStartInfo(safe) { UseShellExecute = true }); }
            catch (Exception exception) { assistantNotice.Text = UiText.T("链接未能打开：") + exception.Message; }
        }

        private AssistantArtifact CurrentArtifact(AssistantArtifact file)
        {
            // The client cache may hold a newer state than the artifact embedded in the turn.
            return cloudHost.Client.CachedArtifact(file.id) ?? file;
        }

        private void AddAssistantArtifacts(StackPanel parent, AssistantTurn turn)
        {
            foreach (var item in turn.result.artifacts ?? new AssistantArtifact[0])
            {
                var file = CurrentArtifact(item);
                string error;
                assistantArtifactErrors.TryGetValue(file.id, out error);
                var ready = file.state == "ready";
                if (file.format == "png")
                {
                    // A PNG is shown as an image only when it is ready and its cached file
                    // decodes; otherwise a status box is shown.
                    var image = ready ? TryArtifactImage(file) : null;
                    var display = image != null;
                    if (display)
                    {
                        var preview = new AssistantImageTile(image) { Style = (Style)Window.Resources["AssistantImageTile"], Margin = new Thickness(18, 2, 0, 10), ToolTip = UiText.T("点击预览图片") };
                        AutomationProperties.SetName(preview, UiText.T("预览生成图片"));
                        preview.Click += (s, e) => OpenAssistantArtifact(file.id, message => { assistantNotice.Text = message; });
                        parent.Children.Add(preview);
                        continue;
                    }
                    var panel = new StackPanel { Margin = new Thickness(16) };
                    // Message precedence is fetch error, then generation failure, then generating,
                    // then fetching.
                    panel.Children.Add(AssistantText(error ?? (file.state == "failed" ? (file.error ?? UiText.T("图片未能生成")) : (file.state == "generating" ? UiText.T("正在生成图片…") : UiText.T("正在获取图片…"))), 12, false));
                    if (error != null) { var retry = UiText.T("重试获取图片"); panel.Children.Add(AssistantButton(retry, delegate { LoadAssistantArtifacts(turn); }, false)); }
                    parent.Children.Add(new Border { MinWidth = 200, MaxWidth = 420, MinHeight = 100, HorizontalAlignment = HorizontalAlignment.Left, Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Margin = new Thickness(18, 2, 0, 10), Child = panel });
                }
                else
                {
                    var panel = new StackPanel();
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition());
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var meta = new StackPanel();
                    meta.Children.Add(AssistantText(file.filename, 14, true));
                    // Size is shown in KB with at most one decimal, for example 1536 bytes becomes
                    // "1.5 KB" and 2048 becomes "2 KB".
                    var info = AssistantText(error ?? (ready ? file.format.ToUpperInvariant() + " · " + ((double)file.size / 1024).ToString("0.#") + " KB" : (file.state == "failed" ? (file.error ?? UiText.T("生成未完成")) : (file.state == "generating" ? UiText.T("正在生成图片…") : UiText.T("正在生成并保存文件…")))), 12, false);
                    info.Foreground = Muted; info.Margin = new Thickness(0); meta.Children.Add(info);
                    var open = AssistantButton(file.filename, () => OpenAssistantArtifact(file.id), false);
                    open.Content = meta;
                    open.Style = (Style)Window.Resources["WindowTool"];
                    open.HorizontalContentAlignment = HorizontalAlignment.Left; open.Margin = new Thickness(0); open.IsEnabled = ready;
                    AutomationProperties.SetName(open, UiText.T("预览附件：") + file.filename);
                    row.Children.Add(open);
                    var local = AssistantButton(UiText.T("本地打开"), () => OpenAssistantArtifact(file.id, message => { assistantNotice.Text = message; }), false); local.Style = (Style)Window.Resources["DetailAction"]; local.Margin = new Thickness(10, 0, 0, 0); local.IsEnabled = ready;
                    AutomationProperties.SetName(local, UiText.T("本地打开附件：") + file.filename);
                    Grid.SetColumn(local, 1); row.Children.Add(local);
                    panel.Children.Add(row);
                    if (error != null) { var retry = UiText.T("重试获取附件"); var button = AssistantButton(retry, delegate { LoadAssistantArtifacts(turn); }, false); button.HorizontalAlignment = HorizontalAlignment.Left; panel.Children.Add(button); }
                    parent.Children.Add(new Border { Background = UiTheme.Brush("#FFFFFF"), BorderBrush = UiTheme.Brush("#DCE3EE"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(12), Margin = new Thickness(18, 2, 0, 10), MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left, Child = panel });
                }
            }
            // Auto-fetch at most once per turn, and only when online and the turn is not running.
            // The retry buttons call the loader directly and bypass this check.
            if (!assistantArtifactLoading.Contains(turn.id) && !assistantArtifactLoaded.Contains(turn.id) && cloudHost.Online && turn.status != "running") LoadAssistantArtifacts(turn);
        }

        private BitmapSource TryArtifactImage(AssistantArtifact file)
        {
            // OnLoad reads the whole file at EndInit, so the cache file is not held open. Freeze
            // allows use from any thread, and the 840 px decode width caps memory. Any failure
            // yields null, and the caller then shows the status box.
            try { var path = cloudHost.Client.ArtifactCachedPath(file.id); if (path == null) return null; var image = new System.Windows.Media.Imaging.BitmapImage(); image.BeginInit(); image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad; image.DecodePixelWidth = 840; image.UriSource = new Uri(path); image.EndInit(); image.Freeze(); return image; }
            catch { return null; }
        }

        // Built copy: LoadAssistantArtifacts in P1Shell.AssistantArtifacts.cs.
#if FIRST_COMMIT_COPY
        private async Task LoadAssistantArtifacts(AssistantTurn turn)
        {
            if (!cloudHost.Online) return;
            // Capture the account so that results arriving after an account switch are dropped.
            // The finally block still clears the loading mark.
            var account = assistantAccount; assistantArtifactLoading.Add(turn.id);
            try
            {
                // The second request passes the state_version returned by the first.
                var response = await cloudHost.Client.AssistantArtifacts(turn.thread_id, turn.id, 1);
                await AssistantOperation(delegate { return cloudHost.Client.AssistantArtifacts(turn.thread_id, turn.id, response.state_version); });
                if (account != assistantAccount) return;
                // Prefer the client's cached copy of the turn and keep the old one when none is
                // cached.
                assistantState.turns = assistantState.turns.Select(item => item.id == turn.id ? cloudHost.Client.CachedTurn(turn.thread_id, turn.id) ?? item : item).ToArray();
                var current = assistantState.turns.FirstOrDefault(item => item.id == turn.id);
                var files = current?.result?.artifacts ?? new AssistantArtifact[0];
                // Only write the message state back once every artifact is ready or failed and no
                // outbox item still targets this turn, directly or as its parent. A non-empty file
                // list already implies that current is not null.
                if (files.Length > 0 && files.All(item => item.state == "ready" || item.state == "failed") && (current == null || cloudHost.Client.OutboxItems[cloudHost.Client.CurrentAccount].All(item => item.turn_id != current.id && !string.Equals(item.parent_turn_id, current.id, StringComparison.Ordinal)))) await cloudHost.Client.ReplaceAssistantMessageState(current);
                assistantArtifactLoaded.Add(turn.id); assistantArtifactErrors.Remove(turn.id); RenderAssistant();
            }
            catch (Exception exception) { if (account == assistantAccount) { assistantArtifactErrors[turn.id] = AssistantFailureMessage(exception); RenderAssistant(); } }
            finally { assistantArtifactLoading.Remove(turn.id); }
        }
#endif

        /// <summary>
        /// Without a callback, errors go to the assistant notice.
        /// </summary>
        private async Task OpenAssistantArtifact(string id) { await OpenAssistantArtifact(id, null); }

        private async Task OpenAssistantArtifact(string id, Action<string> onError)
        {
            if (!cloudHost.Online) { if (onError != null) onError(cloudHost.StatusText); return; }
            var account = assistantAccount;
            try
            {
                // A file made on another device, or not fetched yet, is asked of the cloud.
                var cached = cloudHost.Client.CachedArtifact(id) ?? (await cloudHost.Client.AssistantArtifacts(null))?.FirstOrDefault(a => a.id == id);
                // Re-checked after each await so nothing opens for an account that is no longer
                // current.
                if (account != assistantAccount) return;
                // A missing artifact is treated as an empty one that is not ready, so nothing is
                // opened.
                var file = cached ?? new AssistantArtifact();
                var ready = file.state == "ready";
                // Ready PNGs are previewed in-app; other ready files are handed to the shell.
                var shouldPreview = ready && file.format == "png";
                if (shouldPreview)
                {
                    var path = await cloudHost.Client.EnsureArtifact(file.id, cloudHost.Online);
                    if (account != assistantAccount) return;
                    ShowAssistantImagePreview(file, File.ReadAllBytes(path));
                    return;
                }
                if (assistantNotice != null) assistantNotice.Text = file.state == "failed" ? (file.error ?? UiText.T("图片未能生成")) : (ready ? (UiText.T("正在打开：") + file.filename) : (UiText.T("正在生成：") + file.filename));
                var localPath = ready ? await cloudHost.Client.EnsureArtifact(file.id, cloudHost.Online) : null;
                if (account != assistantAccount) return;
                if (ready) Process.Start(new ProcessStartInfo(localPath) { UseShellExecute = true });
            }
            catch (Exception exception) { if (account == assistantAccount) { if (onError != null) onError(AssistantFailureMessage(exception)); else if (assistantNotice != null) assistantNotice.Text = AssistantFailureMessage(exception); } }
        }

        private void CloseAssistantArtifactOverlay()
        {
            if (assistantArtifactOverlay == null) return;
            var overlay = assistantArtifactOverlay;
            // Clear the field before running dispose so a re-entrant close returns early.
            assistantArtifactOverlay = null;
            var dispose = assistantArtifactDispose;
            assistantArtifactDispose = null;
            if (dispose != null) dispose();
            windowFrame.Children.Remove(overlay);
            // Restore whatever dialog state existed before the overlay opened.
            dialogOpen = assistantArtifactPriorDialog;
            if (assistantInput != null) assistantInput.Focus();
        }
    }
}
