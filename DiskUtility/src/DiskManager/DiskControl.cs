using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using DiskUtility.Win32;
using Common.Log;

namespace DiskUtility.DiskManager
{
    /// <summary>
    /// Win32 queries on disk, volume and shadow-copy handles. A failed query is logged with its
    /// Win32 error and gives an empty result.
    /// </summary>
    public static class DiskControl
    {
        private const int ERROR_INSUFFICIENT_BUFFER = (int)Error.ERROR_INSUFFICIENT_BUFFER;
        private const int ERROR_MORE_DATA = (int)Error.ERROR_MORE_DATA;

        /// <summary>
        /// Opens a device, volume or shadow path for reading, shared with other readers and writers.
        /// </summary>
        public static SafeFileHandle OpenHandle(string path)
        {
            SafeFileHandle handle = Api.CreateFile(path, DesiredAccess.GENERIC_READ, Api.FILE_SHARE_READ | Api.FILE_SHARE_WRITE,
                IntPtr.Zero, CreationDisposition.OPEN_EXISTING, FlagsAndAttributes.FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                LogHelper.ErrorInfo(string.Format("CreateFile {0} failed, error={1}", path, Marshal.GetLastWin32Error()));
            }
            return handle;
        }

        /// <summary>
        /// Sends one control code and returns the output buffer, grown while the call reports
        /// that it is too small; null on failure. The caller frees the buffer.
        /// </summary>
        private static IntPtr Query(SafeFileHandle handle, IOControlCode code, int outSize)
        {
            while (true)
            {
                IntPtr outBuffer = Marshal.AllocHGlobal(outSize);
                uint returned;
                if (Api.DeviceIoControl(handle, code, IntPtr.Zero, 0, outBuffer, (uint)outSize, out returned, IntPtr.Zero))
                {
                    return outBuffer;
                }
                int error = Marshal.GetLastWin32Error();
                if (error != ERROR_INSUFFICIENT_BUFFER || outSize > (64 << 20))
                {
                    LogHelper.ErrorInfo(string.Format("DeviceIoControl {0} failed, error={1}", code, error));
                    Marshal.FreeHGlobal(outBuffer);
                    return IntPtr.Zero;
                }
                Marshal.FreeHGlobal(outBuffer);
                outSize *= 2;
            }
        }

        /// <summary>
        /// The output of one control code as a struct; all zero on failure.
        /// </summary>
        private static T QueryStruct<T>(SafeFileHandle handle, IOControlCode code, int outSize) where T : struct
        {
            IntPtr buffer = Query(handle, code, outSize);
            if (buffer == IntPtr.Zero)
            {
                return new T();
            }
            T value = (T)Marshal.PtrToStructure(buffer, typeof(T));
            Marshal.FreeHGlobal(buffer);
            return value;
        }

        public static VOLUME_DISK_EXTENTS GetVolumeDiskExtents(SafeFileHandle handle)
        {
            VOLUME_DISK_EXTENTS extents = new VOLUME_DISK_EXTENTS();
            extents.Extents = new List<DISK_EXTENT>();
            IntPtr buffer = Query(handle, IOControlCode.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, 32);
            if (buffer == IntPtr.Zero)
            {
                return extents;
            }
            // The native struct is a count, padded to 8 bytes, then 24-byte DISK_EXTENT entries.
            extents.NumberOfDiskExtents = (uint)Marshal.ReadInt32(buffer);
            for (int i = 0; i < extents.NumberOfDiskExtents; i++)
            {
                extents.Extents.Add((DISK_EXTENT)Marshal.PtrToStructure(IntPtr.Add(buffer, 8 + i * 24), typeof(DISK_EXTENT)));
            }
            Marshal.FreeHGlobal(buffer);
            return extents;
        }

        /// <summary>
        /// The first mount point of the volume, a drive root such as C:\, or an empty string when
        /// the volume has none.
        /// </summary>
        public static string GetDriveLetterForVolumeName(string volumeName)
        {
            char[] names = new char[1024];
            uint length;
            if (!Api.GetVolumePathNamesForVolumeName(volumeName, names, (uint)names.Length, out length))
            {
                LogHelper.ErrorInfo(string.Format("GetVolumePathNamesForVolumeName {0} failed, error={1}", volumeName, Marshal.GetLastWin32Error()));
                return string.Empty;
            }
            // The names are a list of strings, each ended by '\0'; the first is taken.
            return new string(names, 0, Array.IndexOf(names, '\0'));
        }

        public static string GetFileSystemName(string volumeName)
        {
            StringBuilder fileSystemName = new StringBuilder(261);
            uint serialNumber, maxComponentLength, flags;
            if (!Api.GetVolumeInformation(volumeName, null, 0, out serialNumber, out maxComponentLength, out flags, fileSystemName, fileSystemName.Capacity))
            {
                LogHelper.ErrorInfo(string.Format("GetVolumeInformation {0} failed, error={1}", volumeName, Marshal.GetLastWin32Error()));
                return string.Empty;
            }
            return fileSystemName.ToString();
        }

        public static DISK_GEOMETRY_EX GetDiskGeometryEx(SafeFileHandle handle)
        {
            return QueryStruct<DISK_GEOMETRY_EX>(handle, IOControlCode.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, 256);
        }

        /// <summary>
        /// The disk number from STORAGE_DEVICE_NUMBER, or -1 on failure.
        /// </summary>
        public static int GetDeviceNumber(SafeFileHandle handle)
        {
            IntPtr buffer = Query(handle, IOControlCode.IOCTL_STORAGE_GET_DEVICE_NUMBER, 12);
            if (buffer == IntPtr.Zero)
            {
                return -1;
            }
            // DeviceType, DeviceNumber, PartitionNumber: the number is the second DWORD.
            int number = Marshal.ReadInt32(buffer, 4);
            Marshal.FreeHGlobal(buffer);
            return number;
        }

        /// <summary>
        /// The raw IOCTL_DISK_GET_DRIVE_LAYOUT_EX output, or null on failure.
        /// </summary>
        public static byte[] GetDriveLayout(SafeFileHandle handle)
        {
            IntPtr buffer = Query(handle, IOControlCode.IOCTL_DISK_GET_DRIVE_LAYOUT_EX, 48 + 144 * 16);
            if (buffer == IntPtr.Zero)
            {
                return null;
            }
            int count = Marshal.ReadInt32(buffer, 4);
            byte[] layout = new byte[48 + 144 * count];
            Marshal.Copy(buffer, layout, 0, layout.Length);
            Marshal.FreeHGlobal(buffer);
            return layout;
        }

        public static bool IsX64Sys()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// The \\?\Volume{…}\ path of the volume that holds the Windows folder.
        /// </summary>
        public static string GetBootVolumePathName()
        {
            StringBuilder windowsDirectory = new StringBuilder(261);
            StringBuilder mountPoint = new StringBuilder(261);
            StringBuilder volumeName = new StringBuilder(261);
            if (Api.GetWindowsDirectory(windowsDirectory, (uint)windowsDirectory.Capacity) == 0
                || !Api.GetVolumePathName(windowsDirectory.ToString(), mountPoint, (uint)mountPoint.Capacity)
                || !Api.GetVolumeNameForVolumeMountPoint(mountPoint.ToString(), volumeName, (uint)volumeName.Capacity))
            {
                LogHelper.ErrorInfo(string.Format("failed to get the boot volume, error={0}", Marshal.GetLastWin32Error()));
                return string.Empty;
            }
            return volumeName.ToString();
        }

        public static VolumeInfo GetNTFSVolumeData(SafeFileHandle handle)
        {
            return QueryStruct<VolumeInfo>(handle, IOControlCode.FSCTL_GET_NTFS_VOLUME_DATA, 96);
        }

        /// <summary>
        /// The allocation bitmap from cluster 0, one bit per cluster, low bit first; empty on
        /// failure. A first call learns the bitmap size from the header that ERROR_MORE_DATA
        /// leaves; the second reads it whole.
        /// </summary>
        public static byte[] GetNTFSVolumeBitmap(SafeFileHandle handle)
        {
            IntPtr startingLcn = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(startingLcn, 0);
            int size = 16 + 4096;
            byte[] bitmap = new byte[0];
            for (int attempt = 0; attempt < 2; attempt++)
            {
                IntPtr buffer = Marshal.AllocHGlobal(size);
                uint returned;
                bool ok = Api.DeviceIoControl(handle, IOControlCode.FSCTL_GET_VOLUME_BITMAP, startingLcn, 8, buffer, (uint)size, out returned, IntPtr.Zero);
                int error = Marshal.GetLastWin32Error();
                long bitmapSize = Marshal.ReadInt64(buffer, 8);
                if (ok)
                {
                    bitmap = new byte[(bitmapSize + 7) / 8];
                    Marshal.Copy(IntPtr.Add(buffer, 16), bitmap, 0, bitmap.Length);
                }
                Marshal.FreeHGlobal(buffer);
                if (ok || error != ERROR_MORE_DATA)
                {
                    if (!ok)
                    {
                        LogHelper.ErrorInfo(string.Format("FSCTL_GET_VOLUME_BITMAP failed, error={0}", error));
                    }
                    break;
                }
                size = 16 + (int)((bitmapSize + 7) / 8);
            }
            Marshal.FreeHGlobal(startingLcn);
            return bitmap;
        }
    }
}
