/*
 * Builds a WPF task-list window from an embedded XAML resource and drives it. It wires named
 * controls to handlers, loads every task from the TaskStore, and filters and sorts them into the
 * list. The selected task appears either read-only or in an edit form. Shared flags coordinate the
 * flow: editing and dirty make each discarding action go through ConfirmLeave first, refreshing
 * and filling mute events the code raises itself, and saving blocks re-entrant writes. Each
 * successful write ends in Refresh with the written id, then a toast that may offer a one-step
 * undo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Misavex
{
    public sealed class Shell
    {
        /// <summary>
        /// Window parsed from the embedded XAML; every control lookup goes through its FindName.
        /// </summary>
        public readonly Window Window;
        private readonly TaskStore store;
        /// <summary>
        /// Snapshot of all tasks from the last Refresh; counters and list filtering read this copy
        /// rather than the store.
        /// </summary>
        private List<Todo> all = new List<Todo>();
        /// <summary>
        /// Task shown in the detail pane; null means nothing is selected or, while editing, that
        /// the form is a new draft.
        /// </summary>
        private Todo selected;
        /// <summary>
        /// Task whose done state the toast's undo button flips back; cleared when the toast expires
        /// or undo runs.
        /// </summary>
        private Todo undoTask;
        /// <summary>
        /// Holds "all", "today", "unplanned" or "completed"; SetNav and RefreshListOnly compare
        /// against these exact strings.
        /// </summary>
        private string filter = "all";
        /// <summary>
        /// Id made once per draft in NewDraft, so retrying a failed save passes the same id to
        /// store.Create.
        /// </summary>
        private string creationId;
        /// <summary>
        /// Id for the quick-add box, kept across failed attempts and dropped after a successful
        /// create or when the text is edited outside a save.
        /// </summary>
        private string quickCreationId;
        /// <summary>
        /// When set, ConfirmLeave returns its answer instead of showing the built-in
        /// unsaved-changes dialog.
        /// </summary>
        private readonly Func<bool> confirmDiscard;
        private readonly DispatcherTimer toastTimer = new DispatcherTimer();
        private readonly DispatcherTimer dateTimer = new DispatcherTimer();
        /// <summary>
        /// Date last shown in the caption; the date timer compares it with today to notice a day
        /// change.
        /// </summary>
        private DateTime shownDate = DateTime.Today;
        private bool editing;
        private bool dirty;
        /// <summary>
        /// True while RenderDetails writes into the edit controls, so MarkDirty ignores the change
        /// events those writes raise.
        /// </summary>
        private bool filling;
        /// <summary>
        /// True while the list's items or selection are set in code, so SelectionChanged does not
        /// treat the change as a user click.
        /// </summary>
        private bool refreshing;
        /// <summary>
        /// True during a quick create or a save; blocks re-entry and keeps QuickTitle's TextChanged
        /// from dropping quickCreationId mid-save.
        /// </summary>
        private bool saving;
        /// <summary>
        /// Set after a failed refresh and cleared by the next successful one.
        /// </summary>
        private bool refreshFailed;
        private readonly Brush blue = UiTheme.Brush("#3467E8");
        private readonly Brush ink = UiTheme.Brush("#35435A");

        /// <summary>
        /// Loads window and icon from manifest resources, subscribes every handler, starts the date
        /// timer and runs the first load. Refresh is called directly here, not through TryRefresh,
        /// so a store failure during construction propagates to the caller.
        /// </summary>
        public Shell(TaskStore store, bool demo, string dataPath, Func<bool> confirmDiscard = null)
        {
            this.store = store;
            this.confirmDiscard = confirmDiscard;
            UiTheme.Initialize(null);
            if (Application.Current != null) UiTheme.Install(Application.Current.Resources);
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("MainWindow.xaml");
            // The finally disposes the resource stream whether or not parsing succeeds.
            try { Window = (Window)XamlReader.Load(stream); } finally { if (stream != null) stream.Dispose(); }
            UiTheme.Install(Window.Resources);
            UiTheme.TrackWindow(Window);
            Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico");
            try
            {
                // The frame with the largest pixel width becomes the window icon, and the brand
                // image below reuses it.
                if (icon != null)
                    Window.Icon = new IconBitmapDecoder(icon, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames
                        .OrderByDescending(frame => frame.PixelWidth).First();
            }
            finally { if (icon != null) icon.Dispose(); }
            Window.Title = demo ? "FlowySpace · 示例体验（独立数据）" : "FlowySpace · 个人待办";
            Border brandHost = Window.FindName("BrandIconHost") as Border;
            if (brandHost != null)
            {
                brandHost.Child = new Image { Source = Window.Icon, Width = 38, Height = 38 };
            }
            if (demo) T("ModeLabel").Text = "示例体验 · 与正式工作数据分开";
            E("StorageStatus").ToolTip = "保存位置：" + dataPath;
            B("NewButton").Click += delegate { NewDraft(); };
            B("QuickAdd").Click += delegate { QuickCreate(); };
            X("QuickTitle").TextChanged += delegate {
                // Editing the text outside a save forgets the earlier id, so a changed title is
                // sent to the store with a fresh id.
                if (!saving) quickCreationId = null;
                E("QuickHint").Visibility = string.IsNullOrEmpty(X("QuickTitle").Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                E("QuickError").Visibility = Visibility.Collapsed;
            };
            X("QuickTitle").KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) { QuickCreate(); e.Handled = true; } };
            X("Search").TextChanged += delegate { E("SearchHint").Visibility = string.IsNullOrEmpty(X("Search").Text) ? Visibility.Visible : Visibility.Collapsed; RefreshListOnly(); };
            B("NavAll").Click += delegate { Navigate("all"); };
            B("NavToday").Click += delegate { Navigate("today"); };
            B("NavUnplanned").Click += delegate { Navigate("unplanned"); };
            B("NavCompleted").Click += delegate { Navigate("completed"); };
            L.SelectionChanged += SelectionChanged;
            // Toggle buttons inside list rows raise a routed Click that bubbles up to the ListBox;
            // matching by name here flips the row's task from its Tag and marks the event handled,
            // without a handler per row.
            L.AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate(object s, RoutedEventArgs e)
            {
                Button button = e.OriginalSource as Button;
                if (button != null && button.Name == "ToggleTask") { e.Handled = true; ChangeDone(button.Tag as Todo); }
            }));
            B("EditButton").Click += delegate { BeginEdit(); };
            B("CompleteButton").Click += delegate { ChangeDone(selected); };
            // Leaves edit mode only after ConfirmLeave agrees, then redraws the pane from the
            // unchanged selected task.
            B("CancelButton").Click += delegate { if (ConfirmLeave()) { editing = false; dirty = false; RenderDetails(); } };
            B("SaveButton").Click += delegate { SaveDraft(); };
            B("UndoButton").Click += delegate { Undo(); };
            X("EditTitle").TextChanged += delegate { MarkDirty(); };
            X("EditNotes").TextChanged += delegate { MarkDirty(); };
            foreach (string dateName in new string[] { "EditPlanned", "EditDue" })
            {
                D(dateName).SelectedDateChanged += delegate { MarkDirty(); };
                // Typing in the picker's text box changes Text without a new SelectedDate, so both
                // events re-run MarkDirty.
                D(dateName).AddHandler(TextBox.TextChangedEvent, new TextChangedEventHandler(delegate { MarkDirty(); }));
                D(dateName).DateValidationError += delegate(object s, DatePickerDateValidationErrorEventArgs e)
                {
                    // Stops the picker from throwing on unreadable text and shows the problem in
                    // the edit form instead.
                    e.ThrowException = false;
                    ShowEditError("日期无效，请使用日期选择器，或清空日期。");
                };
            }
            // Closing is cancelled when the user declines to discard unsaved edits.
            Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (!ConfirmLeave()) e.Cancel = true; };
            Window.PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // PreviewKeyDown sees keys before the focused control does: Ctrl+N opens a draft
                // from anywhere, while Ctrl+S and Escape act only during editing.
                if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.N) { NewDraft(); e.Handled = true; }
                else if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && e.Key == Key.S && editing) { SaveDraft(); e.Handled = true; }
                else if (e.Key == Key.Escape && editing) { if (ConfirmLeave()) { editing = false; dirty = false; RenderDetails(); } e.Handled = true; }
            };
            // Dropping undoTask here means undo is only possible while the toast is visible.
            toastTimer.Tick += delegate { toastTimer.Stop(); E("Toast").Visibility = Visibility.Collapsed; undoTask = null; };
            dateTimer.Interval = TimeSpan.FromSeconds(30);
            dateTimer.Tick += delegate
            {
                // Checked every 30 seconds; after midnight the caption and list are redrawn so the
                // today filter follows the new date.
                if (shownDate != DateTime.Today)
                {
                    shownDate = DateTime.Today;
                    UpdateDate();
                    RefreshListOnly();
                }
            };
            dateTimer.Start();
            Window.Closed += delegate { dateTimer.Stop(); toastTimer.Stop(); };
            // Reloads from the store whenever the window gains focus, keeping the selection by id;
            // skipped while editing so the form is not reset.
            Window.Activated += delegate { if (!editing) TryRefresh(selected == null ? null : selected.Id); };
            UpdateDate();
            Refresh(null);
            SetNav();
        }

        /// <summary>
        /// A name that is missing yields null, while an element of a different type makes the typed
        /// helpers throw InvalidCastException.
        /// </summary>
        private FrameworkElement E(string name) { return (FrameworkElement)Window.FindName(name); }
        private TextBlock T(string name) { return (TextBlock)E(name); }
        private TextBox X(string name) { return (TextBox)E(name); }
        private Button B(string name) { return (Button)E(name); }
        private ListBox L { get { return (ListBox)E("TaskList"); } }
        private DatePicker D(string name) { return (DatePicker)E(name); }

        private void UpdateDate() { T("DateCaption").Text = DateTime.Today.ToString(UiText.DatePattern("yyyy年M月d日  dddd"), UiText.Culture); }
        /// <summary>
        /// An open task belongs to today when its planned or due date is today or earlier, so
        /// overdue work stays in view. Ordinal comparison of yyyy-MM-dd strings matches date order
        /// because the fields are fixed-width and most significant first.
        /// </summary>
        private bool IsToday(Todo t)
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd");
            return !t.Done && ((t.Planned != null && string.CompareOrdinal(t.Planned, today) <= 0) || (t.Due != null && string.CompareOrdinal(t.Due, today) <= 0));
        }
        /// <summary>
        /// Highlights the button whose filter matches; any filter value other than the three named
        /// ones gets the "all" heading and subtitle.
        /// </summary>
        private void SetNav()
        {
            string[] buttons = { "NavAll", "NavToday", "NavUnplanned", "NavCompleted" };
            string[] filters = { "all", "today", "unplanned", "completed" };
            for (int i = 0; i < buttons.Length; i++)
            {
                B(buttons[i]).Background = filter == filters[i] ? UiTheme.Brush("#E8EFFF") : Brushes.Transparent;
                B(buttons[i]).Foreground = filter == filters[i] ? blue : ink;
            }
            T("ViewTitle").Text = filter == "today" ? "今天要做" : filter == "unplanned" ? UiText.T("未安排") : filter == "completed" ? "已完成" : "我的待办";
            T("ViewSubtitle").Text = filter == "today" ? "把注意力留给今天，也别漏掉逾期的事情。" : filter == "unplanned" ? "先记下来，准备好时再安排日期。" : filter == "completed" ? "每一个完成，都是向前的一步。" : "把事情记下来，让每一步都清楚。";
        }
        /// <summary>
        /// Clearing Search here already redraws the list once before TryRefresh reloads from the
        /// store.
        /// </summary>
        private void Navigate(string next)
        {
            if (!ConfirmLeave()) return;
            filter = next;
            editing = false;
            dirty = false;
            selected = null;
            X("Search").Text = "";
            SetNav();
            TryRefresh(null);
        }
        /// <summary>
        /// Reloads every task and recomputes the four counters. With an id it reselects that task,
        /// giving null if it no longer exists; without one it clears the selection unless a draft
        /// is open. Store exceptions propagate, and TryRefresh is the wrapper that catches them.
        /// </summary>
        private void Refresh(string selectId)
        {
            all = store.All();
            T("CountAll").Text = all.Count(t => !t.Done).ToString();
            T("CountCompleted").Text = all.Count(t => t.Done).ToString();
            T("CountToday").Text = all.Count(IsToday).ToString();
            T("CountUnplanned").Text = all.Count(t => !t.Done && t.Planned == null && t.Due == null).ToString();
            if (selectId != null) selected = all.Find(t => t.Id == selectId);
            else if (!editing) selected = null;
            RefreshListOnly();
            RenderDetails();
            // Reached only when loading succeeded, so it replaces any earlier failure text.
            T("StorageStatus").Text = "● 本机保存 · 离线可用";
        }
        private void TryRefresh(string selectId)
        {
            try { Refresh(selectId); refreshFailed = false; }
            catch (Exception ex)
            {
                T("StorageStatus").Text = "数据暂时未刷新";
                // The dialog is shown once per run of failures; closing it reactivates the window.
                if (refreshFailed) return;
                refreshFailed = true;
                DotoDialog.Show(Window, ex.Message, "读取失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// The completed view shows done tasks and every other view shows open ones, with today and
        /// unplanned adding their own tests. Search matches title or notes case-insensitively.
        /// Sorting puts overdue rows first, then planned date ascending, with unplanned rows last
        /// because "9999" sorts after the stored date strings, then newest created first.
        /// </summary>
        private void RefreshListOnly()
        {
            if (all == null) return;
            string q = X("Search").Text.Trim();
            List<Todo> rows = all
                .Where(t => filter == "completed" ? t.Done : !t.Done)
                .Where(t => filter != "today" || IsToday(t))
                .Where(t => filter != "unplanned" || (t.Planned == null && t.Due == null))
                .Where(t => q.Length == 0 || t.Title.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || t.Notes.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(t => t.Overdue).ThenBy(t => t.Planned ?? "9999").ThenByDescending(t => t.Created).ToList();
            refreshing = true;
            L.ItemsSource = rows;
            // Selection is matched by id; if the selected task is filtered out the list shows no
            // selection while the detail pane keeps showing it.
            L.SelectedItem = selected == null ? null : rows.Find(t => t.Id == selected.Id);
            refreshing = false;
            E("EmptyList").Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            T("EmptyTitle").Text = q.Length > 0 ? UiText.T("没有匹配的待办") : filter == "completed" ? "完成的事情，会留在这里" : filter == "today" ? "今天暂时没有安排" : filter == "unplanned" ? "暂时没有未安排的事情" : "从一件小事开始";
            T("EmptyHint").Text = q.Length > 0 ? UiText.T("试试其他关键词，或清空搜索。") : filter == "completed" ? "完成一条待办后，可以在这里回看或重新打开。" : "在上方记下待办，或点击「新建待办」。";
            T("ListCaption").Text = (filter == "completed" ? "已完成" : "待处理") + "  ·  " + rows.Count + " 项";
        }
        private void SelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (refreshing) return;
            Todo next = L.SelectedItem as Todo;
            if (next == null) return;
            // When the user keeps editing, the previous item is reselected under the refreshing
            // guard so this handler does not run a second time.
            if (!ConfirmLeave()) { refreshing = true; L.SelectedItem = selected; refreshing = false; return; }
            selected = next; editing = false; dirty = false; RenderDetails();
        }
        /// <summary>
        /// Recomputes dirty by comparing the form with the stored task, or with empty text and null
        /// dates for a new draft, so typing a change and reverting it clears the flag. Unreadable
        /// date text makes DateValue throw, and that counts as dirty.
        /// </summary>
        private void MarkDirty()
        {
            if (!editing || filling) return;
            try
            {
                dirty = X("EditTitle").Text != (selected == null ? "" : selected.Title)
                    || X("EditNotes").Text != (selected == null ? "" : selected.Notes)
                    || DateValue(D("EditPlanned")) != (selected == null ? null : selected.Planned)
                    || DateValue(D("EditDue")) != (selected == null ? null : selected.Due);
            }
            catch { dirty = true; }
            E("DirtyLabel").Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
            E("EditError").Visibility = Visibility.Collapsed;
        }
        private bool ConfirmLeave()
        {
            if (!editing || !dirty) return true;
            if (confirmDiscard != null) return confirmDiscard();
            return DotoDialog.Show(Window, "本次修改尚未保存。要放弃修改并继续吗？\n选择“取消”可返回继续编辑。", "未保存的修改", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }
        /// <summary>
        /// Each new draft gets a fresh id, so a retried save of this draft reuses it but a later
        /// draft does not.
        /// </summary>
        private void NewDraft()
        {
            if (!ConfirmLeave()) return;
            selected = null; creationId = Guid.NewGuid().ToString("N"); editing = true; dirty = false; RenderDetails(); X("EditTitle").Focus();
        }
        private void BeginEdit()
        {
            if (selected == null) return;
            editing = true; dirty = false; RenderDetails(); X("EditTitle").Focus();
        }
        /// <summary>
        /// Shows exactly one of the empty, read-only and edit panes and fills it; filling keeps
        /// MarkDirty from reacting to these writes.
        /// </summary>
        private void RenderDetails()
        {
            filling = true;
            try
            {
                E("DetailEmpty").Visibility = !editing && selected == null ? Visibility.Visible : Visibility.Collapsed;
                E("DetailView").Visibility = !editing && selected != null ? Visibility.Visible : Visibility.Collapsed;
                E("DetailEdit").Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
                E("ViewActions").Visibility = !editing && selected != null ? Visibility.Visible : Visibility.Collapsed;
                E("EditActions").Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
                E("DirtyLabel").Visibility = dirty ? Visibility.Visible : Visibility.Collapsed;
                E("EditError").Visibility = Visibility.Collapsed;
                T("DetailHeading").Text = editing ? (selected == null ? UiText.T("新建待办") : UiText.T("编辑待办")) : UiText.T("待办详情");
                if (editing)
                {
                    X("EditTitle").Text = selected == null ? "" : selected.Title;
                    X("EditNotes").Text = selected == null ? "" : selected.Notes;
                    // Stored dates use the exact yyyy-MM-dd form. The pickers get both
                    // SelectedDate and Text, so their text shows the stored string.
                    D("EditPlanned").SelectedDate = selected == null || selected.Planned == null ? (DateTime?)null : DateTime.ParseExact(selected.Planned, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    D("EditDue").SelectedDate = selected == null || selected.Due == null ? (DateTime?)null : DateTime.ParseExact(selected.Due, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                    D("EditPlanned").Text = selected == null ? "" : selected.Planned ?? "";
                    D("EditDue").Text = selected == null ? "" : selected.Due ?? "";
                    B("SaveButton").Content = selected == null ? "保存待办" : UiText.T("保存修改");
                }
                else if (selected != null)
                {
                    T("ReadTitle").Text = selected.Title;
                    T("ReadNotes").Text = string.IsNullOrWhiteSpace(selected.Notes) ? "暂无补充说明。" : selected.Notes;
                    T("ReadStatus").Text = selected.Done ? "已完成" : selected.Overdue ? "待处理 · 已逾期" : "待处理";
                    T("ReadPlanned").Text = selected.Planned == null ? UiText.T("未安排") : selected.Planned + "  ·  " + Todo.Friendly(selected.Planned);
                    T("ReadDue").Text = selected.Due == null ? UiText.T("未设置") : selected.Due + "  ·  " + Todo.Friendly(selected.Due);
                    B("CompleteButton").Content = selected.Done ? UiText.T("重新打开") : UiText.T("完成待办");
                    // Updated and Completed are round-trip timestamps shown in local time;
                    // Completed is parsed only for done tasks.
                    T("ReadUpdated").Text = "更新于 " + DateTime.Parse(selected.Updated, null, DateTimeStyles.RoundtripKind).ToLocalTime().ToString(UiText.DatePattern("M月d日 HH:mm"), UiText.Culture) + (selected.Done ? "\n完成于 " + DateTime.Parse(selected.Completed, null, DateTimeStyles.RoundtripKind).ToLocalTime().ToString(UiText.DatePattern("M月d日 HH:mm"), UiText.Culture) : "");
                }
            }
            finally { filling = false; }
        }
        private void QuickCreate()
        {
            if (saving) return;
            string title = X("QuickTitle").Text;
            // A blank title stops before ConfirmLeave, so an empty box never triggers the discard
            // prompt.
            if (string.IsNullOrWhiteSpace(title)) { T("QuickError").Text = "先写下要做的事，再添加。"; E("QuickError").Visibility = Visibility.Visible; X("QuickTitle").Focus(); return; }
            if (!ConfirmLeave()) return;
            saving = true;
            B("QuickAdd").IsEnabled = false;
            try
            {
                // A failed attempt keeps its id, so pressing add again with the same text sends
                // the same id to store.Create.
                if (quickCreationId == null) quickCreationId = Guid.NewGuid().ToString("N");
                Todo todo = store.Create(quickCreationId, title, "", null, null);
                quickCreationId = null;
                editing = false;
                dirty = false;
                // Switches to the all view with search cleared so the new task is both listed and
                // selected.
                filter = "all";
                SetNav();
                X("Search").Text = "";
                X("QuickTitle").Text = "";
                Refresh(todo.Id);
                ShowToast("已保存，可在「未安排」中找到", null);
                X("QuickTitle").Focus();
            }
            catch (Exception ex)
            {
                T("QuickError").Text = ex.Message;
                E("QuickError").Visibility = Visibility.Visible;
            }
            finally
            {
                saving = false;
                B("QuickAdd").IsEnabled = true;
            }
        }
        /// <summary>
        /// Returns null for blank text, otherwise the date reformatted as yyyy-MM-dd after parsing
        /// with the zh-CN culture. Unparseable text throws ArgumentException, which SaveDraft shows
        /// as an edit error.
        /// </summary>
        private static string DateValue(DatePicker picker)
        {
            if (string.IsNullOrWhiteSpace(picker.Text)) return null;
            DateTime value;
            if (!DateTime.TryParse(picker.Text, CultureInfo.GetCultureInfo("zh-CN"), DateTimeStyles.None, out value))
                throw new ArgumentException("日期无效，请重新选择，或清空日期。");
            return value.ToString("yyyy-MM-dd");
        }
        private void SaveDraft()
        {
            if (saving || !editing) return;
            saving = true;
            B("SaveButton").IsEnabled = false;
            try
            {
            string planned = DateValue(D("EditPlanned"));
            string due = DateValue(D("EditDue"));
            // A planned date after the due date needs a Yes to continue; any other answer returns
            // with editing still on, and the finally re-enables Save.
            if (planned != null && due != null && string.CompareOrdinal(planned, due) > 0 && DotoDialog.Show(Window, "计划日期晚于截止日期，仍按这个安排保存吗？", "确认日期安排", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // A null selection means a new draft created under creationId; otherwise the selected
            // task is updated.
            Todo saved = selected == null ? store.Create(creationId, X("EditTitle").Text, X("EditNotes").Text, planned, due) : store.Update(selected, X("EditTitle").Text, X("EditNotes").Text, planned, due);
            // A saved task that is done switches the view to completed so it stays visible and
            // selected.
            editing = false; dirty = false; filter = saved.Done ? "completed" : "all"; SetNav(); X("Search").Text = ""; Refresh(saved.Id); ShowToast(UiText.T("已保存"), null);
            }
            catch (Exception ex) { ShowEditError(ex.Message); }
            finally { saving = false; B("SaveButton").IsEnabled = true; }
        }
        private void ShowEditError(string message) { T("EditError").Text = message; E("EditError").Visibility = Visibility.Visible; }
        /// <summary>
        /// The toast is given the changed task, so Undo can flip that same task back.
        /// </summary>
        private void ChangeDone(Todo item)
        {
            if (item == null) return;
            // Ignored while a save is running, and refused if the user keeps unsaved edits.
            if (saving || !ConfirmLeave()) return;
            try
            {
                Todo changed = store.SetDone(item, !item.Done);
                editing = false;
                dirty = false;
                Refresh(changed.Id);
                ShowToast(changed.Done ? "已完成，记录已保存到「已完成」" : "已重新打开，可在「全部待办」中查看", changed);
            }
            catch (Exception ex) { DotoDialog.Show(Window, ex.Message, "状态未更改", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        private void Undo()
        {
            if (undoTask == null || !ConfirmLeave()) return;
            try
            {
                // undoTask holds the task returned by the earlier SetDone, so negating its Done
                // restores the state from before that change.
                Todo restored = store.SetDone(undoTask, !undoTask.Done);
                undoTask = null;
                editing = false;
                dirty = false;
                // The view follows the restored state so the task remains visible.
                filter = restored.Done ? "completed" : "all";
                SetNav();
                Refresh(restored.Id);
                ShowToast("已撤销刚才的状态变化", null);
            }
            catch (Exception ex) { DotoDialog.Show(Window, ex.Message, "无法撤销", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
        private void ShowToast(string text, Todo undo)
        {
            // Stopping first restarts the countdown, and a new toast replaces any pending undo
            // target.
            toastTimer.Stop(); undoTask = undo; T("ToastText").Text = text; E("UndoButton").Visibility = undo == null ? Visibility.Collapsed : Visibility.Visible; E("Toast").Visibility = Visibility.Visible;
            // Toasts with an undo button stay 10 seconds and plain ones 4 seconds.
            toastTimer.Interval = TimeSpan.FromSeconds(undo == null ? 4 : 10); toastTimer.Start();
        }
    }
}
