/*
 * Opens an authenticated connection to a remote server's root through mpr.dll when built by
 * Access, and drops that connection in Dispose, so callers wrap their file work on the server in a
 * using block. The connection is made in the constructor, so an instance exists only once
 * connecting has succeeded.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace RensaNex
{
    /// <summary>
    /// Connects to \\server with the given credentials through Windows' networking API (mpr.dll)
    /// until disposed.
    /// </summary>
    public class NetworkShareAccesser : IDisposable
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_UPDATE_PROFILE = 1;
        private readonly string _remoteName;

        private NetworkShareAccesser(string remoteName, string userName, string password)
        {
            _remoteName = remoteName;
            var resource = new NETRESOURCE { dwType = RESOURCETYPE_DISK, lpRemoteName = remoteName };
            // Password comes before user name, in the order the native signature declares; a zero
            // flags value and null output buffers request no local drive mapping and no returned
            // access name.
            int result = WNetUseConnection(IntPtr.Zero, resource, password, userName, 0, null, null, null);
            // Any nonzero status aborts construction, and Win32Exception turns the code into the
            // system's message text.
            if (result != 0)
                throw new Win32Exception(result);
        }

        public static NetworkShareAccesser Access(string server, string domain, string userName, string password)
        {
            return new NetworkShareAccesser(@"\\" + server, domain + @"\" + userName, password);
        }

        public void Dispose()
        {
            // fForce is true, so the connection is closed even if files are still open on it.
            WNetCancelConnection2(_remoteName, CONNECT_UPDATE_PROFILE, true);
        }

        /// <summary>
        /// Sequential layout keeps the native NETRESOURCE field order that WNetUseConnection reads;
        /// only the type and remote name are filled in.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll")]
        private static extern int WNetUseConnection(IntPtr hwndOwner, NETRESOURCE lpNetResource, string lpPassword, string lpUserID, int dwFlags, string lpAccessName, string lpBufferSize, string lpResult);

        [DllImport("mpr.dll")]
        private static extern int WNetCancelConnection2(string lpName, int dwFlags, bool fForce);
    }
}
