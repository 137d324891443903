/*
 * Builds the installer in two stages at build time. Main finds the repository root, builds an x64
 * per-machine MSI from the release output, and then wraps that MSI in a bootstrapper bundle whose
 * setup UI is this assembly. The install folder and desktop-shortcut choice travel from the bundle
 * variables Destination and DesktopShortcut into the MSI properties DESTINATION and
 * DESKTOPSHORTCUT. OnLoadMSI then applies them as the install directory and a session property.
 * BuildBundle needs the MSI path that BuildMsi returns, so it must run second.
 */
using BootstrapperCore.Languages;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using WixSharp;
using WixSharp.Bootstrapper;
using WixSharp.CommonTasks;
using File = WixSharp.File;

public class Program
{
    /// <summary>
    /// Names the MSI, both shortcuts and the target [INSTALLDIR]\&lt;ProductName&gt;.exe, so it
    /// must match the main executable's file name.
    /// </summary>
    internal const string ProductName = "PhotoInsight";
    /// <summary>
    /// Prefixes both the MSI output file name and the bundle's package Id.
    /// </summary>
    internal const string InstallerBaseName = "PhotoInsightSetup";
    private const string Manufacturer = "Example Vendor";
    /// <summary>
    /// Becomes the MSI project GUID. The major-upgrade handling relies on this value staying the
    /// same between releases.
    /// </summary>
    private const string ProductId = "{7BFB54EE-3737-4768-B002-E66FE5123C23}";
    /// <summary>
    /// Used only as the bundle's UpgradeCode and distinct from ProductId.
    /// </summary>
    private const string BundleId = "{7BFB54EE-3737-4768-B002-E66FE5123B23}";

    public static void Main()
    {
        // The location, and with it the root path, comes from this build tool's own assembly, not
        // from the installed product.
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        // Climbs three folders from the assembly's directory, so <root>\a\b\c resolves to <root>,
        // the base for the tools, bin, licenses and logo paths.
        string rootPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(assembly.Location), @"..", "..", ".."));
        // The build tool's assembly version becomes the MSI version, its file name suffix and the
        // bundle version, so all three always agree.
        var version = assembly.GetName().Version;
        var msiPath = BuildMsi(version, rootPath);

        BuildBundle(version, rootPath, msiPath);
    }

    private static string BuildMsi(Version version, string rootPath)
    {
        // Fixes the build thread's UI culture so the build does not depend on the build machine's
        // locale.
        System.Threading.Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
        // Points WixSharp at the WiX binaries kept under the repository's tools folder rather than
        // a machine-wide WiX install.
        Environment.SetEnvironmentVariable("WIXSHARP_WIXDIR", Path.Combine(rootPath, @"tools", "WixSharp.wix.bin.3.11.2", "tools", "bin"));
        // Every payload file below is read from bin\release under the root, so that build output
        // must exist before this runs.
        var payloadFolder = Path.Combine(rootPath, @"bin", "release");

        // Puts the release files, the license texts (*.txt and *.htm), the French satellite
        // assemblies and the Resources data under [INSTALLDIR]. The main exe gets an explicit Id.
        // The Start menu shortcut is always created, but the desktop one only when DESKTOPSHORTCUT
        // equals "yes". The elevated service action runs before RemoveFiles and only on uninstall,
        // and Return.check lets a failure result stop the uninstall.
        var project =
            new ManagedProject(ProductName,
                      new Dir(@"[INSTALLDIR]",
                          new File(Path.Combine( payloadFolder, @"ChronicNetCore.dll")),
                          new File(Path.Combine( payloadFolder, @"CommonServiceLocator.dll")),
                          new File(Path.Combine( payloadFolder, @"Everything.exe")),
                          new File(Path.Combine( payloadFolder, @"Everything64.dll")),
                          new File(Path.Combine( payloadFolder, @"EverythingNet.dll")),
                          new File(Path.Combine( payloadFolder, @"Everything.ini")),
                          new File(Path.Combine( payloadFolder, @"GalaSoft.MvvmLight.dll")),
                          new File(Path.Combine( payloadFolder, @"GalaSoft.MvvmLight.Extras.dll")),
                          new File(Path.Combine( payloadFolder, @"GalaSoft.MvvmLight.Platform.dll")),
                          new File(Path.Combine( payloadFolder, @"Insight.UI.dll")),
                          new File(Path.Combine( payloadFolder, @"libraw.dll")),
                          new File(Path.Combine( payloadFolder, @"libraw.Net.dll")),
                          new File(Path.Combine( payloadFolder, @"LiteDB.dll")),
                          new File(Path.Combine( payloadFolder, @"LiveCharts.dll")),
                          new File(Path.Combine( payloadFolder, @"LiveCharts.Wpf.dll")),
                          new File(Path.Combine( payloadFolder, @"MetadataExtractor.dll")),
                          new File(Path.Combine( payloadFolder, @"Microsoft.WindowsAPICodePack.dll")),
                          new File(Path.Combine( payloadFolder, @"Newtonsoft.Json.dll")),
                          new File(Path.Combine( payloadFolder, @"NLog.dll")),
                          new File(Path.Combine( payloadFolder, @"nlog.config")),
                          new File(new Id("PhotoInsight_exe"), Path.Combine( payloadFolder, @"PhotoInsight.exe")),
                          new File(Path.Combine( payloadFolder, @"PhotoInsight.exe.config")),
                          new File(Path.Combine( payloadFolder, @"PhotoInsightCore.dll")),
                          new File(Path.Combine( payloadFolder, @"PhotoInsightCore.dll.config")),
                          new File(Path.Combine( payloadFolder, @"PhotoInsightService.exe")),
                          new File(Path.Combine( payloadFolder, @"PhotoInsightService.exe.config")),
                          new File(Path.Combine( payloadFolder, @"SimpleInjector.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Reflection.TypeExtensions.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Windows.Interactivity.dll")),
                          new File(Path.Combine( payloadFolder, @"XmpCore.dll")),
                          new File(Path.Combine( payloadFolder, @"ZetaIpc.dll")),
                          new File(Path.Combine( payloadFolder, @"XamlAnimatedGif.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Text.Json.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Buffers.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Memory.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Numerics.Vectors.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Runtime.CompilerServices.Unsafe.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Text.Encodings.Web.dll")),
                          new File(Path.Combine( payloadFolder, @"System.Threading.Tasks.Extensions.dll")),
                          new File(Path.Combine( payloadFolder, @"System.ValueTuple.dll")),
                          new File(Path.Combine( payloadFolder, @"Microsoft.Bcl.AsyncInterfaces.dll")),
                          new File(Path.Combine( payloadFolder, @"GongSolutions.WPF.DragDrop.dll")),
                          new File(Path.Combine( payloadFolder, @"NetSparkle.dll")),
                          new File(Path.Combine( payloadFolder, @"Markdown.Xaml.dll")),
                          new File(Path.Combine( payloadFolder, @"Interop.SHDocVw.dll")),
                          new File(Path.Combine( payloadFolder, @"PaddleSDK.dll")),
                          new File(Path.Combine( payloadFolder, @"StructureMap.dll")),
                          new File(Path.Combine( payloadFolder, @"CredentialManagement.dll")),
                          new File(Path.Combine( payloadFolder, @"Microsoft.AppCenter.Analytics.dll")),
                          new File(Path.Combine( payloadFolder, @"Microsoft.AppCenter.Crashes.dll")),
                          new File(Path.Combine( payloadFolder, @"Microsoft.AppCenter.dll")),
                          new File(Path.Combine( payloadFolder, @"SQLite-net.dll")),
                          new File(Path.Combine( payloadFolder, @"SQLitePCLRaw.batteries_green.dll")),
                          new File(Path.Combine( payloadFolder, @"SQLitePCLRaw.batteries_v2.dll")),
                          new File(Path.Combine( payloadFolder, @"SQLitePCLRaw.core.dll")),
                          new File(Path.Combine( payloadFolder, @"SQLitePCLRaw.provider.e_sqlite3.dll")),
                          new File(Path.Combine( payloadFolder, @"e_sqlite3.dll")),
                          new File(Path.Combine( payloadFolder, @"Hardcodet.Wpf.TaskbarNotification.dll")),
                          new File(Path.Combine( payloadFolder, @"Freshdesk.dll")),
                          new File(Path.Combine( payloadFolder, @"BruTile.dll")),
                          new File(Path.Combine( payloadFolder, @"exiftool.exe")),
                          new File(Path.Combine( payloadFolder, @".exiftool_config")),
                          new File(Path.Combine( payloadFolder, @"ExiftoolWrapper.dll")),
                          new File(Path.Combine( payloadFolder, @"Magick.Native-Q16-x64.dll")),
                          new File(Path.Combine( payloadFolder, @"Magick.NET.Core.dll")),
                          new File(Path.Combine( payloadFolder, @"Magick.NET.SystemWindowsMedia.dll")),
                          new File(Path.Combine( payloadFolder, @"Magick.NET-Q16-x64.dll")),
                          new File(Path.Combine( payloadFolder, @"FFmpeg.AutoGen.dll")),
                          new File(Path.Combine( payloadFolder, @"ffme.win.dll")),
                          new Dir(@"licenses",
                              new Files(Path.Combine(rootPath, "licenses", @"*.txt")),
                              new Files(Path.Combine(rootPath, "licenses", @"*.htm"))),
                          new Dir(@"fr",
                              new File(Path.Combine( payloadFolder, @"fr", "PhotoInsight.resources.dll")),
                              new File(Path.Combine( payloadFolder, @"fr", "Insight.UI.resources.dll"))
                          ),
                          new Dir(@"Resources",
                              new File(Path.Combine( payloadFolder, @"Resources", "world.xml")),
                              new File(Path.Combine( payloadFolder, @"Resources", "countrycodes.txt")),
                              new File(Path.Combine( payloadFolder, @"Resources", "geocoding-10m.zip"))
                          )
                      ),
                      new Dir(@"%ProgramMenu%", new ExeFileShortcut(ProductName, Path.Combine("[INSTALLDIR]", $"{ProductName}.exe"), string.Empty) { WorkingDirectory = "[INSTALLDIR]" }),
                      new Dir(@"%Desktop%", new ExeFileShortcut(ProductName, Path.Combine("[INSTALLDIR]", $"{ProductName}.exe"), string.Empty) { Condition = new WixSharp.Condition("DESKTOPSHORTCUT=\"yes\""), WorkingDirectory = "[INSTALLDIR]" }),
                      new ElevatedManagedAction(PhotoInsightInstaller.PhotoInsightServiceCustomAction.UnInstallService, Return.check, When.Before, Step.RemoveFiles, Condition.BeingUninstalled)
                  )
                    {
                        GUID = new Guid(ProductId),
                        MajorUpgradeStrategy = MajorUpgradeStrategy.Default,
                        PreserveTempFiles = true,
                        ControlPanelInfo = { ProductIcon = Path.Combine(rootPath, "logo", "logo.ico"), Manufacturer = Manufacturer, InstallLocation = "[INSTALLDIR]"},
                        ValidateBackgroundImage = false,
                        Platform = Platform.x64,
                        InstallPrivileges = InstallPrivileges.elevated,
                        InstallScope = InstallScope.perMachine,
                        Version = version,
                        OutFileName = $"{InstallerBaseName}_{version.ToNoRevisionString()}",
                        ManagedUI = ManagedUI.Empty
                  };

        // Adds the WiX Util extension to the MSI build.
        project.Include(WixExtension.Util);
        // Registers the handler before compiling so it is embedded and runs when the MSI loads on
        // the target machine.
        project.Load += OnLoadMSI;

        // The returned path of the built MSI is what BuildBundle chains and renames.
        return Compiler.BuildMsi(project);
    }

    /// <summary>
    /// Runs inside the MSI at load time and acts only on install. On uninstall it leaves properties
    /// untouched, so the stored install location stands.
    /// </summary>
    private static void OnLoadMSI(SetupEventArgs e)
    {
        if (e.IsInstalling)
        {
            // Takes the folder chosen in the bundle, passed in as DESTINATION, as the install
            // directory.
            e.InstallDir = e.Session.Property("DESTINATION").ToString();
            // Writes the value back into the session so the desktop shortcut's condition
            // DESKTOPSHORTCUT="yes" sees it.
            e.Session["DESKTOPSHORTCUT"] = e.Session.Property("DESKTOPSHORTCUT").ToString();
        }
    }

    /// <summary>
    /// Chains the MSI behind a .NET Framework prerequisite and produces a single compressed exe.
    /// </summary>
    private static void BuildBundle(Version version, string rootPath, string msiPath)
    {
        // The package Id is built from the version number, with '.' replaced by '_'
        var msiPackageId = $"{InstallerBaseName}_{version}".Replace(".", "_");

        // NetFx40Web is listed before the MSI so the framework is handled first. The MSI's own UI
        // is hidden, and the bundle variables in brackets are passed in as MSI properties.
        var bundle = new Bundle(ProductName,
                    new PackageGroupRef("NetFx40Web"),
                    new MsiPackage(msiPath) { DisplayInternalUI = false, Name = ProductName, Id = msiPackageId, MsiProperties = "DESTINATION=[Destination];DESKTOPSHORTCUT=[DesktopShortcut]" }
                    );

        // Adds the Util extension to the bundle as well.
        bundle.Include(WixExtension.Util);
        // Adds the WiX dependency extension under the "dep" prefix.
        bundle.IncludeWixExtension("WixDependencyExtension.dll", "dep", "http://schemas.microsoft.com/wix/DependencyExtension");

        bundle.AboutUrl = "https://www.vendor.example/";
        bundle.IconFile = Path.Combine(rootPath, "logo", "logo.ico");
        bundle.Version = version;
        bundle.Manufacturer = Manufacturer;
        // Embeds the chained packages in the bundle exe.
        bundle.Compressed = true;
        // Lets a later bundle with the same UpgradeCode replace this one.
        bundle.UpgradeCode = new Guid(BundleId);
        // "%this%" makes this assembly the managed bootstrapper application, configured through
        // BootstrapperCore.config.
        bundle.Application = new ManagedBootstrapperApplication("%this%", "BootstrapperCore.config");
        bundle.PreserveTempFiles = true;
        // Keeps WixSharp from adding its default prerequisite variables for the managed
        // bootstrapper.
        bundle.SuppressWixMbaPrereqVars = true;

        // Writes the bundle next to the MSI under the same name, so X.msi yields X.exe.
        bundle.Build(Path.ChangeExtension(msiPath, "exe"));
    }
}
