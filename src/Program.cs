/*
 * Runs as a browser native messaging host that launches ClickOnce applications, and also installs
 * and uninstalls itself. Main picks a mode from the arguments: /Uninstall removes everything the
 * install created. Otherwise it reads one length-prefixed message from standard input, and an
 * empty message means the exe was started by hand, so it installs itself. Install copies the exe
 * under local app data, writes a host manifest beside it, and registers both with the browser and
 * in the Windows uninstall list. A message carrying an http or https url goes to the ClickOnce
 * shell handler, and success is answered with an OK reply.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;

namespace M4ClickOnceHelper
{
    static class Program
    {
        /// <summary>
        /// Template for the host manifest JSON. Lines are joined with newlines and passed to
        /// string.Format, so the doubled braces become literal braces and {0} to {3} take the name,
        /// description, exe path and extension id.
        /// </summary>
        static readonly string[] NativeManifest =
        {
            "{{",
            "  \"name\": \"{0}\",",
            "  \"description\": \"{1}\",",
            "  \"path\": \"{2}\",",
            "  \"type\": \"stdio\",",
            "  \"allowed_origins\": [\"chrome-extension://{3}/\"]",
            "}}",
        };

        const string NativeMessageHostKey = @"Software\Google\Chrome\NativeMessagingHosts\";
        const string NativeDescription = "Ixriren ClickOnce helper for Chrome";
        const string NativeUninstallInfo = "Ixriren ClickOnce helper for Chrome Uninstall";
        /// <summary>
        /// Inserted into allowed_origins, so only this extension's origin may start the host.
        /// </summary>
        const string ExtensionId = "EXTENSION_ID_PLACEHOLDER";
        const string InstallRelativePath = @"Renlalin\ClickOnceHelper";
        const string WindowsUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Used both as the manifest "name" and as the subkey under NativeMessageHostKey, so the
        /// two have to match.
        /// </summary>
        const string NativeExtensionNamespace = @"renlalin.clickonce.clickoncehelper";
        const string NativeManifestName = @"m4clickonce_nm_manifest.json";
        static void Main()
        {
            try
            {
                string[] commandLineArgs = Environment.GetCommandLineArgs();

                bool uninstall = false;
                // with /Silent switch no dialogs are displayed
                bool showDialog = true;
                // Starts at 1 because element 0 is the program path. Both switches can be given
                // together, in any order, and unknown arguments are ignored.
                for (int i = 1; i < commandLineArgs.Length; ++i)
                {
                    if (commandLineArgs[i].Equals("/Uninstall", StringComparison.InvariantCultureIgnoreCase))
                        uninstall = true;
                    else if (commandLineArgs[i].Equals("/Silent", StringComparison.InvariantCultureIgnoreCase))
                        showDialog = false;
                }
                if (uninstall)
                {
                    Uninstall(showDialog);
                }
                else
                {
                    string message = OpenStandardStreamIn();
                    if (string.IsNullOrEmpty(message))
                    {
                        // When the user runs the installer (this exe file), no message
                        // reaches the app, so that is how we know the app is being installed
                        Install(showDialog);
                    }
                    else
                    {
                        const string urlParam = "{\"url\":\"";
                        if (message.StartsWith(urlParam, StringComparison.InvariantCultureIgnoreCase)
                            && message.EndsWith("\"}", StringComparison.InvariantCultureIgnoreCase)
                            && LaunchClickOnce(message.Substring(urlParam.Length, message.Length - urlParam.Length - "\"}".Length)))
                        {
                            // acknowledge that we successfully launched the ClickOnce app
                            OpenStandardStreamOut("{\"result\":\"OK\"}");
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a 4-byte length and then that many single bytes, each turned into one char. On a
        /// little-endian machine the bytes 2C 01 00 00 give a length of 300.
        /// </summary>
        private static string OpenStandardStreamIn()
        {
            string message = "";
            using (Stream stdin = Console.OpenStandardInput())
            {
                int length = 0;
                byte[] bytes = new byte[4];
                stdin.Read(bytes, 0, 4);
                length = BitConverter.ToInt32(bytes, 0);

                for (int i = 0; i < length; i++)
                {
                    message += ((char)stdin.ReadByte()).ToString();
                }
            }
            return message;

        }

        /// <summary>
        /// Writes the reply length as four little-endian bytes, lowest first, and then the text. A
        /// 15-character reply starts with 0F 00 00 00.
        /// </summary>
        private static void OpenStandardStreamOut(string stringData)
        {
            Int32 lengthOut = stringData.Length;

            Stream stdout = Console.OpenStandardOutput();
            stdout.WriteByte((byte)((lengthOut >> 0) & 0xFF));
            stdout.WriteByte((byte)((lengthOut >> 8) & 0xFF));
            stdout.WriteByte((byte)((lengthOut >> 16) & 0xFF));
            stdout.WriteByte((byte)((lengthOut >> 24) & 0xFF));
            Console.Write(stringData);
        }

        /// <summary>
        /// Rejects anything that is not an absolute http or https URI, so other schemes and
        /// relative paths never reach the shell handler. It returns true once the process is
        /// started, without waiting for the ClickOnce app itself.
        /// </summary>
        private static bool LaunchClickOnce(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return false;

            using (Process cons = new Process())
            {
                // Passes the normalized AbsoluteUri instead of the raw message text.
                cons.StartInfo = new ProcessStartInfo("rundll32.exe", "dfshim.dll,ShOpenVerbApplication " + uri.AbsoluteUri);
                cons.Start();
            }
            // Keeps the host alive for one second after starting the launcher and before the reply
            // is written.
            Thread.Sleep(1000);
            return true;
        }

        /// <summary>
        /// Every step runs inside one try. A failure stops the steps that remain, is reported only
        /// when verbose, and leaves the earlier steps in place.
        /// </summary>
        private static void Install(bool verbose)
        {
            try
            {
                string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallRelativePath);
                string helperExe = Assembly.GetExecutingAssembly().Location;
                // ScopeName is the module file name. It names both the copied exe and the
                // uninstall subkey, and Uninstall looks that subkey up by the same name.
                string helperExeFilename = Assembly.GetExecutingAssembly().ManifestModule.ScopeName;
                string helperTargetExe = Path.Combine(installDir, helperExeFilename);
                string appManifest = Path.Combine(installDir, NativeManifestName);

                string appManifestData = string.Format(string.Join("\n", NativeManifest),
                                NativeExtensionNamespace,
                                NativeDescription,
                                helperTargetExe.Replace(@"\", @"\\"),
                                ExtensionId);

                Directory.CreateDirectory(installDir);

                // Overwrites any earlier copy, so running the installer again updates the helper
                // in place.
                System.IO.File.Copy(helperExe, helperTargetExe, true);

                using (StreamWriter outputFile = new StreamWriter(appManifest, false))
                {
                    outputFile.Write(appManifestData);
                }

                // must use HKCU\Software\..., not HKLM\Software\Wow6432\...
                // see https://support.google.com/chrome/a/answer/2972391#perm
                Registry.SetValue(@"HKEY_CURRENT_USER\" + NativeMessageHostKey + NativeExtensionNamespace,
                            "", // default
                            appManifest);

                string uninstallKey = @"HKEY_CURRENT_USER\" + WindowsUninstallKey + helperExeFilename;
                Registry.SetValue(uninstallKey, "Comments", NativeUninstallInfo);
                Registry.SetValue(uninstallKey, "DisplayName", NativeUninstallInfo);
                Registry.SetValue(uninstallKey, "DisplayIcon", helperTargetExe);
                // helperExe version
                FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(helperExe);
                Registry.SetValue(uninstallKey, "DisplayVersion", string.Format("{0}.{1}", fileInfo.FileMajorPart, fileInfo.FileMinorPart));
                Registry.SetValue(uninstallKey, "Publisher", "Ixriren");
                Registry.SetValue(uninstallKey, "NoModify", 1);
                Registry.SetValue(uninstallKey, "NoRepair", 1);
                // The path is quoted, so a space in the profile path does not split the command.
                Registry.SetValue(uninstallKey, "UninstallString", $"\"{helperTargetExe}\" /Uninstall");
                Registry.SetValue(uninstallKey, "URLInfoAbout", "http://www.ixriren.example");


                if (verbose)
                    MessageBox.Show("The helper for the Ixriren Jallelix ClickOnce launcher extension was installed successfully", "Information");

                ProcessStartInfo delStartInfo = new ProcessStartInfo();
                // choice with a default of Y and a 3-second timeout works as a delay. It gives
                // this process time to exit before the original installer exe it ran from is
                // deleted.
                delStartInfo.Arguments = string.Format(@"/C choice /C Y /N /D Y /T 3 & del ""{0}""", helperExe);
                delStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                delStartInfo.CreateNoWindow = true;
                delStartInfo.FileName = "cmd.exe";
                Process.Start(delStartInfo);
            }
            catch (Exception ex)
            {
                if (verbose)
                    MessageBox.Show("Ops!. There was an error installing the helper for the Ixriren Jallelix ClickOnce launcher extension:\n" + ex.Message, "Error");
            }
        }

        /// <summary>
        /// Removes the two registry keys and the manifest. Deleting the directory and the running
        /// exe inside it is left to a delayed cmd, which runs after this process has exited.
        /// </summary>
        private static void Uninstall(bool verbose)
        {
            try
            {
                string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), InstallRelativePath);
                string helperExeFilename = Assembly.GetExecutingAssembly().ManifestModule.ScopeName;

                string keyName = NativeMessageHostKey + NativeExtensionNamespace;
                // A key that is already missing is skipped, so the rest of the steps still run.
                Registry.CurrentUser.DeleteSubKeyTree(keyName, false);

                string uninstallKey = WindowsUninstallKey + helperExeFilename;
                Registry.CurrentUser.DeleteSubKeyTree(uninstallKey, false);

                // File.Delete does not throw when the file is already gone.
                System.IO.File.Delete(Path.Combine(installDir, NativeManifestName));
                if (verbose)
                    MessageBox.Show("The helper for the Ixriren Jallelix ClickOnce launcher extension was uninstalled successfully", "Information");

                ProcessStartInfo delStartInfo = new ProcessStartInfo();
                // rd /S /Q removes the whole install directory, including the exe that is running
                // now, once the 3-second delay has passed.
                delStartInfo.Arguments = string.Format(@"/C choice /C Y /N /D Y /T 3 & rd /S /Q ""{0}""", installDir);
                delStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                delStartInfo.CreateNoWindow = true;
                delStartInfo.FileName = "cmd.exe";
                Process.Start(delStartInfo);
            }
            catch (Exception ex)
            {
                if (verbose)
                    MessageBox.Show("Ops!. There was an error uninstalling the helper for the Ixriren Jallelix ClickOnce launcher extension:\n" + ex.Message, "Error");
            }
        }
    }
}
