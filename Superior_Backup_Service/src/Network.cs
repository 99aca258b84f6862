/*
 * Opens a connection to a remote disk share with the given credentials when a NetworkConnection is
 * built, and cancels it on Dispose, through the Win32 mpr.dll calls. The constructor fills a
 * NetResource, whose sequential field layout mirrors the native structure, and passes it with the
 * password and user name. Any non-zero result from either call is thrown as a Win32Exception
 * carrying that code.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;

namespace Superior_Backup_Service
{
    /// <summary>
    /// Connects to a network share with the given credentials for as long as it is not disposed.
    /// </summary>
    public class NetworkConnection : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose cancels the same remote name the constructor connected.
        /// </summary>
        string _networkName;

        public NetworkConnection(string networkName, NetworkCredential credentials)
        {
            _networkName = networkName;

            var netResource = new NetResource
            {
                Scope = ResourceScope.GlobalNetwork,
                ResourceType = ResourceType.Disk,
                DisplayType = ResourceDisplaytype.Share,
                RemoteName = networkName
            };

            var userName = string.IsNullOrEmpty(credentials.Domain)
                ? credentials.UserName
                : string.Format(@"{0}\{1}", credentials.Domain, credentials.UserName);

            // LocalName stays null, so no drive letter is mapped, and flags 0 asks for a
            // connection that is not remembered.
            var result = WNetAddConnection2(netResource, credentials.Password, userName, 0);
            if (result != 0)
            {
                throw new Win32Exception(result, "Error connecting to remote share " + networkName);
            }
        }

        public void Dispose()
        {
            // force true cancels even when files on the share are still open; a failure throws out
            // of Dispose, including from callers' finally blocks.
            var result = WNetCancelConnection2(_networkName, 0, true);
            if (result != 0)
            {
                throw new Win32Exception(result, "Error disconnecting from remote share " + _networkName);
            }
        }

        [DllImport("mpr.dll")]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string username, int flags);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }

    /// <summary>
    /// Field order must not change, because the marshaller lays the fields out in sequence to match
    /// the native structure, and being a class it is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class NetResource
    {
        public ResourceScope Scope;
        public ResourceType ResourceType;
        public ResourceDisplaytype DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }

    #region Enums

    /// <summary>
    /// These values equal the Win32 NETRESOURCE scope, type and display-type constants and must
    /// stay exactly as the platform defines them.
    /// </summary>
    public enum ResourceScope
    {
        Connected = 0x00000001,
        GlobalNetwork = 0x00000002,
        Remembered = 0x00000003,
        Recent = 0x00000004,
        Context = 0x00000005
    };

    public enum ResourceType
    {
        Any = 0x00000000,
        Disk = 0x00000001,
        Print = 0x00000002,
        Reserved = 0x00000008,
    }

    public enum ResourceDisplaytype
    {
        Generic = 0x00000000,
        Domain = 0x00000001,
        Server = 0x00000002,
        Share = 0x00000003,
        File = 0x00000004,
        Group = 0x00000005,
        Network = 0x00000006,
        Root = 0x00000007,
        Shareadmin = 0x00000008,
        Directory = 0x00000009,
        Tree = 0x0000000a,
        Ndscontainer = 0x0000000b
    }

    #endregion
}
