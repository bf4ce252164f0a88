/*
 * Hosts a WebView2 browser that shows pages from one HTTPS site and hands everything else to the
 * user's default applications. The constructor picks the first page from a fixed list. Initialize
 * runs on Loaded and creates the browser with a per-user data folder. It turns off host objects,
 * web messages, autofill and permissions, blocks ad hosts and downloads, and sends off-site
 * navigations and popups to External, which asks before launching them. Choose loads the page
 * named by a clicked button's Tag. The closed flag stops the asynchronous setup from touching a
 * browser that was disposed when the window closed.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace CalnoVik;

public partial class ToolsWindow : Window
{
    /// <summary>
    /// Set by the Closed handler and checked after each await in Initialize, because the window can
    /// close while WebView2 is still starting and Web is disposed at that point.
    /// </summary>
    private bool closed;
    private readonly string initialPath;

    public ToolsWindow(string path = "tools.php")
    {
        string[] pages = ["tools.php", "ping.php", "network-status.php", "tools.php?kind=blacklists",
            "tools.php?kind=whois", "monitor.php", "remote-support.php"];
        // Only an exact match is accepted, query string included; "ping.php?x=1" falls back to
        // "tools.php".
        initialPath = pages.Contains(path) ? path : "tools.php";
        InitializeComponent();
        Loaded += Initialize;
        Closed += (_, _) => { closed = true; Web.Dispose(); };
    }

    private static bool Internal(string url) => Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && uri.Scheme == "https" && uri.Host == "vpn.soldedor.net" && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo);

    private async void Initialize(object sender, RoutedEventArgs e)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CALNOVIK", "WebTools");
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, folder);
            if (closed) return;
            await Web.EnsureCoreWebView2Async(environment);
            if (closed) return;
            Web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
            Web.CoreWebView2.Settings.IsWebMessageEnabled = false;
            Web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            Web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            // The "*" filter with All contexts sends every request through the handler below;
            // requests it does not answer load normally.
            Web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            Web.CoreWebView2.WebResourceRequested += (_, args) =>
            {
                // A host matches when it equals a listed domain or ends with "." plus that domain,
                // so "ads.doubleclick.net" is blocked and "notdoubleclick.net" is not; matches get
                // an empty 403 body.
                if (Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out Uri? resource) && new[] { "googlesyndication.com",
                    "doubleclick.net", "googleadservices.com", "googletagservices.com" }.Any(host => resource.Host.Equals(host,
                    StringComparison.OrdinalIgnoreCase) || resource.Host.EndsWith("." + host, StringComparison.OrdinalIgnoreCase)))
                {
                    args.Response = environment.CreateWebResourceResponse(new MemoryStream(), 403, "Ads disabled in desktop tools", "");
                }
            };
            Web.CoreWebView2.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            Web.CoreWebView2.DownloadStarting += (_, args) =>
            {
                args.Cancel = true;
                Status.Text = "Downloads are disabled in the embedded tools. Use the website to download files.";
            };
            Web.CoreWebView2.NavigationStarting += (_, args) =>
            {
                // Off-site navigations are cancelled here and offered to the user through External
                // instead.
                if (!Internal(args.Uri)) { args.Cancel = true; External(args.Uri); }
                else Status.Text = "Loading tool…";
            };
            Web.CoreWebView2.NewWindowRequested += (_, args) =>
            {
                // Marking the request handled stops WebView2 from opening its own window, so
                // allowed links load in this same view.
                args.Handled = true;
                if (Internal(args.Uri)) Web.CoreWebView2.Navigate(args.Uri);
                else External(args.Uri);
            };
            Web.CoreWebView2.NavigationCompleted += (_, args) =>
                Status.Text = args.IsSuccess ? "Live Northwind web tools. Website sign-in is separate from your VPN app session."
                    : "This page could not load. Check your connection and choose a tool to retry.";
            // Navigation is enabled only after setup succeeds, so it stays off if the runtime is
            // missing or setup throws.
            Navigation.IsEnabled = true;
            Web.CoreWebView2.Navigate("https://vpn.soldedor.net/" + initialPath);
        }
        catch
        {
            // Any failure during setup ends up here; the message is skipped if the window has
            // already closed.
            if (!closed) Status.Text = "The tools browser could not start. Microsoft Edge WebView2 Runtime is required. Your VPN controls are unaffected.";
        }
    }

    private void Choose(object sender, RoutedEventArgs e)
    {
        // Tag holds a path relative to the site root, and clicks made before the browser exists
        // are ignored.
        if (sender is Button { Tag: string page } && Web.CoreWebView2 is not null)
            Web.CoreWebView2.Navigate("https://vpn.soldedor.net/" + page);
    }

    private void External(string url)
    {
        // Only https and mailto links can leave the app; other schemes, including plain http, are
        // dropped without a prompt.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("https" or "mailto")) return;
        // The prompt shows only the scheme, host and path from GetLeftPart(Path), without the
        // query or fragment, while the full URL is what gets launched.
        if (MessageBox.Show(this, "Open this external link in your default application?\n\n" + uri.GetLeftPart(UriPartial.Path),
            "Leave Northwind tools", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // UseShellExecute lets Windows choose the default handler for the URL or mail link.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { Status.Text = "The external application could not be opened."; }
        }
    }
}
