namespace MagicPdfMerge;

/// <summary>The MAUI application: one window that shows <see cref="MainPage"/>.</summary>
public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState) =>
        new(new MainPage()) { Title = "PDF Split & Merge" };
}
