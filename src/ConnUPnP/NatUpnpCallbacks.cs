/*
 * Implements the port-mapping actions of a UPnP NAT service on top of a local NAT table reached
 * through WinPkLib.NAT, and relays most actions to a next-hop router's UPnP service when ConnUPnP
 * reports one. Each action works locally first, then sends the same arguments upstream through
 * InvokeSync. A relay failure is logged and clears the cached next-hop service through
 * ConnUPnP.resetNextHopNatService, but it never fails the action itself. Successful local adds and
 * deletes keep the PortMappingNumberOfEntries state variable of the inherited service in step.
 * Lookups copy the TCP and UDP tables into fixed arrays and convert addresses with two private
 * helpers that pack dotted IPv4 text into the low 32 bits of a ulong.
 */
using System;
using System.Text;

namespace Ixledor.UPnp
{
    /// <summary>
    /// AutoDispatch exposes the public overrides to COM clients only through a late-bound IDispatch
    /// interface, so these actions can be called by name.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
    public class NatUpnpCallbacks : ConnUPnPService
    {

        /// <summary>
        /// The local result alone decides success: added becomes true only when the local NAT call
        /// succeeds. The upstream relay runs whatever the local result was, and a relay error
        /// cannot change added.
        /// </summary>
        public override void AddPortMapping(string NewRemoteHost, ushort NewExternalPort, string NewProtocol, ushort NewInternalPort, string NewInternalClient, bool NewEnabled, string NewPortMappingDescription, uint NewLeaseDuration)
        {
            // This starts false, so an unknown protocol or any exception in the outer try ends in
            // the exception below.
            bool added = false;
            try
            {
                ConnUPnPService.log.Info("NatUpnpCallbacks:AddPortMapping(" + NewRemoteHost + "," + NewExternalPort.ToString() + "," + NewProtocol + "," + NewInternalPort.ToString() + "," + NewInternalClient + "," + NewEnabled.ToString() + "," + NewPortMappingDescription + "," + NewLeaseDuration.ToString() + ")");
                // The protocol match ignores case, so "TCP" and "Tcp" both take this branch. A
                // null protocol throws here; the outer catch logs it and the method then reports
                // that no mapping was added.
                if ((NewProtocol.ToLower()).Equals("tcp"))
                {
                    System.Console.WriteLine("NatUpnpCallbacks:adding tcp entry");
                    if (WinPkLib.NAT.AddTcpPortMapping(NewRemoteHost, NewExternalPort, NewInternalPort, NewInternalClient, NewEnabled, NewLeaseDuration))
                    {
                        added = true;
                        ConnUPnPService.log.Info("NatUpnpCallbacks:added");
                        if (service != null)
                        {
                            ConnUPnPService.log.Info("NatUpnpCallbacks:setting num entries");
                            // The counter is read, cast to ushort, raised by one and written back.
                            // A value of 3 becomes 4. The counter is touched only after a local
                            // add succeeds.
                            service.SetStateVariable("PortMappingNumberOfEntries", (ushort)((ushort)service.GetStateVariable("PortMappingNumberOfEntries") + 1));
                        }
                    }
                }
                else if ((NewProtocol.ToLower()).Equals("udp"))
                {
                    ConnUPnPService.log.Info("NatUpnpCallbacks:adding udp entry");
                    if (WinPkLib.NAT.AddUdpPortMapping(NewRemoteHost, NewExternalPort, NewInternalPort, NewInternalClient, NewEnabled, NewLeaseDuration))
                    {
                        added = true;
                        ConnUPnPService.log.Info("NatUpnpCallbacks:added");
                        if (service != null)
                        {
                            ConnUPnPService.log.Info("NatUpnpCallbacks:setting num entries");
                            service.SetStateVariable("PortMappingNumberOfEntries", (ushort)((ushort)service.GetStateVariable("PortMappingNumberOfEntries") + 1));
                        }
                    }
                }
                // The inner try keeps a relay failure from reaching the outer catch, so an
                // upstream error only logs and resets the next-hop service.
                try //upnp to parent router
                {
                    if (ConnUPnP.getNextHopNatService() != null)
                    {
                        ConnUPnPService.log.Info("calling nexthop upnp AddPortMapping");
                        // The service is fetched a second time after the null check. The variable
                        // is the object that receives the call.
                        OpenSource.UPnP.UPnPService natService = ConnUPnP.getNextHopNatService();
                        OpenSource.UPnP.UPnPArgument[] inArg = new OpenSource.UPnP.UPnPArgument[]
                            { new OpenSource.UPnP.UPnPArgument("NewRemoteHost", NewRemoteHost),
                              new OpenSource.UPnP.UPnPArgument("NewExternalPort", NewExternalPort),
                              new OpenSource.UPnP.UPnPArgument("NewProtocol", NewProtocol),
                              new OpenSource.UPnP.UPnPArgument("NewInternalPort", NewInternalPort),
                              new OpenSource.UPnP.UPnPArgument("NewInternalClient", NewInternalClient),
                              new OpenSource.UPnP.UPnPArgument("NewEnabled", NewEnabled),
                              new OpenSource.UPnP.UPnPArgument("NewPortMappingDescription", NewPortMappingDescription),
                              new OpenSource.UPnP.UPnPArgument("NewLeaseDuration", NewLeaseDuration)
                            };
                        // The upstream call receives the caller's original arguments unchanged,
                        // including the protocol string in its original case.
                        natService.InvokeSync("AddPortMapping", inArg);
                    }
                    else
                    {
                        ConnUPnPService.log.Info("not nexthop upnp server");
                    }
                }
                catch (Exception e)
                {
                    log.Error(e.ToString());
                    // Clearing the cached next-hop service makes later calls skip the relay until
                    // ConnUPnP supplies a service again.
                    ConnUPnP.resetNextHopNatService();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.ToString());
            }

            // This check runs after both try blocks. An upstream success still ends in this
            // exception when the local add failed.
            if (!added)
            {
                throw new Exception("NatUpnpCallbacks:port mapping not added");
            }
        }

        /// <summary>
        /// Unlike AddPortMapping, this method throws no exception when the local delete fails. A
        /// null protocol is not caught here and reaches the caller before any relay.
        /// </summary>
        public override void DeletePortMapping(string NewRemoteHost, ushort NewExternalPort, string NewProtocol)
        {
            log.Info("NatUpnpCallbacks:DeletePortMapping(" + NewRemoteHost + "," + NewExternalPort.ToString() + "," + NewProtocol + ")");
            if ((NewProtocol.ToLower()).Equals("tcp"))
            {
                if (WinPkLib.NAT.DeleteTcpPortMapping(NewRemoteHost, NewExternalPort))
                {
                    ConnUPnPService.log.Info("deleted tcp port mapping\n");
                    if (service != null)
                    {
                        // The counter drops by one only when the local TCP delete reports success.
                        // A value of 4 becomes 3.
                        service.SetStateVariable("PortMappingNumberOfEntries", (ushort)((ushort)service.GetStateVariable("PortMappingNumberOfEntries") - 1));
                    }
                }
            }
            else if ((NewProtocol.ToLower()).Equals("udp"))
            {
                if (WinPkLib.NAT.DeleteUdpPortMapping(NewRemoteHost, NewExternalPort))
                {
                    ConnUPnPService.log.Info("deleted udp port mapping\n");
                    if (service != null)
                    {
                        // The counter update mirrors the TCP branch for a successful UDP delete.
                        service.SetStateVariable("PortMappingNumberOfEntries", (ushort)((ushort)service.GetStateVariable("PortMappingNumberOfEntries") - 1));
                    }
                }
            }

            // The relay runs even when the protocol matched neither branch or the local delete
            // failed.
            try //upnp to parent router
            {
                if (ConnUPnP.getNextHopNatService() != null)
                {
                    ConnUPnPService.log.Info("calling nexthop upnp DeletePortMapping");
                    OpenSource.UPnP.UPnPService natService = ConnUPnP.getNextHopNatService();
                    OpenSource.UPnP.UPnPArgument[] inArg = new OpenSource.UPnP.UPnPArgument[]
                            { new OpenSource.UPnP.UPnPArgument("NewRemoteHost", NewRemoteHost),
                              new OpenSource.UPnP.UPnPArgument("NewExternalPort", NewExternalPort),
                              new OpenSource.UPnP.UPnPArgument("NewProtocol", NewProtocol)
                            };
                    natService.InvokeSync("DeletePortMapping", inArg);
                }
                else
                {
                    ConnUPnPService.log.Info("not nexthop upnp server");
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                ConnUPnP.resetNextHopNatService();
            }
        }

        /// <summary>
        /// The local NAT address is filled first. When a next hop answers, its address replaces the
        /// local one. The final value is also stored in the ExternalIPAddress state variable.
        /// </summary>
        public override void GetExternalIPAddress(out string NewExternalIPAddress)
        {
            ConnUPnPService.log.Info("NatUpnpCallbacks:GetExternalIPAddress()");
            // The builder starts with capacity 20 and serves as the output buffer that
            // WinPkLib.NAT.GetExternalIPAddress writes the address text into.
            System.Text.StringBuilder extIP = new StringBuilder(20);
            WinPkLib.NAT.GetExternalIPAddress(extIP);
            NewExternalIPAddress = extIP.ToString();

            try //upnp to parent router
            {
                if (ConnUPnP.getNextHopNatService() != null)
                {
                    ConnUPnPService.log.Info("calling nexthop upnp GetExternalIPAddress");
                    OpenSource.UPnP.UPnPService natService = ConnUPnP.getNextHopNatService();
                    OpenSource.UPnP.UPnPArgument[] inArg = new OpenSource.UPnP.UPnPArgument[]
                            { new OpenSource.UPnP.UPnPArgument("NewExternalIPAddress", NewExternalIPAddress)
                            };
                    // The single argument carries the current local value into the call. After the
                    // call, its DataValue is read back as the upstream answer.
                    natService.InvokeSync("GetExternalIPAddress", inArg);
                    NewExternalIPAddress = (string)inArg[0].DataValue;
                }
                else
                {
                    ConnUPnPService.log.Info("not nexthop upnp server");
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                ConnUPnP.resetNextHopNatService();
            }

            // The state variable is set even when the relay failed, in which case it holds the
            // locally obtained address.
            if (service != null)
            {
                service.SetStateVariable("ExternalIPAddress", NewExternalIPAddress);
            }
        }

        /// <summary>
        /// Entries are indexed as one list: all TCP entries first, then all UDP entries. With 3 TCP
        /// and 2 UDP entries, index 2 is the last TCP entry, index 4 is UDP entry 1, and index 5
        /// goes to the base implementation. This lookup is never relayed upstream.
        /// </summary>
        public override void GetGenericPortMappingEntry(uint NewPortMappingIndex, out string NewRemoteHost, out ushort NewExternalPort, out string NewProtocol, out ushort NewInternalPort, out string NewInternalClient, out bool NewEnabled, out string NewPortMappingDescription, out uint NewLeaseDuration)
        {
            ConnUPnPService.log.Info("NatUpnpCallbacks::GetGenericPortMappingEntry(" + NewPortMappingIndex.ToString() + ")");
            // Both tables are copied into arrays of 65536 entries, one slot for every 16-bit port
            // value.
            WinPkLib.NAT.NatTableEntry[] natArrayTcp = new WinPkLib.NAT.NatTableEntry[65536];
            WinPkLib.NAT.NatTableEntry[] natArrayUdp = new WinPkLib.NAT.NatTableEntry[65536];
            try
            {
                int countTcp = WinPkLib.NAT.GetNATTableTcp(natArrayTcp);
                int countUdp = WinPkLib.NAT.GetNATTableUdp(natArrayUdp);
                // The comparison promotes the uint index and the int count to long, so the mixed
                // signedness does not wrap.
                if (NewPortMappingIndex < countTcp)
                {
                    // The destination fields of a table entry are reported as the remote host and
                    // external port. The source fields are reported as the internal client and
                    // port.
                    NewRemoteHost = UlongToIpString(natArrayTcp[NewPortMappingIndex].m_IpDst);
                    NewExternalPort = natArrayTcp[NewPortMappingIndex].m_portDst;
                    NewProtocol = "tcp";
                    NewInternalPort = natArrayTcp[NewPortMappingIndex].m_portSrc;
                    NewInternalClient = UlongToIpString(natArrayTcp[NewPortMappingIndex].m_IpSrc);
                    NewEnabled = true;
                    // The description, enabled flag and lease of 100000 are fixed values. The
                    // table supplies none of them.
                    NewPortMappingDescription = "Ixledor NAT Port Entry";
                    NewLeaseDuration = 100000;
                    return;
                }
                else if (NewPortMappingIndex < countTcp + countUdp)
                {
                    // UDP entries are reached by subtracting the TCP count from the combined
                    // index.
                    NewRemoteHost = UlongToIpString(natArrayUdp[NewPortMappingIndex - countTcp].m_IpDst);
                    NewExternalPort = natArrayUdp[NewPortMappingIndex - countTcp].m_portDst;
                    NewProtocol = "udp";
                    NewInternalPort = natArrayUdp[NewPortMappingIndex - countTcp].m_portSrc;
                    NewInternalClient = UlongToIpString(natArrayUdp[NewPortMappingIndex - countTcp].m_IpSrc);
                    NewEnabled = true;
                    NewPortMappingDescription = "Ixledor NAT Port Entry";
                    NewLeaseDuration = 100000;
                    return;
                }

            }
            catch (Exception e)
            {
                ConnUPnPService.log.Error(e.ToString());
            }

            // The base implementation is reached when the index is past both tables or when
            // reading a table threw. It assigns all outputs, as the out parameters require.
            base.GetGenericPortMappingEntry(NewPortMappingIndex, out NewRemoteHost, out NewExternalPort, out NewProtocol, out NewInternalPort, out NewInternalClient, out NewEnabled, out NewPortMappingDescription, out NewLeaseDuration);
        }

        /// <summary>
        /// A local match returns at once and is never relayed upstream. Without a local match, the
        /// base result is used and may then be replaced field by field by the next hop's answer.
        /// </summary>
        public override void GetSpecificPortMappingEntry(string NewRemoteHost, ushort NewExternalPort, string NewProtocol, out ushort NewInternalPort, out string NewInternalClient, out bool NewEnabled, out string NewPortMappingDescription, out uint NewLeaseDuration)
        {
            ConnUPnPService.log.Info("NatUpnpCallbacks::GetSpecificPortMappingEntry(" + NewRemoteHost + "," + NewExternalPort.ToString() + "," + NewProtocol + ")");
            WinPkLib.NAT.NatTableEntry[] natArray = new WinPkLib.NAT.NatTableEntry[65536];
            // Count stays 0 for a protocol other than tcp or udp, so the loop does nothing and the
            // method falls through to the base.
            int count = 0;
            try
            {
                if (NewProtocol.ToLower().Equals("tcp"))
                {
                    count = WinPkLib.NAT.GetNATTableTcp(natArray);
                }
                else if (NewProtocol.ToLower().Equals("udp"))
                {
                    count = WinPkLib.NAT.GetNATTableUdp(natArray);
                }

                // The remote host is converted once, before the loop, so each entry is compared as
                // a number. Text that does not split into four dotted parts becomes 0. A part that
                // is not a number throws, and the catch sends the call to the base.
                ulong ip = IpStringToUlong(NewRemoteHost);

                for (int i = 0; i < count; i++)
                {
                    ConnUPnPService.log.Info(string.Format("comparing {0}:{1} to {2}:{3}({4})",
                        natArray[i].m_IpDst, natArray[i].m_portDst, NewRemoteHost, NewExternalPort, ip));

                    // A match needs both the destination port and the destination address to be
                    // equal. The first match in table order wins.
                    if (natArray[i].m_portDst == NewExternalPort && natArray[i].m_IpDst == ip)
                    {
                        NewInternalPort = natArray[i].m_portSrc;
                        NewInternalClient = UlongToIpString(natArray[i].m_IpSrc);
                        NewEnabled = true;
                        NewPortMappingDescription = "Ixledor NAT Port Entry";
                        // A specific lookup reports a lease of 1, while the generic lookup reports
                        // 100000 for the same kind of entry.
                        NewLeaseDuration = 1;

                        return;
                    }
                }
            }
            catch (Exception e)
            {
                ConnUPnPService.log.Error(e.ToString());
            }

            // The base sets every output first, so all outputs hold values before they are copied
            // into the relay arguments.
            base.GetSpecificPortMappingEntry(NewRemoteHost, NewExternalPort, NewProtocol, out NewInternalPort, out NewInternalClient, out NewEnabled, out NewPortMappingDescription, out NewLeaseDuration);

            try //upnp to parent router
            {
                if (ConnUPnP.getNextHopNatService() != null)
                {
                    ConnUPnPService.log.Info("calling nexthop upnp GetSpecificPortMappingEntry");
                    OpenSource.UPnP.UPnPService natService = ConnUPnP.getNextHopNatService();
                    OpenSource.UPnP.UPnPArgument[] inArg = new OpenSource.UPnP.UPnPArgument[]
                            { new OpenSource.UPnP.UPnPArgument("NewRemoteHost", NewRemoteHost),
                              new OpenSource.UPnP.UPnPArgument("NewExternalPort", NewExternalPort),
                              new OpenSource.UPnP.UPnPArgument("NewProtocol", NewProtocol),
                              new OpenSource.UPnP.UPnPArgument("NewInternalPort", NewInternalPort),
                              new OpenSource.UPnP.UPnPArgument("NewInternalClient", NewInternalClient),
                              new OpenSource.UPnP.UPnPArgument("NewEnabled", NewEnabled),
                              new OpenSource.UPnP.UPnPArgument("NewPortMappingDescription", NewPortMappingDescription),
                              new OpenSource.UPnP.UPnPArgument("NewLeaseDuration", NewLeaseDuration)
                            };
                    // The upstream call receives the base results in positions 3 to 7, which are
                    // read back after the call as that router's answer.
                    natService.InvokeSync("GetSpecificPortMappingEntry", inArg);
                    // The casts assume the upstream reply keeps ushort, string, bool, string and
                    // uint in those positions. A cast that fails is caught below, like any other
                    // relay error.
                    NewInternalPort = (ushort)inArg[3].DataValue;
                    NewInternalClient = (string)inArg[4].DataValue;
                    NewEnabled = (bool)inArg[5].DataValue;
                    NewPortMappingDescription = (string)inArg[6].DataValue;
                    NewLeaseDuration = (uint)inArg[7].DataValue;
                }
                else
                {
                    ConnUPnPService.log.Info("not nexthop upnp server");
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
                ConnUPnP.resetNextHopNatService();
            }
        }

        private string UlongToIpString(ulong ip)
        {
            return (((ip >> 24) & 0xFF).ToString()) + "." + (((ip >> 16) & 0xFF).ToString()) + "." + (((ip >> 8) & 0xFF).ToString()) + "." + (((ip >> 0) & 0xFF).ToString());
        }

        private ulong IpStringToUlong(string ip)
        {
            // An input with more or fewer than four dot-separated parts gives 0 and does not
            // throw.
            string[] ipBytes = ip.Split('.');
            if (ipBytes.Length != 4)
                return 0;

            // Each part is parsed as an unsigned 16-bit number and shifted into place. The parts
            // "10", "0", "0" and "1" give 0x0A000001. Non-numeric text makes Convert.ToUInt16
            // throw.
            return ((UInt64)Convert.ToUInt16(ipBytes[0]) << 24) + ((UInt64)Convert.ToUInt16(ipBytes[1]) << 16) + ((UInt64)Convert.ToUInt16(ipBytes[2]) << 8) + (UInt64)(Convert.ToUInt16(ipBytes[3]));
        }

    }
}
