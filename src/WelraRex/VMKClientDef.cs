/*
 * Holds shared constants for the client: the fixed client area size, the streaming application's
 * window title and executable name, user-facing status and error messages, and registry key and
 * value names.
 */
using Crestron.Net.Socket;
using Crestron.Net.Utils;

namespace WelraRex
{
    public static class VMKClientDef
    {
         internal const int ClientAreaWidth = 1280;
        internal const int ClientAreaHeight = 800;

        internal const string Streaming_App_Window_Title = "CSClient";
        internal const string Streaming_App_Exe = "CSClient.exe";

        /// <summary>
        /// The connecting, retry, invalid host name and invalid credential messages are shown by
        /// the TCP client's handlers as it reacts to socket and authentication events.
        /// </summary>
        internal const string Msg_Connecting = "Connecting... Please wait...";
        internal const string Msg_InvalidIPAddress = "Invalid Address! Please enter a valid address and try again";
        internal const string Msg_InvalidHostname = "Invalid host name! Please enter a valid host name and try again";
        internal const string Msg_RetryHostname = "Host name is not reachable! Retrying...";
        internal const string Msg_Connection_Failed = "Connection failed! Please check IP address and user credentials and try again";
        internal const string Msg_InvalidCredential = "Invalid user credentials! Please check user credentials and try again";
        internal const string CrestronRemoteRegKey = @"Software\Crestron Electronics inc.\CrestronRemote";
        
        internal const string MenuItem_Command = "Command";
        internal const string PortRegValue = "CRPort";

        internal const string Administrator = "Administrator";
    }

}
