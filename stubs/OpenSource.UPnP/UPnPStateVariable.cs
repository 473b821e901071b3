// Stand-in for the OpenSource.UPnP stack: a service's state variable, with the actions' arguments
// that it is the related state variable of.
using System;
using System.Collections.Generic;

namespace OpenSource.UPnP
{
    public class UPnPStateVariable
    {
        internal readonly string name;
        internal readonly Type type;
        internal readonly bool sendEvents;
        internal readonly List<KeyValuePair<string, string>> associations = new List<KeyValuePair<string, string>>();

        public UPnPStateVariable(string name, Type type, bool sendEvents)
        {
            this.name = name;
            this.type = type;
            this.sendEvents = sendEvents;
        }

        public object DefaultValue { get; set; }

        public object Value { get; set; }

        public object Minimum { get; set; }

        public object Step { get; set; }

        public string[] AllowedStringValues { get; set; }

        public void AddAssociation(string actionName, string argumentName)
        {
            associations.Add(new KeyValuePair<string, string>(actionName, argumentName));
        }
    }
}
