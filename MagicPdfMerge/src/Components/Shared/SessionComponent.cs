using MagicPdfMerge.Core;
using MagicPdfMerge.Services;
using Microsoft.AspNetCore.Components;

namespace MagicPdfMerge.Components.Shared;

/// <summary>
/// Base of every screen and dialog: the shared session and the strings, and a fresh render
/// whenever the session changes.
/// </summary>
public abstract class SessionComponent : ComponentBase, IDisposable
{
    [Inject] protected JobSession Session { get; set; } = default!;
    [Inject] protected Lang L { get; set; } = default!;

    protected override void OnInitialized() => Session.Changed += OnSessionChanged;

    private void OnSessionChanged() => InvokeAsync(StateHasChanged);

    /// <summary>A profile's name for display: the default profile's from the strings, others as they are.</summary>
    protected string ProfileName(string name) => name == ProfileStore.DefaultProfile ? L["profiles.default"] : name;

    public void Dispose() => Session.Changed -= OnSessionChanged;
}
