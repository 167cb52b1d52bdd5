using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using MagicPdfMerge.Core;

namespace MagicPdfMerge.Services;

/// <summary>This build's version and the system it runs on.</summary>
public static class AppInfo
{
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? typeof(AppInfo).Assembly.GetName().Version?.ToString() ?? "";

    public static string System { get; } = $"{RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})";
}

/// <summary>The program's own log: one file a day under <see cref="AppPaths.LogFolder"/>. Logging never fails the program.</summary>
public static class AppLog
{
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? ex) => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogFolder);
                File.AppendAllText(Path.Combine(AppPaths.LogFolder, $"{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>Hands web addresses, files and folders to the system shell: the browser, a viewer, the file manager.</summary>
public static class AppLinks
{
    public static Task OpenAsync(string url)
    {
        Open(url);
        return Task.CompletedTask;
    }

    public static void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLog.Error("Open " + target, ex);
        }
    }
}
