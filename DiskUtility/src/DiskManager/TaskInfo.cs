/*
 * Describes one volume and its NTFS shadow copy, plus plain records pairing source disks and
 * volumes with destinations. CreateVolumeShadow runs vssadmin and parses its output into a shadow
 * id and device name. OpenVolumeShadow opens that name, loading the NTFS volume data and cluster
 * bitmap, and IsValidArea then tells whether a byte range touches any set cluster.
 * DeleteVolumeShadow removes the copy by the parsed id. The calls thus run create, open, query and
 * delete, each relying on state the previous one stored.
 */
using System;
using System.Collections.Generic;
using DiskUtility.Win32;
using Common;
using Common.Log;

namespace DiskUtility.DiskManager
{

    /// <summary>
    /// Record linking a source disk number to a destination disk known by serial number, with the
    /// destination's size and partition style.
    /// </summary>
    public class TaskDiskInfo
    {
        public int sourceDiskNumber;
        public string destDiskSerialNumber;
        public long destDiskSize;
        public PARTITION_STYLE destPartitionStyle;
        public int volumeNumber;
        public long extendedPartitionStartingOffset;
    }

    /// <summary>
    /// One destination run, given by disk serial number, byte offset and byte length.
    /// </summary>
    public class DEST_DISK_EXTENT
    {
        public string destDiskSerialNumber;
        public long destStartingOffset;
        public long destExtentLength;
    }

    /// <summary>
    /// Pairs a source volume path with its destination path, partition style and runs.
    /// </summary>
    public class TaskVolumeInfo
    {
        public string sourceVolumePathName;
        public string destVolumePathName;
        public PARTITION_STYLE destPartitionStyle;
        public List<DEST_DISK_EXTENT> destVolumeDiskExtents;
    }

    /// <summary>
    /// Wraps one volume's enumeration data and, once its shadow copy is opened through Base, that
    /// copy's NTFS geometry and cluster bitmap.
    /// </summary>
    public class Volume : Base
    {
        private string m_volumeFriendlyName;
        private string m_volumePathName;
        private string m_fileSystemName;
        private VOLUME_DISK_EXTENTS m_volumeDiskExtents;
        private VolumeInfo m_volumeInfo;
        /// <summary>
        /// Cluster bitmap loaded by Init; IsValidArea reads cluster n as bit n % 8 of byte n / 8,
        /// lowest bit first, as BitArray orders them.
        /// </summary>
        private Byte[] m_bitmapArray;

        /// <summary>
        /// Shadow device name and id, filled by Parse or the setters; OpenVolumeShadow needs the
        /// name and DeleteVolumeShadow the id.
        /// </summary>
        private string m_shadowName;
        private string m_shadowId;

        public Volume(String volumePathName, string volumeFriendlyName, string fileSystemName, VOLUME_DISK_EXTENTS volumeDiskExtents)
        {
            m_volumePathName = volumePathName;
            m_volumeFriendlyName = volumeFriendlyName;
            m_fileSystemName = fileSystemName;
            m_volumeDiskExtents = volumeDiskExtents;
            
            m_shadowName = null;
            m_shadowId = null;                       
        }

        /// <summary>
        /// Opens the shadow device through Base.open and, on success, loads the NTFS data and
        /// bitmap from that handle; returns false without trying when no shadow name is set.
        /// </summary>
        public bool OpenVolumeShadow()
        {
            if (m_shadowName == null)
                return false;
            bool result = base.open(m_shadowName);
            if (result)
                Init();
            return result;
        }

        /// <summary>
        /// Both queries use m_handle, so this runs only after a successful open.
        /// </summary>
        private void Init()
        {
            m_volumeInfo = DiskControl.GetNTFSVolumeData(m_handle);
            m_bitmapArray =DiskControl.GetNTFSVolumeBitmap(m_handle);
        }

        /// <summary>
        /// Writes the bitmap as BitConverter text, hyphen-separated hex pairs such as 0F-00-FF; the
        /// bitmap must already be loaded by Init.
        /// </summary>
        public void SaveBitmapFile(string bitmapFile)
        {
            string bitmapString = BitConverter.ToString(m_bitmapArray);
            FileManager.Write(bitmapFile, bitmapString);
        }

        /// <summary>
        /// Returns true as soon as a cluster that the range touches is set in the bitmap, and false
        /// when all are clear. Example with 4096-byte clusters: offset 8192, size 4096 checks
        /// cluster 2 only; offset 8192, size 4097 checks clusters 2 and 3.
        /// </summary>
        public bool IsValidArea(Int64 offset, UInt32 size)
        {
            const int bitsInByte = 8; // define how many bits in byte
            Boolean isDirty = false;
            // A zero size at a cluster-aligned offset gives end equal to start, so no cluster is
            // checked and the result is false; at an unaligned offset the touched cluster is still
            // checked.
            Int64 startClusterIdx = offset / SizeOfCluster;
            Int64 endClusterIdx = (offset + size + SizeOfCluster - 1) / SizeOfCluster;  // excluding, rounded up

            Int64 indexBit = startClusterIdx;
            // part 1
            if (startClusterIdx % bitsInByte != 0)  // start at any bit in the middle byte
            {
                // Scans the rest of the start byte from bit startClusterIdx % 8; start cluster 10
                // checks bits 2 to 7 of byte 1, clusters 10 to 15, stopping early at the end
                // index.
                Byte[] temp = new Byte[1] { Bitmap[startClusterIdx / bitsInByte] };
                System.Collections.BitArray bitArray = new System.Collections.BitArray(temp);
                for (int i = (int)(startClusterIdx % bitsInByte); i < bitsInByte && indexBit < endClusterIdx; i++, indexBit++)
                {
                    if (bitArray[i])
                    {
                        isDirty = true;
                        LogHelper.DebugInfo(string.Format("indexBit={0}", indexBit));
                        return isDirty;
                    }
                }
            }

            // part 2
            while (indexBit < endClusterIdx)
            {
                // Each pass begins on a byte boundary, since part 1 either finishes its byte or
                // reaches the end, so bit i here is cluster indexBit.
                Byte[] temp = new Byte[1] { Bitmap[indexBit / bitsInByte] };
                System.Collections.BitArray bitArray = new System.Collections.BitArray(temp);
                for (int i = 0; i < bitsInByte && indexBit < endClusterIdx; i++, indexBit++)
                {
                    if (bitArray[i])
                    {
                        isDirty = true;
                        LogHelper.DebugInfo(string.Format("indexBit={0}", indexBit));
                        return isDirty;
                    }
                }
            }
            return isDirty;
        }
#region public  property

        public string VolumePathName
        {
            get { return m_volumePathName; }
        }

        public string VolumeFriendlyName
        {
            get { return m_volumeFriendlyName; }
            set { m_volumeFriendlyName = value; }
        }

        public string FileSystemName
        {
            get { return m_fileSystemName; }
        }

        public string ShadowName
        {
            get { return m_shadowName; }
            set { m_shadowName = value; }
        }

        public string ShadowId
        {
            get { return m_shadowId ; }
            set { m_shadowId = value; }
        }

        public VOLUME_DISK_EXTENTS VolumeDiskExtents
        {
            get { return m_volumeDiskExtents; }
        }


        /// <summary>
        /// These geometry properties read the data Init fetched, so they carry values only after
        /// OpenVolumeShadow succeeds.
        /// </summary>
        public Int64 Clusters
        {
            get { return m_volumeInfo.TotalClusters; }
        }

        public Int64 FreeClusters
        {
            get { return m_volumeInfo.FreeClusters; }
        }

        public Int64 Sectors
        {
            get { return m_volumeInfo.NumberSectors; }
        }

        public int SizeOfCluster
        {
            get { return m_volumeInfo.BytesPerCluster; }
        }

        public int SizeOfSector
        {
            get { return m_volumeInfo.BytesPerSector; }
        }

        public Int64 MftStartLCN
        {
            get { return m_volumeInfo.MftStartLcn; }
        }

        public Int64 MftValidDataLength
        {
            get { return m_volumeInfo.MftValidDataLength; }
        }

        public Int64 MftZoneStart
        {
            get { return m_volumeInfo.MftZoneStart; }
        }

        public Int64 MftZoneEnd
        {
            get { return m_volumeInfo.MftZoneEnd; }
        }

        public Byte[] Bitmap
        {
            get { return m_bitmapArray; }
        }
#endregion

#region Volume shadow copy
        /// <summary>
        /// Runs vssadmin for this volume's path, reads its whole standard output, and lets Parse
        /// decide success and store the shadow id and name. Only a file system named exactly NTFS
        /// gets past the first check.
        /// </summary>
        public bool CreateVolumeShadow()
        {
            bool result = false;
            if (m_fileSystemName != "NTFS") //FAT does not support shadow copy
            {
                LogHelper.ErrorInfo(string.Format("do not support the file system : {0}", m_fileSystemName));
                return false;
            }
            // The path is quoted with its closing backslash doubled: Windows still reads it as
            // \\?\Volume{…}\, and Mono, which splits arguments by shell rules, no longer fails
            // on the lone closing backslash.
            String commandLine = string.Format("create shadow /For=\"{0}\\\"", m_volumePathName);
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
            start.FileName = "vssadmin";
            start.Arguments = commandLine;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;

            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
            {
                using (System.IO.StreamReader standardOutput = process.StandardOutput)
                {
                    string output = standardOutput.ReadToEnd();
                    result = Parse(output);
                }
            }
            return result;
        }

        /// <summary>
        /// Deletes the shadow by the id Parse stored; only standard error is captured and logged,
        /// and no result is returned.
        /// </summary>
        public void DeleteVolumeShadow()
        {
            String commandLine = string.Format("delete shadows /Shadow={0} /Quiet", m_shadowId);
            System.Diagnostics.ProcessStartInfo start = new System.Diagnostics.ProcessStartInfo();
            start.FileName = "vssadmin";
            start.Arguments = commandLine;
            start.UseShellExecute = false;
            start.RedirectStandardError = true;

            using (System.Diagnostics.Process process = System.Diagnostics.Process.Start(start))
            {
                using (System.IO.StreamReader standard = process.StandardError)
                {
                    string all = standard.ReadToEnd();
                    LogHelper.LogInfo(string.Format("Delete shadow copy: {0}", m_shadowId));
                    LogHelper.LogInfo(all);
                }
            }
        }

        /// <summary>
        /// Turns each run of CR/LF into #, splits on it and checks every trimmed line. An English
        /// or Chinese success marker sets the result; a line starting with the shadow-id or
        /// volume-name label stores the text between its first and second colon.
        /// </summary>
        private bool Parse(string parseStr)
        {
            bool result = false;
            parseStr = System.Text.RegularExpressions.Regex.Replace(parseStr, @"[\r\n]+", "#");
            string[] parseArray = parseStr.Split('#');
            foreach (string tempStr in parseArray)
            {
                string newStr = tempStr.Trim();
                // Successfully Create Shadow Copy log: 成功创建了 1 个卷影副本。 
                if (newStr.ToLower().Contains("成功") || newStr.ToLower().Contains("successfully"))
                {
                    result = true;
                    LogHelper.LogInfo(newStr);
                }
                else if (newStr.ToLower().StartsWith("卷影副本 id") || newStr.ToLower().StartsWith("shadow copy id"))
                {
                    string[] temp = newStr.Split(':');
                    m_shadowId = temp[1].Trim();
                    LogHelper.LogInfo(newStr);
                }
                else if (newStr.ToLower().StartsWith("卷影副本卷名") || newStr.ToLower().StartsWith("shadow copy volume name"))
                {
                    string[] temp = newStr.Split(':');
                    m_shadowName = temp[1].Trim();
                    LogHelper.LogInfo(newStr);
                }             
            }
            return result;
        }

        /// <summary>
        /// Only logs the shadow name when the object is collected; it runs no vssadmin command.
        /// </summary>
        ~Volume()
        {
            LogHelper.LogInfo(string.Format("release volume obj for volume shadow {0}.", m_shadowName));
        }
#endregion

    }
}
