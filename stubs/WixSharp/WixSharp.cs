// Stand-in for WixSharp, which NuGet does not serve here: only the members that the installer's
// build (Program.cs) and its custom action use. Compiler.BuildMsi writes the WiX source and builds
// the .msi from it with wixl (Debian's msitools); the managed custom action's packing into a
// custom action DLL (MakeSfxCA) and the Load event, which run inside Windows Installer, are not
// made here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace WixSharp
{
    public class WixEntity
    {
        internal static readonly XNamespace Wix = "http://schemas.microsoft.com/wix/2006/wi";

        /// <summary>
        /// A WiX identifier made of the name's letters, digits, dots and underscores.
        /// </summary>
        internal static string ToId(string name)
        {
            var id = new string(name.Select(x => char.IsLetterOrDigit(x) || x == '.' ? x : '_').ToArray());
            return char.IsLetter(id[0]) ? id : "_" + id;
        }
    }

    public class Id
    {
        public Id(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class File : WixEntity
    {
        public File(string path) : this(new Id(ToId(System.IO.Path.GetFileName(path))), path) { }

        public File(Id id, string path)
        {
            Id = id.Value;
            Path = path;
        }

        public string Id { get; }
        public string Path { get; }
    }

    /// <summary>
    /// The files that a wildcard matches when the MSI is built.
    /// </summary>
    public class Files : WixEntity
    {
        public Files(string pattern)
        {
            Pattern = pattern;
        }

        public string Pattern { get; }
    }

    public class Dir : WixEntity
    {
        public Dir(string name, params WixEntity[] items)
        {
            Name = name;
            Items = items;
        }

        public string Name { get; }
        public WixEntity[] Items { get; }
    }

    public class ExeFileShortcut : WixEntity
    {
        public ExeFileShortcut(string name, string target, string arguments)
        {
            Name = name;
            Target = target;
            Arguments = arguments;
        }

        public string Name { get; }
        public string Target { get; }
        public string Arguments { get; }
        public string WorkingDirectory { get; set; }
        public Condition Condition { get; set; }
    }

    public class Condition
    {
        public static readonly Condition BeingUninstalled = new Condition("REMOVE=\"ALL\"");
        private readonly string value;

        public Condition(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;
    }

    public delegate ActionResult CustomActionMethod(Session session);

    /// <summary>
    /// A deferred custom action that runs without impersonation; INSTALLDIR reaches it through
    /// CustomActionData.
    /// </summary>
    public class ElevatedManagedAction : WixEntity
    {
        public ElevatedManagedAction(CustomActionMethod action, Return returnType, When when, Step step, Condition condition)
        {
            Action = action;
            Return = returnType;
            When = when;
            Step = step;
            Condition = condition;
        }

        public CustomActionMethod Action { get; }
        public Return Return { get; }
        public When When { get; }
        public Step Step { get; }
        public Condition Condition { get; }
    }

    public enum Return { check }

    public enum When { Before }

    /// <summary>
    /// The standard actions, by their sequence numbers.
    /// </summary>
    public enum Step { RemoveFiles = 3500 }

    public enum Platform { x64 }

    public enum InstallPrivileges { elevated }

    public enum InstallScope { perMachine }

    public class MajorUpgradeStrategy
    {
        public static MajorUpgradeStrategy Default => new MajorUpgradeStrategy();
    }

    public class ManagedUI
    {
        public static ManagedUI Empty => new ManagedUI();
    }

    public class ProductInfo
    {
        public string ProductIcon { get; set; }
        public string Manufacturer { get; set; }
        public string InstallLocation { get; set; }
    }

    public class WixExtension
    {
        public static readonly WixExtension Util = new WixExtension("WixUtilExtension.dll", "util", "http://schemas.microsoft.com/wix/UtilExtension");

        public WixExtension(string assembly, string prefix, string xmlNamespace)
        {
            Assembly = assembly;
            Prefix = prefix;
            XmlNamespace = xmlNamespace;
        }

        public string Assembly { get; }
        public string Prefix { get; }
        public string XmlNamespace { get; }
    }

    public class WixProject
    {
        internal readonly List<WixExtension> Extensions = new List<WixExtension>();

        /// <summary>
        /// Not read by this stub, so the .wxs that BuildMsi writes always stays. WixSharp deletes
        /// its temporary build files unless this is set.
        /// </summary>
        public bool PreserveTempFiles { get; set; }

        public void Include(WixExtension extension)
        {
            Extensions.Add(extension);
        }

        public void IncludeWixExtension(string assembly, string prefix, string xmlNamespace)
        {
            Include(new WixExtension(assembly, prefix, xmlNamespace));
        }

        internal XElement Source(XElement content)
        {
            return new XElement(WixEntity.Wix + "Wix", Extensions.Select(x => new XAttribute(XNamespace.Xmlns + x.Prefix, x.XmlNamespace)), content);
        }
    }

    public delegate void SetupEventHandler(SetupEventArgs e);

    public class SetupEventArgs
    {
        public Session Session { get; set; }
        public bool IsInstalling => !Session.EvaluateCondition("Installed") && !Session.EvaluateCondition("REMOVE=\"ALL\"");

        public string InstallDir
        {
            get { return Session["INSTALLDIR"]; }
            set { Session["INSTALLDIR"] = value; }
        }
    }

    public class ManagedProject : WixProject
    {
        public ManagedProject(string name, params WixEntity[] items)
        {
            Name = name;
            Items = items;
        }

        public string Name { get; }
        public WixEntity[] Items { get; }
        public Guid GUID { get; set; }
        public MajorUpgradeStrategy MajorUpgradeStrategy { get; set; }
        public ProductInfo ControlPanelInfo { get; } = new ProductInfo();
        public bool ValidateBackgroundImage { get; set; }
        public Platform Platform { get; set; }
        public InstallPrivileges InstallPrivileges { get; set; }
        public InstallScope InstallScope { get; set; }
        public Version Version { get; set; }
        public string OutFileName { get; set; }
        public ManagedUI ManagedUI { get; set; }

        /// <summary>
        /// Raised inside Windows Installer on the target machine.
        /// </summary>
        public event SetupEventHandler Load;
    }

    public static class SessionExtensions
    {
        public static string Property(this Session session, string name)
        {
            return session[name];
        }

        /// <summary>
        /// Success, or Failure, logged, when the action throws.
        /// </summary>
        public static ActionResult HandleErrors(this Session session, Action action)
        {
            try
            {
                action();
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                session.Log(e.ToString());
                return ActionResult.Failure;
            }
        }
    }

    public static class Compiler
    {
        /// <summary>
        /// Writes OutFileName.wxs in the current folder and builds OutFileName.msi from it.
        /// </summary>
        /// <returns>the path of the .msi</returns>
        public static string BuildMsi(ManagedProject project)
        {
            var wxs = Path.GetFullPath(project.OutFileName + ".wxs");
            var msi = Path.ChangeExtension(wxs, ".msi");
            var builder = new MsiBuilder(project, Path.GetDirectoryName(wxs));
            project.Source(builder.Product()).Save(wxs);
            Run("wixl", $"-a {project.Platform} -o \"{msi}\" \"{wxs}\"");
            // wixl takes no component conditions and orders custom actions unreliably: both are set
            // in the built tables.
            foreach (var query in builder.Queries)
            {
                Run("msibuild", $"\"{msi}\" -q \"{query.Replace("\"", "\\\"")}\"");
            }

            return msi;
        }

        internal static void Run(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"{program} failed: {error}");
                }
            }
        }
    }

    internal class MsiBuilder
    {
        private static readonly XNamespace W = WixEntity.Wix;
        private readonly ManagedProject project;
        private readonly XElement feature = new XElement(W + "Feature", new XAttribute("Id", "Complete"), new XAttribute("Level", 1));
        public readonly List<string> Queries = new List<string>();
        private readonly Uri folder;
        private int directories;

        public MsiBuilder(ManagedProject project, string folder)
        {
            this.project = project;
            this.folder = new Uri(folder + "/");
        }

        /// <summary>
        /// wixl takes the sources' paths relative to the folder of the .wxs.
        /// </summary>
        private string Relative(string path)
        {
            return Uri.UnescapeDataString(folder.MakeRelativeUri(new Uri(Path.GetFullPath(path))).ToString());
        }

        public XElement Product()
        {
            var product = new XElement(W + "Product",
                new XAttribute("Id", "*"), new XAttribute("Name", project.Name), new XAttribute("Language", 1033), new XAttribute("Version", project.Version),
                new XAttribute("Manufacturer", project.ControlPanelInfo.Manufacturer), new XAttribute("UpgradeCode", project.GUID),
                new XElement(W + "Package", new XAttribute("InstallerVersion", 200), new XAttribute("Compressed", "yes"), new XAttribute("InstallScope", project.InstallScope)),
                new XElement(W + "Media", new XAttribute("Id", 1), new XAttribute("Cabinet", "product.cab"), new XAttribute("EmbedCab", "yes")),
                new XElement(W + "MajorUpgrade", new XAttribute("DowngradeErrorMessage", "A later version of [ProductName] is already installed.")),
                new XElement(W + "Icon", new XAttribute("Id", "ProductIcon"), new XAttribute("SourceFile", Relative(project.ControlPanelInfo.ProductIcon))),
                new XElement(W + "Property", new XAttribute("Id", "ARPPRODUCTICON"), new XAttribute("Value", "ProductIcon")),
                new XElement(W + "Directory", new XAttribute("Id", "TARGETDIR"), new XAttribute("Name", "SourceDir"), project.Items.OfType<Dir>().Select(Directory)),
                feature);
            foreach (var action in project.Items.OfType<ElevatedManagedAction>())
            {
                var name = action.Action.Method.Name;
                product.Add(
                    new XElement(W + "Binary", new XAttribute("Id", "CustomActions"), new XAttribute("SourceFile", Relative(action.Action.Method.DeclaringType.Assembly.Location))),
                    new XElement(W + "CustomAction", new XAttribute("Id", name), new XAttribute("BinaryKey", "CustomActions"), new XAttribute("DllEntry", name),
                        new XAttribute("Execute", "deferred"), new XAttribute("Impersonate", "no"), new XAttribute("Return", action.Return)),
                    new XElement(W + "CustomAction", new XAttribute("Id", "Set_" + name), new XAttribute("Property", name), new XAttribute("Value", "INSTALLDIR=[INSTALLDIR]")),
                    new XElement(W + "InstallExecuteSequence",
                        new XElement(W + "Custom", new XAttribute("Action", "Set_" + name), new XAttribute("Before", name), action.Condition.ToString()),
                        new XElement(W + "Custom", new XAttribute("Action", name), new XAttribute(action.When.ToString(), action.Step), action.Condition.ToString())));
                Queries.Add($"UPDATE `InstallExecuteSequence` SET `Sequence` = {(int)action.Step - 1} WHERE `Action` = '{name}'");
                Queries.Add($"UPDATE `InstallExecuteSequence` SET `Sequence` = {(int)action.Step - 2} WHERE `Action` = 'Set_{name}'");
            }

            return product;
        }

        /// <summary>
        /// [INSTALLDIR] is the product's folder under Program Files, %Name% the system folder
        /// NameFolder.
        /// </summary>
        private XElement Directory(Dir dir)
        {
            var directory = dir.Name == "[INSTALLDIR]"
                ? new XElement(W + "Directory", new XAttribute("Id", "INSTALLDIR"), new XAttribute("Name", project.Name))
                : dir.Name.StartsWith("%")
                    ? new XElement(W + "Directory", new XAttribute("Id", dir.Name.Trim('%') + "Folder"))
                    : new XElement(W + "Directory", new XAttribute("Id", WixEntity.ToId(dir.Name + "_" + ++directories)), new XAttribute("Name", dir.Name));
            foreach (var item in dir.Items)
            {
                switch (item)
                {
                    case Dir child:
                        directory.Add(Directory(child));
                        break;
                    case Files files:
                        // Only files directly in the pattern's folder are added, as
                        // Directory.GetFiles is called without subfolders. WixSharp's Files also
                        // takes the subfolders, each as a directory of its own.
                        foreach (var path in System.IO.Directory.GetFiles(Path.GetDirectoryName(files.Pattern), Path.GetFileName(files.Pattern)))
                        {
                            directory.Add(Component(new File(path)));
                        }

                        break;
                    case File file:
                        directory.Add(Component(file));
                        break;
                    case ExeFileShortcut shortcut:
                        var id = WixEntity.ToId(dir.Name.Trim('%') + "_" + shortcut.Name);
                        directory.Add(Component(id, new XElement(W + "Shortcut", new XAttribute("Id", id), new XAttribute("Name", shortcut.Name),
                                new XAttribute("Target", shortcut.Target.Replace('/', '\\').Replace("]\\", "]")), new XAttribute("Arguments", shortcut.Arguments),
                                new XAttribute("WorkingDirectory", shortcut.WorkingDirectory.Trim('[', ']'))),
                            new XElement(W + "RegistryValue", new XAttribute("Root", "HKCU"), new XAttribute("Key", "Software\\[ProductName]"), new XAttribute("Name", id),
                                new XAttribute("Type", "integer"), new XAttribute("Value", 1), new XAttribute("KeyPath", "yes"))));
                        if (shortcut.Condition != null)
                        {
                            Queries.Add($"UPDATE `Component` SET `Condition` = '{shortcut.Condition}' WHERE `Component` = '{id}'");
                        }

                        break;
                }
            }

            return dir.Name == "[INSTALLDIR]" ? new XElement(W + "Directory", new XAttribute("Id", "ProgramFiles64Folder"), directory) : directory;
        }

        private XElement Component(File file)
        {
            if (!System.IO.File.Exists(file.Path))
            {
                throw new FileNotFoundException("The payload file is missing: " + file.Path, file.Path);
            }

            return Component(file.Id, new XElement(W + "File", new XAttribute("Id", file.Id), new XAttribute("Source", Relative(file.Path)), new XAttribute("KeyPath", "yes")));
        }

        private XElement Component(string id, params XElement[] content)
        {
            feature.Add(new XElement(W + "ComponentRef", new XAttribute("Id", id)));
            return new XElement(W + "Component", new XAttribute("Id", id), new XAttribute("Guid", "*"), new XAttribute("Win64", "yes"), content);
        }
    }
}

namespace WixSharp.CommonTasks
{
    public static class Tasks
    {
        /// <summary>
        /// The version without its revision, as 1.2.3.
        /// </summary>
        public static string ToNoRevisionString(this Version version)
        {
            return version.ToString(3);
        }
    }
}
