// Stand-in for MAUI's BlazorWebView host (MauiProgram and MainPage on Windows): registers the same
// services as MauiProgram, with a FileDialogs that asks for paths in the browser, and serves the
// program's Routes with interactive server rendering on 127.0.0.1. It does the host's part and no more.
using BlazorHost;
using MagicPdfMerge.Core;
using MagicPdfMerge.Services;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

string dataFolder = AppPaths.DataFolder;
builder.Services.AddSingleton(_ => new ProfileStore(dataFolder));
builder.Services.AddSingleton<ILicenseService>(_ => new LicenseService(dataFolder));
builder.Services.AddSingleton<Lang>();
builder.Services.AddSingleton<JobSession>();
builder.Services.AddScoped<FileDialogs, PromptFileDialogs>();

SystemFontResolver.EnsureInstalled();
AppLog.Info($"Start {AppInfo.Version} on {AppInfo.System} (stand-in host)");

var app = builder.Build();
app.UseStaticFiles();
app.UseAntiforgery();
app.MapRazorComponents<App>()
   .AddInteractiveServerRenderMode()
   .AddAdditionalAssemblies(typeof(MagicPdfMerge.Components.Routes).Assembly);
app.Run();
