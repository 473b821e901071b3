// Stand-in for the OpenSource.UPnP stack: a service that a device serves (its SCPD and SOAP control,
// calling the bound methods of its instance) or that a control point found and invokes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace OpenSource.UPnP
{
    public class UPnPService : IDisposable
    {
        private static readonly XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace scpd = "urn:schemas-upnp-org:service-1-0";

        internal readonly string serviceId;
        internal readonly string serviceType;
        internal string path;
        internal Uri controlUrl;
        internal HttpClient client;
        private readonly object instance;
        private readonly List<MethodInfo> methods = new List<MethodInfo>();
        private readonly List<UPnPStateVariable> variables = new List<UPnPStateVariable>();

        public UPnPService(double version, string serviceId, string serviceType, bool isStandard, object instance)
        {
            this.serviceId = serviceId;
            this.serviceType = serviceType;
            this.instance = instance;
        }

        public void AddMethod(string name)
        {
            methods.Add(instance.GetType().GetMethod(name));
        }

        public void AddStateVariable(UPnPStateVariable variable)
        {
            variables.Add(variable);
        }

        /// <summary>
        /// Here the value is only stored, and nothing is sent to subscribers even when sendEvents
        /// is set. The real stack sends GENA events for evented variables.
        /// </summary>
        public void SetStateVariable(string name, object value)
        {
            variables.First(v => v.name == name).Value = value;
        }

        public object GetStateVariable(string name)
        {
            return variables.First(v => v.name == name).Value;
        }

        /// <summary>
        /// The response values are written back into the same argument objects. A SOAP fault
        /// arrives with status 500, so EnsureSuccessStatusCode throws an HttpRequestException here
        /// instead of a UPnP error that carries the fault code.
        /// </summary>
        public void InvokeSync(string action, UPnPArgument[] args)
        {
            XNamespace u = serviceType;
            XElement call = new XElement(u + action, new XAttribute(XNamespace.Xmlns + "u", serviceType),
                args.Select(arg => new XElement(arg.name, Format(arg.DataValue))));
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, controlUrl);
            request.Content = new StringContent(Envelope(call), Encoding.UTF8, "text/xml");
            request.Headers.Add("SOAPACTION", "\"" + serviceType + "#" + action + "\"");
            HttpResponseMessage response = client.Send(request);
            response.EnsureSuccessStatusCode();
            XElement answer = Body(response.Content.ReadAsStream());
            foreach (UPnPArgument arg in args)
            {
                XElement value = answer.Elements().FirstOrDefault(e => e.Name.LocalName == arg.name);
                if (value != null)
                {
                    arg.DataValue = Parse(value.Value, arg.DataValue == null ? typeof(string) : arg.DataValue.GetType());
                }
            }
        }

        public void Dispose()
        {
            if (client != null)
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// An eventSubURL is advertised, but AddPages registers no page for it, so subscription
        /// requests get 404 in this stub, unlike the real stack, which serves eventing.
        /// </summary>
        internal XElement Description(XNamespace ns)
        {
            return new XElement(ns + "service",
                new XElement(ns + "serviceType", serviceType),
                new XElement(ns + "serviceId", serviceId),
                new XElement(ns + "SCPDURL", path + "scpd.xml"),
                new XElement(ns + "controlURL", path + "control"),
                new XElement(ns + "eventSubURL", path + "event"));
        }

        /// <summary>
        /// Only bool, ushort and uint map to their own UPnP data types here; every other type is
        /// declared as string.
        /// </summary>
        internal string Scpd()
        {
            return new XElement(scpd + "scpd",
                new XElement(scpd + "specVersion", new XElement(scpd + "major", 1), new XElement(scpd + "minor", 0)),
                new XElement(scpd + "actionList", methods.Select(method => new XElement(scpd + "action",
                    new XElement(scpd + "name", method.Name),
                    new XElement(scpd + "argumentList", method.GetParameters().Select(parameter => new XElement(scpd + "argument",
                        new XElement(scpd + "name", parameter.Name),
                        new XElement(scpd + "direction", parameter.IsOut ? "out" : "in"),
                        new XElement(scpd + "relatedStateVariable", variables
                            .Where(v => v.associations.Contains(new KeyValuePair<string, string>(method.Name, parameter.Name)))
                            .Select(v => v.name).FirstOrDefault()))))))),
                new XElement(scpd + "serviceStateTable", variables.Select(v => new XElement(scpd + "stateVariable",
                    new XAttribute("sendEvents", v.sendEvents ? "yes" : "no"),
                    new XElement(scpd + "name", v.name),
                    new XElement(scpd + "dataType", v.type == typeof(bool) ? "boolean" : v.type == typeof(ushort) ? "ui2" : v.type == typeof(uint) ? "ui4" : "string"),
                    v.DefaultValue == null ? null : new XElement(scpd + "defaultValue", Format(v.DefaultValue)),
                    v.AllowedStringValues == null ? null : new XElement(scpd + "allowedValueList", v.AllowedStringValues.Select(s => new XElement(scpd + "allowedValue", s))),
                    v.Minimum == null ? null : new XElement(scpd + "allowedValueRange", new XElement(scpd + "minimum", Format(v.Minimum)), new XElement(scpd + "step", Format(v.Step))))))
            ).ToString();
        }

        internal string Control(HttpListenerContext context)
        {
            string action = (context.Request.Headers["SOAPACTION"] ?? "").Trim('"');
            action = action.Substring(action.IndexOf('#') + 1);
            MethodInfo method = methods.FirstOrDefault(m => m.Name == action);
            if (method == null)
            {
                return Fault(context, 401, "Invalid Action");
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            try
            {
                XElement call = Body(context.Request.InputStream);
                foreach (ParameterInfo parameter in parameters.Where(p => !p.IsOut))
                {
                    args[parameter.Position] = Parse(call.Elements().First(e => e.Name.LocalName == parameter.Name).Value, parameter.ParameterType);
                }
            }
            catch (Exception)
            {
                return Fault(context, 402, "Invalid Args");
            }
            try
            {
                method.Invoke(instance, args);
            }
            catch (TargetInvocationException)
            {
                return Fault(context, 501, "Action Failed");
            }
            XNamespace u = serviceType;
            return Envelope(new XElement(u + action + "Response", new XAttribute(XNamespace.Xmlns + "u", serviceType),
                parameters.Where(p => p.IsOut).Select(p => new XElement(p.Name, Format(args[p.Position])))));
        }

        private static string Fault(HttpListenerContext context, int code, string description)
        {
            XNamespace control = "urn:schemas-upnp-org:control-1-0";
            context.Response.StatusCode = 500;
            return Envelope(new XElement(soap + "Fault",
                new XElement("faultcode", "s:Client"),
                new XElement("faultstring", "UPnPError"),
                new XElement("detail", new XElement(control + "UPnPError",
                    new XElement(control + "errorCode", code),
                    new XElement(control + "errorDescription", description)))));
        }

        private static string Envelope(XElement content)
        {
            return "<?xml version=\"1.0\"?>" + new XElement(soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", soap),
                new XAttribute(soap + "encodingStyle", "http://schemas.xmlsoap.org/soap/encoding/"),
                new XElement(soap + "Body", content)).ToString(SaveOptions.DisableFormatting);
        }

        private static XElement Body(Stream envelope)
        {
            return XDocument.Load(envelope).Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
        }

        private static object Parse(string text, Type type)
        {
            if (type == typeof(bool))
            {
                switch (text.Trim().ToLowerInvariant())
                {
                    case "1":
                    case "true":
                    case "yes":
                        return true;
                    case "0":
                    case "false":
                    case "no":
                        return false;
                }
                throw new FormatException(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
