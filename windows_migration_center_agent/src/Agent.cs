/*
 * Runs the source side of a disk migration: it records the local disk layout, registers it with a
 * cloud service, then polls that service once a second and moves through the PREPARE, MOUNT, SYNC
 * and BOOT steps as the service's task flags allow. Run starts the heartbeat thread.
 * BceResponseHandler turns each heartbeat reply into a task status and calls the handler for
 * CurrentStep. The MOUNT, SYNC and BOOT handlers start a worker thread (MountThread, SyncThread,
 * BootThread) that talks to a transfer center and reports back only by writing CurrentStepState,
 * which the next heartbeat reads to move the step on or fail it. Resume points live in the
 * StateManager singleton, so a paused task can skip volumes already copied, and UI text goes out
 * through posted callbacks.
 */
using DiskUtility.DiskManager;
using windows_migration_center_agent.CommunicationLayer;
using windows_migration_center_agent.TransferLayer;
using BaiduBCE.Model;
using Common;
using Common.State;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DiskUtility.Win32;
using Common.TransmitCenter;
using Common.Log;
using DiskUtility;

namespace windows_migration_center_agent
{
    /// <summary>
    /// One instance drives the whole migration; its fields are read and written by the heartbeat
    /// thread and by whichever worker thread the current step has started.
    /// </summary>
    internal class Agent
    {
        /// <summary>
        /// Created lazily in Run and reused by later runs; it carries Register, HeartBeat and
        /// GetTaskDetail.
        /// </summary>
        private BceComm                         m_bceComm;

        /// <summary>
        /// Null until a worker connects; UninitTransmitCenterCommunication closes it and sets it
        /// back to null, and InitTransmitCenterCommunication builds a new one when needed.
        /// </summary>
        private TransmitCenterComm              m_transmitCenterComm;
        private StateManager                    m_stateManager;
        /// <summary>
        /// Changed only by Run, the step handlers and BceResponseHandler's callers; SyncStep.OK has
        /// no handler because BceResponseHandler answers it with SUCCESS before the dictionary
        /// lookup.
        /// </summary>
        private SyncStep                        CurrentStep;
        /// <summary>
        /// Handlers move it from UNDISPOSED to RUNNING when they start a worker, workers set
        /// COMPLETED or FAILED, and BceResponseHandler sets ERR when a SYNC or BOOT step is halted
        /// or its handler fails.
        /// </summary>
        private SyncStepState                   CurrentStepState;
        /// <summary>
        /// Request body sent on every heartbeat; the handlers fill its task_info (status, task id,
        /// sub-task list, finished flag) so the service sees progress.
        /// </summary>
        private HeartBeatModel                  m_heartBeat;
        /// <summary>
        /// Counts consecutive heartbeats that got no reply; any reply resets it to zero.
        /// </summary>
        private int                             m_noResponseTimes;
        private DiskManager                     m_diskManager;
        /// <summary>
        /// Sum of the first-extent lengths of every task volume, built by UpdateTaskInfo and used
        /// as the denominator in ComputeProgress.
        /// </summary>
        private long                            m_totalSize;
        /// <summary>
        /// Rebuilt from the task detail by UpdateTaskInfo; the order of the volume list is the copy
        /// order in SyncThread and the summing order in ComputeProgress.
        /// </summary>
        private List<TaskDiskInfo>              m_taskDiskInfoList;
        private List<TaskVolumeInfo>            m_taskVolumeInfoList;
        /// <summary>
        /// Maps each step except OK to its handler; a handler returns false when its step has
        /// failed.
        /// </summary>
        private Dictionary<SyncStep, HandlerDelegate> m_handlers;
        /// <summary>
        /// Messages and the start-button flag are posted through this context rather than called
        /// directly, so the callbacks run on the context's thread and not on the heartbeat or
        /// worker threads.
        /// </summary>
        private SynchronizationContext          m_syncContext;
        private SendOrPostCallback              m_setTextLogFunc;
        private SendOrPostCallback              m_setButtonStartFunc;
        /// <summary>
        /// Sent as 0 or 1 in the SYSTEM_CONFIG command; they only matter if set before BootThread
        /// reads them.
        /// </summary>
        private Boolean                         m_installBcmAgent;
        private Boolean                         m_setNTPServer;
        /// <summary>
        /// Only wires callbacks and singletons; no disk or network work happens until Run.
        /// </summary>
        public Agent(SynchronizationContext syncContext, SendOrPostCallback setTextLogFunc, SendOrPostCallback setButtonStartFunc)
        {
            m_syncContext = syncContext;
            m_setTextLogFunc = setTextLogFunc;
            m_setButtonStartFunc = setButtonStartFunc;
            m_transmitCenterComm = null;
            m_stateManager = StateManager.GetInstance();
            m_diskManager = DiskManager.GetInstance();
            m_heartBeat = new HeartBeatModel();
            m_noResponseTimes = 0;
            m_totalSize = 0;
            m_taskDiskInfoList = new List<TaskDiskInfo>();
            m_taskVolumeInfoList = new List<TaskVolumeInfo>();
            m_installBcmAgent = false;
            m_setNTPServer = false;

            // BceResponseHandler indexes this dictionary with CurrentStep, so a new step needs an
            // entry here; each handler runs on the heartbeat thread.
            m_handlers = new Dictionary<SyncStep, HandlerDelegate>();
            m_handlers.Add(SyncStep.PREPARE,            new HandlerDelegate(PrepareHandler));
            m_handlers.Add(SyncStep.MOUNT,              new HandlerDelegate(MountHandler));
            m_handlers.Add(SyncStep.SYNC,               new HandlerDelegate(SyncHandler));
            m_handlers.Add(SyncStep.BOOT,               new HandlerDelegate(BootHandler));
        }

        public void SetInstallBcmAgent(Boolean installBcmAgent)
        {
            m_installBcmAgent = installBcmAgent;
        }

        public void SetNTPServer(Boolean setNTPServer)
        {
            m_setNTPServer = setNTPServer;
        }

        /// <summary>
        /// Starts one migration attempt: gathers the local layout, registers it, and on success
        /// hands off to BceThread and returns at once. A failure before the thread starts posts
        /// true to the start-button callback and returns with no heartbeat loop running.
        /// </summary>
        public void Run()
        {
            if (m_bceComm == null)
            {
                m_bceComm = new BceComm();
            }

            // Each run restarts the step machine from PREPARE; saved StateManager progress
            // survives until MountHandler decides whether to reset it.
            CurrentStep = SyncStep.PREPARE;
            CurrentStepState = SyncStepState.UNDISPOSED;

            m_syncContext.Post(m_setTextLogFunc, "正在收集源端信息...");

            Boolean initResult = InitDiskInfo();
            if (!initResult)
            {
                m_syncContext.Post(m_setButtonStartFunc, true);
                return;
            }

            m_syncContext.Post(m_setTextLogFunc, "正在上传源端信息...");
            // The migration_source_id returned here identifies this source in every later
            // heartbeat.
            RegisterResponseModel result = m_bceComm.Register(m_diskManager);
            if (!result.success)
            {
                LogHelper.ErrorInfo("Register failed.");
                m_syncContext.Post(m_setTextLogFunc, "上传源端信息失败！");
                m_syncContext.Post(m_setButtonStartFunc, true);
                return;
            }
            m_syncContext.Post(m_setTextLogFunc, "上传源端信息成功！");
            m_syncContext.Post(m_setTextLogFunc, "等待服务器命令，请前往控制台创建迁移任务...");
            m_heartBeat.migration_source_id = result.migration_source_id;

            // The Agent itself is the thread argument because BceThread is static.
            Thread bceThread = new Thread(new ParameterizedThreadStart(BceThread));
            bceThread.Start(this);
        }

        /// <summary>
        /// Only closes the transfer-center link; it does not end the heartbeat or worker threads.
        /// </summary>
        public void Stop()
        {
            UninitTransmitCenterCommunication();
        }

        /// <summary>
        /// Heartbeat loop: one call and one status decision per second until the task errors or
        /// succeeds. Once StateManager holds PAUSE, only ERROR changes what this loop does; leaving
        /// PAUSE depends on SyncHandler or BootHandler writing RUNNING back to StateManager in
        /// their ERR case, which happens inside BceResponseHandler.
        /// </summary>
        private static void BceThread(object obj)
        {
            Agent thisInstance = obj as Agent;
            while (true)
            {
                HeartBeatResponseModel response = thisInstance.m_bceComm.HeartBeat(thisInstance.m_heartBeat);
                // Besides deciding the status, this call may run the current step handler, which
                // can start a worker thread.
                TaskStatus res = thisInstance.BceResponseHandler(response);

                // ERROR ends the loop whatever the saved status is, for example after 101
                // unanswered heartbeats or when the reply's exit flag is set.
                if (res == TaskStatus.ERROR)
                {
                    thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "检测到控制台迁移任务为错误状态,迁移任务失败！");
                    thisInstance.m_stateManager.TaskCurrentStatus = TaskStatus.ERROR;
                    break;
                }

                // While StateManager holds PAUSE, RETRY, SUCCESS and PAUSE results are not acted
                // on here.
                if (thisInstance.m_stateManager.TaskCurrentStatus != TaskStatus.PAUSE)
                {
                    if (res == TaskStatus.RETRY)
                    {
                        thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "迁移任务失败，请提交工单排查问题，并在恢复后重试!!! ");
                        thisInstance.m_stateManager.TaskCurrentStatus = TaskStatus.RETRY;
                    }
                    else if (res == TaskStatus.SUCCESS)
                    {
                        LogHelper.LogInfo("Congratulations, it's successful!!!.");
                        thisInstance.m_stateManager.TaskCurrentStatus = TaskStatus.SUCCESS;
                        thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "迁移任务成功！");
                        break;
                    }
                    else if (res == TaskStatus.PAUSE)
                    {
                        thisInstance.m_stateManager.TaskCurrentStatus = TaskStatus.PAUSE;
                        thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "迁移任务暂停！");
                    }
                }
                Thread.Sleep(1000);
            }
            // Reached only after ERROR or SUCCESS; the link is closed and the start button enabled
            // so a new Run can begin.
            thisInstance.UninitTransmitCenterCommunication();
            thisInstance.m_syncContext.Post(thisInstance.m_setButtonStartFunc, true);
        }

        /// <summary>
        /// MountThread reports only through CurrentStepState, which MountHandler reads on later
        /// heartbeats.
        /// </summary>
        private void StartMount()
        {
            Thread mountThread = new Thread(new ParameterizedThreadStart(MountThread));
            mountThread.Start(this);
        }

        /// <summary>
        /// Connects to the transfer center, prepares each destination disk (initialise, then an
        /// extended or MSR partition as the layout needs), then creates one partition per task
        /// volume and records each destination volume path. A failed command stops the work and
        /// sets FAILED; success sets COMPLETED.
        /// </summary>
        private static void MountThread(object obj)
        {
            Agent thisInstance = obj as Agent;
            // Can block for up to 1000 attempts, 3 seconds apart, before giving up.
            Boolean apiRet = thisInstance.InitTransmitCenterCommunication();
            if (!apiRet)
            {
                thisInstance.CurrentStepState = SyncStepState.FAILED;
                LogHelper.ErrorInfo("connect to transfer center failed.");
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "连接中转实例失败！");
                return;
            }
            LogHelper.LogInfo("connect to transfer center successfully.");

            Boolean mountRet;

            // A non-empty SourceVolume means a sync had already begun for this task and
            // MountHandler kept the StateManager, so the partitions exist; destination paths are
            // restored from the saved DestVolume map instead of partitioning again, and each
            // source volume needs an entry there.
            if (!string.IsNullOrEmpty(thisInstance.m_stateManager.SourceVolume))
            {
                foreach (TaskVolumeInfo modifyVolumeInfo in thisInstance.m_taskVolumeInfoList)
                {
                    modifyVolumeInfo.destVolumePathName = thisInstance.m_stateManager.DestVolume[modifyVolumeInfo.sourceVolumePathName];
                }
                thisInstance.CurrentStepState = SyncStepState.COMPLETED;
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "连接中转实例成功！");
                return;
            }

            thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "连接中转实例成功，开始初始化磁盘...");
            // mountRet holds the result of the last command sent; with an empty disk list it stays
            // false and the step fails.
            mountRet = false;

            foreach(TaskDiskInfo diskInfo in thisInstance.m_taskDiskInfoList)
            {
                string strErrMsg;
                // The partition style sent is the destination style, which UpdateTaskInfo may have
                // changed from the source's.
                mountRet = thisInstance.m_transmitCenterComm.SendCommand(TransmitSubCommand.INIT_DEST_DISK, diskInfo.destDiskSerialNumber, 0, 0, (UInt32)diskInfo.destPartitionStyle, 0, 0, 0, null, out strErrMsg);
                if(mountRet)
                {
                    LogHelper.LogInfo(String.Format("Initialize disk {0} successfully.", diskInfo.destDiskSerialNumber));
                }
                else
                {
                    LogHelper.LogInfo(String.Format("Failed to initialize disk {0}.", diskInfo.destDiskSerialNumber));
                    break;
                }

                // An MBR destination may need an extended partition to hold volumes beyond the
                // first three.
                if (diskInfo.destPartitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR)
                {
                    Disk disk = thisInstance.m_diskManager.GetDiskByNumber(diskInfo.sourceDiskNumber);
                    if (disk == null)
                    {
                        continue;
                    }
                    PARTITION_INFORMATION_EX ex;
                    ex.PartitionLength = 0;

                    // A GPT source turned into MBR has no extended partition to copy. With more
                    // than three volumes, UpdateTaskInfo saved where the fourth volume's gap
                    // begins, and the extended partition runs from there to 1 MiB before the
                    // disk's end: for a 107374182400-byte disk and offset 53687091200, the length
                    // is 107374182400 - 53687091200 - 1048576 = 53686042624.
                    if (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT && diskInfo.volumeNumber > 3)
                    {
                        ex.StartingOffset = diskInfo.extendedPartitionStartingOffset;
                        ex.PartitionLength = diskInfo.destDiskSize - ex.StartingOffset - 1048576L;
                    }
                    else
                    {
                        // Otherwise the source disk's own extended partition geometry is copied.
                        disk.GetExtendedPartition(out ex);
                    }
                    // Zero length means no extended partition is needed, so this disk is done
                    // after initialisation.
                    if (ex.PartitionLength == 0)
                    {
                        continue;
                    }
                    
                    mountRet = thisInstance.m_transmitCenterComm.SendCommand(TransmitSubCommand.CREATE_DEST_PARTITION, diskInfo.destDiskSerialNumber, (UInt64)ex.StartingOffset, (UInt64)ex.PartitionLength, (UInt32)diskInfo.destPartitionStyle, (UInt32)MBR_PARTITION_TYPE.PARTITION_XINT13_EXTENDED, 0, 0, null, out strErrMsg);
                    if (mountRet)
                    {
                        LogHelper.LogInfo(String.Format("create extended partition on disk {0} at offset {1} with length {2} successfully.", diskInfo.destDiskSerialNumber, ex.StartingOffset, ex.PartitionLength));
                    }
                    else
                    {
                        LogHelper.LogInfo(String.Format("failed to create extended partition on disk {0} at offset {1} with length {2}.", diskInfo.destDiskSerialNumber, ex.StartingOffset, ex.PartitionLength));
                        break;
                    }
                }
                else if (diskInfo.destPartitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT)
                {
                    Disk disk = thisInstance.m_diskManager.GetDiskByNumber(diskInfo.sourceDiskNumber);
                    if (disk != null)
                    {
                        PARTITION_INFORMATION_EX ex;
                        if (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR)
                        {
                            ex.StartingOffset = 1048576L;
                            // 134217728 bytes is 128 MiB, placed at 1 MiB when an MBR source
                            // becomes GPT, in the room that UpdateTaskInfo leaves before the moved
                            // volumes. GPT sources copy their own MSR geometry.
                            ex.PartitionLength = 134217728L;
                        }
                        else
                        {
                            // A GPT source keeps its own MSR offset and length.
                            disk.GetMSRPartition(out ex);
                        }
                        mountRet = thisInstance.m_transmitCenterComm.SendCommand(TransmitSubCommand.CREATE_DEST_PARTITION, diskInfo.destDiskSerialNumber, (UInt64)ex.StartingOffset, (UInt64)ex.PartitionLength, (UInt32)diskInfo.destPartitionStyle, (UInt32)GPT_PARTITION_TYPE.PARTITION_MSR, 0, 0, null, out strErrMsg);
                        if (mountRet)
                        {
                            LogHelper.LogInfo(String.Format("create msr partition on disk {0} at offset {1} with length {2} successfully.", diskInfo.destDiskSerialNumber, ex.StartingOffset, ex.PartitionLength));
                        }
                        else
                        {
                            LogHelper.LogInfo(String.Format("failed to create msr partition on disk {0} at offset {1} with length {2}.", diskInfo.destDiskSerialNumber, ex.StartingOffset, ex.PartitionLength));
                            break;
                        }
                    }
                }
            }

            if (!mountRet)
            {
                thisInstance.CurrentStepState = SyncStepState.FAILED;
                LogHelper.ErrorInfo("Disk initialize failed.");
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "磁盘初始化失败！");
                return;
            }
            LogHelper.LogInfo("All disks are Initialized.");

            thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "初始化磁盘成功，开始创建分区...");

            // Rebuilt here so the map lists exactly the volumes created in this pass; the resume
            // path above reads it on a later run.
            thisInstance.m_stateManager.DestVolume.Clear();
            // ret holds the last create result; volumes skipped for having several extents leave
            // it unchanged, so a task whose volumes are all skipped ends FAILED.
            Boolean ret = false;

            foreach(TaskVolumeInfo taskVolumeInfo in thisInstance.m_taskVolumeInfoList)
            {
                // Volumes spread over several extents get no destination partition and no
                // destination path.
                if (taskVolumeInfo.destVolumeDiskExtents.Count > 1)
                {
                    LogHelper.LogInfo("the volume has more than 1 extent, do not support.");
                    continue;
                }

                UInt32 volumeIsSystem = 0;
                UInt32 partitionType = 0;

                if (taskVolumeInfo.destPartitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR)
                {
                    // On MBR only the source system volume is flagged, through the volumeIsSystem
                    // argument of the create command.
                    if (taskVolumeInfo.sourceVolumePathName == thisInstance.m_diskManager.SystemVolumePathName)
                    {
                        volumeIsSystem = 1;
                    }
                    partitionType = (UInt32)MBR_PARTITION_TYPE.PARTITION_IFS;
                }
                else if (taskVolumeInfo.destPartitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT)
                {
                    partitionType = (UInt32)GPT_PARTITION_TYPE.PARTITION_DATA;
                }
                String strErrMsg;
                DEST_DISK_EXTENT destExtent = taskVolumeInfo.destVolumeDiskExtents[0];
                // On success the reply in strErrMsg carries the new destination volume path, not
                // an error text; an empty reply is treated as a failure.
                ret = thisInstance.m_transmitCenterComm.SendCommand(TransmitSubCommand.CREATE_DEST_PARTITION, destExtent.destDiskSerialNumber, (UInt64)destExtent.destStartingOffset, (UInt64)destExtent.destExtentLength, (UInt32)taskVolumeInfo.destPartitionStyle, partitionType, volumeIsSystem, 0, null, out strErrMsg);
                if (ret && !string.IsNullOrEmpty(strErrMsg))
                {
                    taskVolumeInfo.destVolumePathName = strErrMsg;
                    thisInstance.m_stateManager.DestVolume[taskVolumeInfo.sourceVolumePathName] = taskVolumeInfo.destVolumePathName;
                    LogHelper.LogInfo(String.Format("create volume {0} for source volume {1} successfully.", taskVolumeInfo.destVolumePathName, taskVolumeInfo.sourceVolumePathName));
                }
                else
                {
                    LogHelper.ErrorInfo(String.Format("Failed to create volume for source volume {0}.", taskVolumeInfo.sourceVolumePathName));
                    break;
                }
            }

            if (ret)
            {
                thisInstance.CurrentStepState = SyncStepState.COMPLETED;
                LogHelper.LogInfo("Create Volumes successfully.");
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "创建分区成功！");
            }
            else
            {
                thisInstance.CurrentStepState = SyncStepState.FAILED;
                LogHelper.ErrorInfo("Create Volumes failed.");
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "创建分区失败！");
            }
        }

        private void StartSync()
        {
            Thread syncThread = new Thread(new ParameterizedThreadStart(SyncThread));
            syncThread.Start(this);
        }

        /// <summary>
        /// Copies source volumes one at a time in list order, starting from
        /// StateManager.SourceVolume, so a resumed task skips finished ones. Before moving on it
        /// saves the next volume as the resume point and clears the partition offset and snapshot
        /// ids, so an interruption restarts that volume from offset 0 with a new snapshot. On PAUSE
        /// or ERROR it stops early and leaves CurrentStepState for BceResponseHandler and
        /// SyncHandler.
        /// </summary>
        private static void SyncThread(object obj)
        {
            Agent thisInstance = obj as Agent;
            Boolean ret = false;

            // The MOUNT connection is reused and reopened only if it is no longer connected.
            if (!thisInstance.m_transmitCenterComm.IsConnected())
            {
                LogHelper.DebugInfo("sync step: connect to transfer center interrupted, try re establishing the link!");
                ret = thisInstance.InitTransmitCenterCommunication();
                if (!ret)
                {
                    thisInstance.CurrentStepState = SyncStepState.FAILED;
                    LogHelper.ErrorInfo("connect to transfer center failed.");
                    thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "连接中转实例失败！");
                    return;
                }
                LogHelper.DebugInfo("sync step: connect to transfer center successfully!");
            }

            ret = false;

            // Snapshots for the resume volume and every later one are made before any copying
            // starts.
            thisInstance.CreateVolumeShadows();

            // Empty means a fresh sync, so copying begins at the first task volume.
            if (string.IsNullOrEmpty(thisInstance.m_stateManager.SourceVolume))
            {
                thisInstance.m_stateManager.SourceVolume = thisInstance.m_taskVolumeInfoList[0].sourceVolumePathName;
            }
            // loop is the 1-based position of the current volume, so m_taskVolumeInfoList[loop] is
            // the next one. With volumes A, B, C and SourceVolume B: A is skipped at loop 1, B is
            // copied at loop 2, and SourceVolume then becomes C.
            int loop = 0;
            foreach (TaskVolumeInfo taskVolumeInfo in thisInstance.m_taskVolumeInfoList)
            {
                if (thisInstance.m_stateManager.TaskCurrentStatus == TaskStatus.PAUSE)
                {
                    break;
                }
                else if (thisInstance.m_stateManager.TaskCurrentStatus == TaskStatus.ERROR)
                {
                    break;
                }
                loop++;
                if (taskVolumeInfo.sourceVolumePathName != thisInstance.m_stateManager.SourceVolume) continue;

                Volume volume = thisInstance.m_diskManager.GetVolume(taskVolumeInfo.sourceVolumePathName);
                // Only NTFS volumes are copied; others are passed over but still move the resume
                // point on, and ret keeps whatever the last copied volume returned.
                if (volume != null && volume.FileSystemName == "NTFS")
                {
                    // The copy targets the destination path that MountThread recorded.
                    VolumeTransfer volumeTransfer = new VolumeTransfer(volume, taskVolumeInfo.destVolumePathName);
                    volumeTransfer.SetTransmitCenter(thisInstance.m_transmitCenterComm);
                    ret = volumeTransfer.CopyVolume();
                    if (!ret || thisInstance.m_stateManager.TaskCurrentStatus == TaskStatus.PAUSE)
                    {
                        break;
                    }
                    else if (thisInstance.m_stateManager.TaskCurrentStatus == TaskStatus.ERROR)
                    {
                        break;
                    }
                }
                // After the last volume the resume point stays on it rather than being cleared.
                if (loop >= thisInstance.m_taskVolumeInfoList.Count)
                {
                    break;
                }
                else
                {
                    thisInstance.m_stateManager.SourceVolume = thisInstance.m_taskVolumeInfoList[loop].sourceVolumePathName;
                    thisInstance.m_stateManager.PartitionOffset = 0;
                    thisInstance.m_stateManager.VSSId = String.Empty;
                    thisInstance.m_stateManager.VSSName = String.Empty;
                }
            }

            // On pause or error the state is left as RUNNING; when the service drops the started
            // flag BceResponseHandler turns it into ERR, and SyncHandler restarts from the resume
            // point once the task is started again.
            if (thisInstance.m_stateManager.TaskCurrentStatus != TaskStatus.PAUSE && thisInstance.m_stateManager.TaskCurrentStatus != TaskStatus.ERROR)
            {
                if (ret)
                {
                    thisInstance.CurrentStepState = SyncStepState.COMPLETED;
                    LogHelper.LogInfo("All Volumes are transferred.");
                }
                else
                {
                    thisInstance.CurrentStepState = SyncStepState.FAILED;
                    LogHelper.ErrorInfo("Volume transferred failed.");
                    thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "磁盘数据迁移失败！");
                }
            }
        }

        /// <summary>
        /// Makes sure a shadow copy exists for the resume volume and every volume after it, in one
        /// pass over the list. volumeName names the next volume to handle, so earlier volumes are
        /// skipped and each later one matches in turn. Volumes that already carry a shadow name and
        /// id are left alone, and failures are only logged, so SyncThread goes on to copy
        /// regardless.
        /// </summary>
        private void CreateVolumeShadows()
        {
            String volumeName = m_taskVolumeInfoList[0].sourceVolumePathName;
            if (!string.IsNullOrEmpty(m_stateManager.SourceVolume))
            {
                volumeName = m_stateManager.SourceVolume;
            }

            int loop = 0;
            foreach(TaskVolumeInfo taskVolumeInfo in m_taskVolumeInfoList)
            {
                loop++;
                if (taskVolumeInfo.sourceVolumePathName != volumeName)
                {
                    continue;
                }

                Volume volume = m_diskManager.GetVolume(taskVolumeInfo.sourceVolumePathName);
                if (volume != null)
                {
                    if (volume.ShadowName == null || volume.ShadowId == null)
                    {
                        LogHelper.LogInfo(String.Format("begin to create volume shadow for volume {0}", taskVolumeInfo.sourceVolumePathName));

                        // For the resume volume, a snapshot name and id saved in StateManager by
                        // an earlier run are reused instead of creating a new snapshot, so the
                        // interrupted copy continues against the same snapshot.
                        if (volume.VolumePathName == m_stateManager.SourceVolume && !string.IsNullOrEmpty(m_stateManager.VSSName) && !string.IsNullOrEmpty(m_stateManager.VSSId))
                        {
                            LogHelper.LogInfo(String.Format("the volume shadow {0} is already exist", m_stateManager.VSSName));
                            volume.ShadowName = m_stateManager.VSSName;
                            volume.ShadowId = m_stateManager.VSSId;
                        }
                        else if (volume.CreateVolumeShadow())
                        {
                            LogHelper.LogInfo(String.Format("Create vs successfully, ShadowName is {0}, ShadowId is {1}", volume.ShadowName, volume.ShadowId));
                        }
                        else
                        {
                            LogHelper.ErrorInfo("Create vs failed");
                        }
                    }
                }
                else
                {
                    LogHelper.LogInfo(String.Format("failed to find volume {0}.", taskVolumeInfo.sourceVolumePathName));
                }

                if (loop >= m_taskVolumeInfoList.Count)
                {
                    return;
                }
                else
                {
                    volumeName = m_taskVolumeInfoList[loop].sourceVolumePathName;
                }
            }
        }

        private void StartBoot()
        {
            Thread bootThread = new Thread(new ParameterizedThreadStart(BootThread));
            bootThread.Start(this);
        }

        /// <summary>
        /// Finishes the destination system: a BOOT_REPAIR command for the destination boot volume,
        /// then a SYSTEM_CONFIG command with the OS version, the two option flags, an extra driver
        /// volume and the drive-letter mapping. Either failure sets FAILED and stops; both
        /// succeeding sets COMPLETED.
        /// </summary>
        private static void BootThread(object obj)
        {
            Agent thisInstance = obj as Agent;
            Boolean ret = false;

            if(!thisInstance.m_transmitCenterComm.IsConnected())
            {
                LogHelper.DebugInfo("sync step: connect to transfer center interrupted, try re establishing the link!");
                ret = thisInstance.InitTransmitCenterCommunication();
                if (!ret)
                {
                    thisInstance.CurrentStepState = SyncStepState.FAILED;
                    LogHelper.ErrorInfo("connect to transfer center failed.");
                    thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "连接中转实例失败！");
                    return;
                }
                LogHelper.DebugInfo("sync step: connect to transfer center successfully!");
            }

            // boot entry repair
            TaskDiskInfo diskInfo = thisInstance.GetTaskDiskByNumber(thisInstance.m_diskManager.sysDiskNum);
            TaskVolumeInfo bootVolumeInfo = thisInstance.GetTaskVolumeByPathName(thisInstance.m_diskManager.BootVolumePathName);
            TaskVolumeInfo sysVolumeInfo = thisInstance.GetTaskVolumeByPathName(thisInstance.m_diskManager.SystemVolumePathName);

            // Stays empty when the system volume is not part of the task, so BOOT_REPAIR then gets
            // a zero-length buffer.
            Byte[] buffer = new byte[0];
            if (sysVolumeInfo != null)
            {
                // The destination system volume path is converted to a 64-element char array and
                // then encoded with Encoding.Default.
                char[] systemVolumePathname = thisInstance.m_transmitCenterComm.String2CharArray(sysVolumeInfo.destVolumePathName, 64);
                buffer = Encoding.Default.GetBytes(systemVolumePathname);
            }

            UInt64 generateSystemVolume = Convert.ToUInt64(thisInstance.m_diskManager.GenerateSystemVolume);

            string strErrMsg;
            // The source boot volume has to be among the task volumes, since its destination path
            // is read here.
            ret = thisInstance.m_transmitCenterComm.SendCommand(TransmitSubCommand.BOOT_REPAIR,
                                                         bootVolumeInfo.destVolumePathName,
                                                         generateSystemVolume,
                                                         0, 0, 0, 0, (UInt32)buffer.Length, buffer, out strErrMsg);
            if (ret)
            {
                LogHelper.LogInfo("repair bcd file successfully.");
            }
            else
            {
                thisInstance.CurrentStepState = SyncStepState.FAILED;
                LogHelper.ErrorInfo("repair bcd file failed.");
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "系统配置失败！");
                return;
            }

            string strOSVersion = SystemManager.GetOSVersion();
            // GetOSVersion must return a plain decimal integer string, or Convert.ToUInt32 throws
            // FormatException.
            UInt32 osVersion = Convert.ToUInt32(strOSVersion);

            Int32 bInstallBcmAgent = Convert.ToInt32(thisInstance.m_installBcmAgent);
            Int32 bSetNTPServer = Convert.ToInt32(thisInstance.m_setNTPServer);

            string strMountedDevices = thisInstance.GetMountedDevices();
            // The array is one element longer than the mapping string.
            char[] tmpBuffer = thisInstance.m_transmitCenterComm.String2CharArray(strMountedDevices, strMountedDevices.Length + 1);
            Byte[] byteBuffer = Encoding.Default.GetBytes(tmpBuffer);

            // Stays empty unless CloudbaseinitPathName names a volume that is part of the task, in
            // which case that volume's destination path is sent.
            string strExtraDriverVolume = "";
            if (!string.IsNullOrEmpty(thisInstance.m_diskManager.CloudbaseinitPathName))
            {
                TaskVolumeInfo extraDriverVolumeInfo = thisInstance.GetTaskVolumeByPathName(thisInstance.m_diskManager.CloudbaseinitPathName);
                if (extraDriverVolumeInfo != null)
                {
                    strExtraDriverVolume = extraDriverVolumeInfo.destVolumePathName;
                }
            }
            ret = thisInstance.m_transmitCenterComm.SendCommand(TransmitSubCommand.SYSTEM_CONFIG, strExtraDriverVolume, osVersion, (UInt32)bInstallBcmAgent, (UInt32)bSetNTPServer, 0, 0, (UInt32)byteBuffer.Length, byteBuffer, out strErrMsg);

            if (ret)
            {
                LogHelper.LogInfo("VirtIO driver installed successfully.");
            }
            else
            {
                thisInstance.CurrentStepState = SyncStepState.FAILED;
                LogHelper.ErrorInfo("VirtIO driver installed failed.");
                thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "系统配置失败！");
                return;
            }

            thisInstance.m_syncContext.Post(thisInstance.m_setTextLogFunc, "系统配置成功！");
            thisInstance.CurrentStepState = SyncStepState.COMPLETED;
        }

        /// <summary>
        /// Reuses the existing link object if there is one and calls OpenComm up to 1000 times, 3
        /// seconds apart, so reaching a slow transfer center can take about 50 minutes. The result
        /// is IsConnected after the last attempt, not OpenComm's return value.
        /// </summary>
        private Boolean InitTransmitCenterCommunication()
        {
            if (m_transmitCenterComm == null)
            {
                m_transmitCenterComm = new TransmitCenterComm();
            }
            for (int loop = 0; loop < 1000; loop++)
            {
                // TransferCenterIP was set by MountHandler from the reply's dest_ip.
                LogHelper.LogInfo(String.Format("the transfer center ip is {0}", m_stateManager.TransferCenterIP));
                Boolean ret = m_transmitCenterComm.OpenComm(m_stateManager.TransferCenterIP);
                if (ret) break;
                Thread.Sleep(3000);
            }
            return m_transmitCenterComm.IsConnected();
        }

        /// <summary>
        /// A second call does nothing because the field is null after the first.
        /// </summary>
        private void UninitTransmitCenterCommunication()
        {
            if (m_transmitCenterComm != null)
            {
                m_transmitCenterComm.CloseComm();
                m_transmitCenterComm = null;
            }
        }

        /// <summary>
        /// Turns one heartbeat reply into a task status for BceThread. While the reply marks the
        /// task started or retry, the current step handler runs; a false return gives RETRY, with
        /// the step state set to ERR for SYNC and BOOT, whose handlers can restart, or FAILED for
        /// earlier steps. With neither flag set, the step and its state choose WAIT, RUNNING,
        /// PAUSE, SUCCESS or ERROR.
        /// </summary>
        private TaskStatus BceResponseHandler(HeartBeatResponseModel heartBeatResponse)
        {
            if (heartBeatResponse == null)
            {
                m_noResponseTimes++;
                LogHelper.ErrorInfo("Heart beat : response is null.");
                // The 101st consecutive null reply gives ERROR; with BceThread's one-second sleep
                // that is roughly 100 seconds plus call time.
                if (m_noResponseTimes > 100)
                {
                    return TaskStatus.ERROR;
                }
                return TaskStatus.RUNNING;
            }
            m_noResponseTimes = 0;

            // A true exit flag in the metadata is treated as the task no longer existing.
            if (heartBeatResponse.task_metadata.exit)
            {
                LogHelper.ErrorInfo("Heart beat : task does not exist");
                return TaskStatus.ERROR;
            }

            if (heartBeatResponse.task_metadata.started || heartBeatResponse.task_metadata.retry)
            {
                // OK has no handler, so it must be answered before the dictionary lookup.
                if (CurrentStep == SyncStep.OK)
                {
                    return TaskStatus.SUCCESS;
                }

                Boolean handlerRet = m_handlers[CurrentStep](heartBeatResponse);
                if (!handlerRet)
                {
                    if (CurrentStep == SyncStep.SYNC || CurrentStep == SyncStep.BOOT)
                    {
                        // The status string reaches the service with the next heartbeat.
                        m_heartBeat.task_info.status = "error";
                        CurrentStepState = SyncStepState.ERR;
                        LogHelper.LogInfo("task halt: retry after restoration");
                        return TaskStatus.RETRY;
                    }
                    else
                    {
                        m_heartBeat.task_info.status = "error";
                        CurrentStepState = SyncStepState.FAILED;
                        LogHelper.LogInfo("task failed: unable to retry.");
                        return TaskStatus.RETRY;
                    }
                }
                return TaskStatus.RUNNING;
            }
            else
            {
                // Neither started nor retry is set; a failed step reports PAUSE before the step is
                // looked at.
                if (CurrentStepState == SyncStepState.FAILED)
                {
                    return TaskStatus.PAUSE;
                }
                else if (CurrentStep == SyncStep.PREPARE)
                {
                    // PREPARE waits here until the service starts the task.
                    return TaskStatus.WAIT;
                }
                else if (CurrentStep == SyncStep.MOUNT)
                {
                    // The MOUNT worker keeps running even with the flags cleared.
                    return TaskStatus.RUNNING;
                }
                else if (CurrentStep == SyncStep.SYNC && CurrentStepState == SyncStepState.RUNNING)
                {
                    // A running SYNC is marked ERR so SyncHandler restarts it when the task is
                    // started again.
                    CurrentStepState = SyncStepState.ERR;
                    LogHelper.LogInfo("task halt.");
                    return TaskStatus.PAUSE;
                }
                else if (CurrentStep == SyncStep.SYNC && CurrentStepState == SyncStepState.ERR)
                {
                    return TaskStatus.PAUSE;
                }
                else if (CurrentStep == SyncStep.BOOT && CurrentStepState == SyncStepState.RUNNING)
                {
                    CurrentStepState = SyncStepState.ERR;
                    LogHelper.LogInfo("task halt.");
                    return TaskStatus.PAUSE;
                }
                else if (CurrentStep == SyncStep.BOOT && CurrentStepState == SyncStepState.ERR)
                {
                    return TaskStatus.PAUSE;
                }
                else if (CurrentStep == SyncStep.OK)
                {
                    return TaskStatus.SUCCESS;
                }
                else
                {
                    LogHelper.ErrorInfo("Heart beat : task started error.");
                    return TaskStatus.ERROR;
                }
            }
        }

        /// <summary>
        /// Runs on the first heartbeat that reports the task started: it records the task id,
        /// replaces the sub-task list with a single mount entry and moves to MOUNT, whose handler
        /// does the work on the next heartbeat. It never fails.
        /// </summary>
        private Boolean PrepareHandler(HeartBeatResponseModel heartBeatResponse)
        {
            m_syncContext.Post(m_setTextLogFunc, "接收到服务器命令，开始迁移任务...");
            m_syncContext.Post(m_setTextLogFunc, "等待服务器创建中转实例...");
            LogHelper.LogInfo("Prepare step.");

            m_heartBeat.task_info.status = "syncing";
            m_heartBeat.task_info.task_id = heartBeatResponse.task_metadata.id;
            m_heartBeat.task_info.sub_task.Clear();
            SubTask subTask = new SubTask();
            // Sub-task names are the lower-cased step names; the handlers find them again with a
            // case-insensitive compare.
            subTask.name = Enum.GetName(typeof(SyncStep), SyncStep.MOUNT).ToLower();
            subTask.start_time = DateTimeManager.GetCurrentTime();
            subTask.progress = 0.0;
            m_heartBeat.task_info.sub_task.Add(subTask);

            CurrentStep = SyncStep.MOUNT;
            CurrentStepState = SyncStepState.UNDISPOSED;

            m_syncContext.Post(m_setTextLogFunc, "服务器创建中转实例成功，开始连接中转实例...");

            return true;
        }

        /// <summary>
        /// On the first call it decides whether saved progress is kept, reads the transfer-center
        /// address and task detail, builds the disk and volume lists and starts MountThread; later
        /// calls wait for that thread's COMPLETED or FAILED.
        /// </summary>
        private Boolean MountHandler(HeartBeatResponseModel heartBeatResponse)
        {
            LogHelper.DebugInfo("Mount step.");
            SubTask subTask = m_heartBeat.task_info.sub_task.Find(
                delegate(SubTask task)
                {
                    if (String.Compare(task.name, Enum.GetName(typeof(SyncStep), SyncStep.MOUNT), true) == 0)
                    {
                        return true;
                    }
                    return false;
                });
            switch(CurrentStepState)
            {
                case SyncStepState.UNDISPOSED:
                    LogHelper.LogInfo("Mount UNDISPOSED.");

                    // Saved StateManager progress is kept only when the same task is coming back
                    // from PAUSE; any other case resets it.
                    if (m_stateManager.TaskId != heartBeatResponse.task_metadata.id || m_stateManager.TaskCurrentStatus != TaskStatus.PAUSE)
                    {
                        m_stateManager.Reset();
                    }

                    // Set before the checks below, so a false return leaves RUNNING until
                    // BceResponseHandler overwrites it with FAILED.
                    CurrentStepState = SyncStepState.RUNNING;

                    m_stateManager.TransferCenterIP = heartBeatResponse.task_metadata.dest_ip;
                    if (!String.IsNullOrEmpty(m_stateManager.TransferCenterIP))
                    {
                        m_stateManager.TaskId = heartBeatResponse.task_metadata.id;
                        m_stateManager.TaskCurrentStatus = TaskStatus.RUNNING;

                        TaskDetailResponseModel taskDetail = m_bceComm.GetTaskDetail(heartBeatResponse.task_metadata.id);
                        if (taskDetail != null)
                        {
                            // The lists must be built before MountThread starts, since it reads
                            // them.
                            this.UpdateTaskInfo(taskDetail);
                            StartMount();
                        }
                        else
                        {
                            LogHelper.ErrorInfo("taskDetail is null.");
                            m_syncContext.Post(m_setTextLogFunc, "迁移任务启动失败！");
                            return false;
                        }
                    }
                    else
                    {
                        LogHelper.ErrorInfo("TransferCenterIP is null.");
                        m_syncContext.Post(m_setTextLogFunc, "迁移任务启动失败！");
                        return false;
                    }
                    
                    break;
                case SyncStepState.RUNNING:
                    LogHelper.DebugInfo("Mount RUNNING.");
                    break;
                case SyncStepState.COMPLETED:
                    {
                        LogHelper.LogInfo("Mount COMPLETED.");
                        // The mount sub-task is closed and a sync sub-task opened; the service
                        // sees both with the next heartbeat.
                        subTask.end_time = DateTimeManager.GetCurrentTime();
                        subTask.progress = 1.0;

                        SubTask newSubTask = new SubTask();
                        newSubTask.name = Enum.GetName(typeof(SyncStep), SyncStep.SYNC).ToLower();
                        newSubTask.start_time = DateTimeManager.GetCurrentTime();
                        newSubTask.progress = 0.0;
                        m_heartBeat.task_info.sub_task.Add(newSubTask);

                        CurrentStep = SyncStep.SYNC;
                        CurrentStepState = SyncStepState.UNDISPOSED;

                        m_syncContext.Post(m_setTextLogFunc, "开始磁盘数据迁移...");
                        break;
                    }
                case SyncStepState.FAILED:
                    LogHelper.LogInfo("Mount FAILED.");
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Builds a text map from local drive-letter registry entries to destination volume paths
        /// as name,path; pairs. Only value names starting with \DosDevices\ whose binary data
        /// resolves to a task volume are included, so a matching \DosDevices\C: adds
        /// \DosDevices\C:, then its destination path, then ;. Returns an empty string when the key
        /// cannot be opened or nothing matches.
        /// </summary>
        private String GetMountedDevices()
        {
            String strMountedDevices = String.Empty;
            RegistryKey mountedKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\MountedDevices");
            if (mountedKey == null)
            {
                return strMountedDevices;
            }
            foreach (String subKeyName in mountedKey.GetValueNames())
            {
                if (!string.IsNullOrEmpty(subKeyName) && subKeyName.StartsWith("\\DosDevices\\"))
                {
                    Byte[] buffer = (Byte[])mountedKey.GetValue(subKeyName);
                    if (buffer.Length == 0)
                    {
                        continue;
                    }

                    String strDestVolumePathName  = RegBinaryToDestVolumePathName(buffer);
                    if (string.IsNullOrEmpty(strDestVolumePathName))
                    {
                        continue;
                    }
                    strMountedDevices = strMountedDevices + subKeyName + "," + strDestVolumePathName;
                    strMountedDevices += ";";
                }
            }
            mountedKey.Close();

            LogHelper.LogInfo(String.Format("mountedDevices {0}", strMountedDevices));
            return strMountedDevices;
        }

        /// <summary>
        /// Resolves one MountedDevices value to the destination path of a task volume, or null. A
        /// 12-byte value is read as a 4-byte disk signature followed by an 8-byte partition offset,
        /// and the volume at that offset on that disk is looked up. A 24-byte value starting with
        /// the ASCII text DMIO:ID: has its last 16 bytes read as a volume GUID. Any other length
        /// gives null.
        /// </summary>
        private String RegBinaryToDestVolumePathName(Byte[] value)
        {
            if (value.Length == 12)
            {
                UInt32 diskSignature = BitConverter.ToUInt32(value, 0);

                Disk disk = m_diskManager.GetDiskBySignature(diskSignature);
                if (disk != null)
                {
                    Int64 partitionOffset = BitConverter.ToInt64(value, 4);

                    Volume volume = m_diskManager.GetVolume(disk.diskNumber, partitionOffset);
                    if (volume != null)
                    {
                        TaskVolumeInfo modifyVolumeInfo = GetTaskVolumeByPathName(volume.VolumePathName);
                        if (modifyVolumeInfo != null)
                        {
                            return modifyVolumeInfo.destVolumePathName;
                        }
                    }
                }
            }
            else if (value.Length == 24)
            {
                // Only the first eight characters are tested, so the binary tail decoded with them
                // does not affect the match.
                String strValue = Encoding.ASCII.GetString(value);
                
                if (!string.IsNullOrEmpty(strValue)&& strValue.StartsWith("DMIO:ID:"))
                {
                    // Guid.ToString gives lower-case hex, and the lookup below compares with ==,
                    // so the source volume names must use the same case to match.
                    Guid volumeGuid = new Guid(value.Skip(8).ToArray());
                    String volumePathName = "\\\\?\\Volume{" + volumeGuid.ToString() + "}\\";

                    TaskVolumeInfo modifyVolumeInfo = GetTaskVolumeByPathName(volumePathName);
                    if (modifyVolumeInfo != null)
                    {
                        return modifyVolumeInfo.destVolumePathName;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search returning the first match, or null.
        /// </summary>
        private TaskDiskInfo GetTaskDiskByNumber(Int32 diskNumber)
        {
            foreach(TaskDiskInfo diskInfo in m_taskDiskInfoList)
            {
                if (diskInfo.sourceDiskNumber == diskNumber)
                {
                    return diskInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search by source path with a case-sensitive compare, returning the first match or
        /// null.
        /// </summary>
        private TaskVolumeInfo GetTaskVolumeByPathName(String volumePathName)
        {
            foreach(TaskVolumeInfo volumeInfo in m_taskVolumeInfoList)
            {
                if (volumeInfo.sourceVolumePathName == volumePathName)
                {
                    return volumeInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the disk and volume lists and m_totalSize from the service's task detail. For
        /// each mapped disk it picks the destination partition style and computes where each source
        /// volume extent will start on the destination, shifting or repacking extents when the
        /// style changes. A disk the disk manager cannot find is still added, without a partition
        /// style or volumes.
        /// </summary>
        private void UpdateTaskInfo(TaskDetailResponseModel taskDetail)
        {
            m_taskDiskInfoList.Clear();
            m_taskVolumeInfoList.Clear();
            m_totalSize = 0;
            foreach (Disk_Map diskMap in taskDetail.task.desVolumeInfo)
            {
                TaskDiskInfo diskInfo = new TaskDiskInfo();
                // The characters after the first five of device are parsed as the source disk
                // number; Convert.ToInt32 throws if they are not a decimal integer.
                diskInfo.sourceDiskNumber = Convert.ToInt32(diskMap.device.Substring(5));
                diskInfo.destDiskSerialNumber = diskMap.volume_id;
                diskInfo.destDiskSize = (Int64)diskMap.size;
                diskInfo.volumeNumber = 0;
                Disk disk = m_diskManager.GetDiskByNumber(diskInfo.sourceDiskNumber);
                if (disk != null)
                {
                    diskInfo.destPartitionStyle = disk.partitionStyle;
                    bool isMbrToGpt = false;
                    // An MBR source becomes GPT when the destination disk is larger than
                    // 2199023255552 bytes (2 TiB).
                    if (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_MBR && diskInfo.destDiskSize > 2199023255552L)
                    {
                        isMbrToGpt = true;
                        LogHelper.ErrorInfo(string.Format("change the disk {0} to GPT.", diskInfo.sourceDiskNumber));
                        diskInfo.destPartitionStyle = PARTITION_STYLE.PARTITION_STYLE_GPT;
                    }

                    bool isGptToMbr = false;
                    // A GPT source that is the system disk becomes MBR.
                    if (disk.partitionStyle == PARTITION_STYLE.PARTITION_STYLE_GPT && disk.diskNumber == m_diskManager.sysDiskNum)
                    {
                        isGptToMbr = true;
                        LogHelper.ErrorInfo(string.Format("change the disk {0} to MBR.", diskInfo.sourceDiskNumber));
                        diskInfo.destPartitionStyle = PARTITION_STYLE.PARTITION_STYLE_MBR;
                    }

                    // End of the previously placed extent while repacking for GPT to MBR.
                    Int64 newPartitionStartingOffset = 0;

                    foreach (Partition partition in diskMap.partitions)
                    {
                        // Counts this disk's partitions from 1; MountThread uses the final count
                        // to decide whether an extended partition is needed.
                        diskInfo.volumeNumber++;
                        Volume volume = m_diskManager.GetVolume(partition.partition);

                        TaskVolumeInfo volumeInfo = new TaskVolumeInfo();
                        volumeInfo.sourceVolumePathName = volume.VolumePathName;
                        volumeInfo.destVolumeDiskExtents = new List<DEST_DISK_EXTENT>();
                        foreach (DISK_EXTENT diskExtent in volume.VolumeDiskExtents.Extents)
                        {
                            volumeInfo.destPartitionStyle = diskInfo.destPartitionStyle;
                            DEST_DISK_EXTENT destDiskExtent = new DEST_DISK_EXTENT();
                            destDiskExtent.destDiskSerialNumber = diskInfo.destDiskSerialNumber;
                            // Every extent moves up by 135266304 bytes, which is 1048576 +
                            // 134217728: the 1 MiB start plus the MSR that MountThread creates.
                            if (isMbrToGpt)
                            {
                                destDiskExtent.destStartingOffset = diskExtent.StartingOffset + 135266304L;
                            }
                            else if (isGptToMbr)
                            {
                                if (diskInfo.volumeNumber == 1)
                                {
                                    destDiskExtent.destStartingOffset = 1048576L;
                                }
                                else if (diskInfo.volumeNumber == 2 || diskInfo.volumeNumber == 3)
                                {
                                    destDiskExtent.destStartingOffset = newPartitionStartingOffset;
                                }
                                else
                                {
                                    if (diskInfo.volumeNumber==4)
                                    {
                                        diskInfo.extendedPartitionStartingOffset = newPartitionStartingOffset;
                                    }
                                    destDiskExtent.destStartingOffset = newPartitionStartingOffset + 1048576L;
                                }
                                newPartitionStartingOffset = destDiskExtent.destStartingOffset + diskExtent.ExtentLength;
                            }
                            else
                            {
                                // Same style on both sides, so extents keep their source offsets.
                                destDiskExtent.destStartingOffset = diskExtent.StartingOffset;

                            }
                            destDiskExtent.destExtentLength = diskExtent.ExtentLength;
                            volumeInfo.destVolumeDiskExtents.Add(destDiskExtent);
                        }
                        // Only the first extent is counted. This matches MountThread, which
                        // creates single-extent volumes only, and ComputeProgress, which sums first
                        // extents.
                        m_totalSize += volumeInfo.destVolumeDiskExtents[0].destExtentLength;
                        m_taskVolumeInfoList.Add(volumeInfo);
                    }
                }
                else
                {
                    LogHelper.ErrorInfo(String.Format("failed to get disk {0}.", diskInfo.sourceDiskNumber));
                }
                m_taskDiskInfoList.Add(diskInfo);
            }
        }

        /// <summary>
        /// Starts SyncThread, reports progress while it runs, and on COMPLETED closes the sync
        /// sub-task, opens a boot one and moves to BOOT. In ERR it either resumes the same task
        /// from its saved point or, if the service now reports another task id, resets everything
        /// and goes back to PREPARE.
        /// </summary>
        private Boolean SyncHandler(HeartBeatResponseModel heartBeatResponse)
        {
            LogHelper.DebugInfo("Sync step.");
            SubTask subTask = m_heartBeat.task_info.sub_task.Find(
                delegate (SubTask task)
                {
                    if (String.Compare(task.name, Enum.GetName(typeof(SyncStep), SyncStep.SYNC), true) == 0)
                    {
                        return true;
                    }
                    return false;
                });
            switch (CurrentStepState)
            {
                case SyncStepState.UNDISPOSED:
                    LogHelper.LogInfo("Sync UNDISPOSED.");
                    // Set to RUNNING first so the next heartbeat does not start a second copy.
                    CurrentStepState = SyncStepState.RUNNING;
                    StartSync();
                    break;
                case SyncStepState.RUNNING:
                    LogHelper.DebugInfo("Sync RUNNING.");
                    // Progress is recomputed on each heartbeat from the resume volume and its
                    // offset.
                    subTask.progress = ComputeProgress();
                    break;
                case SyncStepState.ERR:
                    // A halted sync resumes only if the reply's task id matches the one saved when
                    // MOUNT began.
                    if (m_stateManager.TaskId != heartBeatResponse.task_metadata.id)
                    {
                        LogHelper.LogInfo(String.Format("current task id is {0}, the new task id from console is {1}.", m_stateManager.TaskId, heartBeatResponse.task_metadata.id));
                        m_stateManager.Reset();
                        m_syncContext.Post(m_setTextLogFunc, "检测到新的迁移任务，重新开始迁移...");
                        // The link is closed so the new task's MOUNT step reconnects, using the
                        // address from its own heartbeat reply.
                        this.UninitTransmitCenterCommunication();
                        CurrentStep = SyncStep.PREPARE;
                        CurrentStepState = SyncStepState.UNDISPOSED;
                        return true;
                    }
                    else
                    {
                        LogHelper.LogInfo("Sync HALT, task continue.");
                        CurrentStepState = SyncStepState.RUNNING;
                        m_stateManager.TaskCurrentStatus = TaskStatus.RUNNING;
                        m_heartBeat.task_info.status = "syncing";
                        m_syncContext.Post(m_setTextLogFunc, "继续磁盘数据迁移...");

                        StartSync();
                    }
                    
                    break;
                case SyncStepState.COMPLETED:
                    LogHelper.LogInfo("Sync COMPLETED.");
                    subTask.end_time = DateTimeManager.GetCurrentTime();
                    subTask.progress = 1.0;

                    SubTask newSubTask = new SubTask();
                    newSubTask.name = Enum.GetName(typeof(SyncStep), SyncStep.BOOT).ToLower();
                    newSubTask.start_time = DateTimeManager.GetCurrentTime();
                    newSubTask.progress = 0.0;
                    m_heartBeat.task_info.sub_task.Add(newSubTask);

                    CurrentStep = SyncStep.BOOT;
                    CurrentStepState = SyncStepState.UNDISPOSED;

                    m_syncContext.Post(m_setTextLogFunc, "磁盘数据迁移成功，开始进行系统配置...");

                    break;
                case SyncStepState.FAILED:
                    LogHelper.LogInfo("Sync FAILED.");
                    return false;
            }

            // Catches a FAILED that SyncThread wrote after the switch read the state, so the
            // failure reaches BceResponseHandler on this heartbeat.
            if (CurrentStepState == SyncStepState.FAILED)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Same pattern as SyncHandler for the BOOT step, except that ERR restarts BootThread with
        /// no task id check. On COMPLETED the heartbeat's task is marked finished with progress 1
        /// and an empty task id, and the step becomes OK, which BceResponseHandler reports as
        /// SUCCESS on the next heartbeat.
        /// </summary>
        private Boolean BootHandler(HeartBeatResponseModel heartBeatResponse)
        {
            LogHelper.DebugInfo("Boot Step.");
            SubTask subTask = m_heartBeat.task_info.sub_task.Find(
                delegate (SubTask task)
                {
                    if (String.Compare(task.name, Enum.GetName(typeof(SyncStep), SyncStep.BOOT), true) == 0)
                    {
                        return true;
                    }
                    return false;
                });
            switch (CurrentStepState)
            {
                case SyncStepState.UNDISPOSED:
                    LogHelper.LogInfo("Boot UNDISPOSED.");
                    // Set to RUNNING first so the next heartbeat does not start BootThread again.
                    CurrentStepState = SyncStepState.RUNNING;
                    StartBoot();

                    break;
                case SyncStepState.RUNNING:
                    LogHelper.DebugInfo("Boot RUNNING");
                    break;
                case SyncStepState.ERR:
                    LogHelper.LogInfo("Booting HALT，task continue.");
                    CurrentStepState = SyncStepState.RUNNING;
                    m_stateManager.TaskCurrentStatus = TaskStatus.RUNNING;
                    m_heartBeat.task_info.status = "syncing";
                    m_syncContext.Post(m_setTextLogFunc, "继续系统配置...");
                    StartBoot();
                    break;
                case SyncStepState.COMPLETED:
                    LogHelper.LogInfo("Boot COMPLETED");
                    subTask.end_time = DateTimeManager.GetCurrentTime();
                    subTask.progress = 1.0;

                    // These fields reach the service with the next heartbeat.
                    m_heartBeat.task_info.finished = true;
                    m_heartBeat.task_info.task_id = "";
                    m_heartBeat.task_info.progress = 1.0;

                    CurrentStep = SyncStep.OK;
                    break;
                case SyncStepState.FAILED:
                    LogHelper.LogInfo("Boot FAILED");
                    return false;
            }

            if (CurrentStepState == SyncStepState.FAILED)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads the local disk layout and turns the result into a UI message; it returns true only
        /// when the layout loaded and at least one disk and one volume were found. A dynamic system
        /// disk and a 32-bit system each get their own message and return false.
        /// </summary>
        private Boolean InitDiskInfo()
        {
            Boolean ret = false;
            InitDiskResult result = m_diskManager.InitDiskLayout();
            if (result == InitDiskResult.RESULT_SUCCESS)
            {
                if (m_diskManager.diskList.Count > 0 && m_diskManager.volumeList.Count > 0)
                {
                    ret = true;
                }
                else
                {
                    LogHelper.ErrorInfo("No disk info or no volume info.");
                    m_syncContext.Post(m_setTextLogFunc, "收集源端信息失败！");
                }
            }
            else if (result == InitDiskResult.RESULT_FAIL)
            {
                LogHelper.ErrorInfo("Failed to init disk layout.");
                m_syncContext.Post(m_setTextLogFunc, "收集源端信息失败！");
            }
            else if (result == InitDiskResult.RESULT_SYSTEM_DISK_DYNAMIC)
            {
                m_syncContext.Post(m_setTextLogFunc, "系统盘为动态盘，暂不支持迁移，请使用镜像导入的方式进行迁移。");
            }
            else if (result == InitDiskResult.RESULT_X86)
            {
                m_syncContext.Post(m_setTextLogFunc, "此系统为32位操作系统，暂不支持迁移，请使用镜像导入的方式进行迁移。");
            }
            return ret;
        }

        /// <summary>
        /// Fraction of bytes copied, rounded to two places: the first-extent lengths of all volumes
        /// before the current SourceVolume plus the offset reached inside it, over m_totalSize.
        /// With volumes of 40 and 60 GiB and the second at a 10 GiB offset, that is (40 + 10) / 100
        /// = 0.5. Before any resume volume is recorded it returns 0.
        /// </summary>
        private Double ComputeProgress()
        {
            if (String.IsNullOrEmpty(m_stateManager.SourceVolume))
            {
                return 0.0;
            }
            LogHelper.DebugInfo(String.Format("current volume {0}, offset {1}", m_stateManager.SourceVolume, m_stateManager.PartitionOffset));

            Int64 computeSize = 0;
            foreach (TaskVolumeInfo volumeInfo in m_taskVolumeInfoList)
            {
                if (m_stateManager.SourceVolume == volumeInfo.sourceVolumePathName)
                {
                    break;
                }
                computeSize += volumeInfo.destVolumeDiskExtents[0].destExtentLength;
            }
            computeSize += m_stateManager.PartitionOffset;
            return Math.Round((double)computeSize / m_totalSize, 2);
        }

        /// <summary>
        /// Signature of a step handler: it receives the heartbeat reply and returns false when its
        /// step has failed.
        /// </summary>
        private delegate Boolean HandlerDelegate(HeartBeatResponseModel heartBeatResponse);
    }
}
