/*
 * Wraps a native transmit-center client so that volume data can be sent as fixed-layout command
 * packets. OpenComm connects to an IPv4 address and records the result in m_Connected. SendCommand
 * requires that flag, packs a SendDataCmdItem into unmanaged memory, sends it and then waits for
 * an acknowledgement from IsCompleted. Failed receives trigger reconnection and a resend, while a
 * failed send closes the connection.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using Common;
using Common.Log;
using Common.TransmitCenter;

namespace windows_migration_center_agent.CommunicationLayer
{
    /// <summary>
    /// Communication to Rest service
    /// </summary>
    public class TransmitCenterComm
    {
        /// <summary>
        /// Connection state read by SendCommand and CloseComm. It is cleared on a failed connect, a
        /// successful close, or a send failure.
        /// </summary>
        private bool m_Connected;
        private string m_ip;

        public TransmitCenterComm(string ip)
        {
            OpenComm(ip);
        }
        public TransmitCenterComm()
        {

        }
        /// <summary>
        /// The address is kept in m_ip so IsCompleted can reconnect to it later. IPAddress.Parse
        /// throws on malformed text, and the legacy Address property supports only IPv4.
        /// </summary>
        public bool OpenComm(string ip)
        {
            m_ip = ip;
            IPAddress addr = IPAddress.Parse(ip);
            int ret = Communication.ClientNetConnect((uint)addr.Address);
            if (ret != Communication.SUCCESS_NET)
            {
                LogHelper.ErrorInfo("Connect to Transmit Center Failed.");
                m_Connected = false;
            }
            else
            {
                m_Connected = true;
            }
            return m_Connected;
        }

        /// <summary>
        /// Returns true without calling the native exit when not connected. If the native exit
        /// fails, it returns false and m_Connected stays true.
        /// </summary>
        public bool CloseComm()
        {
            if (m_Connected) {
                int ret = Communication.ClientBasicNetExit();
                if (ret != Communication.SUCCESS_NET)
                {
                    LogHelper.ErrorInfo("Close the connect to Transmit Center Failed.");
                    return false;
                }
                m_Connected = false;
            }
            return true;
        }

        public bool IsConnected()
        {
            return m_Connected;
        }

        /// <summary>
        /// Builds a fixed-size, null-padded buffer. At most length-1 characters are copied, so at
        /// least one '\0' always ends it. For example, "abc" with length 64 gives 3 characters
        /// followed by 61 '\0', and a 70-character id keeps only its first 63.
        /// </summary>
        public char[] String2CharArray(string objId, int length = 64)
        {
            char[] charArray = new char[length];
            int i;

            for (i = 0; (i < objId.Length) && (i < length - 1); i++)
            {
                charArray[i] = objId[i];
            }

            for (; i < length; i++)
            {
                charArray[i] = '\0';
            }

            return charArray;
        }


        /// <summary>
        /// Returns false at once when not connected. Otherwise the packet is sent up to 50 times,
        /// as long as each send succeeds but no valid acknowledgement arrives. A true result means
        /// an acknowledgement came back, and its objId text is returned in result.
        /// </summary>
        public bool SendCommand(
                TransmitSubCommand subCmd, 
                string objId, 
                UInt64 offset,
                UInt64 length,
                UInt32 partitionStyle,  //SEE DRIVE_LAYOUT_INFORMATION_EX
                UInt32 partitionType,   //SEE PARTITION_INFORMATION_EX
                UInt32 bootIndicator,  //SEE PARTITION_INFORMATION_EX, Boot Indicator Verify( false: Real, true: Fake)
                UInt32 data_len ,      
                byte[] data ,   //if null, data = 0 
                out string result
          ) 
        {
            result = string.Empty;

            if (!m_Connected)
            {
                LogHelper.ErrorInfo("Unable to send command to transmit center.");
                return false;
            }

            SendDataCmdItem item = new SendDataCmdItem();

            // Every packet uses the DataCopy command; the subCmd argument only selects the step
            // within it.
            item.cmd = (byte)TransmitCommand.DataCopy;
            item.sub_cmd = (byte)subCmd;
            item.objId = String2CharArray(objId);
            item.offset = offset;
            item.length = length;
            item.partitionStyle = partitionStyle;
            item.partitionType = partitionType;
            item.bootIndicator = bootIndicator;
            item.data_len = data_len;
            // The packed length counts the payload plus the marshaled header size. For example, 1
            // MiB of data adds 1048576 to that header size.
            item.pack_len = data_len + (UInt32)Marshal.SizeOf(item);

            // When data_len is nonzero, data must hold at least that many bytes or Marshal.Copy
            // throws. When it is zero, data may be null and p_data keeps its default value.
            if (data_len !=0) {
                item.p_data = Marshal.AllocHGlobal((int)data_len);
                Marshal.Copy(data, 0, item.p_data, (int)data_len);
            }

            IntPtr pItem = Marshal.AllocHGlobal(Marshal.SizeOf(item));
            // Zeroed first: Mono copies an ANSI char array only up to its first '\0', which would
            // leave objId without an end.
            Marshal.Copy(new byte[Marshal.SizeOf(item)], 0, pItem, Marshal.SizeOf(item));
            Marshal.StructureToPtr(item, pItem, false);

            bool ret = false;
            // Each pass resends the same packet. A receive failure waits one second and retries,
            // so this loop alone waits up to about 50 seconds, plus any reconnect delays inside
            // IsCompleted.
            for (int i = 0; i < 50; i++)
            {
                int sendRet = Communication.ClientSendPacket(pItem);
                if (sendRet != Communication.SUCCESS_NET)
                {
                    // A send failure is not retried: both buffers are freed and the connection is
                    // closed, so later calls fail until OpenComm succeeds again.
                    Marshal.FreeHGlobal(item.p_data);
                    Marshal.FreeHGlobal(pItem);

                    LogHelper.ErrorInfo(string.Format("Send subcmd {0} failed.", subCmd)); 

                    CloseComm();
                    return false;
                }

                
                //swith to synchronous mode
                ret = IsCompleted(out result);
                if (!ret)
                {
                    LogHelper.ErrorInfo(
                        string.Format("Receive data from transmit center failed, error={0}, retry it.", Marshal.GetLastWin32Error())
                        ); 

                     Thread.Sleep(1000);
                }
                else
                {
                    LogHelper.DebugInfo("Receive data from transmit center succeed");
                    break;
                }
            }

            // Freeing a zero pointer is a no-op, so this also holds when no payload was allocated.
            Marshal.FreeHGlobal(item.p_data);
            Marshal.FreeHGlobal(pItem);

            return ret;
        }



         /// <summary>
         /// Reads one reply packet of up to 512 bytes. Only a DataCopy reply with sub-command None
         /// counts as completion, and its objId text is returned with trailing '\0' removed.
         /// </summary>
         private bool IsCompleted(out string result)
         {
             bool ret = false;
             result = string.Empty;

             int iPacketSize = 512;
             IntPtr pBuffer = Marshal.AllocHGlobal(iPacketSize);
             int iRecv = Communication.ClientRecivePacket(pBuffer, (uint)iPacketSize);

             if (iRecv != -1)
             {
                 SendDataCmdItem item = (SendDataCmdItem)Marshal.PtrToStructure(pBuffer, typeof(SendDataCmdItem));

                 // Any other command pair is logged and treated as not completed, so SendCommand
                 // will resend.
                 if (item.cmd == (byte)TransmitCommand.DataCopy && item.sub_cmd ==(byte)TransmitSubCommand.None)
                 {
                     ret = true;
                     result = new string(item.objId).TrimEnd(new char[] { '\0' });
                 }
                 else
                 {
                     LogHelper.ErrorInfo(
                         string.Format("Receive data from transmit item.cmd: {0}, item.sub_cmd：{1}, ret: {2}",
                                        item.cmd, item.sub_cmd, iRecv));
                 }


             }
             else
             {
                 // A -1 return is taken as a lost connection. The method tries up to 50
                 // close-and-reopen cycles, 3 seconds apart. It still returns false even when the
                 // reconnect succeeds, so the caller resends the packet on the new connection.
                 LogHelper.ErrorInfo("Receive data from transmit center failed, ret is -1, reconnet it.");

                 //The server may reboot or cloase connection, so we try reconnet it.
                 for (int i = 0; i < 50; i++)
                 {
                     CloseComm();
                     bool reconnected = OpenComm(m_ip);

                     if (reconnected)
                         break;
                     else
                         Thread.Sleep(3 * 1000);
                 }
             }

             // The receive buffer is freed on every path, whether or not the reply was accepted.
             Marshal.FreeHGlobal(pBuffer);

             return ret;
         }

    }
}
