/*
 * Win32 media type values from disk geometry; members take implicit consecutive numbers, so
 * FixedMedia is 12, the value InitDiskList keeps, and inserting a member would shift it.
 */
namespace DiskUtility.Win32
{
    public enum MEDIA_TYPE : uint
    {
        Unknown = 0,
        F5_1Pt2_512 = 1,
        F3_1Pt44_512,
        F3_2Pt88_512,
        F3_20Pt8_512,
        F3_720_512,
        F5_360_512,
        F5_320_512,
        F5_320_1024,
        F5_180_512,
        F5_160_512,
        RemovableMedia,
        FixedMedia,
        F3_120M_512,
        F3_640_512,
        F5_640_512,
        F5_720_512,
        F3_1Pt2_512,
        F3_1Pt23_1024,
        F5_1Pt23_1024,
        F3_128Mb_512,
        F3_230Mb_512,
        F8_256_128,
        F3_200Mb_512,
        F3_240M_512,
        F3_32M_512
    }
}
