/*
 * Builds one shared picture of the machine's fixed disks and volumes, and works out which disk
 * holds the boot volume and which volume is that disk's system (EFI or active MBR) partition.
 * InitDiskLayout drives everything. It fills the disk list from device interface paths and the
 * volume list from the volume enumeration with each volume's disk extents. It then joins the two
 * through disk numbers and byte offsets: boot volume path, to its single extent, to a disk number,
 * to a Disk, whose partition style decides how the system volume is found. Results stay in fields
 * read through getters and the GetVolume/GetDisk lookups, so InitDiskLayout must run first.
 */
using System;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Linq;
using Microsoft.Win32;
using DiskUtility.Win32;
using Common.Log;



namespace DiskUtility.DiskManager
{
    
    /// <summary>
    /// Outcome of InitDiskLayout: RESULT_X86 when the system is not 64-bit;
    /// RESULT_SYSTEM_DISK_DYNAMIC both when the boot volume spans more than one extent and when the
    /// disk holding it is dynamic; RESULT_FAIL for the remaining failed lookups.
    /// </summary>
    public enum InitDiskResult : uint
    {
        RESULT_SUCCESS = 0,
        RESULT_FAIL,
        RESULT_SYSTEM_DISK_DYNAMIC,
        RESULT_X86
    }

    /// <summary>
    /// Holds the disk and volume lists and the boot/system results of the last InitDiskLayout;
    /// GetInstance hands out one shared object, and the lookups below only scan the lists
    /// InitDiskLayout filled.
    /// </summary>
    public class DiskManager
    {
        #region private member
        /// <summary>
        /// Device interface class handed to GetDevicePathList; each path it yields is opened as a
        /// candidate disk in InitDiskList.
        /// </summary>
        private readonly Guid DiskClassGuid = new Guid("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");

        /// <summary>
        /// Capacity of the volume-name buffer, used both as the StringBuilder size and as the
        /// length argument of FindFirstVolume/FindNextVolume.
        /// </summary>
        private readonly int MaxPath = 260;
#endregion

        #region private property
        private bool m_isX64;
        private List<Volume> m_volumeList;
        private string m_bootVolumePathName;
        private string m_systemVolumePathName;
        private List<Disk> m_diskList;
        /// <summary>
        /// Disk number holding the boot volume; the constructor sets -1, which InitDiskLayout
        /// treats as not found.
        /// </summary>
        private int m_sysDiskNum;
        /// <summary>
        /// True for an MBR system disk, false for GPT; set only once the system disk is found, so
        /// otherwise it keeps its earlier value.
        /// </summary>
        private bool m_biosLegacy;
        /// <summary>
        /// Set when the system volume is the GPT EFI partition, or a FAT32 active MBR partition
        /// separate from the boot volume; only the constructor sets it false.
        /// </summary>
        private bool m_generateSystemVolume;
        /// <summary>
        /// Path of the volume whose friendly name equals cloudbase-init's drive letter; left unset
        /// when the service entry or the match is missing.
        /// </summary>
        private string m_cloudbaseinitPathName;

#endregion

        #region constructor
        public DiskManager()
        {
            m_diskList = new List<Disk>();
            m_volumeList = new List<Volume>();
            m_sysDiskNum = -1;
            m_biosLegacy = true;
            m_generateSystemVolume = false;
        }
#endregion

        #region public property

        /// <summary>
        /// Returns the live field, and InitDiskList replaces it with a newly sorted list after each
        /// add, so re-read this property after InitDiskLayout instead of keeping an older
        /// reference.
        /// </summary>
        public List<Disk> diskList
        {
            get { return m_diskList; }
        }

        public List<Volume> volumeList
        {
            get { return m_volumeList; }
        }

        public int sysDiskNum
        {
            get { return m_sysDiskNum; }
        }

        public bool biosLegacy
        {
            get { return m_biosLegacy; }
        }

        public bool isX64
        {
            get { return m_isX64; }
        }

        public string SystemVolumePathName
        {
            get { return m_systemVolumePathName; }
        }

        public string BootVolumePathName
        {
            get { return m_bootVolumePathName; }
        }

        public bool GenerateSystemVolume
        {
            get { return m_generateSystemVolume; }
        }

        public string CloudbaseinitPathName
        {
            get { return m_cloudbaseinitPathName; }
        }
#endregion

        #region private method

        /// <summary>
        /// Reads the ImagePath value of the cloudbase-init service key, drops one leading quote and
        /// keeps the first three characters, so "D:\Program Files\x.exe" in quotes gives D:\.
        /// Returns an empty string when the key or value is absent.
        /// </summary>
        private string GetCloudbaseinitDriveLetter()
        {
            string driveLetter = string.Empty;
            string imagePath = string.Empty;
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\cloudbase-init");
            if (key != null)
            {
                imagePath = (string)key.GetValue("ImagePath", string.Empty);
                if (imagePath != string.Empty)
                {
                    if (imagePath[0] == '"')
                    {
                        imagePath = imagePath.Substring(1);
                    }
                    driveLetter = imagePath.Substring(0, 3); //  such as E:\
                }
                key.Close();
            }
            return driveLetter;
        }

        /// <summary>
        /// Rebuilds m_volumeList, keeping only fixed volumes that report at least one disk extent.
        /// Returns false only when FindFirstVolume fails; if every volume is filtered out, the
        /// empty list still counts as success.
        /// </summary>
        private bool InitVolumeList()
        {

            m_volumeList.Clear();
            StringBuilder sb = new StringBuilder(MaxPath);
            SafeFileHandle findVolumeHandle = Api.FindFirstVolume(sb, MaxPath);
            if (findVolumeHandle.IsInvalid)
            {
                LogHelper.ErrorInfo(string.Format("FindFirstVolume failed with error code {0}", Marshal.GetLastWin32Error()));
                return false;
            }

            // A continue inside this do-while jumps to the FindNextVolume condition, so skipped
            // volumes still advance the enumeration.
            do
            {
                string volumeGuidName = sb.ToString();
                DRIVE_TYPE type = Api.GetDriveType(volumeGuidName);
                if (type != DRIVE_TYPE.DRIVE_FIXED)
                {
                    continue;
                }
                // Enumerated names end with a backslash; the handle for the extent query is opened
                // on the name without it, while the drive-type, drive-letter and file-system calls
                // keep the full name.
                string srcVolumeName = volumeGuidName.Substring(0, volumeGuidName.Length - 1);
                SafeFileHandle volumeHandle = DiskControl.OpenHandle(srcVolumeName);
                VOLUME_DISK_EXTENTS extents = DiskControl.GetVolumeDiskExtents(volumeHandle);
                volumeHandle.Close();
                if (extents.NumberOfDiskExtents <= 0)
                {
                    continue;
                }
                // When no drive letter comes back, the GUID path doubles as the friendly name.
                string volumeFriendlyName = DiskControl.GetDriveLetterForVolumeName(volumeGuidName);
                if (volumeFriendlyName.Length == 0)
                {
                    volumeFriendlyName = volumeGuidName;
                }
                string fileSystemName = DiskControl.GetFileSystemName(volumeGuidName);
                Volume volume = new Volume(volumeGuidName, volumeFriendlyName, fileSystemName, extents);
                m_volumeList.Add(volume);
            }
            while (Api.FindNextVolume(findVolumeHandle, sb, MaxPath));
            Api.FindVolumeClose(findVolumeHandle);

            return true;
        }

        /// <summary>
        /// Rebuilds m_diskList from the device interface paths. Only fixed media with a
        /// non-negative device number become a Disk, which takes over the open handle; the handles
        /// of rejected devices are closed here.
        /// </summary>
        private void InitDiskList()
        {
            // The disks of an earlier call hold open device handles, closed before they are dropped.
            m_diskList.ForEach(disk => disk.Dispose());
            m_diskList.Clear();
            List<string> devPathList = DeviceInterfaceUtils.GetDevicePathList(DiskClassGuid);
            foreach (var path in devPathList)
            {
                SafeFileHandle handle = DiskControl.OpenHandle(path);
                if (handle.IsInvalid)
                {
                    continue;
                }
                DISK_GEOMETRY_EX geometryEx = DiskControl.GetDiskGeometryEx(handle);
                if (geometryEx.Geometry.MediaType != MEDIA_TYPE.FixedMedia)
                {
                    LogHelper.LogInfo(string.Format("Close device {0}.", path));
                    handle.Close();
                    continue;
                }
                int num = DiskControl.GetDeviceNumber(handle);
                if (num < 0)
                {
                    LogHelper.LogInfo(string.Format("Close device {0}.", path));
                    handle.Close();
                    continue;
                }
                Disk disk = new Disk(handle, num, geometryEx.DiskSize, geometryEx.Geometry.BytesPerSector);
                m_diskList.Add(disk);
                // Re-sorting after each add keeps ascending disk numbers whatever order the paths
                // arrive in; numbers 2, 0, 1 end as 0, 1, 2.
                m_diskList = m_diskList.OrderBy(o => o.diskNumber).ToList();
            }
        }

        /// <summary>
        /// Fills both lists, then finds the boot volume, its disk and that disk's system volume,
        /// returning at the first failed step. Fields are not reset on entry, so values from an
        /// earlier call remain unless a later step overwrites them.
        /// </summary>
        public InitDiskResult InitDiskLayout()
        {
            m_isX64 = DiskControl.IsX64Sys();
            LogHelper.LogInfo(string.Format("is x64 system: {0}.", m_isX64));
            if (!m_isX64)
            {
                LogHelper.ErrorInfo("do not support 32 bit system.");
                return InitDiskResult.RESULT_X86;
            }

            // Both lists must exist before the boot-volume search, which scans m_volumeList, and
            // the system-disk search, which scans m_diskList.
            InitDiskList();

            bool bRet = InitVolumeList();
            if (!bRet)
            {
                LogHelper.ErrorInfo("failed to get volume list.");
                return InitDiskResult.RESULT_FAIL;
            }

            m_bootVolumePathName = DiskControl.GetBootVolumePathName();
            if (string.IsNullOrEmpty(m_bootVolumePathName))
            {
                LogHelper.ErrorInfo("failed to get boot volume path name.");
                return InitDiskResult.RESULT_FAIL;
            }
            LogHelper.LogInfo(string.Format("boot volume path name: {0}.", m_bootVolumePathName));

            string cloudbaseinitDriveLetter = GetCloudbaseinitDriveLetter();
            LogHelper.LogInfo(string.Format("cloudbaseinitDriveLetter {0}.", cloudbaseinitDriveLetter));
            // The drive letter is matched case-insensitively against each friendly name; the first
            // match supplies the path, and no match leaves m_cloudbaseinitPathName as it was.
            if (!string.IsNullOrEmpty(cloudbaseinitDriveLetter))
            {
                foreach (Volume volume in m_volumeList)
                {
                    if (string.Equals(cloudbaseinitDriveLetter, volume.VolumeFriendlyName, StringComparison.OrdinalIgnoreCase))
                    {
                        m_cloudbaseinitPathName = volume.VolumePathName;
                        break;
                    }
                }
            }
            LogHelper.LogInfo(string.Format("m_cloudbaseinitPathName {0}.", m_cloudbaseinitPathName));

            // Finds the boot volume by exact path; its only extent gives the system disk, so an
            // extent on disk 0 sets m_sysDiskNum to 0. A boot volume with several extents is
            // rejected as dynamic.
            foreach (Volume volume in m_volumeList)
            {
                if (m_bootVolumePathName != volume.VolumePathName)
                {
                    continue;
                }
                if (volume.VolumeDiskExtents.NumberOfDiskExtents != 1)
                {
                    LogHelper.ErrorInfo("the boot volume has more than 1 extent, not support.");
                    return InitDiskResult.RESULT_SYSTEM_DISK_DYNAMIC;
                }
                m_sysDiskNum = (int)volume.VolumeDiskExtents.Extents[0].DiskNumber;
                break;
            }
            // On a first call a negative value here means no listed volume matched the boot volume
            // path.
            if (m_sysDiskNum < 0)
            {
                LogHelper.ErrorInfo("Failed to get the boot disk number.");
                return InitDiskResult.RESULT_FAIL;
            }
            LogHelper.LogInfo(string.Format("disk number with boot volume is : {0}.", m_sysDiskNum));


            // Only the Disk carrying the boot disk number is examined; if none does, the loop ends
            // with the system volume unset and the method still returns success.
            foreach (Disk disk in m_diskList)
            {
                if (disk.diskNumber != m_sysDiskNum)
                {
                    continue;
                }

                if (disk.IsDynamic)
                {
                    LogHelper.ErrorInfo("the system disk is dynamic, not support.");
                    return InitDiskResult.RESULT_SYSTEM_DISK_DYNAMIC;
                }

                // GPT: the system volume is the EFI partition, and its path is built from the
                // partition GUID, so id X gives \\?\Volume{X}\ (Guid.ToString yields lowercase hex
                // with hyphens and no braces).
                if (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT)
                {
                    m_biosLegacy = false;
                    PARTITION_INFORMATION_EX info;
                    disk.GetEFIPartition(out info);

                    m_systemVolumePathName = @"\\?\Volume{" + info.Gpt.PartitionId.ToString() + @"}\"; 
                    LogHelper.LogInfo(string.Format("system volume path name: {0}.", m_systemVolumePathName));
                    if (string.IsNullOrEmpty(m_systemVolumePathName))
                    {
                        LogHelper.ErrorInfo("can not get the system volume on the disk with boot volume, not support.");
                        return InitDiskResult.RESULT_FAIL;
                    }

                    // The built path is compared with enumerated names by exact, case-sensitive
                    // match. A hit is renamed EFI; otherwise a Volume labeled EFI and FAT32 is
                    // built from the partition's offset and length on the system disk, so later
                    // lookups by path or offset find it.
                    Volume volume = GetVolume(m_systemVolumePathName);
                    if (volume != null)
                    {
                        UpdateVolumeFriendlyName(m_systemVolumePathName, "EFI");
                    }
                    else
                    {
                        VOLUME_DISK_EXTENTS extents = new VOLUME_DISK_EXTENTS();
                        extents.NumberOfDiskExtents = 1;
                        extents.Extents = new List<DISK_EXTENT>();
                        DISK_EXTENT extent = new DISK_EXTENT();
                        extent.StartingOffset = info.StartingOffset;
                        extent.ExtentLength = info.PartitionLength;
                        extent.DiskNumber = (uint)m_sysDiskNum;
                        extents.Extents.Add(extent);

                        Volume v = new Volume(m_systemVolumePathName, "EFI", "FAT32", extents);
                        m_volumeList.Add(v);
                    }                    
                    m_generateSystemVolume = true;
                }
                else
                {
                    // MBR: the system volume is the one starting at the active entry of sector 0;
                    // when it is also the boot volume, nothing is renamed or flagged.
                    m_biosLegacy = true;
                    m_systemVolumePathName = GetSystemVolumePathName(disk);
                    LogHelper.LogInfo(string.Format("system volume path name: {0}.", m_systemVolumePathName));
                    if (string.IsNullOrEmpty(m_systemVolumePathName))
                    {
                        LogHelper.ErrorInfo("can not get the system volume on the disk with boot volume, not support.");
                        return InitDiskResult.RESULT_FAIL;
                    }
                    
                    if (m_systemVolumePathName != m_bootVolumePathName)
                    {
                        UpdateVolumeFriendlyName(m_systemVolumePathName, "System Reserved");
                        Volume systemVolume = GetVolume(m_systemVolumePathName);
                        // Only a separate FAT32 system volume sets m_generateSystemVolume; any
                        // other file system is only renamed.
                        if (systemVolume != null && systemVolume.FileSystemName == "FAT32")
                        {
                            m_generateSystemVolume = true;                         
                        }
                    }
                }

                break;
            }

            // Logs the final layout, including renamed and synthesized volumes.
            foreach (Volume volume in m_volumeList)
            {
                LogHelper.LogInfo(string.Format("volume path name: {0}.", volume.VolumePathName));
                LogHelper.LogInfo(string.Format("volume friendly name: {0}.", volume.VolumeFriendlyName));
                LogHelper.LogInfo(string.Format("volume file system name: {0}.", volume.FileSystemName));
                LogHelper.LogInfo(string.Format("volume number of disk extents: {0}.", volume.VolumeDiskExtents.NumberOfDiskExtents));
                foreach (DISK_EXTENT e in volume.VolumeDiskExtents.Extents)
                {
                    LogHelper.LogInfo(string.Format("extent disk number: {0}.", e.DiskNumber));
                    LogHelper.LogInfo(string.Format("extent StartingOffset: {0}.", e.StartingOffset));
                    LogHelper.LogInfo(string.Format("extent ExtentLength: {0}.", e.ExtentLength));
                }
            }
            return InitDiskResult.RESULT_SUCCESS;
        }

        /// <summary>
        /// Renames the first volume whose path equals volumePathName exactly; does nothing when
        /// none matches.
        /// </summary>
        private void UpdateVolumeFriendlyName(string volumePathName, string volumeFriendlyName)
        {
            foreach (Volume volume in m_volumeList)
            {
                if (volumePathName == volume.VolumePathName)
                {
                    volume.VolumeFriendlyName = volumeFriendlyName;
                    break;
                }
            }            
        }

        /// <summary>
        /// Reads sector 0, takes the first of the four primary entries whose boot flag is 0x80, and
        /// returns the volume whose extent starts at that entry's byte offset on this disk. Returns
        /// an empty string when the read fails, no entry is flagged or no volume starts there.
        /// </summary>
        private string GetSystemVolumePathName(Disk disk)
        {
            byte[] sectorBytes = new byte[disk.sectorSize];

            uint bytesRead = 0;
            disk.Seek(0);
            bool bRet = disk.Read(sectorBytes, disk.sectorSize, out bytesRead);

            if (!bRet)
            {
                LogHelper.ErrorInfo("Failed to read the first sector.");
                return "";
            }

            long offset = -1;
            MBR mbr = new MBR(sectorBytes);
            for (int i = 0; i < 4; i++)
            {
                if (mbr.PartTable[i].BootFlag == 0x80)
                {
                    // RelativeSectors is widened to long before multiplying, so the offset cannot
                    // wrap in 32 bits; 2048 sectors of 512 bytes give 1048576.
                    offset = (long)(mbr.PartTable[i].RelativeSectors) * disk.sectorSize;
                    break;
                }
            }
            if (offset < 0)
            {
                LogHelper.ErrorInfo("Failed to get the offset for system partition.");
                return "";
            }

            Volume volume = GetVolume((int)disk.diskNumber, offset);
            if (volume != null)
            {
                return volume.VolumePathName;
            }
            return "";
        }

        /// <summary>
        /// Returns the first volume with any extent on diskNumber starting exactly at
        /// StartingOffset, or null.
        /// </summary>
        public Volume GetVolume(int diskNumber, long StartingOffset)
        {
            foreach (Volume volume in m_volumeList)
            {
                foreach (DISK_EXTENT e in volume.VolumeDiskExtents.Extents)
                {
                    if (diskNumber == e.DiskNumber && StartingOffset == e.StartingOffset)
                        return volume;
                }
            }
            return null;
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the full path; null when nothing matches.
        /// </summary>
        public Volume GetVolume(string volumePathName)
        {
            foreach (Volume volume in m_volumeList)
            {
                if (volumePathName == volume.VolumePathName)
                    return volume;
            }
            return null;
        }

        /// <summary>
        /// Linear scan of the list built by the last InitDiskList; null when no disk has that
        /// number.
        /// </summary>
        public Disk GetDiskByNumber(int diskNumber)
        {
            foreach (Disk disk in m_diskList)
            {
                if (diskNumber == disk.diskNumber)
                    return disk;
            }
            return null;
        }

        /// <summary>
        /// Only MBR disks are compared, so a GPT disk is not returned even if its diskSignature
        /// equals the value.
        /// </summary>
        public Disk GetDiskBySignature(UInt32 diskSignature)
        {
            foreach (Disk disk in m_diskList)
            {
                if (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR && diskSignature == disk.diskSignature)
                    return disk;
            }
            return null;
        }
#endregion

        #region singleton

        /// <summary>
        /// volatile lets the unlocked first check in GetInstance see a fully constructed object
        /// once another thread has stored it.
        /// </summary>
        private static volatile DiskManager instance = null; 
 
        private static readonly object locker = new object();
 
        /// <summary>
        /// Creates the instance at most once under locker, checking again inside the lock. It does
        /// not call InitDiskLayout; callers must do that before reading layout data.
        /// </summary>
        public static DiskManager GetInstance()
        {
            if (instance == null)
            {
                lock (locker)
                {
                    if (instance == null)
                    {
                        instance = new DiskManager();
                    }

                }
            }
            return instance;
        }
        #endregion

    }
}
