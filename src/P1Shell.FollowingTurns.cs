using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Misavex.Cloud;

namespace Misavex {
	// A 项目跟进 requirement may be ongoing or may become complete. Either way it remains a
	// conversation. This page is therefore the full transcript plus its normal composer, not a
	// status summary or a second chat implementation.
	public sealed partial class P1Shell {
		private void AddFollowingTurn(Panel panel, AssistantTurn turn, ProjectFollowItem item) {
			StackPanel block = new StackPanel { Margin = new Thickness(0, 9, 0, 14) };
			if(!string.IsNullOrWhiteSpace(turn.message)) {
				TextBlock request = ProjectFollowText(turn.message, 13, false, Muted);
				request.SetValue(UiText.PreserveProperty, true);
				block.Children.Add(request);
			}
			AssistantAction[] actions = turn.result.actions ?? new AssistantAction[0];
			// Only a turn whose every action is a completed task creation counts. An empty action
			// list never counts, because All() on an empty array would otherwise be true.
			bool autoProject = actions.Length > 0 &&
				actions.All(a => a.kind == "task" && a.operation == "create" && a.state == "done");
			// The card belongs only to the follow it names. A turn that points at a different
			// follow falls through to plain text instead.
			if(turn.result.project_follow != null && turn.result.project_follow.id == item.id) {
				block.Children.Add(ProjectFollowCard(turn, item.thread_id, item.id));
			} else if(!autoProject && !string.IsNullOrWhiteSpace(turn.result.text)) {
				var text = new AssistantMessageText { Margin = new Thickness(0, 6, 0, 8) };
				text.SetContent(AssistantCitationText.Parse(turn.result.text).Text, true, false);
				block.Children.Add(text);
			}
			var files = (turn.result.artifacts ?? new AssistantArtifact[0])
				.Where(f => f != null && !string.IsNullOrWhiteSpace(f.id)).Select(CurrentArtifact).ToArray();
			foreach(var file in files.Where(f => f.state == "ready" && !string.IsNullOrWhiteSpace(f.filename))) {
				DockPanel fileLine = new DockPanel { Margin = new Thickness(0, 2, 0, 3) };
				StackPanel fileActions = new StackPanel { Orientation = Orientation.Horizontal };
				fileActions.Children.Add(FollowingButton(UiText.T("打开文件"), () => OpenAssistantArtifact(file.id)));
				fileActions.Children.Add(FollowingButton(UiText.T("添加到项目资料"), () => {
					ShowAssistantArtifactImport(new[] { file });
				}));
				DockPanel.SetDock(fileActions, Dock.Right);
				fileLine.Children.Add(fileActions);
				fileLine.Children.Add(FollowingLabel(file.filename, 14, true));
				block.Children.Add(FollowingLine(fileLine));
			}
			// One status line covers all of the turn's pending files. A single recorded error on
			// any of them switches it to the retry state.
			if(files.Any(f => f.state == "content_ready" || f.state == "generating")) {
				bool failed = files.Any(f => assistantArtifactErrors.ContainsKey(f.id));
				block.Children.Add(ProjectFollowText(UiText.T(failed ? "成果文件暂不可用。" : "正在准备成果文件…"), 13, false, Muted));
				if(failed) block.Children.Add(FollowingButton(UiText.T("重试获取附件"),
					() => PrepareFollowingArtifacts(turn, item.id, true)));
				else if(!assistantArtifactLoaded.Contains(turn.id) && !assistantArtifactLoading.Contains(turn.id) && cloudHost.Online)
					Window.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
						new Action(() => PrepareFollowingArtifacts(turn, item.id, false)));
			}
			// Sources that resolve to no target are dropped. Duplicates by kind and id keep only
			// the first occurrence.
			foreach(AssistantSource source in (turn.result.sources ?? new AssistantSource[0])
				.Select(s => AssistantChangedTarget(s.kind, s.id))
				.Where(s => s != null).GroupBy(s => s.kind + "|" + s.id).Select(g => g.First())) {
				// The account is captured per link, so a later click opens the record under the
				// account shown at render time.
				string account = assistantAccount;
				block.Children.Add(AssistantRecordLink(UiText.F("查看来源 · {0}", source.title), () => OpenAssistantChangedRecord(source, account)));
			}
			if(autoProject) {
				block.Children.Add(ProjectFollowText(UiText.T("已执行的变更"), 14, true));
				string account = assistantAccount;
				foreach(AssistantAction action in actions) {
					AssistantSource changed = AssistantChangedTarget(action.kind, action.id);
					if(changed == null) block.Children.Add(ProjectFollowText(action.title, 14));
					else block.Children.Add(AssistantRecordLink(action.title, () => OpenAssistantChangedRecord(changed, account)));
				}
			} else if(actions.Length > 0) {
				Button conversation = FollowingButton(UiText.T("打开关联对话"),
					() => OpenFollowingConversation(item));
				conversation.HorizontalAlignment = HorizontalAlignment.Left;
				block.Children.Add(conversation);
			}
			panel.Children.Add(block);
		}
		// Built: LookArtifactAsync, FriendlyCloudMessage, ResolveAndShowFollowingAsync and Support
		// exist nowhere; their lines are kept out beside the built ones, which read the turn's files
		// through AssistantArtifacts (caching them for CurrentArtifact) and redraw the detail through
		// LoadFollowingDetail.
		/// <summary>
		/// Polls the cloud until each pending file of the turn is ready. Any failure is recorded
		/// against the file being processed.
		/// </summary>
		private async Task PrepareFollowingArtifacts(AssistantTurn turn, string followId, bool retry) {
			if(turn == null || !cloudHost.Online) return;
			string account = assistantAccount;
			// Add returns false while another fetch for this turn is running, so concurrent calls
			// return here.
			if(!assistantArtifactLoading.Add(turn.id)) return;
			// Until the first file is reached, an error is recorded under the turn id.
			string failing = turn.id;
			try {
				AssistantArtifact[] files = (turn.result.artifacts ?? new AssistantArtifact[0])
					.Where(f => f != null && !string.IsNullOrWhiteSpace(f.id)).Select(CurrentArtifact)
					.Where(f => f.state == "content_ready" || f.state == "generating" ||
						(f.state != "ready" && retry)).ToArray();
				foreach(AssistantArtifact file in files) {
					failing = file.id;
					if(retry) assistantArtifactErrors.Remove(file.id);
					// Forcing generating makes the page show the preparing text again instead of
					// the old state.
					if(retry && file.state != "content_ready" && file.state != "generating")
						file.state = "generating";
					// At most 45 lookups one second apart, roughly 45 seconds per file. If the
					// file is still not ready after that, a timeout is recorded against it.
					for(int attempt = 0; attempt < 45; attempt++) {
						AssistantArtifact wanted = (await cloudHost.Client.AssistantArtifacts(turn.id) ?? new AssistantArtifact[0])
							.FirstOrDefault(f => f != null && f.id == file.id);
#if FIRST_COMMIT_COPY
						AssistantArtifactLooks look = await cloudHost.Client.LookArtifactAsync(account, file.id);
						if(look.error != null) throw new HttpRequestException(look.error);
						AssistantArtifact wanted = look.artifacts.FirstOrDefault(f => f != null && f.id == file.id);
#endif
						if(wanted == null)
							throw new HttpRequestException(UiText.T("成果文件未出现在云端回复中。"));
						if(wanted.state == "blocked" || wanted.state == "failed")
							throw new HttpRequestException(string.IsNullOrWhiteSpace(wanted.error) ?
								UiText.T("成果文件无法使用。") : wanted.error);
#if FIRST_COMMIT_COPY
						if(wanted.state == "blocked" || wanted.state == "failed")
							throw new HttpRequestException(string.IsNullOrWhiteSpace(wanted.error) ?
								UiText.T("成果文件无法使用。") : FriendlyCloudMessage(wanted.error));
#endif
						if(wanted.state == "ready" && !string.IsNullOrWhiteSpace(wanted.filename)) break;
						if(attempt == 44) throw new TaskCanceledException();
						await Task.Delay(1000);
					}
				}
				// Marking the turn loaded stops AddFollowingTurn from scheduling another automatic
				// fetch.
				assistantArtifactLoaded.Add(turn.id);
#if FIRST_COMMIT_COPY
				// The page is redrawn only if the detail still shows the same follow after the
				// awaits.
				if(followingCurrentDetail != null && followingCurrentDetail.item != null && followingCurrentDetail.item.id == followId)
					await ResolveAndShowFollowingAsync(followingCurrentDetail.item);
#endif
			} catch(HttpRequestException ex) {
				// After an account switch the error is discarded, so it never appears under the
				// new account.
				if(ReferenceEquals(account, assistantAccount))
					assistantArtifactErrors[failing] = ex.Message;
#if FIRST_COMMIT_COPY
					assistantArtifactErrors[failing] = FriendlyCloudMessage(ex.Message);
#endif
			} catch(TaskCanceledException) {
				if(ReferenceEquals(account, assistantAccount))
					assistantArtifactErrors[failing] = UiText.T("成果文件获取超时。");
			} catch(Exception ex) {
				if(ReferenceEquals(account, assistantAccount))
					assistantArtifactErrors[failing] = AssistantFailureMessage(ex);
#if FIRST_COMMIT_COPY
			} catch(Exception ex) when(!Support.IsFatal(ex)) {
				if(ReferenceEquals(account, assistantAccount))
					assistantArtifactErrors[failing] = FriendlyCloudMessage(ex.ToString());
#endif
			} finally {
				// Always released, so a later retry is not blocked by a finished or failed run.
				assistantArtifactLoading.Remove(turn.id);
			}
			// The page is redrawn, ready files or the retry, only if the detail still shows the
			// same follow after the awaits.
			if(followingCurrentDetail != null && followingCurrentDetail.item != null && followingCurrentDetail.item.id == followId)
				await LoadFollowingDetail(followId);
		}
		// Built copy: OpenAssistantArtifact in P1Shell.Assistant.cs.
#if FIRST_COMMIT_COPY
		private async Task OpenFollowingArtifact(string id) {
			if(!MadeSelection()) return;
			// The stream is handed on inside the using block, so it must be fully consumed before
			// the response is disposed.
			using(HttpResponseMessage response = await cloudHost.Client.DownloadArtifactResponseAsync(id)) {
				if(!response.IsSuccessStatusCode) throw new HttpRequestException(UiText.F("云端返回 {0}。", (int)response.StatusCode));
				Stream stream = await response.Content.ReadAsStreamAsync();
				// The download carries no file name, so the name comes from a separate lookup.
				AssistantArtifact file = (await cloudHost.Client.LookArtifactAsync(assistantAccount, id)).artifacts
					.FirstOrDefault(f => f != null && f.id == id);
				if(file == null || string.IsNullOrWhiteSpace(file.filename)) throw new InvalidDataException(UiText.T("文件没有效名称。"));
				await OpenMadeArtifactAsync(file, stream);
			}
		}
#endif
		private UIElement BuildFollowingReply(ProjectFollowItem item) {
			Grid reply = new Grid { Margin = new Thickness(0, 10, 0, 0) };
			reply.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			reply.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			reply.ColumnDefinitions.Add(new ColumnDefinition());
			reply.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// A draft kept per follow id survives redraws of the detail page.
			followingDrafts.TryGetValue(item.id, out string draft);
			string greeting = UiText.T("继续交代这件事…");
			TextBox input = new TextBox {
				AcceptsReturn = true,
				MinHeight = 46,
				MaxHeight = 108,
				MaxLength = 4000,
				Text = draft ?? "",
				TextWrapping = TextWrapping.Wrap,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Padding = new Thickness(12, 9, 12, 8)
			};
			// Stored so UpdateFollowingButtons can read the current text.
			followingInput = input;
			AutomationProperties.SetName(input, greeting);
			Grid drawn = new Grid();
			drawn.Children.Add(input);
			TextBlock hint = ProjectFollowText(greeting, 14, false, Muted);
			hint.Margin = new Thickness(13, 9, 4, 0);
			// The placeholder sits over the box in the same cell, so it must let clicks through to
			// the box.
			hint.IsHitTestVisible = false;
			hint.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			drawn.Children.Add(hint);
			reply.Children.Add(drawn);
			// The button and Enter send the draft of the follow shown.
			SendFollowingMessageAsync = () => SendFollowingInstruction(item);
			followingSend = FollowingButton(UiText.T("发送"), () => SendFollowingMessageAsync(), true);
			followingSend.Height = 35;
			followingSend.MinWidth = 62;
			followingSend.Margin = new Thickness(10, 0, 0, 0);
			followingSend.VerticalAlignment = VerticalAlignment.Bottom;
			Grid.SetColumn(followingSend, 1);
			reply.Children.Add(followingSend);
			input.TextChanged += (s, e) => {
				followingDrafts[item.id] = input.Text;
				hint.Visibility = input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
				UpdateFollowingButtons();
			};
			input.PreviewKeyDown += (s, e) => {
				// Plain Enter sends only non-blank single-line text. Once the text holds a line
				// break, Enter inserts another, because AcceptsReturn is set.
				if(e.Key == Key.Enter && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == ModifierKeys.None &&
						!string.IsNullOrWhiteSpace(input.Text) && !input.Text.Contains("\r") && !input.Text.Contains("\n")) {
					e.Handled = true;
					SafeAsync(SendFollowingMessageAsync);
				}
			};
			followingDetailFeedback = ProjectFollowText("", 12, false, Muted);
			followingDetailFeedback.Margin = new Thickness(0, 5, 0, 0);
			Grid.SetRow(followingDetailFeedback, 1);
			Grid.SetColumnSpan(followingDetailFeedback, 2);
			reply.Children.Add(followingDetailFeedback);
			return reply;
		}
		private void UpdateFollowingButtons() {
			if(followingPage == null || !IsFollowingPage) return;
			// Back stays available while a follow is selected, even with an empty history.
			backButton.IsEnabled = followingSelection != null || back.Count > 0;
			bool online = cloudHost != null && cloudHost.Online && cloudHost.Client.Current != null;
			if(followingNew != null) followingNew.IsEnabled = online;
			if(followingSend != null && followingInput != null && followingCurrentDetail != null &&
					followingCurrentDetail.item != null) {
				ProjectFollowItem item = followingCurrentDetail.item;
				// A null project_available counts as available. Sending is blocked while this
				// follow or its conversation thread is already sending.
				followingSend.IsEnabled = online && item.project_available != false &&
					!followingSending.Contains(item.id) && !assistantSending.Contains(item.thread_id) &&
					!string.IsNullOrWhiteSpace(followingInput.Text);
			}
		}
		// Built copy: ApplyFollowingState in P1Shell.FollowingActions.cs.
#if FIRST_COMMIT_COPY
		private async Task<bool> ApplyFollowingState(ProjectFollowItem item, string action) {
			if(item == null || !MadeSelection()) return false;
			try {
				ProjectFollowItem changed = await cloudHost.Client.SetProjectFollowStateAsync(item.id, action);
				if(changed == null) return false;
				// The server copy replaces both the list entry and the open detail, so both views
				// agree.
				for(int i = 0; i < followingItems.Count; i++) if(followingItems[i].id == changed.id) followingItems[i] = changed;
				if(followingCurrentDetail != null && followingCurrentDetail.item != null && followingCurrentDetail.item.id == changed.id)
					followingCurrentDetail.item = changed;
				RenderFollowing();
				if(IsFollowingPage) {
					UpdateFollowingButtons();
					if(followingDetailFeedback != null) followingDetailFeedback.Text = "";
					if(followingCurrentDetail != null && followingCurrentDetail.item != null && followingCurrentDetail.item.id == changed.id)
						await RenderFollowingDetailAsync(followingCurrentDetail);
				}
				return true;
			} catch(ArgumentException ex) {
				// Feedback is written only if the selection still holds after the await.
				if(MadeSelection() && followingDetailFeedback != null)
					followingDetailFeedback.Text = FriendlyCloudMessage(ex.Message);
				return false;
			} catch(HttpRequestException ex) {
				if(MadeSelection() && followingDetailFeedback != null)
					followingDetailFeedback.Text = FriendlyCloudMessage(ex.Message);
				return false;
			} catch(Exception ex) when(!Support.IsFatal(ex)) {
				if(MadeSelection() && followingDetailFeedback != null)
					followingDetailFeedback.Text = FriendlyCloudMessage(ex.Message);
				return false;
			}
		}
#endif
		private static string FollowingStateLabel(ProjectFollowItem item) {
			if(item.project_available == false) return UiText.T("项目已无法访问");
			// A failure overrides the label only while the follow is active. Paused and ended
			// follows keep their own labels.
			if(item.state == "active" && item.failure != null) return UiText.T("暂时无法检查");
			return UiText.T(item.state == "paused" ? "已暂停" : item.state == "ended" ? "已结束" : item.checking ? "正在检查…" : "进行中");
		}
		private static string FollowingProgress(ProjectFollowItem item) {
			if(item.project_available == false || item.state == "paused" || item.failure != null)
				return FollowingStateLabel(item);
			if(item.state == "ended" && item.latest_finding == null && item.progress_turn_id == null)
				return FollowingStateLabel(item);
			// On equal times the finding wins over the progress text.
			if(item.latest_finding != null && ProjectTime(item.latest_finding.found_at) >= ProjectTime(item.progress_at)) {
				ProjectFollowEvidence[] evidence = item.latest_finding.evidence ?? new ProjectFollowEvidence[0];
				if(evidence.Length == 1 && evidence[0].Source != null) return ProjectFindingSummary(evidence[0]);
				return ProjectFindingHeadline(item.latest_finding);
			}
			// Only the first non-empty line of the progress text is shown.
			if(!string.IsNullOrWhiteSpace(item.progress_text)) return item.progress_text.Split(new[] { '\r', '\n' },
				StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
			if(item.unread > 0) return UiText.F("{0} 条新发现", item.unread);
			return UiText.T(item.checking ? "正在检查…" : item.last_success_at == null ? "等待检查" : "正在关注");
		}
		private static DateTimeOffset FollowingUpdated(ProjectFollowItem item) {
			// A missing time counts as MinValue, so it never wins the Max below.
			DateTimeOffset finding = item.latest_finding == null ? DateTimeOffset.MinValue :
				ProjectTime(item.latest_finding.found_at);
			DateTimeOffset activity = (item.activity ?? new ProjectFollowActivity[0]).Where(
				e => e.@event != "unchanged").Select(e => ProjectTime(e.at)).DefaultIfEmpty(DateTimeOffset.MinValue).Max();
			return new[] { ProjectTime(item.started_at), ProjectTime(item.ended_at), activity,
				finding, ProjectTime(item.progress_at) }.Max();
		}
		private static string FollowingTimeLabel(DateTimeOffset time) {
			// MinValue means no known time and gives an empty label.
			if(time == DateTimeOffset.MinValue) return "";
			// Times are shown at a fixed UTC+8 offset and compared with WorkTime's date. For
			// example, 23:30 UTC on the 1st shows as 07:30 on the 2nd.
			DateTimeOffset shanghai = time.ToOffset(TimeSpan.FromHours(8));
			DateTime today = WorkTime.Now.Date;
			if(shanghai.Date == today) return shanghai.ToString("HH:mm", UiText.Culture);
			if(shanghai.Date == today.AddDays(-1)) return UiText.T("昨天");
			return shanghai.ToString(UiText.IsEnglish ? "MMM d" : "M月d日", UiText.Culture);
		}

		private Button FollowingButton(string label, Func<Task> action, bool primary = false) {
			// Async actions go through SafeAsync, so a faulting task is not left unobserved.
			return FollowingButton(label, new Action(() => SafeAsync(action)), primary);
		}
		private Button FollowingButton(string label, Action action, bool primary = false) {
			Button button = Btn(label, action, primary);
			button.MinHeight = 32; button.Margin = new Thickness(0); button.Padding = new Thickness(0);
			if(primary) {
				button.Padding = new Thickness(13, 0, 13, 0);
				return button;
			}
			// Keep a decent prototype's weightless transparent row actions without changing the
			// shared button contract or leaking a visible compact button from this surface.
			var chrome = new FrameworkElementFactory(typeof(Border), "Chrome");
			chrome.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
			chrome.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
			// The border is always 1 thick and transparent until focused, so showing focus does
			// not shift the layout.
			chrome.SetValue(Border.BorderThicknessProperty, new Thickness(1));
			chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
			var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
			contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
			contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
			chrome.AppendChild(contentPresenter);
			var focused = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
			focused.Setters.Add(new Setter(Border.BorderBrushProperty, UiTheme.AccentInk, "Chrome"));
			var template = new ControlTemplate(typeof(Button)) { VisualTree = chrome };
			template.Triggers.Add(focused);
			button.Template = template;
			button.BorderBrush = Brushes.Transparent;
			button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
			button.Content = FollowingLabel(label, 14, false);
			// Each button gets its own mutable brush, so the hover animation changes only that
			// button.
			var fill = new SolidColorBrush(Colors.Transparent);
			button.Background = fill;
			Action<Color> hover = color => {
				// When client-area animation is turned off in Windows, the colour is set directly
				// instead of animated.
				if(SystemParameters.ClientAreaAnimation)
					fill.BeginAnimation(SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(color, TimeSpan.FromMilliseconds(120)) {
						EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
					});
				else fill.Color = color;
			};
			button.MouseEnter += (s, e) => hover(((SolidColorBrush)UiTheme.Brush("#E8EFFF")).Color);
			button.MouseLeave += (s, e) => hover(Colors.Transparent);
			return button;
		}
		private static TextBlock FollowingLabel(string text, int size, bool bold, Brush brush = null) {
			TextBlock label = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
				VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
			if(brush != null) label.Foreground = brush;
			return label;
		}
	}
}
