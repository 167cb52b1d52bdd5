using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace MagicPdfMerge;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
        blazorWebView.BlazorWebViewInitialized += OnWebViewInitialized;
    }

    // Wires native OS file drag-and-drop into the page. Only the 'msr-drop' web message
    // is handled; the dropped file paths come from args.AdditionalObjects.
    private void OnWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs e)
    {
        CoreWebView2 core = e.WebView.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.WebMessageReceived += async (_, args) =>
        {
            string? msg = null;
            // Non-string messages make TryGetWebMessageAsString throw ArgumentException; msg then
            // stays null and the message is ignored.
            try { msg = args.TryGetWebMessageAsString(); } catch (ArgumentException) { }
            if (msg != "msr-drop") return;
            var list = args.AdditionalObjects;
            if (list == null) return;
            var paths = new List<string>();
            foreach (var o in list)
            {
                // Entries that are not files or that have no path are skipped.
                if (o is CoreWebView2File f && !string.IsNullOrEmpty(f.Path))
                    paths.Add(f.Path);
            }
            // The dropped paths are handed to the shared JobSession singleton.
            var session = Handler?.MauiContext?.Services
                .GetService<Services.JobSession>();
            // With no handler attached the services can't be reached, so the drop is ignored.
            if (session == null) return;
            // Empty drops never reach the session.
            if (paths.Count > 0)
                await MainThread.InvokeOnMainThreadAsync(() => session.AddPathsAsync(paths));
        };
    }
}
