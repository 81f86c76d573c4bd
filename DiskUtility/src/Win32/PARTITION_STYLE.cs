namespace DiskUtility.Win32
{
    /// <summary>
    /// Win32 PARTITION_STYLE values; the numbers must stay as listed.
    /// </summary>
    public enum PARTITION_STYLE : uint
    {
        PARTITION_STYLE_MBR = 0,
        PARTITION_STYLE_GPT = 1,
        PARTITION_STYLE_RAW = 2
    }
}
