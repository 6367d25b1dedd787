/*
 * Holds the state types nested in the shell: a view state with the current page, filters and
 * calendar position, and plain records for list rows, week-schedule drags, calendar cells and
 * assistant replies. It also holds the types for files attached to the assistant input and for
 * project-file picking. Most of them only carry fields. LocalAttachment turns its read result into
 * input parts, and ProjectFileSelection pairs a file with its scope. ProjectFilePicker keeps its
 * controls, status flags and loaded snapshot and catalog together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;

namespace Misavex;

public sealed partial class P1Shell {
    sealed partial class ViewState {
        public string Page = "today", State="当前", Query="", TaskView="month", CalendarType="all";
        /// <summary>
        /// Both calendar fields are set from WorkTime.Now when a ViewState is built, so a new
        /// instance opens on the month and day it was created.
        /// </summary>
        public DateTime CalendarMonth = MonthCalendar.First(WorkTime.Now), CalendarDay = WorkTime.Now.Date;
        public string Range = "全部会议"; public DateTime Day = WorkTime.Now.Date; public bool FollowToday = true;
        public string SearchKind="", ReminderState="all"; public Dictionary<string,int> SearchLimits=new();
    }
    sealed class Row { public string Kind,Id,Title,Meta,Note; }
    sealed class WeekChange {
        public Button Button; public WeekEntry Entry; public Todo Task; public Meeting Meeting;
        /// <summary>
        /// Original and Proposed hold two schedules for the same entry, the one before the change
        /// and the one being proposed.
        /// </summary>
        public Dictionary<string,long> Linked; public WeekSchedule Original,Proposed;
        public WeekDragMode Mode; public Point Down; public bool Dragged; }
    sealed class CalendarCell {
        public Border Outer; public StackPanel Items; public Button More;
        public List<Button> Events=new(); }
    sealed class ProjectFollowSettingsControls {
        public CheckBox InApp,System; public Cloud.ProjectFollowPreferences Saved;
        /// <summary>
        /// Changed is false while Saved is null. Otherwise it is true when either checkbox differs
        /// from the saved flag, and an unchecked or indeterminate box counts as false. For example,
        /// with saved in_app true and InApp unchecked, Changed is true.
        /// </summary>
        public bool Changed=>Saved!=null&&(Saved.in_app!=(InApp.IsChecked==true)||Saved.system_notice!=(System.IsChecked==true)); }
    sealed class MiloReplyRow { public StackPanel Answer; public Border Avatar; public TextBlock Name; }
    sealed class LocalAttachment {
        public string path,name; public CancellationTokenSource reading; public AssistantFileRead data;
        public AssistantProjectFile projectFile; public string projectScope,projectStatus; public long projectRevision;
        public bool fetching,projectUnavailable,includeTextPages; public HashSet<string> sheets;
        public IEnumerable<AssistantInputPart> Parts {
            get {
                // A missing read result or one with an error yields no parts at all.
                if (data==null||data.error!=null) return Enumerable.Empty<AssistantInputPart>();
                // Only sheets whose name is in the selected set contribute parts, kept in the read
                // order. The sheets set must be non-null whenever the read result has sheets.
                if (data.sheets!=null) return data.sheets.Where(s=>sheets.Contains(s.name)).SelectMany(s=>s.parts);
                return data.parts; } } }
    sealed class AttachmentRetry { public string message,id,skillId; }
    sealed class ProjectFileSelection {
        public readonly AssistantProjectFile File; public readonly string Scope;
        public ProjectFileSelection(AssistantProjectFile file,string scope) { File=file; Scope=scope; } }
    sealed class ProjectAttachmentFailure : Exception {
        public ProjectAttachmentFailure(string message) : base(message) {} }
    sealed partial class ProjectFilePicker {
        public readonly string Account,Thread,Device;
        public readonly int DraftSelectionStart,DraftSelectionLength;
        readonly P1Shell owner;
        readonly Grid overlay,body;
        readonly Border surface,rail;
        readonly Grid content;
        readonly TextBox projectSearch,fileSearch;
        readonly ListBox projectList,fileList;
        readonly Button scopeButton,selectedButton,addButton,emptyAction;
        readonly TextBlock scopeLabel,resultCount,summary,issue,emptyTitle,emptyHint,updatedLabel,noProjects;
        readonly StackPanel empty;
        bool selectedView,compact,scopeOpen,updating,online,loadError;
        /// <summary>
        /// These setters are private, so only the picker's own code replaces the snapshot, catalog,
        /// scope or Busy flag.
        /// </summary>
        public Cloud.Snapshot Snapshot { get; private set; }
        public AssistantProjectFileCatalog Catalog { get; private set; }
        public string Scope { get; private set; }
        public bool Busy { get; private set; }
        public CancellationToken CancelToken=>lifetime.Token;
    }
}
