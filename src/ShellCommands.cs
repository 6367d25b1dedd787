/*
 * Checks that a drag onto a WPF element carries a single file and reports the result through
 * callbacks the caller supplies. It also provides a command layer whose methods run synchronously
 * against a TaskStore and return tasks that are already complete. AssetFileDrop.Attach wires
 * preview drag handlers that call ReadSingleFile in two places: while the file hovers, to drive
 * the highlight, and on drop, to hand a full path to the select callback. ShellCommands methods
 * are virtual, so a subclass can replace any of them while callers keep awaiting the same
 * signatures. ParentExtensions detaches a child only when its parent is a Panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using System.ComponentModel;
using System.Windows.Markup;
using System.Runtime.CompilerServices;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using Misavex.Cloud;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using CornerRadius = System.Windows.CornerRadius;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using FontFamily = System.Windows.Media.FontFamily;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using Grid = System.Windows.Controls.Grid;
using IDataObject = System.Windows.IDataObject;
using ListBox = System.Windows.Controls.ListBox;
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using ToolTip = System.Windows.Controls.ToolTip;
using UserControl = System.Windows.Controls.UserControl;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DataGrid = System.Windows.Controls.DataGrid;
using Label = System.Windows.Controls.Label;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Orientation = System.Windows.Controls.Orientation;
using Clipboard = System.Windows.Clipboard;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace Misavex {
    /// <summary>
    /// Current is static, so every attached target shares it, and it holds only the last target
    /// that saw a drag enter or move over it.
    /// </summary>
    internal static class AssetFileDrop {
        /// <summary>The target a file is being dragged over, or null.</summary>
        internal static System.Windows.FrameworkElement Current;
        internal static bool HasFileDrop(IDataObject data) {
            // autoConvert is false, so only data already in FileDrop format counts. Any exception
            // from the data object is reported as no file drop instead of escaping the drag
            // handler.
            try { return data != null && data.GetDataPresent(DataFormats.FileDrop, false); } catch { return false; }
        }
        /// <summary>
        /// Each check throws with a message meant for the user, and the callers' catch blocks show
        /// ex.Message for ArgumentException and IOException alike.
        /// </summary>
        internal static string ReadSingleFile(IDataObject data, long maximumBytes) {
            if (!HasFileDrop(data)) throw new ArgumentException(UiText.T("请拖入本机文件或图片。"));
            var paths = data.GetData(DataFormats.FileDrop, false) as string[];
            // A payload that does not convert to string[] and a drop of several files are rejected
            // with the same message.
            if (paths == null || paths.Length != 1) throw new ArgumentException(UiText.T("一次请拖入一个文件或图片，分别填写资料信息。"));
            string source = paths[0];
            if (String.IsNullOrWhiteSpace(source) || !Path.IsPathRooted(source)) throw new ArgumentException(UiText.T("文件路径无效，请重新选择。"));
            // The directory test comes before File.Exists so that a folder gets its own message,
            // not the missing-file one.
            if (Directory.Exists(source)) throw new ArgumentException(UiText.T("请拖入文件或图片；文件夹可通过“本机路径”关联。"));
            if (!File.Exists(source)) throw new IOException(UiText.T("文件不存在或无法访问，请重新选择。"));
            // The limit is shown in whole MiB by integer division. For example, 10,485,760 bytes
            // reads 10 MiB, while 1,000,000 bytes reads 0 MiB. A file of exactly maximumBytes
            // passes.
            if (new FileInfo(source).Length > maximumBytes) throw new ArgumentException(UiText.T("文件超过上传大小限制（") + maximumBytes / 1024 / 1024 + " MiB）。");
            return Path.GetFullPath(source);
        }
        /// <summary>
        /// enabled and maximumBytes are called at each event, so a change made after Attach applies
        /// to the next drag. When activePage is given, it gates both the hover and drop handlers.
        /// </summary>
        internal static void Attach(System.Windows.FrameworkElement target, Func<bool> enabled, Func<long> maximumBytes, Action<string> select, Action<string> error, Action<bool, string> highlight, Func<bool> activePage = null) {
            target.AllowDrop = true;
            DragEventHandler over = delegate(object sender, DragEventArgs e) {
                // && binds tighter than ||, so this reads: the page check exists and fails, or
                // there is no file drop. Either way the event is left unhandled for other
                // handlers.
                if (activePage != null && !activePage() || !HasFileDrop(e.Data)) return;
                // Marking the event handled with Effects None first means every early exit below
                // shows the no-drop cursor.
                e.Handled = true; e.Effects = DragDropEffects.None;
                Current = target;
                // On a disabled target the highlight is cleared and no reason is shown.
                if (!enabled()) { highlight(false, null); return; }
                // The file is fully checked on every drag-over, size included, and a source that
                // does not allow Copy is rejected as well. highlight(true, message) shows the
                // target as active with the reason, while highlight(true, null) marks it
                // droppable.
                try { ReadSingleFile(e.Data, maximumBytes()); if ((e.AllowedEffects & DragDropEffects.Copy) == 0) throw new ArgumentException(UiText.T("此来源不支持复制文件，请先保存到本机再拖入。")); e.Effects = DragDropEffects.Copy; highlight(true, null); }
                catch (Exception ex) { highlight(true, ex.Message); }
            };
            // One handler serves both events, so the state is set as soon as the drag arrives and
            // refreshed while it moves.
            target.PreviewDragEnter += over; target.PreviewDragOver += over;
            // Leaving or dropping ends the drag over this target; these run before the handlers
            // below, so the highlight callbacks already see it.
            target.PreviewDragLeave += delegate { Current = null; };
            target.PreviewDrop += delegate { Current = null; };
            // Leave clears the highlight for every drag, even one this target ignored.
            target.PreviewDragLeave += delegate(object sender, DragEventArgs e) { highlight(false, null); };
            target.PreviewDrop += delegate(object sender, DragEventArgs e) {
                if (activePage != null && !activePage() || !HasFileDrop(e.Data)) return;
                // The highlight is cleared before any checks, so it goes away whether the drop
                // then succeeds or fails.
                e.Handled = true; e.Effects = DragDropEffects.None; highlight(false, null);
                if (!enabled()) return;
                // The checks are repeated at drop time because the file may have changed since the
                // last drag-over. select runs only after all of them pass, and Effects becomes
                // Copy only if select returns without throwing; an exception from select also goes
                // to error.
                try { string path = ReadSingleFile(e.Data, maximumBytes()); if ((e.AllowedEffects & DragDropEffects.Copy) == 0) throw new ArgumentException(UiText.T("此来源不支持复制文件，请先保存到本机再拖入。")); select(path); e.Effects = DragDropEffects.Copy; }
                catch (Exception ex) { error(ex.Message); }
            };
        }
    }

    // 本机项目使用同一接口；远端登录随后替换实现，页面不需知道存储位置。
    internal class ShellCommands {
        /// <summary>
        /// Shared with subclasses; every operation in this class writes to or reads from it
        /// directly.
        /// </summary>
        protected readonly TaskStore store;
        /// <summary>
        /// Because these methods are not async, an exception from the store is thrown at the call
        /// itself instead of being carried inside the returned task.
        /// </summary>
        public virtual Task<LedgerRecord> SaveLedger(LedgerRecord r) { return Task.FromResult(SaveLocal(store, r)); }
        /// <summary>
        /// Dispatches on the runtime type in a fixed order. An Asset is saved through SaveReference
        /// with null kind and id and an empty purpose. Any other subtype, or a null record, falls
        /// through to the ArgumentException.
        /// </summary>
        internal static LedgerRecord SaveLocal(TaskStore s, LedgerRecord r) {
            if (r is Asset) return s.SaveReference((Asset)r, null, null, "");
            if (r is Contract) return s.SaveContract((Contract)r);
            if (r is Budget) return s.SaveBudget((Budget)r);
            if (r is Quote) return s.SaveQuote((Quote)r);
            if (r is Decision) return s.SaveDecision((Decision)r);
            if (r is Payment) return s.SavePayment((Payment)r);
            if (r is Refund) return s.SaveRefund((Refund)r);
            throw new ArgumentException(UiText.T("未知记录类型。"));
        }
        public virtual Task<Asset> AddReference(Asset a, string kind, string id, string purpose) { return Task.FromResult(store.SaveReference(a, kind, id, purpose)); }
        public virtual Task<Asset> ImportAsset(string path, string title, string notes, string kind, string id, string purpose, bool separate, IProgress<string> progress, CancellationToken cancellation) { return Task.FromResult(store.ImportAsset(path, title, notes, kind, id, purpose, separate)); }
        public virtual Task LinkAsset(string asset, string kind, string id, string purpose) { store.LinkAsset(asset, kind, id, purpose); return Task.FromResult(true); }
        public virtual Task UnlinkAsset(AssetLink link) { store.UnlinkAsset(link); return Task.FromResult(true); }
        /// <summary>
        /// Only Asset and Quote are handled: any other record reaches the Quote cast, which throws
        /// InvalidCastException.
        /// </summary>
        public virtual Task DeleteLedger(LedgerRecord r) { if (r is Asset) store.DeleteAsset((Asset)r); else store.DeleteQuote((Quote)r); return Task.FromResult(true); }
        public virtual Task<string> AssetPath(Asset a) { return Task.FromResult(store.AssetPath(a)); }
        internal ShellCommands(TaskStore store) { this.store = store; }
        /// <summary>
        /// Local defaults: the layer is not cloud-backed and is always writable, so RequireWritable
        /// has nothing to enforce and WaitForSave completes at once with true.
        /// </summary>
        public virtual bool IsCloud { get { return false; } }
        public virtual bool Writable { get { return true; } }
        public virtual Task<bool> WaitForSave(string kind, string id) { return Task.FromResult(true); }
        public virtual void RequireWritable() {}
        /// <summary>
        /// null and 0 are the local answers for reminder versions; this class does not check the
        /// expected maps or versions passed to MarkReminders and SetReminderPopups.
        /// </summary>
        public virtual Dictionary<string, long> CaptureReminderVersions(IEnumerable<string> ids) { return null; }
        public virtual long ReminderSettingsVersion { get { return 0; } }
        /// <summary>
        /// Only the action "seen" marks the batch as seen. Every other action sets each reminder to
        /// pending, due at the stamp in at or, when at is null, at WorkTime.Now plus minutes. For
        /// example, minutes 15 makes it due fifteen minutes from now, and the default 0 makes it
        /// due immediately.
        /// </summary>
        public virtual Task MarkReminders(IEnumerable<string> ids, string action, int minutes = 0, string at = null, Dictionary<string,long> expected = null) {
            if (action == "seen") store.MarkReminderBatchSeen(ids);
            else foreach (string id in ids) store.MarkReminder(id, "pending", at ?? WorkTime.Stamp(WorkTime.Now.AddMinutes(minutes)));
            return Task.FromResult(true);
        }
        public virtual Task SetReminderPopups(bool enabled, long expectedVersion = 0) { store.SetReminderPopups(enabled); return Task.FromResult(true); }
        public virtual Task<Todo> Create(string id, string title, string notes, string planned, string due) { return Task.FromResult(store.Create(id, title, notes, planned, due)); }
        public virtual Task<Person> SavePerson(Person p) { return Task.FromResult(store.SavePerson(p)); }
        public virtual Task<Matter> SaveMatter(Matter m) { return Task.FromResult(store.SaveMatter(m)); }
        public virtual Task<Matter> EndMatter(Matter m, bool complete) { return Task.FromResult(store.EndMatter(m, complete)); }
        public virtual Task<Todo> SaveTask(Todo t) { return Task.FromResult(store.SaveTask(t)); }
        public virtual Task<Todo> CreateTaskMeeting(Todo t, Meeting m) { return Task.FromResult(store.CreateTaskMeeting(t, m)); }
        /// <summary>
        /// The linked map is passed to the store unchanged.
        /// </summary>
        public virtual Task RescheduleTask(Todo task, Dictionary<string, long> linked) { store.RescheduleTask(task, linked); return Task.FromResult(true); }
        public virtual Task RescheduleMeeting(Meeting meeting) { store.RescheduleMeeting(meeting); return Task.FromResult(true); }
        public virtual Task<Todo> ChangeStatus(Todo t, string status, string person, string at, string reason) { return Task.FromResult(store.ChangeStatus(t, status, person, at, reason)); }
        public virtual Task<Todo> RecordFollowUp(Todo t, string id, string occurred, string content, bool received, string next) { return Task.FromResult(store.RecordFollowUp(t, id, occurred, content, received, next)); }
        public virtual Task CorrectFollowUp(FollowUp h, string content, string reason) { store.CorrectFollowUp(h, content, reason); return Task.FromResult(true); }
        public virtual Task DeleteTask(Todo t) { store.DeleteTask(t); return Task.FromResult(true); }
        public virtual Task<Project> SaveProject(Project p) { return Task.FromResult(store.SaveProject(p)); }
        public virtual Task<Project> EndProject(Project p, bool complete) { return Task.FromResult(store.EndProject(p, complete)); }
        public virtual Task<Matter> MoveMatter(Matter m, string project) { return Task.FromResult(store.MoveMatter(m, project)); }
        public virtual Task FollowMatter(Matter m, bool followed) { store.FollowMatter(m, followed); return Task.FromResult(true); }
        public virtual Task<Meeting> SaveMeeting(Meeting m) { return Task.FromResult(store.SaveMeeting(m)); }
        public virtual Task<Todo> CreateMeetingTask(Meeting m, Todo t) { return Task.FromResult(store.CreateMeetingTask(m, t)); }
        public virtual Task LinkMeetingTask(Meeting m, Todo t, bool link) { store.LinkMeetingTask(m, t, link); return Task.FromResult(true); }
        public virtual Task SetAttendee(Meeting m, string person, bool present) { store.SetAttendee(m, person, present); return Task.FromResult(true); }
        public virtual Task DeleteProject(Project p) { store.DeleteProject(p); return Task.FromResult(true); }
        public virtual Task DeleteMatter(Matter m) { store.DeleteMatter(m); return Task.FromResult(true); }
        public virtual Task DeletePerson(Person p) { store.DeletePerson(p); return Task.FromResult(true); }
        public virtual Task DeleteMeeting(Meeting m) { store.DeleteMeeting(m); return Task.FromResult(true); }
    }

    internal static class ParentExtensions {
        /// <summary>
        /// A parent that is not a Panel, or a null parent, is left as it is, and the child stays
        /// attached.
        /// </summary>
        public static void RemoveChild(this DependencyObject parent, UIElement child) { Panel panel = parent as Panel; if (panel != null) panel.Children.Remove(child); }
    }
}
