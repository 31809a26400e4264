/*
 * Installs two Microsoft runtimes before anything else runs: first the Windows desktop runtime,
 * then WebView2, showing an error box if either step throws. Each downloaded or bundled installer
 * is checked before it is run, with a SHA-512 hash, an Authenticode signature check through
 * PowerShell, or both. Child processes are waited on by polling with Application.DoEvents, so the
 * UI thread keeps pumping messages. One shared progress form is created lazily, reused across
 * steps, and torn down only through FinishSharedInstallProgress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Dranonia.H3Bootstrap
{
internal static partial class Program
{
    private const string LauncherRuntimeUrl =
        "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/6.0.36/windowsdesktop-runtime-6.0.36-win-x64.exe";
    /// <summary>
    /// Uppercase or lowercase hex of the installer's 64-byte SHA-512 digest, giving 128 characters;
    /// it is compared case-insensitively.
    /// </summary>
    private const string LauncherRuntimeSha512 =
        "86fa63997e7e0dc6f3bf609e00880388dcf8d985c8f6417d07ebbbb1ecc957bf90214c8ff93f559a0e762b5626ba8c56c581f4d506aa4de7555f9792c2da254d";
    private static readonly string InstallLocationFile =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Dranonia",
            "Installer",
            "desktop-install-path.txt");

    private static string DesktopInstallDirectory = GetDefaultDesktopInstallDirectory();
    /// <summary>
    /// Static fields initialize in textual order, so this captures the default directory computed
    /// on the line above, before anything reassigns DesktopInstallDirectory.
    /// </summary>
    private static readonly string PreviousDesktopInstallDirectory = DesktopInstallDirectory;
    private static string NasAkiMode = "later";
    private static string NasAkiRoot = "";
    private static string NasAkiModels = "";
    private static string NasAkiArchive = "";
    private static string NasAkiImportFolder = "";
    private static string NasAkiReceipt = "";
    private static string NasAkiRuntimeUrl = "";
    private static string NasAkiRuntimeHash = "";
    private static int NasAkiRuntimeCodePage = 65001;
    /// <summary>
    /// 16 * 1024 * 1024 raises the serializer's JSON length limit to 16,777,216 characters.
    /// </summary>
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer NasJson =
        new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

    // Respect the shared EdgeUpdate registrations. Open the native views explicitly instead of depending on the host bitness.
    private static bool NasAkiWebViewInstalled()
    {
        foreach (RegistryHive hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (var client = root.OpenSubKey(
                hive == RegistryHive.LocalMachine
                    ? @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
                    : @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
            {
                Version version;
                if (client != null && Version.TryParse(Convert.ToString(client.GetValue("pv")), out version) && version > new Version(0, 0, 0, 0)) return true;
            }
        return false;
    }


    private static void EnsureNasAkiWebViewRuntime()
    {
        if (NasAkiWebViewInstalled()) return;
        // The "N" GUID format gives 32 hex digits without dashes, so repeated runs never reuse or
        // overwrite an earlier bootstrapper file.
        string bootstrap = Path.Combine(Path.GetTempPath(), "Dranonia-WebView2-" + Guid.NewGuid().ToString("N") + ".exe");
        Form progress = GetSharedInstallProgressForm();
        progress.Controls.Add(new Label { Text = "正在准备微软 WebView2 运行环境…", Dock = DockStyle.Top, Height = 40 });
        progress.Show();
        using (WebClient client = new WebClient()) client.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", bootstrap);
        VerifyNasAkiMicrosoftSignature(bootstrap);

        // The install gets up to 600000 ms, which is ten minutes, before RunNasAkiProcess kills
        // it; a non-zero exit throws.
        RunNasAkiProcess(bootstrap, "/silent /install", 600000);
        // The registry is checked again because a zero exit code alone is not taken as proof that
        // the runtime is registered.
        if (!NasAkiWebViewInstalled()) throw new InvalidOperationException("WebView2 运行环境尚未就绪，请完成微软运行库安装后重新打开软件。");
        FinishSharedInstallProgress();
    }

    private static void VerifyNasAkiMicrosoftSignature(string path)
    {
        // A failed check makes the script throw, which gives PowerShell a non-zero exit code, and
        // RunNasAkiProcess turns that into an exception.
        string script = "$s=Get-AuthenticodeSignature -LiteralPath " + QuotePowerShellArgument(path) + ";if($s.Status -ne 'Valid' -or $s.SignerCertificate.Subject -notmatch 'O=Microsoft Corporation'){throw 'Microsoft runtime signature mismatch'}";
        // The path is quoted once for PowerShell and the whole script again for the command line,
        // so quotes in the path survive both layers.
        RunNasAkiProcess("powershell.exe", "-NoProfile -NonInteractive -Command " + QuoteNasAkiArgument(script), 60000);
    }

    private static void InstallNasAkiLauncherRuntime()
    {
        string name = "windowsdesktop-runtime-6.0.36-win-x64.exe";
        // A copy bundled in a "packages" folder beside the executable is preferred; only when it
        // is absent is the installer downloaded.
        string source = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "packages", name);
        if (!File.Exists(source))
        {
            source = Path.Combine(Path.GetTempPath(), "Dranonia-" + Guid.NewGuid().ToString("N") + "-" + name);
            using (WebClient client = new WebClient()) client.DownloadFile(LauncherRuntimeUrl, source);
        }

        using (SHA512 hash = SHA512.Create())
        using (FileStream stream = File.OpenRead(source))
            if (!string.Equals(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""), LauncherRuntimeSha512, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("微软桌面运行库校验失败，已停止运行。");
        VerifyNasAkiMicrosoftSignature(source);

        // Use the ordinary interactive Microsoft installer.
        using (Process process = Process.Start(new ProcessStartInfo(source) { UseShellExecute = true, Arguments = "/install /norestart" }))
            while (!process.WaitForExit(100)) Application.DoEvents();
    }


    private static SharedInstallerProgressForm SharedInstallProgress;

    /// <summary>
    /// WinForms requires a single-threaded apartment for the progress form and message box.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        try
        {
            // The desktop runtime goes first; if it throws, the WebView2 step is skipped and only
            // the message box appears.
            InstallNasAkiLauncherRuntime();
            EnsureNasAkiWebViewRuntime();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Dranonia", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string GetDefaultDesktopInstallDirectory()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dranonia", "Desktop");
    }

    private static Form GetSharedInstallProgressForm()
    {
        if (SharedInstallProgress == null)
            SharedInstallProgress = new SharedInstallerProgressForm { Text = "Dranonia 安装程序", ClientSize = new System.Drawing.Size(420, 60), StartPosition = FormStartPosition.CenterScreen };
        return SharedInstallProgress;
    }

    private static void FinishSharedInstallProgress()
    {
        SharedInstallProgress.Finish();
        SharedInstallProgress = null;
    }

    private static void RunNasAkiProcess(string fileName, string arguments, int timeoutMilliseconds)
    {
        using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Waiting in 100 ms slices with DoEvents keeps the progress form repainting; the
            // stopwatch makes the limit a wall-clock one.
            while (!process.WaitForExit(100))
            {
                if (watch.ElapsedMilliseconds > timeoutMilliseconds)
                {
                    process.Kill();
                    throw new TimeoutException(Path.GetFileName(fileName) + " 运行超时，已停止。");
                }
                Application.DoEvents();
            }
            if (process.ExitCode != 0)
                throw new InvalidOperationException(Path.GetFileName(fileName) + " 运行失败（退出代码 " + process.ExitCode + "），已停止运行。");
        }
    }

    private static string QuotePowerShellArgument(string value)
    {
        // Single quotes are doubled inside a single-quoted PowerShell literal, so it's becomes
        // 'it''s'.
        return "'" + value.Replace("'", "''") + "'";
    }

    // One Windows command-line argument: backslashes before a quote or the closing quote are doubled.
    private static string QuoteNasAkiArgument(string value)
    {
        // Each quote gets a backslash, and any backslashes before it are doubled: a\"b becomes
        // a\\\"b.
        string escaped = System.Text.RegularExpressions.Regex.Replace(value, @"(\\*)""", @"$1$1\""");
        // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
        // becomes "C:\dir\\".
        return "\"" + System.Text.RegularExpressions.Regex.Replace(escaped, @"(\\+)$", "$1$1") + "\"";
    }


    private sealed class SharedInstallerProgressForm : Form
    {
        private bool allowDispose;
        /// <summary>
        /// Any Dispose call before Finish, including the one a modeless Close makes, does nothing,
        /// so the instance held in SharedInstallProgress stays usable for the next step.
        /// </summary>
        protected override void Dispose(bool disposing) { if (allowDispose) base.Dispose(disposing); }
        public void Finish() { allowDispose = true; Close(); Dispose(); }
    }
}
}
