using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DiskUtility.Win32;
using Common.Log;

namespace DiskUtility.DiskManager
{
    public static class DeviceInterfaceUtils
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// The device paths of the present devices of one interface class, such as
        /// GUID_DEVINTERFACE_DISK.
        /// </summary>
        public static List<string> GetDevicePathList(Guid interfaceClassGuid)
        {
            List<string> paths = new List<string>();
            IntPtr deviceInfoSet = Api.SetupDiGetClassDevs(ref interfaceClassGuid, IntPtr.Zero, IntPtr.Zero,
                DiGetClassFlags.DIGCF_PRESENT | DiGetClassFlags.DIGCF_DEVICEINTERFACE);
            // SetupDiGetClassDevs signals failure with INVALID_HANDLE_VALUE, not zero.
            if (deviceInfoSet == INVALID_HANDLE_VALUE)
            {
                LogHelper.ErrorInfo(string.Format("SetupDiGetClassDevs failed, error={0}", Marshal.GetLastWin32Error()));
                return paths;
            }

            SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
            // cbSize must be set before the first enumeration call or that call fails. The struct
            // is reused, so it stays set for every index.
            interfaceData.cbSize = (uint)Marshal.SizeOf(interfaceData);
            for (uint index = 0; Api.SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref interfaceClassGuid, index, ref interfaceData); index++)
            {
                uint requiredSize;
                // This call has no buffer and is expected to fail. It only fills requiredSize.
                Api.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);
                IntPtr detail = Marshal.AllocHGlobal((int)requiredSize);
                // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize is the fixed part, 8 bytes on x64 and 6
                // on x86; the path follows the DWORD.
                Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
                if (Api.SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref interfaceData, detail, requiredSize, out requiredSize, IntPtr.Zero))
                {
                    // Skips the 4-byte cbSize. The path is the null-terminated UTF-16 string after
                    // it.
                    paths.Add(Marshal.PtrToStringUni(IntPtr.Add(detail, 4)));
                }
                else
                {
                    LogHelper.ErrorInfo(string.Format("SetupDiGetDeviceInterfaceDetail failed, error={0}", Marshal.GetLastWin32Error()));
                }
                Marshal.FreeHGlobal(detail);
            }
            // Frees the device information set even when no interface was enumerated.
            Api.SetupDiDestroyDeviceInfoList(deviceInfoSet);
            return paths;
        }
    }
}
