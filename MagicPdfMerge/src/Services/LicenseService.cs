/*
 * Wraps a LicenseManager for the screens. The constructor builds it, forwards its Changed event
 * and starts a background loop without awaiting it. The loop registers once, then checks the
 * licence right away and again on each daily tick, logging any failure and going on. ActivateAsync
 * turns an exception into a failed result with a message.
 */
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Services;

/// <summary>The licence as the screens see it, kept by a <see cref="LicenseManager"/> on this machine.</summary>
public sealed class LicenseService : ILicenseService
{
    private static readonly HttpClient Http = new();

    public LicenseService(string dataFolder)
    {
        Manager = new LicenseManager(LicenseSetup.Config, new MachineInfo(), Http, dataFolder, AppInfo.Version);
        // Re-raising lets subscribers such as JobSession, which calls Notify, redraw the screens
        // when the licence state changes.
        Manager.Changed += () => Changed?.Invoke();
        _ = Task.Run(BackgroundAsync);
    }

    public LicenseManager Manager { get; }

    public bool IsActivated => Manager.IsActivated;

    public event Action? Changed;

    public async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        try
        {
            var result = await Manager.ActivateAsync(key);
            return (result.Ok, result.Message);
        }
        catch (Exception ex)
        {
            AppLog.Error("Activation", ex);
            return (false, Text.F("activation.error", "The activation could not be sent: {0}", ex.Message));
        }
    }

    /// <summary>Registers this installation, then checks the licence daily; the manager spaces the real checks.</summary>
    private async Task BackgroundAsync()
    {
        try
        {
            await Manager.RegisterIfNeededAsync();
        }
        catch (Exception ex)
        {
            AppLog.Error("Registration", ex);
        }
        using var timer = new PeriodicTimer(TimeSpan.FromDays(1));
        // A do-while loop makes the first check run straight after registration, not one day
        // later.
        do
        {
            try
            {
                await Manager.CheckIfDueAsync();
            }
            catch (Exception ex)
            {
                AppLog.Error("Licence check", ex);
            }
        }
        while (await timer.WaitForNextTickAsync());
    }
}
