// Stand-in for the OpenSource.UPnP stack: a control point that finds root devices with a unicast
// SSDP search (never multicast) and hands each one, built from its description, to its handler.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OpenSource.UPnP
{
    public class UPnPSmartControlPoint
    {
        public delegate void DeviceHandler(UPnPSmartControlPoint sender, UPnPDevice device);

        private readonly DeviceHandler handler;

        public UPnPSmartControlPoint(DeviceHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Unlike the real control point, which searches by multicast and keeps tracking devices,
        /// this stub sends one unicast M-SEARCH and reports each new LOCATION answered within about
        /// three seconds.
        /// </summary>
        public void UnicastSearch(IPAddress address)
        {
            new Thread(() => Search(address)) { IsBackground = true }.Start();
        }

        public void ForceDisposeDevice(UPnPDevice device)
        {
            foreach (UPnPService service in device.services)
            {
                service.Dispose();
            }
            foreach (UPnPDevice embeddedDevice in device.devices)
            {
                ForceDisposeDevice(embeddedDevice);
            }
        }

        private void Search(IPAddress address)
        {
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                byte[] search = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: " + address + ":1900\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: upnp:rootdevice\r\n\r\n");
                udp.Send(search, search.Length, new IPEndPoint(address, 1900));
                udp.Client.ReceiveTimeout = 3000;
                HashSet<string> locations = new HashSet<string>();
                IPEndPoint from = null;
                DateTime end = DateTime.Now.AddSeconds(3);
                try
                {
                    while (DateTime.Now < end)
                    {
                        string location = UPnPDevice.Header(Encoding.ASCII.GetString(udp.Receive(ref from)), "LOCATION");
                        if (location != null && locations.Add(location))
                        {
                            try
                            {
                                handler(this, UPnPDevice.FromDescription(location));
                            }
                            catch (Exception e)
                            {
                                System.Console.WriteLine("UPnPSmartControlPoint: " + location + ": " + e.Message);
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                    // no more answers
                }
            }
        }
    }
}
