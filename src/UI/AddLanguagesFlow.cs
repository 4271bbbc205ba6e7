using System.Windows;

namespace FastOCR.UI;

/// <summary>Opens the add-languages flow from settings and from first run.</summary>
public sealed class AddLanguagesFlow
{
    private readonly MainViewModel model;
    private readonly Func<Window?> owner;
    private readonly Func<IPackInstallService> installer;
    private readonly IShell shell;
    private readonly Func<IReadOnlyList<string>> userLanguages;
    private readonly SynchronizationContext? context;
    private bool isOpen;

    public AddLanguagesFlow(
        MainViewModel model,
        Func<Window?> owner,
        Func<IPackInstallService> installer,
        IShell shell,
        Func<IReadOnlyList<string>> userLanguages,
        SynchronizationContext? context)
    {
        this.model = model;
        this.owner = owner;
        this.installer = installer;
        this.shell = shell;
        this.userLanguages = userLanguages;
        this.context = context;
    }

    public void Show()
    {
        // Guards against a second dialog while one is open; the flag is reset in finally, so a
        // throwing dialog cannot leave it stuck.
        if (isOpen) return;
        isOpen = true;
        try
        {
            // Refreshed first so the offer is built from the current installed set, not a stale
            // one.
            model.RefreshLanguages();
            // InstalledTags is read once here, giving the model the single snapshot that
            // LanguageOffer requires.
            var dialog = new AddLanguagesViewModel(model.InstalledTags, userLanguages(), installer(), shell, context);
            AddLanguagesDialog.Show(owner(), dialog);
            // Reflect anything the flow installed, including a partial result.
            model.RefreshLanguages(dialog.AddedTags);
        }
        finally
        {
            isOpen = false;
        }
    }

    /// <summary>Runs the once-per-session first-run check. Never from the tray.</summary>
    public void ShowOnFirstRun()
    {
        // Not while OCR is working: many installs can block for seconds, and the
        // flag waits for the next idle moment rather than being consumed here.
        if (model.IsBusy) return;
        // Consuming happens only after the busy check, so a busy moment leaves the prompt pending
        // for later.
        if (!model.ConsumeFirstRunLanguagePrompt(userLanguages())) return;
        Show();
    }
}
