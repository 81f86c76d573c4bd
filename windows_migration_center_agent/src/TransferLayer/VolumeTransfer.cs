/*
 * Copies one volume to a destination volume through the transmit center, reading from the volume's
 * shadow copy. CopyVolume opens the shadow, sends VolumeBegin, saves a bitmap file under the Log
 * folder, streams the data with DoCopy and finally sends VolumeEnd. DoCopy reads and writes from
 * the offset stored in the shared StateManager and updates it, so a paused task can resume where
 * it stopped. SetTransmitCenter must be called before CopyVolume, because every send goes through
 * that connection.
 */
using System;
using System.Runtime.InteropServices;
using Common.Log;
using windows_migration_center_agent.CommunicationLayer;
using Common;
using DiskUtility.DiskManager;
using System.IO;
using DiskUtility.Win32;
using Common.TransmitCenter;
using Common.State;


namespace windows_migration_center_agent.TransferLayer
{
    public class VolumeTransfer
    {
        /// <summary>
        /// Null until SetTransmitCenter is called; CopyVolume and DoCopy call it without checking.
        /// </summary>
        TransmitCenterComm m_transmitCenter;
        private StateManager m_stateManager;

        private string m_destVolumePathName;

        private Volume m_volume;

        #region public function

        /// <summary>
        /// Only stores the inputs and the StateManager singleton; no shadow or connection work
        /// happens here.
        /// </summary>
        public VolumeTransfer(Volume volume, string destVolumePathName)
        {
            m_stateManager = StateManager.GetInstance();

            m_destVolumePathName = destVolumePathName;
            m_volume = volume;
        }

        /// <summary>
        /// Returns false if the volume has no shadow name or id, if the shadow cannot be opened, if
        /// VolumeBegin fails, or if DoCopy fails. A pause or stop inside DoCopy still returns true.
        /// </summary>
        public bool CopyVolume()
        {
            bool ret = true;

            // The do/while(false) lets each failure break straight to the single return.
            do
            {
                //Create volume shadow
                if (m_volume.ShadowName != null && m_volume.ShadowId != null)
                {
                    // The shadow name and id are published to the shared state before the shadow
                    // is opened.
                    m_stateManager.VSSName = m_volume.ShadowName;
                    m_stateManager.VSSId = m_volume.ShadowId;
                    bool result = m_volume.OpenVolumeShadow();
                    if (!result)
                    {
                        ret = false;
                        LogHelper.ErrorInfo(string.Format("Open volume shadow failed for volume {0}.",
                                                           m_volume.VolumePathName));
                        break;
                    }
                    else
                    {
                        string subCmdResult;
                        // VolumeBegin carries the destination volume name and no data. If it
                        // fails, nothing is copied and no VolumeEnd is sent.
                        result = m_transmitCenter.SendCommand(TransmitSubCommand.VolumeBegin, 
                            m_destVolumePathName, 0, 0, 0, 0, 0, 0, null, out subCmdResult);

                        if (result)
                        {
                            // Drops the first four characters and the final one. For example, a
                            // name of the form \\?\Volume{x}\ gives Volume{x}, which becomes a
                            // file name under Log.
                            string volumeSubDir = m_volume.VolumePathName.Substring(4, m_volume.VolumePathName.Length - 5);
                            string bitmapFile = Path.Combine( PathManager.GetCurrentPath(),"Log", 
                                    volumeSubDir);
                            LogHelper.LogInfo(string.Format("bitmapFile={0}", bitmapFile)); 

                            m_volume.SaveBitmapFile(bitmapFile);

                            result = DoCopy();

                            if (!result)
                            {
                                LogHelper.ErrorInfo("Copy volume Failed.");
                                ret = false;
                            }
                            else
                            {
                                // The shadow is kept when the task was paused or the log is at
                                // debug level; a stopped task still deletes it.
                                if (m_stateManager.TaskCurrentStatus != TaskStatus.PAUSE
                                   && !LogHelper.IsDebugLevel())
                                {
                                    //Delete the shadow of volume only in the case of Migrate task is in progress or not debug mode(debug mode means current transfer is mock for pin or bitmap collect)
                                    m_volume.DeleteVolumeShadow();
                                }

                            }

                            // VolumeEnd is sent whenever VolumeBegin succeeded, even if DoCopy
                            // failed, and its result is ignored.
                            m_transmitCenter.SendCommand(TransmitSubCommand.VolumeEnd, "", 0, 0, 0, 0, 0, 0, null, out subCmdResult);
                        }
                        else
                        {
                            ret = false;
                        }

                    }
                }
                else
                {
                    ret = false;
                    LogHelper.ErrorInfo(string.Format("could not find the volume shadow for volume {0}.", 
                                                       m_volume.VolumePathName));

                }

            } while (false);

            return ret;

        }

         #endregion

        #region private function

        /// <summary>
        /// Copies the volume in chunks from StateManager.PartitionOffset to the end, writing each
        /// chunk at the same offset on the destination. It stops early and returns true on pause or
        /// stop, and returns false on a read error, short read or send failure.
        /// </summary>
        private bool DoCopy()
        {
            bool ret = true;

            long offset = m_stateManager.PartitionOffset;
            // The size is the volume's cluster count times cluster size, minus what was already
            // copied. For example, 1000 clusters of 4096 bytes with a saved offset of 1048576
            // leaves 4096000 - 1048576 = 3047424 bytes.
            long totalSize = m_volume.Clusters * m_volume.SizeOfCluster - offset;
            long destOffset = offset;

            // Chunks are 1 MiB, or one cluster if clusters are larger. The buffer is allocated
            // once at this size and reused for every chunk.
            uint sizeToRead = (uint)Math.Max(1024*1024, m_volume.SizeOfCluster);
            byte[] readData = new byte[sizeToRead];

            LogHelper.LogInfo(string.Format("SizeOfCluster={0}", m_volume.SizeOfCluster));
            LogHelper.LogInfo(string.Format("totalSize={0}", totalSize));

            do
            {
                 // The status is checked before each chunk. PartitionOffset still holds the last
                 // chunk that was started, so a resume repeats that chunk.
                 if (m_stateManager.TaskCurrentStatus == TaskStatus.PAUSE
                     || m_stateManager.TaskCurrentStatus == TaskStatus.Stopped)
                 {
                     break;
                 }

                // The last chunk shrinks to the remaining size. Continuing the example, 3047424
                // bytes is two full 1 MiB chunks plus a final 950272-byte chunk.
                if (totalSize < sizeToRead) 
                {
                    sizeToRead = (uint)totalSize;
                }

                // Areas the volume reports as not valid are skipped without reading or sending.
                // Both offsets still advance, so later data stays at matching positions.
                if (!m_volume.IsValidArea(offset,sizeToRead)) 
                {
                    destOffset += sizeToRead;
                    offset += sizeToRead;
                    totalSize -= sizeToRead;
                    continue;
                }


                m_volume.Seek(offset);
                // The offset is saved before the read, so a pause or failure after this point
                // makes the next run start again at this chunk.
                m_stateManager.PartitionOffset = offset;
                LogHelper.DebugInfo(
                    string.Format("Volume copy at offset={0},sizeToRead={1}", offset, sizeToRead)
                    );

                uint sizeRead = 0;
                bool result = m_volume.Read(readData, sizeToRead, out sizeRead);

                if (result)
                {
                    // A short read is treated as a failure rather than retried, because the
                    // destination offset must stay in step with the source.
                    if (sizeToRead != sizeRead)
                    {
                        LogHelper.ErrorInfo(
                            string.Format("Volume Read size is not correct, error={0}, sizeToRead = {1}, sizeReaded = {2}",
                                            Marshal.GetLastWin32Error(), sizeToRead, sizeRead)
                                           );
                        ret = false;
                        break;
                    }

                    string subCmdResult = string.Empty;
                    // Only sizeRead bytes of the shared buffer are sent. The buffer may be larger
                    // than the final chunk.
                    result = m_transmitCenter.SendCommand(TransmitSubCommand.VolumeData, m_destVolumePathName, 
                        (ulong)destOffset, 0, 0, 0, 0, sizeRead, readData, out subCmdResult);
                    if (!result)
                    {
                        LogHelper.ErrorInfo(
                            string.Format("Volume Write failed, error={0}",
                                             Marshal.GetLastWin32Error())
                                            );
                        ret = false;
                        break;
                    }

                    destOffset += sizeRead;
                    offset += sizeRead;
                    totalSize -= sizeRead;

                }
                else
                {
                    LogHelper.ErrorInfo(
                        string.Format("Volume Read failed, error={0}",
                        Marshal.GetLastWin32Error())
                        );
                    ret = false;
                    break;
                }

            } while (totalSize > 0);

            return ret;

        }
        #endregion

        /// <summary>
        /// Must be called before CopyVolume, and the connection should already be open, or
        /// SendCommand will return false.
        /// </summary>
        public void SetTransmitCenter(TransmitCenterComm transmitCenter)
        {
            m_transmitCenter = transmitCenter;
        }
    }
}
