/*
 * Generic access-right flags for opening Win32 handles, as the API numbers them.
 */
namespace DiskUtility.Win32
{
    public enum DesiredAccess : uint
    {
        GENERIC_READ = 0x80000000,
        GENERIC_WRITE = 0x40000000,
        GENERIC_EXECUTE = 0x20000000,
        GENERIC_ALL = 0x10000000
    }
}
