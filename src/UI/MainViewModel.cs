/*
 * Holds the whole window's state as one view model: opening a document starts a recognition job
 * through the processor, and that job's progress, result or failure moves Screen between Start,
 * Processing, Result, Failed and Password. The jobId counter is shared by everything asynchronous.
 * Each new job, reset or failure bumps it, and the progress, recognition, export and copy
 * continuations compare the id they captured before touching state, so late work for a replaced
 * document is dropped or its directory removed. Preview loading uses its own previewRequest
 * counter in the same way. A shown result is held in ResultArtifacts, which saves copies, stages
 * files for dragging and is disposed whenever the result is left. Dependent properties are raised
 * by hand, and command availability is re-read through RefreshCommands after each state change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using WpfMedia = System.Windows.Media.Imaging;

using FastOCR.DocumentExport;
using FastOCR.Export;
using FastOCR.Languages;
using FastOCR.Processing;
using FastOCR.Settings;
using FastOCR.Web;

namespace FastOCR.UI;

/// <summary>The complete state and behaviour of the single FastOCR window.</summary>
public sealed class MainViewModel : ViewModelBase
{
    /// <summary>
    /// Alert text used by Open when a recognition job is already running.
    /// </summary>
    public const string BusyMessage =
        "FastOCR is still reading another document. Wait for it to finish or cancel it, then open this file again.";
    /// <summary>
    /// Title and body of the confirmation that ConfirmLeave shows before discarding an unsaved
    /// result.
    /// </summary>
    public const string LeaveTitle = "Leave this result?";
    public const string LeaveMessage = "The searchable PDF and text have not been saved.";
    /// <summary>
    /// Title of the alerts for opening, saving, exporting, copying, dragging and link failures.
    /// </summary>
    public const string ActionFailedTitle = "Could Not Complete Action";
    /// <summary>
    /// Shown by Open when no language choice could be resolved, which is the case when no pack is
    /// installed.
    /// </summary>
    public const string NoPackMessage =
        "Windows has no text recognition language installed.";

    /// <summary>Notice shown while the one-time detailed-layout model has not finished installing.</summary>
    public const string LayoutPendingNotice =
        "Headings and pictures will be added after a one-time download when you are online.";

    /// <summary>How many unsupported languages are shown as direct links.</summary>
    public const int UnsupportedLinksShown = 5;

    /// <summary>
    /// Built once, as a field initializer that runs before the constructor body: the first
    /// UnsupportedLinksShown catalog entries, each paired with its per-language web link.
    /// </summary>
    public IReadOnlyList<LanguageLink> UnsupportedLinks { get; } = LanguageCatalog.Unsupported
        .Take(UnsupportedLinksShown)
        .Select(language => new LanguageLink(language.DisplayName, WebLinks.ForLanguage(language.Slug)))
        .ToList();

    /// <summary>
    /// Same mapping over the whole unsupported list. UnsupportedMoreCount gives how many of these
    /// lie beyond the short list.
    /// </summary>
    public IReadOnlyList<LanguageLink> AllUnsupportedLinks { get; } = LanguageCatalog.Unsupported
        .Select(language => new LanguageLink(language.DisplayName, WebLinks.ForLanguage(language.Slug)))
        .ToList();

    private readonly IDocumentProcessor processor;
    private readonly IDialogs dialogs;
    private readonly IShell shell;
    private readonly IClipboardService clipboard;
    private readonly ILanguageEnvironment languageEnvironment;
    private readonly ISettingsStore settingsStore;
    private readonly IPdfPreviewLoader previewLoader;
    private readonly IDocumentExporter exporter;
    /// <summary>
    /// Optional. When null, LayoutNotice is always empty and no change events are subscribed.
    /// </summary>
    private readonly Layout.ModelStore? modelStore;
    /// <summary>
    /// Root folder handed to each ResultArtifacts created in ShowResult.
    /// </summary>
    private readonly string stagingRoot;
    /// <summary>
    /// Context that progress reports and PostToUi callbacks are posted to. When it is null, they
    /// run inline on the calling thread.
    /// </summary>
    private readonly SynchronizationContext? uiContext;
    /// <summary>
    /// Immutable settings record. Each change replaces it with a `with` copy and saves it straight
    /// away.
    /// </summary>
    private AppSettings settings;

    public MainViewModel(IDocumentProcessor processor, IDialogs dialogs, IShell shell,
        IClipboardService clipboard, ILanguageEnvironment languageEnvironment,
        ISettingsStore settingsStore, IUpdater updater, IPdfPreviewLoader previewLoader,
        string stagingRoot, SynchronizationContext? uiContext = null,
        IDocumentExporter? exporter = null, Layout.ModelStore? modelStore = null)
    {
        // The format model is an extra that exports never need, so the window may
        // be built without one and then builds its own.
        this.exporter = exporter ?? new BuilderDocumentExporter(modelStore);
        // Kept so LayoutNotice can read the model's status later, separately from the exporter
        // that also received it.
        this.modelStore = modelStore;
        if (modelStore != null)
        {
            // Status changes are routed through PostToUi so the notice bindings are re-read on the
            // UI context rather than on the thread that raised Changed.
            modelStore.Changed += _ => PostToUi(() =>
            {
                Raise(nameof(LayoutNotice));
                Raise(nameof(HasLayoutNotice));
            });
        }
        this.processor = processor;
        this.dialogs = dialogs;
        this.shell = shell;
        this.clipboard = clipboard;
        this.languageEnvironment = languageEnvironment;
        this.settingsStore = settingsStore;
        this.previewLoader = previewLoader;
        this.stagingRoot = stagingRoot;
        this.uiContext = uiContext;
        // The updater is exposed as a property so the view can bind to it directly.
        Updater = updater;
        // Read into the backing field, not through the setter, so starting up does not write the
        // same value back to the updater.
        updatesAutomatic = updater.CheckAutomatically;
        // Loaded once here. Appearance, language and first-run changes later replace this record
        // and save it.
        settings = settingsStore.Load();

        // Each predicate is re-evaluated when RefreshCommands raises CanExecuteChanged. Choosing a
        // file is blocked while processing and when no language pack exists.
        ChooseFileCommand = new RelayCommand(ChooseFile, () => !IsBusy && !NoPackInstalled);
        NewDocumentCommand = new RelayCommand(RequestStartOver, () => CanStartOver);
        // Disabled once a cancel is accepted, because IsCancelling becomes true, so the button
        // cannot be pressed twice.
        CancelCommand = new RelayCommand(Cancel, () => IsBusy && !isCancelling);
        RetryCommand = new RelayCommand(Retry, () => CanRetry);
        // The PDF save stays enabled during an export. The text, Word and Markdown saves are
        // disabled until the export ends.
        SavePdfCommand = new RelayCommand(() => Save(ArtifactKind.Pdf), () => CanUseResult);
        SaveTextCommand = new RelayCommand(() => Save(ArtifactKind.Text), () => CanUseResult && !IsExporting);
        // The returned task is discarded here, but SaveExportAsync also stores it in
        // CurrentExport.
        SaveWordCommand = new RelayCommand(() => _ = SaveExportAsync(ExportFormat.Word), () => CanUseResult && !IsExporting);
        SaveMarkdownCommand = new RelayCommand(() => _ = SaveExportAsync(ExportFormat.Markdown), () => CanUseResult && !IsExporting);
        CancelExportCommand = new RelayCommand(CancelExport, () => IsExporting);
        OpenPdfCommand = new RelayCommand(OpenPdf, () => CanUseResult);
        CopyTextCommand = new RelayCommand(() => _ = CopyTextAsync(), () => CanUseResult);
        OpenWebCommand = new RelayCommand(OpenWeb);
        AddLanguagesCommand = new RelayCommand(RaiseAddLanguages);
        // The language key comes from the current notice, so the command is unavailable whenever
        // no notice or no suggested key is present.
        TryAgainAsCommand = new RelayCommand(_ => TryAgainAs(Notice?.TryAgainKey),
            _ => CanUseResult && Notice?.TryAgainKey != null);
        ShowPdfCardCommand = new RelayCommand(() => NarrowCard = ResultCard.Pdf);
        ShowTextCardCommand = new RelayCommand(() => NarrowCard = ResultCard.Text);
        // Bounded by the shown page. With 3 pages, Previous is disabled at index 0 and Next is
        // disabled at index 2 (3 - 1).
        PreviousPageCommand = new RelayCommand(() => _ = ShowPreviewPageAsync(previewPageIndex - 1),
            () => previewPageIndex > 0);
        NextPageCommand = new RelayCommand(() => _ = ShowPreviewPageAsync(previewPageIndex + 1),
            () => previewPageIndex < previewPageCount - 1);
        // Goes through OpenUri so a failure to launch the browser gets the same alert as the other
        // links.
        HelpWebCommand = new RelayCommand(() => OpenUri(WebLinks.Build(Campaign.HelpMenu, "")));
        ReportProblemCommand = new RelayCommand(ReportProblem);
        // Update checks are delegated entirely to the updater.
        CheckForUpdatesCommand = new RelayCommand(updater.CheckForUpdates);

        // Must run after every command is assigned, because it ends with RefreshCommands, which
        // calls RaiseCanExecuteChanged on each command.
        RefreshLanguages();
    }

    /// <summary>
    /// Raised with short status text when a document is ready, a failure is shown or an export is
    /// ready to save.
    /// </summary>
    public event Action<string>? Announcement;

    /// <summary>Raised when "Add languages…" is chosen.</summary>
    public event Action? AddLanguagesRequested;

    /// <summary>Raised after a different appearance is applied.</summary>
    public event Action<AppearanceSetting>? AppearanceChanged;

    /// <summary>
    /// Exposed so the view can reach the updater passed to the constructor.
    /// </summary>
    public IUpdater Updater { get; }

    /// <summary>
    /// The latest task started by Begin. It completes after the result, failure or reset has been
    /// applied, so callers can await it.
    /// </summary>
    public Task? CurrentJob { get; private set; }
    /// <summary>
    /// Task that loads the preview for the shown result, set in ShowResult.
    /// </summary>
    public Task? PreviewTask { get; private set; }

    public ICommand ChooseFileCommand { get; }
    public ICommand NewDocumentCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand RetryCommand { get; }
    public ICommand SavePdfCommand { get; }
    public ICommand SaveTextCommand { get; }
    public ICommand SaveWordCommand { get; }
    public ICommand SaveMarkdownCommand { get; }
    public ICommand CancelExportCommand { get; }
    public ICommand OpenPdfCommand { get; }
    public ICommand CopyTextCommand { get; }
    public ICommand OpenWebCommand { get; }
    public ICommand AddLanguagesCommand { get; }
    public ICommand TryAgainAsCommand { get; }
    public ICommand ShowPdfCardCommand { get; }
    public ICommand ShowTextCardCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand HelpWebCommand { get; }
    public ICommand ReportProblemCommand { get; }
    public ICommand CheckForUpdatesCommand { get; }

    private AppScreen screen;

    /// <summary>
    /// The one switch between the window's states. Many computed properties read it.
    /// </summary>
    public AppScreen Screen
    {
        get => screen;
        private set
        {
            // Dependents are raised only when Set reports a real change, so assigning the same
            // screen twice triggers no refresh.
            if (Set(ref screen, value))
            {
                Raise(nameof(IsBusy));
                Raise(nameof(CanStartOver));
                Raise(nameof(CanRetry));
                Raise(nameof(CanUseResult));
                Raise(nameof(NeedsPassword));
                Raise(nameof(ShowDropCard));
                Raise(nameof(FailureTitle));
                Raise(nameof(ChooseFileIsSecondary));
                RefreshCommands();
            }
        }
    }

    /// <summary>
    /// Processing is the only busy screen. Cancel, Open and Shutdown depend on this.
    /// </summary>
    public bool IsBusy => Screen == AppScreen.Processing;

    /// <summary>
    /// Token source of the running recognition job. It is disposed and cleared when the job reaches
    /// a result, a failure or a reset.
    /// </summary>
    private CancellationTokenSource? jobCancellation;
    /// <summary>
    /// Generation counter for jobs. Work that captured an older value must not apply its outcome.
    /// </summary>
    private int jobId;
    /// <summary>
    /// True only while ConfirmLeave's dialog is open. BuildAndSaveAsync reads it so it does not
    /// open a save dialog on top of that prompt.
    /// </summary>
    private bool modalOpen;
    private string? sourcePath;
    /// <summary>
    /// Kept after a job so Retry, TryAgainAs, the preview and exports can reuse the same password.
    /// ShowFailure clears it unless the failure asks for a password.
    /// </summary>
    private string? jobPassword;
    private ResultArtifacts? artifacts;
    /// <summary>Cancellation for the document-format export, independent of the
    /// recognition job so finishing the one never disturbs the other.</summary>
    private CancellationTokenSource? exportCancellation;
    /// <summary>
    /// Non-null exactly while an export runs. IsExporting and all of the export display properties
    /// derive from it.
    /// </summary>
    private ExportBuildState? exportBuild;
    private IPdfPreview? preview;
    private ProcessingResult? result;
    private FailureInfo? failure;
    private LanguageChoice? selectedChoice;
    private PickerItem? selectedPickerItem;
    private IReadOnlyList<string> installedTags = Array.Empty<string>();
    private IReadOnlyList<PickerItem> pickerItems = Array.Empty<PickerItem>();
    private string stepText = string.Empty;
    private string pageProgressText = string.Empty;
    private double progressFraction;
    private bool isProgressIndeterminate = true;
    private string progressValueText = "In progress";
    private bool isCancelling;
    private bool didCopy;
    /// <summary>
    /// Token for the "Copied" label. Only the most recent copy may switch it back.
    /// </summary>
    private int copyFeedbackId;
    private ResultCard narrowCard;
    private WpfMedia.BitmapSource? previewImage;
    /// <summary>
    /// Zero-based index of the page currently rendered. It changes only after a render succeeds.
    /// </summary>
    private int previewPageIndex;
    private int previewPageCount;
    /// <summary>
    /// Generation counter for preview loads and renders, bumped by each load and by DisposeResult.
    /// </summary>
    private int previewRequest;
    private NoticeContent? notice;
    private string? storedTextNotice;
    private bool updatesAutomatic;

    /// <summary>
    /// True while an export build exists. Several command predicates and HasLayoutNotice read it.
    /// </summary>
    public bool IsExporting => exportBuild != null;
    public Task? CurrentExport { get; private set; }
    /// <summary>
    /// Format choice is locked while an export runs, so only one export exists at a time.
    /// </summary>
    public bool CanChooseSaveFormat => !IsExporting;
    public string ExportTitle => exportBuild?.Title ?? string.Empty;
    public string ExportPageText => exportBuild?.PageText ?? string.Empty;
    public double ExportFraction => exportBuild?.Fraction ?? 0;
    /// <summary>
    /// With no build, progress reports indeterminate rather than zero.
    /// </summary>
    public bool IsExportIndeterminate => exportBuild?.IsIndeterminate ?? true;
    public string ExportValueText => exportBuild?.ValueText ?? string.Empty;

    /// <summary>Explains why headings and pictures are absent from a result when
    /// the optional model is missing, without failing anything else.</summary>
    public string LayoutNotice
    {
        get
        {
            // Nothing is said when there is no model store, when it is disabled or when the model
            // is already ready.
            if (modelStore == null || !modelStore.Enabled
                || modelStore.Status.State == Layout.ModelState.Ready)
            {
                return string.Empty;
            }

            var status = modelStore.Status;
            // The fraction becomes a whole percent by truncation. For example, 0.457 gives 45.
            int percent = (int)(status.Fraction * 100);
            // A percentage is appended only while downloading and at 1% or more. A fraction of
            // 0.004 truncates to 0, so the plain notice is shown.
            return status.State == Layout.ModelState.Downloading && percent > 0
                ? $"{LayoutPendingNotice} Downloading: {percent}%."
                : LayoutPendingNotice;
        }
    }

    /// <summary>
    /// Hidden during an export. SetExportBuild raises this property so the notice reappears when
    /// the export ends.
    /// </summary>
    public bool HasLayoutNotice => LayoutNotice.Length > 0 && !IsExporting;

    // ------------------------------------------------------------------

    public bool CanStartOver => screen is AppScreen.Result or AppScreen.Failed or AppScreen.Password;

    /// <summary>
    /// Requires a failure marked retryable and a remembered source path. ResetToStart clears the
    /// path, which disables retry.
    /// </summary>
    public bool CanRetry => Screen == AppScreen.Failed && failure is { CanRetry: true } && sourcePath != null;

    /// <summary>
    /// Every result action depends on this. Both the screen and a stored result are required.
    /// </summary>
    public bool CanUseResult => Screen == AppScreen.Result && result != null;

    public bool NeedsPassword => Screen == AppScreen.Password;

    /// <summary>
    /// True only for a result on screen whose artifacts report no saved copy yet. It is raised
    /// after each successful save.
    /// </summary>
    public bool HasUnsavedResult
    {
        get
        {
            return Screen == AppScreen.Result
                && artifacts != null && !artifacts.HasSavedCopy;
        }
    }

    // ------------------------------------------------------------------

    public string? SourcePath => sourcePath;

    /// <summary>
    /// Shown during processing and failures. It falls back to generic text when no path is known.
    /// </summary>
    public string SourceName => sourcePath != null ? Path.GetFileName(sourcePath) : "Processing document";

    public ProcessingResult? Result => result;

    public ResultArtifacts? Artifacts => artifacts;

    /// <summary>
    /// Falls back to the shared failed title when no failure is recorded.
    /// </summary>
    public string FailureTitle => failure?.Title ?? FailureMessages.FailedTitle;

    public string FailureMessage => failure?.Message ?? string.Empty;

    public bool FailureOffersAddLanguages => failure?.Action == FailureAction.AddLanguages;

    /// <summary>"Choose another file" steps back when one can already be tried.</summary>
    public bool ChooseFileIsSecondary => CanRetry || FailureOffersAddLanguages;

    /// <summary>
    /// The failure's suggested action decides which follow-up button is offered.
    /// </summary>
    public bool FailureOffersWeb => failure?.Action == FailureAction.OpenWeb;

    public string StepText
    {
        get => stepText;
        private set => Set(ref stepText, value);
    }

    /// <summary>
    /// Empty for single-page or unknown totals; ApplyProgress fills it.
    /// </summary>
    public string PageProgressText
    {
        get => pageProgressText;
        private set => Set(ref pageProgressText, value);
    }

    /// <summary>Completed pages over total pages, or zero when indeterminate.</summary>
    public double ProgressFraction
    {
        get => progressFraction;
        private set => Set(ref progressFraction, value);
    }

    public bool IsProgressIndeterminate
    {
        get => isProgressIndeterminate;
        private set => Set(ref isProgressIndeterminate, value);
    }

    public string ProgressValueText
    {
        get => progressValueText;
        private set => Set(ref progressValueText, value);
    }

    /// <summary>
    /// The setter also relabels the cancel button and re-reads the commands, so Cancel greys out as
    /// soon as it is accepted.
    /// </summary>
    public bool IsCancelling
    {
        get => isCancelling;
        private set
        {
            if (Set(ref isCancelling, value))
            {
                Raise(nameof(CancelLabel));
                RefreshCommands();
            }
        }
    }

    public string CancelLabel => isCancelling ? "Cancelling…" : "Cancel";

    /// <summary>
    /// Raising CopyLabel alongside keeps the button text in step with the flag.
    /// </summary>
    public bool DidCopy
    {
        get => didCopy;
        private set
        {
            if (Set(ref didCopy, value))
            {
                Raise(nameof(CopyLabel));
            }
        }
    }

    public string CopyLabel => didCopy ? "Copied" : "Copy";

    /// <summary>The single narrow-window card in view.</summary>
    public ResultCard NarrowCard
    {
        get => narrowCard;
        set => Set(ref narrowCard, value);
    }

    /// <summary>
    /// Formatted with the invariant culture. For example, 1 page of scan.pdf gives "1 page ·
    /// scan.pdf" and 3 pages give "3 pages · scan.pdf".
    /// </summary>
    public string PageCountText => result is { } r
        ? string.Create(CultureInfo.InvariantCulture, $"{r.PageCount} {(r.PageCount == 1 ? "page" : "pages")} · {SourceName}")
        : string.Empty;

    /// <summary>
    /// True only when a result exists and reports no text. With no result it is false.
    /// </summary>
    public bool IsNoText => result is { HasText: false };

    /// <summary>Whether the source was a PDF.</summary>
    public bool SourceIsPdf => result?.SourceIsPdf ?? false;

    /// <summary>
    /// Empty for no-text results, so the preview area shows nothing.
    /// </summary>
    public string TextPreview => result is { } r && !IsNoText ? r.TextPreview : string.Empty;

    public bool IsTextPreviewTruncated => result?.IsTextPreviewTruncated ?? false;

    /// <summary>
    /// The setter also raises ShowNextSteps and re-reads the commands, because TryAgainAsCommand
    /// depends on the notice's key.
    /// </summary>
    public NoticeContent? Notice
    {
        get => notice;
        private set
        {
            if (Set(ref notice, value))
            {
                Raise(nameof(ShowNextSteps));
                RefreshCommands();
            }
        }
    }

    public string? StoredTextNotice
    {
        get => storedTextNotice;
        private set => Set(ref storedTextNotice, value);
    }

    /// <summary>
    /// Next steps appear only for a result with text and no notice above the cards.
    /// </summary>
    public bool ShowNextSteps => Screen == AppScreen.Result
        && result != null && !IsNoText && notice == null;

    public WpfMedia.BitmapSource? PreviewImage
    {
        get => previewImage;
        // Replaced by each successful page render. DisposeResult clears it.
        private set => Set(ref previewImage, value);
    }

    /// <summary>One-based page number of the preview shown.</summary>
    public int PreviewPageNumber => previewPageIndex + 1;

    /// <summary>
    /// Stays zero until a preview has loaded.
    /// </summary>
    public int PreviewPageCount => previewPageCount;

    /// <summary>
    /// Page navigation is shown only for documents with two or more preview pages.
    /// </summary>
    public bool HasPreviewPages => previewPageCount > 1;

    /// <summary>
    /// Built from the one-based number. For example, index 0 of 4 pages gives "Page 1 of 4".
    /// </summary>
    public string PreviewPageText =>
        string.Create(CultureInfo.InvariantCulture, $"Page {PreviewPageNumber} of {previewPageCount}");

    /// <summary>True when no recognition pack is installed at all.</summary>
    public bool NoPackInstalled => installedTags.Count == 0;

    /// <summary>The drop card shows only once a pack is installed.</summary>
    public bool ShowDropCard => !NoPackInstalled;

    public IReadOnlyList<PickerItem> PickerItems
    {
        get => pickerItems;
        private set => Set(ref pickerItems, value);
    }

    /// <summary>Settable so the ComboBox's two-way binding can take it; choosing
    /// "Add languages…" instead opens the installer.</summary>
    public PickerItem? SelectedPickerItem
    {
        get => selectedPickerItem;
        set
        {
            // A null from the binding is refused. Re-raising makes the ComboBox read back the
            // current selection.
            if (value == null)
            {
                Raise(nameof(SelectedPickerItem));
                return;
            }
            // The "Add languages…" entry never becomes the selection. The field is left unchanged,
            // and the re-read and installer request are posted so they run after the binding's own
            // update finishes.
            if (value.Kind == PickerItemKind.AddLanguages)
            {
                // Rebind to the previous selection before leaving the screen.
                PostToUi(() =>
                {
                    Raise(nameof(SelectedPickerItem));
                    RaiseAddLanguages();
                });
                return;
            }
            // Items without a choice are ignored. Language items go through SelectChoice, which
            // also saves the choice.
            if (value.Choice is { } chosen)
            {
                SelectChoice(chosen);
            }
        }
    }

    public LanguageChoice? SelectedChoice => selectedChoice;

    public IReadOnlyList<string> InstalledTags => installedTags;

    /// <summary>Shown when a stand-in is selected.</summary>
    public string? StandInNote =>
        selectedChoice is { Kind: LanguageChoiceKind.StandIn } stand &&
        LanguageCatalog.FindPack(stand.EngineTag) is { } pack
            ? $"Read with the {pack.DisplayName} language pack. Some accented letters may be wrong."
            : null;

    /// <summary>
    /// Count beyond the short list. For example, 12 unsupported languages with 5 shown gives 7.
    /// </summary>
    public int UnsupportedMoreCount => LanguageCatalog.Unsupported.Count - UnsupportedLinksShown;

    // ------------------------------------------------------------------
    // Appearance and updates

    public AppearanceSetting Appearance
    {
        // Read straight from the stored settings, so it reflects the last saved value.
        get => settings.Appearance;
        set
        {
            // Choosing the same appearance again does nothing, so it causes no save or event.
            if (settings.Appearance == value)
            {
                return;
            }
            // Saved first, then announced to bindings and to the AppearanceChanged listeners.
            settings = settings with { Appearance = value };
            settingsStore.Save(settings);
            Raise(nameof(Appearance));
            AppearanceChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// The view's toggle for automatic update checks.
    /// </summary>
    public bool UpdatesAutomatic
    {
        get => updatesAutomatic;
        set
        {
            if (Set(ref updatesAutomatic, value))
            {
                // Passed to the updater only when the value actually changed.
                Updater.CheckAutomatically = value;
            }
        }
    }

    // ------------------------------------------------------------------

    /// <summary>Rebuilds the language picker from the installed packs, keeping the
    /// current choice while it is still available. After installing, prefer what
    /// was just added.</summary>
    public void RefreshLanguages(IReadOnlyList<string>? newlyInstalled = null)
    {
        // Installed packs are queried again each time, so packs added or removed outside the app
        // are picked up.
        installedTags = languageEnvironment.InstalledTags();
        var picker = LanguageCatalog.BuildPicker(installedTags, DisplayNameForTag);

        // The current choice is kept only if its key still resolves against the new set of tags.
        var current = selectedChoice == null
            ? null
            : LanguageCatalog.ResolveChoice(selectedChoice.Key, installedTags);
        // Consulted only when the current choice is gone: the first newly installed tag that
        // resolves wins.
        var fromInstall = current == null && newlyInstalled != null
            ? newlyInstalled.Select(tag => LanguageCatalog.ResolveChoice(tag, installedTags))
                .FirstOrDefault(choice => choice != null)
            : null;
        // The final fallback asks the environment for a default, given the saved language key. It
        // may still be null when nothing is installed.
        var choice = current ?? fromInstall
            ?? languageEnvironment.ChooseDefault(installedTags, settings.LanguageKey);

        var items = new List<PickerItem>();
        // Installed packs come first, and none of them starts a separator.
        items.AddRange(picker.Installed.Select(c =>
            new PickerItem(PickerItemKind.Language, c.DisplayName, c, false)));
        // Separates the "Installed" group from the offer group beneath it.
        items.AddRange(picker.StandIns.Select((c, i) =>
            new PickerItem(PickerItemKind.Language, c.DisplayName, c,
                i == 0 && picker.Installed.Count > 0)));
        // Separated from the languages above it, unless the list is otherwise empty.
        items.Add(new PickerItem(PickerItemKind.AddLanguages, "Add languages…", null,
            items.Count > 0));
        // Published before the selection below so the bound list already contains the item being
        // selected.
        PickerItems = items;

        selectedChoice = choice;
        // Assigned to the fields, bypassing the setter, so refreshing the picker never saves a
        // language choice.
        selectedPickerItem = choice == null
            ? null
            : items.FirstOrDefault(i => i.Choice?.Key == choice.Key);
        Raise(nameof(SelectedChoice));
        Raise(nameof(SelectedPickerItem));
        Raise(nameof(StandInNote));
        Raise(nameof(InstalledTags));
        Raise(nameof(NoPackInstalled));
        Raise(nameof(ShowDropCard));
        // The choose-file command depends on NoPackInstalled, which may just have changed.
        RefreshCommands();
    }

    /// <summary>Records an explicit language choice and remembers it.</summary>
    public void SelectChoice(LanguageChoice choice)
    {
        selectedChoice = choice;
        // Null when the picker has no item with this key, for example before RefreshLanguages has
        // listed it.
        selectedPickerItem = pickerItems.FirstOrDefault(i => i.Choice?.Key == choice.Key);
        // The key is saved so RefreshLanguages can offer the same language by default next time.
        settings = settings with { LanguageKey = choice.Key };
        settingsStore.Save(settings);
        Raise(nameof(SelectedChoice));
        Raise(nameof(SelectedPickerItem));
        Raise(nameof(StandInNote));
    }

    /// <summary>Marks the one-time first-run language prompt as shown. Returns true
    /// when it should be shown, that is when one of the user's languages has no
    /// installed pack.</summary>
    public bool ConsumeFirstRunLanguagePrompt(IReadOnlyList<string> userLanguages)
    {
        // The prompt is considered at most once; after the first call this always returns false.
        if (settings.LanguagesPromptShown)
        {
            return false;
        }
        // The flag is saved before the check, so the prompt is not offered again even when no
        // language turns out to be missing.
        settings = settings with { LanguagesPromptShown = true };
        settingsStore.Save(settings);
        // Shows the prompt only if at least one of the user's languages lacks an installed pack.
        return LanguageOffer.MissingFromUserLanguages(installedTags, userLanguages).Count > 0;
    }

    /// <summary>Asks for the language installer to be opened.</summary>
    public void RequestAddLanguages() => RaiseAddLanguages();

    // ------------------------------------------------------------------
    // Start

    public void Open(string path)
    {
        // Only one recognition job runs at a time; the user is told to wait or cancel instead.
        if (IsBusy)
        {
            dialogs.Alert(ActionFailedTitle, BusyMessage);
            return;
        }
        // The file must exist and have a supported type according to DocumentFiles.
        if (!File.Exists(path) || !DocumentFiles.IsSupported(path))
        {
            dialogs.Alert(ActionFailedTitle, "Choose a PDF, PNG, JPEG, TIFF, BMP file.");
            return;
        }
        // A null choice means RefreshLanguages found nothing installed to use.
        if (selectedChoice == null)
        {
            dialogs.Alert(ActionFailedTitle, NoPackMessage);
            return;
        }
        // Opening a new file must not silently replace a result still waiting
        // to be saved elsewhere.
        if (HasUnsavedResult && !ConfirmLeave("Discard and Open New Document"))
        {
            return;
        }
        // The first attempt carries no password. A password-protected file leads to the Password
        // screen and then to SubmitPassword.
        Begin(path, null);
    }

    public void SubmitPassword(string password)
    {
        // Ignored outside the Password screen, without a source path or for an empty password.
        if (!NeedsPassword || sourcePath == null || string.IsNullOrEmpty(password))
        {
            return;
        }
        // Runs the same file again, now with the password.
        Begin(sourcePath, password);
    }

    // ------------------------------------------------------------------
    // Cancellation and reset

    public void Cancel()
    {
        // A second cancel request changes nothing once one has been accepted.
        if (!IsBusy || jobCancellation == null)
        {
            return;
        }
        // Setting IsCancelling first disables the Cancel command. The job stops when the processor
        // observes the token, and RunAsync then resets to the start screen.
        IsCancelling = true;
        jobCancellation.Cancel();
    }

    public void RequestStartOver()
    {
        // Starting over is possible only from the Result, Failed and Password screens.
        if (!CanStartOver)
        {
            return;
        }
        if (HasUnsavedResult && !ConfirmLeave("Discard and Start Over"))
        {
            return;
        }
        // Disposes the result and returns to the start screen.
        ResetToStart();
    }

    public void Retry()
    {
        // Reuses the stored password, which ShowFailure cleared unless the failure was about a
        // password.
        if (CanRetry)
        {
            Begin(sourcePath!, jobPassword);
        }
    }

    /// <summary>Runs the same file again with another language, offered once a
    /// mis-recognition is suspected.</summary>
    public void TryAgainAs(string? languageKey)
    {
        // A null or unresolvable key does nothing, as does a call when no result is shown.
        if (!CanUseResult || sourcePath == null || LanguageCatalog.ResolveChoice(languageKey, installedTags) is not { } chosen)
        {
            return;
        }
        // Selecting first also saves the choice, and RunAsync reads selectedChoice when it builds
        // the request.
        SelectChoice(chosen);
        Begin(sourcePath, jobPassword);
    }

    /// <summary>Asks for somewhere to write the chosen file. Cancelling leaves the
    /// result untouched and still saveable.</summary>
    public void Save(ArtifactKind kind)
    {
        // Nothing happens without a usable result and its artifacts.
        if (!CanUseResult || artifacts is not { } owner)
        {
            return;
        }
        // SaveCopy shows the dialog and reports write errors itself.
        SaveCopy(kind);
    }

    /// <summary>Asks before leaving a result that has not been saved.</summary>
    private bool ConfirmLeave(string confirmLabel)
    {
        // Marks the dialog as open for its whole duration. The finally block clears the flag even
        // if the dialog throws.
        modalOpen = true;
        try
        {
            // Once the user leaves, the job directory's owner goes at once, so a build still under
            // way must not be allowed to finish into a directory being deleted; staying keeps it.
            if (!dialogs.Confirm(LeaveTitle, LeaveMessage, confirmLabel))
            {
                return false;
            }
            // The export is cancelled only once leaving is confirmed. Staying lets it run on.
            exportCancellation?.Cancel();
            return true;
        }
        finally
        {
            modalOpen = false;
        }
    }

    // ------------------------------------------------------------------
    // Word and Markdown: suggested copies built from the result

    /// <summary>Builds a searchable Word or Markdown copy, then asks where to save
    /// it. The conversion runs away from the UI thread and can be cancelled; the
    /// searchable PDF and the text file are untouched either way.</summary>
    public Task SaveExportAsync(ExportFormat format) =>
        CurrentExport = BuildAndSaveAsync(format);

    /// <summary>
    /// Cancels the token. BuildAndSaveAsync then catches the cancellation and tidies up.
    /// </summary>
    public void CancelExport() => exportCancellation?.Cancel();

    /// <summary>
    /// Builds the export and then offers to save it. SaveExportAsync stores the returned task in
    /// CurrentExport.
    /// </summary>
    private async Task BuildAndSaveAsync(ExportFormat format)
    {
        // Requiring no export in progress keeps at most one build running.
        if (!CanUseResult || IsExporting || result == null || artifacts == null)
        {
            return;
        }

        // Everything the build needs, captured now: starting over meanwhile
        // must not swap in values for a different document.
        var source = result;
        var owner = artifacts;
        int job = jobId;
        string? language = selectedChoice?.EngineTag;
        string? password = jobPassword;
        // A new token source for each export, published in exportCancellation so CancelExport,
        // ConfirmLeave and DisposeResult can reach it.
        var cancellation = new CancellationTokenSource();
        exportCancellation = cancellation;
        // Starts at 0 of the result's page count in the Writing stage until the exporter reports.
        SetExportBuild(new ExportBuildState(format, 0, source.PageCount, ExportStage.Writing));

        // Updates are dropped once the document changed or a newer export replaced this one.
        var progress = new ContextProgress<ExportProgress>(uiContext, update =>
        {
            if (job == jobId && exportCancellation == cancellation)
            {
                SetExportBuild(new ExportBuildState(format, update.CompletedPages,
                    update.TotalPages, update.Stage));
            }
        });

        ExportOutcome? outcome = null;
        string? failureMessage = null;
        try
        {
            // CancellationToken.None lets the task always start. Cancellation is left to the
            // exporter through the token.
            outcome = await Task.Run(
                () => exporter.Build(format, source, language, password, progress,
                    cancellation.Token),
                CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            // The outcome is null and everything is released below.
        }
        catch (DocumentExportException ex)
        {
            // The exporter's own message is shown as it is.
            failureMessage = ex.Message;
        }
        catch (Exception)
        {
            // Any other failure gets a generic message chosen by format.
            failureMessage = format == ExportFormat.Word
                ? "The Word document could not be created. Try again."
                : "The Markdown file could not be created. Try again.";
        }

        // The field is cleared only if it still refers to this export, so a newer export's source
        // is never dropped.
        if (exportCancellation == cancellation)
        {
            exportCancellation = null;
        }
        // Read before Dispose, since the source cannot be queried safely afterwards.
        bool cancelled = cancellation.IsCancellationRequested;
        cancellation.Dispose();

        // Compares the captured job id. A change means the result was disposed or replaced during
        // the build.
        if (job != jobId)
        {
            // The document changed while the build ran: its directory is removed
            // and the result never reaches the screen.
            DeleteJobDirectory(source);
            return;
        }

        // The progress view is closed before any dialog below is shown.
        SetExportBuild(null);
        // Leaving cancels the export, and a save dialog must not open on top of a leave prompt or
        // after the user chose to leave.
        if (cancelled || modalOpen)
        {
            return;
        }
        if (failureMessage != null)
        {
            dialogs.Alert(ActionFailedTitle, failureMessage);
            return;
        }
        // Neither cancelled nor failed: the outcome is present.
        if (outcome == null)
        {
            return;
        }

        Announcement?.Invoke(format == ExportFormat.Word
            ? "Word document ready" : "Markdown ready");
        // The suggested name comes from the artifacts owning this result. A null destination means
        // the user cancelled.
        string? destination = dialogs.PickSaveLocation(outcome, owner.SuggestedName(outcome));
        if (destination == null)
        {
            return;
        }
        try
        {
            // Written through the captured owner. Failures arrive as ExportException and are shown
            // in an alert.
            owner.Save(outcome, destination);
        }
        catch (ExportException ex)
        {
            dialogs.Alert(ActionFailedTitle, ex.Message);
            return;
        }
        // A saved copy can change HasUnsavedResult, which guards leaving.
        Raise(nameof(HasUnsavedResult));
    }

    /// <summary>
    /// The one place that changes exportBuild, so every property derived from it is raised
    /// together.
    /// </summary>
    private void SetExportBuild(ExportBuildState? state)
    {
        exportBuild = state;
        // HasLayoutNotice is included because it is hidden while an export runs.
        foreach (string name in new[]
        {
            nameof(IsExporting), nameof(CanChooseSaveFormat), nameof(ExportTitle),
            nameof(ExportPageText), nameof(ExportFraction), nameof(IsExportIndeterminate),
            nameof(ExportValueText), nameof(HasLayoutNotice),
        })
        {
            Raise(name);
        }
        // Save and export commands depend on IsExporting.
        RefreshCommands();
    }

    /// <summary>Opens the saved PDF, first asking where to save it when it has not
    /// been saved yet.</summary>
    public void OpenPdf()
    {
        // Nothing to open without a shown result and its artifacts.
        if (!CanUseResult || artifacts == null)
        {
            return;
        }
        // An already saved PDF is opened directly. Otherwise SaveCopy asks for a location, and
        // cancelling it returns null, so nothing opens.
        string? path = artifacts.SavedPdfPath ?? SaveCopy(ArtifactKind.Pdf);
        // The alert appears only when the shell reports that it could not open the file.
        if (path != null && !shell.OpenFile(path))
        {
            dialogs.Alert(ActionFailedTitle, "The saved PDF could not be opened. Open it from the folder you saved it in.");
        }
    }

    /// <summary>Puts the recognized text on the clipboard and gives feedback.</summary>
    public async Task CopyTextAsync()
    {
        // Works only on a shown result. Its text file path is captured below.
        if (!CanUseResult || result is not { } completed)
        {
            return;
        }
        // Captured so a read that finishes after the document changed is discarded.
        int job = jobId;
        string textPath = completed.TextPath;
        // Clears any earlier "Copied" label before the new attempt.
        DidCopy = false;

        string text;
        try
        {
            // Read as UTF-8 on a pool thread, so a large file does not block the window.
            text = await Task.Run(() => File.ReadAllText(textPath, System.Text.Encoding.UTF8));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Read failures are reported only if the same document is still shown.
            if (job == jobId)
            {
                dialogs.Alert(ActionFailedTitle, "The text file could not be read for copying.");
            }
            return;
        }

        if (job != jobId)
        {
            return;
        }
        // A clipboard failure is reported. The label stays "Copy".
        if (!clipboard.TrySetText(text))
        {
            dialogs.Alert(ActionFailedTitle, "The recognized text could not be copied to the clipboard. Try again.");
            return;
        }

        DidCopy = true;
        // Each successful copy takes a new token. Only the latest copy's delay may switch the
        // label back. If a second copy happens 1 second after the first, the first delay finds the
        // token changed and leaves "Copied" showing until the second one ends.
        int feedback = ++copyFeedbackId;
        // The "Copied" label shows for 2 seconds.
        await Task.Delay(2000);
        if (copyFeedbackId == feedback)
        {
            DidCopy = false;
        }
    }

    /// <summary>Prepares the chosen file for dragging into Explorer and returns
    /// its path.</summary>
    public string StageDragFile(ArtifactKind kind)
    {
        // Throws when there is no result. StageForDrag does the actual staging.
        if (artifacts == null)
        {
            throw new InvalidOperationException("There is no result to drag.");
        }
        return artifacts.StageForDrag(kind);
    }

    public void ReportDragFailure(Exception ex)
    {
        // The exception's message is appended to the shared explanation.
        dialogs.Alert(ActionFailedTitle,
            $"The file could not be prepared for dragging. {ex.Message}");
    }

    public void Shutdown()
    {
        if (IsBusy)
        {
            // A running job is cancelled so it does not keep working after the window closes.
            jobCancellation?.Cancel();
        }
        // Releases the current result's files and preview and invalidates pending work through the
        // job id.
        DisposeResult();
    }

    // ------------------------------------------------------------------
    // Job

    private void Begin(string path, string? password)
    {
        // Stores the task so the job can be awaited. RunSafeAsync catches everything, so the task
        // is never faulted.
        CurrentJob = RunSafeAsync(path, password);
    }

    private async Task RunSafeAsync(string path, string? password)
    {
        try
        {
            // All expected outcomes are handled inside RunAsync.
            await RunAsync(path, password);
        }
        catch (OperationCanceledException)
        {
            // Handled inside RunAsync; this only keeps an escaped one from being
            // reported as a failure.
        }
        catch (Exception)
        {
            // Anything unhandled becomes the generic failure screen.
            ShowFailure(FailureMessages.Unexpected, false);
        }
    }

    private async Task RunAsync(string path, string? password)
    {
        // Releases the previous result, preview and export, and bumps jobId, before the new job
        // claims the next id.
        DisposeResult();
        // The job's identity. Progress and completion below compare against it.
        int job = ++jobId;
        // The previous job's token source is disposed before being replaced.
        jobCancellation?.Dispose();
        var cancellation = new CancellationTokenSource();
        jobCancellation = cancellation;
        sourcePath = path;
        jobPassword = password;
        failure = null;
        // Progress display is reset to an indeterminate "Opening document" state for the new file.
        IsCancelling = false;
        StepText = StepLabel(ProcessingStep.Opening);
        PageProgressText = string.Empty;
        IsProgressIndeterminate = true;
        ProgressFraction = 0;
        ProgressValueText = "In progress";
        Raise(nameof(SourceName));
        Raise(nameof(SourcePath));
        // Set last so the raised dependents see the fields already prepared for the new job.
        Screen = AppScreen.Processing;

        // Progress from a superseded job is ignored.
        var progress = new ContextProgress<ProcessingProgress>(uiContext, update =>
        {
            if (job == jobId)
            {
                ApplyProgress(update);
            }
        });

        // The engine tag comes from the current choice, which Open checks before starting.
        var request = new ProcessingRequest(path, selectedChoice!.EngineTag, password);

        try
        {
            // The processor does the recognition. The token is the one that Cancel and Shutdown
            // trigger.
            var completed = await processor.ProcessAsync(request, progress, cancellation.Token);
            if (job != jobId)
            {
                // The job was abandoned after recognition finished but before the
                // result could be shown; delete the directory it was kept alive for.
                DeleteJobDirectory(completed);
                return;
            }
            // The job is still current, so its result is shown.
            ShowResult(completed);
        }
        catch (OperationCanceledException)
        {
            // A cancelled job returns to the start screen only if it is still the current job.
            if (job == jobId)
            {
                ResetToStart();
            }
        }
        catch (ProcessingException ex)
        {
            if (job == jobId)
            {
                // The failure type decides both the message and whether the Password screen is
                // shown instead of Failed.
                ShowFailure(FailureMessages.For(ex), FailureMessages.NeedsPassword(ex));
            }
        }
        catch (Exception) when (job == jobId)
        {
            ShowFailure(FailureMessages.Unexpected, false);
        }
    }

    private void ApplyProgress(ProcessingProgress update)
    {
        StepText = StepLabel(update.Step);
        // A single page or an unknown total keeps the bar indeterminate.
        bool hasPages = update.TotalPages > 1;
        IsProgressIndeterminate = !hasPages;
        // Shows, for example, "Page 2 of 5" once a current page is known.
        PageProgressText = hasPages && update.CurrentPage > 0
            ? string.Create(CultureInfo.InvariantCulture, $"Page {update.CurrentPage} of {update.TotalPages}")
            : string.Empty;
        // Completed over total pages, kept within 0 to 1. For example, 3 of 5 gives 0.6.
        ProgressFraction = hasPages
            ? Math.Clamp((double)update.CompletedPages / update.TotalPages, 0d, 1d)
            : 0d;
        // Matching text, such as "3 of 5 pages done".
        ProgressValueText = hasPages
            ? string.Create(CultureInfo.InvariantCulture, $"{update.CompletedPages} of {update.TotalPages} pages done")
            : "In progress";
    }

    /// <summary>
    /// Steps without a specific label read "Working".
    /// </summary>
    private static string StepLabel(ProcessingStep step) => step switch
    {
        ProcessingStep.Opening => "Opening document",
        ProcessingStep.ReadingPage => "Reading text",
        ProcessingStep.WritingPdf => "Writing searchable PDF",
        ProcessingStep.Checking => "Checking the result",
        _ => "Working",
    };

    private void ShowResult(ProcessingResult completed)
    {
        result = completed;
        // The artifacts own the job's files, kept under the staging root, until they are disposed.
        artifacts = new ResultArtifacts(completed, stagingRoot);
        // The job has finished, so its token source is no longer needed.
        jobCancellation?.Dispose();
        jobCancellation = null;
        failure = null;
        Raise(nameof(Result));
        Raise(nameof(Artifacts));
        Raise(nameof(PageCountText));
        Raise(nameof(IsNoText));
        Raise(nameof(SourceIsPdf));
        Raise(nameof(TextPreview));
        Raise(nameof(IsTextPreviewTruncated));
        // A narrow layout opens on the recognized text when there is any.
        NarrowCard = completed.HasText ? ResultCard.Text : ResultCard.Pdf;
        // The stored-text notice is only for results with pages listed in StoredTextPages.
        StoredTextNotice = completed.StoredTextPages.Count > 0
            ? NoticeText.StoredText(completed.StoredTextPages)
            : null;
        var resultNotice = completed.Notice;
        // A notice is built only when ShowsAboveCards allows it. The suggested language's name is
        // included when that language is installed.
        Notice = resultNotice != null && NoticeText.ShowsAboveCards(resultNotice, completed.HasText)
            ? NoticeText.For(resultNotice, completed.HasText, selectedChoice?.DisplayName,
                SuggestedName(resultNotice), completed.PageCount)
            : null;
        // Switched after the result fields are set, so the dependents raised by the Screen setter
        // read the new result.
        Screen = AppScreen.Result;
        Raise(nameof(HasUnsavedResult));
        Raise(nameof(ShowNextSteps));
        // The preview loads after the result is visible, with the same password. Its failures are
        // silent.
        PreviewTask = LoadPreviewAsync(completed.PdfPath, jobPassword);
        Announcement?.Invoke("Document ready");
    }

    /// <summary>
    /// Null when the notice suggests no language or that language does not resolve to an installed
    /// pack.
    /// </summary>
    private string? SuggestedName(ResultNotice notice) =>
        notice.SuggestedLanguageKey is { } key
            ? LanguageCatalog.ResolveChoice(key, installedTags)?.DisplayName
            : null;

    private void ShowFailure(FailureInfo info, bool password)
    {
        // A failure also discards any earlier result and bumps the job id.
        DisposeResult();
        jobCancellation?.Dispose();
        jobCancellation = null;
        failure = info;
        // The password survives only for password failures. Otherwise Retry runs without one.
        if (!password)
        {
            jobPassword = null;
        }
        Raise(nameof(FailureMessage));
        Raise(nameof(FailureOffersAddLanguages));
        Raise(nameof(FailureOffersWeb));
        Raise(nameof(ChooseFileIsSecondary));
        // Password failures go to the Password screen, so SubmitPassword can re-run the same file.
        Screen = password ? AppScreen.Password : AppScreen.Failed;
        Announcement?.Invoke(info.Title);
    }

    private void ResetToStart()
    {
        // Everything tied to the last file is released, including the path and password, so
        // CanRetry becomes false.
        DisposeResult();
        jobCancellation?.Dispose();
        jobCancellation = null;
        sourcePath = null;
        jobPassword = null;
        failure = null;
        IsCancelling = false;
        Raise(nameof(SourceName));
        Raise(nameof(SourcePath));
        Screen = AppScreen.Start;
    }

    /// <summary>Increments the job id so results started before this call are not
    /// applied after it, then releases the job's temp files and preview.</summary>
    private void DisposeResult()
    {
        jobId++;
        // A running export is cancelled. Its continuation then sees the changed job id.
        exportCancellation?.Cancel();
        exportCancellation = null;
        if (exportBuild != null)
        {
            // Raised only when there was a build, which avoids refreshing when nothing changed.
            SetExportBuild(null);
        }
        // Invalidates in-flight preview loads and renders, so they neither apply images nor keep
        // their preview.
        previewRequest++;
        // Stops a pending copy delay from switching the label after a new document appears.
        copyFeedbackId++;
        preview?.Dispose();
        preview = null;
        artifacts?.Dispose();
        artifacts = null;
        result = null;
        // Backing fields are cleared directly, and the whole set is raised once below.
        previewImage = null;
        previewPageIndex = 0;
        previewPageCount = 0;
        notice = null;
        storedTextNotice = null;
        didCopy = false;

        // Raises every property that reads the cleared fields, including HasUnsavedResult so
        // leaving no longer asks.
        foreach (string name in new[]
        {
            nameof(Result), nameof(Artifacts), nameof(PageCountText), nameof(IsNoText), nameof(SourceIsPdf), nameof(TextPreview),
            nameof(PreviewImage), nameof(Notice), nameof(StoredTextNotice), nameof(DidCopy), nameof(CopyLabel),
            nameof(ShowNextSteps), nameof(PreviewPageText), nameof(HasPreviewPages), nameof(HasUnsavedResult),
        })
        {
            Raise(name);
        }
    }

    /// <summary>Deletes the directory a result's artifacts owned, for a job that
    /// was abandoned before its result was shown. Disposing the artifacts
    /// is what removes the directory.</summary>
    private static void DeleteJobDirectory(ProcessingResult completed)
    {
        // The temporary artifacts object is disposed at the end of the method, which removes the
        // directory.
        using var abandoned = new ResultArtifacts(completed, Path.GetTempPath());
    }

    // ------------------------------------------------------------------
    // Preview

    private async Task LoadPreviewAsync(string pdfPath, string? password)
    {
        // Claims a new request, so any earlier load or render is treated as stale.
        int request = ++previewRequest;
        IPdfPreview? opened;
        try
        {
            // Opened on a pool thread. IO and invalid-operation errors simply leave no preview.
            opened = await Task.Run(() => previewLoader.Open(pdfPath, password));
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
        {
            opened = null;
        }

        if (opened == null)
        {
            // Failing to draw the preview must not spoil the result itself.
            return;
        }
        // A newer load or a reset happened meanwhile, so this preview is disposed and never shown.
        if (request != previewRequest)
        {
            opened.Dispose();
            return;
        }

        preview = opened;
        // The page count is stored before rendering, because ShowPreviewPageAsync checks indexes
        // against it.
        previewPageCount = opened.PageCount;
        Raise(nameof(PreviewPageCount));
        Raise(nameof(HasPreviewPages));
        // The first page is shown once the preview has opened.
        await ShowPreviewPageAsync(0);
    }

    private async Task ShowPreviewPageAsync(int index)
    {
        // Copied locally so a reset during the render cannot swap the preview being used.
        IPdfPreview? view = preview;
        // Out-of-range requests, such as -1 from Previous, do nothing.
        if (view == null || index < 0 || index >= previewPageCount)
        {
            return;
        }
        // The request is captured so that an image arriving after a reset or a newer load is
        // dropped.
        int request = previewRequest;
        WpfMedia.BitmapSource image;
        try
        {
            image = await view.RenderAsync(index, CancellationToken.None);
        }
        catch (Exception ex) when (ex is ObjectDisposedException || ex is InvalidOperationException
            || ex is OperationCanceledException)
        {
            // A new document replaced this preview; drop the page silently.
            return;
        }
        if (request != previewRequest)
        {
            return;
        }

        // The index moves only after a successful render, so the navigation predicates match the
        // page shown.
        previewPageIndex = index;
        PreviewImage = image;
        Raise(nameof(PreviewPageNumber));
        Raise(nameof(PreviewPageText));
        // Previous and Next depend on the new index.
        RefreshCommands();
    }

    // ------------------------------------------------------------------
    // Saving

    /// <summary>Saves the chosen artifact under the user's chosen name in the
    /// chosen folder. Returns the chosen path, or null when the user cancels or
    /// the write fails.</summary>
    private string? SaveCopy(ArtifactKind kind)
    {
        // Callers have already checked that artifacts exist.
        var owner = artifacts!;
        // The dialog suggests the artifact's own name. Null means the user cancelled.
        string? destination = dialogs.PickSaveLocation(kind, owner.SuggestedName(kind));
        if (destination == null)
        {
            return null;
        }
        try
        {
            // Write errors arrive as ExportException and are shown, and the method returns null.
            owner.Save(kind, destination);
        }
        catch (ExportException ex)
        {
            dialogs.Alert(ActionFailedTitle, ex.Message);
            return null;
        }
        // A saved copy can clear HasUnsavedResult.
        Raise(nameof(HasUnsavedResult));
        return destination;
    }

    // ------------------------------------------------------------------

    private void ChooseFile()
    {
        // A cancelled picker returns null, and nothing happens.
        string? path = dialogs.PickDocument();
        if (path != null)
        {
            // Open applies the busy, file type and unsaved-result checks.
            Open(path);
        }
    }

    private void OpenWeb(object? parameter)
    {
        // A Uri is used as given, a string is treated as a campaign name, and anything else opens
        // nothing.
        var uri = parameter switch
        {
            Uri direct => direct,
            string campaign => WebLinks.FromCampaignName(campaign),
            _ => null,
        };
        if (uri != null)
        {
            OpenUri(uri);
        }
    }

    /// <summary>Shared by every external link so a failure is reported one way.</summary>
    private void OpenUri(Uri uri)
    {
        // Every external link is reported the same way when the shell cannot open it.
        if (!shell.OpenUri(uri))
        {
            dialogs.Alert(ActionFailedTitle, "Your browser could not be opened. Go to fastocr.example.");
        }
    }

    private void ReportProblem()
    {
        // Opens a mailto link for the problem report. If that fails, an alert with its own title
        // explains why.
        if (!shell.OpenUri(ProblemReport.CurrentMailtoUrl()))
        {
            dialogs.Alert("Report a Problem", ProblemReport.NoMailAppMessage);
        }
    }

    private void PostToUi(Action action)
    {
        // Without a context the action runs at once, on the current thread.
        if (uiContext == null)
        {
            action();
            return;
        }
        // Posting is asynchronous, so the action runs later on the UI context.
        uiContext.Post(_ => action(), null);
    }

    private void RaiseAddLanguages() => AddLanguagesRequested?.Invoke();

    private void RefreshCommands()
    {
        // Only commands with predicates are listed. Link, card, language, help, report and update
        // commands are always enabled.
        foreach (var command in new ICommand[]
        {
            ChooseFileCommand, NewDocumentCommand, CancelCommand, RetryCommand, SavePdfCommand, SaveTextCommand,
            SaveWordCommand, SaveMarkdownCommand, CancelExportCommand, OpenPdfCommand, CopyTextCommand,
            TryAgainAsCommand, PreviousPageCommand, NextPageCommand,
        })
        {
            ((RelayCommand)command).RaiseCanExecuteChanged();
        }
    }

    /// <summary>Display name of a language from its tag when it is unknown here.</summary>
    private static string? DisplayNameForTag(string tag)
    {
        // CultureInfo turns a known tag into a display name. An unknown tag falls back to the tag
        // itself.
        try
        {
            return CultureInfo.GetCultureInfo(tag).DisplayName;
        }
        catch (CultureNotFoundException)
        {
            return tag;
        }
    }

    /// <summary>Reports progress on the captured UI context, running the handler
    /// inline when there is none.</summary>
    private sealed class ContextProgress<T> : IProgress<T>
    {
        /// <summary>
        /// Null means reports are handled inline.
        /// </summary>
        private readonly SynchronizationContext? context;
        private readonly Action<T> handler;

        public ContextProgress(SynchronizationContext? context, Action<T> handler)
        {
            this.context = context;
            this.handler = handler;
        }

        /// <summary>
        /// Each call posts its own value, so reports arrive in the order they were posted to the
        /// context.
        /// </summary>
        public void Report(T value)
        {
            if (context == null)
            {
                handler(value);
                return;
            }
            context.Post(_ => handler(value), null);
        }
    }
}
