using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Misavex.Cloud;

namespace Misavex {
public sealed partial class P1Shell {
    // Built copy of the profile editor: EditMyProfile below, with the ProfileEditScope class (P1Shell.MeetingScopes.cs, P1Shell.ProfileAndReminderHandlers.cs).
#if FIRST_COMMIT_COPY
    internal void EditMyProfile(WorkRecord recovered = null) {
        var row = recovered ?? WorkData.Find(cloudHost.Snapshot, "person", "self");
        if (row == null)
            return;
        // The draft is a copy, so picture changes and field writes do not touch row until a
        // commit. Row stays the unchanged source of the version and the undo data.
        var draft = row.Copy();
        // The reopen callback passes null, so reopening reads the current snapshot row instead of
        // the recovered record again.
        if (!BeginAccountPage("profile", () => EditMyProfile(null), recovered != null))
            return;

        var f = new Form(Window, UiText.T("个人资料"), true);

        var portrait = new Border { Child = ProfileAvatar.View(draft.avatar_jpeg, draft.title, 72), HorizontalAlignment = HorizontalAlignment.Left };
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition());
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.Children.Add(portrait);
        var displayName = new TextBlock { Text = draft.title, FontSize = 18, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 18, 0) };
        AutomationProperties.SetName(displayName, UiText.T("个人资料名称"));
        Grid.SetColumn(displayName, 1);
        header.Children.Add(displayName);
        var buttons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var open = new Button { Content = UiText.T("更换头像") };
        var reset = new Button { Content = UiText.T("恢复默认头像"), Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(open);
        buttons.Children.Add(reset);
        Grid.SetColumn(buttons, 2);
        header.Children.Add(buttons);
        f.Add(header);
        // Limiting the width lets the WrapPanel wrap its buttons in a narrow header. Math.Max
        // keeps the width non-negative, since WPF rejects a negative Width.
        header.SizeChanged += delegate {
            buttons.Width = Math.Max(0, header.ActualWidth - 36);
        };
        f.Add(new Border { Height = 1, Background = UiTheme.Brush("#E5EAF2"), Margin = new Thickness(0, 18, 0, 18) });
        var basic = Txt(UiText.T("基本信息"), 18, true);
        basic.Margin = new Thickness(0, 0, 0, 12);
        f.Add(basic);

        var layout = new Grid();
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        layout.ColumnDefinitions.Add(new ColumnDefinition());
        for (int r = 0; r < 7; r++)
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var cells = new StackPanel[7];
        for (int i = 0; i < cells.Length; i++) {
            cells[i] = new StackPanel { Margin = new Thickness(0, 0, 0, i == cells.Length - 1 ? 0 : 14) };
            layout.Children.Add(cells[i]);
        }
        var name = f.InputIn(cells[0], UiText.T("名字 *"), draft.title);
        name.MaxLength = 100;
        cells[0].Children.Add(new TextBlock { Text = UiText.T("与人员模块中的“我”共用名字和基本资料。"), FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) });
        var org = f.InputIn(cells[1], UiText.T("公司 / 组织"), draft.organization);
        var dept = f.InputIn(cells[2], UiText.T("部门"), draft.department);
        var role = f.InputIn(cells[3], UiText.T("职务"), draft.role);
        var phone = f.InputIn(cells[4], UiText.T("电话"), draft.phone);
        var email = f.InputIn(cells[5], UiText.T("登录邮箱"), cloudHost.Client.Current == null ? "" : cloudHost.Client.Current.email);
        email.IsReadOnly = true;
        email.Background = UiTheme.Brush("#F4F6FA");
        var notes = f.InputIn(cells[6], UiText.T("个人描述"), draft.notes, true);
        // wide starts as null, so the first call always lays out. After that, cells are rebuilt
        // only when the width crosses 720px, not on every resize.
        bool? wide = null;
        Action arrange = delegate {
            bool next = layout.ActualWidth >= 720;
            if (wide == next)
                return;
            wide = next;
            // Attached row, column and margin values from the previous arrangement would otherwise
            // carry over.
            layout.Children.Clear();
            foreach (var cell in cells) {
                cell.ClearValue(Grid.ColumnProperty);
                cell.ClearValue(Grid.ColumnSpanProperty);
                cell.ClearValue(Grid.RowProperty);
                cell.ClearValue(FrameworkElement.MarginProperty);
            }
            // In the wide layout, name spans row 0, org and dept share row 1, role and phone share
            // row 2, email sits alone in row 3 and notes span row 4. Column 1 is a 24px gutter.
            if (next) {
                Grid.SetColumnSpan(cells[0], 3);
                Grid.SetRow(cells[1], 1);
                Grid.SetRow(cells[2], 1);
                Grid.SetColumn(cells[2], 2);
                Grid.SetRow(cells[3], 2);
                Grid.SetRow(cells[4], 2);
                Grid.SetColumn(cells[4], 2);
                Grid.SetRow(cells[5], 3);
                Grid.SetRow(cells[6], 4);
                Grid.SetColumnSpan(cells[6], 3);
                cells[0].Margin = new Thickness(0, 0, 0, 14);
                cells[1].Margin = new Thickness(0, 0, 24, 14);
                cells[2].Margin = new Thickness(0, 0, 0, 14);
                cells[3].Margin = new Thickness(0, 0, 24, 14);
                cells[4].Margin = new Thickness(0, 0, 0, 14);
                cells[5].Margin = new Thickness(0, 0, 24, 14);
                cells[6].Margin = new Thickness(0, 0, 0, 0);
                foreach (var cell in cells)
                    layout.Children.Add(cell);
            } else {
                for (int k = 0; k < cells.Length; k++) {
                    Grid.SetRow(cells[k], k);
                    Grid.SetColumnSpan(cells[k], 3);
                }
                cells[0].Margin = new Thickness(0, 0, 0, 14);
                cells[1].Margin = new Thickness(0, 0, 0, 14);
                cells[2].Margin = new Thickness(0, 0, 0, 14);
                cells[3].Margin = new Thickness(0, 0, 0, 14);
                cells[4].Margin = new Thickness(0, 0, 0, 14);
                cells[5].Margin = new Thickness(0, 0, 0, 14);
                cells[6].Margin = new Thickness(0, 0, 0, 0);
                foreach (var cell in cells)
                    layout.Children.Add(cell);
            }
        };
        layout.SizeChanged += delegate { arrange(); };
        arrange();
        f.Add(layout);

        Action redraw = delegate {
            portrait.Child = ProfileAvatar.View(draft.avatar_jpeg, name.Text, 72);
            // A blank name field shows the stored title instead.
            displayName.Text = name.Text.Trim().Length == 0 ? draft.title : name.Text.Trim();
            // Reset is shown only when a custom picture is set.
            reset.Visibility = draft.avatar_jpeg == null || draft.avatar_jpeg.Length == 0
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        };

        open.Click += delegate { ProfileAvatar.Replace(draft, redraw); };
        reset.Click += delegate { draft.avatar_jpeg = null; redraw(); };
        name.TextChanged += delegate { redraw(); };
        // Fields are joined with the U+001F unit separator, so moving text from one field to the
        // next still changes the fingerprint. The picture is included as Base64, so replacing or
        // removing it counts as an unsaved change. Email is left out because it is read-only.
        f.Track(() => name.Text + "\u001f" + org.Text + "\u001f" + dept.Text + "\u001f" + role.Text + "\u001f" + phone.Text + "\u001f" + notes.Text + "\u001f" + (draft.avatar_jpeg == null ? "" : Convert.ToBase64String(draft.avatar_jpeg)));
        redraw();
        MountAccountForm(f, async delegate {
            string title = name.Text.Trim();
            if (title.Length == 0)
                f.SetError(UiText.T("名字不能为空。"));
            else if (cloudHost.Snapshot == null || !cloudHost.Online)
                f.SetError(UiText.T("网络中断。刚才输入的内容已经保留。"));
            else {
                // This baseline is taken from the stored row, not the draft, before any field is
                // written into the draft. It feeds the no-change check, the change details and
                // undo_content.
                string before = CanonicalJson.WorkRecord(row);
                draft.title = title;
                draft.organization = org.Text.Trim();
                draft.department = dept.Text.Trim();
                draft.role = role.Text.Trim();
                draft.phone = phone.Text.Trim();
                draft.notes = notes.Text.Trim();
                string after = CanonicalJson.WorkRecord(draft);
                if (before == after)
                    CancelForm();
                else try {
                    // last_activity is set only after the comparison, so by itself it never turns
                    // an unchanged profile into a save.
                    draft.last_activity = cloudHost.Snapshot.server_time;
                    if (cloudForms.Count > 0)
                        cloudForms.Peek().SetSaving();
                    Scope scope = cloudHost.Snapshot.ScopeFor("work");
                    // The update carries row.version. If the person record changed on the server
                    // since it was read, the call fails with version_conflict instead of
                    // overwriting it.
                    await cloudHost.Client.CommitAndRefresh(scope, scope.CursorVersion, null, new[] { new ItemCommand {
                        op = "update_if_version_and_board", board_id = null, type = "person", id = row.id,
                        version = row.version, body = draft.ToBody(), content_delta = null,
                        labels = draft.LabelsCopy(), external_ref = null,
                        change_type = "edit", reason = UiText.T("编辑个人资料"), details = before + "\n" + after,
                        undo_content = before,
                        undo_labels = row.LabelsCopy(), undo_external_ref = row.external_ref
                    } });
                    cloudHost.CommitAccepted();
                } catch (ApiException ex) {
                    // The view is captured before DataRefreshed, which may move it away from this
                    // record. If it moved, the form is cancelled and the message goes to the
                    // frame. If it did not move, the form stays open with the error, so the typed
                    // input is kept.
                    var saved = view;
                    DataRefreshed();
                    if (view.Page != saved.Page || view.Kind != saved.Kind || view.Id != saved.Id) {
                        Frame(ex.Code == "version_conflict" ? UiText.T("资料刚被更新，请先处理后再保存。") : ApiErrors.Explain(ex));
                        CancelForm(true);
                        return;
                    }
                    if (ex.Code == "version_conflict")
                        f.SetError(UiText.T("资料刚被更新。请重新打开资料后再保存。"));
                    else
                        f.SetError(ApiErrors.Explain(ex));
                    return;
                } catch (Exception ex) {
                    f.SetError(HttpErrors.Message(ex));
                    return;
                }
            }
        });
    }
#endif

    /// <summary>
    /// The profile page of the settings: the signed-in user's own person record ("self"), its
    /// picture and fields. The state and handlers live in ProfileEditScope; the save goes through
    /// cloudHost.Commit (ProfileEditScope.SaveAsync).
    /// </summary>
    internal void EditMyProfile(WorkRecord recovered = null) {
        var row = recovered ?? WorkData.Find(cloudHost.Snapshot, "person", "self");
        if (row == null)
            return;
        // The draft is a copy, so picture changes and field writes do not touch row until a save.
        var c = new ProfileEditScope { shell = this, recovered = recovered, draft = row.Copy() };
        if (!BeginAccountPage("profile", c.ReopenRecovered, recovered != null))
            return;
        c.f = new Form(Window, UiText.T("个人资料"), true);
        c.portrait = new Border { HorizontalAlignment = HorizontalAlignment.Left };
        c.header = new Grid();
        c.header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        c.header.ColumnDefinitions.Add(new ColumnDefinition());
        c.header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        c.header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        c.header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        c.header.Children.Add(c.portrait);
        c.displayName = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18, 0, 18, 0) };
        AutomationProperties.SetName(c.displayName, UiText.T("个人资料名称"));
        Grid.SetColumn(c.displayName, 1);
        c.header.Children.Add(c.displayName);
        c.buttons = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var open = new Button { Content = UiText.T("更换头像") };
        c.reset = new Button { Content = UiText.T("恢复默认头像"), Margin = new Thickness(8, 0, 0, 0) };
        open.Click += c.PickAvatar;
        c.reset.Click += c.ResetAvatar;
        c.buttons.Children.Add(open);
        c.buttons.Children.Add(c.reset);
        Grid.SetColumn(c.buttons, 2);
        c.header.Children.Add(c.buttons);
        c.header.SizeChanged += c.OnHeaderSizeChanged;
        c.f.Add(c.header);
        c.f.Add(new Border { Height = 1, Background = UiTheme.Brush("#E5EAF2"), Margin = new Thickness(0, 18, 0, 18) });
        var basic = Txt(UiText.T("基本信息"), 18, true);
        basic.Margin = new Thickness(0, 0, 0, 12);
        c.f.Add(basic);

        // ProfileEditScope.Arrange pairs the first six cells in the wide layout; column 1 is its gutter.
        c.layout = new Grid();
        c.layout.ColumnDefinitions.Add(new ColumnDefinition());
        c.layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        c.layout.ColumnDefinitions.Add(new ColumnDefinition());
        for (int r = 0; r < 7; r++)
            c.layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        c.cells = new StackPanel[7];
        for (int i = 0; i < c.cells.Length; i++) {
            c.cells[i] = new StackPanel { Margin = new Thickness(0, 0, 0, i == c.cells.Length - 1 ? 0 : 14) };
            c.layout.Children.Add(c.cells[i]);
        }
        c.name = c.f.InputIn(c.cells[0], UiText.T("名字 *"), c.draft.title);
        c.name.MaxLength = 100;
        c.cells[0].Children.Add(new TextBlock { Text = UiText.T("与人员模块中的“我”共用名字和基本资料。"), FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) });
        c.org = c.f.InputIn(c.cells[1], UiText.T("公司 / 组织"), c.draft.organization);
        c.dept = c.f.InputIn(c.cells[2], UiText.T("部门"), c.draft.department);
        c.role = c.f.InputIn(c.cells[3], UiText.T("职务"), c.draft.role);
        c.phone = c.f.InputIn(c.cells[4], UiText.T("电话"), c.draft.phone);
        var email = c.f.InputIn(c.cells[5], UiText.T("登录邮箱"), cloudHost.Client.Current == null ? "" : cloudHost.Client.Current.email);
        email.IsReadOnly = true;
        email.Background = UiTheme.Brush("#F4F6FA");
        c.notes = c.f.InputIn(c.cells[6], UiText.T("个人描述"), c.draft.notes, true);
        c.arrange = c.Arrange;
        c.redraw = c.RenderPreview;
        c.layout.SizeChanged += c.OnLayoutSizeChanged;
        c.arrange();
        c.f.Add(c.layout);
        c.name.TextChanged += c.NameChanged;
        // Fields are joined with the U+001F unit separator, so moving text from one field to the
        // next still changes the fingerprint; the picture counts too. Email is read-only.
        c.f.Track(() => c.name.Text + "\u001f" + c.org.Text + "\u001f" + c.dept.Text + "\u001f" + c.role.Text + "\u001f" + c.phone.Text + "\u001f" + c.notes.Text + "\u001f" + c.AvatarValue());
        c.redraw();
        MountAccountForm(c.f, c.SaveAsync);
    }

    // Set once a banner has been shown for the current cloudBannerStamp.
    private bool cloudBannerShown;

    internal void CloudClearReminderDisplay() {
        cloudBannerStamp = null;
        hiddenCloudReminders.Clear();
        ClearReminderBanner();
    }

    internal void CloudReminderResult(ReminderClaim[] claims, DateTime now) {
        UpdateReminderNav(store.DueReminders(now).Count);
        // The stamp lists the current claims as id/version. The same stamp with no banner showing
        // means the user already closed the banner for these claims, so they are hidden. Because
        // the key includes the version, a claim with a newer version shows again.
        string stamp = string.Join("|", claims.Select(c => c.id + "/" + c.version));
        if (cloudBannerStamp == stamp && cloudBannerShown && activeReminderIds.Count == 0)
            foreach (var claim in claims)
                hiddenCloudReminders.Add(claim.id + "/" + claim.version);
        if (cloudBannerStamp != stamp) { ClearReminderBanner(); cloudBannerStamp = stamp; cloudBannerShown = false; }
        // The banner appears only when popups are enabled, the window is active (or there is no
        // desktop host), no form or picker is open and no banner is already showing.
        if (store.ReminderPopupsEnabled && (cloudHost.Desktop == null || Window.IsActive)
            && !CloudFormOpen && !CloudPickerOpen && activeReminderIds.Count == 0) {
            var ids = claims
                .Where(c => !hiddenCloudReminders.Contains(c.id + "/" + c.version))
                .Select(c => c.id).ToArray();
            var reminders = store.Reminders().Where(r => ids.Contains(r.Id)).ToList();
            if (reminders.Count > 0) {
                ShowReminderBanner(reminders, recoveryCheck, now);
                cloudBannerShown = true;
            }
        }
        // recoveryCheck applies to only one result call.
        recoveryCheck = false;
        if (view.Page == "reminder" && !CloudFormOpen && !CloudPickerOpen) {
            RenderList(); RenderDetail();
        }
        CloudState();
    }

    // Built copy of the cloud search: RefreshCloudSearch (P1Shell.ProfileAndReminderHandlers.cs), which searches the refreshed snapshot.
#if FIRST_COMMIT_COPY
    private async void RequestCloudSearch() {
        view.Query = view.Query.Trim();
        Frame(UiText.T("正在查找云端记录…"));
        try {
            var rows = await cloudHost.Client.Search(view.Query);
            // A response that arrives after the user left search or changed the query is dropped.
            // view.Query was trimmed above, so it compares with the query echoed by the response.
            if (view.Page != "search" || view.Query != rows.query)
                return;
            view.CloudResults = rows.results;
            view.CloudResultCount = rows.results.Length;
            Refresh();
        } catch (ApiException ex) {
            Frame(string.IsNullOrEmpty(ex.Message) ? UiText.T("云端搜索失败。") : ex.Message);
        } catch (Exception) {
            // Network failure falls back to rendering cached results. Without a snapshot, only
            // editable work data is checked.
            Frame(cloudHost.Snapshot == null
                ? UiText.T("网络不可用。缓存搜索只检查可编辑的工作数据。")
                : UiText.T("网络不可用。显示缓存搜索结果。"));
            RenderList(); RenderDetail();
        }
    }
#endif

    private void CloudSearchStatus() {
        if (view.Page != "search")
            return;
        subtitle.Text = UiText.T("查找已保存的记录、文件名与资料信息；不搜索文件正文或网页内容。");
        if (cloudHost.Reading)
            subtitle.Text += UiText.T(" 正在更新云端记录…");
        else if (!cloudHost.Online && cloudHost.Snapshot != null)
            subtitle.Text += UiText.T(" 缓存结果 · ") + WorkTime.Show(cloudHost.Snapshot.server_time);
        else if (cloudHost.Snapshot == null)
            subtitle.Text += UiText.T(" 首次使用需要联网。");
    }

    internal string LedgerDescription(LedgerRecord r) { return Describe(r); }
    /// <summary>
    /// One line for a ledger record, as the finance and asset pages list it.
    /// </summary>
    string Describe(LedgerRecord r) {
        var a = r as Asset; var c = r as Contract; var b = r as Budget; var q = r as Quote;
        var d = r as Decision; var p = r as Payment; var f = r as Refund;
        if (a != null) return a.Title + " · " + SourceName(a);
        if (c != null) return c.Title + " · " + ContractStatus(c.Status) + " · " + Money.Format(c.Amount);
        if (b != null) return UiText.T("预算金额") + " · " + Money.Format(b.Amount);
        if (q != null) return q.Title + " · " + P(q.Supplier) + " · " + (q.Complete ? Money.Format(q.Subtotal) : UiText.T("含待确定项 · 已知 ") + Money.Format(q.Subtotal)) + (q.Invalid ? UiText.T(" · 已无效") : "");
        if (d != null) return UiText.T(DecisionLabel(d.Outcome)) + " · " + P(d.Person) + " · " + d.Date;
        if (p != null) return Money.Format(p.Amount) + " · " + P(p.Payee) + " · " + p.Date + (p.Voided ? UiText.T(" · 已作废") : "");
        if (f != null) return UiText.T("退款：") + Money.Format(f.Amount) + " · " + f.Date + (f.Voided ? UiText.T(" · 已作废") : "");
        return r.Title;
    }
    internal void AdoptLedger(LedgerRecord r) {
        // The form is marked clean before Accept, so closing it does not prompt about unsaved
        // changes. The ledger editor reopens through cloudAfterForm once the form has closed, or
        // at once when no form is open, as AdoptCloud does.
        if (cloudForms.Count > 0) { cloudForms.Peek().MarkClean(); cloudForms.Peek().Accept(); }
        cloudAfterForm = delegate { EditLedger(r); };
        if (!CloudFormOpen) { cloudAfterForm = null; EditLedger(r); }
    }
    internal void RecoverLedger(LedgerCommand c) {
        // If a form is still open, the recovered command does not open a new editor. The open form
        // is unlocked and shows the error, so its input stays as typed.
        if (cloudForms.Count > 0) {
            cloudForms.Peek().SetCloudInputLocked(false);
            cloudForms.Peek().SetError(UiText.T("上次请求未提交。输入已恢复，请检查后再次保存。"));
            return;
        }
        EditLedger(LedgerData.Read(c.kind, c.body));
    }

    private void EditLedger(LedgerRecord r) {
        var a = r as Asset;
        if (a != null) { EditAsset(a); return; }
        var c = r as Contract;
        if (c != null) { Contract(c); return; }
        var q = r as Quote;
        if (q != null) { EditQuote(q, r.MatterId); return; }
        var p = r as Payment;
        if (p != null) { EditPayment(p, r.MatterId); return; }
        var fd = r as Refund;
        // A refund is edited against its payment. If that payment is no longer in the store, no
        // editor opens.
        if (fd != null) {
            var p2 = store.Record<Payment>(fd.PaymentId);
            if (p2 != null) { EditRefund(fd, p2); return; }
        }
        var b = r as Budget;
        if (b != null) { Budget(b); return; }
        var d = r as Decision;
        if (d != null) {
            // Only a decision with version 0 reopens its editor. Any other decision shows the
            // matter's finance view instead.
            if (d.Version == 0) EditDecision(r.MatterId, null, d);
            else { view.Kind = "finance"; view.Id = r.MatterId; Refresh(); }
        }
    }

    private void AttachLanguageSettings(StackPanel content) {
        var title = Txt(UiText.T("语言"), 14, true);
        title.Margin = new Thickness(0);
        title.VerticalAlignment = VerticalAlignment.Center;

        languageChoice = new ComboBox {
            Width = 200,
            MinHeight = 40,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        foreach (var pair in new[] {
            new[] { "system", UiText.T("跟随系统") },
            new[] { "zh-CN", UiText.T("简体中文") },
            new[] { "en-US", "English" }
        })
            languageChoice.Items.Add(new ComboBoxItem { Tag = pair[0], Content = UiText.T(pair[1]) });
        AutomationProperties.SetName(languageChoice, UiText.T("界面语言"));

        var row = new Grid { MinHeight = 76, Margin = new Thickness(18, 0, 18, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(title);
        Grid.SetColumn(languageChoice, 1);
        row.Children.Add(languageChoice);

        var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        panel.Children.Add(new Border {
            Background = UiTheme.Brush("#FFFFFF"),
            BorderBrush = UiTheme.Brush("#DCE3EE"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = row
        });
        languageError = Txt("", 12, false);
        languageError.Foreground = UiTheme.Brush("#B22222");
        languageError.Visibility = System.Windows.Visibility.Collapsed;
        panel.Children.Add(languageError);
        content.Children.Add(panel);
        UpdateLanguageSettings();

        languageChoice.SelectionChanged += LanguageChoiceChanged;
    }

    private void UpdateLanguageSettings() {
        if (languageChoice == null)
            return;
        // This flag stops the SelectionChanged handler from saving when the selection is set here
        // in code.
        updatingLanguage = true;
        try {
            foreach (ComboBoxItem item in languageChoice.Items)
                if ((string)item.Tag == UiText.Preference)
                    languageChoice.SelectedItem = item;
            // The choice is enabled only when online, when preferences have loaded and when no
            // save is in flight.
            languageChoice.IsEnabled = cloudHost != null && cloudHost.Online && cloudHost.Client.UiPreferences != null && !languageSaving;
        } finally { updatingLanguage = false; }
    }

    // Built copy: SaveLanguageSetting in P1Shell.ProfileAndReminderHandlers.cs.
#if FIRST_COMMIT_COPY
    private async Task SaveLanguageSetting() {
        if (updatingLanguage || cloudHost == null || cloudHost.Closed || languageSaving)
            return;
        var item = languageChoice.SelectedItem as ComboBoxItem;
        if (item == null)
            return;
        string value = (string)item.Tag;
        string previous = UiText.Preference;
        languageError.Visibility = System.Windows.Visibility.Collapsed;
        if (value == previous)
            return;
        // The language is applied locally before the request, so the interface switches at once.
        // It is reverted if the save fails.
        UiText.Save(value);
        RefreshLanguage();
        languageSaving = true;
        languageChoice.IsEnabled = false;
        try {
            var saved = await cloudHost.Client.SaveUiPreferences(value);
            // The server value is adopted, or the previous value restored, only while the
            // preference is still this value. A later local change is therefore never overwritten.
            if (UiText.Preference == value)
                UiText.Adopt(saved.language);
            languageError.Visibility = System.Windows.Visibility.Collapsed;
        } catch (Exception) {
            if (UiText.Preference == value)
                UiText.Save(previous);
            RefreshLanguage();
            languageError.Text = UiText.T("连接不可用，无法保存语言设置。");
            languageError.Visibility = System.Windows.Visibility.Visible;
        } finally {
            languageSaving = false;
            // This re-syncs the selected item with the preference and restores the enabled state.
            // After a failure it selects the previous language again.
            UpdateLanguageSettings();
        }
    }
#endif

    private void RefreshLanguage() {
        if (cloudHost == null || cloudHost.Closed)
            return;
        // Clearing the key forces the detail pane to re-render in the new language.
        renderedDetailKey = null;
        Refresh();
        if (accountSection == "general")
            OpenAppearancePage(true);
        else if (accountSection == "about")
            OpenAboutPage(true);
    }

    /// <summary>
    /// A reminder counts when it is pending or seen and its effective time (the snooze time if set,
    /// else the due time) is at or before now. Newest come first, with id breaking ties so the
    /// order is stable.
    /// </summary>
    internal static List<Reminder> RecentReminders(IEnumerable<Reminder> records, DateTime now) {
        return records
            .Where(r => (r.State == "pending" || r.State == "seen") && WorkTime.Local(r.Snoozed ?? r.Due) <= now)
            .OrderByDescending(r => WorkTime.Local(r.Snoozed ?? r.Due)).ThenBy(r => r.Id)
            .ToList();
    }

    private void SetupReminderFooter(DockPanel left) {
        reminderFooter = new Grid { Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
        reminderFooter.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = 46 });
        reminderFooter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

        footerReminderButton = new Button {
            Width = 40,
            Height = 44,
            MinHeight = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Style = (Style)Window.Resources["WindowTool"],
            ToolTip = UiText.T("提醒")
        };
        var footerContent = new Grid {
            Width = 24,
            Height = 24
        };
        footerContent.Children.Add(NavIcon("reminder", footerReminderButton, null));
        footerReminderDot = NotificationDot(Blue);
        footerReminderDot.HorizontalAlignment = HorizontalAlignment.Right;
        footerReminderDot.VerticalAlignment = VerticalAlignment.Top;
        footerContent.Children.Add(footerReminderDot);
        footerReminderButton.Content = footerContent;
        footerReminderButton.Click += delegate { ToggleReminderPopover(); };
        Grid.SetColumn(footerReminderButton, 1);
        reminderFooter.Children.Add(footerReminderButton);
        DockPanel.SetDock(reminderFooter, Dock.Bottom);
        left.Children.Add(reminderFooter);

        // Escape returns focus to the trigger: the avatar when the sidebar is collapsed, otherwise
        // the footer button.
        Window.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
            if (e.Key == Key.Escape && reminderPopover != null && reminderPopover.IsOpen) {
                CloseReminderPopover();
                if (sidebarCollapsed) AccountReminderFocus(); else footerReminderButton.Focus();
                e.Handled = true;
            }
        };
        // A Popup does not follow its owner window, so moving or resizing the window dismisses it.
        Window.LocationChanged += delegate { DismissReminderPopover(false); };
        Window.SizeChanged += delegate { DismissReminderPopover(false); };
        Window.Deactivated += delegate { CloseReminderPopover(); };
        // Clicks on the trigger are excluded, so the button's own toggle handles them instead of
        // closing and then reopening the popover.
        Window.PreviewMouseDown += delegate(object s, MouseButtonEventArgs e) {
            if (reminderPopover != null && reminderPopover.IsOpen
                && !ReminderTriggerContains(e.OriginalSource))
                CloseReminderPopover();
        };
        Window.Closed += delegate { DismissReminderPopover(false); };
        RefreshReminderSurface();
    }

    private static Border NotificationDot(System.Windows.Media.Brush brush) {
        return new Border { Width = 9, Height = 9, CornerRadius = new CornerRadius(5), Background = brush,
            BorderBrush = UiTheme.Chrome, BorderThickness = new Thickness(1.5), Visibility = System.Windows.Visibility.Collapsed,
            IsHitTestVisible = false, Focusable = false };
    }

    private void UpdateReminderNav(int? count) {
        // A null count means the state is unknown. It shows no dot and uses a tooltip saying the
        // state cannot be confirmed.
        reminderHasNotifications = count.HasValue && count.Value > 0;
        if (footerReminderButton != null) {
            string tip = count.HasValue ? UiText.T("提醒，") + count.Value + UiText.T(" 条未读") : UiText.T("提醒，状态暂时无法确认");
            footerReminderButton.ToolTip = tip;
            AutomationProperties.SetName(footerReminderButton, tip);
        }
        UpdateReminderIndicator();
        RefreshReminderPopover();
    }

    private void UpdateReminderIndicator() {
        if (footerReminderButton == null)
            return;
        // With the sidebar collapsed, the footer button and its 40px column are removed and the
        // unread dot moves to the avatar.
        footerReminderButton.Visibility = sidebarCollapsed ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        reminderFooter.ColumnDefinitions[1].Width = new GridLength(sidebarCollapsed ? 0 : 40);
        footerReminderDot.Visibility =
            reminderHasNotifications && !sidebarCollapsed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (avatarReminderDot != null)
            avatarReminderDot.Visibility =
                reminderHasNotifications && sidebarCollapsed ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    private void RefreshReminderSurface() {
        UpdateReminderNav(RecentReminders(store.Reminders(), ReminderNow)
            .Count(r => r.State == "pending"));
    }

    internal void ShowRecentReminders() {
        // This opens the popover when it is closed or still closing. When it is closing, the
        // toggle reverses the animation instead of closing again.
        if (reminderPopover == null || !reminderPopover.IsOpen || reminderClosing) ToggleReminderPopover();
    }

    private void ToggleReminderPopover() {
        if (reminderPopover != null && reminderPopover.IsOpen) {
            if (reminderClosing) {
                AnimateReminderReveal(SystemParameters.ClientAreaAnimation);
                footerReminderButton.Tag = "active";
            } else CloseReminderPopover();
            return;
        }
        EnsureReminderPopover();
        // Deck state is reset and the stamp is cleared, so the popover content is rebuilt fresh on
        // each open.
        reminderDeckExpanded = false;
        reminderDeckStart = 0;
        reminderDeckHistory.Clear();
        RefreshReminderSurface();
        reminderPopoverStamp = null;
        RefreshReminderPopover();
        // Removing the running animation is needed because a WPF animation overrides a local
        // value. Without it, setting X would have no effect. With animations on, the popover
        // starts 340px to the left and slides in.
        reminderSlide.BeginAnimation(TranslateTransform.XProperty, null);
        reminderSlide.X = SystemParameters.ClientAreaAnimation ? -340 : 0;
        reminderPopover.IsOpen = true;
        footerReminderButton.Tag = "active";
        // Focus is deferred until the popup content is loaded. It is skipped if the popup closed
        // or began closing in the meantime.
        Window.Dispatcher.BeginInvoke(new Action(delegate {
            if (!reminderPopover.IsOpen || reminderClosing) return;
            if (reminderReadAll.IsEnabled) reminderReadAll.Focus();
            else reminderPopoverCard.Focus();
        }));
    }

    private bool ReminderTriggerContains(object source) {
        DependencyObject d = source as DependencyObject;
        while (d != null) {
            if (d == footerReminderButton)
                return true;
            // Content elements such as text runs are not Visuals, so the walk uses logical parents
            // for them. A click on text inside the button still counts as the trigger.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

}
}
