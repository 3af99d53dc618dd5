using System;
using System.Runtime.InteropServices;

namespace PELRAVEL.CommandCenter
{
    /// <summary>
    /// kernel32 file-mapping calls used to open the Control Center's shared memory. Declared as
    /// "kernel32" rather than "kernel32.dll": the same DLL on Windows, and libkernel32.so elsewhere.
    /// </summary>
    internal static class Win32API
    {
        [Flags]
        internal enum FileMapAccess : uint
        {
            FileMapWrite = 0x0002,
            FileMapRead = 0x0004,
            FileMapAllAccess = 0x000F001F
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SYSTEM_INFO
        {
            internal ushort wProcessorArchitecture;
            internal ushort wReserved;
            internal uint dwPageSize;
            internal IntPtr lpMinimumApplicationAddress;
            internal IntPtr lpMaximumApplicationAddress;
            internal UIntPtr dwActiveProcessorMask;
            internal uint dwNumberOfProcessors;
            internal uint dwProcessorType;
            internal uint dwAllocationGranularity;
            internal ushort wProcessorLevel;
            internal ushort wProcessorRevision;
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr OpenFileMapping(FileMapAccess dwDesiredAccess, bool bInheritHandle, string lpName);

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, FileMapAccess dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, UIntPtr dwNumberOfBytesToMap);

        /// <summary>
        /// Maps bytes of the mapping starting at offset, which must be a multiple of the allocation
        /// granularity; the offset is split into the high and low DWORDs of the real call.
        /// </summary>
        internal static IntPtr MapViewOfFile(IntPtr hFileMappingObject, FileMapAccess dwDesiredAccess, long offset, int bytes)
        {
            return MapViewOfFile(hFileMappingObject, dwDesiredAccess, (uint)(offset >> 32), (uint)(offset & 0xFFFFFFFF), new UIntPtr((uint)bytes));
        }

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FlushViewOfFile(IntPtr lpBaseAddress, UIntPtr dwNumberOfBytesToFlush);

        internal static bool FlushViewOfFile(IntPtr lpBaseAddress, int bytes)
        {
            return FlushViewOfFile(lpBaseAddress, new UIntPtr((uint)bytes));
        }

        [DllImport("kernel32", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32")]
        internal static extern void GetSystemInfo(ref SYSTEM_INFO lpSystemInfo);
    }
}
