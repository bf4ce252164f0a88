/*
 * Signs the user in to the portal through PortalClient and keeps the returned token in memory.
 * Connect passes that token to TunnelControl.Request, while Disconnect sends no token. The Connect
 * button is enabled only while a token is held. During any tunnel request both tunnel buttons are
 * disabled, and the status line is read again from TunnelControl once the request ends, whether it
 * succeeded or failed.
 */
using System.Windows;

namespace CalnoVik;

public partial class MainWindow : Window
{
    // The portal token is kept in memory only and handed to the elevated side on connect.
    private string? token;

    public MainWindow()
    {
        InitializeComponent();
        Status.Text = TunnelControl.Status();
    }

    private async void SignIn(object sender, RoutedEventArgs e)
    {
        // This is disabled so a second sign-in cannot start while one is awaited; the finally
        // block turns it back on even after an error.
        SignInButton.IsEnabled = false;
        try
        {
            using PortalClient api = new();
            var answer = await api.Call("login", new { email = Email.Text.Trim(), password = Password.Password });
            token = answer.GetProperty("token").GetString();
            // A missing "token" property makes GetProperty throw, and the catch below shows that
            // message; a JSON null leaves token null, so Connect stays disabled.
            ConnectButton.IsEnabled = token is not null;
            Notice.Text = "Signed in.";
        }
        catch (Exception ex) { Notice.Text = ex.Message; }
        finally { SignInButton.IsEnabled = true; }
    }

    /// <summary>
    /// The null-forgiving operator relies on Connect being enabled only after a non-null token was
    /// stored.
    /// </summary>
    private async void Connect(object sender, RoutedEventArgs e) => await Tunnel(() => TunnelControl.Request("connect", token!), "Connected.");

    private async void Disconnect(object sender, RoutedEventArgs e) => await Tunnel(() => TunnelControl.Request("disconnect"), "Disconnected.");

    private async Task Tunnel(Func<Task> request, string done)
    {
        ConnectButton.IsEnabled = DisconnectButton.IsEnabled = false;
        try
        {
            await request();
            Notice.Text = done;
        }
        catch (Exception ex) { Notice.Text = ex.Message; }
        finally
        {
            // Connect comes back only if a token is held, but Disconnect is always re-enabled,
            // even after a failed request.
            ConnectButton.IsEnabled = token is not null;
            DisconnectButton.IsEnabled = true;
            Status.Text = TunnelControl.Status();
        }
    }

    private void OpenTools(object sender, RoutedEventArgs e) => new ToolsWindow { Owner = this }.Show();

    private void OpenAssist(object sender, RoutedEventArgs e) => new AssistWindow().Show();
}
