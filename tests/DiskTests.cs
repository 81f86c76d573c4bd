/*
 * Checks DiskManager's scan of machines from Machine.Make: an MBR system disk beside a GPT data
 * disk, a GPT system disk, and a dynamic system disk that InitDiskLayout refuses. Each test builds
 * its machine before creating the manager, since the scan reads the machine AGENT_MACHINE points
 * at. The last test makes a volume shadow, compares IsValidArea with the shadow's cluster bitmap,
 * and checks that deleting the shadow leaves no file.
 */
using System.Linq;
using DiskUtility.DiskManager;
using DiskUtility.Win32;
using Xunit;

namespace Tests
{
    public class DiskTests
    {
        [Fact]
        public void MbrSystemDiskHasItsActiveSystemReservedPartitionAsSystemVolume()
        {
            Machine.Make("mbr");
            DiskManager manager = new DiskManager();
            Assert.Equal(InitDiskResult.RESULT_SUCCESS, manager.InitDiskLayout());

            Assert.Equal(new[] { 0, 1 }, manager.diskList.Select(d => d.diskNumber));
            Assert.Equal(PARTITION_STYLE.PARTITION_STYLE_MBR, manager.diskList[0].partitionStyle);
            Assert.Equal(PARTITION_STYLE.PARTITION_STYLE_GPT, manager.diskList[1].partitionStyle);
            Assert.Equal(4, manager.volumeList.Count);
            // On an MBR system disk the manager reports BIOS boot.
            Assert.True(manager.biosLegacy);
            Assert.Equal(0, manager.sysDiskNum);
            Assert.Equal("C:\\", manager.GetVolume(manager.BootVolumePathName).VolumeFriendlyName);
            Volume system = manager.GetVolume(manager.SystemVolumePathName);
            Assert.Equal("System Reserved", system.VolumeFriendlyName);
            // 1048576 bytes is 1 MiB, where the System Reserved partition starts.
            Assert.Equal(1048576, system.VolumeDiskExtents.Extents[0].StartingOffset);
            // The MBR layout sets GenerateSystemVolume false; the GPT test below expects true.
            Assert.False(manager.GenerateSystemVolume);
            PARTITION_INFORMATION_EX extended;
            Assert.True(manager.diskList[0].GetExtendedPartition(out extended));
            Assert.Equal(59768832, extended.StartingOffset);
            Assert.False(manager.diskList[1].GetExtendedPartition(out extended));
            // With no extended partition the call returns false and the out value's length is 0.
            Assert.Equal(0, extended.PartitionLength);
        }

        [Fact]
        public void GptSystemDiskHasItsEfiPartitionAsSystemVolume()
        {
            Machine.Make("gpt");
            DiskManager manager = new DiskManager();
            Assert.Equal(InitDiskResult.RESULT_SUCCESS, manager.InitDiskLayout());

            Assert.False(manager.biosLegacy);
            Assert.True(manager.GenerateSystemVolume);
            Volume system = manager.GetVolume(manager.SystemVolumePathName);
            Assert.Equal("EFI", system.VolumeFriendlyName);
            Assert.Equal("FAT32", system.FileSystemName);
            Assert.Equal("NTFS", manager.GetVolume(manager.BootVolumePathName).FileSystemName);
            PARTITION_INFORMATION_EX msr;
            Assert.True(manager.diskList[0].GetMSRPartition(out msr));
            // 8 << 20 is 8 × 1,048,576 bytes, so 8 MiB.
            Assert.Equal(8 << 20, msr.PartitionLength);
            Assert.Equal(6, manager.volumeList.Count);
        }

        [Fact]
        public void DynamicSystemDiskIsRefused()
        {
            Machine.Make("dynamic");
            Assert.Equal(InitDiskResult.RESULT_SYSTEM_DISK_DYNAMIC, new DiskManager().InitDiskLayout());
        }
    
        [Fact]
        public void ValidAreaFollowsTheShadowBitmapAcrossByteBoundaries()
        {
            string dir = Machine.Make("mbr");
            DiskManager manager = new DiskManager();
            manager.InitDiskLayout();
            Volume volume = manager.GetVolume(manager.BootVolumePathName);
            Assert.True(volume.CreateVolumeShadow());
            Assert.True(volume.OpenVolumeShadow());

            int cluster = volume.SizeOfCluster;
            // Cluster c is bit c % 8 of byte c / 8, counting from the low bit; cluster 10 is bit 2
            // of byte 1.
            System.Func<int, bool> used = c => (volume.Bitmap[c / 8] & (1 << (c % 8))) != 0;
            for (int start = 1; start < 8 * 64; start += 3)
            {
                // Ranges from a middle bit of one byte into the next bytes.
                int end = (start / 8 + 2) * 8 + 1;
                bool any = Enumerable.Range(start, end - start).Any(used);
                // IsValidArea takes a byte offset and length, hence the scaling by SizeOfCluster;
                // it must be true exactly when some cluster in the range is used.
                Assert.Equal(any, volume.IsValidArea((long)start * cluster, (uint)((end - start) * cluster)));
            }
            // At least one of the first 64 clusters is used, so the loop above met true cases too.
            Assert.Contains(true, Enumerable.Range(0, 64).Select(c => volume.IsValidArea((long)c * cluster, (uint)cluster)));
            // A range that ends partway into a used cluster after a free one, or lies inside it.
            int first = Enumerable.Range(1, volume.Bitmap.Length * 8 - 1).First(c => used(c) && !used(c - 1));
            // Starting on the free cluster, one byte more than a cluster reaches the used one.
            Assert.True(volume.IsValidArea((long)(first - 1) * cluster, (uint)cluster + 1));
            Assert.True(volume.IsValidArea((long)first * cluster + 1, 1));

            volume.Dispose();
            volume.DeleteVolumeShadow();
            // After the volume is disposed and its shadow deleted, the machine's shadows folder
            // must hold no file.
            Assert.Empty(System.IO.Directory.GetFiles(System.IO.Path.Combine(dir, "shadows")));
        }
    }
}
