/*
 * Builds WPF pickers for choosing one entry from a list by search, a time of day, a date, and a
 * date with an optional time. SearchChoiceBox reuses the ComboBox template but swaps its option
 * list for a search box and a result list. Each query is filtered against the box's own items plus
 * extra text looked up by each item's Tag, and a result is committed by click or Enter.
 * PersonComboBox only supplies that extra text and the result labels from people. SchedulePicker
 * combines a date box, an hour/minute clock and an all-day check box, and reads back string
 * values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace Misavex {
    /// <summary>
    /// Items must be ComboBoxItem instances, because Filter casts every entry. Each item's Tag,
    /// converted to a string, is the key into the search text and label dictionaries.
    /// </summary>
    internal class SearchChoiceBox : ComboBox {
        /// <summary>
        /// Extra searchable text per item key, appended to the item's own content when filtering.
        /// </summary>
        private IDictionary<string, string> searchData = new Dictionary<string, string>();
        /// <summary>
        /// Label shown in the result list per item key; an item without one shows its Content.
        /// </summary>
        private IDictionary<string, string> resultLabels = new Dictionary<string, string>();
        /// <summary>
        /// Must be set before the template is applied, because OnApplyTemplate picks the inline or
        /// popup template parts from it.
        /// </summary>
        internal bool InlineSearch;
        /// <summary>
        /// Read only in OnApplyTemplate, so changes made after the template is applied are not
        /// shown.
        /// </summary>
        internal string SearchHint = UiText.T("输入关键词搜索"), EmptyText = UiText.T("没有匹配的记录，试试其他关键词");
        internal TextBox SearchBox;
        internal ListBox SearchResults;
        internal TextBlock EmptyMessage;
        private TextBlock hint;
        private Button clear;
        /// <summary>
        /// composing is true while an IME composition is in progress. syncing makes TextChanged
        /// ignore text written by code. openingWithQuery tells BeginSearch that typing opened the
        /// drop-down, so the query is kept.
        /// </summary>
        private bool composing, syncing, openingWithQuery;
        private string query = "";
        internal SearchChoiceBox() {
            // Uses the shared ComboBox style so this subclass gets the template containing the
            // PART_ elements.
            SetResourceReference(StyleProperty, typeof(ComboBox));
            // Built-in text search is off so that typing does not jump the selection behind the
            // search box.
            IsTextSearchEnabled = false;
            DropDownOpened += (s, e) => BeginSearch();
            DropDownClosed += (s, e) => RestoreSelectionText();
        }
        internal void SetSearchData(IDictionary<string, string> data, IDictionary<string, string> labels = null) {
            // Null becomes an empty dictionary so Filter's lookups never touch null.
            searchData = data ?? new Dictionary<string, string>();
            resultLabels = labels ?? new Dictionary<string, string>();
        }
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();
            SearchBox = GetTemplateChild(InlineSearch ? "PART_InlineQuery" : "PART_PersonQuery") as TextBox;
            SearchResults = GetTemplateChild("PART_PersonResults") as ListBox;
            EmptyMessage = GetTemplateChild("PART_PersonEmpty") as TextBlock;
            hint = GetTemplateChild(InlineSearch ? "PART_InlineHint" : "PART_PersonHint") as TextBlock;
            clear = GetTemplateChild("PART_PersonClear") as Button;
            // Without these two parts the control stays an ordinary ComboBox and none of the
            // search wiring happens.
            if (SearchBox == null || SearchResults == null) return;
            ((FrameworkElement)GetTemplateChild("PART_StandardOptions")).Visibility = Visibility.Collapsed;
            ((FrameworkElement)GetTemplateChild("PART_PersonPanel")).Visibility = Visibility.Visible;
            ((FrameworkElement)GetTemplateChild("PopupChrome")).MinWidth = 320;
            ((FrameworkElement)GetTemplateChild("PART_InlineSearch")).Visibility = InlineSearch ? Visibility.Visible : Visibility.Collapsed;
            ((FrameworkElement)GetTemplateChild("PART_ChoiceLabel")).Visibility = InlineSearch ? Visibility.Collapsed : Visibility.Visible;
            ((FrameworkElement)GetTemplateChild("PART_PopupSearch")).Visibility = InlineSearch ? Visibility.Collapsed : Visibility.Visible;
            hint.Text = SearchHint; EmptyMessage.Text = EmptyText;
            // Accessible names prefix the control's own automation name, so that name has to be
            // set before the template is applied.
            AutomationProperties.SetName(SearchBox, AutomationProperties.GetName(this) + "：" + SearchHint);
            AutomationProperties.SetName(SearchResults, AutomationProperties.GetName(this) + UiText.T("：搜索结果"));
            SearchBox.ToolTip = SearchHint + UiText.T("；选择结果后生效");
            // In inline mode, typing while the box is closed opens it with openingWithQuery set,
            // so BeginSearch keeps the typed text instead of resetting it.
            SearchBox.TextChanged += (s, e) => { if (syncing) { e.Handled = true; return; } query = SearchBox.Text; if (InlineSearch && !IsDropDownOpen && IsLoaded) { openingWithQuery = true; IsDropDownOpen = true; openingWithQuery = false; } Filter(); e.Handled = true; };
            if (InlineSearch) {
                SearchBox.PreviewMouseLeftButtonDown += (s, e) => {
                    // On the first click into an unfocused inline box the event is handled, so
                    // placing the caret does not undo the select-all.
                    if (!SearchBox.IsKeyboardFocusWithin) { e.Handled = true; SearchBox.Focus(); SearchBox.SelectAll(); }
                    if (!IsDropDownOpen) IsDropDownOpen = true;
                };
                SearchBox.GotKeyboardFocus += (s, e) => { if (!IsDropDownOpen) { IsDropDownOpen = true; SearchBox.SelectAll(); } };
            }
            // These two handlers track IME composition, so OnPreviewKeyDown leaves Enter and the
            // arrow keys to the IME mid-composition.
            TextCompositionManager.AddPreviewTextInputStartHandler(SearchBox, (s, e) => composing = true);
            TextCompositionManager.AddPreviewTextInputHandler(SearchBox, (s, e) => composing = false);
            clear.Click += (s, e) => { SearchBox.Clear(); SearchBox.Focus(); e.Handled = true; };
            // Moving the highlight in the result list only picks a candidate and must not count as
            // this box's selection, so it is marked handled.
            SearchResults.SelectionChanged += (s, e) => e.Handled = true;
            SearchResults.PreviewMouseLeftButtonUp += (s, e) => {
                // Maps the clicked element to its row container. Clicks that hit no row give null
                // and are ignored.
                ListBoxItem row = ItemsControl.ContainerFromElement(SearchResults, e.OriginalSource as DependencyObject) as ListBoxItem;
                if (row == null) return;
                Result result = SearchResults.ItemContainerGenerator.ItemFromContainer(row) as Result;
                if (result != null) { e.Handled = true; Commit(result); }
            };
            RestoreSelectionText();
        }
        /// <summary>
        /// Unless typing opened the box, the query resets: inline mode shows the current
        /// selection's text and popup mode clears the box, so Filter lists every item. Focus is
        /// deferred to Input priority and applied only if the box is still open.
        /// </summary>
        private void BeginSearch() { if (SearchBox == null) return; composing = false; bool selectAll = !openingWithQuery; if (!openingWithQuery) { query = ""; if (InlineSearch) RestoreSelectionText(); else SearchBox.Clear(); } Filter(); Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => { if(IsDropDownOpen){SearchBox.Focus(); if(selectAll)SearchBox.SelectAll();} })); }
        private void RestoreSelectionText() {
            if (!InlineSearch || SearchBox == null) return;
            // syncing is raised around the programmatic text change so TextChanged does not treat
            // it as a new query.
            query = ""; composing = false; syncing = true;
            ComboBoxItem selected = SelectedItem as ComboBoxItem;
            SearchBox.Text = selected == null ? "" : Convert.ToString(selected.Content); SearchBox.CaretIndex = 0; syncing = false;
            UpdateHint();
        }
        /// <summary>
        /// Reacts only to this box's own selection changes, not to SelectionChanged events raised
        /// by elements inside the template.
        /// </summary>
        protected override void OnSelectionChanged(SelectionChangedEventArgs e) { if (ReferenceEquals(e.Source, this) || e.Source == null) RestoreSelectionText(); base.OnSelectionChanged(e); }
        private void Filter() {
            // A null separator splits on whitespace, and every term must appear
            // case-insensitively. For example, "li sales" matches "Li Wei" whose extra text
            // contains "Sales", but not one whose extra text has only "Finance". An empty query
            // gives no terms, and All over no terms is true, so every item is listed.
            string[] terms = query.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            List<Result> rows = new List<Result>();
            foreach (ComboBoxItem item in Items) {
                // An item with no Tag converts to an empty-string key.
                string searchable = Convert.ToString(item.Content), key = Convert.ToString(item.Tag), text, label;
                if (searchData.TryGetValue(key, out text)) searchable += " " + text;
                label = resultLabels.TryGetValue(key, out label) ? label : Convert.ToString(item.Content);
                if (terms.All(term => searchable.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)) rows.Add(new Result { Item = item, Label = label });
            }
            SearchResults.ItemsSource = rows;
            // Highlights the current selection if it still matches, otherwise the first row, so
            // Enter has a candidate.
            SearchResults.SelectedItem = rows.FirstOrDefault(r => r.Item == SelectedItem) ?? rows.FirstOrDefault();
            if (SearchResults.SelectedItem != null) SearchResults.ScrollIntoView(SearchResults.SelectedItem);
            EmptyMessage.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateHint();
        }
        /// <summary>
        /// The clear button appears only in popup mode and only when there is text.
        /// </summary>
        private void UpdateHint() { if (hint != null) hint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; if (clear != null) clear.Visibility = SearchBox.Text.Length == 0 || InlineSearch ? Visibility.Collapsed : Visibility.Visible; }
        /// <summary>
        /// ToString returns Label, so the result list shows the label without an item template.
        /// </summary>
        internal sealed class Result { internal ComboBoxItem Item; public string Label { get; set; } public override string ToString() { return Label; } }
        /// <summary>
        /// Ignores null, for example Enter with no rows, and items no longer in Items. Setting
        /// SelectedItem last triggers OnSelectionChanged, which rewrites the inline text.
        /// </summary>
        internal void Commit(Result result) { if (result == null || !Items.Contains(result.Item)) return; IsDropDownOpen = false; Focus(); SelectedItem = result.Item; }
        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            if (IsDropDownOpen && SearchBox != null) {
                if (composing || e.Key == Key.ImeProcessed) return;
                if (e.Key == Key.Escape) { IsDropDownOpen = false; Focus(); e.Handled = true; return; }
                if (e.Key == Key.Enter) { Commit(SearchResults.SelectedItem as Result); e.Handled = true; return; }
                // The index is clamped to the list. With 5 rows at index 4, Down stays at 4; with
                // no highlight (-1), Up gives max(0, -2) = 0.
                if (e.Key == Key.Down || e.Key == Key.Up) { int count = SearchResults.Items.Count; if (count > 0) { SearchResults.SelectedIndex = Math.Max(0, Math.Min(count - 1, SearchResults.SelectedIndex + (e.Key == Key.Down ? 1 : -1))); SearchResults.ScrollIntoView(SearchResults.SelectedItem); } e.Handled = true; return; }
                // Closes the box, then moves focus from the box itself; Shift reverses the
                // direction.
                if (e.Key == Key.Tab) { IsDropDownOpen = false; Focus(); MoveFocus(new TraversalRequest((Keyboard.Modifiers & ModifierKeys.Shift) == 0 ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous)); e.Handled = true; return; }
            }
            base.OnPreviewKeyDown(e);
        }
        /// <summary>
        /// While the drop-down is open, the base ComboBox key handling is skipped so it cannot
        /// change the selection underneath the search.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) { if (!IsDropDownOpen) base.OnKeyDown(e); }
    }

    // 人员选择统一使用同一套搜索框架，避免每个页面各自处理候选人与已选状态。
    internal sealed class PersonComboBox : SearchChoiceBox {
        /// <summary>
        /// Texts are set in the constructor so they are in place before OnApplyTemplate reads them.
        /// </summary>
        internal PersonComboBox() { SearchHint = UiText.T("搜索姓名、公司或部门"); EmptyText = UiText.T("没有匹配的人员，试试其他关键词"); }
        /// <summary>
        /// Keys are person Ids, which must match the items' Tags; a duplicate Id makes ToDictionary
        /// throw. The label adds " · " and the department only when the department is not blank.
        /// </summary>
        internal void SetPeople(IEnumerable<Person> source) { List<Person> people = source.ToList(); SetSearchData(people.ToDictionary(p => p.Id, p => string.Join(" ", p.Display, p.Name, p.Organization, p.Department)), people.ToDictionary(p => p.Id, p => p.Display + (string.IsNullOrWhiteSpace(p.Department) ? "" : " · " + p.Department))); }
    }

    // 用两个数字下拉框组成“时:分”选择器。
    internal sealed class ClockPicker : StackPanel {
        /// <summary>
        /// Items run 00–23 and 00–59, so each SelectedIndex equals the hour or minute value.
        /// </summary>
        public readonly ComboBox Hour, Minute;
        public ClockPicker(string label, DateTime value) {
            Orientation = Orientation.Horizontal;
            Hour = Part(label + UiText.T(" 小时"), 24, value.Hour);
            Minute = Part(label + UiText.T(" 分钟"), 60, value.Minute);
            Children.Add(Hour);
            Children.Add(new TextBlock { Text = ":", FontSize = 14, Width = 16, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            Children.Add(Minute);
        }
        private static ComboBox Part(string label, int count, int selected) {
            ComboBox box = new ComboBox { Tag="clock", Width = 76, Height = 40, IsEditable = false, IsTextSearchEnabled = true, SelectedIndex = selected, ToolTip = label };
            AutomationProperties.SetName(box, label);
            box.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "ClockChoice");
            for (int i = 0; i < count; i++) box.Items.Add(i.ToString("00", CultureInfo.InvariantCulture));
            // The index is applied again now that the list it points into has been filled.
            box.SelectedIndex = selected;
            return box;
        }
        /// <summary>
        /// Built from the indexes, so hour 9 and minute 5 give "09:05".
        /// </summary>
        public string Text { get { int h = Hour.SelectedIndex; return h.ToString("00", CultureInfo.InvariantCulture) + ":" + Minute.SelectedIndex.ToString("00", CultureInfo.InvariantCulture); } }
    }

    // 统一为日期框补齐无障碍名称，避免读屏只读到“日期选择器”。
    internal static class DateControl {
        public static DatePicker Create(string label, DateTime? date) {
            DatePicker picker = new DatePicker { Width = 164, SelectedDate = date, SelectedDateFormat = DatePickerFormat.Short, Margin = new Thickness(0, 0, 12, 0) };
            // The language comes from a resource so the short date format follows the UI culture.
            picker.SetResourceReference(FrameworkElement.LanguageProperty, "UiTextCulture");
            AutomationProperties.SetName(picker, label + UiText.T(" 日期"));
            // Unparseable typed text does not throw.
            picker.DateValidationError += (sender, e) => e.ThrowException = false;
            return picker;
        }
    }

    internal sealed class SchedulePicker : WrapPanel {
        public readonly DatePicker Date;
        public readonly ClockPicker Clock;
        public readonly CheckBox AllDay;
        public SchedulePicker(string label, string date, string time) {
            // The date must be exactly yyyy-MM-dd; null or empty means no date, and other text
            // makes ParseExact throw.
            Date = DateControl.Create(label, string.IsNullOrEmpty(date) ? (DateTime?)null : DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            // With no time given, the clock starts at WorkTime.Now; otherwise the time must be
            // HH:mm.
            DateTime selected = string.IsNullOrEmpty(time) ? WorkTime.Now : DateTime.ParseExact(time, "HH:mm", CultureInfo.InvariantCulture);
            Clock = new ClockPicker(label, selected) { Margin = new Thickness(0, 0, 12, 0) };
            // Starts checked only when a date is given and time is null; an empty time string
            // leaves it unchecked.
            AllDay = new CheckBox { Content = UiText.T("全天"), IsChecked = date != null && time == null, VerticalAlignment = VerticalAlignment.Center, MinHeight = 40, ToolTip = UiText.T("只保留日期，不指定时刻") };
            AutomationProperties.SetName(AllDay, label + UiText.T(" 全天"));
            Children.Add(Date);
            Children.Add(Clock);
            Children.Add(AllDay);
            Date.SelectedDateChanged += (s, e) => UpdateEnabled();
            AllDay.Checked += (s, e) => UpdateEnabled();
            AllDay.Unchecked += (s, e) => UpdateEnabled();
            UpdateEnabled();
        }
        /// <summary>
        /// All-day needs a date, and the clock is usable only with a date that is not all-day.
        /// </summary>
        private void UpdateEnabled() { AllDay.IsEnabled = Date.SelectedDate.HasValue; Clock.IsEnabled = Date.SelectedDate.HasValue && AllDay.IsChecked != true; }
        public string DateValue { get { return Form.DateValue(Date); } }
        /// <summary>
        /// No date or an all-day date yields a null time.
        /// </summary>
        public string TimeValue { get { return DateValue == null || AllDay.IsChecked == true ? null : Clock.Text; } }
        /// <summary>
        /// Joins the shown date text, the clock text and the all-day state with "|", so a change to
        /// any part gives a different string.
        /// </summary>
        public string Snapshot { get { return Date.Text + "|" + Clock.Text + "|" + AllDay.IsChecked; } }
    }
}
