using System;

namespace DiskUtility.Win32
{
    public struct DISK_GEOMETRY
    {
        public Int64 Cylinders;          // number of cylinders
        public MEDIA_TYPE MediaType;     // media type

        public uint TracksPerCylinder;   // number of tracks in a cylinder

        public uint SectorsPerTrack;     // number of sectors in a track

        public uint BytesPerSector;      // number of bytes per sector
    }

    /// <summary>
    /// Data only stands for the variable-length native tail. Just Geometry and DiskSize are read.
    /// </summary>
    public struct DISK_GEOMETRY_EX
    {
        public DISK_GEOMETRY Geometry;      // Geometry info
        public Int64 DiskSize;              // Size of the disk, in bytes
        private Byte Data;

    }
}
