/*
 * Serves UPnP WAN connection actions by reading and writing state variables on an OpenSource.UPnP
 * service object. setUPnPService must bind that object first; until then, methods that use it skip
 * it and return fixed defaults. ConnectionStatus acts as a small state machine: SetConnectionType
 * moves it from Unconfigured to Disconnected, and after that RequestConnection and
 * ForceTermination switch it between Connected and Disconnected. The port mapping actions only log
 * their arguments and hand back fixed values. Exceptions are caught and logged rather than thrown
 * to the caller.
 */
using System;

using OpenSource.UPnP;
using log4net;

namespace Ixledor.UPnp
{
    public class ConnUPnPService
    {
        /// <summary>
        /// Shared by all instances; each action first logs its name and arguments at Info level.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(typeof(ConnUPnPService));

        /// <summary>
        /// Assigned only through setUPnPService and null until then, which is why every method that
        /// uses it checks for null first.
        /// </summary>
        protected UPnPService service;

        public virtual void SetConnectionType(string NewConnectionType)
        {

            log.Info("SetConnectionType(" + NewConnectionType + ")");
            try
            {
                if (service != null)
                {
                    service.SetStateVariable("ConnectionType", NewConnectionType);

                    // Only an Unconfigured status moves forward, to Disconnected, so a later type
                    // change leaves Connected alone. If ConnectionStatus is unset, calling Equals
                    // on null throws and the catch logs it.
                    if (((string)service.GetStateVariable("ConnectionStatus")).Equals("Unconfigured"))
                    {
                        service.SetStateVariable("ConnectionStatus", "Disconnected");
                    }
                }
                
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }

        public virtual void GetConnectionTypeInfo(out string NewConnectionType, out string NewPossibleConnectionTypes)
        {
            log.Info("GetConnectionTypeInfo()");
            // The same list is returned whether or not a service is bound.
            NewPossibleConnectionTypes = "Unconfigured,IP_Routed,IP_Bridged";
            try
            {
                if (service != null)
                {
                    NewConnectionType = (string)service.GetStateVariable("ConnectionType");
                    return;
                }

            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
            // Reached both when no service is bound and when the read throws, because the early
            // return is skipped in either case.
            NewConnectionType = "Unconfigured";
        }

        public virtual void RequestConnection()
        {
            log.Info("RequestConnection()");
            try
            {
                if (service != null)
                {
                    // Connecting is refused while the status is Unconfigured: Unconfigured stays
                    // unchanged, while Disconnected becomes Connected.
                    if (!((string)service.GetStateVariable("ConnectionStatus")).Equals("Unconfigured"))
                    {
                        service.SetStateVariable("ConnectionStatus", "Connected");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }

        public virtual void ForceTermination()
        {
            log.Info("ForceTermination()");
            try
            {
                if (service != null)
                {
                    // As with connecting, an Unconfigured status stays as it is and only a
                    // configured connection drops to Disconnected.
                    if (!((string)service.GetStateVariable("ConnectionStatus")).Equals("Unconfigured"))
                    {
                        service.SetStateVariable("ConnectionStatus", "Disconnected");
                    }
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }

        public virtual void GetStatusInfo(out string NewConnectionStatus, out string NewLastConnectionError, out UInt32 NewUptime)
        {
            log.Info("GetStatusInfo()");
            try
            {
                if (service != null)
                {
                    NewConnectionStatus = (string)service.GetStateVariable("ConnectionStatus");
                    NewLastConnectionError = (string)service.GetStateVariable("LastConnectionError");
                    // This check only writes a console note; the next line copes with the null on
                    // its own.
                    if (service.GetStateVariable("Uptime") == null)
                    {
                        Console.WriteLine("Uptime is null");
                    }
                    // The ?? substitutes 0 when Uptime is unset. A boxed value of any type other
                    // than UInt32 fails to unbox, and the catch then falls through to the defaults
                    // below.
                    NewUptime = (UInt32)(service.GetStateVariable("Uptime") ?? 0u);
                    return;
                }
                
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            // Also reached after a failed read, overwriting any out values already assigned in the
            // try block.
            NewConnectionStatus = "Unconfigured"; 
            NewLastConnectionError = "ERROR_NONE"; 
            NewUptime = 0;
            
        }

        public virtual void GetNATRSIPStatus(out bool NewRSIPAvailable, out bool NewNATEnabled)
        {
            log.Info("GetNATRSIPStatus()");
            try
            {
                if (service != null)
                {
                    // Unboxing a null state variable to bool throws, and the method then returns
                    // the defaults RSIPAvailable false and NATEnabled true.
                    NewRSIPAvailable = (bool)service.GetStateVariable("RSIPAvailable");
                    NewNATEnabled = (bool)service.GetStateVariable("NATEnabled");
                    return;
                }
                
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
            NewRSIPAvailable = false; NewNATEnabled = true;
        }

        public virtual void GetGenericPortMappingEntry(
            UInt32 NewPortMappingIndex,
            out string NewRemoteHost,
            out ushort NewExternalPort,
            out string NewProtocol,
            out ushort NewInternalPort,
            out string NewInternalClient,
            out bool NewEnabled,
            out string NewPortMappingDescription,
            out UInt32 NewLeaseDuration)
        {
            log.Info("GetGenericPortMappingEntry(" + NewPortMappingIndex + ")");
            
            // The index is only logged, so every index yields this same placeholder entry with
            // ports 0 and TCP.
            NewRemoteHost = "0.0.0.0";
            NewExternalPort = 0;
            NewProtocol = "TCP";
            NewInternalPort = 0;
            NewInternalClient = "0.0.0.0";
            NewEnabled = true;
            NewPortMappingDescription = "";
            NewLeaseDuration = 0;
        }

        public virtual void GetSpecificPortMappingEntry(
            string NewRemoteHost,
            ushort NewExternalPort, 
            string NewProtocol,
            out ushort NewInternalPort,
            out string NewInternalClient,
            out bool NewEnabled,
            out string NewPortMappingDescription,
            out UInt32 NewLeaseDuration)
        {
            log.Info("GetSpecificPortMappingEntry(" + NewRemoteHost + "," + NewExternalPort + "," + NewProtocol + ")");
            // The remote host, port and protocol are only logged; every lookup returns the same
            // placeholder values.
            NewInternalPort = 0;
            NewInternalClient = "0.0.0.0";
            NewEnabled = true;
            NewPortMappingDescription = "";
            NewLeaseDuration = 0;
        }

        public virtual void AddPortMapping(
            string NewRemoteHost,
            ushort NewExternalPort,
            string NewProtocol,
            ushort NewInternalPort,
            string NewInternalClient,
            bool NewEnabled,
            string NewPortMappingDescription,
            UInt32 NewLeaseDuration)
        {
            // Nothing is stored, so a mapping added here never shows up in the two lookup methods
            // above.
            log.Info("AddPortMapping(" + NewRemoteHost + "," + NewExternalPort + "," + NewProtocol
                + "," + NewInternalPort + "," + NewInternalClient + "," + NewEnabled + "," + NewPortMappingDescription + "," + NewLeaseDuration + ")");
        }

        public virtual void DeletePortMapping(string NewRemoteHost, ushort NewExternalPort, string NewProtocol)
        {
            log.Info("DeletePortMapping(" + NewRemoteHost + "," + NewExternalPort + "," + NewProtocol + ")");
        }

        public virtual void GetExternalIPAddress(out string NewExternalIPAddress)
        {
            log.Info("GetExternalIPAddress()");
            // Assigned before the try so the out parameter is set on every path. The fixed address
            // is also written to the ExternalIPAddress state variable.
            NewExternalIPAddress = "192.168.0.0";
            try
            {
                if (service != null)
                {
                    service.SetStateVariable("ExternalIPAddress", NewExternalIPAddress);
                }
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Must be called before the actions are served; passing null returns the methods to their
        /// default answers.
        /// </summary>
        internal void setUPnPService(UPnPService wanConnectionService)
        {
            service = wanConnectionService;
        }
    }
}
