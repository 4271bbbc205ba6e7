/*
 * Starts the WPF program: it puts a dispatcher synchronization context in place, builds the
 * settings store, model store, dialogs, shell and view model, then applies the theme and shows the
 * main window. The window exists only after the model, so the dialogs and the add-languages flow
 * reach it through lambdas that read the window variable later. The command-line file and the
 * first-run prompt wait until the dispatcher is idle, after the window has been shown. On exit the
 * model is shut down.
 */
using System.Windows;
using System.Windows.Threading;
using FastOCR.Layout;
using FastOCR.Processing;
using FastOCR.Settings;

namespace FastOCR.UI;

/// <summary>The WPF application: creates the real parts, joins them and shows the window.</summary>
public sealed class App : Application
{
    private MainViewModel? model;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The context is installed before any part is built, so the parts that take it, and awaits
        // started on this thread, resume on the UI dispatcher.
        var context = new DispatcherSynchronizationContext(Dispatcher);
        SynchronizationContext.SetSynchronizationContext(context);

        var settingsStore = new JsonSettingsStore(JsonSettingsStore.DefaultPath);
        // The stored settings are read once here, only to choose whether the model store starts
        // with layout enabled.
        var modelStore = new ModelStore(ModelStoreOptions.Live(settingsStore.Load().LayoutEnabled));
        modelStore.Start();
        // Stays null until the window is built below; the dialogs' lambda dereferences it only
        // when it is called.
        FastOCR.UI.MainWindow? window = null;
        var dialogs = new WpfDialogs(() => window!);
        var shell = new ProcessShell();
        string stagingRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FastOCR", "staging");
        model = new MainViewModel(ProcessorFactory.Create(), dialogs, shell, new WpfClipboard(),
            new WindowsLanguageEnvironment(), settingsStore, new NoOpUpdater(), new PdfiumPreviewLoader(),
            stagingRoot, context, modelStore: modelStore);

        ThemeManager.Apply(model.Appearance);
        model.AppearanceChanged += ThemeManager.Apply;

        window = new MainWindow(model, dialogs);
        var flow = new AddLanguagesFlow(model, () => window, () => new WindowsPackInstallService(), shell,
            UserLanguages, context);
        model.AddLanguagesRequested += flow.Show;
        // The first-run prompt waits while a document is read, and comes at the next screen change.
        model.PropertyChanged += (_, change) =>
        {
            if (change.PropertyName == nameof(MainViewModel.Screen) && !model.IsBusy)
            {
                Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, flow.ShowOnFirstRun);
            }
        };
        MainWindow = window;
        window.Show();

        // Deferred to idle so that the window has finished showing before a file given on the
        // command line is opened; only the first argument is used.
        Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            if (e.Args.Length > 0)
            {
                model.Open(e.Args[0]);
            }
            flow.ShowOnFirstRun();
        });
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The model is null if startup failed before it was assigned, hence the null check.
        model?.Shutdown();
        base.OnExit(e);
    }

    /// <summary>The user's Windows display languages, most preferred first.</summary>
    private static IReadOnlyList<string> UserLanguages() =>
        global::Windows.System.UserProfile.GlobalizationPreferences.Languages;
}
