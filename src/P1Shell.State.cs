/*
 * Holds the per-window state that the other partial files of P1Shell read and change. This covers
 * the lists of tasks, matters, meetings, people and projects, the navigation stack, and the
 * controls and timers of each area: layout, reminders, calendar and week, cloud mode, assistant
 * and following. Controls declared readonly with an initializer are created once with the window
 * object and then only reconfigured; the other control fields stay null until assigned. Delegate
 * fields such as RemoteRefresh, ManualRemoteRefresh, RemoteReminderNow and AccountPageVisible are
 * hooks that may be null, and the few members with bodies here fall back to local behaviour when a
 * hook is absent. Many string-keyed sets and dictionaries keep per-id flags or texts, and small
 * nested classes hold the captured state of event handlers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Misavex.Cloud;

namespace Misavex
{
    // The window's state: the fields and properties that the P1Shell files use.
    public sealed partial class P1Shell
    {
        // Window and data
        private readonly Stack<ViewState> back = new Stack<ViewState>();
        private Button backButton;
        private bool closed;
        private P5Host cloudHost;
        private int cloudSearchSerial;
        private ShellCommands commands;
        private Todo current;
        private bool dialogOpen;
        private string focusKind = "matter";
        /// <summary>
        /// The data lists start as empty lists rather than null, but they are not readonly, so each
        /// can be swapped for a new list; any code still holding the old reference keeps seeing the
        /// old contents.
        /// </summary>
        private List<FollowUp> followUps = new List<FollowUp>();
        private bool initialBoundsChecked;
        /// <summary>
        /// Captured once, when the window object is constructed, with the time of day dropped: a
        /// start at 14:30 stores midnight of that day, so comparing it with a later
        /// WorkTime.Now.Date differs only after the date changes.
        /// </summary>
        private DateTime lastDay = WorkTime.Now.Date;
        private string lastTaskView;
        private Matter matter;
        private List<Matter> matters = new List<Matter>();
        private List<Meeting> meetings = new List<Meeting>();
        private List<Person> people = new List<Person>();
        /// <summary>
        /// Starts with a fixed label instead of null or an empty string, so the person filter has a
        /// value before anything assigns one.
        /// </summary>
        private string personState = "当前";
        private string problemSource;
        private List<Project> projects = new List<Project>();
        private string quickId;
        private bool recoveryCheck;
        private bool refreshing;
        private string renderedDetailKey;
        private bool selectFirstSearchResult;
        /// <summary>
        /// Readonly without an initializer, so only a constructor can assign it, and it cannot be
        /// replaced for the rest of the window's life.
        /// </summary>
        private readonly TaskStore store;
        private List<Todo> tasks = new List<Todo>();
        private Todo undoAfter;
        private Todo undoBefore;
        /// <summary>
        /// One button instance, created with the window object and reused; only its properties can
        /// change, never the instance.
        /// </summary>
        private readonly Button undoButton = new Button();
        /// <summary>
        /// Until assigned, this holds DateTime.MinValue, which is earlier than any clock reading,
        /// so a "now is before undoUntil" test is false from the start.
        /// </summary>
        private DateTime undoUntil;
        /// <summary>
        /// Starts as a new ViewState, never null; IsAssistantPage reads view.Page with no null
        /// check, so assigning null here would make that property throw.
        /// </summary>
        private ViewState view = new ViewState();
        /// <summary>
        /// Internal and readonly: other types in the assembly can read it, but only a constructor
        /// can set it.
        /// </summary>
        internal readonly Window Window;

        // Main layout
        private readonly StackPanel banner = new StackPanel();
        private string bannerId;
        /// <summary>
        /// The readonly layout controls are built with the window object, so they exist before any
        /// layout code runs; the non-readonly ones beside them stay null until assigned and need
        /// null checks before that.
        /// </summary>
        private readonly Grid body = new Grid();
        private Border contentSurface;
        private readonly StackPanel detail = new StackPanel();
        private readonly Border detailCard = new Border();
        private readonly TextBlock feedback = new TextBlock();
        private readonly StackPanel filters = new StackPanel();
        private readonly TextBlock heading = new TextBlock();
        private readonly ListBox list = new ListBox();
        private Button maximizeButton;
        private readonly StackPanel nav = new StackPanel();
        /// <summary>
        /// The readonly dictionaries keep one instance for the window's life; only their entries
        /// change, and adding a key that is already present throws ArgumentException, while
        /// assigning through the indexer replaces the entry.
        /// </summary>
        private readonly Dictionary<string, Button> navButtons = new Dictionary<string, Button>();
        private readonly Dictionary<string, TextBlock> navLabels = new Dictionary<string, TextBlock>();
        private readonly Button newButton = new Button();
        private readonly StackPanel problems = new StackPanel();
        private readonly TextBox query = new TextBox();
        private readonly TextBox quick = new TextBox();
        private Button quickAddButton;
        private readonly Grid quickBar = new Grid();
        private Button refreshButton;
        private Button searchButton;
        /// <summary>
        /// Created with no dispatcher argument, so it ticks on the dispatcher of the thread that
        /// constructs the window object, and its Tick handlers run on that thread.
        /// </summary>
        private readonly DispatcherTimer searchTimer = new DispatcherTimer();
        private Border sidebar;
        private DockPanel sidebarBody;
        private StackPanel sidebarBrand;
        private Image sidebarBrandName;
        private Button sidebarButton;
        private bool sidebarCollapsed;
        private StackPanel sidebarLogo;
        private Image sidebarLogoImage;
        private int sidebarTransition;
        private Button statusButton;
        private readonly TextBlock subtitle = new TextBlock();
        /// <summary>
        /// Like searchTimer, this timer belongs to the constructing thread's dispatcher, and it
        /// does nothing until it is started.
        /// </summary>
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private TextBlock windowCaption;
        private WindowChrome windowChrome;
        private Grid windowFrame;
        private Border windowSurface;
        private Grid workspaceGrid;

        // Reminders
        private readonly HashSet<string> activeReminderIds = new HashSet<string>();
        private Border avatarReminderDot;
        private bool checkingReminders;
        private string cloudBannerStamp;
        private readonly HashSet<string> displayed = new HashSet<string>();
        private string[] displayedWeekSaves;
        private Button footerReminderButton;
        private Border footerReminderDot;
        private readonly HashSet<string> hiddenCloudReminders = new HashSet<string>();
        /// <summary>
        /// Starts at DateTime.MinValue, so before the first assignment any elapsed-time check
        /// against it sees an interval longer than any real one.
        /// </summary>
        private DateTime lastReminderCheck;
        private readonly HashSet<string> markingReminders = new HashSet<string>();
        private bool reminderClosing;
        private Button reminderCollapse;
        private bool reminderDeckExpanded;
        /// <summary>
        /// The stack pops in reverse order of pushes: after pushing 0, 5 and 10, the first Pop
        /// returns 10.
        /// </summary>
        private readonly Stack<int> reminderDeckHistory = new Stack<int>();
        private int reminderDeckStart;
        private Grid reminderFooter;
        private bool reminderHasNotifications;
        private int reminderHiddenCount;
        private string reminderListStamp;
        private Button reminderMore;
        private int reminderMotion;
        // The cloud host's clock (server offset applied) when attached, otherwise local time.
        private DateTime ReminderNow { get { return RemoteReminderNow != null ? RemoteReminderNow() : WorkTime.Now; } }
        /// <summary>
        /// A fresh Guid in "N" format, 32 hex digits with no hyphens, generated per window object,
        /// so two windows, or two runs of the program, never share the value.
        /// </summary>
        private readonly string reminderOwner = Guid.NewGuid().ToString("N");
        private Popup reminderPopover;
        private Border reminderPopoverCard;
        private StackPanel reminderPopoverRows;
        private string reminderPopoverStamp;
        private TextBlock reminderPopoverSummary;
        private Button reminderPrevious;
        private Button reminderReadAll;
        /// <summary>
        /// One transform instance for the window's life; only its X and Y values change.
        /// </summary>
        private readonly TranslateTransform reminderSlide = new TranslateTransform();
        private int reminderVisibleCount;

        // Calendar and week
        private readonly Border calendarAgendaCard = new Border();
        private double calendarAgendaDesired;
        private readonly List<CalendarCell> calendarCells = new List<CalendarCell>();
        private readonly Grid calendarDates = new Grid();
        private List<CalendarEntry> calendarEntries = new List<CalendarEntry>();
        private Button calendarFilterButton;
        private Popup calendarFilterPopup;
        /// <summary>
        /// Both header panels are given horizontal orientation in their initializers, so they lay
        /// children out left to right from the moment they exist.
        /// </summary>
        private readonly StackPanel calendarHeaderActions = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel calendarHeaderNavigation = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Border calendarMonthCard = new Border();
        private Popup calendarMonthPopup;
        private Button calendarReturnButton;
        private readonly Grid calendarSurface = new Grid();
        private Button calendarUnscheduledButton;
        private ComboBox calendarViewChoice;
        private WeekChange weekChange;
        private readonly List<Border> weekChangePreview = new List<Border>();
        private DispatcherTimer weekClockTimer;
        private bool weekClosingApproved;
        private Border weekComposer;
        private Border weekComposerShadow;
        private DatePicker weekDate;
        private readonly List<Canvas> weekDays = new List<Canvas>();
        private Todo weekDraft;
        private DateTime weekDraftDate;
        private bool weekDraftDirty;
        private Canvas weekDragDay;
        private int weekDragEnd;
        private int weekDragStart;
        private DispatcherTimer weekDragTimer;
        private TextBlock weekDuration;
        private ComboBox weekEndChoice;
        private List<WeekEntry> weekEntries = new List<WeekEntry>();
        private TextBlock weekError;
        /// <summary>
        /// Keys are WeekEntry objects; lookups use WeekEntry's equality, which is reference
        /// equality unless that type overrides Equals and GetHashCode.
        /// </summary>
        private readonly Dictionary<WeekEntry, Action> weekEventPositions = new Dictionary<WeekEntry, Action>();
        private Border weekGrip;
        private Button weekGripOwner;
        private const double WeekGutter = 56;
        private Action weekLeaveAction;
        private StackPanel weekLeavePrompt;
        private ComboBox weekMatter;
        private TaskMeetingFields weekMeeting;
        private TextBox weekNotes;
        private readonly Canvas weekOverlay = new Canvas();
        private ComboBox weekOwner;
        private readonly Dictionary<WeekEntry, WeekEntry> weekPreviewPositions = new Dictionary<WeekEntry, WeekEntry>();
        /// <summary>
        /// A list, not a set: the same Action can appear more than once, and the entries keep the
        /// order in which they were added.
        /// </summary>
        private readonly List<Action> weekPositions = new List<Action>();
        private int weekDragAnchor;
        private bool weekDragMoved;
        private bool weekSaving;
        private ScrollViewer weekScroll;
        private Border weekSelection;
        private ComboBox weekStartChoice;
        private Grid weekTimeGrid;
        private TextBox weekTitle;

        // Cloud mode
        private TextBlock aboutCopyConfirmation;
        private TextBlock aboutCopyFeedback;
        private DispatcherTimer aboutCopyTimer;
        private Button aboutCopyVersion;
        private System.Windows.Shapes.Line aboutIconProgress;
        private TextBox aboutLinkFeedback;
        private ProgressBar aboutProgress;
        private DesktopUpdatePhase? aboutRenderedPhase;
        private TextBlock aboutRestartNotice;
        private Button aboutUpdateAction;
        // The About page's clipboard writer and link opener (TryAboutCopy, TryOpenAboutExternal).
        private readonly Action<string> aboutWriteClipboard = Clipboard.SetText;
        /// <summary>
        /// A field initializer cannot reference instance members, so OpenAboutExternal must be a
        /// static method of this class.
        /// </summary>
        private readonly Action<string> aboutOpenExternal = OpenAboutExternal;
        private TextBlock aboutUpdateDetail;
        private Border aboutUpdateIcon;
        private TextBlock aboutUpdateTitle;
        private Border accountAvatarHost;
        private string accountAvatarValue;
        private Action AccountBack;
        private CornerRadius accountContentCorners;
        private Thickness accountContentMargin;
        private Action accountCropBack;
        private string accountDisplayName;
        private Form accountInlineForm;
        private TextBlock accountName;
        private Func<Action, bool, bool> AccountNavigation;
        private Border accountNavigationPane;
        private ScrollViewer accountNavigationScroll;
        private Border accountPageCard;
        private Grid accountPageFrame;
        private StackPanel accountPageTabs;
        private Func<bool> AccountPageVisible;
        private string accountSection;
        private bool accountSidebarWasCollapsed;
        private Thickness accountStatusMargin;
        private Border accountWorkspaceBorder;
        private TextBlock appearanceError;
        private Button cloudAccount;
        private Action cloudAfterForm;
        /// <summary>
        /// Forms pop in reverse order of pushing, so the most recently pushed form is always the
        /// one on top.
        /// </summary>
        private readonly Stack<Form> cloudForms = new Stack<Form>();
        /// <summary>
        /// Keyed by Form instance: each form maps to one Button array, and reading a form that was
        /// never added through the indexer throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Form, Button[]> cloudFormTools = new Dictionary<Form, Button[]>();
        private readonly StackPanel cloudMessages = new StackPanel();
        private Button cloudRecover;
        private TextBlock connectionEmail;
        private Button connectionRefresh;
        private TextBlock connectionState;
        private TextBlock connectionUpdated;
        private RadioButton darkModeChoice;
        private Border darkModeMark;
        private Action DesktopHideRequest;
        private Action desktopUpdateAction;
        private string desktopUpdateHint;
        private DesktopUpdatePhase desktopUpdatePhase;
        private Version desktopUpdateTarget;
        // Set through AccountPageVisible by the settings pages (P1Shell.AgendaAndSettingsPages.cs); false without them.
        private bool HasAccountPage { get { return AccountPageVisible != null && AccountPageVisible(); } }
        private ComboBox languageChoice;
        private TextBlock languageError;
        private bool languageSaving;
        private RadioButton lightModeChoice;
        private Border lightModeMark;
        // F5 and the refresh button: the cloud host's manual refresh, or locally a reread and a
        // reminder check.
        private void ManualRefresh() { if (ManualRemoteRefresh != null) ManualRemoteRefresh(); else { Refresh(); Poll(); } }
        private Action ManualRemoteRefresh;
        private const string ProductSupportEmail = "support@support.example";
        private const string ProductWebsite = "https://website.example";
        /// <summary>
        /// The preference hooks can be null; none of the members shown here invoke them, so any
        /// caller must check them before use.
        /// </summary>
        private Func<string> ReadTaskViewPreference;
        /// <summary>
        /// Null means UserRefresh falls back to Refresh; ManualRefresh uses ManualRemoteRefresh
        /// instead and never calls this one.
        /// </summary>
        private Action RemoteRefresh;
        /// <summary>
        /// When set, ReminderNow returns this delegate's value on every read in place of
        /// WorkTime.Now.
        /// </summary>
        private Func<DateTime> RemoteReminderNow;
        private Action RemoteReminderPoll;
        private Action RemoteSearch;
        private Action<string> OpenSettingsPage;
        private Func<bool> RenderAccountPage;
        private Func<bool> SearchHasSnapshot;
        private Button statusAction;
        private bool statusAnimate;
        private string statusCandidate;
        private DateTime statusCandidateAt;
        private TextBlock statusContact;
        private TextBlock statusDescription;
        private string statusDetailKey;
        private string statusDisplayed;
        private DateTime statusDisplayedAt;
        private StackPanel statusOperations;
        private Popup statusPopup;
        /// <summary>
        /// Readonly like the layout timers: one instance for the window's life, ticking on the
        /// dispatcher of the constructing thread.
        /// </summary>
        private readonly DispatcherTimer statusTimer = new DispatcherTimer();
        private TextBlock statusTitle;
        private Button updateBadge;
        private Action updateBadgeAction;
        private string updateBadgeLabel;
        private UpdateBadgeState updateBadgeState;
        /// <summary>
        /// Nullable, so null stays distinct from zero: null means no value, while 0.0 is a real
        /// fraction.
        /// </summary>
        private double? updateFraction;
        private int? updatePercentage;
        private System.Windows.Shapes.Line updateProgress;
        private const string UpdateRestartBlockedText = "还有未保存的编辑或云端保存未完成，完成后再重启更新。";
        private bool updatingAppearance;
        private bool updatingLanguage;
        // Window activation: the cloud host's refresh, or locally a reread of the store.
        private void UserRefresh() { if (RemoteRefresh != null) RemoteRefresh(); else Refresh(); }
        private Action<string> WriteTaskViewPreference;

        // Assistant
        private string assistantAccount;
        private readonly HashSet<string> assistantActionBusy = new HashSet<string>();
        private readonly HashSet<string> assistantActionSecond = new HashSet<string>();
        /// <summary>
        /// An empty array rather than null, so Length and foreach work on it before any threads are
        /// assigned.
        /// </summary>
        private AssistantThread[] assistantArchivedThreads = new AssistantThread[0];
        private Action assistantArtifactDispose;
        private readonly Dictionary<string, string> assistantArtifactErrors = new Dictionary<string, string>();
        private readonly Dictionary<string, string> assistantArtifactImportNames = new Dictionary<string, string>();
        private readonly HashSet<string> assistantArtifactImports = new HashSet<string>();
        private readonly HashSet<string> assistantArtifactLoaded = new HashSet<string>();
        private readonly HashSet<string> assistantArtifactLoading = new HashSet<string>();
        private Grid assistantArtifactOverlay;
        private bool assistantArtifactPriorDialog;
        private UniformGrid assistantAttachmentCards;
        private Border assistantAttachmentComposer;
        private TextBlock assistantAttachmentIssue;
        private AttachmentPhoto assistantAttachmentPhoto;
        private StackPanel assistantAttachmentRegion;
        private readonly Dictionary<string, AttachmentRetry> assistantAttachmentRetries = new Dictionary<string, AttachmentRetry>();
        private readonly Dictionary<string, List<LocalAttachment>> assistantAttachments = new Dictionary<string, List<LocalAttachment>>();
        private ScrollViewer assistantAttachmentScroll;
        private readonly HashSet<string> assistantAttachmentSends = new HashSet<string>();
        private Popup assistantAttachMenu;
        private Button assistantAttachPlus;
        private Button assistantAttachProjects;
        private Button assistantAttachUpload;
        /// <summary>
        /// Both a null assistantState and a null available_models give an empty array, so callers
        /// can enumerate or read Length without checks; each such read allocates a new empty array.
        /// </summary>
        private string[] AssistantAvailableModels => assistantState?.available_models ?? new string[0];
        private AssistantClearPreview assistantClearPreview;
        private bool assistantClearSubmitting;
        private string assistantDraftThreadId;
        private TextBlock assistantDropHint;
        private Grid assistantFrame;
        private TextBlock assistantHint;
        private string assistantHistoryFirstLoadedTurn;
        private int assistantHistoryGeneration;
        private bool assistantHistoryLoadQueued;
        private string assistantHomeView;
        private TextBox assistantInput;
        private readonly Dictionary<string, string> assistantInputs = new Dictionary<string, string>();
        private readonly Dictionary<string, AssistantMessageText> assistantLiveAnswers = new Dictionary<string, AssistantMessageText>();
        private bool assistantLoading;
        private Grid assistantMain;
        private StackPanel assistantMemoryBody;
        private Button assistantMemoryClearCancel;
        private Button assistantMemoryClearConfirm;
        private TextBlock assistantMemoryClearError;
        private Grid assistantMemoryClearOverlay;
        private string assistantMemoryDelete;
        private Border assistantMemoryDocument;
        private Grid assistantMemoryOverlay;
        private StackPanel assistantMemoryPanel;
        private bool assistantMemoryPriorDialog;
        private TextBlock assistantMemoryUpdated;
        private StackPanel assistantMessages;
        private readonly Dictionary<string, AssistantMessageText> assistantMessageViews = new Dictionary<string, AssistantMessageText>();
        private double assistantMessageWidth;
        private MiloCharacter assistantMilo;
        private readonly Dictionary<string, MiloReplyRow> assistantMiloReplies = new Dictionary<string, MiloReplyRow>();
        private StackPanel assistantMiloWelcomePanel;
        private readonly Dictionary<string, string> assistantModels = new Dictionary<string, string>();
        private string assistantNameDraft;
        private long assistantNameDraftVersion;
        private TextBlock assistantNameError;
        private TextBox assistantNameInput;
        private Button assistantNameSave;
        private bool assistantNameSaving;
        private TextBlock assistantNotice;
        private string assistantOrganizationError;
        private readonly HashSet<string> assistantOrganizing = new HashSet<string>();
        private bool assistantOverviewLoading;
        private int assistantPendingAttachmentAnimations;
        private string assistantPreferenceError;
        private bool assistantPreferenceSaving;
        private bool assistantProjectAccessRejected;
        private P1Shell.ProjectFilePicker assistantProjectPicker;
        private readonly Dictionary<string, string> assistantProjectScopes = new Dictionary<string, string>();
        private int assistantReadGeneration;
        private readonly HashSet<string> assistantRemembering = new HashSet<string>();
        private string assistantRenderedThread;
        private UIElement assistantRenderSentinel;
        private readonly HashSet<string> assistantSaving = new HashSet<string>();
        private ScrollViewer assistantScroll;
        private Button assistantSend;
        private readonly HashSet<string> assistantSending = new HashSet<string>();
        private int assistantSkillAnimation;
        private int assistantSkillCatalogGeneration;
        private bool assistantSkillComposing;
        private bool assistantSkillDismissed;
        private StackPanel assistantSkillFooter;
        private TextBlock assistantSkillHeading;
        private ListBox assistantSkillList;
        private bool assistantSkillLoadFailed;
        private bool assistantSkillLoading;
        private AssistantSkillMention assistantSkillMention;
        /// <summary>
        /// A DispatcherOperation is a handle to work queued on the dispatcher; while its status is
        /// Pending it can still be aborted, and after it has run, aborting has no effect.
        /// </summary>
        private DispatcherOperation assistantSkillMentionUpdate;
        private bool assistantSkillOpen;
        private Canvas assistantSkillOverlay;
        private AssistantSkillMention assistantSkillPendingMention;
        private Border assistantSkillPopup;
        private string assistantSkillQuery;
        private Button assistantSkillRemove;
        private Button assistantSkillRetry;
        private AssistantSkill[] assistantSkills;
        /// <summary>
        /// Not readonly, unlike most of the assistant dictionaries, so the whole map can be
        /// replaced as well as edited.
        /// </summary>
        private Dictionary<string, AssistantSkill> assistantSkillSelections = new Dictionary<string, AssistantSkill>();
        private TextBlock assistantSkillStatus;
        private Border assistantSkillTag;
        private TextBlock assistantSkillTagName;
        private bool assistantSkillUpdating;
        /// <summary>
        /// Starts as a new AssistantState, non-null, though AssistantAvailableModels still guards
        /// against null.
        /// </summary>
        private AssistantState assistantState = new AssistantState();
        /// <summary>
        /// Each value is a CancellationTokenSource: calling Cancel signals every token taken from
        /// that source, and the source is IDisposable.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> assistantStops = new Dictionary<string, CancellationTokenSource>();
        private readonly HashSet<string> assistantSuggesting = new HashSet<string>();
        private string AssistantSuggestionScope;
        private string assistantThreadId;
        private AssistantThread[] assistantThreadList = new AssistantThread[0];
        private readonly Dictionary<string, List<AssistantTurn>> assistantTurns = new Dictionary<string, List<AssistantTurn>>();
        private bool assistantUpdatingTitles;
        /// <summary>
        /// The string == comparison is ordinal and case-sensitive: view.Page "assistant" with no
        /// account page visible gives true, while "Assistant" gives false.
        /// </summary>
        private bool IsAssistantPage { get { return view.Page == "assistant" && !HasAccountPage; } }
        private string miloAvatarTurn;
        private string miloReplyThread;
        private string miloTerminal;
        private string miloTerminalKey;
        private string miloTerminalTurn;
        private string miloThread;
        private bool miloUpdating;

        // Following
        private const int FollowingBatchSize = 60;
        /// <summary>
        /// Also 60, but independent of FollowingBatchSize; changing one never changes the other.
        /// </summary>
        private const int MinutesPerHour = 60;
        private Thickness followingBorderBefore;
        private Brush followingBorderBrushBefore;
        private ProjectFollowItem[] followingCatalog = new ProjectFollowItem[0];
        private int followingCatalogGeneration;
        /// <summary>
        /// A missing key and a stored false are different entries; reading a missing key through
        /// the indexer throws KeyNotFoundException, while TryGetValue returns false instead.
        /// </summary>
        private readonly Dictionary<string, bool> followingCollapsed = new Dictionary<string, bool>();
        private bool followingCompact;
        private string followingComposerThread;
        private readonly Dictionary<string, int> followingCounts = new Dictionary<string, int>();
        private ProjectFollowReply followingCurrentDetail;
        /// <summary>
        /// Until assigned it is DateTime.MinValue, so a "now is before this" check is false and
        /// nothing is deferred.
        /// </summary>
        private DateTime followingDeferRefreshUntil;
        private Grid followingDetail;
        private TextBlock followingDetailFeedback;
        private int followingDetailGeneration;
        private ScrollViewer followingDetailScroll;
        private string followingDetailSignature;
        private readonly Dictionary<string, string> followingDrafts = new Dictionary<string, string>();
        private readonly Dictionary<string, string> followingErrors = new Dictionary<string, string>();
        private string followingFilter;
        private string followingFindingId;
        /// <summary>
        /// Maps each element to a Visibility value, one entry per element; a second Add for the
        /// same element throws ArgumentException.
        /// </summary>
        private readonly Dictionary<UIElement, Visibility> followingHiddenChrome = new Dictionary<UIElement, Visibility>();
        private readonly HashSet<string> followingHighlight = new HashSet<string>();
        private bool followingHistoryExpanded;
        private TextBox followingInput;
        private readonly Dictionary<string, string> followingLatestById = new Dictionary<string, string>();
        private ProjectFinding followingLinkedFinding;
        private Grid followingList;
        private double followingListOffset;
        private ScrollViewer followingListScroll;
        private string followingListSignature;
        private bool followingLoaded;
        private string followingLoadedFilter;
        private bool followingLoadFailed;
        private bool followingLoading;
        private Thickness followingMarginBefore;
        private int followingMatched;
        private readonly Dictionary<string, AttachmentRetry> followingMessageRetries = new Dictionary<string, AttachmentRetry>();
        private Button followingNew;
        private Grid followingPage;
        private readonly HashSet<string> followingReadInFlight = new HashSet<string>();
        private readonly Dictionary<string, string> followingRetryActions = new Dictionary<string, string>();
        private readonly List<Button> followingRowButtons = new List<Button>();
        private StackPanel followingRows;
        private TextBox followingSearch;
        private DispatcherTimer followingSearchDelay;
        private string followingSelection;
        private Button followingSend;
        private readonly HashSet<string> followingSending = new HashSet<string>();
        private string followingStatus;
        private readonly Dictionary<string, Button> followingTabs = new Dictionary<string, Button>();
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same element may appear more than once
        /// and insertion order is kept.
        /// </summary>
        private readonly List<KeyValuePair<FrameworkElement, ProjectFinding>> followingVisibleCandidates = new List<KeyValuePair<FrameworkElement, ProjectFinding>>();
        private bool followingWasVisible;
        private string projectFollowAnimated;
        private bool projectFollowAvailable;
        private Action projectFollowBack;
        private readonly HashSet<string> projectFollowBusy = new HashSet<string>();
        private Button projectFollowClose;
        /// <summary>
        /// Nullable, so null marks a size that has not been stored, apart from any real width or
        /// height.
        /// </summary>
        private double? projectFollowDialogHeight;
        private double? projectFollowDialogWidth;
        private readonly Dictionary<string, string> projectFollowErrors = new Dictionary<string, string>();
        private readonly Dictionary<string, ProjectFinding[]> projectFollowFeeds = new Dictionary<string, ProjectFinding[]>();
        private Border projectFollowFrame;
        private readonly HashSet<string> projectFollowHidden = new HashSet<string>();
        private ProjectFollowItem[] projectFollowItems = new ProjectFollowItem[0];
        private Grid projectFollowLayer;
        private bool projectFollowLoading;
        /// <summary>
        /// Starts at DateTime.MinValue, earlier than any poll time.
        /// </summary>
        private DateTime projectFollowPolledAt;
        private ProjectFollowPreferences projectFollowPreferences;
        private bool projectFollowPriorDialog;
        private readonly HashSet<string> projectFollowReminded = new HashSet<string>();
        private IInputElement projectFollowReturnFocus;
        private Border projectFollowShade;
        private bool projectFollowSupported;
        private Grid projectFollowSurface;
        private int projectFollowWorkspaceSchema;
        private Func<Task> SendFollowingMessageAsync;

        // Other
        private bool assetDropQueued;

        // Captured state of the search-filter reset handler (P1Shell.ReminderAndAssetScopes.cs).
        sealed partial class SearchFilterScope
        {
            /// <summary>
            /// Public fields on a class instance: the handler and anything else holding the same
            /// scope object see each other's changes.
            /// </summary>
            public P1Shell shell;
            /// <summary>
            /// A bool field defaults to false until assigned.
            /// </summary>
            public bool completed;
        }
        // Captured state of the attendee-removal handler (P1Shell.MeetingScopes.cs): the meeting, and through
        // owner the window and the person.
        private sealed partial class AttendeeRemovalScope
        {
            /// <summary>
            /// Through owner, several removal scopes can share one PersonAttendanceScope, and with
            /// it the same window and person.
            /// </summary>
            public PersonAttendanceScope owner;
            public Meeting m;
        }
        /// <summary>
        /// Holds the window and one person; AttendeeRemovalScope reaches both of them through its
        /// owner field.
        /// </summary>
        private sealed class PersonAttendanceScope
        {
            public P1Shell shell;
            public Person p;
        }
        // The photo of the composer's attachment cards that flies into the sent message
        // (P1Shell.AssistantAttachments.cs), laid out at the cards' size; the flight reads its ImageSource.
        private sealed class AttachmentPhoto : Image
        {
            /// <summary>
            /// Read-only pass-through to Image.Source: it returns null until a Source is set and
            /// cannot be used to assign one.
            /// </summary>
            public ImageSource ImageSource { get { return Source; } }
        }
    }
}
