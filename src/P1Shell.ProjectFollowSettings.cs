/*
 * Handles project-follow findings and reminders: opening a finding from its id, snoozing it,
 * claiming and acknowledging a desktop system notice, and building and saving the notification
 * settings inside the account form. Every server call goes through cloudHost.Client.ProjectFollow
 * with an action name. OpenProjectFinding, the snooze and the notice claim capture
 * assistantAccount before awaiting and drop the reply if SameProjectFollowAccount says the account
 * changed. AddProjectFollowSettings stores the loaded settings in controls.Saved and
 * projectFollowPreferences. SaveProjectFollowSettings sends the toggles with that saved version
 * and then replaces both. projectFollowBusy holds finding ids with a snooze in flight.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Misavex {
  public sealed partial class P1Shell {
    /// <summary>
    /// Returns silently when the id is not a Guid or the cloud is offline. A failed fetch is
    /// treated like a missing finding and shows a note.
    /// </summary>
    internal async Task OpenProjectFinding(string id) {
      Guid parsed;
      if (!Guid.TryParse(id, out parsed) || cloudHost == null || !cloudHost.Online) {
        return;
      }

      var account = assistantAccount;
      if (!SameProjectFollowAccount(account)) {
        return;
      }

      Misavex.Cloud.ProjectFinding finding;
      try {
        var reply = await cloudHost.Client.ProjectFollow("finding", new {id});
        finding = reply.finding;
      } catch {
        finding = null;
      }

      // Checked again after the await because the account may have switched while the request ran,
      // and a reply for the old account is dropped.
      if (!SameProjectFollowAccount(account)) {
        return;
      }

      if (finding == null) {
        Note(UiText.T("这条发现暂不可用。"));
        return;
      }

      CloseProjectFollowLayer(false);
      // The finding opens on the following page, so the window goes there first. If navigation
      // did not reach it, stop here.
      Navigate("following");
      if (!IsFollowingPage) {
        return;
      }

      await OpenFollowingDetail(finding.follow_id, finding.id, finding);
    }

    /// <summary>
    /// Returns true only when the server echoes a finding with its reminder time. It returns false
    /// when a snooze for the same finding is already running, when the reply has no finding, when
    /// the request fails or when the account changed.
    /// </summary>
    private async Task<bool> SaveProjectFindingSnooze(Misavex.Cloud.ProjectFinding finding, DateTimeOffset at, TextBlock feedback) {
      // HashSet.Add returns false for an id already present, so a second snooze while one is
      // saving is ignored.
      if (!projectFollowBusy.Add(finding.id)) {
        return false;
      }

      var account = assistantAccount;
      try {
        try {
          var reply = await cloudHost.Client.ProjectFollow("snooze", new {id = finding.id, remind_at = at.ToString("o")});
          if (!SameProjectFollowAccount(account)) {
            return false;
          }

          if (reply.finding != null) {
            feedback.Text = UiText.F("将于 {0} 提醒", ProjectTimeLabel(reply.finding.remind_at));
            return true;
          }

          feedback.Text = UiText.T("请选择关注结束前的未来时间。");
        } catch {
          // Feedback is written only if the account is unchanged since the request started.
          if (account == assistantAccount) {
            feedback.Text = UiText.T("提醒尚未保存，请重试。");
          }
        }
      } finally {
        if (account == assistantAccount) {
          projectFollowBusy.Remove(finding.id);
        }
      }

      return false;
    }

    private async Task ClaimProjectFollowSystemNotice() {
      // Nothing is claimed unless saved preferences enable system notices, desktop notifications
      // exist and are enabled, and the window is inactive.
      if (projectFollowPreferences == null || !projectFollowPreferences.system_notice || cloudHost.Desktop == null || !cloudHost.Desktop.Enabled || Window.IsActive) {
        return;
      }

      var account = assistantAccount;
      var claim = await cloudHost.Client.ProjectFollow("system_claim", null);
      // A claim without id or lease leaves nothing to deliver or acknowledge.
      if (!SameProjectFollowAccount(account) || claim.id == null || claim.lease == null) {
        return;
      }

      // Window.IsActive is read again because the window may have been activated during the claim,
      // in which case Send is skipped and delivered is false. The ack below is sent either way
      // with the lease.
      var delivered = !Window.IsActive && cloudHost.Desktop.Send(account, null, UiText.T("Milo 有新发现"), UiText.T("打开 FlowySpace 查看项目关注"), claim.id.Replace("-", ""), claim.id);
      await cloudHost.Client.ProjectFollow("system_ack", new {id = claim.id, lease = claim.lease, delivered});
    }

    private async Task AddProjectFollowSettings(Form form, ProjectFollowSettingsControls controls) {
      var account = cloudHost.Client.Current == null ? null : cloudHost.Client.Current.account;
      if (account == null || !cloudHost.Online) {
        return;
      }

      Misavex.Cloud.ProjectFollowReply reply;
      try {
        reply = await cloudHost.Client.ProjectFollow("list", null);
      } catch {
        return;
      }

      // After the await, the form must still be the open inline account form and the same account
      // must be signed in. The server must also report support and settings, or no section is
      // added.
      if (accountInlineForm != form || cloudHost.Client.Current == null || cloudHost.Client.Current.account != account || !reply.supported || reply.settings == null) {
        return;
      }

      controls.Saved = reply.settings;
      projectFollowPreferences = reply.settings;
      var heading = Txt(UiText.T("Milo 主动提醒"), 18, true);
      heading.Margin = new Thickness(0d, 24d, 0d, 10d);
      form.Add(heading);
      var rows = new StackPanel();
      var card = new Border {
        Child = rows,
        Background = UiTheme.Brush("#FFFFFF"),
        BorderBrush = UiTheme.Brush("#E1E7F0"),
        BorderThickness = new Thickness(1d),
        CornerRadius = new CornerRadius(8d)
      };
      form.Add(card);
      controls.InApp = NotificationToggle(form, rows, UiText.T("应用内消息"), UiText.T("有新发现时，在 Milo 对话中显示"), reply.settings.in_app, false);
      controls.System = NotificationToggle(form, rows, UiText.T("系统通知"), UiText.T("后台或托盘运行时显示简短提示"), reply.settings.system_notice, true);
      var details = new StackPanel {Margin = new Thickness(18d, 9d, 18d, 13d)};
      ProjectFollowField(details, UiText.T("免打扰"), UiText.T("22:00 — 次日 08:00"));
      ProjectFollowField(details, UiText.T("提醒频率"), UiText.T("普通变化合并提醒"));
      var summary = ProjectFollowText("", 12, false, Muted);
      details.Children.Add(summary);
      rows.Children.Add(details);
      // When both toggles are off, the summary says findings stay only in the follow details.
      Action redraw = () => {
        summary.Text = controls.InApp.IsChecked != true && controls.System.IsChecked != true ? UiText.T("将仅保留在关注详情") : UiText.T("免打扰期间继续检查，提示在结束后合并显示。");
      };
      controls.InApp.Checked += (s, e) => redraw();
      controls.InApp.Unchecked += (s, e) => redraw();
      controls.System.Checked += (s, e) => redraw();
      controls.System.Unchecked += (s, e) => redraw();
      redraw();
      var note = ProjectFollowText(UiText.T("关闭提醒后仍继续检查。"), 12, false, Muted);
      note.Margin = new Thickness(0d, 5d, 0d, 0d);
      details.Children.Add(note);
    }

    private async Task SaveProjectFollowSettings(ProjectFollowSettingsControls controls) {
      if (!controls.Changed) {
        return;
      }

      // The version of the last loaded settings goes with the change. A reply without settings
      // becomes a CloudFailure for the caller to show.
      var reply = await cloudHost.Client.ProjectFollow("settings", new {in_app = controls.InApp.IsChecked == true, system = controls.System.IsChecked == true, version = controls.Saved.version});
      if (reply.settings == null) {
        throw new Misavex.Cloud.CloudFailure(UiText.T("主动提醒设置尚未确认，请重新打开通知设置。"), false, false, false, 0);
      }

      projectFollowPreferences = controls.Saved = reply.settings;
      projectFollowPolledAt = DateTime.MinValue;
    }
  }
}
