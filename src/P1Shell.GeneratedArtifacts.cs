/*
 * Previews, imports and polls the assistant's cloud data for the shell window. A preview picks a
 * viewer by format: an image, a locked-down WebView2 for PDF, or rendered text, with spreadsheets
 * turned into a Markdown table. The viewer is shown in an overlay with buttons to open the file
 * locally or add it to the library. Imports and the preview's add button share
 * assistantArtifactImports and assistantArtifactImportNames. The import and follow code compare an
 * account captured before each await with assistantAccount, so that late results for a switched
 * account are not applied. Skill loading uses a generation counter in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Wpf;
using Misavex.Cloud;

namespace Misavex
{
    public sealed partial class P1Shell
    {
        /// <summary>
        /// Downloads the artifact first if needed, which gives its local path. Metadata then comes
        /// from the client cache. Any failure before the overlay opens is reported only in
        /// assistantNotice.
        /// </summary>
        private async Task PreviewGeneratedArtifact(string id)
        {
            try
            {
                var path = await cloudHost.Client.EnsureArtifact(id, cloudHost.Online);
                var file = cloudHost.Client.CachedArtifact(id);
                UIElement content;
                WebView2 pdf = null;
                if (file.format == "png")
                    content = new Image { Source = TryArtifactImage(file), Stretch = Stretch.Uniform, Margin = new Thickness(18) };
                else if (file.format == "pdf")
                {
                    pdf = new WebView2 { Margin = new Thickness(16) };
                    content = pdf;
                }
                else
                {
                    string text = file.spec.content;
                    if (file.format == "xlsx")
                    {
                        // Escapes pipes and flattens newlines so a cell cannot break the table
                        // row, and treats null as empty. For example, "a|b\nc" becomes "a\|b c".
                        Func<string, string> cell = value => (value ?? "").Replace("|", "\\|").Replace("\n", " ");
                        // Builds a header row, a separator row of "---", and at most 100 data
                        // rows, each cut to 10 cells to match the header.
                        text = "| " + string.Join(" | ", file.spec.columns.Take(10).Select(cell)) + " |\n|" +
                            string.Join("|", file.spec.columns.Take(10).Select(x => "---")) + "|\n" +
                            string.Join("\n", file.spec.rows.Take(100).Select(row => "| " + string.Join(" | ", row.Take(10).Select(cell)) + " |"));
                        // A sheet with 150 rows or 12 columns still shows only the first 100 rows
                        // and 10 columns, so a note is appended.
                        if (file.spec.rows.Length > 100 || file.spec.columns.Length > 10) text += UiText.T("\n\n仅预览前100行、10列，本地打开可查看完整文件。");
                    }
                    var message = new AssistantMessageText { Margin = new Thickness(18) };
                    message.SetContent(text, file.format != "txt", false);
                    content = new ScrollViewer { Content = message, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                }
                var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(18, 8, 18, 16) };
                actions.Children.Add(AssistantButton(UiText.T("使用本地程序打开"), () => cloudHost.Client.OpenArtifact(id)));
                actions.Children.Add(AssistantButton(UiText.T("添加到项目资料"), () =>
                {
                    // Add reports false when the id is already marked, so repeated clicks or an
                    // import already running do nothing.
                    if (!assistantArtifactImports.Add(id)) return;
                    assistantArtifactImportNames[id] = GeneratedDocument.SafeName(file.filename, file.format);
                    // Re-renders only if the overlay still shows this same content, not one opened
                    // since.
                    if (assistantArtifactOverlay == content) RenderAssistantArtifactContent(file, content);
                }));
                ShowAssistantArtifactOverlay(file.filename, content, actions);
                if (pdf != null)
                {
                    // Clearing Source is the cleanup handed to the overlay for PDF views.
                    assistantArtifactDispose = () => pdf.Source = null;
                    // The overlay is captured so that each later await can tell whether the user
                    // closed or replaced the preview in the meantime.
                    var overlay = assistantArtifactOverlay;
                    try
                    {
                        // The browser profile lives in the client's artifact browser directory
                        // rather than the default folder.
                        var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(userDataFolder: cloudHost.Client.ArtifactBrowserDirectory);
                        if (assistantArtifactOverlay != overlay) return;
                        await pdf.EnsureCoreWebView2Async(environment);
                        if (assistantArtifactOverlay != overlay) return;
                        pdf.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        pdf.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        // Marking the request handled keeps the PDF from opening popup windows.
                        pdf.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
                        pdf.CoreWebView2.NavigationStarting += (s, e) =>
                        {
                            // Cancels any navigation whose normalized absolute URI differs from
                            // the artifact file, so the viewer can only show that one PDF.
                            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
                                            new Uri(e.Uri).AbsoluteUri != new Uri(path).AbsoluteUri)
                                e.Cancel = true;
                        };
                        pdf.Source = new Uri(path);
                    }
                    catch (Exception ex)
                    {
                        // An error is reported only if the failed preview is still the one on
                        // screen.
                        if (assistantArtifactOverlay == overlay) assistantNotice.Text = UiText.T("PDF预览未能加载，可使用本地程序打开。") + ex.Message;
                    }
                }
            }
            catch (Exception ex) { assistantNotice.Text = ex.Message; }
        }

        /// <summary>
        /// Each selection pairs a checkbox, a name box and the artifact. Checked items are imported
        /// one by one in the background.
        /// </summary>
        private async void AddGeneratedArtifacts(List<Tuple<CheckBox, TextBox, Cloud.AssistantArtifact>> selections, ComboBox projectsChoice, TextBlock error, Button save, Grid expected)
        {
            var items = selections.Where(x => x.Item1.IsChecked == true).ToArray();
            if (items.Length == 0) { error.Text = UiText.T("请选择要添加的附件。"); return; }
            // If any chosen artifact is already being added, the whole request is ignored without
            // a message.
            if (items.Any(x => assistantArtifactImports.Contains(x.Item3.id))) return;
            save.IsEnabled = false;
            // Captured so that results arriving after an account switch do not touch the new
            // account's notice or messages.
            string targetAccount = assistantAccount;
            string projectId = projectsChoice.SelectedValue as string;
            foreach (var item in items)
            {
                // Ids and cleaned names are recorded before the messages are re-rendered, so the
                // in-progress state can be drawn right away.
                assistantArtifactImports.Add(item.Item3.id);
                assistantArtifactImportNames[item.Item3.id] = GeneratedDocument.SafeName(item.Item2.Text, item.Item3.format);
            }
            if (assistantArtifactOverlay == expected) CloseAssistantArtifactOverlay();
            assistantNotice.Text = UiText.T("正在后台添加资料，进度见顶部云端图标。");
            RenderAssistantMessagesKeepingScroll();
            try
            {
                // Imports run in order, so the first failure skips the remaining items and goes to
                // the catch.
                foreach (var item in items)
                    await cloudHost.Client.AddArtifactToProject(item.Item3.id, assistantArtifactImportNames[item.Item3.id], projectId);
                await cloudHost.Refresh(false);
                if (targetAccount == assistantAccount) assistantNotice.Text = UiText.T("已添加到资料库") + (string.IsNullOrEmpty(projectId) ? "。" : UiText.T("并关联项目。"));
            }
            catch (Exception ex) { if (targetAccount == assistantAccount) assistantNotice.Text = UiText.T("添加未完成，可点击文件夹图标重试：") + ex.Message; }
            finally
            {
                // The marks are cleared on success and on failure, so a failed item can be added
                // again.
                foreach (var item in items) assistantArtifactImports.Remove(item.Item3.id);
                if (targetAccount == assistantAccount) RenderAssistantMessagesKeepingScroll();
            }
        }

        /// <summary>
        /// Returns at once while a load is running or no account is signed in.
        /// </summary>
        private async Task LoadAssistantSkills()
        {
            if (assistantSkillLoading || cloudHost == null || cloudHost.Client.Current == null) return;
            // If the catalog generation changes during the await, the skills, the failure flag and
            // the loading reset from this call are all dropped.
            int loadGeneration = assistantSkillCatalogGeneration;
            assistantSkillLoading = true; assistantSkillLoadFailed = false;
            if (AssistantSkillPickerOpen) RenderAssistantSkillPicker();
            try
            {
                // Being offline is sent through the same failure path, which sets
                // assistantSkillLoadFailed.
                if (!cloudHost.Online) throw new CloudFailure(UiText.T("当前离线，暂时无法加载技能"), false);
                var skills = await cloudHost.Client.AssistantSkills();
                if (loadGeneration == assistantSkillCatalogGeneration) assistantSkills = skills;
            }
            catch (Exception) { if (loadGeneration == assistantSkillCatalogGeneration) assistantSkillLoadFailed = true; }
            finally
            {
                if (loadGeneration == assistantSkillCatalogGeneration)
                {
                    assistantSkillLoading = false;
                    if (AssistantSkillPickerOpen) RenderAssistantSkillPicker();
                }
            }
        }

        /// <summary>
        /// Polls at most every 1 minute when follows are supported, every 5 minutes when not, and
        /// every 15 seconds on the following page. A requested refresh skips the timer.
        /// </summary>
        private async Task RefreshProjectFollows(bool requested)
        {
            if (!SameProjectFollowAccount(assistantAccount) || !cloudHost.Online || projectFollowLoading) return;
            var interval = TimeSpan.FromMinutes(projectFollowSupported ? 1 : 5);
            if (IsFollowingPage) interval = TimeSpan.FromSeconds(15);
            if (!requested && DateTime.UtcNow - projectFollowPolledAt < interval) return;
            // When unsupported, background polls run only while the assistant or following page is
            // open.
            if (!requested && !projectFollowSupported && !IsAssistantPage && !IsFollowingPage) return;
            // The timestamp is set before the call, so a failed poll also waits a full interval
            // before it is tried again.
            projectFollowPolledAt = DateTime.UtcNow;
            projectFollowLoading = true;
            string account = assistantAccount;
            try
            {
                var reply = await cloudHost.Client.ProjectFollow("list");
                // Re-checked after every await, because the account can change while a request is
                // in flight.
                if (!SameProjectFollowAccount(account)) return;
                projectFollowSupported = reply.supported;
                projectFollowAvailable = reply.available;
                // A missing item list becomes an empty array, so later code never sees null.
                projectFollowItems = reply.items ?? new ProjectFollowItem[0];
                projectFollowPreferences = reply.settings;
                projectFollowWorkspaceSchema = reply.workspace_schema;
                // The second argument is true for timed polls and false when the refresh was
                // requested.
                if (IsAssistantPage) await RefreshProjectFollowFeed(assistantThreadId, !requested);
                if (!SameProjectFollowAccount(account)) return;
                if (IsFollowingPage) await RefreshFollowingPageFromCloud();
                if (!SameProjectFollowAccount(account)) return;
                if (projectFollowSupported) await SendProjectFollowNotice();
            }
            catch
            {
                // 关注状态独立于本次对话请求；失败时保留本地领域投影，退避稍后重试。
                if (SameProjectFollowAccount(account) && IsFollowingPage && followingSelection == null) { followingLoadFailed = true; RenderFollowingList(false); }
            }
            finally { if (account == assistantAccount) { projectFollowLoading = false; UpdateProjectFollowHeader(); } }
        }
    }
}
