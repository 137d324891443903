// Stand-in for WixSharp's bootstrapper part: Bundle.Build writes the bundle's WiX source. Burn,
// which turns it into the setup exe, runs only on Windows.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace WixSharp.Bootstrapper
{
    public abstract class ChainItem
    {
        internal abstract XElement ToXml();
    }

    public class PackageGroupRef : ChainItem
    {
        private readonly string id;

        public PackageGroupRef(string id)
        {
            this.id = id;
        }

        internal override XElement ToXml() => new XElement(WixEntity.Wix + "PackageGroupRef", new XAttribute("Id", id));
    }

    public class MsiPackage : ChainItem
    {
        private readonly string path;

        public MsiPackage(string path)
        {
            this.path = path;
        }

        public bool DisplayInternalUI { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        /// <summary>
        /// NAME=value pairs separated by ';', each passed to the MSI as an MsiProperty.
        /// </summary>
        public string MsiProperties { get; set; }

        internal override XElement ToXml() => new XElement(WixEntity.Wix + "MsiPackage",
            new XAttribute("Id", Id), new XAttribute("Name", Name), new XAttribute("SourceFile", path), new XAttribute("DisplayInternalUI", DisplayInternalUI ? "yes" : "no"),
            MsiProperties.Split(';').Select(x => x.Split(new[] { '=' }, 2)).Select(x => new XElement(WixEntity.Wix + "MsiProperty", new XAttribute("Name", x[0]), new XAttribute("Value", x[1]))));
    }

    public class ManagedBootstrapperApplication
    {
        /// <param name="assembly">the assembly that holds the BootstrapperApplication, %this% for the running one</param>
        /// <param name="config">the host's config, relative to that assembly's folder</param>
        public ManagedBootstrapperApplication(string assembly, string config)
        {
            Assembly = assembly == "%this%" ? System.Reflection.Assembly.GetEntryAssembly().Location : assembly;
            Config = Path.Combine(Path.GetDirectoryName(Assembly), config);
        }

        public string Assembly { get; }
        public string Config { get; }
    }

    public class Bundle : WixProject
    {
        private readonly string name;
        private readonly ChainItem[] chain;

        public Bundle(string name, params ChainItem[] chain)
        {
            this.name = name;
            this.chain = chain;
        }

        public string AboutUrl { get; set; }
        public string IconFile { get; set; }
        public Version Version { get; set; }
        public string Manufacturer { get; set; }
        public bool Compressed { get; set; }
        public Guid UpgradeCode { get; set; }
        public ManagedBootstrapperApplication Application { get; set; }
        public bool SuppressWixMbaPrereqVars { get; set; }

        /// <summary>
        /// Writes the bundle's source beside the setup exe that Burn would make from it.
        /// </summary>
        /// <returns>the path of the source</returns>
        public string Build(string path)
        {
            var wxs = Path.ChangeExtension(path, ".bundle.wxs");
            var w = WixEntity.Wix;
            Source(new XElement(w + "Bundle",
                new XAttribute("Name", name), new XAttribute("Version", Version), new XAttribute("Manufacturer", Manufacturer), new XAttribute("UpgradeCode", UpgradeCode),
                new XAttribute("AboutUrl", AboutUrl), new XAttribute("IconSourceFile", IconFile), new XAttribute("Compressed", Compressed ? "yes" : "no"),
                new XElement(w + "BootstrapperApplicationRef", new XAttribute("Id", "ManagedBootstrapperApplicationHost"),
                    new XElement(w + "Payload", new XAttribute("SourceFile", Application.Assembly)),
                    new XElement(w + "Payload", new XAttribute("SourceFile", Application.Config))),
                new XElement(w + "Chain", chain.Select(x => x.ToXml())))).Save(wxs);
            return wxs;
        }
    }
}
