using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.ReadingOrderDetector;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;
using WinForms = System.Windows.Forms;
using Misavex.Cloud;
// Kept out: no Misavex.P2 exists, and nothing in this file names P2.
#if FIRST_COMMIT_COPY
using P2 = Misavex.P2;
#endif

namespace Misavex {
    public sealed partial class P1Shell {
        private async Task LoadFollowingDetail(string id) {
            if (id == null || id != followingSelection) return;
            // Shows cached data or the loading text at once, before the request completes.
            followingSelection = id; RenderFollowingDetail(false);
            try {
                var result = await cloudHost.Client.GetProjectFollowAsync(id);
                // The selection may have changed during the await, so a stale result is discarded.
                // A reply that names no finding keeps the one the detail was opened with.
                if (id != followingSelection) return; followingCurrentDetail = result; followingFindingId = result.finding_id ?? followingFindingId;
                followingErrors.Remove(id);
                var local = projects.FirstOrDefault(p => p.Id == result.item.project_id);
                if (local != null) local.SetCloudDocuments(result.documents ?? new CloudDocument[0]);
            } catch (Exception ex) {
                followingCurrentDetail = null;
                followingErrors[id] = ex is CloudServiceException danger && danger.Danger != null
                    ? danger.Danger.message : UiText.T("暂时无法读取，请在线后重试");
                // Dropping the recorded action makes the retry button reload the detail instead of
                // repeating a state change.
                followingRetryActions.Remove(id);
            }
            // The final render is animated even if nothing changed.
            if (IsFollowingPage && id == followingSelection) RenderFollowingDetail(true);
        }
        private void RenderFollowingDetail(bool animate) {
            if (followingDetail == null || followingSelection == null) return;
            string id = followingSelection; var detailValue = followingCurrentDetail; var item = detailValue == null ? null : detailValue.item;
            string error; followingErrors.TryGetValue(id, out error);
            // The signature covers every input to the page. An unanimated render with the same
            // signature only refreshes buttons, so scroll position and typing survive repeated
            // loads.
            string signature = Json.Write(new { id, detail = detailValue, error, expanded = followingHistoryExpanded, findingId = followingFindingId });
            if (!animate && signature == followingDetailSignature) { UpdateFollowingButtons(); return; }
            followingDetailSignature = signature;
            // Scroll and editing state are read before the controls are torn down.
            double scrollOffset = followingDetailScroll == null ? 0 : followingDetailScroll.VerticalOffset;
            bool restoreEditing = followingInput != null && followingInput.IsKeyboardFocused;
            int editingCaret = followingInput == null ? 0 : followingInput.CaretIndex;
            followingInput = null; followingSend = null; followingDetailFeedback = null;
            // Cards are recreated below, and AddFollowingFinding re-registers each one.
            followingVisibleCandidates.Clear();
            followingDetail.Children.Clear(); followingDetail.RowDefinitions.Clear();
            // Rows are header (auto), scrolling body (fills), and reply area (auto).
            followingDetail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            followingDetail.RowDefinitions.Add(new RowDefinition());
            followingDetail.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var top = new StackPanel { Margin = new Thickness(0, 0, 0, 13) }; followingDetail.Children.Add(top);
            string backText = UiText.T("返回正在关注");
            var back = FollowingButton(backText, () => ReturnToFollowingList(), false);
            var backContent = new StackPanel { Orientation = Orientation.Horizontal };
            backContent.Children.Add(WindowIcon("back", back));
            var backText2 = FollowingLabel(UiText.T("正在关注"), 13, false, Muted);
            backText2.Margin = new Thickness(5, 0, 0, 0); backContent.Children.Add(backText2);
            back.Content = backContent; back.HorizontalAlignment = HorizontalAlignment.Left; top.Children.Add(back);
            var heading = new DockPanel { Margin = new Thickness(0, 6, 0, 4) }; top.Children.Add(heading);
            var title = ProjectFollowText(item == null ? UiText.T("关注详情") : item.goal, 24, true);
            if (item != null) title.SetValue(UiText.PreserveProperty, true);
            AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
            if (item != null) {
                var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                // Ended goals get no pause or resume, but the menu is still shown.
                if (item.state != "ended") {
                    string switchText = UiText.T(item.state == "paused" ? "恢复关注" : "暂停关注");
                    var switchButton = FollowingButton(switchText, () => ApplyFollowingState(item,
                        item.state == "paused" ? "resume" : "pause"), false);
                    switchButton.Margin = new Thickness(0, 0, 8, 0);
                    // Disabled when offline or while a request for this goal is in flight.
                    switchButton.IsEnabled = cloudHost.Online && !projectFollowBusy.Contains(item.id);
                    actions.Children.Add(switchButton);
                }
                actions.Children.Add(FollowingMenuButton(item, false));
                DockPanel.SetDock(actions, Dock.Right); heading.Children.Add(actions);
            }
            heading.Children.Add(title);
            if (item != null) {
                var status = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) }; top.Children.Add(status);
                var project = AssistantRecordLink(UiText.F("项目：{0}", item.project_title), () => Open("project", item.project_id));
                // Null project_available counts as available; the project must also exist locally.
                project.Margin = new Thickness(0, 0, 12, 0); project.IsEnabled = item.project_available != false && projects.Any(p => p.Id == item.project_id);
                status.Children.Add(project); status.Children.Add(FollowingLabel(FollowingStateLabel(item), 13, true, Muted));
            }
            var body = new StackPanel { Margin = new Thickness(0, 3, 8, 8) };
            followingDetailScroll = ProjectFollowScroll(body);
            followingDetailScroll.ScrollChanged += delegate { ReadVisibleFollowingFindings(); };
            Grid.SetRow(followingDetailScroll, 1); followingDetail.Children.Add(followingDetailScroll);
            if (item == null) {
                body.Children.Add(ProjectFollowText(error ?? UiText.T("正在读取关注详情…"), 14, false, Muted));
                if (error != null) body.Children.Add(FollowingButton(UiText.T("重试"), () => LoadFollowingDetail(id), false));
            } else {
                if (error != null) {
                    body.Children.Add(ProjectFollowText(error, 14, false, UiTheme.Brush("#B22222")));
                    string retryAction;
                    // If a failed pause or resume recorded its action, retry repeats that action;
                    // otherwise it reloads the detail.
                    if (followingRetryActions.TryGetValue(id, out retryAction))
                        body.Children.Add(FollowingButton(UiText.T("重试"), () => ApplyFollowingState(item, retryAction), false));
                    else body.Children.Add(FollowingButton(UiText.T("重试"), () => LoadFollowingDetail(id), false));
                }
                AddFollowingResults(body, detailValue, item);
                var reply = BuildFollowingReply(item); Grid.SetRow(reply, 2); followingDetail.Children.Add(reply);
                // Scroll, read marking and focus are restored once layout has run. The signature
                // check drops this work if a newer render has replaced the page.
                Window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(delegate {
                    if (!IsFollowingPage || followingSelection != id || signature != followingDetailSignature) return;
                    followingDetailScroll.ScrollToVerticalOffset(scrollOffset);
                    ReadVisibleFollowingFindings();
                    // The caret is clamped because the rebuilt box may hold shorter text.
                    if (restoreEditing && followingInput != null) { followingInput.Focus(); followingInput.CaretIndex = Math.Min(editingCaret, followingInput.Text.Length); }
                }));
            }
            if (animate) AnimateProjectFollow(followingDetail, 150, 0);
            UpdateFollowingButtons();
        }
        private void AddFollowingResults(StackPanel content, ProjectFollowReply detail, ProjectFollowItem item) {
            var findings = (detail.findings ?? new ProjectFinding[0]).OrderByDescending(f => ProjectTime(f.found_at)).ToArray();
            // Keeps only finished, uninterrupted turns whose result belongs to this goal, newest
            // first.
            var turns = (detail.turns ?? new AssistantTurn[0]).Where(t => t.result != null && t.result.project_follow_id == item.id
                && t.status == "done" && t.result.interrupted != true).OrderByDescending(t => ProjectTime(t.created_at)).ToArray();
            content.Children.Add(ProjectFollowText(UiText.T("最新进展"), 17, true));
            var selected = findings.FirstOrDefault(f => f.id == followingFindingId);
            var head = selected ?? findings.FirstOrDefault();
            var latest = turns.FirstOrDefault();
            // A finding leads when it was explicitly selected, when there is no turn, or when it
            // is at least as new as the newest turn. Ties go to the finding, so a finding and a
            // turn both at 10:00 show the finding.
            bool showFinding = head != null && (selected != null || latest == null
                || ProjectTime(head.found_at) >= ProjectTime(latest.created_at));
            if (showFinding) AddFollowingFinding(content, head);
            else if (latest != null) AddFollowingTurn(content, latest, item);
            else content.Children.Add(ProjectFollowText(FollowingProgress(item), 14, false, Muted));
            // The item shown as latest progress is excluded from history.
            var olderFindings = findings.Where(f => !showFinding || f.id != head.id).ToArray();
            var olderTurns = turns.Where(t => showFinding || latest == null || t.id != latest.id).ToArray();
            if (olderFindings.Length > 0 || olderTurns.Length > 0) {
                var expander = new Expander { Header = UiText.T("历史进展"), Style = (Style)Window.Resources["DetailExpander"],
                    Margin = new Thickness(0, 13, 0, 0) };
                // History cards are built on first expansion only, and never twice.
                var history = new StackPanel(); Action populate = delegate {
                    if (history.Children.Count > 0) return;
                    foreach (var finding in olderFindings) AddFollowingFinding(history, finding);
                    foreach (var turn in olderTurns) AddFollowingTurn(history, turn, item);
                }; expander.Content = history; expander.IsExpanded = followingHistoryExpanded;
                if (expander.IsExpanded) populate();
                expander.Expanded += delegate {
                    followingHistoryExpanded = true; populate();
                    // Newly shown cards are checked for visibility after layout.
                    Window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(ReadVisibleFollowingFindings));
                };
                expander.Collapsed += delegate { followingHistoryExpanded = false; };
                content.Children.Add(expander);
            }
        }
        private void AddFollowingFinding(Panel panel, ProjectFinding finding) {
            var card = ProjectFindingCard(finding); card.Tag = finding.id; card.MaxWidth = double.PositiveInfinity;
            card.HorizontalAlignment = HorizontalAlignment.Stretch; card.Margin = new Thickness(0, 8, 0, 9);
            panel.Children.Add(card); followingVisibleCandidates.Add(new KeyValuePair<FrameworkElement, ProjectFinding>(card, finding));
        }
        private void ReadVisibleFollowingFindings() {
            var viewer = followingDetailScroll;
            // Skips work while the page is hidden or not yet laid out.
            if (!IsFollowingPage || followingSelection == null || viewer == null || viewer.ActualHeight <= 0) return;
            foreach (var candidate in followingVisibleCandidates) {
                if (candidate.Value.follow_id != followingSelection || candidate.Value.read_at != null
                    || !candidate.Key.IsVisible || candidate.Key.ActualHeight <= 0) continue;
                double y = candidate.Key.TranslatePoint(new Point(), viewer).Y;
                // A card counts as seen when its top is more than 32 px above the viewport bottom
                // and its bottom is below the viewport top. In a 400 px viewport, a card at y=370
                // is skipped (370 ≥ 368), and one at y=-50 that is 60 tall counts.
                if (y < viewer.ActualHeight - 32 && y + candidate.Key.ActualHeight > 0) _ = MarkDisplayedFinding(candidate.Value);
            }
        }
        private async Task MarkDisplayedFinding(ProjectFinding finding) {
            // This shares the per-goal busy set with pause and resume, so only one mark runs per
            // goal at a time. Other findings visible meanwhile are skipped until the next scroll
            // or render.
            string id = followingSelection; if (id == null || projectFollowBusy.Contains(id)) return;
            projectFollowBusy.Add(id);
            try {
                var result = await cloudHost.Client.ReadProjectFollowFindingAsync(finding.id);
                finding.read_at = DateTime.UtcNow.ToString("o");
                // A failure is ignored; the finding stays unread, so a later check retries it.
            } catch { return; }
            finally { projectFollowBusy.Remove(id); }
            // Rendered once the follow is released, so the pause switch is built enabled.
            if (id == followingSelection) RenderFollowingDetail(false);
        }
    }
}
