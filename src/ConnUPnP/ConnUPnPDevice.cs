/*
 * Hands out one shared service object for any requested device or service identifier.
 */
namespace Ixledor.UPnp
{
    public class ConnUPnPDevice
    {
        private ConnUPnPService m_Service;

        public ConnUPnPDevice(ConnUPnPService service)
        {
            m_Service = service;
        }

        public object GetServiceObject(string bstrUDN, string bstrServiceId)
        {
            return m_Service;
        }

        /// <summary>
        /// Does nothing; all three arguments are ignored.
        /// </summary>
        public void Initialize(string bstrXMLDesc, string bstrDeviceIdentifier, string bstrInitString)
        {

        }
    }
}
