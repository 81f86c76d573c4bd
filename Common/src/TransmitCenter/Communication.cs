/*
 * Declares the native entry points of NetworkDLL.dll for the client side of the transfer link:
 * connect, set or read the port, send and receive packets, and shut down. SUCCESS_NET holds zero,
 * the value for comparing their int results.
 */
using System;
using System.Runtime.InteropServices;
using Common.Log;


namespace Common.TransmitCenter
{
    public class Communication
    {
        public const int SUCCESS_NET = 0;

        /// <summary>
        /// The server address is passed as a 32-bit unsigned integer, not as text.
        /// </summary>
        [DllImport("NetworkDLL.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static int ClientNetConnect(UInt32 u32_server_ip);

        [DllImport("NetworkDLL.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static Int32 ClientSendPacket(IntPtr p_data_cmd_item);

        [DllImport("NetworkDLL.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static int ClientRecivePacket(IntPtr recv_buff, UInt32 buffer_size);

        [DllImport("NetworkDLL.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static UInt32 ClientGetConnectPort();
        

        [DllImport("NetworkDLL.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static int ClientSetConnectPort(UInt32 connect_port);

        [DllImport("NetworkDLL.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public extern static int ClientBasicNetExit();
    }
}
