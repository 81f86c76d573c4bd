/*
 * Registers this machine as a migration source with the BCE agent service and forwards heartbeat
 * and task-detail queries to it. The constructor reads the user configuration file once and builds
 * the AgentClient that all three API methods share. Register builds a RegisterModel from the first
 * network adapter, CPU and memory figures, OS version, and one entry per disk from the
 * DiskManager. For each basic disk it also lists its volumes' extents. Each disk and partition
 * carries flags for whether it is migrated by default and whether the user may change that.
 */
using System;

using BaiduBCE;
using BaiduBCE.Const;
using BaiduBCE.Model;
using BaiduBCE.Utils;

using Common;
using Common.Log;
using Common.Model;
using System.IO;
using System.Collections.Generic;
using DiskUtility.DiskManager;
using DiskUtility.Win32;

using System.Linq;

namespace windows_migration_center_agent.CommunicationLayer
{
    /// <summary>
    /// Communication for BCE web service
    /// </summary>
    public class BceComm
    {
        /// <summary>
        /// Built once in the constructor and shared by Register, HeartBeat and GetTaskDetail; the
        /// config and user settings are kept only to build it and to read url_version later.
        /// </summary>
        AgentClient m_agentClient;
        AgentClientConfig m_agentClientConfig;
        UserConfig m_userConfig;

        /// <summary>
        /// Reads the user configuration file from the program's current path and copies host, keys,
        /// region, port and agent version into the client config, so every later call uses these
        /// settings.
        /// </summary>
        public BceComm()
        {
            string userConfigFilePath = Path.Combine(PathManager.GetCurrentPath(), BceConfig.USER_CONFIGURE_FILE_NAME);
            string content = FileManager.Read(userConfigFilePath);

            m_userConfig = UserConfig.ToObject(content);

            m_agentClientConfig = new AgentClientConfig();
            m_agentClientConfig.EndPoint = m_userConfig.host;
            m_agentClientConfig.AccessKeyId = m_userConfig.ak;
            m_agentClientConfig.SecretAccessKey = m_userConfig.sk;
            m_agentClientConfig.Region = m_userConfig.region;

            m_agentClientConfig.Port = m_userConfig.port;
            // A fixed timeout value, passed to the client as is rather than read from the
            // configuration file.
            m_agentClientConfig.Timeout = 50000;
            m_agentClientConfig.AgentVersion = m_userConfig.agent_version;

            m_agentClient = new AgentClient(m_agentClientConfig);
        }

        #region API

        /// <summary>
        /// Returns an empty RegisterResponseModel, not null, when no adapter or no disk is found,
        /// so callers must tell an empty model from a real reply. Otherwise it returns the
        /// service's answer to RegisterMigrationSource.
        /// </summary>
        public RegisterResponseModel Register(DiskManager diskManager)
        {
            List<AdapterInfo> adapterInfoList = NetManager.GetAdapters();

            // Without an adapter there is no ip or mac to report, so registration is not
            // attempted.
            if (adapterInfoList.Count == 0)
            {
                LogHelper.ErrorInfo("Cannot retrive network adapter information.");
                 
                return new RegisterResponseModel();
            }

            RegisterModel registerInfo = new RegisterModel();
            registerInfo.version = m_userConfig.url_version;
            // Only the first adapter returned by NetManager is reported, even when the machine has
            // several.
            registerInfo.ip = adapterInfoList[0].ip;
            registerInfo.mac = adapterInfoList[0].mac;
            registerInfo.source_config.cpu = SystemManager.GetCpu();                                               
            registerInfo.source_config.memory = SystemManager.GetMemory();
            // The boot mode comes from the DiskManager's biosLegacy flag: true gives "LEGACY",
            // false gives "UEFI".
            registerInfo.source_config.start_mode = diskManager.biosLegacy ? "LEGACY" : "UEFI";
            registerInfo.source_config.cpu_architecture = "X86_64";

            string osVersion = SystemManager.GetOSVersion();
            registerInfo.target_image_info.os_version =  SystemManager.GetOSVersionStr(osVersion);
            registerInfo.target_image_info.os_name = "Windows Server";
            registerInfo.target_image_info.os_arch = (diskManager.isX64 ? "x86_64 (64bit)" : "x86_64 (32bit)");
            // os_info joins name and version with a space, for example "Windows Server" and "2019"
            // give "Windows Server 2019".
            registerInfo.os_info = registerInfo.target_image_info.os_name + " " + registerInfo.target_image_info.os_version;

            registerInfo.image_family = "bcc#Windows Server#2022#AMD64";

            // 设备信息
            List<DeviceInfo> deviceInfoList = new List<DeviceInfo>();

            // Each disk produces exactly one DeviceInfo, whether or not any partitions are listed
            // under it.
            foreach (Disk disk in diskManager.diskList)
            {
                DeviceInfo diskInfo = new DeviceInfo();
                diskInfo.device = "Disk " + disk.diskNumber;
                diskInfo.size = (ulong)disk.diskSize;
                // Dynamic disks are left out of the default selection. Basic disks are selected by
                // default.
                if(disk.IsDynamic) {
                    diskInfo.default_option = false;
                } else {
                    diskInfo.default_option = true;
                }

                // The user may toggle only basic disks that are not the system disk. The system
                // disk and every dynamic disk are fixed.
                if (disk.diskNumber == diskManager.sysDiskNum)
                {
                    // system disk can not be changed
                    diskInfo.change_option = false;
                }
                else
                {
                    // dynamic disk can not be changed
                    if (disk.IsDynamic)
                    {
                        diskInfo.change_option = false;
                    }
                    else 
                    {
                        diskInfo.change_option = true;
                    }
                }

                diskInfo.device_type = disk.IsDynamic ? "dynamic" : "basic";

                diskInfo.device_style = (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR ? "MBR" : "GPT");

                // Partition details are gathered only for basic disks, so a dynamic disk is sent
                // with an empty partition_info list.
                if (!disk.IsDynamic) //basic disk
                {
                    List<PartitionInfo> partitions = new List<PartitionInfo>();
                    // Every volume is scanned for extents on this disk. A volume with several
                    // extents on the same disk adds one PartitionInfo per extent, all with the
                    // same volume path.
                    foreach (Volume volume in diskManager.volumeList)
                    {
                        foreach (DISK_EXTENT extent in volume.VolumeDiskExtents.Extents)
                        {
                            if (extent.DiskNumber == disk.diskNumber)
                            {
                                PartitionInfo part_info = new PartitionInfo();
                                part_info.partition = volume.VolumePathName;
                                part_info.part_size = (ulong)extent.ExtentLength;

                                part_info.part_offset = (ulong)extent.StartingOffset;
                                part_info.file_system = volume.FileSystemName;
                                // Only the system volume gets mount point "/". Other partitions
                                // keep whatever default mount_point has.
                                if (part_info.partition == diskManager.SystemVolumePathName)
                                {
                                    part_info.mount_point = "/";
                                }
                                part_info.partition_windows_show = volume.VolumeFriendlyName;
                                // Non-NTFS partitions are not selected by default unless they are
                                // the system volume, which stays selected.
                                if (part_info.file_system != "NTFS")
                                {
                                    //if FS is not NTFS，cannot transfer to ios instance
                                    //but if it is system partition，we don't permit user to modify it.
                                    if (part_info.partition == diskManager.SystemVolumePathName)
                                    {
                                        part_info.default_option = true;
                                    }
                                    else
                                    {
                                        part_info.default_option = false;
                                    }
                                }
                                else
                                {
                                    part_info.default_option = true;
                                }

                                // The system and boot volumes are always locked. Any other
                                // partition can be toggled only if it is NTFS.
                                if (part_info.partition == diskManager.SystemVolumePathName || //system partition can't be modified.
                               part_info.partition == diskManager.BootVolumePathName)   //boot partition can't be modified.
                                {
                                    part_info.change_option = false;
                                }
                                else if (part_info.file_system == "NTFS") //only NTFS can be migrated to Baidu cloud.
                                {
                                    part_info.change_option = true;
                                }
                                else
                                {
                                    part_info.change_option = false;
                                }
                                partitions.Add(part_info);
                            }
                        }

                    }

                    // The volume scan follows volumeList order, so partitions are sorted by their
                    // byte offset on the disk before they are attached.
                    partitions = partitions.OrderBy(o => o.part_offset).ToList();

                    //Reorg the order of Partition
                    diskInfo.partition_info.AddRange(partitions);
                }

                deviceInfoList.Add(diskInfo);
            }

            // This list holds one entry per disk, so it is empty only when diskManager.diskList is
            // empty.
            if (deviceInfoList.Count < 1)
            {
                LogHelper.ErrorInfo("No disk to transfer.");

                return new RegisterResponseModel();
            }

            registerInfo.source_config.device_info.AddRange(deviceInfoList);

            LogHelper.LogInfo("Register to bce.");
            // The network call happens only after every disk and partition has been added to the
            // model.
            return m_agentClient.RegisterMigrationSource(registerInfo);
        }

        public HeartBeatResponseModel HeartBeat(HeartBeatModel heartbeatData)
        {
            return m_agentClient.HeartBeat(heartbeatData);
        }

        public TaskDetailResponseModel GetTaskDetail(string taskId)
        {
            return m_agentClient.GetTaskDetail(taskId);
        }

        #endregion

    }
}
