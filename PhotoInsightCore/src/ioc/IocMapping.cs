/*
 * Builds the one SimpleInjector container the core resolves its services from, with every
 * registration a singleton unless stated otherwise. Initialize must run before Container is read,
 * because Container is null until then, and calling it again replaces the container.
 */
using PhotoInsightCore.db;
using PhotoInsightCore.Disk;
using PhotoInsightCore.Features.FileFormat;
using PhotoInsightCore.Interfaces;
using PhotoInsightCore.Servers;
using SimpleInjector;

namespace PhotoInsightCore.ioc
{
    public class IocMapping
    {
        public static IocMapping Instance { get; } = new IocMapping();

        public Container Container { get; private set; }

        public void Initialize()
        {
            Container = new Container();
            Container.Options.DefaultLifestyle = Lifestyle.Singleton;
            // When DatabaseLoader is resolved from this container, its
            // IEnumerable<IDatabaseUpgrader> is this list, so a new schema version takes effect
            // only once its upgrader is added here.
            Container.Collection.Register<IDatabaseUpgrader>(typeof(InitialUpgrader));
            Container.Collection.Register<IFileFormat>(typeof(JpegFormat), typeof(PngFormat), typeof(GifFormat), typeof(BmpFormat), typeof(TiffFormat));
            Container.Register<IExifExporter, ExifExporter>();
            Container.Register<IRemovableDiskDetector, RemovableDiskDetector>();
            Container.Register<IEverythingDiskManagement, EverythingDiskManagement>();
            Container.Register<ISettingsServer, SettingsServer>();
            Container.Register<ILicenseServer, LicenseServer>();
            Container.Register<IServiceServer, ServiceServer>();
        }
    }
}
