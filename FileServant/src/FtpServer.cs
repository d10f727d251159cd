/*
 * Runs a small FTP front end. A background thread accepts control connections. Each client then
 * gets its own background thread, which sends the greeting, takes USER and PASS, and hands the
 * session to an FtpHandler along with a DataStreamHandler for that client. The DataStreamHandler
 * remembers the data-connection setup chosen by the last PORT, EPRT, PASV or EPSV call and opens
 * the data stream on demand, turning any failure into an FtpException that carries a ready reply
 * line. FtpServer keeps the open clients in a list guarded by a lock on itself, so KillServer can
 * close them all while client threads remove themselves on exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FtpServer;

namespace FtpServer
{
    /*****************************************************************************************************************/
    public interface FtpHandler
    {
        /// <summary>
        /// Called on the client's own thread after login. The server closes the connection once
        /// this returns or throws, so the handler must run the whole session inside this call.
        /// </summary>
        void Handle(string user, string pass, Stream commandStream, DataStreamHandler dataStreamHandler, IPAddress clientIP);
    }

    /*****************************************************************************************************************/
    // The message is a whole FTP reply line.
    public class FtpException : Exception
    {
        public FtpException(string argReply)
            : base(argReply)
        {
        }
    }

    /*****************************************************************************************************************/
    // The data connection of one control connection: passive (PASV, EPSV) or active (PORT, EPRT).
    public class DataStreamHandler
    {
        IPAddress localAddress;
        /// <summary>
        /// The client's address from the control connection. GetDataStream refuses any active
        /// endpoint on another address.
        /// </summary>
        IPAddress remoteAddress;
        /// <summary>
        /// At most one of activeEndPoint and passiveListener is in use at a time. The active
        /// setters drop the listener through CloseAnyClient, and Listen nulls the endpoint.
        /// </summary>
        IPEndPoint activeEndPoint;
        TcpListener passiveListener;
        TcpClient dataClient;

        public DataStreamHandler(IPAddress argLocalAddress, IPAddress argRemoteAddress)
        {
            localAddress = argLocalAddress;
            remoteAddress = argRemoteAddress;
        }

        public void SetPORT(string arg)
        {
            // Dropping any passive listener here is what makes GetDataStream take the active
            // branch.
            CloseAnyClient();
            try
            {
                string[] n = arg.Trim().Split(',');
                activeEndPoint = new IPEndPoint(IPAddress.Parse(n[0] + "." + n[1] + "." + n[2] + "." + n[3]), int.Parse(n[4]) * 256 + int.Parse(n[5]));
            }
            catch (Exception e)
            {
                throw new FtpException("501 Syntax error in parameters or arguments.");
            }
        }

        /// <summary>
        /// The first character is the delimiter, so '|2|::1|5282|' splits into '', '2', '::1',
        /// '5282', '' and fields[2] and fields[3] are the address and port. The protocol field is
        /// not read. An empty argument fails on s[0] and gives 501 like any other parse error.
        /// </summary>
        public void SetEPRT(string arg)
        {
            CloseAnyClient();
            try
            {
                string s = arg.Trim();
                string[] fields = s.Split(s[0]);
                activeEndPoint = new IPEndPoint(IPAddress.Parse(fields[2]), int.Parse(fields[3]));
            }
            catch (Exception e)
            {
                throw new FtpException("501 Syntax error in parameters or arguments.");
            }
        }

        /// <summary>
        /// Answers in the PASV form '(h1,h2,h3,h4,p1,p2)'. A listener on port 50000 gives p1 = 195
        /// and p2 = 80, since 195*256+80 = 50000. An IPv4-mapped IPv6 local address is turned back
        /// into its four IPv4 bytes for the reply.
        /// </summary>
        public string SetPASV()
        {
            IPAddress ipv4 = localAddress.IsIPv4MappedToIPv6 ? localAddress.MapToIPv4() : localAddress;
            int port = Listen(ipv4);
            return "(" + string.Join(",", ipv4.GetAddressBytes()) + "," + (port / 256) + "," + (port % 256) + ")";
        }

        public string SetEPSV(string arg, AddressFamily addressFamily)
        {
            // The EPSV reply carries only the port, so the listener stays on the control
            // connection's own local address.
            return "(|||" + Listen(localAddress) + "|)";
        }

        /// <summary>
        /// Port 0 lets the operating system pick a free port, which is read back from the started
        /// listener. Nulling activeEndPoint keeps an earlier PORT or EPRT from being used once this
        /// listener is closed.
        /// </summary>
        private int Listen(IPAddress argAddress)
        {
            CloseAnyClient();
            activeEndPoint = null;
            passiveListener = new TcpListener(argAddress, 0);
            passiveListener.Start();
            return ((IPEndPoint)passiveListener.LocalEndpoint).Port;
        }

        /// <summary>
        /// In passive mode this waits up to 30 seconds (Poll takes microseconds) for the client to
        /// connect, then accepts. In active mode it connects out to the recorded endpoint. Any
        /// failure, including a call with neither mode set, closes what is open and becomes a 425
        /// FtpException.
        /// </summary>
        public Stream GetDataStream()
        {
            try
            {
                if (passiveListener != null)
                {
                    if (!passiveListener.Server.Poll(30000000, SelectMode.SelectRead))
                        throw new TimeoutException();
                    dataClient = passiveListener.AcceptTcpClient();
                }
                else
                {
                    // an active connection goes back to the client only
                    if (!activeEndPoint.Address.Equals(remoteAddress))
                        throw new FtpException("425 Can't open data connection.");
                    dataClient = new TcpClient(activeEndPoint.AddressFamily);
                    dataClient.Connect(activeEndPoint);
                }
                // dataClient is kept so that CloseAnyClient can close this connection after the
                // transfer.
                return dataClient.GetStream();
            }
            catch (Exception e)
            {
                CloseAnyClient();
                throw new FtpException("425 Can't open data connection.");
            }
        }

        /// <summary>
        /// Closes the data connection and stops the passive listener, nulling both, so repeated
        /// calls do nothing more. The active endpoint is kept.
        /// </summary>
        public void CloseAnyClient()
        {
            if (dataClient != null)
                dataClient.Close();
            dataClient = null;

            if (passiveListener != null)
                passiveListener.Stop();
            passiveListener = null;
        }
    }
}

namespace FileServant
{
    /*****************************************************************************************************************/
    public class FtpServer
    {
        TcpListener connectionListener;
        FtpHandler handler;
        /// <summary>
        /// Holds every accepted control connection until its Serve thread ends. It is guarded by
        /// lock(this) in all three places it is used.
        /// </summary>
        List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Cleared by KillServer to end the accept loop.
        /// </summary>
        bool running_ = true;

        /// <summary>
        /// The port the listener is bound to, read once in the constructor.
        /// </summary>
        public int port;

        /*****************************************************************************************************************/
        public FtpServer(TcpListener argConnectionListener, FtpHandler argHandler)
        {
            // The accept thread starts at the end of the constructor, and AcceptTcpClient needs a
            // started listener, so the listener should already be started when it is passed in.
            connectionListener = argConnectionListener;
            handler = argHandler;

            // Checked before the thread starts, so no accept loop runs without a handler.
            if (handler == null)
                throw new NullReferenceException();

            port = ((IPEndPoint)connectionListener.LocalEndpoint).Port;

            new Thread(new ThreadStart(RunServer)).Start();
        }

        /*****************************************************************************************************************/
        public void KillServer()
        {
            // The flag is cleared before the listener stops. Stopping makes the blocked
            // AcceptTcpClient throw, and the loop then leaves at its next check instead of waiting
            // again.
            running_ = false;

            try
            {
                connectionListener.Stop();
            }
            catch (Exception)
            {
            }

            // Closing the clients makes their Serve threads fail and run their finally blocks.
            // Those blocks wait on this same lock until the loop is done, so the list does not
            // change while it is walked.
            lock (this)
            {
                foreach (TcpClient client in clients)
                    client.Close();
            }
        }

        /*****************************************************************************************************************/
        private void RunServer()
        {
            // Errors from AcceptTcpClient are swallowed, including the one after KillServer stops
            // the listener, and the loop rechecks running_.
            while (running_)
            {
                try
                {
                    TcpClient tcpClient = connectionListener.AcceptTcpClient();
                    lock (this)
                    {
                        clients.Add(tcpClient);
                    }
                    Thread clientThread = new Thread(new ParameterizedThreadStart(Serve));
                    // Background threads, so open sessions don't keep the process alive.
                    clientThread.IsBackground = true;
                    clientThread.Start(tcpClient);
                }
                catch (Exception e)
                {
                }
            }
        }

        /*****************************************************************************************************************/
        // Greets the client, takes USER and PASS, then hands the connection to the handler.
        private void Serve(object argTcpClient)
        {
            TcpClient tcpClient = (TcpClient)argTcpClient;
            try
            {
                NetworkStream stream = tcpClient.GetStream();
                StreamWriter writer = Util.GetStreamWriter(stream);
                writer.AutoFlush = true;
                // Reply lines end in CRLF, and AutoFlush sends each one at once.
                writer.Write("220 " + Util.toolName + " ready.\r\n");

                string user = null;
                string pass = null;
                // Any user name and password are accepted here; checking them is left to the
                // handler. A PASS after a USER ends the loop with 230, while a PASS before any
                // USER gets 530.
                while (pass == null)
                {
                    string line = Util.ReadLineFromStream(stream).Trim();
                    // Commands match by prefix on the lower-cased line, and the argument is
                    // everything after the first space. 'USER anonymous' gives 'anonymous'; a bare
                    // 'PASS' gives an empty, non-null password that still ends the loop.
                    string cmd = line.ToLower();
                    string arg = line.IndexOf(' ') > 0 ? line.Substring(line.IndexOf(' ') + 1) : "";

                    if (cmd.StartsWith("user"))
                    {
                        user = arg;
                        writer.Write("331 Please specify the password.\r\n");
                    }
                    else if (cmd.StartsWith("pass") && user != null)
                    {
                        pass = arg;
                        writer.Write("230 Login successful.\r\n");
                    }
                    else if (cmd.StartsWith("quit"))
                    {
                        writer.Write("221 Goodbye.\r\n");
                        return;
                    }
                    else
                    {
                        writer.Write("530 Please login with USER and PASS.\r\n");
                    }
                }

                // The DataStreamHandler gets the server's local address for PASV and EPSV replies,
                // and the client's address, which is the only target active transfers may connect
                // to.
                handler.Handle(user, pass, stream, new DataStreamHandler(((IPEndPoint)tcpClient.Client.LocalEndPoint).Address, ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address), ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address);
            }
            catch (Exception e)
            {
            }
            finally
            {
                // Runs on every exit, including QUIT and any exception, so the client leaves the
                // list and its socket is closed.
                lock (this)
                {
                    clients.Remove(tcpClient);
                }
                tcpClient.Close();
            }
        }
    }
}
