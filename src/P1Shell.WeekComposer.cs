using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Misavex {

public sealed partial class P1Shell {
  /// <summary>
  /// Every call rebuilds the highlight from scratch, so date or time changes never leave a stale
  /// one behind.
  /// </summary>
  private void DrawWeekSelection() {
    RemoveWeekSelection();
    // Columns are matched on their DateTime tag against the date-only draft date; if the day is
    // outside the shown week, no highlight is drawn.
    var column = weekDays.FirstOrDefault(c => (DateTime)c.Tag == weekDraftDate);
    if (column == null) return;
    weekSelection = new Border();
    weekSelection.Width = Math.Max(1, column.ActualWidth - 8);
    // A range of MinutesPerHour minutes is 64 px tall. The 16 px floor keeps very short ranges
    // tall enough for the time label.
    weekSelection.Height = Math.Max(16, (weekDragEnd - weekDragStart) * 64.0 / MinutesPerHour);
    weekSelection.CornerRadius=new CornerRadius(4);
    weekSelection.Background=UiTheme.Brush("#E8EFFF");
    weekSelection.BorderBrush=Blue;
    weekSelection.BorderThickness=new Thickness(1);
    weekSelection.IsHitTestVisible=false;
    weekSelection.Padding = new Thickness(4,2,2,2);
    weekSelection.Child = new TextBlock {Text = WeekCalendar.Clock(weekDragStart)+"—"+WeekCalendar.Clock(weekDragEnd),FontSize=12,Foreground=UiTheme.AccentInk,TextTrimming=TextTrimming.CharacterEllipsis};
    Canvas.SetLeft(weekSelection, 4); Canvas.SetTop(weekSelection, weekDragStart*64.0/MinutesPerHour);Panel.SetZIndex(weekSelection,10);
    column.Children.Add(weekSelection);
  }

  private ComboBox WeekChoice(string label, IEnumerable<KeyValuePair<string,string>> options, string value, bool search = false){
    var box = search ? new SearchChoiceBox{InlineSearch=true,SearchHint=UiText.T("搜索事项")} : new ComboBox();
    box.Height=40; box.MinWidth=0; box.HorizontalAlignment=HorizontalAlignment.Stretch;
    AutomationProperties.SetName(box, label);
    foreach(var option in options) box.Items.Add(new ComboBoxItem{Content=option.Value,Tag=option.Key});
    box.SelectedItem = box.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == value);
    return box;
  }
  private TextBlock WeekLabel(string text){
    return new TextBlock{Text=text,FontSize=12,Foreground=Muted,Margin=new Thickness(0,12,0,6)};
  }
  private void OpenWeekComposer(DateTime date, int start, int end){
    // If a draft is already open, this returns true while a save runs or the leave prompt is up.
    // The callback reopens with the same range once the user discards. A clean draft is closed and
    // opening goes on.
    if(LeaveWeekDraft(()=>OpenWeekComposer(date,start,end))) return;
    commands.RequireWritable();
    weekDraftDate=date.Date; weekDragStart=start; weekDragEnd=end;
    // The Id is fixed here, so saving mutates this same object rather than creating a new one.
    weekDraft=new Todo{Id=Guid.NewGuid().ToString("N"),Owner="self",Planned=WorkTime.Date(date),PlannedTime=WeekCalendar.Clock(start),PlannedMinutes=end-start};
    weekDraftDirty=false; weekOverlay.Children.Clear();
    var form = new StackPanel{Margin=new Thickness(18,0,18,0)};
    var header=new Grid{Margin=new Thickness(18,10,10,0)};header.ColumnDefinitions.Add(new ColumnDefinition());header.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
    header.Children.Add(new TextBlock{Text=UiText.T("新建待办"),FontSize=18,FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center});
    // Close and cancel do nothing while a save is in flight.
    var close=CalendarButton(UiText.T("关闭待办草稿"),()=>{if(!weekSaving) CloseWeekComposer();});close.Content=WindowIcon("close",close);close.Width=32;close.Height=32;close.Padding=new Thickness(0);close.Margin=new Thickness(0);Grid.SetColumn(close,1);header.Children.Add(close);
    form.Children.Add(WeekLabel(UiText.T("待办标题 *")));weekTitle=new TextBox{Height=40};AutomationProperties.SetName(weekTitle,UiText.T("周历待办标题"));form.Children.Add(weekTitle);
    form.Children.Add(WeekLabel(UiText.T("计划日期")));
    weekDate=new DatePicker{SelectedDate=date,Height=40,FirstDayOfWeek=DayOfWeek.Monday};AutomationProperties.SetName(weekDate,UiText.T("周历计划日期"));
    form.Children.Add(weekDate);
    var timeRow=new Grid();timeRow.ColumnDefinitions.Add(new ColumnDefinition());timeRow.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});timeRow.ColumnDefinitions.Add(new ColumnDefinition());
    timeRow.Children.Add(WeekLabel(UiText.T("开始时间")));var endLabel=WeekLabel(UiText.T("结束时间"));Grid.SetColumn(endLabel,2);timeRow.Children.Add(endLabel);
    form.Children.Add(timeRow);
    var timeChoices=new Grid();timeChoices.ColumnDefinitions.Add(new ColumnDefinition());timeChoices.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(18)});timeChoices.ColumnDefinitions.Add(new ColumnDefinition());
    // Start times run from 0 to 1425 in 15-minute steps and end times from 15 to 1440. Tags hold
    // minutes as strings, so a start or end off the 15-minute grid finds no item.
    weekStartChoice=WeekChoice(UiText.T("周历开始时间"),Enumerable.Range(0,96).Select(n=>K((n*WeekCalendar.SlotMinutes).ToString(),WeekCalendar.Clock(n*WeekCalendar.SlotMinutes))),start.ToString());
    weekEndChoice=WeekChoice(UiText.T("周历结束时间"),Enumerable.Range(1,96).Select(n=>K((n*WeekCalendar.SlotMinutes).ToString(),WeekCalendar.Clock(n*WeekCalendar.SlotMinutes))),end.ToString());
    timeChoices.Children.Add(weekStartChoice);Grid.SetColumn(weekEndChoice,2);timeChoices.Children.Add(weekEndChoice);form.Children.Add(timeChoices);
    weekDuration=new TextBlock{FontSize=12,Foreground=Muted,Margin=new Thickness(0,8,0,0)};form.Children.Add(weekDuration);
    // The empty key stands for a standalone to-do. Completed and cancelled matters are not
    // offered.
    form.Children.Add(WeekLabel(UiText.T("所属事项")));weekMatter=WeekChoice(UiText.T("周历所属事项"),new[]{K("",UiText.T("独立待办"))}.Concat(matters.Where(m=>m.Status!="completed"&&m.Status!="cancelled").Select(m=>K(m.Id,m.Title))),view.Matter??"",true);form.Children.Add(weekMatter);
    weekMeeting=new TaskMeetingFields(()=>{weekDraftDirty=true;PositionWeekComposer();},null);form.Children.Add(weekMeeting);
    var extra=new StackPanel{Visibility=Visibility.Collapsed};
    var details=CalendarButton(UiText.T("完善信息"),()=>{extra.Visibility=extra.Visibility==Visibility.Visible?Visibility.Collapsed:Visibility.Visible;PositionWeekComposer();});details.Foreground=UiTheme.AccentInk;details.HorizontalAlignment=HorizontalAlignment.Left;details.Margin=new Thickness(-8,6,0,0);form.Children.Add(details);form.Children.Add(extra);
    // The cast holds because search is true, which builds a SearchChoiceBox. Search text adds
    // department and role, so those match too.
    extra.Children.Add(WeekLabel(UiText.T("负责人")));weekOwner=WeekChoice(UiText.T("周历负责人"),people.Select(p=>K(p.Id,p.Display)),"self",true); ((SearchChoiceBox)(object)weekOwner).SetSearchData(people.ToDictionary(p=>p.Id,p=>p.Display+" "+p.Department+" "+p.Role),null);((SearchChoiceBox)(object)weekOwner).SearchHint=UiText.T("搜索姓名、公司或部门");extra.Children.Add(weekOwner);
    extra.Children.Add(WeekLabel(UiText.T("补充说明")));weekNotes=new TextBox{AcceptsReturn=true,Height=70,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};AutomationProperties.SetName(weekNotes,UiText.T("周历补充说明"));extra.Children.Add(weekNotes);
    weekError=new TextBlock{Foreground=UiTheme.Brush("#C0444F"),FontSize=12,TextWrapping=TextWrapping.Wrap,Visibility=Visibility.Collapsed,Margin=new Thickness(0,8,0,0)};form.Children.Add(weekError);
    weekLeavePrompt=new StackPanel{Visibility=Visibility.Collapsed,Margin=new Thickness(0,8,0,8)};
    weekLeavePrompt.Children.Add(new TextBlock{Text=UiText.T("待办尚未保存，要放弃填写并离开吗？"),FontSize=14,TextWrapping=TextWrapping.Wrap});
    // Continuing drops the pending action so a later leave does not replay it.
    var leaveActions=new WrapPanel();leaveActions.Children.Add(CalendarButton(UiText.T("继续填写"),()=>{weekLeavePrompt.Visibility=Visibility.Collapsed;weekLeaveAction=null;}));
    // The action is read first because CloseWeekComposer clears weekLeaveAction.
    leaveActions.Children.Add(CalendarButton(UiText.T("放弃并离开"),()=>{var act=weekLeaveAction;CloseWeekComposer();act?.Invoke();}));weekLeavePrompt.Children.Add(leaveActions);form.Children.Add(weekLeavePrompt);
    var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(18,8,18,14)};
    actions.Children.Add(CalendarButton(UiText.T("取消"),()=>{if(!weekSaving) CloseWeekComposer();}));
    var save=Btn(UiText.T("保存"),SubmitWeekComposer,true);save.Margin=new Thickness(0);save.Width=80;AutomationProperties.SetName(save,UiText.T("保存周历待办"));actions.Children.Add(save);
    var layout=new Grid();layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});layout.RowDefinitions.Add(new RowDefinition());layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
    layout.Children.Add(header);var formScroll=new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};Grid.SetRow(formScroll,1);layout.Children.Add(formScroll);Grid.SetRow(actions,2);layout.Children.Add(actions);
    weekComposerShadow=new Border{CornerRadius=new CornerRadius(8),Background=UiTheme.Brush("#FFFFFF"),IsHitTestVisible=false,Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=System.Windows.Media.Colors.Black,Opacity=.16,BlurRadius=18,ShadowDepth=3}};
    // The shadow is added first so it sits beneath the composer. It is a separate border that
    // PositionWeekComposer sizes to match.
    weekOverlay.Children.Add(weekComposerShadow);weekComposer=new Border{Width=360,CornerRadius=new CornerRadius(8),BorderBrush=UiTheme.Brush("#ADBFE2"),BorderThickness=new Thickness(1),Background=UiTheme.Brush("#FFFFFF"),Child=layout};weekOverlay.Children.Add(weekComposer);
    // Handlers are attached only after the initial values are set, so building the form does not
    // mark the draft dirty.
    weekTitle.TextChanged+=(s,e)=>weekDraftDirty=true;
    weekNotes.TextChanged+=(s,e)=>weekDraftDirty=true;
    weekMatter.SelectionChanged+=(s,e)=>weekDraftDirty=true;weekOwner.SelectionChanged+=(s,e)=>weekDraftDirty=true;
    weekStartChoice.SelectionChanged+=(s,e)=>UpdateWeekDraftTime(true);
    weekEndChoice.SelectionChanged+=(s,e)=>UpdateWeekDraftTime(false);
    weekDate.SelectedDateChanged+=(s,e)=>{weekDraftDirty=true;if(weekDate.SelectedDate.HasValue)weekDraftDate=weekDate.SelectedDate.Value;DrawWeekSelection();PositionWeekComposer();};
    // Repositioning on SizeChanged is needed because clamping and the shadow use the composer's
    // ActualHeight.
    UpdateWeekDuration();DrawWeekSelection();weekComposer.SizeChanged+=(s,e)=>PositionWeekComposer();PositionWeekComposer();
    // Input priority runs after pending Loaded and Render work, so the title box exists in the
    // visual tree when focused.
    Window.Dispatcher.BeginInvoke(new Action(() => weekTitle.Focus()), DispatcherPriority.Input);
  }

  /// <summary>
  /// Only a start change repairs the end, pushing it 30 minutes later and capping it at 1440. This
  /// is a grid value, so First finds it. An end at or before the start is left for the user, and
  /// the highlight is removed.
  /// </summary>
  private void UpdateWeekDraftTime(bool startChanged){weekDraftDirty=true;var s=int.Parse(Value(weekStartChoice));var e=int.Parse(Value(weekEndChoice));if(startChanged&&e<=s){e=Math.Min(1440,s+30);weekEndChoice.SelectedItem=weekEndChoice.Items.Cast<ComboBoxItem>().First(i=>(string)i.Tag==e.ToString());}weekDragStart=s;weekDragEnd=e;UpdateWeekDuration();if(e>s)DrawWeekSelection();else RemoveWeekSelection();PositionWeekComposer();}
  /// <summary>
  /// The hours part appears only when minutes reach MinutesPerHour, and the minutes part only
  /// when there is a remainder.
  /// </summary>
  private void UpdateWeekDuration(){var minutes=weekDragEnd-weekDragStart;weekDuration.Text=minutes>0?UiText.T("计划用时 ")+(minutes>=MinutesPerHour?minutes/MinutesPerHour+UiText.T(" 小时 "):"")+(minutes%MinutesPerHour>0?minutes%MinutesPerHour+UiText.T(" 分钟"):"")+UiText.T(" · 不改变截止时间"): UiText.T("结束时间须晚于开始时间");}
  private void PositionWeekComposer(){
    if(weekComposer==null||weekDraft==null||calendarSurface.ActualWidth<1)return;
    // The width stays between 250 and 360 px within the surface, and the height is never capped
    // below 140 px.
    weekComposer.Width=Math.Min(360,Math.Max(250,calendarSurface.ActualWidth-24));weekComposer.MaxHeight=Math.Max(140,calendarMonthCard.ActualHeight-20);
    var column=weekDays.FirstOrDefault(c=>(DateTime)c.Tag==weekDraftDate);
    // It prefers the right of the day column and flips left if it would overflow. It sits 30 px
    // above the range start. TranslatePoint needs a valid arrange, otherwise it falls back to the
    // top-right corner.
    double left=calendarSurface.ActualWidth-weekComposer.Width-12,top=12;if(column!=null&&column.IsArrangeValid){var p=column.TranslatePoint(new Point(0,weekDragStart*64.0/MinutesPerHour),weekOverlay);left=p.X+column.ActualWidth+10;if(left+weekComposer.Width>calendarSurface.ActualWidth-12)left=p.X-weekComposer.Width-10;top=p.Y-30;}
    // On a surface too narrow for the composer, the outer Max wins and the left edge stays 12 px
    // in.
    Canvas.SetLeft(weekComposer,Math.Max(12,Math.Min(left,calendarSurface.ActualWidth-weekComposer.Width-12)));Canvas.SetTop(weekComposer,Math.Max(10,Math.Min(top,calendarMonthCard.ActualHeight-weekComposer.ActualHeight-10)));
    if(weekComposerShadow!=null){weekComposerShadow.Width=weekComposer.ActualWidth;weekComposerShadow.Height=weekComposer.ActualHeight;Canvas.SetLeft(weekComposerShadow,Canvas.GetLeft(weekComposer));Canvas.SetTop(weekComposerShadow,Canvas.GetTop(weekComposer));}
  }
  /// <summary>
  /// True means the caller must stop.
  /// </summary>
  private bool LeaveWeekDraft(Action continuation){if(weekDraft!=null){if(weekSaving)return true;if(!weekDraftDirty){CloseWeekComposer();return false;}weekLeaveAction=continuation;weekLeavePrompt.Visibility=Visibility.Visible;PositionWeekComposer();return true;}return false;}
  /// <summary>
  /// A save in flight blocks closing. A live drag's timer and mouse capture are released along with
  /// the overlay.
  /// </summary>
  private void CloseWeekComposer(){if(weekSaving)return;weekDragTimer.Stop();var owner=weekDragDay;weekDragDay=null;if(owner!=null)owner.ReleaseMouseCapture();weekOverlay.Children.Clear();weekComposer=null;weekComposerShadow=null;weekDraft=null;weekMeeting=null;weekLeaveAction=null;weekDraftDirty=false;RemoveWeekSelection();}
  // Built copy: SubmitWeekComposer (P1Shell.WeekSavesAndAssistantInput.cs).
#if FIRST_COMMIT_COPY
  private async void SaveWeekDraft(){
    // Every early return below deactivates the button again.
    if(weekSaving)return;var save=Activate(Window.FindName("saveButton") as Button);weekError.Visibility=Visibility.Collapsed;if(string.IsNullOrWhiteSpace(weekTitle.Text)){weekError.Text=UiText.T("请先填写待办标题");weekError.Visibility=Visibility.Visible;save.Deactivate();return;}
    var dateValue = weekDate.SelectedDate;if(dateValue==null){weekError.Text=UiText.T("请先选择计划日期");weekError.Visibility=Visibility.Visible;save.Deactivate();return;}
    var start=int.Parse(Value(weekStartChoice));var end=int.Parse(Value(weekEndChoice));if(end<=start){weekError.Text=UiText.T("结束时间须晚于开始时间");weekError.Visibility=Visibility.Visible;save.Deactivate();return;}
    // Empty owner falls back to "self". Meeting is stored only when any meeting field was filled.
    var item=weekDraft;item.Title=weekTitle.Text.Trim();item.Planned=WorkTime.Date(dateValue.Value);item.PlannedTime=WeekCalendar.Clock(start);item.PlannedMinutes=end-start;item.Matter=Value(weekMatter);item.Owner=Value(weekOwner);if(string.IsNullOrWhiteSpace(item.Owner))item.Owner="self";item.Notes=N(weekNotes);item.Meeting=weekMeeting!=null&&weekMeeting.HasAny?weekMeeting.Current():null;
    weekSaving=true;
    // The matter may have been removed while the form was open.
    if(item.Matter.Length>0&&!matters.Any(m=>m.Id==item.Matter)){weekError.Text=UiText.T("所选事项已不存在");weekError.Visibility=Visibility.Visible;weekSaving=false;save.Deactivate();return;}
    weekSaving=false;CloseWeekComposer();
    // The catch keeps exceptions from escaping this async void handler onto the dispatcher.
    try{await commands.Apply(Store.AddTodo(commands.main,item));}catch(Exception exception){commands.Notice(Errors.Message(exception,UiText.T("保存失败，草稿仍在本机")));}
  }
#endif
}
}
