/*
 * Runs one connect or disconnect command and exits with its result, or opens the main window when
 * no arguments are given.
 */
namespace CalnoVik;

using System.Security.Principal;
using System.Windows;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        switch (e.Args.Length)
        {
            case 1 when e.Args[0] is "--connect" or "--disconnect":
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // The [2..] slice drops the dashes, so "--connect" passes "connect"; the awaited
                // result becomes the exit code.
                Shutdown(await TunnelControl.Elevated(e.Args[0][2..]));
                return;

            case 0:
                break;

            default:
                Shutdown(1);
                return;
        }

        new MainWindow().Show();
    }
}
