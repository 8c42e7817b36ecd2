/*
 * Sets up the main window: the constructor fixes the window's look, creates the database, audio,
 * import, cue, library store, auto-queue and trial services, loads the library, then builds the
 * layout and fills the library view, queue and instant labels before it starts the timers and sets
 * the mode. Everything the form keeps between events lives in the fields here: loaded lists of
 * songs, spots and schedules, the play queue, per-deck controls, and many flags and timestamps.
 * Two steps wait for later events. The startup mode is applied only once the window is shown, and
 * a close is held back until an exit has been confirmed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Controls;
using FenvaBex.Data;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Also becomes the window caption, which is the first thing the constructor sets.
        /// </summary>
        private const string VersionTitle = "AIR PLAY V1.0.6 DEMO";
        private const int QueueTarget = 28;
        private const int DemoMaxMusicTracks = 100;
        private const string NewEntryCategory = "NEW ENTRY";
        private const int NewEntryDays = 15;
        private const int BroadcastSpotPriorityLeadSeconds = 120;
        private const int BroadcastStandbyWarmupMilliseconds = 700;
        private const int BroadcastReturnStandbyMinimumSpotAgeMilliseconds = 1800;
        private const double BroadcastWarmupGraceSeconds = 5.0;
        private const double BroadcastLostAudioSeconds = 2.0;
        /// <summary>
        /// startupMode starts with StartupModeAuto and commercialSpotMode with
        /// CommercialSpotModeAfterSong, so those are the modes in force until something assigns
        /// others.
        /// </summary>
        private const string StartupModeAuto = "AUTO";
        private const string StartupModeManual = "MANUAL";
        private const string StartupModeBroadcast = "BROADCAST";
        private const string BroadcastPlayer = "BROADCAST";
        private const string AutoCueModeOff = "OFF";
        private const string AutoCueModeAuto = "AUTO";
        private const string AutoCueModeSafeAuto = "SAFE_AUTO";
        private const string MixCurveSmoothRadio = "SMOOTH_RADIO";
        private const string MixCurveClassicLinear = "CLASSIC_LINEAR";
        private const string AutoLevelOff = "OFF";
        private const string AutoLevelClassic = "CLASSIC";
        private const string AutoLevelProcessorLite = "PROCESSOR_LITE";
        private const string AutoLevelRadio = "RADIO";
        private const string AudioEngineDirectShow = "DIRECTSHOW_HQ";
        private const string AudioEngineWindowsSafe = "WINDOWS_SAFE";
        private const string CommercialSpotModeAfterSong = "AFTER_SONG";
        private const string CommercialSpotModeExactTime = "EXACT_TIME";
        private const int CrossfadeCuePaddingMilliseconds = 1700;
        private const double WatchdogStoppedSeconds = 1.1;
        private const double WatchdogStalledSeconds = 3.2;
        private const int WatchdogEndGraceMilliseconds = 650;
        private const int WatchdogSilenceRemainingMilliseconds = 2200;
        private const double AutoSilentRestartSeconds = 1.8;
        private const int MinimumSongSeparationMinutes = 120;
        private const int FixedGridRowHeight = 24;
        /// <summary>
        /// Value of the Win32 WM_SETREDRAW message.
        /// </summary>
        private const int WmSetRedraw = 0x000B;
        /// <summary>
        /// How long before the last spot of a break ends the broadcast standby is prepared.
        /// </summary>
        private const int BroadcastReturnStandbyLeadMilliseconds = 5000;
        /// <summary>
        /// Fixed RGB colors. Being static readonly, each is created once and shared by every
        /// instance of the form.
        /// </summary>
        private static readonly Color Green = Color.FromArgb(0, 138, 80);
        private static readonly Color Red = Color.FromArgb(178, 32, 40);
        private static readonly Color Blue = Color.FromArgb(22, 96, 165);
        private static readonly Color Gray = Color.FromArgb(64, 78, 96);
        private static readonly Color QueueDarkBlue = Color.FromArgb(7, 24, 41);
        private static readonly Color QueueDarkBlueHeader = Color.FromArgb(22, 68, 105);
        private static readonly Color QueueDarkBlueAlt = Color.FromArgb(13, 39, 64);

        private readonly RadioDatabase database;
        private readonly AudioEngine audio;
        private readonly MonitorAudioPlayer monitorAudio;
        private readonly MusicImportService importer;
        private readonly AutoCueService autoCue;
        private readonly LibraryStore store;
        private readonly AutoQueueService autoQueue;
        private readonly DemoTrialService demoTrial;
        private readonly Random random = new Random();
        /// <summary>
        /// These three collections compare keys with OrdinalIgnoreCase, so strings that differ only
        /// in letter case count as one entry, for example "A" and "a" in deckLevelFactors.
        /// </summary>
        private readonly HashSet<string> queuedSpotKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> unavailableAutoFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> deckLevelFactors = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly List<SpotScheduleItem> pendingScheduledSpotBreak = new List<SpotScheduleItem>();

        /// <summary>
        /// These have no initializer, so they hold null until some code assigns them.
        /// </summary>
        private List<Song> songs;
        private List<CartItem> carts;
        private List<ScheduleRule> scheduleRules;
        private List<SpotItem> spots;
        private List<SpotScheduleItem> spotSchedules;
        private List<ProgramListItem> programLists;
        private List<ProgramScheduleItem> programSchedules;
        private List<string> categories;
        private List<PlaylistTrack> history;
        /// <summary>
        /// A BindingList raises ListChanged when items are added, removed or reset, which bound
        /// controls such as a grid can follow.
        /// </summary>
        private BindingList<PlaylistTrack> queue;
        private AutoDjSettings autoDjSettings;
        private BroadcastSettings broadcastSettings;
        private MonitorSettings monitorSettings;
        private string startupMode = StartupModeAuto;
        private string stationLogoPath = string.Empty;
        private string commercialSpotMode = CommercialSpotModeAfterSong;
        private string lastClockText = string.Empty;
        private string lastClockSecondsText = string.Empty;
        private bool exitLogoutConfirmed;
        private bool demoExpiredClosing;
        private DataGridView libraryGrid;
        private DataGridView queueGrid;
        private Font queueBoldFont;
        private TextBox search;
        private ComboBox categoryFilter;
        private ComboBox mixTimeBox;
        private Label libraryTitle;
        private Label libraryDateLabel;
        private Label status;
        private Label demoStatusLabel;
        private Label clockLabel;
        private Label clockSecondsLabel;
        private Label spotOnAirBanner;
        private Label songA;
        private Label songB;
        private Label timeA;
        private Label timeB;
        private Label totalTimeA;
        private Label totalTimeB;
        private Label remainingTimeA;
        private Label remainingTimeB;
        private Label onAirA;
        private Label onAirB;
        private ProgressBar posA;
        private ProgressBar posB;
        private TrackBar volA;
        private TrackBar volB;
        private VuMeter meterA;
        private VuMeter meterB;
        private BroadcastSignalMeter broadcastMeter;
        private LogoBox stationLogoBox;
        private Button autoButton;
        private Button manualButton;
        private Button broadcastStartButton;
        private Button broadcastStopButton;
        private Button[] instantButtons;
        private Timer timer;
        private Timer fadeTimer;
        private Song loadedA;
        private Song loadedB;
        private bool manualLoadedA;
        private bool manualLoadedB;
        private PlaylistTrack currentTrack;
        private string activeDeck;
        /// <summary>
        /// activeDeck starts null while nextDeck already names deck "A".
        /// </summary>
        private string nextDeck = "A";
        private string librarySort = "Artist";
        private string lastScheduleSignature = string.Empty;
        private bool automatic = true;
        private bool fading;
        private bool broadcasting;
        private bool broadcastRequested;
        private bool broadcastFallbackToAuto;
        private bool broadcastBlinkOn;
        private bool broadcastFadeIn;
        private bool broadcastWaitingForAudio;
        private bool broadcastBufferAfterSpots;
        private bool broadcastStandby;
        private bool broadcastInterruptedForSpots;
        private bool broadcastScheduleControlled;
        private bool autoCueScanning;
        private bool librarySortDescending;
        private int fadeStep;
        /// <summary>
        /// fadeTotalSteps starts at 10 and fadeStep at 0.
        /// </summary>
        private int fadeTotalSteps = 10;
        private Icon windowIcon;
        /// <summary>
        /// Starts at -1, a value no row index takes.
        /// </summary>
        private int queueDragIndex = -1;
        /// <summary>
        /// -1 lies outside DateTime.Hour's 0 to 23 range, so it can never equal a real hour.
        /// </summary>
        private int lastScheduleHour = -1;
        /// <summary>
        /// Starts at 2.0 seconds.
        /// </summary>
        private double mixTimeSeconds = 2.0;
        private bool spotBlinkOn;
        private DateTime nextSpotBlink;
        /// <summary>
        /// Each of these timestamps starts at DateTime.MinValue, the earliest possible DateTime,
        /// until something assigns it. nextSpotBlink above gets the same value by default.
        /// </summary>
        private DateTime deckNotPlayingSince = DateTime.MinValue;
        private DateTime deckPositionStalledSince = DateTime.MinValue;
        private DateTime broadcastNotPlayingSince = DateTime.MinValue;
        private DateTime broadcastRetryAt = DateTime.MinValue;
        private DateTime broadcastLastStart = DateTime.MinValue;
        private DateTime nextBroadcastBlink = DateTime.MinValue;
        private DateTime nextBroadcastFadeStep = DateTime.MinValue;
        private DateTime currentTrackStartedAt = DateTime.MinValue;
        private DateTime broadcastStandbyStartedAt = DateTime.MinValue;
        private DateTime broadcastStandbyRetryAt = DateTime.MinValue;
        private DateTime broadcastScheduleSuppressedUntil = DateTime.MinValue;
        private string watchdogDeck = string.Empty;
        /// <summary>
        /// Starts at -1 with watchdogDeck empty, so neither names a deck or position yet.
        /// </summary>
        private int watchdogPosition = -1;
        private string broadcastFadeOutDeck = string.Empty;
        private DateTime lastRuntimeErrorAt = DateTime.MinValue;
        private DateTime lastAutoRecoveryAt = DateTime.MinValue;
        private DateTime autoSilentSince = DateTime.MinValue;
        private string lastQueueRenderSignature = string.Empty;

        /// <summary>
        /// Native user32 SendMessage, which passes a window message to the window behind a handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Native user32 DestroyIcon frees an icon handle. SetLastError = true lets
        /// Marshal.GetLastWin32Error report why a call returned false.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr handle);

        public MainForm()
        {
            Text = VersionTitle;

            // The form opens maximized. MinimumSize still limits how small the window can be
            // dragged once it is restored.
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1100, 680);
            BackColor = Color.FromArgb(6, 17, 31);
            ForeColor = Color.White;
            // Child controls that set no font of their own inherit this one.
            Font = new Font("Segoe UI", 9F);
            // Double buffering, together with AllPaintingInWmPaint, cuts flicker. ResizeRedraw
            // repaints the whole form on every resize rather than only the newly exposed strip.
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            ApplyWindowIcon();

            // Both data files are resolved against the application's base directory, so they sit
            // beside the executable whatever the current working directory is.
            database = new RadioDatabase(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nortarex.sqlite"));
            audio = new AudioEngine();
            monitorAudio = new MonitorAudioPlayer();
            importer = new MusicImportService();
            autoCue = new AutoCueService();
            store = new LibraryStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NortaRexLibrary.xml"));
            autoQueue = new AutoQueueService();
            // Reuses the existing trial instance when DemoTrialService.Current is non-null, and
            // calls Start only otherwise.
            demoTrial = DemoTrialService.Current ?? DemoTrialService.Start();
            // Runs after every service has been created. The readonly service fields can be
            // assigned only in the constructor, so this order is fixed here.
            LoadLibrary();

            // The layout is built after the library has loaded. The settings and refresh calls
            // come after the layout, so they work on controls that already exist.
            InitializeLayout();
            ApplyLoadedSettingsToUi();
            RefreshLibrary();
            RefillQueue();
            RefreshQueue();
            RefreshInstantLabels();
            // Timers start only after the library, queue and instant labels have been filled, so
            // the first ticks see populated state.
            StartTimers();
            UpdateMode();

            // Shown fires once, the first time the form is displayed, after the constructor has
            // returned, so ApplyStartupMode runs with the window already on screen.
            Shown += delegate
            {
                ApplyStartupMode();
                // Normalizing happens after ApplyStartupMode, so that call sees autoDjSettings as
                // it stood after loading.
                autoDjSettings = NormalizeAutoDjSettings(autoDjSettings);
            };
            // A close not yet confirmed (the window's own close button, Alt+F4) asks LOG OUT as
            // EXIT / LOG OUT does; its Yes sets the flag and closes again, which then goes ahead.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (exitLogoutConfirmed) return;
                // Cancelling first keeps the window open however the confirmation turns out.
                e.Cancel = true;
                ConfirmExitLogout(sender, e);
            };
        }
    }
}
