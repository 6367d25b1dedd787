/*
 * Builds the calendar page's header bar and the filters that decide which tasks, meetings and
 * contacts the calendar shows. BuildCalendarHeader refills the navigation and action panels and
 * wires "today", previous/next and the date label to week or month navigation, depending on
 * IsWeekPage. Filter state lives on the shared view object: the filter popup edits it and calls
 * RenderCalendar, and CalendarTasks, CalendarMeetings and CalendarContacts read it. Date moves
 * update view.CalendarMonth and view.CalendarDay together, then redraw through Refresh or
 * RenderCalendar.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using WF = System.Windows.Forms;
using Win32 = Microsoft.Win32;
using Forms = System.Windows.Forms;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using Microsoft.VisualBasic;
namespace Misavex {
 public sealed partial class P1Shell { Button CalendarButton(string label,Action action) { var b=Btn(label,action,false);b.Margin=new Thickness(0,0,8,0);b.Height=40;return b; }
/// <summary>
/// Reuses the "back" icon for both arrows; for "next" it is rotated 180 degrees about its centre.
/// The icon replaces the text content, so the label survives only as the tooltip.
/// </summary>
Button CalendarArrow(string label,bool next,Action action) { var b=CalendarButton(label,action);b.Width=36;b.Padding=new Thickness(0);var icon=WindowIcon("back",b);if(next) { icon.RenderTransformOrigin=new Point(.5,.5);icon.RenderTransform=new RotateTransform(180); }b.Content=icon;b.ToolTip=label;return b; }
/// <summary>
/// Both panels are cleared first, so calling this again rebuilds the header instead of adding
/// buttons. The date label gets an empty action and a separate Click handler because the lambda
/// needs the button itself. For the same reason, filter is declared as null before its lambda
/// captures it. If LeaveWeekDraft returns true, the unscheduled toggle stops there and hands over a
/// callback that forces the list open instead of toggling it. The badge count adds unscheduled
/// tasks and unscheduled meetings under the current filters.
/// </summary>
void BuildCalendarHeader() { filters.Visibility=Visibility.Collapsed;calendarHeaderNavigation.Children.Clear();calendarHeaderActions.Children.Clear();calendarHeaderNavigation.Children.Add(CalendarButton(UiText.T("今天"),()=>{ if(IsWeekPage)ChangeWeek(WorkTime.Now.Date);else SelectCalendarDate(WorkTime.Now.Date,true); }));calendarHeaderNavigation.Children.Add(CalendarArrow(IsWeekPage?UiText.T("上一周"):UiText.T("上个月"),false,()=>{ if(IsWeekPage)ChangeWeek(view.CalendarDay.AddDays(-7));else MoveCalendarMonth(-1); }));calendarHeaderNavigation.Children.Add(CalendarArrow(IsWeekPage?UiText.T("下一周"):UiText.T("下个月"),true,()=>{ if(IsWeekPage)ChangeWeek(view.CalendarDay.AddDays(7));else MoveCalendarMonth(1); }));var month=CalendarButton(IsWeekPage?WeekStart(view.CalendarDay).ToString(UiText.DatePattern("yyyy年M月d日"),UiText.Culture)+" – "+WeekStart(view.CalendarDay).AddDays(6).ToString(UiText.DatePattern("M月d日"),UiText.Culture):view.CalendarMonth.ToString(UiText.DatePattern("yyyy年M月"),UiText.Culture),()=>{});AutomationProperties.SetName(month,UiText.T("选择月份"));month.MinWidth=136;month.Click+=(s,e)=>{ if(IsWeekPage)ShowWeekDatePicker(month);else ShowCalendarMonthPicker(month);};calendarHeaderNavigation.Children.Add(month);calendarHeaderActions.Children.Add(calendarReturnButton=CalendarButton(UiText.T("返回"),GoBack));calendarReturnButton.ToolTip=UiText.T("返回上一页");AutomationProperties.SetName(calendarReturnButton,UiText.T("月历详情返回"));UpdateCalendarReturnButton();Button filter=null;filter=CalendarButton(UiText.T("筛选")+(CalendarHasFilters()?UiText.T(" · 已应用"):""),()=>ShowCalendarFilterPopup(filter));filter.BorderBrush=CalendarHasFilters()?Blue:Brushes.Transparent;filter.Background=CalendarHasFilters()?UiTheme.Brush("#E8EFFF"):Brushes.Transparent;filter.ToolTip=UiText.T("按关键词、类型、状态、人员、事项或项目筛选");calendarFilterButton=filter;calendarHeaderActions.Children.Add(filter);calendarHeaderActions.Children.Add(calendarUnscheduledButton=CalendarButton(UiText.T("未安排"),()=>{ if(LeaveWeekDraft(()=>{ view.CalendarUnscheduled=true;view.AgendaOpen=true;RenderCalendar(); })) return; view.CalendarUnscheduled=!view.CalendarUnscheduled;view.AgendaOpen=view.CalendarUnscheduled;RenderCalendar(); }));calendarUnscheduledButton.Margin=new Thickness(0);UpdateCalendarUnscheduled(CalendarTasks(false).Count(MonthCalendar.Unscheduled)+CalendarMeetings().Count(MonthCalendar.Unscheduled));}
/// <summary>
/// With count 3 the button reads "未安排 3". With count 0 it is collapsed, and the filter button's
/// right margin drops to 0 so no trailing gap remains.
/// </summary>
void UpdateCalendarUnscheduled(int count) { calendarUnscheduledButton.Content=UiText.T("未安排 ")+count;calendarUnscheduledButton.Visibility=count>0?Visibility.Visible:Visibility.Collapsed;AutomationProperties.SetName(calendarUnscheduledButton,UiText.T("日历未安排 ")+count);calendarUnscheduledButton.ToolTip=UiText.T("待办和时间待定会议，共 ")+count+UiText.T(" 条");calendarFilterButton.Margin=new Thickness(0,0,count>0?8:0,0); }
/// <summary>
/// The null check covers calls made before the header exists. The button shows only on the calendar
/// page while view.Id is set.
/// </summary>
void UpdateCalendarReturnButton() { if(calendarReturnButton!=null)calendarReturnButton.Visibility=IsCalendarPage&&view.Id!=null?Visibility.Visible:Visibility.Collapsed; }
/// <summary>
/// Acts as a toggle: calling it while the popup is open just closes it. The shared query box is
/// detached from its current parent and moved into the popup. Each choice writes view and
/// re-renders at once; the "all" options use "" and Null turns that back into null. Popup width is
/// Window.ActualWidth−100 clamped to 290–620 (a 500-wide window gives 400). HorizontalOffset lines
/// up the popup's right edge with the button's. view.CalendarFilters stays true until Closed fires,
/// and Escape closes the popup and returns focus to the button.
/// </summary>
void ShowCalendarFilterPopup(Button target) { if(LeaveWeekDraft(()=>ShowCalendarFilterPopup(target)))return; if(calendarFilterPopup!=null&&calendarFilterPopup.IsOpen) { calendarFilterPopup.IsOpen=false;return; }calendarFilterPopup=new Popup {Resources=Window.Resources,PlacementTarget=target,Placement=PlacementMode.Bottom,StaysOpen=false,AllowsTransparency=true,VerticalOffset=5};view.CalendarFilters=true;var panel=new StackPanel {Margin=new Thickness(14)};panel.Children.Add(Txt(UiText.T("筛选"),14,true));var choices=new WrapPanel();panel.Children.Add(choices);query.Parent.RemoveChild(query);choices.Children.Add(query);query.Margin=new Thickness(0,0,8,8);choices.Children.Add(Choice(UiText.T("日历内容"),new[]{K("all",UiText.T("待办和会议")),K("task",UiText.T("仅待办")),K("meeting",UiText.T("仅会议")),K("follow",UiText.T("仅跟进"))},view.CalendarType,s=>{view.CalendarType=s;RenderCalendar();},false));choices.Children.Add(Choice(UiText.T("日历状态"),new[]{"全部历史","当前","我的","待处理","进行中","等待中","已完成","已取消"}.Select(s=>K(s,s=="全部历史"?UiText.T("全部数据"):s)),view.State,s=>{view.State=s;RenderCalendar();},false));choices.Children.Add(Choice(UiText.T("日历人员"),new[]{K("",UiText.T("全部人员"))}.Concat(people.Select(p=>K(p.Id,p.Display))),view.Owner??"",s=>{view.Owner=Null(s);RenderCalendar();},true));choices.Children.Add(Choice(UiText.T("日历项目"),ProjectChoices(UiText.T("全部项目")),view.Project??"",s=>{view.Project=Null(s);RenderCalendar();},false));choices.Children.Add(Choice(UiText.T("日历事项"),new[]{K("",UiText.T("全部事项"))}.Concat(matters.Select(m=>K(m.Id,m.Title))),view.Matter??"",s=>{view.Matter=Null(s);RenderCalendar();},false));choices.Children.Add(Choice(UiText.T("日历等待对象"),new[]{K("",UiText.T("全部等待对象"))}.Concat(people.Select(p=>K(p.Id,p.Display))),view.Waiting??"",s=>{view.Waiting=Null(s);RenderCalendar();},true));choices.Children.Add(Btn(UiText.T("清空筛选"),()=>{ResetCalendarFilters();calendarFilterPopup.IsOpen=false;Refresh();},false));var done=CalendarButton(UiText.T("完成筛选"),()=>{calendarFilterPopup.IsOpen=false;BuildFilters();});done.Margin=new Thickness(0);done.HorizontalAlignment=HorizontalAlignment.Right;panel.Children.Add(done);var scroll=new ScrollViewer {Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,MaxHeight=340};var popupChild=new Border {Width=Math.Max(290,Math.Min(620,Window.ActualWidth-100)),Background=UiTheme.Brush("#FFFFFF"),BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Child=scroll};popupChild.Resources=Window.Resources;TextElement.SetForeground(popupChild,UiTheme.Brush("#35435A"));calendarFilterPopup.HorizontalOffset=target.ActualWidth-popupChild.Width;calendarFilterPopup.Child=popupChild;calendarFilterPopup.Closed+=(s,e)=>view.CalendarFilters=false;calendarFilterPopup.PreviewKeyDown+=(s,e)=>{ if(e.Key==Key.Escape) { calendarFilterPopup.IsOpen=false;target.Focus();e.Handled=true; }};calendarFilterPopup.IsOpen=true;query.Focus(); }
/// <summary>
/// Any value that differs from the defaults counts as a filter: state "全部历史", an empty query, null
/// ids and type "all".
/// </summary>
bool CalendarHasFilters() { return view.State!="全部历史"||view.Query!=""||view.Owner!=null||view.Waiting!=null||view.Matter!=null||view.Project!=null||view.CalendarType!="all"; }
/// <summary>
/// contacts=true keeps non-waiting tasks under the "follow" type and skips the waiting-person
/// filter. Under state "当前" it applies no state test; under "我的" it only requires Owner "self".
/// Otherwise StateMatch decides. The owner filter also matches participants. Last, the text query
/// is tested on the title plus notes.
/// </summary>
List<Todo> CalendarTasks(bool contacts=false) { return tasks.Where(t=>{ if(view.CalendarType=="meeting"||(view.CalendarType=="follow"&&!contacts&&t.Status!="waiting"))return false; if(contacts&&(view.State=="当前"||view.State=="我的")?view.State=="我的"&&t.Owner!="self":!StateMatch(t))return false; if(view.Owner!=null&&t.Owner!=view.Owner&&!t.Participants.ContainsKey(view.Owner))return false; if(!contacts&&view.Waiting!=null&&t.WaitingPerson!=view.Waiting)return false; if(view.Matter!=null&&t.MatterId!=view.Matter)return false; if(view.Project!=null&&EffectiveProjectId(t)!=view.Project)return false; return Match(t.Title+" "+t.Notes); }).ToList(); }
/// <summary>
/// The meeting-only type returns an empty list. Follow-ups are narrowed to the waiting person when
/// one is set, then merged with the contact-mode tasks for the given range.
/// </summary>
List<CalendarEntry> CalendarContacts(DateTime from,DateTime until) { if(view.CalendarType=="meeting")return new List<CalendarEntry>();return MonthCalendar.ProjectContacts(CalendarTasks(true),store.FollowUps(null).Where(f=>view.Waiting==null||f.PersonId==view.Waiting),from,until); }
/// <summary>
/// Meetings are dropped entirely for the task and follow types or when a waiting filter is set.
/// State mapping: 已取消 needs "cancelled", 已完成 needs "recorded", and 当前/我的 accept anything not
/// cancelled. Any other state except 全部历史, such as 待处理, excludes every meeting. Matter and project
/// also match through linked matters and linked tasks.
/// </summary>
List<Meeting> CalendarMeetings() { return meetings.Where(m=>{ if(view.CalendarType=="task"||view.CalendarType=="follow"||view.Waiting!=null)return false; if(view.State!="全部历史"&&!(view.State=="已取消"&&m.Status=="cancelled")&&!(view.State=="已完成"&&m.Status=="recorded")&&!((view.State=="当前"||view.State=="我的")&&m.Status!="cancelled"))return false; if(view.State=="我的"&&!m.Attendees.Contains("self"))return false; if(view.Owner!=null&&!m.Attendees.Contains(view.Owner))return false; if(view.Matter!=null&&!m.MatterIds.Contains(view.Matter)&&!tasks.Any(t=>m.TaskIds.Contains(t.Id)&&t.MatterId==view.Matter))return false; if(view.Project!=null&&m.DirectProjectId!=view.Project&&!matters.Any(x=>m.MatterIds.Contains(x.Id)&&x.ProjectId==view.Project)&&!tasks.Any(t=>m.TaskIds.Contains(t.Id)&&EffectiveProjectId(t)==view.Project))return false; return Match(m.Title+" "+m.Agenda+" "+m.Location+" "+m.Minutes); }).ToList(); }
/// <summary>
/// AddMonths can throw at the calendar's ends, and years outside 2–9998 are refused, so navigation
/// just stops there. The day is clamped, so Jan 31 plus one month becomes Feb 28 or 29. Unscheduled
/// mode is cleared.
/// </summary>
void MoveCalendarMonth(int months) { DateTime next;try { next=view.CalendarMonth.AddMonths(months); }catch(ArgumentOutOfRangeException) { return; }if(next.Year<2||next.Year>9998)return;view.CalendarMonth=MonthCalendar.First(next);view.CalendarDay=new DateTime(next.Year,next.Month,Math.Min(view.CalendarDay.Day,DateTime.DaysInMonth(next.Year,next.Month)));view.CalendarUnscheduled=false;Refresh(); }
/// <summary>
/// Refresh runs only when the date falls in another month; a date within the shown month just calls
/// RenderCalendar.
/// </summary>
void SelectCalendarDate(DateTime date,bool focus=false) { bool change=MonthCalendar.First(date)!=view.CalendarMonth;view.CalendarMonth=MonthCalendar.First(date);view.CalendarDay=date.Date;view.AgendaOpen=true;view.CalendarUnscheduled=false;if(change)Refresh();else RenderCalendar();if(focus)FocusCalendarDate(date); }
/// <summary>
/// Deferred through the dispatcher so it runs after the redraw has rebuilt calendarCells. It
/// matches the cell whose Outer.Tag equals the date and focuses the first button in it. Nothing
/// happens if that date isn't displayed.
/// </summary>
void FocusCalendarDate(DateTime date) { Window.Dispatcher.BeginInvoke(new Action(()=>{ var item=calendarCells.FirstOrDefault(c=>(DateTime)c.Outer.Tag==date.Date);if(item!=null)((Grid)item.Outer.Child).Children.OfType<Button>().First().Focus();}));}
/// <summary>
/// Any earlier picker is closed first. Years span ±20 around the shown year, clamped to 2–9998, so
/// 2025 offers 2005–2045. Each month button copies m into month so every lambda keeps its own
/// month. On click it reads the chosen year, clamps the day, refreshes and focuses that day. mark
/// highlights a month only when the combo year equals the shown year, and it reruns on every year
/// change.
/// </summary>
void ShowCalendarMonthPicker(Button target) { if(calendarMonthPopup!=null)calendarMonthPopup.IsOpen=false;calendarMonthPopup=new Popup {PlacementTarget=target,Placement=PlacementMode.Bottom,StaysOpen=false,AllowsTransparency=true,VerticalOffset=5,Resources=Window.Resources};var panel=new StackPanel {Margin=new Thickness(12)};var year=new ComboBox {Height=40,Margin=new Thickness(0,0,0,8)};AutomationProperties.SetName(year,UiText.T("日历年份"));for(int y=Math.Max(2,view.CalendarMonth.Year-20);y<=Math.Min(9998,view.CalendarMonth.Year+20);y++)year.Items.Add(new ComboBoxItem {Content=UiText.IsEnglish?y.ToString():y+"年",Tag=y});year.SelectedItem=year.Items.Cast<ComboBoxItem>().First(i=>(int)i.Tag==view.CalendarMonth.Year);panel.Children.Add(year);var months=new UniformGrid {Columns=4};panel.Children.Add(months);for(int m=1;m<=12;m++) { int month=m;var b=CalendarButton(UiText.IsEnglish?UiText.Culture.DateTimeFormat.GetAbbreviatedMonthName(m):m+"月",()=>{int y=(int)((ComboBoxItem)year.SelectedItem).Tag;calendarMonthPopup.IsOpen=false;view.CalendarMonth=new DateTime(y,month,1);view.CalendarDay=new DateTime(y,month,Math.Min(view.CalendarDay.Day,DateTime.DaysInMonth(y,month)));view.CalendarUnscheduled=false;Refresh();FocusCalendarDate(view.CalendarDay);});b.Margin=new Thickness(2);b.Width=WeekGutter;b.Padding=new Thickness(4,0,4,0);b.Tag=month;months.Children.Add(b); }Action mark=()=>{foreach(Button b in months.Children) { bool current=(int)b.Tag==view.CalendarMonth.Month&&(int)((ComboBoxItem)year.SelectedItem).Tag==view.CalendarMonth.Year;b.Background=current?UiTheme.Brush("#E8EFFF"):Brushes.Transparent;b.BorderBrush=current?Blue:Brushes.Transparent;b.Foreground=current?UiTheme.AccentInk:UiTheme.Brush("#35435A"); }};year.SelectionChanged+=(s,e)=>mark();mark();calendarMonthPopup.Child=new Border {Background=UiTheme.Brush("#FFFFFF"),BorderBrush=UiTheme.Brush("#DCE3EE"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(6),Child=panel};calendarMonthPopup.PreviewKeyDown+=(s,e)=>{ if(e.Key==Key.Escape) { calendarMonthPopup.IsOpen=false;target.Focus();e.Handled=true; }};calendarMonthPopup.IsOpen=true;year.Focus(); }
} }
