/*
 * Builds the shell's navigation layer. It has factories for text, buttons, navigation entries and
 * their vector icons, and routes failures from button actions to the feedback line and a dialog.
 * Navigate and Open first let LeaveWeekDraft and AccountNavigation intercept the move, passing
 * themselves as retry callbacks. Otherwise they push the current view onto the back stack and
 * install a new ViewState. Refresh reloads every collection from the store, rebuilds filters, list
 * and detail under the refreshing flag, and updates the nav highlight. GoBack pops that stack and
 * restores the list's scroll offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Misavex {
public sealed partial class P1Shell {
    /// <summary>
    /// Line height is the font size plus 8, so the default size 14 gives 22; the bottom margin of 8
    /// spaces stacked blocks.
    /// </summary>
    static TextBlock Txt(string text, int size=14, bool bold=false) {
        return new TextBlock { Text=text, FontSize=size, FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,8), LineHeight=size+8 };
    }
    /// <summary>
    /// Clicks run through Safe, so an exception from the action becomes a feedback note and a
    /// dialog instead of escaping the event handler; the label doubles as the automation name.
    /// </summary>
    Button Btn(string label, Action action, bool primary=false) {
        var b=new Button{Content=new TextBlock{Text=label,TextWrapping=TextWrapping.Wrap,FontSize=14},Margin=new Thickness(0,0,7,7),Padding=new Thickness(12,8,12,8)};
        AutomationProperties.SetName(b,label);
        if(primary)b.Style=(Style)Window.Resources["Primary"];
        b.Click+=(s,e)=>Safe(action);return b;
    }
    /// <summary>
    /// Replaces whatever style Btn assigned, including Primary, with the RecordLink style.
    /// </summary>
    Button RecordLink(string label, Action action) { var b=Btn(label, action); b.Style=(Style)Window.Resources["RecordLink"]; return b; }
    /// <summary>
    /// The click starts SafeAsync without awaiting it, so the handler returns at once and failures
    /// surface through SafeAsync's catch. Enabled state reflects commands.Writable only at creation
    /// time, and the tag marks the button as an async command.
    /// </summary>
    Button Btn(string label, Func<System.Threading.Tasks.Task> action, bool primary=false) {
        var b=Btn(label,new Action(()=>SafeAsync(action)),primary);
        b.Tag="async-command";
        b.IsEnabled=commands.Writable;
        return b;
    }
    /// <summary>
    /// Same reporting as Safe, but it also catches exceptions raised after the first await inside
    /// the action.
    /// </summary>
    async System.Threading.Tasks.Task SafeAsync(Func<System.Threading.Tasks.Task> action) {
        try { await action(); }
        catch (Exception ex) { Note(ex.Message); DotoDialog.Show(Window, ex.Message, UiText.T("操作未完成")); }
    }
    /// <summary>
    /// Focus is remembered by automation name rather than by element, because Refresh rebuilds the
    /// controls and the old element may no longer exist.
    /// </summary>
    void RunForm(Form f, Func<System.Threading.Tasks.Task> save) {
        var prior = Keyboard.FocusedElement as DependencyObject;
        var priorName = prior == null ? null : AutomationProperties.GetName(prior);
        // The previous dialogOpen value is restored rather than cleared, so a form opened while
        // another dialog is open leaves the flag set for the outer one.
        bool wasOpen=dialogOpen;dialogOpen=true;ConfigureCommandForm(f);
        // The task from ShowAsync is not awaited, so the finally block, Refresh and focus restore
        // run as soon as ShowAsync returns.
        try { f.ShowAsync(save); }
        finally { dialogOpen=wasOpen;FinishCommandForm(f); }
        Refresh();
        BackgroundFormNotice(f);
        RestoreFocus(priorName);
    }
    void Safe(Action action){ try{action();}catch(Exception ex){Note(ex.Message);DotoDialog.Show(Window,ex.Message,UiText.T("操作未完成"));}}
    void ErrorBox(Exception ex){Note(ex.Message);DotoDialog.Show(Window,ex.Message,UiText.T("操作未完成"));}
    /// <summary>
    /// Returns true only for OK; Cancel or closing the dialog gives false.
    /// </summary>
    bool Confirm(string message,string title="请确认") { return DotoDialog.Show(Window,message,title,MessageBoxButton.OKCancel,MessageBoxImage.Question)==MessageBoxResult.OK; }
    /// <summary>
    /// NormalizeSaveNotice may rewrite the text by reference before it is shown; empty or
    /// whitespace-only text hides the feedback line.
    /// </summary>
    void Note(string text) { NormalizeSaveNotice(ref text); feedback.Text=text; feedback.Visibility=string.IsNullOrWhiteSpace(text)?Visibility.Collapsed:Visibility.Visible; }
    /// <summary>
    /// With an index the button is inserted at that position in nav, otherwise it is appended. A
    /// repeated key overwrites the navButtons and navLabels entries but leaves the earlier button
    /// in nav.
    /// </summary>
    void AddNav(string key, string title, int? index=null) {
        var b=Btn(title, ()=>Navigate(key));
        b.Style=(Style)Window.Resources["Nav"];
        b.ToolTip=title;
        b.Margin=new Thickness(0,0,0,4);
        b.Padding=new Thickness(0);
        b.MinHeight=44;
        b.HorizontalContentAlignment=HorizontalAlignment.Stretch;
        b.ClipToBounds=true;
        var row=new Grid();
        // Columns are a 46-wide icon slot, a zero-width column, the stretching title in column 2,
        // and an auto column left empty here.
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(46)});
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(0)});
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        // NavIcon gets the button as owner, so the icon stroke follows the button's Foreground as
        // the Nav style changes it.
        var icon=NavIcon(key,b);icon.HorizontalAlignment=HorizontalAlignment.Center;row.Children.Add(icon);
        var text=new TextBlock{Text=title,FontSize=14,TextWrapping=TextWrapping.NoWrap,VerticalAlignment=VerticalAlignment.Center};
        Grid.SetColumn(text,2);row.Children.Add(text);navLabels[key]=text;
        b.Content=row;
        if(index==null)nav.Children.Add(b); else nav.Children.Insert(index.Value,b);
        navButtons[key]=b;
    }
    /// <summary>
    /// Path data is drawn in a 20 by 20 coordinate space that matches the Canvas below; an
    /// unrecognised key throws ArgumentException.
    /// </summary>
    internal static FrameworkElement NavIcon(string key, Control owner, Brush stroke = null) {
        string data;
        switch (key) {
            case "today": data="M5 3.5 H15 Q17 3.5 17 5.5 V15.5 Q17 17.5 15 17.5 H5 Q3 17.5 3 15.5 V5.5 Q3 3.5 5 3.5 Z M6.5 2 V5 M13.5 2 V5 M3 7.5 H17 M6.5 11 H9.5 V14 H6.5 Z"; break;
            case "assistant": data="M4.5 3.5 H15.5 Q17.5 3.5 17.5 5.5 V12 Q17.5 14 15.5 14 H9.5 L5.5 17 V14 H4.5 Q2.5 14 2.5 12 V5.5 Q2.5 3.5 4.5 3.5 Z M10 5.8 L10.9 7.9 L13 8.8 L10.9 9.7 L10 11.8 L9.1 9.7 L7 8.8 L9.1 7.9 Z"; break;
            case "following": data="M5.75 16.05 A7.4 7.4 0 1 1 14.25 16.05 M7.4 12.9 A4.1 4.1 0 1 1 12.6 12.9 M11.25 9.95 A1.25 1.25 0 1 1 8.75 9.95 A1.25 1.25 0 1 1 11.25 9.95 M10 11.2 L11.9 16.1"; break;
            case "search": data="M14.5 8.5 A6 6 0 1 1 2.5 8.5 A6 6 0 1 1 14.5 8.5 M13 13 L17.5 17.5"; break;
            case "matter": data="M8 10 A3 3 0 1 1 2 10 A3 3 0 1 1 8 10 M17.5 4.5 A2 2 0 1 1 13.5 4.5 A2 2 0 1 1 17.5 4.5 M17.5 15.5 A2 2 0 1 1 13.5 15.5 A2 2 0 1 1 17.5 15.5 M7.6 8.5 L13.7 5.5 M7.6 11.5 L13.7 14.5"; break;
            case "project": data="M2.5 6 V4.5 Q2.5 3 4 3 H7.2 L9.5 5.5 H16 Q17.5 5.5 17.5 7 V15 Q17.5 17 15.5 17 H4.5 Q2.5 17 2.5 15 Z M2.5 8 H17.5"; break;
            case "meeting": data="M5 3.5 H15 Q17.5 3.5 17.5 6 V12 Q17.5 14.5 15 14.5 H9 L4.5 17 V14.5 Q2.5 14.5 2.5 12 V6 Q2.5 3.5 5 3.5 Z M6 9 H6.2 M10 9 H10.2 M14 9 H14.2"; break;
            case "task": data="M2.5 4.5 L4 6 L6.5 3 M9.5 4.5 H17.5 M2.5 10 L4 11.5 L6.5 8.5 M9.5 10 H17.5 M3 16 H5 M9.5 15.5 H17.5"; break;
            case "person": data="M10 6 A3 3 0 1 1 4 6 A3 3 0 1 1 10 6 M2 17 V15.5 Q2 11.5 7 11.5 Q12 11.5 12 15.5 V17 M13 3.3 Q16 3.3 16 6 Q16 8.7 13 8.7 M14.5 11.5 Q18 12 18 15.5 V17"; break;
            case "asset": data="M11.5 2.5 H5 Q3.5 2.5 3.5 4 V16 Q3.5 17.5 5 17.5 H15 Q16.5 17.5 16.5 16 V7.5 Z M11.5 2.5 V7.5 H16.5 M7 11 H13 M7 14 H11"; break;
            case "finance": data="M16 6 V3.5 L4 5 Q2.5 5.3 2.5 7 V15 Q2.5 17 4.5 17 H15.5 Q17.5 17 17.5 15 V8 Q17.5 6 15.5 6 H4.5 M17.5 9.5 H13 Q11.5 9.5 11.5 11.5 Q11.5 13.5 13 13.5 H17.5 M14 11.5 H14.2"; break;
            case "reminder": data="M7.5 16.5 Q10 20 12.5 16.5 M10 2 V3 M5 8 Q5 3 10 3 Q15 3 15 8 V11 L17 14.5 H3 L5 11 Z"; break;
            case "pin": data="M6.5 3 H13.5 V4 H12.5 V7 L15 10 V11.5 H5 V10 L7.5 7 V4 H6.5 Z M10 11.5 V18"; break;
            case "archive": data="M3 3 H17 V6.5 H3 Z M4 6.5 V16 Q4 17 5 17 H15 Q16 17 16 16 V6.5 M8 10 H12"; break;
            case "connection": data="M8.5 6.5 L11.5 3.5 A3.5 3.5 0 0 1 16.5 8.5 L13.5 11.5 M11.5 13.5 L8.5 16.5 A3.5 3.5 0 0 1 3.5 11.5 L6.5 8.5 M7 13 L13 7"; break;
            case "about": data="M17.5 10 A7.5 7.5 0 1 1 2.5 10 A7.5 7.5 0 1 1 17.5 10 M10 9 V14 M10 6 H10.1"; break;
            case "profile": data="M10 2.5 A7.5 7.5 0 1 1 10 17.5 A7.5 7.5 0 1 1 10 2.5 M12.5 7.5 A2.5 2.5 0 1 1 7.5 7.5 A2.5 2.5 0 1 1 12.5 7.5 M5 15 Q5.5 11.5 10 11.5 Q14.5 11.5 15 15"; break;
            case "logout": data="M9 3 H4 V17 H9 M7 10 H18 M14 6 L18 10 L14 14"; break;
            case "settings": data="M8 2 H12 L12.5 4.5 L14 5.3 L16.5 4.5 L18.5 8 L16.7 9.5 V11 L18.5 12.5 L16.5 16 L14 15 L12.5 15.8 L12 18 H8 L7.5 15.8 L6 15 L3.5 16 L1.5 12.5 L3.3 11 V9.5 L1.5 8 L3.5 4.5 L6 5.3 L7.5 4.5 Z M13 10 A3 3 0 1 1 7 10 A3 3 0 1 1 13 10"; break;
            case "unplanned": data="M5.5 3.5 H14.5 L17.5 10.5 V15 Q17.5 17 15.5 17 H4.5 Q2.5 17 2.5 15 V10.5 Z M2.5 10.5 H7 Q7 13.5 10 13.5 Q13 13.5 13 10.5 H17.5"; break;
            case "completed": data="M17.5 10 A7.5 7.5 0 1 1 2.5 10 A7.5 7.5 0 1 1 17.5 10 M6 10 L8.5 12.5 L14 7"; break;
            case "cancelled": data="M17.5 10 A7.5 7.5 0 1 1 2.5 10 A7.5 7.5 0 1 1 17.5 10 M7.5 7.5 L12.5 12.5 M12.5 7.5 L7.5 12.5"; break;
            default: throw new ArgumentException("Unknown navigation icon","key");
        }
        // Freezing makes the parsed geometry unmodifiable.
        var geometry=Geometry.Parse(data);
        geometry.Freeze();
        // The "following" icon gets a slightly heavier stroke, 1.7 against 1.6; the path is
        // neither hit-testable nor focusable, so clicks reach the owner.
        var icon=new System.Windows.Shapes.Path{
            Data=geometry,
            StrokeThickness=key=="following" ? 1.7 : 1.6,
            StrokeStartLineCap=PenLineCap.Round,
            StrokeEndLineCap=PenLineCap.Round,
            StrokeLineJoin=PenLineJoin.Round,
            IsHitTestVisible=false,
            Focusable=false
        };
        // Without an explicit brush, the stroke is bound to the owner's Foreground; a given brush
        // fixes the colour instead.
        if (stroke == null) icon.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = owner });
        else icon.Stroke = stroke;
        var box=new Canvas{Width=20,Height=20,VerticalAlignment=VerticalAlignment.Center,IsHitTestVisible=false,Focusable=false};
        box.Children.Add(icon);
        return box;
    }
    /// <summary>
    /// "reminder" only opens the recent reminders and leaves the view and the back stack untouched.
    /// </summary>
    void Navigate(string page) {
        if(page=="reminder"){ShowRecentReminders();return;}
        // A true result means the draft or account handler has taken over and may replay this
        // navigation through the callback. For AccountNavigation, the flag is true only when the
        // target is "following".
        if(LeaveWeekDraft(()=>Navigate(page)))return;
        if(AccountNavigation != null && AccountNavigation(()=>Navigate(page), page=="following"))return;
        searchTimer.Stop(); Remember();
        // Without a preference reader, the last task view in memory is used.
        string restoredTaskView = ReadTaskViewPreference == null ? lastTaskView : ReadTaskViewPreference();
        // Any other value falls back to month; for example "day" becomes "month".
        if(restoredTaskView!="month"&&restoredTaskView!="week"&&restoredTaskView!="list")restoredTaskView="month";
        // The state filter follows the page: completed and cancelled pages get their own states,
        // the task page gets full history, and every other page gets current.
        view=new ViewState{Page=page,TaskView=restoredTaskView,State=page=="completed"?"已完成":page=="cancelled"?"已取消":page=="task"?"全部历史":"当前"};
        // The search page also moves focus to the query box and starts a search.
        Refresh(); if(page=="search"){FocusSearch();RequestSearch();}
    }
    /// <summary>
    /// Saves the first ScrollViewer offset found under list, then pushes a copy, so later edits to
    /// view do not change the stacked entry.
    /// </summary>
    void Remember() { var scroll=FindScroll(list); if(scroll!=null)view.Scroll=scroll.VerticalOffset; back.Push(view.Copy()); }
    /// <summary>
    /// Checks run in order: week draft, account back, following selection, then the stack. An empty
    /// stack only closes the open detail.
    /// </summary>
    void GoBack() {
        if(LeaveWeekDraft(GoBack))return;
        if(HasAccountPage && AccountBack != null){ AccountBack(); return; }
        if(IsFollowingPage && followingSelection!=null){ ReturnToFollowingList();return; }
        if(back.Count==0){view.Kind=null;view.Id=null;RenderDetail();return;}
        // The scroll offset is restored through the dispatcher so that it runs after Refresh has
        // rebuilt the list.
        view=back.Pop();Refresh();Window.Dispatcher.BeginInvoke((Action)(()=>{var scroll=FindScroll(list);if(scroll!=null)scroll.ScrollToVerticalOffset(view.Scroll);}));
    }
    /// <summary>
    /// Depth-first search that also checks d itself; returns null when no ScrollViewer is found.
    /// </summary>
    static ScrollViewer FindScroll(DependencyObject d) {
        if(d is ScrollViewer)return d as ScrollViewer;
        for(int i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(d);i++){var found=FindScroll(System.Windows.Media.VisualTreeHelper.GetChild(d,i));if(found!=null)return found;}
        return null;
    }
    /// <summary>
    /// Depth-first; true as soon as any DatePicker or ComboBox in the subtree has its drop-down
    /// open.
    /// </summary>
    internal static bool HasOpenPicker(DependencyObject d) {
        if (d is DatePicker && ((DatePicker)d).IsDropDownOpen) return true;
        if (d is ComboBox && ((ComboBox)d).IsDropDownOpen) return true;
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(d); i++)
            if (HasOpenPicker(System.Windows.Media.VisualTreeHelper.GetChild(d, i))) return true;
        return false;
    }
    void Open(string kind,string id) {
        if(LeaveWeekDraft(()=>Open(kind,id)))return;
        if(AccountNavigation != null && AccountNavigation(()=>Open(kind,id), false))return;
        Remember();
        // From the assistant or following page, the target page is derived from the kind: "task"
        // stays task, "contract" maps to asset, and other kinds name their own page. A full
        // Refresh follows.
        if(IsAssistantPage || IsFollowingPage){view=new ViewState{Page=kind=="task"?"task":(kind=="contract"?"asset":kind),State=kind=="task"?"全部历史":"当前",Kind=kind,Id=id};Refresh();return;}
        // Elsewhere only the detail pane changes and the list keeps its filters.
        view.Kind=kind;view.Id=id;RenderDetail();
    }
    void Refresh() {
        try{
            // All five reads finish before any field is assigned, so a failing read leaves the
            // previous collections in place together.
            var readTasks=store.All();var readPeople=store.People();var readMatters=store.Matters();var readProjects=store.Projects();var readMeetings=store.Meetings();tasks=readTasks;people=readPeople;matters=readMatters;projects=readProjects;meetings=readMeetings;
            // refreshing stops Choice callbacks from firing while filters are rebuilt and the
            // query text is reset; finally clears it even on failure.
            refreshing=true;try{BuildFilters();query.Text=view.Query;RenderList();RenderDetail();}finally{refreshing=false;}
            // Only the button whose key equals the current page is tagged selected; the search
            // button is tagged separately.
            foreach(var pair in navButtons)pair.Value.Tag=pair.Key==view.Page?"selected":null;searchButton.Tag=view.Page=="search"?"active":null;
            ClearProblem("refresh");
            RefreshReminderSurface();
            AfterCloudRender();
            UiText.Scan(Window);
        }catch(Exception ex){
            // The problem is recorded under the "refresh" key, which the next successful refresh
            // clears; its retry also polls.
            ShowProblem("refresh",UiText.T("刷新未完成，当前内容可能尚未更新。\n")+ex.Message,new Action(()=>{Refresh();Poll();}));
        }
    }
    /// <summary>
    /// An id with no matching person, including null, yields the unlinked placeholder.
    /// </summary>
    string P(string id) { var x=people.Find(z=>z.Id==id);return x==null?UiText.T("未关联"):x.Display; }
    string TodayGreeting() {
        Person self = people.Find(p => p.IsSelf);
        string name = self == null ? null : self.Name;
        int hour = WorkTime.Now.Hour;
        // Hours 0 to 11 give morning, 12 to 17 afternoon and 18 onward evening; for example 17
        // gives afternoon and 18 evening.
        string greet = hour < 12 ? UiText.T("上午好") : hour < 18 ? UiText.T("下午好") : UiText.T("晚上好");
        // English joins the name with ", " and Chinese with a full-width comma; without a self
        // name only the greeting is returned.
        return string.IsNullOrWhiteSpace(name) ? greet : name.Trim() + (UiText.IsEnglish ? ", " : "，") + greet;
    }
    string M(string id) { var x=matters.Find(z=>z.Id==id);return x==null?UiText.T("独立待办"):x.Title; }
    /// <summary>
    /// A follow date before today is overdue. A time at or before now on today's date is due. For
    /// example, 09:00 today checked at 10:00 reads as due, and any time yesterday reads as overdue.
    /// </summary>
    string FollowLabel(Todo t){return UiText.T("等 ")+P(t.WaitingPerson)+" · "+WorkTime.Show(t.FollowAt)+(WorkTime.Local(t.FollowAt).Date<WorkTime.Now.Date?UiText.T(" · 跟进已过期"):(WorkTime.Local(t.FollowAt)<=WorkTime.Now?UiText.T(" · 待跟进"):""));}
    ComboBox Choice(string name, IEnumerable<KeyValuePair<string,string>> choices, string value, Action<string> changed, bool personSearch=false) {
        ComboBox c=personSearch?new PersonComboBox():new ComboBox();c.Tag="filter";
        c.MinWidth=112;c.MaxWidth=200;c.Height=40;c.Margin=new Thickness(0,0,8,8);
        if(personSearch){((PersonComboBox)c).SetPeople(people);}
        AutomationProperties.SetName(c,name);
        foreach(var item in choices) c.Items.Add(new ComboBoxItem{Content=item.Value,Tag=item.Key});
        // Items are matched by key tag; if none matches, the first item is selected.
        c.SelectedItem=c.Items.Cast<ComboBoxItem>().FirstOrDefault(x=>(string)x.Tag==value);if(c.SelectedItem==null&&c.Items.Count>0)c.SelectedIndex=0;
        // The callback fires only for this combo's own event, outside a refresh, with a selection
        // present, and passes the item's key.
        c.SelectionChanged+=(s,e)=>{if(e.Source==c&&!refreshing&&c.SelectedItem!=null)changed((string)((ComboBoxItem)c.SelectedItem).Tag);};return c;
    }
    /// <summary>
    /// Shorthand for building key and label pairs passed to Choice.
    /// </summary>
    static KeyValuePair<string,string> K(string key,string value){return new KeyValuePair<string,string>(key,value);}
}
}
