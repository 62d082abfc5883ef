/*
 * Owns the TCP connection to a remote device and exposes it as streams. Connect creates the socket
 * through InitSocket, which tries to bind it to the local address sharing the first three bytes
 * with the remote address. It then calls ConnectTo up to ten times, until one attempt succeeds or
 * the token is cancelled. InputStream and OutputStream resolve the same way, preferring an SSL
 * stream when one is set. Dispose clears both fields under the same lock that guards socket
 * creation, so a later Connect starts with a fresh socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using BelsaNex.Common;
using System.Net.Security;
using System.IO;

namespace BelsaNex.Mtp
{
    internal class MtpChannel : IDisposable
    {
        private TcpClient mSocket;
        
        private SslStream mSslStream;

        public MtpChannel()
        {

        }
        private bool GetLocalInterface(string hostname, out IPAddress localip)
        {
            localip = IPAddress.Any;
            if (string.IsNullOrEmpty(hostname) || hostname == "0.0.0.0")
            {
                Logger.Instance.Info("MtpChannel:IsSameWlan", "illegal remote address: " + hostname);
                return false;
            }
            IPAddress addr = IPAddress.Any;
            if (!IPAddress.TryParse(hostname, out addr))
            {
                return false;
            }
            string hostName = Dns.GetHostName();
            byte[] maddress = addr.GetAddressBytes();
            foreach (IPAddress hostip in Dns.GetHostAddresses(hostName))
            {
                Logger.Instance.Info("MtpChannel:IsSameWlan", hostip.ToString());
                byte[] saddress = hostip.GetAddressBytes();
                if (maddress[0] == saddress[0] &&
                     maddress[1] == saddress[1] && maddress[2] == saddress[2])
                {
                    localip = hostip;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// When a matching interface is found, the client is bound to it with port 0 so the system
        /// picks the local port and outgoing traffic leaves from that address. Otherwise, or if
        /// binding throws, an unbound client is used.
        /// </summary>
        private void InitSocket(string dst)
        {
            try
            {
                IPAddress localip = IPAddress.Any;
                if (!GetLocalInterface(dst, out localip))
                {
                    mSocket = new TcpClient(AddressFamily.InterNetwork);
                    Logger.Instance.Info("MtpChannel:InitSocket", "no local interface.");
                }
                else
                {
                    IPEndPoint end = new IPEndPoint(localip, 0);
                    mSocket = new TcpClient(end);
                    Logger.Instance.Info("MtpChannel:InitSocket", "IPEndPoint: " + end.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpChannel:InitSocket", ex.Message);
                mSocket = new TcpClient();
            }
        }
        
        public async Task<bool> Connect(string hostname, string servicename,bool bEncrypt,CancellationToken token)
        {
            //
            // connect will ,at worst, block for minutes before it returns a failure
            // currently, we don't use connect timeout, because connect operation moves to background thread 
            //

            // hostname and port
            if (string.IsNullOrEmpty(hostname) || string.IsNullOrEmpty(servicename))
            {
                return false;
            }
            // The loop tests cnt-- > 0, so a start value of 10 allows at most ten connection
            // attempts.
            UInt16 cnt = 10;
            // Only the first creation is locked, matching the lock Dispose takes when it clears
            // the fields.
            lock (this)
            {
                if (mSocket == null)
                {
                    InitSocket(hostname);
                }
            }
            IPAddress target = IPAddress.Any;
            if (!IPAddress.TryParse(hostname, out target))
            {
                Logger.Instance.Error("MtpChannel:Connect", hostname + " is invalid ip address");
                return false;
            }
            while ((cnt--) > 0)
            {
                // Cancellation is checked before each attempt, not during one, and it closes the
                // socket before returning false.
                if (token.IsCancellationRequested)
                {
                    Dispose();
                    return false;
                }
                // Dispose may have cleared the socket between attempts, so an unbound client is
                // created when needed.
                if (null == mSocket)
                {
                    mSocket = new TcpClient();
                }
                if (await ConnectTo(target,servicename,bEncrypt))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Logs every address a reverse lookup of target returns; lookup failures are logged and
        /// swallowed.
        /// </summary>
        private void Resolve(IPAddress target)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(target);
                foreach (IPAddress ip in entry.AddressList)
                {
                    Logger.Instance.Info("MtpChannel:Connect", target.ToString() + " address list: " + ip.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpChannel:Resolve", ex.Message);
            }
        }
        /// <summary>
        /// The port comes from int.Parse, so a non-numeric servicename throws inside the try and
        /// counts as a failed attempt, just like a refused or unreachable connection.
        /// </summary>
        private async Task<bool> ConnectTo(IPAddress target,string servicename,bool bEncrypt)
        {
            //
            // not setting SendTimeout and ReceiveTimeout here, SendTimeout may cause Socket recreation in Mono
            //
            try
            {
                Logger.Instance.Info("MtpChannel:ConnectTo", "start connect to: " + target.ToString() + ":" + servicename + "...");
                await mSocket.ConnectAsync(target, int.Parse(servicename));
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpChannel:ConnectTo", ex.Message);
                return false;
            }
            finally
            {
                Logger.Instance.Info("MtpChannel:ConnectTo", "end connect to: " + target.ToString() + ":" + servicename + "...");
            }
        }
                
        public void Disconnect()
        {
            Dispose();
        }
        /// <summary>
        /// Returns null when neither field is set, for example after Dispose.
        /// </summary>
        public Stream InputStream{
            get { 
                if (mSslStream != null)
                {
                    return mSslStream;
                }
                else if (mSocket != null)
                {
                    return mSocket.GetStream();
                }
                else
                {
                    return null;
                }
            }
        }
        public Stream OutputStream
        {
            get
            {
                if (mSslStream != null)
                {
                    return mSslStream;
                }
                else if (mSocket != null)
                {
                    return mSocket.GetStream();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Errors while closing are logged, and the fields are cleared in finally, so the channel
        /// ends up empty even when Close or Dispose throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (mSocket != null)
                {
                    mSocket.Close();
                }
                if (mSslStream != null)
                {
                    mSslStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error("MtpChannel:Dispose", ex.Message);
            }
            finally
            {
                lock (this)
                {
                    mSocket = null;
                    mSslStream = null;
                }
            }
        }
    }
}
