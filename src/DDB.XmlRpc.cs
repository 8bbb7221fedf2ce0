/*
 * Typed wrappers over Invoke: each passes its own .NET method name and its arguments, then casts
 * the decoded reply to its return type, so a reply of another type fails at the cast. Every call
 * takes the client key first.
 */
using System;
using CookComputing.XmlRpc;

namespace Ixledor.DriverDbClient
{
    // The driver database's XML-RPC methods; the caller sets Url.
    public partial class DDB : XmlRpcClientProtocol
    {
        public dddata GetBestDriver(string client_key, device dev)
        {
            return (dddata)Invoke("GetBestDriver", client_key, dev);
        }

        public dddata GetAltDriver(string client_key, device dev, Int32 link)
        {
            return (dddata)Invoke("GetAltDriver", client_key, dev, link);
        }

        public Int32 GetCurrentQuality(string client_key)
        {
            return (Int32)Invoke("GetCurrentQuality", client_key);
        }

        public string GetReportNewSettings(string client_key, device dev)
        {
            return (string)Invoke("GetReportNewSettings", client_key, dev);
        }
    }
}
