namespace MagicPdfMerge.WinUI;

/// <summary>The Windows entry: WinUI starts here and asks for the MAUI app.</summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
