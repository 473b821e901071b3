/*
 * Publishes a UPnP Internet gateway device tree whose WANIPConnection service hands its actions to
 * a callback object supplied by the caller, and separately locates a UPnP NAT gateway at a
 * configured next-hop address. Start builds the device tree once into static fields, then runs it
 * on port 5000 of the given interface. Stop halts the device but keeps the tree for reuse. All
 * state is static, so a process has one published device and one next-hop lookup.
 * getNextHopNatService and resetNextHopNatService start a throttled unicast search, and
 * deviceHandler stores the latest matching gateway service reported by the control point.
 */
using System;
using System.Net;
using OpenSource.UPnP;

namespace Ixledor.UPnp
{
    public class ConnUPnP
	{
        /// <summary>
        /// Passed as the lifetime argument to each CreateRootDevice call; 900 seconds is 15
        /// minutes.
        /// </summary>
        private static int CacheTime = 900; //Specifies the number of seconds the Advertisements will be valid.

        /// <summary>
        /// Root of the published tree: igdDevice holds wanDevice, which holds wanConnectionDevice,
        /// which carries wanConnectionService. A non-null igdDevice tells Start that the tree is
        /// already built.
        /// </summary>
        private static UPnPDevice igdDevice;
        private static UPnPDevice wanDevice;
        private static UPnPDevice wanConnectionDevice;
        private static UPnPService wanConnectionService;
        /// <summary>
        /// Address of the gateway to search for. Only Start sets it, and only when given a non-null
        /// address; while it is null, every next-hop search is skipped.
        /// </summary>
        private static string nextHopIpAddress;

        /// <summary>
        /// Written by deviceHandler when it accepts a gateway. nextHopNatDevice is kept so that a
        /// later match can dispose the previous device.
        /// </summary>
        private static UPnPService nextHopNatService = null;
        private static UPnPDevice nextHopNatDevice = null;
        /// <summary>
        /// Created on the first search and reused afterwards; each device it discovers is reported
        /// to deviceHandler.
        /// </summary>
        private static UPnPSmartControlPoint scp = null;
        /// <summary>
        /// Time of the last unicast search, used for the 30-minute throttle; MinValue lets the
        /// first search run at once.
        /// </summary>
        private static DateTime timeLastNextHopSearch = DateTime.MinValue;

        /// <summary>
        /// Console entry point: args[0] is the interface address, with loopback if absent, and
        /// args[1] is the next-hop gateway address, with none if absent. It runs until a line is
        /// read from the console, then stops the device; the bool returned by Start is not checked.
        /// </summary>
        static void Main(string[] args) 
        {
            // Sets up basic log4net logging for this assembly's repository before any device code
            // runs.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(ConnUPnP).Assembly));
            Start(args.Length > 0 ? args[0] : "127.0.0.1", new NatUpnpCallbacks(), args.Length > 1 ? args[1] : null);
            System.Console.ReadLine();
            Stop();
        }

        /// <summary>
        /// Stops the published device if one exists but leaves igdDevice set, so the next Start
        /// reuses the same tree and unique names instead of rebuilding them.
        /// </summary>
        public static void Stop()
        {
            if (igdDevice != null)
            {
                igdDevice.StopDevice();
            }
            // Resetting the timestamp lets the next search run without waiting out the 30-minute
            // throttle.
            timeLastNextHopSearch = DateTime.MinValue;
            GC.Collect();
        }


        /// <summary>
        /// Starts on loopback with a new default callback and discards the success flag.
        /// </summary>
        public static void Start()
        {
            Start("127.0.0.1");
        }

        /// <summary>
        /// Uses a new default ConnUPnPService as the callback.
        /// </summary>
        public static bool Start(string iface)
        {
            return Start(iface, new ConnUPnPService());
        }

        /// <summary>
        /// Uses the loopback interface with the given callback.
        /// </summary>
        public static bool Start(ConnUPnPService callback)
        {
            return Start("127.0.0.1", callback);
        }

        /// <summary>
        /// Passes no next-hop address, so any address stored by an earlier call is kept.
        /// </summary>
        public static bool Start(string iface, ConnUPnPService callback)
        {
            return Start(iface, callback, null);
        }
        
        /// <summary>
        /// Returns true once the device is started on iface, port 5000. On any exception it prints
        /// the error, clears igdDevice so the next call rebuilds the whole tree, and returns false.
        /// iface must parse as an IP address, otherwise IPAddress.Parse throws and the same failure
        /// path runs.
        /// </summary>
        public static bool Start(string iface, ConnUPnPService callback, String nexthopUpnpServerAddress)
        {
            try
            {
                // Stopping first turns a repeated Start into a restart on the new interface
                // instead of a second start of a running device.
                Stop();

                //Create UPnP spec compliant device.
                if (igdDevice == null)
                {
                    // The three devices share the same lifetime, version 1 and web root. Each gets
                    // a fresh GUID as its unique name, so the names change only when the tree is
                    // rebuilt.
                    igdDevice = UPnPDevice.CreateRootDevice(CacheTime, 1, "web\\");
                    igdDevice.Icon = null;
                    igdDevice.HasPresentation = false;
                    igdDevice.PresentationURL = "/";
                    igdDevice.FriendlyName = "Ixledor Internet Gateway Device";
                    igdDevice.Manufacturer = "Ixledor";
                    igdDevice.ManufacturerURL = "http://www.ixledor.example";
                    igdDevice.ModelName = "Ixledor Internet Gateway Device";
                    igdDevice.ModelDescription = "Ixledor Internet Gateway Device";
                    igdDevice.ModelURL = new System.Uri("http://www.ixledor.example");
                    igdDevice.ModelNumber = "NMDCNN-2.1";
                    igdDevice.StandardDeviceType = "InternetGatewayDevice";
                    igdDevice.UniqueDeviceName = System.Guid.NewGuid().ToString();

                    wanDevice = UPnPDevice.CreateRootDevice(CacheTime, 1, "web\\");
                    wanDevice.Icon = null;
                    wanDevice.HasPresentation = false;
                    wanDevice.PresentationURL = "/";
                    wanDevice.FriendlyName = "Ixledor WAN Device";
                    wanDevice.Manufacturer = "Ixledor";
                    wanDevice.ManufacturerURL = "http://www.ixledor.example";
                    wanDevice.ModelName = "Ixledor WAN Device";
                    wanDevice.ModelDescription = "Ixledor WAN Device";
                    wanDevice.ModelURL = new System.Uri("http://www.ixledor.example");
                    wanDevice.ModelNumber = "NMDCNN-2.1";
                    wanDevice.StandardDeviceType = "WANDevice";
                    wanDevice.UniqueDeviceName = System.Guid.NewGuid().ToString();

                    wanConnectionDevice = UPnPDevice.CreateRootDevice(CacheTime, 1, "web\\");
                    wanConnectionDevice.Icon = null;
                    wanConnectionDevice.HasPresentation = false;
                    wanConnectionDevice.PresentationURL = "/";
                    wanConnectionDevice.FriendlyName = "Ixledor WAN Connection Device";
                    wanConnectionDevice.Manufacturer = "Ixledor";
                    wanConnectionDevice.ManufacturerURL = "http://www.ixledor.example";
                    wanConnectionDevice.ModelName = "Ixledor WAN Connection Device";
                    wanConnectionDevice.ModelDescription = "Ixledor Connection WAN Device";
                    wanConnectionDevice.ModelURL = new System.Uri("http://www.ixledor.example");
                    wanConnectionDevice.ModelNumber = "NMDCNN-2.1";
                    wanConnectionDevice.StandardDeviceType = "WANConnectionDevice";
                    wanConnectionDevice.UniqueDeviceName = System.Guid.NewGuid().ToString();


                    //Now create the WANIPConnection service
                    wanConnectionService = new UPnPService(1, "urn:upnp-org:serviceId:WANIPConn1", "urn:schemas-upnp-org:service:WANIPConnection:1", true, callback);
                    // The callback is the service's handler object, passed as the last constructor
                    // argument, and it also receives a reference to the service it handles.
                    callback.setUPnPService(wanConnectionService);

                    //Add the actions

                    wanConnectionService.AddMethod("SetConnectionType");
                    // These action names, with SetConnectionType above, are looked up on the
                    // callback object given to the service, so that object must provide a method
                    // with each name.
                    wanConnectionService.AddMethod("GetConnectionTypeInfo");
                    wanConnectionService.AddMethod("RequestConnection");
                    wanConnectionService.AddMethod("ForceTermination");
                    wanConnectionService.AddMethod("GetStatusInfo");
                    wanConnectionService.AddMethod("GetNATRSIPStatus");
                    wanConnectionService.AddMethod("GetGenericPortMappingEntry");
                    wanConnectionService.AddMethod("GetSpecificPortMappingEntry");
                    wanConnectionService.AddMethod("AddPortMapping");
                    wanConnectionService.AddMethod("DeletePortMapping");
                    wanConnectionService.AddMethod("GetExternalIPAddress");


                    //Add the relative state variables
                    UPnPStateVariable ConnectionType = new UPnPStateVariable("ConnectionType", typeof(string), false);
                    // The third constructor argument marks a variable as evented. Only
                    // PossibleConnectionTypes, ConnectionStatus, LastConnectionError,
                    // ExternalIPAddress and PortMappingNumberOfEntries pass true.
                    ConnectionType.DefaultValue = "Unconfigured";
                    ConnectionType.Value = "Unconfigured";

                    UPnPStateVariable PossibleConnectionTypes = new UPnPStateVariable("PossibleConnectionTypes", typeof(string), true);
                    // Value lists, comma-separated, the same three types as the allowed strings
                    // set below.
                    PossibleConnectionTypes.Value = "Unconfigured,IP_Routed,IP_Bridged";
                    //"InternetGatewayDevice" devices MUST include
                    //the "Unconfigured", "IP_Routed", and
                    //"IP_Bridged" values for WANConnectionDevices in their
                    //PossibleConnectionTypes.
                    PossibleConnectionTypes.AllowedStringValues = new string[3] { "Unconfigured", "IP_Routed", "IP_Bridged" };

                    UPnPStateVariable ConnectionStatus = new UPnPStateVariable("ConnectionStatus", typeof(string), true);
                    ConnectionStatus.DefaultValue = "Unconfigured";
                    ConnectionStatus.Value = "Unconfigured";
                    // ConnectionStatus is limited to these seven states and starts, like
                    // ConnectionType, at Unconfigured.
                    ConnectionStatus.AllowedStringValues = new string[7] { "Unconfigured", "Connecting", "Authenticating", "PendingDisconnect", "Disconnecting", "Disconnected", "Connected" };

                    // A UInt32 counter with minimum 0 and step 1, starting at 0.
                    UPnPStateVariable Uptime = new UPnPStateVariable("Uptime", typeof(UInt32), false);
                    Uptime.DefaultValue = 0u;
                    Uptime.Value = 0u;
                    Uptime.Minimum = 0u;
                    Uptime.Step = 1u;

                    UPnPStateVariable RSIPAvailable = new UPnPStateVariable("RSIPAvailable", typeof(bool), false);
                    RSIPAvailable.DefaultValue = false;
                    RSIPAvailable.Value = false;

                    // NAT is reported as enabled and RSIP as unavailable from the start.
                    UPnPStateVariable NATEnabled = new UPnPStateVariable("NATEnabled", typeof(bool), false);
                    NATEnabled.DefaultValue = true;
                    NATEnabled.Value = true;

                    UPnPStateVariable LastConnectionError = new UPnPStateVariable("LastConnectionError", typeof(string), true);
                    LastConnectionError.DefaultValue = "ERROR_NONE";
                    LastConnectionError.Value = "ERROR_NONE";
                    // The 23 allowed error codes; ERROR_NONE is both the default and the initial
                    // value.
                    LastConnectionError.AllowedStringValues = new string[23] { "ERROR_NONE", "ERROR_ISP_TIME_OUT", "ERROR_COMMAND_ABORTED", "ERROR_NOT_ENABLED_FOR_INTERNET", "ERROR_BAD_PHONE_NUMBER", "ERROR_USER_DISCONNECT", "ERROR_ISP_DISCONNECT", "ERROR_IDLE_DISCONNECT", "ERROR_FORCED_DISCONNECT", "ERROR_SERVER_OUT_OF_RESOURCES", "ERROR_RESTRICTED_LOGON_HOURS", "ERROR_ACCOUNT_DISABLED", "ERROR_ACCOUNT_EXPIRED", "ERROR_PASSWORD_EXPIRED", "ERROR_AUTHENTICATION_FAILURE", "ERROR_NO_DIALTONE", "ERROR_NO_CARRIER", "ERROR_NO_ANSWER", "ERROR_LINE_BUSY", "ERROR_UNSUPPORTED_BITSPERSECOND", "ERROR_TOO_MANY_LINE_ERRORS", "ERROR_IP_CONFIGURATION", "ERROR_UNKNOWN" };

                    UPnPStateVariable ExternalIPAddress = new UPnPStateVariable("ExternalIPAddress", typeof(string), true);
                    ExternalIPAddress.Value = "";

                    // The variables from here to PortMappingLeaseDuration describe one mapping
                    // entry and supply the argument types for the mapping actions.
                    UPnPStateVariable RemoteHost = new UPnPStateVariable("RemoteHost", typeof(string), false);
                    RemoteHost.Value = "";

                    // Ports are ushort, so an external or internal port ranges from 0 to 65535.
                    UPnPStateVariable ExternalPort = new UPnPStateVariable("ExternalPort", typeof(ushort), false);
                    ExternalPort.Value = (ushort)0;

                    UPnPStateVariable InternalPort = new UPnPStateVariable("InternalPort", typeof(ushort), false);
                    InternalPort.Value = (ushort)0;

                    UPnPStateVariable PortMappingProtocol = new UPnPStateVariable("PortMappingProtocol", typeof(string), false);
                    // Protocol gets no initial value, only the TCP or UDP restriction.
                    PortMappingProtocol.AllowedStringValues = new string[2] { "TCP", "UDP" };

                    UPnPStateVariable InternalClient = new UPnPStateVariable("InternalClient", typeof(string), false);
                    InternalClient.Value = "";

                    UPnPStateVariable PortMappingDescription = new UPnPStateVariable("PortMappingDescription", typeof(string), false);
                    PortMappingDescription.Value = "";

                    UPnPStateVariable PortMappingEnabled = new UPnPStateVariable("PortMappingEnabled", typeof(bool), false);
                    PortMappingEnabled.Value = true;

                    // The lease duration is a UInt32 starting at 0.
                    UPnPStateVariable PortMappingLeaseDuration = new UPnPStateVariable("PortMappingLeaseDuration", typeof(UInt32), false);
                    PortMappingLeaseDuration.Value = 0u;

                    UPnPStateVariable PortMappingNumberOfEntries = new UPnPStateVariable("PortMappingNumberOfEntries", typeof(ushort), true);
                    PortMappingNumberOfEntries.Value = (ushort)0;

                    // AddAssociation ties a state variable to a named argument of an action, so
                    // that argument takes the variable's type and allowed values.
                    ConnectionType.AddAssociation("SetConnectionType", "NewConnectionType");
                    ConnectionType.AddAssociation("GetConnectionTypeInfo", "NewConnectionType");

                    PossibleConnectionTypes.AddAssociation("GetConnectionTypeInfo", "NewPossibleConnectionTypes");

                    ConnectionStatus.AddAssociation("GetStatusInfo", "NewConnectionStatus");

                    LastConnectionError.AddAssociation("GetStatusInfo", "NewLastConnectionError");

                    Uptime.AddAssociation("GetStatusInfo", "NewUptime");

                    RSIPAvailable.AddAssociation("GetNATRSIPStatus", "NewRSIPAvailable");

                    NATEnabled.AddAssociation("GetNATRSIPStatus", "NewNATEnabled");

                    // The index argument takes its type from PortMappingNumberOfEntries, so
                    // NewPortMappingIndex is a ushort.
                    PortMappingNumberOfEntries.AddAssociation("GetGenericPortMappingEntry", "NewPortMappingIndex");
                    RemoteHost.AddAssociation("GetGenericPortMappingEntry", "NewRemoteHost");
                    ExternalPort.AddAssociation("GetGenericPortMappingEntry", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("GetGenericPortMappingEntry", "NewProtocol");
                    InternalPort.AddAssociation("GetGenericPortMappingEntry", "NewInternalPort");
                    InternalClient.AddAssociation("GetGenericPortMappingEntry", "NewInternalClient");
                    PortMappingEnabled.AddAssociation("GetGenericPortMappingEntry", "NewEnabled");
                    PortMappingDescription.AddAssociation("GetGenericPortMappingEntry", "NewPortMappingDescription");
                    PortMappingLeaseDuration.AddAssociation("GetGenericPortMappingEntry", "NewLeaseDuration");

                    // GetSpecificPortMappingEntry and AddPortMapping use the same eight variables
                    // as the generic lookup.
                    RemoteHost.AddAssociation("GetSpecificPortMappingEntry", "NewRemoteHost");
                    ExternalPort.AddAssociation("GetSpecificPortMappingEntry", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("GetSpecificPortMappingEntry", "NewProtocol");
                    InternalPort.AddAssociation("GetSpecificPortMappingEntry", "NewInternalPort");
                    InternalClient.AddAssociation("GetSpecificPortMappingEntry", "NewInternalClient");
                    PortMappingEnabled.AddAssociation("GetSpecificPortMappingEntry", "NewEnabled");
                    PortMappingDescription.AddAssociation("GetSpecificPortMappingEntry", "NewPortMappingDescription");
                    PortMappingLeaseDuration.AddAssociation("GetSpecificPortMappingEntry", "NewLeaseDuration");

                    RemoteHost.AddAssociation("AddPortMapping", "NewRemoteHost");
                    ExternalPort.AddAssociation("AddPortMapping", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("AddPortMapping", "NewProtocol");
                    InternalPort.AddAssociation("AddPortMapping", "NewInternalPort");
                    InternalClient.AddAssociation("AddPortMapping", "NewInternalClient");
                    PortMappingEnabled.AddAssociation("AddPortMapping", "NewEnabled");
                    PortMappingDescription.AddAssociation("AddPortMapping", "NewPortMappingDescription");
                    PortMappingLeaseDuration.AddAssociation("AddPortMapping", "NewLeaseDuration");

                    // DeletePortMapping takes only the remote host, external port and protocol,
                    // the three values that identify a mapping.
                    RemoteHost.AddAssociation("DeletePortMapping", "NewRemoteHost");
                    ExternalPort.AddAssociation("DeletePortMapping", "NewExternalPort");
                    PortMappingProtocol.AddAssociation("DeletePortMapping", "NewProtocol");

                    ExternalIPAddress.AddAssociation("GetExternalIPAddress", "NewExternalIPAddress");


                    //AddStateVariable must be the last method executed, because if its implementation
                    //it will also remove the declared unnecessary parameters that will be wrong if not varaibles
                    //have been previously defined
                    wanConnectionService.AddStateVariable(ConnectionType);
                    wanConnectionService.AddStateVariable(PossibleConnectionTypes);
                    wanConnectionService.AddStateVariable(ConnectionStatus);
                    wanConnectionService.AddStateVariable(Uptime);
                    wanConnectionService.AddStateVariable(RSIPAvailable);
                    wanConnectionService.AddStateVariable(NATEnabled);
                    wanConnectionService.AddStateVariable(LastConnectionError);
                    wanConnectionService.AddStateVariable(ExternalIPAddress);
                    wanConnectionService.AddStateVariable(RemoteHost);
                    wanConnectionService.AddStateVariable(ExternalPort);
                    wanConnectionService.AddStateVariable(InternalPort);
                    wanConnectionService.AddStateVariable(PortMappingProtocol);
                    wanConnectionService.AddStateVariable(InternalClient);
                    wanConnectionService.AddStateVariable(PortMappingDescription);
                    wanConnectionService.AddStateVariable(PortMappingEnabled);
                    wanConnectionService.AddStateVariable(PortMappingLeaseDuration);
                    wanConnectionService.AddStateVariable(PortMappingNumberOfEntries);

                    // Nesting runs bottom-up: the service goes into the connection device, that
                    // device into the WAN device, and the WAN device into the root, so starting
                    // igdDevice publishes the whole tree.
                    wanConnectionDevice.AddService(wanConnectionService);
                    wanDevice.AddDevice(wanConnectionDevice);
                    igdDevice.AddDevice(wanDevice);


                }

                System.Console.WriteLine("starting device");
                // Reached on every Start, including restarts that skip the build above.
                igdDevice.StartDevice(new IPEndPoint(System.Net.IPAddress.Parse(iface), 5000));

                if (nexthopUpnpServerAddress != null)
                {
                    nextHopIpAddress = nexthopUpnpServerAddress;
                }


                return true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
                // Clearing igdDevice makes the next Start rebuild the tree with new unique names.
                igdDevice = null;
                return false;
            }
        }
        /// <summary>
        /// Send a search for upnp nat gateways
        /// </summary>
        private static void startSearchForNextHopUpnp()
        {
            // Runs only when a next-hop address is known and more than 30 minutes have passed
            // since the last search. For example, a call 20 minutes after a search does nothing,
            // while the first call after Start or Stop proceeds because the timestamp is MinValue.
            if (nextHopIpAddress != null && DateTime.Now.Subtract(timeLastNextHopSearch) > new System.TimeSpan(0, 30, 0))
            {
                System.Console.WriteLine("startSearchForNextHopUpnp:start");
                //  look for a upnp device with the published nat device address
                if (scp == null)
                {
                    // The control point is created once and sends every device it discovers to
                    // deviceHandler.
                    scp = new UPnPSmartControlPoint(deviceHandler);

                }
                // Searches only the next-hop address instead of multicasting. IPAddress.Parse
                // throws on a malformed address and leaves the timestamp unchanged, so the next
                // call tries again.
                scp.UnicastSearch(System.Net.IPAddress.Parse(nextHopIpAddress));
                System.Console.WriteLine("startSearchForNextHopUpnp:end");
                // Stamped only after the search is sent, so the throttle counts from the last
                // search that went out.
                timeLastNextHopSearch = DateTime.Now;
            }
        }

        /// <summary>
        /// Called when the scp finds a upnp device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="device"></param>
        private static void deviceHandler(UPnPSmartControlPoint sender, UPnPDevice device)
        {
            // Keeps a device only if it is an Internet gateway device, its location URL points at
            // the next-hop address, and it or a nested device offers WANIPConnection:1. Every
            // other device is disposed through the control point.
            bool deviceAccepted = false;
            if (device.DeviceURN.IndexOf("InternetGatewayDevice") > -1)
            {
                System.Console.WriteLine("looking at igd on " + device.LocationURL + ", comparing with //" + nextHopIpAddress + ":");
                // The colon anchors the host match. With a next hop of x.y.z.1, a location on
                // x.y.z.12 fails, because the 1 is followed by 2 and not by a colon.
                if (device.LocationURL.IndexOf("//" + nextHopIpAddress + ":") > -1)
                {
                    UPnPService wanService = findServiceUnderDevice(device, "urn:schemas-upnp-org:service:WANIPConnection:1");
                    if (wanService != null)
                    {
                        System.Console.WriteLine("have nat service on " + device.LocationURL);
                        // A newer match replaces the stored one, and the previous device is
                        // disposed first, so only one gateway is held.
                        if (nextHopNatDevice != null)
                        {
                            scp.ForceDisposeDevice(nextHopNatDevice);
                        }

                        nextHopNatService = wanService;
                        nextHopNatDevice = device;
                        deviceAccepted = true;
                    }
                }
            }
            if (!deviceAccepted)
            {
                // Rejected devices are disposed through the control point instead of being kept.
                scp.ForceDisposeDevice(device);
            }
        }


        /// <summary>
        /// Find a service under a device or it's descendents devices
        /// </summary>
        /// <param name="device"></param>
        /// <param name="serviceUrn"></param>
        /// <returns>service getting the first service with the specified interface, or null if one is not found</returns>
        private static UPnPService findServiceUnderDevice(UPnPDevice device, string serviceUrn)
        {

            // Depth-first search. The loop returns on the first of the device's own matching
            // services, so an empty array falls through to the embedded devices, which are
            // searched in order and recursively.
            UPnPService[] services = device.GetServices(serviceUrn);
            foreach (UPnPService service in services)
            {
                return service;
            }

            foreach (UPnPDevice embeddedDevice in device.EmbeddedDevices)
            {
                UPnPService ret = findServiceUnderDevice(embeddedDevice, serviceUrn);
                if (ret != null)
                {
                    return ret;
                }
            }
            // Null when neither this device nor any descendant offers the URN.
            return null;
        }


        /// <summary>
        /// Get the next hop nat service that we found, otherwise return null
        /// </summary>
        /// <returns></returns>
        public static UPnPService getNextHopNatService()
        {

            // A search starts only while no service is stored. The field is returned at once and
            // filled only when deviceHandler accepts a device, so this call can return null even
            // right after a search is sent.
            if (nextHopNatService == null)
            {
                startSearchForNextHopUpnp();
            }

            return nextHopNatService;
        }

        /// <summary>
        /// Get rid of the current next hop service and kick off another search
        /// </summary>
        public static void resetNextHopNatService()
        {
            // Disposes and clears the stored service. nextHopNatDevice is left as is and is
            // disposed when deviceHandler accepts a replacement.
            if (nextHopNatService != null)
            {
                nextHopNatService.Dispose();
            }
            nextHopNatService = null;
            // The new search is still throttled, so a reset within 30 minutes of the last search
            // sends nothing, and getNextHopNatService keeps returning null until a later search
            // succeeds.
            startSearchForNextHopUpnp();
        }
    }
}
