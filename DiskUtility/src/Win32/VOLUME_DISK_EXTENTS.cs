using System.Collections.Generic;

namespace DiskUtility.Win32
{
    /// <summary>
    /// Managed form of the native VOLUME_DISK_EXTENTS: the variable-length extent array becomes a
    /// list, filled by DiskControl.GetVolumeDiskExtents.
    /// </summary>
    public struct VOLUME_DISK_EXTENTS
    {
        public uint NumberOfDiskExtents;

        public List<DISK_EXTENT> Extents;
    }
}
