using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using PhotoInsightCore.Helper;

namespace PhotoInsightCore.Feedback
{
    public static class MiniDump
    {
        private const int MiniDumpWithFullMemory = 2;

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr process, int processId, IntPtr file, int type, IntPtr exception, IntPtr userStream, IntPtr callback);

        /// <summary>
        /// Writes a minidump of this process under the program path (Windows only).
        /// </summary>
        public static void CreateMiniDump(string name)
        {
            using (var process = Process.GetCurrentProcess())
            using (var file = new FileStream(Path.Combine(FolderHelper.GetProgramPath(), name), FileMode.Create))
            {
                MiniDumpWriteDump(process.Handle, process.Id, file.SafeFileHandle.DangerousGetHandle(), MiniDumpWithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
