/*
 * Maps well-known IPv4 multicast group addresses to their Ethernet MAC and a readable description,
 * so that a MAC seen on the wire can be turned back into the groups it may stand for. A static
 * constructor fills one shared list once, before either lookup first runs. After that the list is
 * only read. One lookup filters the list by MAC equality and the other projects every entry's MAC.
 * Both return fresh lists in the order the entries were added. Each entry's MAC is computed by
 * StaticUtils.GetMulticastMac from the same IP, so any change to that mapping changes what both
 * lookups see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace NVXTool
{
    /// <summary>
    /// Static class used to identify well-known multicast addresses
    /// </summary>
    static class WellKnownMulticast
    {
        /// <summary>
        /// Each tuple holds the group IP (Item1), the MAC derived from it (Item2) and a description
        /// (Item3). Only the static constructor writes to this list. Both public methods just
        /// enumerate it, so it has no locking.
        /// </summary>
        private static List<Tuple<IPAddress, PhysicalAddress, string>> WellKnownMulticastList;

        // Using: http://en.wikipedia.org/wiki/Multicast_address
        static WellKnownMulticast()
        {
            // Runs once, before the class is first used. If any Parse or GetMulticastMac call
            // below throws, the type fails to initialize, and every later call into the class
            // throws TypeInitializationException.
            WellKnownMulticastList = new List<Tuple<IPAddress, PhysicalAddress, string>>();

            // Each entry parses the same IP literal twice: once to store as Item1 and once to feed
            // GetMulticastMac. The stored IP and its MAC therefore come from identical text. A new
            // entry must follow this pattern, or the two values could drift apart.
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.0"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.0")), "Base Address (reserved)"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.1"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.1")), "The 'All Hosts' multicast group addresses all hosts on the same network segment."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.2"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.2")), "The 'All Routers' multicast group addresses all routers on the same network segment."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.4"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.4")), "This address is used in the Distance Vector Multicast Routing Protocol (DVMRP) to address multicast routers."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.5"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.5")), "The Open Shortest Path First (OSPF) 'All OSPF Routers' address is used to send Hello packets to all OSPF routers on a network segment."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.6"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.6")), "The OSPF 'All Designated Routers' \"(DR)\" address is used to send OSPF routing information to designated routers on a network segment."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.9"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.9")), "The Routing Information Protocol (RIP) version 2 group address is used to send routing information to all RIP2-aware routers on a network segment."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.10"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.10")), "The Enhanced Interior Gateway Routing Protocol (EIGRP) group address is used to send routing information to all EIGRP routers on a network segment."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.13"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.13")), "Protocol Independent Multicast (PIM) Version 2"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.18"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.18")), "Virtual Router Redundancy Protocol (VRRP)"));
            // These three consecutive addresses share one description but stay separate entries,
            // each with its own derived MAC. GetMacList yields one MAC for each of them.
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.19"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.19")), "IS-IS over IP"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.20"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.20")), "IS-IS over IP"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.21"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.21")), "IS-IS over IP"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.22"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.22")), "Internet Group Management Protocol (IGMP) version 3"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.102"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.102")), "Hot Standby Router Protocol version 2 (HSRPv2) / Gateway Load Balancing Protocol (GLBP)"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.107"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.107")), "Precision Time Protocol (PTP) version 2 peer delay measurement messaging"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.251"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.251")), "Multicast DNS (mDNS) address"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.252"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.252")), "Link-local Multicast Name Resolution (LLMNR) address"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.0.253"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.0.253")), "Teredo tunneling client discovery address"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.1"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.1")), "Network Time Protocol clients listen on this address for protocol messages when operating in multicast mode."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.22"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.22")), "Service Location Protocol version 1 general"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.35"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.35")), "Service Location Protocol version 1 directory agent"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.39"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.39")), "The Cisco multicast router 'AUTO-RP-ANNOUNCE' address is used by RP mapping agents to listen for candidate announcements."));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.40"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.40")), "The Cisco multicast router 'AUTO-RP-DISCOVERY' address is the destination address for messages from the RP mapping agent to discover candidates"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.41"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.41")), "H.323 Gatekeeper discovery address"));
            // These four PTP addresses are also separate entries. Their order here is the order in
            // which GetFromMac and GetMacList return them.
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.129"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.129")), "Precision Time Protocol (PTP) version 1/2 messages (Sync, Announce, etc.) except peer delay measurement"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.130"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.130")), "Precision Time Protocol (PTP) version 1 messages (Sync, Announce, etc.) except peer delay measurement"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.131"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.131")), "Precision Time Protocol (PTP) version 1 messages (Sync, Announce, etc.) except peer delay measurement"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("224.0.1.132"), StaticUtils.GetMulticastMac(IPAddress.Parse("224.0.1.132")), "Precision Time Protocol (PTP) version 1 messages (Sync, Announce, etc.) except peer delay measurement"));
            // The last two entries lie outside 224.0.x.x. Their MAC still comes from the same
            // helper, so no special case is needed here.
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("239.255.255.250"), StaticUtils.GetMulticastMac(IPAddress.Parse("239.255.255.250")), "Simple Service Discovery Protocol address"));
            WellKnownMulticastList.Add(Tuple.Create<IPAddress, PhysicalAddress, string>(IPAddress.Parse("239.255.255.253"), StaticUtils.GetMulticastMac(IPAddress.Parse("239.255.255.253")), "Service Location Protocol version 2 address"));
        }


        /// <summary>
        /// Enumerate known multicast Mac addresses
        /// </summary>
        /// <param name="Mac">Mac Address</param>
        /// <returns>Multicast Data</returns>
        public static IEnumerable<Tuple<IPAddress, PhysicalAddress, string>> GetFromMac(PhysicalAddress Mac)
        {
            // A new list is built on each call, so callers can keep or modify the result without
            // touching the shared table.
            List<Tuple<IPAddress, PhysicalAddress, string>> data = new List<Tuple<IPAddress, PhysicalAddress, string>>();

            // Scans every entry with no early exit, because several entries can carry equal MACs
            // if GetMulticastMac maps their IPs to the same value.
            foreach (Tuple<IPAddress, PhysicalAddress, string> e in WellKnownMulticastList)
            {
                if (Mac.Equals(e.Item2))
                {
                    // The whole tuple is added, so callers get the IP and description alongside
                    // the matching MAC.
                    data.Add(e);
                }
            }

            // The return type is IEnumerable, but the list is already fully built, so enumerating
            // it more than once does not rescan the table.
            return (data);
        }

        /// <summary>
        /// Enumerate well known multicast Mac addresses
        /// </summary>
        /// <returns>Multicast Macs</returns>
        public static IEnumerable<PhysicalAddress> GetMacList()
        {
            // Receives one MAC per table entry, in insertion order.
            List<PhysicalAddress> data = new List<PhysicalAddress>();

            foreach (Tuple<IPAddress, PhysicalAddress, string> e in WellKnownMulticastList)
            {
                // Nothing is de-duplicated: if two entries carry equal MACs, that MAC appears
                // twice in the result.
                data.Add(e.Item2);
            }

            // Always holds exactly as many items as the table has entries, which is 31 with the
            // entries added above.
            return (data);
        }
    }
}
