/*
 * Shows the main window and catches unhandled UI-thread exceptions: with --self-test it writes the
 * exception beside the app and exits with code 1; otherwise it shows a message and keeps running.
 */
using System.IO;
using System.Windows;

namespace DraleNia;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, a) =>
        {
            a.Handled = true;
            if (e.Args.Contains("--self-test"))
            {
                File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "self-test-error.txt"), a.Exception.ToString());
                Shutdown(1);
                return;
            }
            MessageBox.Show("برنامه با خطا مواجه شد. لطفاً آن را ببندید و دوباره باز کنید.", "DRALENIA");
        };
        new MainWindow(e.Args.Contains("--self-test")).Show();
    }
}
