namespace DiskUtility.Win32
{
    /// <summary>
    /// Codes follow CTL_CODE: (DeviceType &lt;&lt; 16) | (Access &lt;&lt; 14) | (Function &lt;&lt;
    /// 2) | Method. Example: IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = (7 &lt;&lt; 16) | (0x28 &lt;&lt; 2)
    /// = 0x000700A0. FSCTL_GET_VOLUME_BITMAP uses method 3, METHOD_NEITHER. The two DISK_ATTRIBUTE
    /// members are attribute bits, not control codes.
    /// </summary>
    public enum IOControlCode: uint
    {
        //IOControlCode
        //Retrieve the extents of the volume on which corresponding handle is opened.
        //Input paramater: no
        //OutPut paramater: VOLUME_DISK_EXTENTS
        IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = (((0x00000056)) << 16) | (((0)) << 14) | ((0x0000) << 2) | (0),

        //Gets drive layout configuration information for all of the partitions of the device.
        //Input paramater: no
        //OutPut paramater: DRIVE_LAYOUT_INFORMATION_EX
        IOCTL_DISK_GET_DRIVE_LAYOUT_EX = (((0x00000007)) << 16) | (((0)) << 14) | ((0x0014) << 2) | (0),

        //FSCTL_GET_NTFS_VOLUME_DATA
        FSCTL_GET_NTFS_VOLUME_DATA = (((0x00000009)) << 16) | (((0)) << 14) | ((0x0019) << 2) | (0),

        //FSCTL_GET_VOLUME_BITMAP
        FSCTL_GET_VOLUME_BITMAP = (((0x00000009)) << 16) | (((0)) << 14) | ((0x001B) << 2) | (3),

        //Gets disk geometry information for a physical disk.
        //Input paramater: no
        //OutPut paramater: DISK_GEOMETRY
        IOCTL_DISK_GET_DRIVE_GEOMETRY = (((0x00000007)) << 16) | (((0)) << 14) | ((0x0000) << 2) | (0),

        //Gets information about the disk.
        //Input paramater: no
        //OutPut paramater: GET_DISK_ATTRIBUTES
        IOCTL_DISK_GET_DISK_ATTRIBUTES = (((0x00000007)) << 16) | (((0)) << 14) | ((0x003C) << 2) | (0),

        //Retrieves the partition information of the partition that the handle references.
        //Input paramater: no
        //OutPut paramater: PARTITION_INFORMATION
        IOCTL_DISK_GET_PARTITION_INFO = (((0x00000007)) << 16) | (((1)) << 14) | ((0x0001) << 2) | (0),

        //Retrieves disk geometry information for the specified device.
        //Input paramater: no
        //OutPut paramater: DISK_GEOMETRY_EX
        IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = (((0x00000007)) << 16) | (((0)) << 14) | ((0x0028) << 2) | (0),

        //Informs the partition driver that the disk has been modified and existing partition information is invalid.
        IOCTL_DISK_UPDATE_PROPERTIES = (((0x00000007)) << 16) | (((0)) << 14) | ((0x0050) << 2) | (0),

        //Sets information for the disk.
        //Input paramater: SET_DISK_ATTRIBUTES
        //OutPut paramater: NA
        IOCTL_DISK_SET_DISK_ATTRIBUTES = (((0x00000007)) << 16) | (((3)) << 14) | ((0x003D) << 2) | (0),

        //Retrieves the system-wide disk number. This is the number that is reported as ulDiskNumber by the SetupDiXxx functions.
        //Input paramater: no
        //OutPut paramater: STORAGE_DEVICE_NUMBER
        IOCTL_STORAGE_GET_DEVICE_NUMBER = (((0x0000002D)) << 16) | (((0x0000)) << 14) | (((0x0420)) << 2) | (((0x0000)) << 0),

        //Retrieves information about the device.
        //Input paramater: STORAGE_PROPERTY_QUERY
        //OutPut paramater: STORAGE_DEVICE_DESCRIPTOR
        IOCTL_STORAGE_QUERY_PROPERTY = (((0x0000002D)) << 16) | (((0x0000)) << 14) | (((0x0500)) << 2) | (((0x0000)) << 0),

        //Determines whether the volume is mounted.
        //Input paramater: no
        //OutPut paramater: no
        IOCTL_STORAGE_CHECK_VERIFY = (((0x0000002D)) << 16) | (((0x0001)) << 14) | (((0x0200)) << 2) | (((0x0000)) << 0),

        //Identical to IOCTL_STORAGE_CHECK_VERIFY.
        //Input paramater: no
        //OutPut paramater: no
        IOCTL_STORAGE_CHECK_VERIFY2 = (((0x0000002D)) << 16) | (((0x0000)) << 14) | (((0x0200)) << 2) | (((0x0000)) << 0),

        //Represents the disk in the offline state.
        DISK_ATTRIBUTE_OFFLINE = 0x0000000000000001,

        //This is a read-only disk.
        DISK_ATTRIBUTE_READ_ONLY = 0x0000000000000002
    }
}
