// Stand-in for the EverythingNet library, the .NET wrapper of the Everything search program,
// which runs only on Windows. It holds only what the service sets.
namespace EverythingNet.Core
{
    public static class EverythingState
    {
        public static string DateFormatOverride { get; set; }
    }
}
