using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Windows.Forms;

using System.Net.Sockets;
using System.Net;
using System.IO.Pipes;



namespace FileServant
{
    /// <summary>
    /// Commands travel over a named pipe to whichever process serves it. The first process that
    /// finds no server becomes the server and holds the FileStore, the share list and the FTP/HTTP
    /// servers. Each request is one line: a command name, then space-separated arguments, each
    /// Base64 of UTF-8 text. The reply is one line.
    /// </summary>
    public class Control
    {
        private FileStore fileStore;

        /// <summary>
        /// Set on the RunServer thread and polled by WaitForNoServer on another thread.
        /// </summary>
        private volatile bool serverIsRunning = false;

        private List<FileStore.RootShare> shares;

        private HttpServer httpServerIPv4;
        private HttpServer httpServerIPv6;

        private FtpServer ftpServerIPv4;
        private FtpServer ftpServerIPv6;




        /** COMMANDS **/

        /*
         * Create a share. If successful, a RootShare object will be returned.
         * If not, NULL will be returned.
         */
        public FileStore.RootShare CreateShare(FileStore.URL url, String path, FileStore.Permission permission, String user, String password)
        {
            EnsureRunningServer();

            // The quotes keep each argument non-empty after encoding and let the server tell a
            // value from none; e.g. "me" is sent as "\"me\"". An empty string is sent like null,
            // so the server treats it as absent.
            user = user == null ? "\"\"" : "\"" + user + "\"";
            password = password == null ? "\"\"" : "\"" + password + "\"";

            // The server maps anything but "rw" to read.
            String permStr = (permission == FileStore.Permission.readwrite ? "rw" : "r");

            // Base64 keeps spaces inside paths or passwords from splitting the line, e.g. "My
            // Documents" stays one token.
            String result = RemoteExecute("CreateShare " + ToBase64(url.GetURL()) + " " + ToBase64(path) + " " + ToBase64(permStr) + " " + ToBase64(user) + " " + ToBase64(password));
            if (result == "ERROR")
                return null;

            return FileStore.RootShare.FromString(result);
        }


        /*
         * Deletes one share from the given url of the root share.
         * If no share exists in the given URL (such as if it was already deleted)
         * then nothing will happen.
         * 
         * This returns null on ERROR, otherwise it returns "SUCCESS"
         * if the root share was successfully deleted.
         */
        public String DeleteShare(FileStore.URL rootUrl)
        {
            EnsureRunningServer();

            // The server answers "ERROR" when no share has this root name, so that case also
            // returns null.
            String result = RemoteExecute("DeleteShare " + ToBase64(rootUrl.GetURL()));
            if (result == "ERROR")
                return null;

            return result;
        }


        /*
         * Deletes all shares and all files in it.
         * 
         * Returns:
         *    "SUCCESS"    if all shares were successfully deleted
         *    NULL         if ERROR
         */
        public String DeleteAll()
        {
            EnsureRunningServer();

            String result = RemoteExecute("DeleteAll");
            if (result == "ERROR")
                return null;

            return result;
        }


        /** Returns a list of all currently-shared directories and
         * their permissions and passwords, etc. Or, if an error
         * occurred, an empty list is returned.
         */
        public List<FileStore.RootShare> ListShares()
        {
            EnsureRunningServer();

            String result = RemoteExecute("ListShares");

            List<FileStore.RootShare> shares = new List<FileStore.RootShare>();
            if (result == "ERROR")
                return shares;

            // An empty reply means no shares; splitting it would give one empty token.
            if (result == "")
                return shares;

            foreach (String share in result.Split(" ".ToCharArray()))
            {
                FileStore.RootShare rshare = FileStore.RootShare.FromString(FromBase64(share));
                // Entries that fail to parse are dropped, so the list can be shorter than the
                // reply.
                if (rshare != null)
                    shares.Add(rshare);
            }
            return shares;
        }


        /*
         * Returns the FTP and HTTP ports of the server.
         */
        public int[] GetFtpHttpPorts()
        {
            EnsureRunningServer();

            // [0] is FTP and [1] is HTTP. Both stay 0 when the reply can't be parsed, and the
            // server itself sends 0 for a protocol with no server.
            int[] ports = new int[2];

            String[] result = RemoteExecute("Ports").Split(" ".ToCharArray());
            try
            {
                ports[0] = int.Parse(result[0]);
                ports[1] = int.Parse(result[1]);
            }
            catch (Exception e)
            {
            }

            return ports;
        }




        /** SERVER **/
        /*
         * Gets TcpListeners. The argument tryPorts is a list of ports to
         * try to bind to first. If that fails, then the OS will automatically
         * pick a port for us.
         * 
         * Returns an array of TcpListener of length 2:
         * [0] will have an IPv4 TcpListener, or null if this PC does not support IPv4
         * [1] will have an IPv6 TcpListener, or null if this PC does not support IPv6
         * If one is not null, the other will not be either, since both v4 and v6 TcpListeners
         * will bind to the same port.
         * 
         * This function tries it's best. An error will be returned if:
         * IPv4 or IPv6 addresses are not supported by either the hardware or the OS.
         * Both the given tryPorts AND any port returned by the OS failed.
         * 
         * If IPv4 is supported, a [0] IPv4 TcpListener will always be assigned, possibly by the OS.
         * If IPv6 is supported, a [1] IPv6 TcpListener will always be assigned, possibly by the OS.
         */
        private TcpListener[] GetTcpListeners(int[] tryPorts)
        {
            TcpListener ipv4listener = null;
            TcpListener ipv6listener = null;


            bool ipv4 = Socket.OSSupportsIPv4;
            bool ipv6 = Socket.OSSupportsIPv6;


            // First, we try the given ports. We keep trying until
            // we succeed.
            for (int i = 0; i < tryPorts.Length; i++)
            {

                // Try for IPv4 and IPv6
                try
                {
                    // Both families share one port. IPv4 binds first, then IPv6 takes the port
                    // IPv4 actually got, which matters when the OS picked it. A failure on either
                    // side stops both, so a pair is all or nothing.
                    if (ipv4 && ipv6)
                    {
                        // Try to bind to IPv4 and IPv6
                        ipv4listener = new TcpListener(IPAddress.Any, tryPorts[i]);
                        ipv4listener.Start();

                        ipv6listener = new TcpListener(IPAddress.IPv6Any, ((IPEndPoint)ipv4listener.LocalEndpoint).Port);
                        // Without IPv6Only the IPv6 socket may also take IPv4 traffic on this port
                        // and collide with the IPv4 listener already bound.
                        ipv6listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                        ipv6listener.Start();
                    }
                    else if (ipv4)
                    {
                        // Try to bind to IPv4 only
                        ipv4listener = new TcpListener(IPAddress.Any, tryPorts[i]);
                        ipv4listener.Start();
                    }
                    else if (ipv6)
                    {
                        // Try to bind to IPv6 only
                        ipv6listener = new TcpListener(IPAddress.IPv6Any, tryPorts[i]);
                        ipv6listener.Start();
                    }
                }
                catch (Exception e)
                {
                    // Stops whatever this attempt bound, so the next port starts with nothing
                    // held.
                    try
                    {
                        if (ipv4listener != null)
                            ipv4listener.Stop();
                    }
                    catch (Exception e2) { }
                    ipv4listener = null;

                    try
                    {
                        if (ipv6listener != null)
                            ipv6listener.Stop();
                    }
                    catch (Exception e2) { }
                    ipv6listener = null;
                }


                // Check if we've succeeded
                if (ipv4listener != null || ipv6listener != null)
                    break;
            }


            // All else failed? Now we get creative...
            if (ipv4listener == null && ipv6listener == null)
            {
                // Port 0 makes the OS pick one. The port picked for IPv4 may already be taken for
                // IPv6, so this retries up to 20 times. Both listeners stay null if every try
                // fails or neither family is supported.
                int maxTries = 20;
                while (maxTries-- > 0)
                {
                    // Try for IPv4 and IPv6
                    try
                    {
                        // We assume that the OS should never give us the same port multiple
                        // times in a row (and when it does, we'll just keep trying until
                        // it works...)
                        if (ipv4 && ipv6)
                        {
                            // Try to bind to IPv4 and IPv6
                            ipv4listener = new TcpListener(IPAddress.Any, 0);
                            ipv4listener.Start();

                            ipv6listener = new TcpListener(IPAddress.IPv6Any, ((IPEndPoint)ipv4listener.LocalEndpoint).Port);
                            ipv6listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                            ipv6listener.Start();
                        }
                        else if (ipv4)
                        {
                            // Try to bind to IPv4 only
                            ipv4listener = new TcpListener(IPAddress.Any, 0);
                            ipv4listener.Start();
                        }
                        else if (ipv6)
                        {
                            // Try to bind to IPv6 only
                            ipv6listener = new TcpListener(IPAddress.IPv6Any, 0);
                            ipv6listener.Start();
                        }
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            if (ipv4listener != null)
                                ipv4listener.Stop();
                        }
                        catch (Exception e2) { }
                        ipv4listener = null;

                        try
                        {
                            if (ipv6listener != null)
                                ipv6listener.Stop();
                        }
                        catch (Exception e2) { }
                        ipv6listener = null;
                    }


                    // Check if we've succeeded
                    if (ipv4listener != null || ipv6listener != null)
                        break;
                }
            }


            // Done
            return new TcpListener[2] { ipv4listener, ipv6listener };
        }





        /** COMMANDS **/
        private String Execute(String command)
        {
            // Every failure yields "ERROR": an exception, or a branch that falls through because
            // no share was made or none matched.
            try
            {
                // What command?
                String[] args = command.Split(" ".ToCharArray());
                // args[0] is the raw command name and the rest are decoded. An argument that is
                // not Base64 throws, which gives "ERROR".
                for (int i = 1; i < args.Length; i++)
                    args[i] = FromBase64(args[i]);

                if (command.StartsWith("CreateShare "))
                {
                    String url = args[1];
                    String path = args[2];
                    String perm = args[3];
                    // Strips the quotes CreateShare added, e.g. "\"me\"" becomes "me". The bare
                    // pair of quotes becomes null.
                    String user = args[4] == "\"\"" ? null : args[4].Substring(1, args[4].Length - 2);
                    String password = args[5] == "\"\"" ? null : args[5].Substring(1, args[5].Length - 2);

                    FileStore.RootShare share = fileStore.CreateShare(new FileStore.URL(url), path, perm == "rw" ? FileStore.Permission.readwrite : FileStore.Permission.read, user, password);

                    if (share != null)
                    {
                        // Enough to start servers??
                        if (ftpServerIPv4 == null && ftpServerIPv6 == null)
                        {
                            // No listeners yet...start some
                            TcpListener[] listeners = GetTcpListeners(new int[] { 21, 2121, 2100, 21000, 21021, 21210 });
                            TcpListener ipv4listener = listeners[0];
                            TcpListener ipv6listener = listeners[1];

                            // A null listener leaves that family without a server. With both null
                            // there is no FTP server and Ports reports 0.
                            if (ipv4listener != null)
                                ftpServerIPv4 = new FtpServer(ipv4listener, new FtpFileHandler(fileStore));

                            if (ipv6listener != null)
                                ftpServerIPv6 = new FtpServer(ipv6listener, new FtpFileHandler(fileStore));
                        }


                        // Enough to start ourselves??
                        if (httpServerIPv4 == null && httpServerIPv6 == null)
                        {
                            // No listeners yet...start some
                            TcpListener[] listeners = GetTcpListeners(new int[] { 80, 8080, 8000, 8888, 8008, 8800, 8880, 800 });
                            TcpListener ipv4listener = listeners[0];
                            TcpListener ipv6listener = listeners[1];

                            if (ipv4listener != null)
                                httpServerIPv4 = new HttpServer(ipv4listener, new HttpFileHandler(fileStore));

                            if (ipv6listener != null)
                                httpServerIPv6 = new HttpServer(ipv6listener, new HttpFileHandler(fileStore));
                        }


                        
                        /** organize shares, based on url**/
                        int index = shares.Count;
                        // Keeps shares ordered by culture-sensitive comparison of root name
                        // against the new url, with a new share placed after equal names.
                        // ListShares replies in this order.
                        for (int i = 0; i < shares.Count; i++)
                        {
                            if (shares[i].rootDirName.CompareTo(url) > 0)
                            {
                                index = i;
                                break;
                            }
                        }
                        shares.Insert(index, share);


                        return share.ToString();
                    }
                }
                else if (command.StartsWith("DeleteShare "))
                {
                    Console.WriteLine("DELETESHARE!!!");
                    FileStore.URL rootUrl = new FileStore.URL(args[1]);

                    for (int i = 0; i < shares.Count; i++)
                    {
                        FileStore.RootShare share = shares[i];
                        Console.WriteLine(share.rootDirName);
                        Console.WriteLine(rootUrl.GetURL());
                        // Both sides come from FileStore.URL.GetURL, so names match in that form.
                        if (share.rootDirName == rootUrl.GetURL())
                        {
                            shares.Remove(share);
                            fileStore.DeleteShare(share);
                            // Removing the last share stops all servers. The next share binds
                            // again, possibly on other ports, and the pipe server ends after its
                            // next idle timeout.
                            if (shares.Count == 0)
                            {
                                // Stop servers
                                if (ftpServerIPv4 != null)
                                {
                                    ftpServerIPv4.KillServer();
                                    ftpServerIPv4 = null;
                                }

                                if (ftpServerIPv6 != null)
                                {
                                    ftpServerIPv6.KillServer();
                                    ftpServerIPv6 = null;
                                }

                                if (httpServerIPv4 != null)
                                {
                                    httpServerIPv4.KillServer();
                                    httpServerIPv4 = null;
                                }

                                if (httpServerIPv6 != null)
                                {
                                    httpServerIPv6.KillServer();
                                    httpServerIPv6 = null;
                                }
                            }

                            return "SUCCESS";
                        }
                    }
                }
                else if (command == "DeleteAll")
                {
                    // With no shares there is nothing to stop, and the reply is still "SUCCESS".
                    if (shares.Count > 0)
                    {
                        // Delete the shares from FileStore
                        foreach (FileStore.RootShare share in shares)
                            fileStore.DeleteShare(share);


                        if (ftpServerIPv4 != null)
                        {
                            ftpServerIPv4.KillServer();
                            ftpServerIPv4 = null;
                        }

                        if (ftpServerIPv6 != null)
                        {
                            ftpServerIPv6.KillServer();
                            ftpServerIPv6 = null;
                        }

                        if (httpServerIPv4 != null)
                        {
                            httpServerIPv4.KillServer();
                            httpServerIPv4 = null;
                        }

                        if (httpServerIPv6 != null)
                        {
                            httpServerIPv6.KillServer();
                            httpServerIPv6 = null;
                        }

                        // Delete our shares
                        shares.Clear();
                    }

                    return "SUCCESS";
                }
                else if (command.StartsWith("ListShares"))
                {
                    // Build a space-separated list of all shares
                    String share_list = "";
                    foreach (FileStore.RootShare share in shares)
                    {
                        String shareStr = ToBase64(share.ToString());
                        // Tokens are joined by single spaces with none trailing. No shares gives
                        // an empty reply, which ListShares checks for.
                        if (share_list == "")
                            share_list = shareStr;
                        else
                            share_list = share_list + " " + shareStr;
                    }

                    return share_list;
                }
                else if (command == "Ports")
                {
                    // Both families of a protocol listen on one port, so either server gives it. 0
                    // means that protocol has no server.
                    FtpServer ftp = ftpServerIPv4 != null ? ftpServerIPv4 : ftpServerIPv6;
                    HttpServer http = httpServerIPv4 != null ? httpServerIPv4 : httpServerIPv6;

                    String ports = (ftp != null ? ftp.port : 0) + " " + (http != null ? http.port : 0);
                    return ports;
                }
            }
            catch (Exception e)
            {
            }

            return "ERROR";
        }


        /// <summary>
        /// Connects with a 1 s timeout; a failed connect closes the pipe and rethrows. The server
        /// answers one command per connection, so each call opens a new one.
        /// </summary>
        public String RemoteExecute(String command)
        {
            NamedPipeClientStream pipe = new NamedPipeClientStream(Util.toolPipeName);
            try { pipe.Connect(1000); } catch (Exception) { pipe.Close(); throw; }
            if (pipe.IsConnected)
            {
                try
                {
                    // Send the command
                    StreamWriter writer = new StreamWriter(pipe);
                    writer.WriteLine(command);
                    // StreamWriter buffers; without Flush the server would wait for a line that
                    // never arrives.
                    writer.Flush();

                    String result = ReadLineFromStream(pipe);
                    return result;
                }
                finally
                {
                    pipe.Close();
                }
            }

            return null;
        }


        private static String ToBase64(String s)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);

            return Convert.ToBase64String(bytes);
        }

        private static String FromBase64(String s)
        {
            byte[] bytes = Convert.FromBase64String(s);
            String result = System.Text.Encoding.UTF8.GetString(bytes);

            return result;
        }


        /// <summary>
        /// Reads byte by byte so nothing past the newline is consumed. Testing single bytes for
        /// '\n' and '\r' works in UTF-8, whose multi-byte sequences never contain them. Every '\r'
        /// is dropped, and end of stream ends the line, giving "" if nothing came.
        /// </summary>
        private static String ReadLineFromStream(Stream readFrom)
        {
            List<byte> result = new List<byte>();
            int b;
            for (b = readFrom.ReadByte(); b >= 0; b = readFrom.ReadByte())
            {
                char chr = (char)b;
                if (chr == '\n')
                    break;

                if (chr != '\r')
                    result.Add((byte)b);
            }
            return System.Text.Encoding.UTF8.GetString(result.ToArray());
        }




        /// <summary>
        /// The 250 ms pause gives the RunServer thread time to set serverIsRunning, which it does
        /// only once it has started. Without the pause a fresh server could be missed and the
        /// process could exit at once. If this process never became the server, this returns after
        /// the pause.
        /// </summary>
        public void WaitForNoServer()
        {
            // Long delay
            Thread.Sleep(250);

            // Now wait
            while (serverIsRunning)
                Thread.Sleep(1000);
        }


        /// <summary>
        /// Probes the pipe for 200 ms and returns if some process answers. Otherwise it creates the
        /// pipe with a single instance. If another process created it first, the constructor
        /// throws, nothing starts here, and the command goes to that process. The lock only orders
        /// callers inside this process.
        /// </summary>
        private void EnsureRunningServer()
        {
            NamedPipeServerStream namedPipeServer = null;

            lock (this)
            {
                try
                {
                    NamedPipeClientStream runningServer = new NamedPipeClientStream(Util.toolPipeName);
                    try
                    {
                        runningServer.Connect(200);
                        runningServer.Close();
                        return;
                    }
                    catch (Exception e) { }

                    namedPipeServer = new NamedPipeServerStream(Util.toolPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                }
                catch (Exception e)
                {
                }
            }

            if (namedPipeServer != null)
            {
                // Main ends the process with Environment.Exit, which would also end this thread,
                // so Main waits in WaitForNoServer first.
                Thread thread = new Thread(new ParameterizedThreadStart(RunServer));
                thread.Start(namedPipeServer);
            }
        }


        private void RunServer(Object o)
        {
            NamedPipeServerStream namedPipeServer = (NamedPipeServerStream)o;
            try
            {
                // Create our structures
                fileStore = new FileStore();
                // fileStore and shares exist only in the serving process. They are set before
                // serverIsRunning and touched only on this thread, which runs every Execute.
                shares = new List<FileStore.RootShare>();

                serverIsRunning = true;
                IAsyncResult res = null;
                while (true)
                {
                    // Wait for a connection
                    if (res == null)
                        res = namedPipeServer.BeginWaitForConnection(new AsyncCallback(PipeConnected), this);
                    // The 10 s timeout is the only point where an empty share list ends the
                    // server. A server with no shares therefore lives until 10 s pass with no
                    // connection; e.g. a /list with nothing running keeps its process alive about
                    // 10 s.
                    if (res.AsyncWaitHandle.WaitOne(10000))
                    {
                        namedPipeServer.EndWaitForConnection(res);
                        res = null;
                        try
                        {
                            // Read the message
                            String command = ReadLineFromStream(namedPipeServer);

                            String result = Execute(command);


                            // Return the message
                            StreamWriter sw = new StreamWriter(namedPipeServer);
                            sw.WriteLine(result);
                            sw.Flush();
                        }
                        catch (Exception e)
                        {
                        }
                        finally
                        {
                            try
                            {
                                // Disconnect frees the single pipe instance so the next client can
                                // connect. Each connection carries exactly one command.
                                namedPipeServer.Disconnect();
                            }
                            catch (Exception e)
                            {
                            }
                        }

                        // Done, continue
                        continue;
                    }

                    // If we have no shares left...stop
                    if (shares.Count == 0)
                        break;
                }
            }
            finally
            {
                // Closing the pipe lets a later process become the server, and clearing the flag
                // releases WaitForNoServer.
                namedPipeServer.Close();
                serverIsRunning = false;
            }
        }


        /// <summary>
        /// Completion is observed through the wait handle in RunServer, so the callback has nothing
        /// to do.
        /// </summary>
        private void PipeConnected(IAsyncResult ar) { }
}
}
