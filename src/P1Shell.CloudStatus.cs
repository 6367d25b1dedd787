/*
 * Drives the cloud status button in the top bar with its pop-up details, reacts to background-save
 * events, and builds the account button in the sidebar footer. SetupCloudStatus creates the
 * button, pop-up and timer, and each timer tick calls UpdateCloudStatus. UpdateCloudStatus reads
 * cloudHost.StatusView() and delays icon changes through the shared fields statusCandidate and
 * statusDisplayed and their timestamps. The pop-up's list is rebuilt only when a key built from
 * operations and jobs changes. SetupAccountFooter must run before UpdateAccountFooter, which
 * writes to the controls it creates.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Web.Script.Serialization;
using Misavex.Cloud;

namespace Misavex {
  public sealed partial class P1Shell {
  /// <summary>
  /// The status button is appended to the StackPanel that holds searchButton, so that button must
  /// already sit in a StackPanel or the cast throws. statusTimer must also exist before this runs.
  /// </summary>
  void SetupCloudStatus() {
    statusButton = BarButton(UiText.T("云端状态"), "refresh", ToggleCloudStatus);
    ((StackPanel)searchButton.Parent).Children.Add(statusButton);
    SetupUpdateBadge();
    var panel = new StackPanel{Margin=new Thickness(18)};
    statusTitle = new TextBlock{FontSize=14,Foreground=UiTheme.Brush("#233047"),FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap}; panel.Children.Add(statusTitle);
    statusDescription = new TextBlock{FontSize=14,Foreground=UiTheme.Brush("#53627A"),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)}; panel.Children.Add(statusDescription);
    statusOperations = new StackPanel{Margin=new Thickness(0,8,0,0)}; panel.Children.Add(statusOperations);
    statusContact = new TextBlock{FontSize=12,Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0)}; panel.Children.Add(statusContact);
    statusAction = new Button{HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,14,0,0),Padding=new Thickness(12,6,12,6),Visibility=Visibility.Collapsed}; panel.Children.Add(statusAction);
    statusPopup = new Popup{PlacementTarget=statusButton,Placement=PlacementMode.Bottom,VerticalOffset=6,AllowsTransparency=true,StaysOpen=false,Child=new Border{Width=320,Background=UiTheme.Brush("#FFFFFF"),BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8),Child=panel}};
    // Tag marks the button as active while the pop-up is open. Opening refreshes the pop-up
    // because UpdateCloudStatus skips its fields while it is closed.
    statusPopup.Closed += delegate { statusButton.Tag = null; }; statusPopup.Opened += delegate { statusButton.Tag = "active"; UpdateCloudStatus(); };
    // The action is read before the pop-up closes. A null action only closes the pop-up.
    statusAction.Click += delegate { string a = cloudHost.StatusView().Action; statusPopup.IsOpen=false; if(a!=null) cloudHost.StatusAction(a); };
    panel.PreviewKeyDown += delegate(object sender, KeyEventArgs e){ if(e.Key==Key.Escape){ statusPopup.IsOpen=false; statusButton.Focus(); e.Handled=true; } };
    // This window-level handler covers Escape when focus is outside the panel. It acts only while
    // the pop-up is open, so other Escape presses are not swallowed.
    Window.PreviewKeyDown += delegate(object sender, KeyEventArgs e){ if(e.Key==Key.Escape && statusPopup.IsOpen){ statusPopup.IsOpen=false; statusButton.Focus(); e.Handled=true; } };
    // Closing the window stops the timer so no tick runs afterwards. The final call sets the icon
    // before the first tick.
    Window.Deactivated += delegate { statusPopup.IsOpen=false; }; Window.Closed += delegate { statusTimer.Stop(); statusPopup.IsOpen=false; statusButton.Content=null; }; statusTimer.Tick += delegate { UpdateCloudStatus(); }; statusTimer.Start(); UpdateCloudStatus();
  }
  void ToggleCloudStatus() { UpdateCloudStatus(); statusPopup.IsOpen=!statusPopup.IsOpen; }
  void UpdateCloudStatus() {
    // Returns without doing anything before setup has run or after the host has closed.
    if(statusButton==null || cloudHost==null || cloudHost.Closed) return;
    var view = cloudHost.StatusView();
    // statusCandidate holds the kind last reported and statusCandidateAt holds when it first
    // appeared, so the code can measure how long a kind has lasted.
    var now = DateTime.UtcNow; if(view.Kind!=statusCandidate){ statusCandidate=view.Kind; statusCandidateAt=now; }
    bool hold = !view.Active && view.Kind!="online";
    // A kind with hold set (inactive and not online) is shown at once. Otherwise the view must be
    // inactive or its kind stable for at least 180 ms, and a displayed fetch, save or upload icon
    // must have been shown for at least 350 ms. Example: "online" is shown and "fetch" arrives at
    // t=0; at t=100 nothing changes, and at t=200 the icon switches.
    bool change = statusDisplayed==null || hold || ((!view.Active || (now-statusCandidateAt).TotalMilliseconds>=180) && (IsActiveStatus(statusDisplayed) ? (now-statusDisplayedAt).TotalMilliseconds>=350 : true));
    // Animation is off while the window is minimised or when the system setting disables
    // client-area animation.
    bool animate = SystemParameters.ClientAreaAnimation && Window.WindowState!=WindowState.Minimized;
    // The icon is rebuilt only when the kind or the animation flag differs, so running animations
    // are not restarted on every tick.
    if(change && (statusDisplayed!=view.Kind || statusAnimate!=animate)) { statusDisplayed=view.Kind; statusDisplayedAt=now; statusAnimate=animate; statusButton.Content=CloudIcon(view.Kind,animate); }
    // The tooltip and accessible name follow the latest view even while the icon is held back.
    statusButton.ToolTip = view.Title+" · "+view.Detail; AutomationProperties.SetName(statusButton,UiText.T("云端状态：")+view.Title);
    if(!statusPopup.IsOpen) return;
    // A null LastContactUtc shows the not-yet-confirmed message. Otherwise the time is shown in
    // local time as month-day and hours:minutes:seconds.
    statusTitle.Text=view.Title; statusDescription.Text=view.Detail; DateTime? contact=cloudHost.Client.Activity.LastContactUtc; statusContact.Text=contact.HasValue?UiText.T("最近成功连接：")+contact.Value.ToLocalTime().ToString("MM-dd HH:mm:ss"):UiText.T("本次启动尚未确认云端连接。");
    // A null Background counts as no jobs.
    var jobs = cloudHost.Background==null?new Misavex.Cloud.BackgroundSave[0]:cloudHost.Background.Items;
    // The key joins every item's id, title, detail and byte counts with every job's id and state.
    // Rebuilding only when it changes avoids recreating the text blocks on every tick.
    string detailKey=string.Join("|",view.Items.Select(x=>x.Id+":"+x.Title+":"+x.Detail+":"+x.Bytes+":"+x.Total))+string.Join("|",jobs.Select(j=>j.id+":"+j.state));
    if(detailKey!=statusDetailKey){ statusDetailKey=detailKey; statusOperations.Children.Clear();
      // Shows at most five items. An item line is skipped when it is the only item and repeats the
      // detail already shown. Progress example: 524288 of 2097152 bytes gives 0.25, the text "25%
      // · 512.0 KiB / 2.0 MiB" and a bar 70.5 of 282 units wide.
      foreach(var item in view.Items.Take(5)){ string text=item.Title+(string.IsNullOrEmpty(item.Detail)?"":" · "+item.Detail); if(view.Items.Length>1 || text!=view.Detail) statusOperations.Children.Add(new TextBlock{Text=text,FontSize=12,Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)}); if(item.Bytes.HasValue && item.Total.HasValue){ double percent=item.Bytes.Value/(double)item.Total.Value; statusOperations.Children.Add(new TextBlock{Text=((int)(percent*100))+"% · "+FileSize(item.Bytes.Value)+" / "+FileSize(item.Total.Value),FontSize=12,Foreground=Muted,Margin=new Thickness(0,5,0,0)}); var bar=new Border{Background=UiTheme.Brush("#3467E8"),CornerRadius=new CornerRadius(2),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Width=282*percent}; statusOperations.Children.Add(new Border{Width=282,Height=4,Background=UiTheme.Brush("#E8EDF6"),CornerRadius=new CornerRadius(2),Margin=new Thickness(0,5,0,0),Child=bar}); } }
      // Counts the items beyond the five shown.
      if(view.Items.Length>5) statusOperations.Children.Add(new TextBlock{Text=UiText.T("另有 ")+(view.Items.Length-5)+UiText.T(" 项操作进行中"),FontSize=12,Foreground=Muted});
      // At most four background jobs are listed, and any further jobs are counted on the next
      // line.
      foreach(var job in jobs.Take(4)) statusOperations.Children.Add(new TextBlock{Text=job.title+" · "+job.StateText,FontSize=12,Foreground=Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,0)});
      if(jobs.Length>4) statusOperations.Children.Add(new TextBlock{Text=UiText.T("另有 ")+(jobs.Length-4)+UiText.T(" 项，可在后台任务中查看"),FontSize=12,Foreground=Muted});
    }
    // Any non-null action other than background, login or resolve gets the reconnect label. The
    // background action stays enabled; all others are disabled while the host is busy or reading.
    statusAction.Visibility=view.Action==null?Visibility.Collapsed:Visibility.Visible; statusAction.Content=view.Action=="background"?UiText.T("查看后台任务"):view.Action=="login"?UiText.T("登录"):view.Action=="resolve"?UiText.T("核对保存结果"):UiText.T("重新连接"); statusAction.IsEnabled=view.Action=="background"||(!cloudHost.Busy && !cloudHost.Reading);
  }
  /// <summary>
  /// Under 1024 gives bytes, under 1 MiB gives KiB and larger values give MiB, with one decimal.
  /// Example: 1536 gives "1.5 KiB".
  /// </summary>
  static string FileSize(long bytes) { return bytes<1024*1024 ? (bytes<1024 ? bytes+" B" : (bytes/1024.0).ToString("0.0")+" KiB") : (bytes/(1024.0*1024.0)).ToString("0.0")+" MiB"; }
  /// <summary>
  /// Only these three kinds count as active, and only they animate and get the minimum display
  /// time.
  /// </summary>
  static bool IsActiveStatus(string kind) { return kind=="fetch" || kind=="save" || kind=="upload"; }
  internal static FrameworkElement CloudIcon(string kind, bool animate) {
    // Offline, attention and online have their own stroke colours, and every other kind shares the
    // accent colour.
    string color = kind=="offline"?"#8793A6":kind=="attention"?"#B77822":kind=="online"?"#53627A":"#3467E8"; Brush brush=UiTheme.Brush(color);
    var canvas = new Canvas{Width=24,Height=24,IsHitTestVisible=false};
    canvas.Children.Add(StatusPath("M7 18H6a4.5 4.5 0 0 1-.4-8.98A6.5 6.5 0 0 1 18.1 7.6a5.2 5.2 0 0 1 .4 10.4H17",brush));
    // Any kind not matched here, attention included, gets the last glyph.
    string glyph = kind=="online"?"M8.8 16l2.2 2.2 4.2-4.4":kind=="fetch"?"M12 12.4v7m-3-3 3 3 3-3":kind=="upload"?"M12 19.4v-7m-3 3 3-3 3 3":kind=="save"?"M15.6 14.6a4 4 0 0 0-7 .4m0-2.5V15h2.5M8.4 18.1a4 4 0 0 0 7-.4m0 2.5v-2.5h-2.5":kind=="offline"?"M4 4 20 20":"M12 12.5v3.6 M12 19v.01";
    // The online glyph uses its own stroke colour, while the cloud outline keeps the kind's
    // colour.
    var path = StatusPath(glyph,kind=="online"?UiTheme.Brush("#27815A"):brush); canvas.Children.Add(path);
    if(animate && IsActiveStatus(kind)) {
      // Save rotates the glyph around (12,16.4) once every 1.8 s. Fetch and upload move it one
      // unit up and down every 650 ms, with upload starting low and moving upward.
      if(kind=="save") { RotateTransform rotate=new RotateTransform(0,12,16.4); path.RenderTransform=rotate; rotate.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0,360,TimeSpan.FromMilliseconds(1800)){RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new CubicEase{EasingMode=EasingMode.EaseInOut}}); }
      else { TranslateTransform move=new TranslateTransform(); path.RenderTransform=move; move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(kind=="upload"?1.0:-1.0,kind=="upload"?-1.0:1.0,TimeSpan.FromMilliseconds(650)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new CubicEase{EasingMode=EasingMode.EaseInOut}}); }
    }
    // The 24-unit canvas is scaled into a 20-unit Viewbox. Neither takes clicks, so they go to the
    // button.
    return new Viewbox{Width=20,Height=20,Child=canvas,IsHitTestVisible=false};
  }
  static System.Windows.Shapes.Path StatusPath(string data,Brush brush) { return new System.Windows.Shapes.Path{Data=Geometry.Parse(data),Stroke=brush,StrokeThickness=1.9,StrokeStartLineCap=PenLineCap.Round,StrokeEndLineCap=PenLineCap.Round,StrokeLineJoin=PenLineJoin.Round}; }
  /// <summary>
  /// The detail view is redrawn only when a record is shown and no cloud form or picker is open, so
  /// input in progress is not replaced.
  /// </summary>
  internal void CloudBackgroundState(){CloudState();RefreshWeekPendingSchedule();if(view.Id!=null && !CloudFormOpen && !CloudPickerOpen)RenderDetail();}
  /// <summary>
  /// When an asset upload finishes with a ledger receipt and the shown asset is that job, view.Id
  /// becomes the id read from the ledger so the detail follows the saved record. The notice depends
  /// on whether more background work remains.
  /// </summary>
  internal void CloudBackgroundCompleted(Misavex.Cloud.BackgroundSave job){if(job.upload!=null && job.receipt!=null && job.receipt.ledger!=null && view.Kind=="asset" && view.Id==job.id)view.Id=Misavex.Cloud.LedgerData.Read(job.receipt.kind,job.receipt.ledger).Id;if(!CloudFormOpen && !CloudPickerOpen)CloudRepaint();Note(cloudHost.HasBackground?UiText.T("已加入后台保存，可继续操作。进度与失败内容见顶部云端图标。"):UiText.T("已保存至云端。"));}
  /// <summary>
  /// Maps asset and contract to the plural key names and finds the job by "kind|id" or, for assets,
  /// by job id. If the snapshot already holds the record, handled stays false and the normal detail
  /// renders; otherwise a placeholder with a background-task button is drawn.
  /// </summary>
  void RenderBackgroundDetail(ref bool handled){ if(cloudHost==null || cloudHost.Background==null)return; string kind=view.Kind=="asset"?"assets":view.Kind=="contract"?"contracts":view.Kind; var job=cloudHost.Background.Items.FirstOrDefault(j=>j.keys.Contains(kind+"|"+view.Id)||view.Kind=="asset"&&j.id==view.Id); if(job==null)return; bool saved=kind=="assets"||kind=="contracts"?cloudHost.Snapshot.ledger.Any(e=>e.kind==kind&&e.Record().Id==view.Id):Misavex.Cloud.WorkData.Find(cloudHost.Snapshot,kind,view.Id)!=null; if(saved)return; handled=true; detail.Children.Add(Txt(job.title,18,true)); detail.Children.Add(Txt(job.StateText+UiText.T("。云端确认后会显示最新内容，可先继续操作其他记录。"),14,false)); detail.Children.Add(Btn(UiText.T("查看后台任务"),delegate{cloudHost.OpenBackground();},false)); }
  /// <summary>
  /// Marks the form on top of cloudForms as queued, so BackgroundFormNotice can repeat the queued
  /// notice for it later.
  /// </summary>
  internal void CloudSubmitted() { if(cloudForms.Count>0)cloudForms.Peek().BackgroundQueued=true; Note(UiText.T("已加入后台保存，可继续操作。进度与失败内容见顶部云端图标。")); }
  void BackgroundFormNotice(Form f){ if(f.BackgroundQueued)Note(UiText.T("已加入后台保存，可继续操作。进度与失败内容见顶部云端图标。")); }
  void NormalizeSaveNotice(ref string text) {
    // Only acts while background work exists and the text is not empty.
    if(cloudHost==null || !cloudHost.HasBackground || string.IsNullOrEmpty(text)) return;
    string value=text; string[] words={UiText.T("已保存"),"已完成",UiText.T("已删除"),UiText.T("已更新"),UiText.T("已恢复"),UiText.T("已解除"),"已记录",UiText.T("已撤销"),"已取消",UiText.T("已创建")};
    // Any notice containing one of the completion words is replaced with the queued notice, so it
    // does not report an unconfirmed save as finished.
    if(words.Any(word=>value.Contains(word))) text=UiText.T("已加入后台保存，可继续操作。进度与失败内容见顶部云端图标。");
  }
  /// <summary>
  /// Returns null until SetupAccountFooter has run.
  /// </summary>
  internal FrameworkElement AccountAnchor { get { return cloudAccount; } }
  void SetupAccountFooter() {
    // Entries from the embedded dictionary overwrite window resources with the same key; if the
    // resource is missing, this step is skipped.
    using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("P5Controls.xaml")) if(stream!=null){ResourceDictionary dictionary=(ResourceDictionary)XamlReader.Load(stream); foreach(DictionaryEntry entry in dictionary)Window.Resources[entry.Key]=entry.Value;}
    // Only the vertical margins change; the horizontal ones keep their current values.
    Thickness sidebarMargin=sidebarBody.Margin; sidebarBody.Margin=new Thickness(sidebarMargin.Left,18,sidebarMargin.Right,14); Thickness logoMargin=sidebarLogo.Margin; sidebarLogo.Margin=new Thickness(logoMargin.Left,logoMargin.Top,logoMargin.Right,16);
    cloudAccount=new Button{Style=(Style)Window.Resources["Nav"],Padding=new Thickness(0),MinHeight=44,Margin=new Thickness(0),HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch,ClipToBounds=true};
    var footer=new Grid(); footer.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)}); footer.ColumnDefinitions.Add(new ColumnDefinition());
    accountAvatarHost=new Border{HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
    // The 46×44 icon grid matches the first column, and the reminder dot overlays its top-right
    // corner.
    var accountIcon=new Grid{Width=46,Height=44}; accountIcon.Children.Add(accountAvatarHost); avatarReminderDot=NotificationDot(new SolidColorBrush(Color.FromRgb(226,75,83))); avatarReminderDot.HorizontalAlignment=System.Windows.HorizontalAlignment.Right; avatarReminderDot.VerticalAlignment=VerticalAlignment.Top; avatarReminderDot.Margin=new Thickness(0,3,4,0); accountIcon.Children.Add(avatarReminderDot); footer.Children.Add(accountIcon);
    // Assumes the last child of sidebarBody is the navigation ScrollViewer. If it is not, the
    // field is null, and later uses check for that.
    accountName=new TextBlock{FontSize=14,TextWrapping=TextWrapping.NoWrap,TextTrimming=TextTrimming.CharacterEllipsis,Margin=new Thickness(4,0,8,0),VerticalAlignment=VerticalAlignment.Center}; Grid.SetColumn(accountName,1); footer.Children.Add(accountName); accountNavigationScroll=sidebarBody.Children[sidebarBody.Children.Count-1] as ScrollViewer; cloudAccount.Content=footer;
    cloudAccount.Click += delegate { CloseReminderPopover(); cloudHost.OpenAccount(); };
    // Put first in the reminder footer, then synced with the current collapsed state.
    reminderFooter.Children.Insert(0,cloudAccount); ApplyAccountLayout();
  }
  /// <summary>
  /// Hides the scrollbar while a fade runs; ApplyAccountLayout restores it.
  /// </summary>
  void FadeAccountLabel(double target,int duration){ if(accountName!=null)FadeSidebarLabel(accountName,target,duration); if(duration>0 && accountNavigationScroll!=null)accountNavigationScroll.VerticalScrollBarVisibility=ScrollBarVisibility.Hidden; }
  void ApplyAccountLayout(){ if(accountName!=null)accountName.Visibility=sidebarCollapsed?Visibility.Collapsed:Visibility.Visible; if(accountNavigationScroll!=null)accountNavigationScroll.VerticalScrollBarVisibility=sidebarCollapsed?ScrollBarVisibility.Hidden:ScrollBarVisibility.Auto; }
  void AccountReminderFocus(){if(cloudAccount!=null)cloudAccount.Focus();}
  void UpdateAccountFooter() {
    // Uses the snapshot's "person"/"self" record, and falls back to a default name when it is
    // absent.
    var person=Misavex.Cloud.WorkData.Find(cloudHost.Snapshot,"person","self"); string name=person==null?UiText.T("我的账号"):person.title;
    string avatar=person==null?null:person.avatar_jpeg;
    // The avatar is rebuilt only when the name or image changes or none exists yet.
    if(name!=accountDisplayName || avatar!=accountAvatarValue || accountAvatarHost.Child==null) { accountAvatarValue=avatar; accountDisplayName=name; accountName.Text=name; accountAvatarHost.Child=ProfileAvatar.View(avatar,name,32); }
    // The accessible name mentions unread reminders only while the sidebar is collapsed.
    cloudAccount.ToolTip = name + (cloudHost.Online?UiText.T(" · 已连接云端"):UiText.T(" · 缓存只读")); AutomationProperties.SetName(cloudAccount,UiText.T("账号：")+name+(sidebarCollapsed&&reminderHasNotifications?UiText.T("，有未读提醒"):""));
  }
  }
}
