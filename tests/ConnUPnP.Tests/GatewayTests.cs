using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixledor.UPnp.Tests
{
    // Each test calls the gateway as a control point would: over HTTP and SOAP, on loopback addresses
    // that a program started by hand on 127.0.0.1 or 127.0.0.2 does not use.
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// These are loopback addresses for this gateway and for the second program in
        /// NextHopReceivesThePortMappings; both serve on port 5000, so only the address tells them
        /// apart.
        /// </summary>
        private const string Address = "127.0.0.11";
        private const string FirstAddress = "127.0.0.12";
        private const string ServiceType = "urn:schemas-upnp-org:service:WANIPConnection:1";
        /// <summary>
        /// This is the device description namespace: every element looked up in the description XML
        /// must be qualified with it, or Element returns null.
        /// </summary>
        private static readonly XNamespace device = "urn:schemas-upnp-org:device-1-0";

        // ConnUPnP builds its device once, with the first callbacks it is given: every test gives the same.
        private static readonly CountingCallbacks callbacks = new CountingCallbacks();

        /// <summary>
        /// Exposes the mapping count the service publishes; the unboxing cast to ushort throws
        /// InvalidCastException unless the state variable holds a boxed ushort.
        /// </summary>
        private class CountingCallbacks : NatUpnpCallbacks
        {
            public int Entries
            {
                get { return (ushort)service.GetStateVariable("PortMappingNumberOfEntries"); }
            }
        }

        public GatewayTests()
        {
            Assert.True(ConnUPnP.Start(Address, callbacks));
        }

        public void Dispose()
        {
            ConnUPnP.Stop();
        }

        [Fact]
        public void StartServesTheGatewayDescription()
        {
            XElement found = Description(Address);
            foreach (string deviceType in new[] { "InternetGatewayDevice", "WANDevice", "WANConnectionDevice" })
            {
                // The root element has no deviceList, so the first step falls back to the root
                // itself and takes its device; each later step descends deviceList/device, ending
                // on the WANConnectionDevice whose first service is checked below.
                found = (found.Element(device + "deviceList") ?? found).Element(device + "device");
                Assert.Equal("urn:schemas-upnp-org:device:" + deviceType + ":1", (string)found.Element(device + "deviceType"));
            }
            Assert.Equal(ServiceType, (string)found.Element(device + "serviceList").Element(device + "service").Element(device + "serviceType"));
        }

        [Fact]
        public void ConnectionStateFollowsTheActions()
        {
            // RequestConnection before any type is set is expected to leave the status
            // Unconfigured; only after SetConnectionType does the status become Disconnected, and
            // only a second RequestConnection connects.
            Soap(Address, "RequestConnection");
            Assert.Equal("Unconfigured", Soap(Address, "GetStatusInfo")["NewConnectionStatus"]);

            Soap(Address, "SetConnectionType", "NewConnectionType", "IP_Routed");
            Dictionary<string, string> type = Soap(Address, "GetConnectionTypeInfo");
            Assert.Equal("IP_Routed", type["NewConnectionType"]);
            Assert.Equal("Unconfigured,IP_Routed,IP_Bridged", type["NewPossibleConnectionTypes"]);
            Assert.Equal("Disconnected", Soap(Address, "GetStatusInfo")["NewConnectionStatus"]);

            Soap(Address, "RequestConnection");
            Dictionary<string, string> status = Soap(Address, "GetStatusInfo");
            // A fresh connection is expected to report no error and an uptime of 0.
            Assert.Equal(new[] { "Connected", "ERROR_NONE", "0" }, new[] { status["NewConnectionStatus"], status["NewLastConnectionError"], status["NewUptime"] });

            Soap(Address, "ForceTermination");
            Assert.Equal("Disconnected", Soap(Address, "GetStatusInfo")["NewConnectionStatus"]);

            Dictionary<string, string> nat = Soap(Address, "GetNATRSIPStatus");
            // RSIP is expected to be reported unavailable and NAT enabled, as the strings 0 and 1.
            Assert.Equal(new[] { "0", "1" }, new[] { nat["NewRSIPAvailable"], nat["NewNATEnabled"] });
        }

        [Fact]
        public void PortMappingsAreAddedListedAndDeleted()
        {
            // This baseline of the published entry count lets the +2 and return-to-baseline checks
            // hold even if earlier tests left entries.
            int before = callbacks.Entries;
            AddPortMapping(Address, "TCP", "18080", "127.0.0.5", "8080");
            AddPortMapping(Address, "UDP", "18081", "127.0.0.6", "8081");
            // A second mapping of the same port, or one of another protocol, is not added, and the control point is told.
            Assert.Throws<Xunit.Sdk.TrueException>(() => AddPortMapping(Address, "TCP", "18080", "127.0.0.7", "9090"));
            Assert.Throws<Xunit.Sdk.TrueException>(() => AddPortMapping(Address, "SCTP", "18082", "127.0.0.5", "8082"));
            Assert.Equal(before + 2, callbacks.Entries);

            // Index 0 is expected to be the TCP mapping and index 1 the UDP one, with the protocol
            // in lower case, so these checks assume no other mappings are listed.
            Dictionary<string, string> tcp = Soap(Address, "GetGenericPortMappingEntry", "NewPortMappingIndex", "0");
            Assert.Equal(new[] { "18080", "tcp", "8080", "127.0.0.5" }, new[] { tcp["NewExternalPort"], tcp["NewProtocol"], tcp["NewInternalPort"], tcp["NewInternalClient"] });
            Dictionary<string, string> udp = Soap(Address, "GetGenericPortMappingEntry", "NewPortMappingIndex", "1");
            Assert.Equal(new[] { "18081", "udp", "8081", "127.0.0.6" }, new[] { udp["NewExternalPort"], udp["NewProtocol"], udp["NewInternalPort"], udp["NewInternalClient"] });
            // An index past the last mapping is expected to be answered without a fault, with
            // external port 0.
            Assert.Equal("0", Soap(Address, "GetGenericPortMappingEntry", "NewPortMappingIndex", "2")["NewExternalPort"]);

            Dictionary<string, string> specific = GetSpecificPortMappingEntry(Address, "UDP", "18081");
            Assert.Equal(new[] { "8081", "127.0.0.6" }, new[] { specific["NewInternalPort"], specific["NewInternalClient"] });

            DeletePortMapping(Address, "TCP", "18080");
            DeletePortMapping(Address, "UDP", "18081");
            // Deleting the same UDP mapping a second time must not fault, since a fault would fail
            // the Soap assertion; the count must still return to the baseline.
            DeletePortMapping(Address, "UDP", "18081");
            Assert.Equal(before, callbacks.Entries);
            // A lookup of a removed mapping is expected to answer internal port 0 instead of a
            // fault.
            Assert.Equal("0", GetSpecificPortMappingEntry(Address, "TCP", "18080")["NewInternalPort"]);
        }

        [Fact]
        public void WithoutNextHopTheNatAnswers()
        {
            StringBuilder nat = new StringBuilder();
            WinPkLib.NAT.GetExternalIPAddress(nat);
            // With no next hop given to Start, the external address is expected to be the one the
            // local NAT reports.
            Assert.Equal(nat.ToString(), Soap(Address, "GetExternalIPAddress")["NewExternalIPAddress"]);
            // Deleting a port that was never mapped must also succeed without a fault.
            DeletePortMapping(Address, "TCP", "18083");
        }

        [Fact]
        public void NextHopReceivesThePortMappings()
        {
            // The first program, started as the README starts it, with this test's gateway as its next hop.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ConnUPnP.dll") + " " + FirstAddress + " " + Address);
            // Standard input is redirected so a line written later can ask the child to end;
            // standard output is redirected and drained asynchronously by the empty handler, so
            // the child does not block on a full pipe.
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            using (Process first = Process.Start(start))
            {
                try
                {
                    first.OutputDataReceived += (sender, line) => { };
                    first.BeginOutputReadLine();
                    // Its first call starts the search, which answers in the background; each try maps a new port.
                    int port = 18090;
                    // This allows up to 50 tries 200 ms apart, about ten seconds; the first try
                    // maps 18091. A new port each try matters because the first program may keep a
                    // mapping an early try added before the relay was ready, and adding it again
                    // would fault with a TrueException, which Eventually does not catch.
                    Assert.True(Eventually(() =>
                    {
                        AddPortMapping(FirstAddress, "TCP", (++port).ToString(), "127.0.0.5", "8090");
                        return GetSpecificPortMappingEntry(Address, "TCP", port.ToString())["NewInternalPort"] == "8090";
                    }));
                    // Deleting on the first program must also remove the relayed mapping from this
                    // gateway, which then answers internal port 0.
                    DeletePortMapping(FirstAddress, "TCP", port.ToString());
                    Assert.Equal("0", GetSpecificPortMappingEntry(Address, "TCP", port.ToString())["NewInternalPort"]);

                    // A mapping that only the next hop holds is answered from it.
                    AddPortMapping(Address, "UDP", "18089", "127.0.0.6", "8089");
                    Dictionary<string, string> relayed = GetSpecificPortMappingEntry(FirstAddress, "UDP", "18089");
                    // The mapping is deleted before the assertion, so a failed check does not
                    // leave it in this gateway's table for later tests.
                    DeletePortMapping(Address, "UDP", "18089");
                    Assert.Equal(new[] { "8089", "127.0.0.6" }, new[] { relayed["NewInternalPort"], relayed["NewInternalClient"] });

                    // An empty line on standard input is expected to end the first program within
                    // ten seconds.
                    first.StandardInput.WriteLine();
                    Assert.True(first.WaitForExit(10000));
                }
                finally
                {
                    if (!first.HasExited)
                    {
                        first.Kill();
                    }
                }
            }
        }

        [Fact]
        public void StopEndsTheServiceAndStartBringsItBack()
        {
            ConnUPnP.Stop();
            // With the gateway stopped, fetching the description must fail with
            // HttpRequestException; a timeout would raise a different exception and fail this
            // check.
            Assert.ThrowsAny<HttpRequestException>(() => Description(Address));
            // This starts the gateway again with the same callbacks; Dispose then stops this
            // second instance.
            Assert.True(ConnUPnP.Start(Address, callbacks));
            Assert.NotNull(Description(Address));
        }

        /// <summary>
        /// Calls done until it returns true, treating HttpRequestException as not ready yet. Any
        /// other exception, including a failed assertion inside done, ends the polling and fails
        /// the test.
        /// </summary>
        private static bool Eventually(Func<bool> done)
        {
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    if (done())
                    {
                        return true;
                    }
                }
                catch (HttpRequestException)
                {
                    // not answering yet
                }
                Thread.Sleep(200);
            }
            return false;
        }

        private static void AddPortMapping(string address, string protocol, string externalPort, string internalClient, string internalPort)
        {
            Soap(address, "AddPortMapping", "NewRemoteHost", "", "NewExternalPort", externalPort, "NewProtocol", protocol, "NewInternalPort", internalPort,
                "NewInternalClient", internalClient, "NewEnabled", "1", "NewPortMappingDescription", "test", "NewLeaseDuration", "0");
        }

        private static Dictionary<string, string> GetSpecificPortMappingEntry(string address, string protocol, string externalPort)
        {
            return Soap(address, "GetSpecificPortMappingEntry", "NewRemoteHost", "", "NewExternalPort", externalPort, "NewProtocol", protocol);
        }

        private static void DeletePortMapping(string address, string protocol, string externalPort)
        {
            Soap(address, "DeletePortMapping", "NewRemoteHost", "", "NewExternalPort", externalPort, "NewProtocol", protocol);
        }

        private static XElement Description(string address)
        {
            using (HttpClient http = new HttpClient())
            {
                // The description is read from the root path on fixed port 5000 and parsed as XML;
                // HttpRequestException is thrown when nothing listens there.
                return XElement.Parse(http.GetStringAsync("http://" + address + ":5000/").GetAwaiter().GetResult());
            }
        }

        // Calls an action with its in arguments given as name, value pairs, and returns the answer's out arguments.
        private static Dictionary<string, string> Soap(string address, string action, params string[] args)
        {
            // The description is fetched again on every call, and Single requires exactly one
            // WANIPConnection service; the controlURL is then resolved against the base address,
            // so both relative and absolute URLs work.
            string control = (string)Description(address).Descendants(device + "service")
                .Single(s => (string)s.Element(device + "serviceType") == ServiceType).Element(device + "controlURL");
            StringBuilder call = new StringBuilder("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
            call.Append("<u:" + action + " xmlns:u=\"" + ServiceType + "\">");
            // args alternates names and values, so an odd count throws IndexOutOfRangeException;
            // both are inserted unescaped, so they must not contain XML markup characters.
            for (int i = 0; i < args.Length; i += 2)
            {
                call.Append("<" + args[i] + ">" + args[i + 1] + "</" + args[i] + ">");
            }
            call.Append("</u:" + action + "></s:Body></s:Envelope>");
            using (HttpClient http = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri("http://" + address + ":5000/"), control));
                request.Content = new StringContent(call.ToString(), Encoding.UTF8, "text/xml");
                // The SOAPACTION header carries the service type and the action joined by # inside
                // double quotes.
                request.Headers.Add("SOAPACTION", "\"" + ServiceType + "#" + action + "\"");
                HttpResponseMessage response = http.Send(request);
                string answer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // A non-success status, which SOAP faults use, fails here as
                // Xunit.Sdk.TrueException with the answer body in the message.
                Assert.True(response.IsSuccessStatusCode, action + ": " + answer);
                // Out arguments are keyed by local name from the element named after the action
                // plus Response; Single throws if the answer has none or several.
                return XElement.Parse(answer).Descendants().Single(e => e.Name.LocalName == action + "Response").Elements()
                    .ToDictionary(e => e.Name.LocalName, e => e.Value);
            }
        }
    }
}
