/*
 * Drives a three-phase dialog, Choose, Installing and Finished, for installing language packs. The
 * row list is built once in the constructor and never changes; search only filters which rows are
 * visible, and ticking a row re-evaluates whether Add can run. Add starts InstallAsync, which
 * marks the ticked rows, hands them to the install service with a cancellation source and a
 * progress sink that posts updates back to the dialog's context, then records the outcome and the
 * added tags. Try again returns to Choose and keeps installed rows out of the next run, while Tick
 * refreshes running timers when called once a second.
 */
using System.Diagnostics;
using System.Windows.Input;
using FastOCR.Languages;
using FastOCR.Web;

namespace FastOCR.UI;

/// <summary>
/// The add-languages dialog: choose packs (the user's own missing languages ticked first),
/// install them in one run with progress per pack, then the result and what to do next.
/// </summary>
public sealed class AddLanguagesViewModel : ViewModelBase
{
    private readonly IPackInstallService installer;
    private readonly IShell shell;
    private readonly SynchronizationContext? context;
    private readonly IReadOnlyList<PackRow> rows;
    /// <summary>
    /// Restarted at each install; row start times are offsets on it, so elapsed time is clock time
    /// minus the start.
    /// </summary>
    private readonly Stopwatch clock = new();
    /// <summary>
    /// Set only while an install runs, so Cancel outside an install does nothing.
    /// </summary>
    private CancellationTokenSource? cancellation;
    private AddLanguagesPhase phase;
    private string searchText = string.Empty;
    /// <summary>
    /// Starts as the full row list, the same instance as rows.
    /// </summary>
    private IReadOnlyList<PackRow> visibleChoices;
    private IReadOnlyList<PackRow> installingRows = Array.Empty<PackRow>();
    private PackInstallOutcome? outcome;

    public AddLanguagesViewModel(IReadOnlyList<string> installedTags, IReadOnlyList<string> userLanguages,
        IPackInstallService installer, IShell shell, SynchronizationContext? context)
    {
        this.installer = installer;
        this.shell = shell;
        this.context = context;
        var missing = LanguageOffer.MissingFromUserLanguages(installedTags, userLanguages);
        // The user's own languages come first and ticked; every other pack not yet installed
        // follows by name.
        rows = missing.Select(pack => new PackRow(pack, true))
            .Concat(LanguageCatalog.Packs
                .Where(pack => !missing.Contains(pack) && LanguageCatalog.MatchInstalled(pack.ApiTag, installedTags) == null)
                .OrderBy(pack => pack.DisplayName, StringComparer.CurrentCulture)
                .Select(pack => new PackRow(pack, false)))
            .ToList();
        // No search yet, so every row is visible.
        visibleChoices = rows;

        SkipCommand = new RelayCommand(() => CloseRequested?.Invoke());
        // The install task is discarded, so its result reaches the dialog only through the
        // properties it sets; Add is enabled only in Choose with at least one ticked row.
        AddCommand = new RelayCommand(() => _ = InstallAsync(),
            () => phase == AddLanguagesPhase.Choose && rows.Any(row => row.IsTicked));
        CancelCommand = new RelayCommand(Cancel);
        OpenWebCommand = new RelayCommand(() => shell.OpenUri(WebLinks.Build(Campaign.UnsupportedLanguage, "")));
        SettingsCommand = new RelayCommand(installer.OpenWindowsLanguageSettings);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke());
        TryAgainCommand = new RelayCommand(TryAgain);
        DoneCommand = new RelayCommand(() => CloseRequested?.Invoke());
        // Ticking changes whether Add can run, so each row's IsTicked change re-raises the
        // command's can-execute.
        foreach (var row in rows)
        {
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(PackRow.IsTicked))
                {
                    ((RelayCommand)AddCommand).RaiseCanExecuteChanged();
                }
            };
        }
    }

    /// <summary>Asks the window to close.</summary>
    public event Action? CloseRequested;

    public ICommand SkipCommand { get; }
    public ICommand AddCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand OpenWebCommand { get; }
    public ICommand SettingsCommand { get; }
    public ICommand CloseCommand { get; }
    public ICommand TryAgainCommand { get; }
    public ICommand DoneCommand { get; }

    public AddLanguagesPhase Phase
    {
        get => phase;
        private set
        {
            // Add also depends on the phase, so can-execute is re-raised only when Set reports a
            // real change.
            if (Set(ref phase, value))
            {
                ((RelayCommand)AddCommand).RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Tags the install added, including those of a partial result.</summary>
    public IReadOnlyList<string> AddedTags { get; private set; } = Array.Empty<string>();

    public bool HasChoices => rows.Count > 0;

    public string DisclosureText => HasChoices
        ? "Windows downloads the languages you choose from Microsoft. It may ask for administrator permission."
        : "Every language Windows can read is already installed.";

    public string SearchText
    {
        get => searchText;
        set
        {
            if (Set(ref searchText, value))
            {
                // Filtering always starts from the full row list with the search trimmed and case
                // ignored; a blank search matches every row, since every name contains the empty
                // string.
                VisibleChoices = rows
                    .Where(row => row.DisplayName.Contains(value.Trim(), StringComparison.CurrentCultureIgnoreCase))
                    .ToList();
            }
        }
    }

    /// <summary>The choices whose name matches the search text.</summary>
    public IReadOnlyList<PackRow> VisibleChoices
    {
        get => visibleChoices;
        private set => Set(ref visibleChoices, value);
    }

    /// <summary>The packs of the running or finished install.</summary>
    public IReadOnlyList<PackRow> InstallingRows
    {
        get => installingRows;
        private set => Set(ref installingRows, value);
    }

    public bool ResultIsSuccess => outcome == PackInstallOutcome.Success;

    /// <summary>Windows Settings can add a recognition pack on this Windows build.</summary>
    public bool ShowsSettings => installer.SettingsAddsOcrPack;

    /// <summary>
    /// Empty until an install finishes, and empty again once Try again clears the outcome.
    /// </summary>
    public string ResultText => outcome switch
    {
        PackInstallOutcome.Success => "The languages were added. Choose one in the language list.",
        PackInstallOutcome.Partial => "Some languages were added. The others could not be installed.",
        PackInstallOutcome.Declined => "Nothing was installed because administrator permission was not given.",
        PackInstallOutcome.NoAdminAvailable =>
            "Adding languages needs an administrator of this PC. Ask one, or add them in Windows Settings.",
        PackInstallOutcome.NoInternet => "The languages could not be downloaded. Check the internet connection and try again.",
        PackInstallOutcome.BlockedByOrganisation =>
            "Your organisation manages updates on this PC, so the languages could not be downloaded. Ask your IT support.",
        PackInstallOutcome.TimedOut => "Adding the languages took too long and was stopped. Try again.",
        PackInstallOutcome.Cancelled => "Adding languages was cancelled.",
        PackInstallOutcome.Failed => "The languages could not be added. Try again, or add them in Windows Settings.",
        _ => string.Empty,
    };

    /// <summary>Once a second while installing: shows how long each running pack has taken.</summary>
    public void Tick()
    {
        // Ticks outside an install are ignored.
        if (phase != AddLanguagesPhase.Installing)
        {
            return;
        }
        foreach (var row in installingRows)
        {
            // Only rows reported as Installing with a start time show a timer, e.g. 75 seconds
            // shows as 1:15; waiting and finished rows keep their text.
            if (row.State == PackState.Installing && row.StartedAt is { } started)
            {
                var elapsed = clock.Elapsed - started;
                row.StatusText = $"Installing… {(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";
            }
        }
    }

    /// <summary>Stops a running install; nothing else.</summary>
    public void Cancel() => cancellation?.Cancel();

    /// <summary>Escape: cancels a running install, otherwise closes.</summary>
    public void Dismiss()
    {
        // During an install Escape cancels instead of closing, so the dialog stays open to show
        // the result.
        if (phase == AddLanguagesPhase.Installing)
        {
            Cancel();
            return;
        }
        CloseRequested?.Invoke();
    }

    private void TryAgain()
    {
        // Packs that are in place now are no longer offered as ticked.
        foreach (var row in rows)
        {
            // An installed pack is unticked and keeps its Added state; every other row loses its
            // state and status, so failed packs return as plain choices that stay ticked.
            row.IsTicked = row.IsTicked && !row.IsDone;
            if (!row.IsDone)
            {
                row.State = null;
                row.StatusText = string.Empty;
            }
        }
        // Cleared here so ResultIsSuccess and ResultText fall back until the next install ends.
        outcome = null;
        Phase = AddLanguagesPhase.Choose;
    }

    private async Task InstallAsync()
    {
        // Rows already done are skipped even when ticked, so a retry asks only for packs still
        // missing.
        var chosen = rows.Where(row => row.IsTicked && !row.IsDone).ToList();
        // Guards against a second start during an install and against a run with nothing to
        // install.
        if (phase != AddLanguagesPhase.Choose || chosen.Count == 0)
        {
            return;
        }
        foreach (var row in chosen)
        {
            row.State = PackState.Pending;
            row.StatusText = "Waiting";
            row.StartedAt = null;
        }
        InstallingRows = chosen;
        using var source = new CancellationTokenSource();
        // The field lets Cancel reach this run's source; the using disposes the source when the
        // method ends.
        cancellation = source;
        clock.Restart();
        Phase = AddLanguagesPhase.Installing;

        var requests = chosen.Select(row => new PackRequest(row.Pack.ApiTag)).ToList();
        var progress = new PostedProgress(context, update => Apply(chosen, update));
        // Progress may be reported from other threads; PostedProgress routes each update through
        // Apply on the dialog's context.
        var result = await installer.InstallAsync(requests, progress, source.Token);
        // Cleared before the result is shown, so a Cancel from here on does nothing.
        cancellation = null;

        // Tags accumulate across retries and stay unique regardless of case.
        AddedTags = AddedTags.Concat(result.InstalledTags).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var row in chosen)
        {
            // The final state comes from the installed tags, not the last progress update, so
            // every chosen row ends as Added or Not added even when the service never reported it.
            bool added = result.InstalledTags.Contains(row.Pack.ApiTag, StringComparer.OrdinalIgnoreCase);
            row.State = added ? PackState.Installed : PackState.Failed;
            row.StatusText = added ? "Added" : "Not added";
        }
        outcome = result.Outcome;
        // outcome is a plain field, so both properties derived from it are raised before the phase
        // moves to Finished.
        Raise(nameof(ResultIsSuccess));
        Raise(nameof(ResultText));
        Phase = AddLanguagesPhase.Finished;
    }

    private void Apply(IReadOnlyList<PackRow> chosen, PackProgress update)
    {
        // Updates for tags outside this run are ignored.
        if (chosen.FirstOrDefault(row => string.Equals(row.Pack.ApiTag, update.ApiTag, StringComparison.OrdinalIgnoreCase))
            is not { } row)
        {
            return;
        }
        // The start time is set only on the first switch into Installing, so a repeated Installing
        // update does not restart the timer.
        if (update.State == PackState.Installing && row.State != PackState.Installing)
        {
            row.StartedAt = clock.Elapsed;
        }
        row.State = update.State;
        // Any state other than the three named shows Not added.
        row.StatusText = update.State switch
        {
            PackState.Pending => "Waiting",
            PackState.Installing => "Installing…",
            PackState.Installed => "Added",
            _ => "Not added",
        };
    }

    /// <summary>Reports on the dialog's context, inline when there is none.</summary>
    private sealed class PostedProgress(SynchronizationContext? context, Action<PackProgress> handler)
        : IProgress<PackProgress>
    {
        public void Report(PackProgress value)
        {
            // Without a context the handler runs at once on the reporting thread.
            if (context == null)
            {
                handler(value);
                return;
            }
            // Post queues the update on the context and returns without waiting for it.
            context.Post(_ => handler(value), null);
        }
    }
}
