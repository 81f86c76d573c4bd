namespace DiskUtility.Win32
{
    //
    // MessageId: ERROR_SUCCESS
    //
    // MessageText:
    //
    // The operation completed successfully.
    //
    public enum Error : int
    {
        /// <summary>
        /// Win32 error codes as returned by Marshal.GetLastWin32Error. Members are not in numeric
        /// order (ERROR_CRC 23 follows 27, ERROR_IO_PENDING 997 precedes 259), so only the assigned
        /// values carry meaning.
        /// </summary>
        ERROR_SUCCESS = 0,

        //
        // MessageId: ERROR_INVALID_FUNCTION
        //
        // MessageText:
        //
        // Incorrect function.
        //
        // 不正确的功能。 
        ERROR_INVALID_FUNCTION = 1,

        //
        // MessageId: ERROR_FILE_NOT_FOUND
        //
        // MessageText:
        //
        // The system cannot find the file specified.
        //
        // 系统找不到指定的文件。 
        ERROR_FILE_NOT_FOUND = 2,

        //
        // MessageId: ERROR_ACCESS_DENIED
        //
        // MessageText:
        //
        // Access is denied.
        //
        // 拒绝访问。 
        ERROR_ACCESS_DENIED = 5,

        //
        // MessageId: ERROR_INVALID_DATA
        //
        // MessageText:
        //
        // The data is invalid.
        //
        ERROR_INVALID_DATA = 13,

        //
        // MessageId: ERROR_NOT_READY
        //
        // MessageText:
        //
        // The device is not ready.
        //
        // 设备没有准备好。 
        ERROR_NOT_READY = 21,

        //
        // MessageId: ERROR_SECTOR_NOT_FOUND
        //
        // MessageText:
        //
        // The drive cannot find the sector requested.
        //
        ERROR_SECTOR_NOT_FOUND = 27,

        //
        // MessageId: ERROR_CRC
        //
        // MessageText:
        //
        // Data error (cyclic redundancy check).
        //
        ERROR_CRC = 23,

        //ERROR_SHARING_VIOLATION
        ERROR_SHARING_VIOLATION = 32,

        //
        // MessageId: ERROR_DISK_FULL
        //
        // MessageText:
        //
        // There is not enough space on the disk.
        //
        // 磁盘没有足够的空间。 
        ERROR_DISK_FULL = 112,

        /// <summary>
        /// Reported when a supplied buffer is too small for the result.
        /// </summary>
        ERROR_INSUFFICIENT_BUFFER = 122,

        //
        // MessageId: ERROR_INVALID_NAME
        //
        // MessageText:
        //
        // The file name, directory name, or volume label syntax is incorrect.
        //
        // 文件名、目录名或卷标语法不正确。 
        ERROR_INVALID_NAME = 123,

        //
        // MessageId: ERROR_DIR_NOT_EMPTY
        //
        // MessageText:
        //
        // The directory is not empty.
        //
        // 目录不是空的。 
        ERROR_DIR_NOT_EMPTY = 145,

        //
        // MessageId: ERROR_BAD_PATHNAME
        //
        // MessageText:
        //
        // The specified path is invalid.
        //
        // 指定的路径无效。 
        ERROR_BAD_PATHNAME = 161,

        //
        // MessageId: ERROR_ALREADY_EXISTS
        //
        // MessageText:
        //
        // Cannot create a file when that file already exists.
        //
        // 对于文件已经存在的错误。 
        ERROR_ALREADY_EXISTS = 183,

        //
        // MessageId: ERROR_MORE_DATA
        //
        // MessageText:
        //
        // More data is available.
        //
        ERROR_MORE_DATA = 234,

        ////ERROR_IO_PENDING
        //重叠 I/O 操作已在处理中。这是一个预计的错误代码。请参阅备注中有关潜在竞争条件的信息。
        ERROR_IO_PENDING = 997,

        /// <summary>
        /// Returned by enumeration calls when no further item exists.
        /// </summary>
        ERROR_NO_MORE_ITEMS = 259,

        ERROR_MEDIA_CHANGED = 1110,

        ERROR_NO_MEDIA_IN_DRIVE = 1112,

        ERROR_IO_DEVICE = 1117,

        ERROR_DEVICE_NOT_CONNECTED = 1167,

        //ERROR_NO_SYSTEM_RESOURCES
        //Insufficient system resources exist to complete the requested service.
        ERROR_NO_SYSTEM_RESOURCES = 1450
    }
}
