// Stand-in for the OpenSource.UPnP stack: an argument of an action that a control point invokes.
namespace OpenSource.UPnP
{
    public class UPnPArgument
    {
        internal readonly string name;

        public UPnPArgument(string name, object value)
        {
            this.name = name;
            DataValue = value;
        }

        public object DataValue { get; set; }
    }
}
