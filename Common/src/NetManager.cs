/*
 * Lists the machine's Ethernet adapters that are up and support IPv4. Each is returned as an
 * AdapterInfo with its MAC in colon-separated pairs and its first IPv4 unicast address. Other
 * interface types, such as wireless or loopback, are left out.
 */
using Common.Model;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Common
{
    /// <summary>
    /// Manage network operations.
    /// </summary>
    public class NetManager
    {
        /// <summary>
        /// Get all netword adapters.
        /// </summary>
        public static List<AdapterInfo> GetAdapters()
        {
            List<AdapterInfo> adapters = new List<AdapterInfo>();
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var i in interfaces)
            {
                // All three tests must hold, so an Ethernet adapter that is down is skipped even
                // if it has an address.
                if (i.Supports(NetworkInterfaceComponent.IPv4)
                    && i.NetworkInterfaceType == NetworkInterfaceType.Ethernet
                    && i.OperationalStatus == OperationalStatus.Up
                    )
                {
                    // enable only
                    var mac = i.GetPhysicalAddress();
                    // The split falls after every second character but not at the end, so
                    // "001122AABBCC" gives six pairs and the join gives "00:11:22:AA:BB:CC"; an
                    // empty address yields an empty string.
                    var strs = Regex.Split(mac.ToString(), @"(?<=\G.{2})(?!$)");
                    string macStr = string.Join(":", strs);
                    var props = i.GetIPProperties();
                    // An adapter with several IPv4 unicast addresses is listed with its first.
                    var ipv4 = props.UnicastAddresses.FirstOrDefault(c => c.Address.AddressFamily == AddressFamily.InterNetwork);
                    AdapterInfo info = new AdapterInfo
                    {
                        mac = macStr
                    };
                    // An adapter without IPv4 is still added, with ip left null.
                    if (ipv4 != null)
                    {
                        info.ip = ipv4.Address.ToString();
                    }
                    adapters.Add(info);
                }
            }
            return adapters;
        }
    }
}
