/*
 * Private static methods of the bootstrap program are reached by reflection through Call, which
 * unwraps invocation errors so Assert.Throws sees the real exception type. Each test creates its
 * own files, folder or registry values and removes them in a finally block, even when the
 * assertions fail.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Win32;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Passing true makes a missing type or assembly throw at once, failing every test in the
    /// class.
    /// </summary>
    private static readonly Type Program = Type.GetType("Dranonia.H3Bootstrap.Program, H3Bootstrap", true);

    private static object Call(string name, params object[] arguments)
    {
        try
        {
            // Only non-public static methods are searched, so the target object passed to Invoke
            // is null.
            return Program.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
        }
        catch (TargetInvocationException ex)
        {
            // This rethrows the inner exception with its original stack trace, instead of the
            // TargetInvocationException wrapper.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            // This line is never reached; C# requires the catch to end in a throw or a return.
            throw;
        }
    }

    [Fact]
    public void LauncherRuntimeThatFailsSha512IsRefused()
    {
        string packages = Path.Combine(Path.GetDirectoryName(Program.Assembly.Location), "packages");
        string runtime = Path.Combine(packages, "windowsdesktop-runtime-6.0.36-win-x64.exe");
        Directory.CreateDirectory(packages);
        // The text is not an installer, so its SHA-512 hash cannot match and the install must be
        // refused.
        File.WriteAllText(runtime, "not Microsoft's installer");
        try
        {
            var ex = Assert.Throws<InvalidOperationException>(() => Call("InstallNasAkiLauncherRuntime"));
            Assert.Equal("微软桌面运行库校验失败，已停止运行。", ex.Message);
        }
        finally
        {
            File.Delete(runtime);
        }
    }

    [Fact]
    public void WebViewRuntimeIsFoundInTheRegistry()
    {
        const string client = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        // The current-user hive in the 64-bit view is writable without elevation.
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
        {
            try
            {
                using (RegistryKey key = root.CreateSubKey(client))
                    key.SetValue("pv", "0.0.0.0");
                Assert.False((bool)Call("NasAkiWebViewInstalled"));
                using (RegistryKey key = root.CreateSubKey(client))
                    key.SetValue("pv", "120.0.2210.91");
                Assert.True((bool)Call("NasAkiWebViewInstalled"));
                // With a real version present, this must return without throwing.
                Call("EnsureNasAkiWebViewRuntime");
            }
            finally
            {
                // Passing false means no error is raised if the key was never created.
                root.DeleteSubKeyTree(client, false);
            }
        }
    }

    [Fact]
    public void OnlyMicrosoftSignedFilesPassTheSignatureCheck()
    {
        // The folder name holds a space and an apostrophe, so the check runs on a path containing
        // both.
        string folder = Path.Combine(Path.GetTempPath(), "H3 bootstrap's " + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            foreach (string name in new[] { "System.Reflection.Metadata.dll", "xunit.core.dll", "H3Bootstrap.exe" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
            Call("VerifyNasAkiMicrosoftSignature", Path.Combine(folder, "System.Reflection.Metadata.dll"));
            Assert.Throws<InvalidOperationException>(() => Call("VerifyNasAkiMicrosoftSignature", Path.Combine(folder, "xunit.core.dll")));
            Assert.Throws<InvalidOperationException>(() => Call("VerifyNasAkiMicrosoftSignature", Path.Combine(folder, "H3Bootstrap.exe")));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ProcessPastItsTimeoutIsStopped()
    {
        // Sleeping for 5 with a limit of 300 must end in a TimeoutException.
        Assert.Throws<TimeoutException>(() => Call("RunNasAkiProcess", "sleep", "5", 300));
    }
}
