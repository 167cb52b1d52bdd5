/*
 * Builds the MAUI app host with the Blazor web view and registers shared services as singletons.
 * Before building, it installs fonts, logs unhandled and unobserved task exceptions, and records a
 * startup line.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Maui;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;

namespace MagicPdfMerge;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit();

        builder.Services.AddMauiBlazorWebView();

        // The folder is read once, and both factories below capture it, so the profile store and
        // license service share one location.
        string dataFolder = AppPaths.DataFolder;
        builder.Services.AddSingleton(_ => new ProfileStore(dataFolder));
        builder.Services.AddSingleton<ILicenseService>(_ => new LicenseService(dataFolder));
        builder.Services.AddSingleton<Lang>();
        // As a singleton, the page's drop handler and the Blazor UI resolve the same session.
        builder.Services.AddSingleton<JobSession>();
        builder.Services.AddSingleton<FileDialogs, MauiFileDialogs>();

        SystemFontResolver.EnsureInstalled();
        AppDomain.CurrentDomain.UnhandledException += (_, e) => AppLog.Error("Unhandled", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { AppLog.Error("Unobserved task", e.Exception); e.SetObserved(); };
        AppLog.Info($"Start {Services.AppInfo.Version} on {Services.AppInfo.System}");

        return builder.Build();
    }
}
