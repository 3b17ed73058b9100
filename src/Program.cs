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
        var app = new App();
        // InitializeComponent loads App.xaml resources before Run starts the dispatcher loop.
        app.InitializeComponent();
        return app.Run();
    }
}
