// Stand-in for the OpenSource.UPnP stack: a device, served with its embedded devices and services over
// HTTP (description, SCPD, SOAP control) and SSDP (answers to M-SEARCH sent to its address), or found
// by a control point and built from its description.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    public class UPnPDevice
    {
        private static readonly XNamespace device = "urn:schemas-upnp-org:device-1-0";

        internal readonly List<UPnPDevice> devices = new List<UPnPDevice>();
        internal readonly List<UPnPService> services = new List<UPnPService>();
        private int cacheSeconds;
        private double version;
        private string deviceUrn;
        private Dictionary<string, Func<HttpListenerContext, string>> pages;
        private HttpListener listener;
        private UdpClient ssdp;

        /// <summary>
        /// The webRoot argument is ignored here; the description, SCPD and control pages are built
        /// in memory and served only through the HttpListener that StartDevice opens.
        /// </summary>
        public static UPnPDevice CreateRootDevice(int cacheSeconds, double version, string webRoot)
        {
            return new UPnPDevice { cacheSeconds = cacheSeconds, version = version };
        }

        /// <summary>
        /// Icon, HasPresentation and PresentationURL are only stored in this stub and never appear
        /// in the description, unlike the real stack, which publishes an icon list and a
        /// presentation URL for a device that has them.
        /// </summary>
        public object Icon { get; set; }

        public bool HasPresentation { get; set; }

        public string PresentationURL { get; set; }

        public string FriendlyName { get; set; }

        public string Manufacturer { get; set; }

        public string ManufacturerURL { get; set; }

        public string ModelName { get; set; }

        public string ModelDescription { get; set; }

        public Uri ModelURL { get; set; }

        public string ModelNumber { get; set; }

        public string StandardDeviceType { get; set; }

        public string UniqueDeviceName { get; set; }

        public string LocationURL { get; private set; }

        public string DeviceURN
        {
            get { return deviceUrn ?? "urn:schemas-upnp-org:device:" + StandardDeviceType + ":" + version.ToString(CultureInfo.InvariantCulture); }
        }

        public UPnPDevice[] EmbeddedDevices
        {
            get { return devices.ToArray(); }
        }

        public void AddDevice(UPnPDevice embeddedDevice)
        {
            devices.Add(embeddedDevice);
        }

        public void AddService(UPnPService service)
        {
            services.Add(service);
        }

        public UPnPService[] GetServices(string serviceType)
        {
            return services.Where(s => s.serviceType == serviceType).ToArray();
        }

        /// <summary>
        /// This stub only answers M-SEARCH requests sent to the device address on port 1900; it
        /// never joins the SSDP multicast group or sends NOTIFY alive and byebye messages, which
        /// the real stack does when a device starts and stops.
        /// </summary>
        public void StartDevice(IPEndPoint endPoint)
        {
            LocationURL = "http://" + endPoint + "/";
            pages = new Dictionary<string, Func<HttpListenerContext, string>>();
            pages["/"] = context => "<?xml version=\"1.0\"?>" + new XElement(device + "root",
                new XElement(device + "specVersion", new XElement(device + "major", 1), new XElement(device + "minor", 0)),
                Description()).ToString();
            AddPages(this);
            listener = new HttpListener();
            listener.Prefixes.Add(LocationURL);
            listener.Start();
            ssdp = new UdpClient(new IPEndPoint(endPoint.Address, 1900));
            new Thread(Serve) { IsBackground = true }.Start(listener);
            new Thread(AnswerSearches) { IsBackground = true }.Start(ssdp);
        }

        public void StopDevice()
        {
            HttpListener http = listener;
            UdpClient udp = ssdp;
            listener = null;
            ssdp = null;
            http?.Close();
            udp?.Close();
        }

        internal static string Header(string message, string name)
        {
            return message.Split("\r\n").Where(line => line.Split(':')[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(line => line.Substring(line.IndexOf(':') + 1).Trim()).FirstOrDefault();
        }

        internal static UPnPDevice FromDescription(string location)
        {
            using (HttpClient http = new HttpClient())
            {
                XElement root = XElement.Parse(http.GetStringAsync(location).GetAwaiter().GetResult());
                XNamespace ns = root.Name.Namespace;
                return FromDescription(root.Element(ns + "device"), new Uri((string)root.Element(ns + "URLBase") ?? location), location);
            }
        }

        private static UPnPDevice FromDescription(XElement element, Uri baseUrl, string location)
        {
            XNamespace ns = element.Name.Namespace;
            UPnPDevice found = new UPnPDevice { deviceUrn = (string)element.Element(ns + "deviceType"), LocationURL = location };
            foreach (XElement service in element.Elements(ns + "serviceList").Elements(ns + "service"))
            {
                found.services.Add(new UPnPService(1, (string)service.Element(ns + "serviceId"), (string)service.Element(ns + "serviceType"), true, null)
                {
                    controlUrl = new Uri(baseUrl, (string)service.Element(ns + "controlURL")),
                    client = new HttpClient()
                });
            }
            foreach (XElement embeddedDevice in element.Elements(ns + "deviceList").Elements(ns + "device"))
            {
                found.devices.Add(FromDescription(embeddedDevice, baseUrl, location));
            }
            return found;
        }

        private XElement Description()
        {
            return new XElement(device + "device",
                new XElement(device + "deviceType", DeviceURN),
                new XElement(device + "friendlyName", FriendlyName),
                new XElement(device + "manufacturer", Manufacturer),
                new XElement(device + "manufacturerURL", ManufacturerURL),
                new XElement(device + "modelDescription", ModelDescription),
                new XElement(device + "modelName", ModelName),
                new XElement(device + "modelNumber", ModelNumber),
                new XElement(device + "modelURL", ModelURL),
                new XElement(device + "UDN", "uuid:" + UniqueDeviceName),
                services.Count == 0 ? null : new XElement(device + "serviceList", services.Select(s => s.Description(device))),
                devices.Count == 0 ? null : new XElement(device + "deviceList", devices.Select(d => d.Description())));
        }

        private void AddPages(UPnPDevice owner)
        {
            foreach (UPnPService service in owner.services)
            {
                service.path = "/" + owner.UniqueDeviceName + "/" + service.serviceId.Substring(service.serviceId.LastIndexOf(':') + 1) + "/";
                pages[service.path + "scpd.xml"] = context => service.Scpd();
                pages[service.path + "control"] = service.Control;
            }
            foreach (UPnPDevice embeddedDevice in owner.devices)
            {
                AddPages(embeddedDevice);
            }
        }

        private void Serve(object state)
        {
            HttpListener http = (HttpListener)state;
            Dictionary<string, Func<HttpListenerContext, string>> served = pages;
            while (http.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = http.GetContext();
                }
                catch (Exception) when (listener != http)
                {
                    return;
                }
                Task.Run(() =>
                {
                    Func<HttpListenerContext, string> page;
                    string body = "";
                    if (served.TryGetValue(context.Request.Url.AbsolutePath, out page))
                    {
                        body = page(context);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.ContentType = "text/xml; charset=\"utf-8\"";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
            }
        }

        private void AnswerSearches(object state)
        {
            UdpClient udp = (UdpClient)state;
            string location = LocationURL;
            IPEndPoint from = null;
            try
            {
                while (true)
                {
                    string search = Encoding.ASCII.GetString(udp.Receive(ref from));
                    string st = Header(search, "ST");
                    if (search.StartsWith("M-SEARCH") && (st == "ssdp:all" || st == "upnp:rootdevice" || st == DeviceURN))
                    {
                        // A UPnP device answers ssdp:all with one response for the root device and
                        // one for each device and service type. This stub sends a single
                        // upnp:rootdevice answer.
                        st = st == "ssdp:all" ? "upnp:rootdevice" : st;
                        byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=" + cacheSeconds + "\r\nEXT:\r\nLOCATION: " + location
                            + "\r\nST: " + st + "\r\nUSN: uuid:" + UniqueDeviceName + "::" + st + "\r\n\r\n");
                        udp.Send(answer, answer.Length, from);
                    }
                }
            }
            catch (Exception) when (ssdp != udp)
            {
                // closed by StopDevice
            }
        }
    }
}
