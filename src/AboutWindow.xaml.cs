/*
 * Runs the about dialog's buttons: opening the website, exporting diagnostics, and a self-update.
 * The update reads a small JSON manifest and checks its version, link and SHA-256 value. It then
 * downloads the installer into a per-user folder, hashing it as it goes, starts it silently and
 * closes the app. The update needs the owner to be a MainWindow, whose CanInstallUpdateAsync
 * allows the install and whose CloseForUpdate ends the app once the installer is running. Failures
 * are logged through Diagnostics.Record and shown in a NoticeWindow.
 */
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;

namespace DraleNia;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private void WebsiteClick(object sender, RoutedEventArgs e)
    {
        // If the shell cannot open the link, the address is shown in a notice instead.
        try { Process.Start(new ProcessStartInfo("https://www.app.example/") { UseShellExecute = true }); }
        catch { NoticeWindow.Show(this, "سایت", "نشانی سایت: https://www.app.example/"); }
    }

    /// <summary>
    /// A link passes only as absolute HTTPS on the default port with no user info, and only if
    /// MainWindow.Trusted accepts it or its host equals the download host, ignoring case. For
    /// example, that host on port 8443 still fails.
    /// </summary>
    internal static bool DownloadAllowed(string link)
    {
        return Uri.TryCreate(link, UriKind.Absolute, out var uri)
               && uri.Scheme == Uri.UriSchemeHttps
               && uri.IsDefaultPort
               && string.IsNullOrEmpty(uri.UserInfo)
               && (MainWindow.Trusted(link) || uri.Host.Equals("dl.app.example", StringComparison.OrdinalIgnoreCase));
    }

    private void ReportClick(object sender, RoutedEventArgs e) => Diagnostics.Export(this);

    private async void UpdateClick(object sender, RoutedEventArgs e)
    {
        var button = (System.Windows.Controls.Button)sender;
        button.IsEnabled = false;
        string? tempFile = null;
        UpdateWindow? progress = null;
        try
        {
            // Redirects are off, so a 3xx reply fails EnsureSuccessStatusCode instead of sending
            // either request to a host that DownloadAllowed never checked.
            using var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(15) };
            using var manifest = await client.GetAsync("https://www.app.example/windows-version");
            manifest.EnsureSuccessStatusCode();
            // The manifest is capped at 8192 by its declared length and again by the text actually
            // read, because the header may be absent.
            if (manifest.Content.Headers.ContentLength > 8192) throw new InvalidDataException();
            var json = await manifest.Content.ReadAsStringAsync();
            if (json.Length > 8192) throw new InvalidDataException();
            using var doc = JsonDocument.Parse(json);
            var version = doc.RootElement.GetProperty("version").GetString();
            var link = doc.RootElement.GetProperty("download_url").GetString();
            if (!Version.TryParse(version, out var remote) || link == null || !DownloadAllowed(link)) throw new InvalidDataException();
            // A remote version of 1.2.6 or lower counts as up to date; 1.2.7 goes on. The hash is
            // read only after this check.
            if (remote <= new Version(1, 2, 6)) { NoticeWindow.Show(this, "بررسی نسخه", "نسخه شما به‌روز است."); return; }
            var hash = doc.RootElement.GetProperty("sha256").GetString();
            // The hash must be exactly 64 hex digits; its case is evened out later by uppercasing
            // it before the comparison.
            if (hash == null || hash.Length != 64 || !hash.All(Uri.IsHexDigit)) throw new InvalidDataException();
            if (!NoticeWindow.Show(this, "نسخه جدید", $"نسخه {remote} دریافت و نصب شود؟ برنامه برای نصب بسته و دوباره باز می‌شود.", true)) return;
            var main = Owner as MainWindow;
            // Without a MainWindow owner, or if it refuses, the update ends without a message.
            if (main == null || !await main.CanInstallUpdateAsync()) return;
            progress = new UpdateWindow { Owner = this };
            progress.Show();
            var token = progress.Token;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRALENIA", "Updates");
            Directory.CreateDirectory(folder);
            // A random name plus FileMode.CreateNew makes the write throw rather than overwrite
            // any file already there.
            tempFile = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".exe");
            using (var response = await client.GetAsync(link, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                // An unknown length (null) is allowed; a declared length of zero or more than 500
                // MiB is rejected.
                if (total is > 500L * 1024 * 1024 or 0) throw new InvalidDataException();
                await using var input = await response.Content.ReadAsStreamAsync(token);
                await using var output = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                long done = 0;
                while (await input.ReadAsync(buffer, token) is var read && read > 0)
                {
                    done += read;
                    // The running byte count is capped too, since the declared length may be
                    // missing.
                    if (done > 500L * 1024 * 1024) throw new InvalidDataException();
                    digest.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), token);
                    progress.SetProgress(done, total);
                }
                // Rejects an empty body, a size that differs from the declared length, or a hash
                // mismatch; leaving this block closes the file before it is launched.
                if (done == 0 || total is long expected && done != expected || Convert.ToHexString(digest.GetHashAndReset()) != hash.ToUpperInvariant()) throw new InvalidDataException();
            }
            // A cancel that arrives after the last read still stops the launch.
            token.ThrowIfCancellationRequested();
            progress.Close(); progress = null;
            // The trailing separator is trimmed so the quoted /DIR value doesn't end in a
            // backslash that would escape the closing quote.
            var folderArg = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (Process.Start(new ProcessStartInfo(tempFile) { UseShellExecute = true, Arguments = $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /ISATISUPDATE=1 /DIR=\"{folderArg}\"" }) == null) throw new InvalidOperationException();
            // Clearing the path keeps finally from deleting the installer that is now running.
            tempFile = null;
            Close();
            main.CloseForUpdate();
        }
        // Only the progress window's own cancel is silent; an HttpClient timeout also throws
        // OperationCanceledException and is reported as a failure below.
        catch (OperationCanceledException) when (progress?.Token.IsCancellationRequested == true) { return; }
        catch
        {
            Diagnostics.Record("update_failed", "DownloadOrValidation");
            if (progress?.IsVisible == true) progress.Close();
            NoticeWindow.Show(this, "به‌روزرسانی", "دریافت یا بررسی فایل نصب ناموفق بود. اتصال و اطلاعات نسخه را بررسی کنید و دوباره تلاش کنید.");
        }
        finally
        {
            // Also covers early returns and cancellation, which skip the catch blocks.
            if (progress?.IsVisible == true) progress.Close();
            if (tempFile != null) try { File.Delete(tempFile); } catch { }
            button.IsEnabled = true;
        }
    }
}
