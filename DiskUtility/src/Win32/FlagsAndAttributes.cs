/*
 * Win32 file attribute value for the flags-and-attributes argument when opening files.
 */
namespace DiskUtility.Win32
{
    public enum FlagsAndAttributes : uint
    {
        //FlagsAndAttributes
        FILE_ATTRIBUTE_NORMAL = 0x00000080
    }
}
