/*
 * Runs the installer build tool, `msiinfo` and a copied sleep binary as child processes, and
 * checks their output and exit codes. Also checks the service custom action's process killing and
 * the messenger's delivery order. `Run` is the shared helper: it starts a program in a given
 * working folder and returns its standard output followed by its standard error. The build test
 * calls it in a loop until the tool stops naming missing files. It then reads the built MSI's
 * tables and the generated bundle source.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PhotoInsightInstaller;
using Xunit;
using static PhotoInsight.Tests.ServiceFixture;

namespace PhotoInsight.Tests
{
    public class InstallerTests
    {
        private static string Run(string program, string arguments, string folder, out int exitCode)
        {
            var start = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so a child that fills one pipe cannot block while the other is being read.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd() + error.Result;
                // Both streams are already drained here, so waiting cannot deadlock, and
                // `ExitCode` is only valid after the process has exited.
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }

        /// <summary>
        /// The build tool run from root/installer/bin/Release, each missing payload file put in
        /// bin/release as the error names it.
        /// </summary>
        [Fact]
        public void BuildWritesTheMsiAndTheBundleSource()
        {
            // The tool and its dependencies are copied three levels below `root` because the tool
            // runs from there.
            var root = NewFolder();
            var tool = Directory.CreateDirectory(Path.Combine(root, "installer", "bin", "Release")).FullName;
            foreach (var file in new[] { "PhotoInsightInstaller.exe", "WixSharp.dll", "Microsoft.Deployment.WindowsInstaller.dll", "BootstrapperCore.config" })
            {
                File.Copy(file, Path.Combine(tool, file));
            }

            // The icon and the license file are expected to appear as the package's `ProductIcon`
            // and as a `LiteDB.txt` row in the File table.
            Picture(Path.Combine(root, "logo"), "logo.ico");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, "licenses")).FullName, "LiteDB.txt"), "MIT");
            var output = NewFolder();
            var missing = new List<string>();
            int exitCode;
            // Each run that names a missing payload file gets that file created, with its folder,
            // and the tool is run again. With two missing files named one at a time, there are
            // three runs, and `exitCode` holds the last one.
            while (true)
            {
                // `\S+` stops at the first whitespace, so the captured path cannot contain spaces.
                // The tool runs with `output` as its working folder.
                var match = Regex.Match(Run("mono", Path.Combine(tool, "PhotoInsightInstaller.exe"), output, out exitCode), "payload file is missing: (\\S+)");
                if (!match.Success) break;
                missing.Add(match.Groups[1].Value);
                Directory.CreateDirectory(Path.GetDirectoryName(match.Groups[1].Value));
                File.WriteAllText(match.Groups[1].Value, "payload");
            }

            Assert.Equal(0, exitCode);
            var msi = Path.Combine(output, "PhotoInsightSetup_1.0.0.msi");
            // `msiinfo export` prints a table's rows with tab-separated columns. The assertions
            // below match those tab-joined strings.
            string Table(string name) => Run("msiinfo", $"export \"{msi}\" {name}", output, out _);
            var files = Table("File");
            // Surrounding each name with tabs matches a whole column value, so a name that is only
            // part of a longer file name does not pass.
            Assert.All(missing.Select(Path.GetFileName).Append("LiteDB.txt"), x => Assert.Contains("\t" + x + "\t", files));
            Assert.Contains("Resources_3\tINSTALLDIR\tResources", Table("Directory"));
            var shortcuts = Table("Shortcut");
            Assert.Contains("ProgramMenuFolder\tPhotoInsight", shortcuts);
            Assert.Contains("DesktopFolder\tPhotoInsight", shortcuts);
            Assert.Contains("DESKTOPSHORTCUT=\"yes\"", Table("Component"));
            Assert.Contains("Manufacturer\tExample Vendor", Table("Property"));
            Assert.Contains("ProductIcon", Table("Icon"));
            Assert.Contains("Set_UnInstallService\t2099\tUnInstallService\tINSTALLDIR=[INSTALLDIR]", Table("CustomAction"));
            Assert.Contains("UnInstallService\tREMOVE=\"ALL\"\t3499", Table("InstallExecuteSequence"));

            // `LocalName` ignores the XML namespace. `Single` throws unless exactly one
            // `MsiPackage` element exists.
            var package = XDocument.Load(Path.Combine(output, "PhotoInsightSetup_1.0.0.bundle.wxs")).Descendants().Single(x => x.Name.LocalName == "MsiPackage");
            Assert.Equal(msi, package.Attribute("SourceFile").Value);
            // The child elements' `Name` attributes must appear in exactly this order.
            Assert.Equal(new[] { "DESTINATION", "DESKTOPSHORTCUT" }, package.Elements().Select(x => x.Attribute("Name").Value));
        }

        [Fact]
        public void TryKillProcessEndsOnlyTheProcessRunningFromTheFolder()
        {
            // Both copies have the same name and differ only by folder, so only the folder can
            // tell the action which process to end.
            var folders = new[] { NewFolder(), NewFolder() };
            var processes = folders.Select(x =>
            {
                File.Copy("/bin/sleep", Path.Combine(x, "pisleep"));
                return Process.Start(Path.Combine(x, "pisleep"), "60");
            }).ToList();

            Assert.True(PhotoInsightServiceCustomAction.TryKillProcess("pisleep", folders[0], 3));
            // A 5000 ms wait confirms the first copy really ended. The second is then killed here,
            // since it would otherwise sleep 60 s.
            Assert.True(processes[0].WaitForExit(5000));
            Assert.False(processes[1].HasExited);
            processes[1].Kill();
        }

        [Fact]
        public void MessengerCallsEachCallbackInOrderUntilUnregistered()
        {
            var messenger = new Messenger();
            var calls = new List<string>();
            // The first callback is kept in a variable so that the same delegate instance can be
            // passed to `Unregister`.
            System.Action<Message> first = x => calls.Add("first " + x.Text);
            messenger.Register(first);
            messenger.Register<Message>(x => calls.Add("second " + x.Text));
            messenger.Send(new Message { Text = "a" });
            messenger.Unregister(first);
            messenger.Send(new Message { Text = "b" });
            // Message "a" reaches both callbacks in registration order. After unregistering, "b"
            // reaches only the second.
            Assert.Equal(new[] { "first a", "second a", "second b" }, calls);
        }

        private class Message : IMessage
        {
            public string Text;
        }
    }
}
