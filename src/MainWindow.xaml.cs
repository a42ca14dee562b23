/*
 * Hosts a WebView2 page that runs the web app, limits which hosts it may navigate to, and acts as
 * the desktop side of a JSON message protocol. The page sends objects with a "type" field, which
 * the WebMessageReceived handler routes to handlers; replies and events go back through PostJson.
 * Global hotkey events and microphone permission for the app origin are bridged the same way.
 * Updates are read from a remote manifest, downloaded, checked against SHA-256 and extracted. A
 * generated PowerShell script then copies the files after this process exits and relaunches the
 * app. StartAsync sets _appOrigin, which every origin check and the audio grant depend on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace ElbeZo;

public partial class MainWindow
{
    /// <summary>
    /// Used as the endpoint when neither the environment override nor the endpoint file gives one.
    /// </summary>
    private const string StableUrl = "https://voicehub.example";
    /// <summary>
    /// True only while InstallUpdateAsync runs, so an install request arriving during one returns
    /// at once; the finally block clears it on every exit path.
    /// </summary>
    private bool _updateBusy;
    /// <summary>
    /// Checked by the navigation retry after its delay, so a closed window is never navigated
    /// again.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Holds the message from a failed hotkey service construction, reported to the page in
    /// hotkeys_status when _hotkeys is null.
    /// </summary>
    private string? _hotkeyFailure;
    /// <summary>
    /// Error from the startup microphone grant; it is reported in audio and desktop info until a
    /// repair_audio request succeeds and clears it.
    /// </summary>
    private string? _audioPolicyError;
    private GlobalHotkeyService? _hotkeys;
    /// <summary>
    /// Null until StartAsync resolves the endpoint; while null, IsAppOrigin returns false and
    /// AllowAppAudioAsync does nothing.
    /// </summary>
    private Uri? _appOrigin;

    private static string AppVersion
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version is null ? "0.0.0" : $"{version.Major}.{version.Minor}.{version.Build}";
        }
    }

    /// <summary>
    /// Shared by manifest fetches and package downloads, and disposed when the window closes.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// JSON shape of the update manifest; missing string fields stay empty, which the callers
    /// reject where the field is required.
    /// </summary>
    private sealed class ReleaseManifest
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public string? Notes { get; set; }
        public string? PublishedAt { get; set; }
    }

    public MainWindow()
    {
        InitializeComponent();
        // The hotkey service is built once the window handle exists; a failure is stored rather
        // than thrown, leaving _hotkeys null.
        SourceInitialized += (_, _) =>
        {
            try { _hotkeys = new GlobalHotkeyService(this, OnHotkeyAction, OnGlobalPtt); }
            catch (Exception error) { _hotkeyFailure = error.Message; }
        };
        Closed += (_, _) => { _closed = true; _hotkeys?.Dispose(); _http.Dispose(); };
        // StartAsync catches its own exceptions and shows them in the status text.
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>
    /// All WebView2 handlers are attached before Source is set, so the first navigation is already
    /// filtered by NavigationStarting.
    /// </summary>
    private async Task StartAsync()
    {
        try
        {
            // The environment variable overrides the default LocalAppData\ElbeZo\WebView profile
            // folder.
            var userData = Environment.GetEnvironmentVariable("SELTEZO_WEBVIEW_DATA_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeZo", "WebView");
            Directory.CreateDirectory(userData);
            var options = new CoreWebView2EnvironmentOptions();
            var environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
            await Browser.EnsureCoreWebView2Async(environment);
            // Painted while the page has not drawn yet.
            Browser.DefaultBackgroundColor = System.Drawing.Color.FromArgb(20, 21, 25);
            var core = Browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            // Only microphone requests from the exact app origin are granted, and not saved in the
            // profile; every other request is left unhandled, so WebView2's default handling
            // applies.
            core.PermissionRequested += (_, e) =>
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.Microphone && IsAppOrigin(e.Uri))
                {
                    e.State = CoreWebView2PermissionState.Allow;
                    e.SavesInProfile = false;
                    e.Handled = true;
                }
            };
            // No new window is ever opened: allowed hosts load in this view, other http or https
            // links go to the default browser, and any other scheme is dropped.
            core.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (IsTrustedSource(e.Uri)) Browser.CoreWebView2.Navigate(e.Uri);
                else if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http")
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            };
            // Any navigation to a host outside IsTrustedSource is cancelled.
            core.NavigationStarting += (_, e) => { if (!IsTrustedSource(e.Uri)) e.Cancel = true; };
            // Messages from disallowed sources or without a "type" are ignored, and unknown types
            // fall through. Actions that touch the system or the audio policy also require the
            // exact app origin. Any exception here, including a parse failure, is reported to the
            // page as an update_status error.
            core.WebMessageReceived += async (_, e) =>
            {
                if (!IsTrustedSource(e.Source)) return;
                try
                {
                    // A message posted as a bare string arrives as a JSON string, so
                    // TryGetProperty on a non-object root throws and the catch below reports it.
                    using var document = JsonDocument.Parse(e.WebMessageAsJson);
                    if (!document.RootElement.TryGetProperty("type", out var type)) return;
                    switch (type.GetString())
                    {
                        case "get_app_info":
                            SendDesktopInfo();
                            break;
                        case "get_audio_status":
                            SendAudioStatus();
                            break;
                        case "repair_audio":
                            if (!IsAppOrigin(e.Source)) break;
                            try
                            {
                                // Unmutes, re-grants the microphone and clears the stored error;
                                // on failure the new message is sent but the earlier stored error
                                // is kept.
                                Browser.CoreWebView2.IsMuted = false;
                                await AllowAppAudioAsync();
                                _audioPolicyError = null;
                                SendAudioStatus();
                            }
                            catch (Exception error) { SendAudioStatus(error.Message); }
                            break;
                        case "open_windows_sound_settings":
                            if (!IsAppOrigin(e.Source)) break;
                            Process.Start(new ProcessStartInfo("ms-settings:apps-volume") { UseShellExecute = true });
                            break;
                        case "check_update":
                            // Non-silent, so the page always gets a "current" or "error" status in
                            // addition to the manifest.
                            await CheckForUpdateAsync(false);
                            break;
                        case "install_update":
                            await InstallUpdateAsync();
                            break;
                        case "set_hotkeys":
                            if (!document.RootElement.TryGetProperty("hotkeys", out var values)) break;
                            // Every value must be a string; any other value makes Deserialize
                            // throw into the outer catch. A JSON null yields null, and then
                            // nothing is sent if the service exists.
                            var desired = JsonSerializer.Deserialize<Dictionary<string, string>>(values.GetRawText());
                            if (desired is not null && _hotkeys is not null) SendHotkeyStatus(_hotkeys.SetHotkeys(desired));
                            else if (_hotkeys is null) PostJson(new { type = "hotkeys_status", global = false, pttGlobal = false, errors = new[] { _hotkeyFailure ?? "Windows shortcut registration is unavailable." } });
                            break;
                        case "set_voice_active":
                            if (document.RootElement.TryGetProperty("active", out var active) && _hotkeys is not null)
                                SendHotkeyStatus(_hotkeys.SetVoiceActive(active.ValueKind == JsonValueKind.True));
                            break;
                    }
                }
                catch (Exception error) { SendUpdateStatus("error", error.Message); }
            };
            // _appOrigin must be set before AllowAppAudioAsync, which returns without granting
            // while it is null.
            var endpoint = ResolveEndpoint();
            _appOrigin = new Uri(endpoint);
            // A failed grant does not stop startup; the message is kept for audio status reports.
            try { await AllowAppAudioAsync(); }
            catch (Exception error) { _audioPolicyError = error.Message; }
            Status.Text = "Opening your workspace…";
            // Runs after every navigation. On success it hides the overlay, sends desktop info and
            // runs a silent update check each time. On failure it retries the app origin every 4
            // seconds until one succeeds or the window closes.
            Browser.NavigationCompleted += async (_, e) =>
            {
                if (e.IsSuccess)
                {
                    Loading.Visibility = Visibility.Collapsed;
                    SendDesktopInfo();
                    await CheckForUpdateAsync(true);
                    // Lets an environment variable start an install right after load, without a
                    // page request.
                    if (Environment.GetEnvironmentVariable("SELTEZO_TEST_AUTO_UPDATE") == "1")
                        await InstallUpdateAsync();
                }
                else
                {
                    Status.Text = "Can’t connect. Trying again…";
                    await Task.Delay(4000);
                    if (!_closed && _appOrigin is not null) Browser.CoreWebView2.Navigate(_appOrigin.AbsoluteUri);
                }
            };
            // Setting Source starts the first navigation.
            Browser.Source = _appOrigin;
        }
        catch (Exception error)
        {
            Status.Text = "Unable to start: " + error.Message;
        }
    }

    private bool IsTrustedSource(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttps && (uri.Host.Equals("voicehub.example", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".voicehub.example", StringComparison.OrdinalIgnoreCase))) return true;
        if (_appOrigin is null || uri.Scheme != _appOrigin.Scheme || uri.Port != _appOrigin.Port) return false;
        if (_appOrigin.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);
        return uri.Host.Equals(_appOrigin.Host, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Stricter than IsTrustedSource: scheme, host and port must all equal the app origin, so a
    /// subdomain of the fixed host fails unless it is the origin.
    /// </summary>
    private bool IsAppOrigin(string source) =>
        _appOrigin is not null && Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
        uri.Scheme == _appOrigin.Scheme && uri.Port == _appOrigin.Port &&
        uri.Host.Equals(_appOrigin.Host, StringComparison.OrdinalIgnoreCase);

    private Task AllowAppAudioAsync()
    {
        if (_appOrigin is null) return Task.CompletedTask;
        return Browser.CoreWebView2.Profile.SetPermissionStateAsync(
            CoreWebView2PermissionKind.Microphone,
            _appOrigin.GetLeftPart(UriPartial.Authority),
            CoreWebView2PermissionState.Allow);
    }

    /// <summary>
    /// An explicit error replaces the stored policy error for this one message only.
    /// </summary>
    private void SendAudioStatus(string? error = null)
    {
        PostJson(new
        {
            type = "desktop_audio_status",
            webView = Browser.CoreWebView2.Environment.BrowserVersionString,
            muted = Browser.CoreWebView2.IsMuted,
            error = error ?? _audioPolicyError
        });
    }

    private void OnHotkeyAction(string action) => PostJson(new { type = "global_hotkey", action });
    private void OnGlobalPtt(bool active) => PostJson(new { type = "global_ptt", active });
    private void SendHotkeyStatus(GlobalHotkeyService.Status status) => PostJson(new { type = "hotkeys_status", global = status.Global, pttGlobal = status.PttGlobal, errors = status.Errors });

    /// <summary>
    /// audioError is null when the startup grant succeeded or a repair has cleared it.
    /// </summary>
    private void SendDesktopInfo() => PostJson(new
    {
        type = "desktop_info",
        desktop = true,
        version = AppVersion,
        platform = "win-x64",
        webView = Browser.CoreWebView2.Environment.BrowserVersionString,
        muted = Browser.CoreWebView2.IsMuted,
        microphonePolicy = true,
        audioError = _audioPolicyError
    });

    private async Task<ReleaseManifest> FetchManifestAsync()
    {
        // The Unix-seconds query value changes the URL on each call, so cached manifests are not
        // reused; a non-success status throws.
        using var response = await _http.GetAsync("https://voicehub.example/update/manifest.json?ts=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        response.EnsureSuccessStatusCode();
        // A body of JSON null makes this return null despite the operator, and both callers check
        // for that.
        return JsonSerializer.Deserialize<ReleaseManifest>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Compares numerically, so "1.10.0" is newer than "1.9.0"; if either side fails to parse the
    /// result is false, treating the app as current.
    /// </summary>
    private static bool IsNewer(string latest, string current) =>
        Version.TryParse(latest, out var latestVersion) && Version.TryParse(current, out var currentVersion) && latestVersion > currentVersion;

    /// <summary>
    /// In silent mode, used after each successful navigation, only the update_manifest message is
    /// sent; status and error messages go out only for explicit checks.
    /// </summary>
    private async Task CheckForUpdateAsync(bool silent = false)
    {
        try
        {
            var manifest = await FetchManifestAsync();
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version)) throw new InvalidOperationException("Invalid update manifest.");
            var newer = IsNewer(manifest.Version, AppVersion);
            PostJson(new { type = "update_manifest", current = AppVersion, latest = manifest.Version, newer, notes = manifest.Notes ?? "", size = manifest.Size, publishedAt = manifest.PublishedAt ?? "" });
            if (!silent && !newer) SendUpdateStatus("current", "You already have the latest version.", 100);
        }
        catch (Exception error)
        {
            if (!silent) SendUpdateStatus("error", "Update check failed: " + error.Message);
        }
    }

    private async Task InstallUpdateAsync()
    {
        if (_updateBusy) return;
        _updateBusy = true;
        try
        {
            var manifest = await FetchManifestAsync();
            // Url and Sha256 are needed here but not for a check, so a manifest can announce a
            // version it cannot install.
            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.Url) || string.IsNullOrWhiteSpace(manifest.Sha256)) throw new InvalidOperationException("The update manifest is incomplete.");
            if (!IsNewer(manifest.Version, AppVersion)) { SendUpdateStatus("current", "You already have the latest version.", 100); return; }

            // One folder per version, wiped first so leftovers from an earlier attempt can't mix
            // with this download.
            var updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeZo", "Updates", manifest.Version);
            if (Directory.Exists(updateRoot)) Directory.Delete(updateRoot, true);
            Directory.CreateDirectory(updateRoot);
            var zipPath = Path.Combine(updateRoot, "update.zip");
            var stagePath = Path.Combine(updateRoot, "stage");
            Directory.CreateDirectory(stagePath);

            SendUpdateStatus("downloading", "Downloading update…", 0);
            using (var response = await _http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                response.EnsureSuccessStatusCode();
                // The response length is preferred over the manifest size; if both are zero or
                // absent, no percent messages are sent.
                var total = response.Content.Headers.ContentLength ?? manifest.Size;
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = File.Create(zipPath);
                var buffer = new byte[128 * 1024];
                long readTotal = 0;
                int lastPercent = -1;
                while (true)
                {
                    var read = await input.ReadAsync(buffer);
                    if (read <= 0) break;
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    readTotal += read;
                    if (total > 0)
                    {
                        // With total 50,000,000 and 12,600,000 bytes read the result is 25, which
                        // is odd and skipped. Each even percent is sent once, plus 100; the clamp
                        // caps overruns past the stated total.
                        var percent = (int)Math.Clamp(readTotal * 100 / total, 0, 100);
                        if (percent != lastPercent && (percent % 2 == 0 || percent == 100))
                        {
                            lastPercent = percent;
                            SendUpdateStatus("downloading", $"Downloading update… {percent}%", percent);
                        }
                    }
                }
            }

            SendUpdateStatus("verifying", "Verifying update integrity…", 100);
            // The download stream was closed by the block above, so the hash covers the complete
            // file.
            using (var file = File.OpenRead(zipPath))
            {
                var hashBytes = await SHA256.HashDataAsync(file);
                var actual = Convert.ToHexString(hashBytes).ToLowerInvariant();
                // The manifest hash is trimmed and lowercased to match the lowercase hex produced
                // here.
                if (!string.Equals(actual, manifest.Sha256.Trim().ToLowerInvariant(), StringComparison.Ordinal))
                    throw new InvalidOperationException("Update verification failed. SHA-256 mismatch.");
            }

            ZipFile.ExtractToDirectory(zipPath, stagePath, true);
            // The executable must sit at the package root, where the updater script also looks for
            // it.
            if (!File.Exists(Path.Combine(stagePath, "ElbeZo.exe"))) throw new InvalidOperationException("The update package does not contain ElbeZo.exe.");

            // The trailing separator is removed because the path is embedded in the script.
            var target = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            // If the running folder is not writable, the update goes to
            // LocalAppData\Programs\ElbeZo and the shortcut is repointed there.
            if (!CanWriteDirectory(target))
            {
                target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ElbeZo");
                Directory.CreateDirectory(target);
            }
            // Written inside updateRoot, which the script deletes only after a successful
            // relaunch.
            var scriptPath = Path.Combine(updateRoot, "apply-update.ps1");
            // The current process id lets the script wait for this process to exit before copying.
            var script = BuildUpdaterScript(Process.GetCurrentProcess().Id, stagePath, target, updateRoot);
            await File.WriteAllTextAsync(scriptPath, script);
            SendUpdateStatus("restarting", "Update verified. Restarting ElbeZo…", 100);
            Process.Start(new ProcessStartInfo
            {
                FileName = "powershell.exe",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", scriptPath }
            });
            // Gives the restarting status time to reach the page before shutdown.
            await Task.Delay(500);
            Application.Current.Shutdown();
        }
        catch (Exception error) { SendUpdateStatus("error", error.Message); }
        finally { _updateBusy = false; }
    }

    /// <summary>
    /// Writes and deletes a randomly named file; any exception, including a permission error, means
    /// not writable.
    /// </summary>
    private static bool CanWriteDirectory(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, ".seltezo-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Paths go into single-quoted PowerShell literals, where a quote is written doubled: a'b
    /// becomes a''b.
    /// </summary>
    private static string PsQuote(string value) => value.Replace("'", "''");

    /// <summary>
    /// The script stops on any error and waits up to 30 seconds for this process to exit. It then
    /// copies the staged files over the target, checks the executable and points the Start Menu
    /// shortcut at it. Finally it launches the app and deletes the update folder. On a failure it
    /// writes the error record to a log, and the update folder stays in place.
    /// </summary>
    private static string BuildUpdaterScript(int processId, string source, string target, string updateRoot)
    {
        var script = new[]
        {
            "$ErrorActionPreference = 'Stop'",
            "$processId = " + processId,
            "$source = '" + PsQuote(source) + "'",
            "$target = '" + PsQuote(target) + "'",
            "$updateRoot = '" + PsQuote(updateRoot) + "'",
            "",
            "try {",
            "    Wait-Process -Id $processId -Timeout 30 -ErrorAction SilentlyContinue",
            "    Start-Sleep -Milliseconds 800",
            "",
            "    New-Item -ItemType Directory -Force -Path $target | Out-Null",
            "    Copy-Item -Path (Join-Path $source '*') -Destination $target -Recurse -Force",
            "",
            "    $exe = Join-Path $target 'ElbeZo.exe'",
            "    if (!(Test-Path $exe)) {",
            "        throw 'Updated executable was not found.'",
            "    }",
            "",
            "    $startMenu = Join-Path $env:APPDATA 'Microsoft\\Windows\\Start Menu\\Programs'",
            "    $shortcutPath = Join-Path $startMenu 'ElbeZo.lnk'",
            "    $shell = New-Object -ComObject WScript.Shell",
            "    $shortcut = $shell.CreateShortcut($shortcutPath)",
            "    $shortcut.TargetPath = $exe",
            "    $shortcut.IconLocation = $exe + ',0'",
            "    $shortcut.WorkingDirectory = $target",
            "    $shortcut.Description = 'ElbeZo'",
            "    $shortcut.Save()",
            "",
            "    Start-Process -FilePath $exe",
            "    Start-Sleep -Seconds 2",
            "    Remove-Item -Path $updateRoot -Recurse -Force -ErrorAction SilentlyContinue",
            "} catch {",
            "    $log = Join-Path $env:LOCALAPPDATA 'ElbeZo\\update-error.log'",
            "    $_ | Out-String | Set-Content -Path $log",
            "}"
        };
        // Lines are joined with the platform newline before being written to the .ps1 file.
        return string.Join(Environment.NewLine, script);
    }

    private void SendUpdateStatus(string status, string message, int? percent = null)
    {
        // When percent is omitted it is serialized as null rather than left out.
        PostJson(new { type = "update_status", status, message, percent });
    }

    /// <summary>
    /// Does nothing before the WebView exists and swallows send errors, so callers such as hotkey
    /// callbacks or late status updates never throw from here.
    /// </summary>
    private void PostJson(object payload)
    {
        try
        {
            if (Browser.CoreWebView2 is not null)
                Browser.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
        }
        catch { }
    }

    private string ResolveEndpoint()
    {
        var env = Environment.GetEnvironmentVariable("SELTEZO_LOCAL_ENDPOINT");
        if (Uri.TryCreate(env, UriKind.Absolute, out var overrideUri) && overrideUri.Scheme == Uri.UriSchemeHttp && overrideUri.IsLoopback)
            return overrideUri.AbsoluteUri;

        var endpointPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElbeZo", "endpoint.txt");
        if (File.Exists(endpointPath))
        {
            var text = File.ReadAllText(endpointPath).Trim();
            // The trimmed text is returned unchanged once it parses as an absolute URI, with no
            // scheme or host restriction.
            if (Uri.TryCreate(text, UriKind.Absolute, out _)) return text;
        }

        return StableUrl;
    }
}
