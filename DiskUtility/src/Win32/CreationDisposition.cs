/*
 * Win32 CreateFile creation-disposition values, numbered as the API defines them.
 */
namespace DiskUtility.Win32
{
    public enum CreationDisposition: uint
    {
        CREATE_NEW = 1,
        CREATE_ALWAYS = 2,
        OPEN_EXISTING = 3,
        OPEN_ALWAYS = 4,
        TRUNCATE_EXISTING = 5,
    }
}
