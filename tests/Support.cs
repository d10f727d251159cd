/*
 * Holds the helpers shared by the tests. Paths finds the build folder and the first ancestor
 * holding "stubs", makes unique temporary folders and quotes text for a POSIX shell. Command runs
 * FileServant.exe through stubs/cmd inside script, so the program sees a terminal, and a
 * background thread collects its output. Served creates the /Docs share over a Control and sends
 * raw HTTP; Ftp is a minimal FTP client. Parallel test runs are turned off because tests share the
 * static pipe name, environment variables and the app-data log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FileServant;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileServant.Tests
{
    /*****************************************************************************************************************/
    static class Paths
    {
        public static string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static string Root()
        {
            string dir = Bin;
            // Bin ends in '/', and GetDirectoryName of "a/b/" returns "a/b", hence the trim. If no
            // ancestor holds "stubs", the climb reaches null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fstest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string Quote(string argText)
        {
            // Each single quote closes the quoted text, adds an escaped quote and reopens it: it's
            // becomes 'it'\''s'.
            return "'" + argText.Replace("'", "'\\''") + "'";
        }
    }

    /*****************************************************************************************************************/
    // FileServant.exe typed at the command prompt (stubs/cmd), in a terminal (script) with its own app-data folder.
    class Command
    {
        public Process process;
        Thread reader;
        StringBuilder output = new StringBuilder();

        public Command(string argConfigHome, string argProxy, params string[] args)
        {
            // The fixed 120x40 terminal size keeps the program's output layout the same on every
            // run.
            string line = "stty cols 120 rows 40; " + Paths.Quote(Path.Combine(Paths.Root(), "stubs/cmd")) + " /c mono " + Paths.Quote(Path.Combine(Paths.Bin, "FileServant.exe"));
            foreach (string arg in args)
                line += " " + Paths.Quote(arg);

            // script runs the line in a pseudo-terminal; -q keeps it quiet, -e passes on the
            // child's exit code, -f flushes output at once, and the transcript goes to /dev/null.
            ProcessStartInfo info = new ProcessStartInfo("script", "-qefc " + Paths.Quote(line) + " /dev/null");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardInput = true;
            // Pointing XDG_CONFIG_HOME at its own folder gives the process its own app-data
            // folder, as Mono maps ApplicationData there.
            info.EnvironmentVariables["XDG_CONFIG_HOME"] = argConfigHome;
            info.EnvironmentVariables["http_proxy"] = argProxy;
            process = Process.Start(info);
            // Draining stdout on its own thread keeps the pipe from filling and blocking the
            // process. Appends are under the same lock that Output takes.
            reader = new Thread(() =>
            {
                char[] buffer = new char[4096];
                for (int n; (n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0; )
                    lock (output) { output.Append(buffer, 0, n); }
            });
            reader.Start();
        }

        public string Output
        {
            // Carriage returns are stripped because the terminal turns each newline into CRLF.
            get { lock (output) { return output.ToString().Replace("\r", ""); } }
        }

        public string WaitFor(string argText)
        {
            // Polls every 100 ms for up to 300 rounds, about 30 s, and stops early if the process
            // exits. The assert then fails with the output gathered so far.
            for (int n = 0; n < 300 && !Output.Contains(argText) && !process.HasExited; n++)
                Thread.Sleep(100);
            Assert.Contains(argText, Output);
            return Output;
        }

        public bool Ended(int argSeconds)
        {
            return process.WaitForExit(argSeconds * 1000);
        }

        public static string Run(string argConfigHome, params string[] args)
        {
            Command c = new Command(argConfigHome, "", args);
            Assert.True(c.Ended(60));
            // Joining the reader after exit ensures all output has been appended before it is
            // returned.
            c.reader.Join();
            return c.Output;
        }
    }

    /*****************************************************************************************************************/
    // Shares created through the Control, as the program does, on a pipe of the test's own.
    class Served : IDisposable
    {
        public Control control = new Control();
        public string folder = Paths.NewFolder();
        public int ftpPort;
        public int httpPort;

        public Served(FileStore.Permission argPermission, string argUser = null, string argPass = null)
        {
            Util.toolPipeName = "FileServantTest" + Guid.NewGuid().ToString("N");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello world");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            Assert.NotNull(control.CreateShare(new FileStore.URL("Docs"), folder, argPermission, argUser, argPass));
            // The ports come in FTP-then-HTTP order.
            int[] ports = control.GetFtpHttpPorts();
            ftpPort = ports[0];
            httpPort = ports[1];
        }

        public void Dispose()
        {
            control.DeleteAll();
        }

        // argMissing: bytes of the body that the client leaves out before it stops sending
        public string Http(string argRequest, string argBody = "", int argMissing = 0)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", httpPort))
            {
                // Content-Length counts the body's UTF-8 bytes plus argMissing. Any header lines
                // in argRequest come before Host, which is always added.
                byte[] bytes = Encoding.UTF8.GetBytes(argRequest + "\r\nHost: localhost\r\nContent-Length: " + (Encoding.UTF8.GetByteCount(argBody) + argMissing) + "\r\n\r\n" + argBody);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Half-closing the send side lets the server see end of stream after the body.
                // ReadToEnd then waits, for at most the 30 s timeout, until the server closes.
                client.Client.Shutdown(SocketShutdown.Send);
                client.ReceiveTimeout = 30000;
                return new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd();
            }
        }
    }

    /*****************************************************************************************************************/
    // A plain FTP client: one control connection, data connections in the mode given.
    class Ftp : IDisposable
    {
        TcpClient control;
        StreamReader reader;
        public string mode = "PASV";

        public Ftp(int argPort, string argUser = "anonymous", string argPass = "guest", string argFrom = "127.0.0.1")
        {
            // Binding the local end to argFrom, on any free port, makes the server see that source
            // address.
            control = new TcpClient(new IPEndPoint(IPAddress.Parse(argFrom), 0));
            control.Connect("127.0.0.1", argPort);
            reader = new StreamReader(control.GetStream(), Encoding.UTF8);
            Assert.StartsWith("220", Reply());
            // A null user skips the login so a test can send commands unauthenticated.
            if (argUser != null)
            {
                Assert.StartsWith("331", Send("USER " + argUser));
                Assert.StartsWith("230", Send("PASS " + argPass));
            }
        }

        public void Dispose()
        {
            control.Close();
        }

        public string Reply()
        {
            string reply = reader.ReadLine() + "\n";
            // A '-' after the three-digit code marks a multi-line reply, which runs until a line
            // starting with the same code and a space, e.g. "211-" through "211 ".
            if (reply[3] == '-')
            {
                string line;
                do
                {
                    line = reader.ReadLine();
                    reply += line + "\n";
                } while (!line.StartsWith(reply.Substring(0, 3) + " "));
            }
            return reply;
        }

        public string Send(string argLine)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(argLine + "\r\n");
            control.GetStream().Write(bytes, 0, bytes.Length);
            return Reply();
        }

        // Runs a command with a data connection; returns the data read and the replies. Mode "dropped": a passive
        // connection that the client resets before the command.
        public string Transfer(string argCommand, string argUpload = null)
        {
            TcpClient data = null;
            TcpListener listener = null;
            if (mode == "PASV" || mode == "EPSV" || mode == "dropped")
            {
                // "dropped" opens its connection through EPSV.
                string reply = Send(mode == "dropped" ? "EPSV" : mode);
                Match m = Regex.Match(reply, mode == "PASV" ? @"\((\d+),(\d+),(\d+),(\d+),(\d+),(\d+)\)" : @"\(\|\|\|(\d+)\|\)");
                // PASV gives the port as two bytes, for example (127,0,0,1,19,137) is 19*256+137 =
                // 5001. EPSV gives it directly between the bars.
                int port = mode == "PASV" ? int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value) : int.Parse(m.Groups[1].Value);
                data = new TcpClient("127.0.0.1", port);
                if (mode == "dropped")
                {
                    // Lingering with a zero timeout makes Close reset the connection rather than
                    // end it normally. The pause gives the server time to notice before the
                    // command is sent.
                    data.LingerState = new LingerOption(true, 0);
                    data.Close();
                    Thread.Sleep(300);
                    return Send(argCommand) + Reply();
                }
            }
            else
            {
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // PORT splits the port into high and low bytes like PASV; EPRT names protocol 1
                // (IPv4) with the plain address and port.
                Assert.StartsWith("200", Send(mode == "PORT" ? "PORT 127,0,0,1," + (port / 256) + "," + (port % 256) : "EPRT |1|127.0.0.1|" + port + "|"));
            }

            string result = Send(argCommand);
            // Only a 1xx preliminary reply means the server is using the data connection;
            // otherwise no data is read and the single reply is returned.
            if (result.StartsWith("1"))
            {
                if (listener != null)
                    data = listener.AcceptTcpClient();
                if (argUpload != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(argUpload);
                    data.GetStream().Write(bytes, 0, bytes.Length);
                    data.Client.Shutdown(SocketShutdown.Send);
                }
                // Reads the data until the server closes the connection, then reads the completion
                // reply on the control connection.
                result += new StreamReader(data.GetStream(), Encoding.UTF8).ReadToEnd();
                result += Reply();
            }
            if (data != null)
                data.Close();
            if (listener != null)
                listener.Stop();
            return result;
        }
    }
}
