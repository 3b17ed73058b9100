namespace Gardano;

internal static class Program
{
    /// <summary>
    /// WPF needs the UI thread in a single-threaded apartment, so Main must carry STAThread before
    /// App is created.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack's install, update and uninstall hooks run here and may exit before any UI.
        Velopack.VelopackApp.Build().Run();
        var app = new App();
        // InitializeComponent loads App.xaml resources before Run starts the dispatcher loop.
        app.InitializeComponent();
        return app.Run();
    }
}
