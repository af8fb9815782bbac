/*
 * Integration tests that start the built helper under Mono in a throwaway HOME and check what it
 * leaves on disk: installed files, registry keys stored as folders with a values.xml, and framed
 * replies on standard output. Run starts each process, Install builds on it to stage and run a
 * downloaded copy, and the install and uninstall tests start from that state. Frame encodes
 * messages in the length-prefixed form the launch tests send and expect, while Values and Gone
 * read back keys and wait out deferred deletions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace M4ClickOnceHelper.Tests
{
    /// <summary>
    /// Runs the built helper under Mono as its users do: a fresh HOME for each test (Mono keeps HKCU
    /// and LocalApplicationData under it), stubs/ first on PATH, and the given standard input.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Single throws unless exactly one assembly metadata entry has the key, so a missing or
        /// doubled path setting fails the class before any test runs.
        /// </summary>
        static readonly Func<string, string> Metadata = key =>
            typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
        static readonly string BuiltExe = Path.GetFullPath(Metadata("HelperExe"));
        static readonly string Stubs = Path.GetFullPath(Metadata("Stubs"));
        const string Address = "https://apps.example.com/App.application";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own HOME, and Dispose
        /// removes it recursively.
        /// </summary>
        readonly string home = Directory.CreateTempSubdirectory("helper-home").FullName;
        /// <summary>
        /// On Unix the backslash is not a separator, so the folder checked here is one directory
        /// whose name contains a backslash.
        /// </summary>
        string InstallDir => Path.Combine(home, ".local", "share", @"Renlalin\ClickOnceHelper");
        string InstalledExe => Path.Combine(InstallDir, "M4ClickOnceHelper.exe");
        string Manifest => Path.Combine(InstallDir, "m4clickonce_nm_manifest.json");
        string HostKey => Path.Combine(home, ".mono/registry/CurrentUser/software/google/chrome/nativemessaginghosts/renlalin.clickonce.clickoncehelper");
        string UninstallKey => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/m4clickoncehelper.exe");

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void InstallCopiesItselfWritesManifestAndKeysThenDeletesTheRunExe()
        {
            string runExe = Install();

            Assert.Equal(File.ReadAllBytes(BuiltExe), File.ReadAllBytes(InstalledExe));
            // The manifest must match exactly, with \n line endings; backslashes in the path are
            // doubled because JSON escapes them.
            Assert.Equal(string.Join("\n",
                "{",
                "  \"name\": \"renlalin.clickonce.clickoncehelper\",",
                "  \"description\": \"Ixriren ClickOnce helper for Chrome\",",
                "  \"path\": \"" + InstalledExe.Replace(@"\", @"\\") + "\",",
                "  \"type\": \"stdio\",",
                "  \"allowed_origins\": [\"chrome-extension://EXTENSION_ID_PLACEHOLDER/\"]",
                "}"), File.ReadAllText(Manifest));
            // The empty name is the key's default value, which must point at the manifest file.
            Assert.Equal(new Dictionary<string, string> { [""] = Manifest }, Values(HostKey));
            Assert.Equal(new Dictionary<string, string>
            {
                ["Comments"] = "Ixriren ClickOnce helper for Chrome Uninstall",
                ["DisplayName"] = "Ixriren ClickOnce helper for Chrome Uninstall",
                ["DisplayIcon"] = InstalledExe,
                ["DisplayVersion"] = "1.0",
                ["Publisher"] = "Ixriren",
                ["NoModify"] = "1",
                ["NoRepair"] = "1",
                ["UninstallString"] = "\"" + InstalledExe + "\" /Uninstall",
                ["URLInfoAbout"] = "http://www.ixriren.example",
            }, Values(UninstallKey));
            // The downloaded copy is removed only after a delay, so this polls instead of checking
            // once.
            Assert.True(Gone(runExe));
        }

        [Fact]
        public void UninstallRemovesBothKeysThenTheInstallFolder()
        {
            Install();

            Run(InstalledExe, new byte[0], "/Uninstall", "/Silent");

            Assert.False(Directory.Exists(HostKey));
            Assert.False(Directory.Exists(UninstallKey));
            Assert.True(Gone(InstallDir));
        }

        [Fact]
        public void UninstallWithoutTheHostKeyStillRemovesTheRest()
        {
            Install();
            // Deleting the host key folder first checks that uninstall still clears the uninstall
            // key and the install folder.
            Directory.Delete(HostKey, true);

            Run(InstalledExe, new byte[0], "/Uninstall", "/Silent");

            Assert.False(Directory.Exists(UninstallKey));
            Assert.True(Gone(InstallDir));
        }

        [Fact]
        public void LaunchOpensAnHttpsAddressAndAnswersOk()
        {
            // The extension origin is passed as the only argument, and the request goes in as one
            // framed message on standard input.
            var (stdout, stderr) = Run(BuiltExe, Frame("{\"url\":\"" + Address + "\"}"), "chrome-extension://abc/");

            Assert.Equal(Frame("{\"result\":\"OK\"}"), stdout);
            Assert.Contains("ClickOnce opens " + Address, stderr);
        }

        [Theory]
        [InlineData("{\"url\":\"ftp://apps.example.com/App.application\"}")]
        [InlineData("{\"link\":\"" + Address + "\"}")]
        public void LaunchRefusesOtherAddressesAndShapes(string message)
        {
            var (stdout, stderr) = Run(BuiltExe, Frame(message), "chrome-extension://abc/");

            Assert.Empty(stdout);
            // Finding no rundll32 in standard error shows that nothing was launched, and the empty
            // stdout shows that no reply was sent.
            Assert.DoesNotContain("rundll32", stderr);
        }

        /// <summary>Runs a copy of the built exe as a downloaded installer is run; returns its path.</summary>
        string Install()
        {
            // The copy sits outside the install folder, so the test can see it copy itself and
            // then remove the file it ran from.
            string runExe = Path.Combine(home, "Downloads", "M4ClickOnceHelper.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(runExe));
            File.Copy(BuiltExe, runExe);
            Run(runExe, new byte[0], "/Silent");
            return runExe;
        }

        (byte[] stdout, string stderr) Run(string exe, byte[] stdin, params string[] args)
        {
            var info = new ProcessStartInfo("mono")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.ArgumentList.Add(exe);
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            info.Environment["HOME"] = home;
            info.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process process = Process.Start(info))
            {
                // Standard error is drained in the background before stdin is written, so a child
                // that fills the error pipe cannot deadlock with this synchronous stdout read.
                var stderr = process.StandardError.ReadToEndAsync();
                process.StandardInput.BaseStream.Write(stdin);
                // Closing stdin gives the helper end-of-input after the last frame, and an empty
                // array sends nothing at all.
                process.StandardInput.Close();
                var stdout = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(stdout);
                process.WaitForExit();
                return (stdout.ToArray(), stderr.Result);
            }
        }

        static byte[] Frame(string message)
        {
            // The prefix is the 4-byte BitConverter form of the character count, which equals the
            // byte count only for ASCII text: {"result":"OK"} is 15 characters, so it becomes 0F
            // 00 00 00 on little-endian hosts, then the 15 bytes.
            return BitConverter.GetBytes(message.Length).Concat(Encoding.ASCII.GetBytes(message)).ToArray();
        }

        static Dictionary<string, string> Values(string key)
        {
            // Each value element maps its name attribute to its text, and ToDictionary throws if
            // two values share a name.
            return XDocument.Load(Path.Combine(key, "values.xml")).Root.Elements("value")
                .ToDictionary(value => (string)value.Attribute("name"), value => value.Value);
        }

        /// <summary>Waits out cmd.exe's 3 seconds, and some more, for a path to be removed.</summary>
        static bool Gone(string path)
        {
            // It polls at most 100 times, 100 ms apart, so it gives up after about 10 seconds and
            // then reports the path's actual state.
            for (int i = 0; i < 100 && (File.Exists(path) || Directory.Exists(path)); i++)
                Thread.Sleep(100);
            return !File.Exists(path) && !Directory.Exists(path);
        }
    }
}
