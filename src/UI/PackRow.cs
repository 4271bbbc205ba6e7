using System;
using FastOCR.Languages;

namespace FastOCR.UI;

/// <summary>One language pack row in the setup wizard, with its mutable wizard state
/// (ticked, live progress, terminal result).</summary>
public sealed class PackRow : ViewModelBase
{
    private bool isTicked;

    // Stored as the typed value, never blanked to a string, so this row stays in
    // lockstep with PackState.
    private PackState? state;

    private string statusText = string.Empty;

    /// <summary>
    /// The initial tick is written to the field, so construction raises no change notice.
    /// </summary>
    public PackRow(LanguagePack pack, bool isTicked)
    {
        Pack = pack;
        this.isTicked = isTicked;
    }

    public LanguagePack Pack { get; }
    public string DisplayName => Pack.DisplayName;

    public bool IsTicked
    {
        get => isTicked;
        set => Set(ref isTicked, value);
    }

    public PackState? State
    {
        get => state;
        set
        {
            // IsDone and IsFailed are computed from state, so they are re-raised only when Set
            // reports a real change; assigning the same state raises nothing.
            if (Set(ref state, value))
            {
                Raise(nameof(IsDone));
                Raise(nameof(IsFailed));
            }
        }
    }

    /// <summary>
    /// A null state means no install result yet, so both IsDone and IsFailed read false.
    /// </summary>
    public bool IsDone => state == PackState.Installed;
    public bool IsFailed => state == PackState.Failed;

    public string StatusText
    {
        get => statusText;
        set => Set(ref statusText, value);
    }

    internal TimeSpan? StartedAt { get; set; }
}
