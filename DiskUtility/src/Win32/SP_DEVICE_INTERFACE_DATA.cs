using System;
using System.Runtime.InteropServices;

namespace DiskUtility.Win32
{
    /// <summary>
    /// SetupDiEnumDeviceInterfaces output; cbSize must be set to the struct size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVICE_INTERFACE_DATA
    {
        public uint cbSize;

        public Guid InterfaceClassGuid;

        public uint Flags;

        public IntPtr Reserved;
    }
}
