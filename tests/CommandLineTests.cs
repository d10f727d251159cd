/*
 * Runs FileServant as separate processes through the Command helper, each test with fresh config
 * and share folders, and checks what each command prints and what the serving process does. Create
 * keeps the process that holds the shares, and Dispose ends it with /removeall if a test left it
 * running. Two tests talk to a Control in-process through Served instead. One starts a stub update
 * server to check the version notice in the header.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace FileServant.Tests
{
    // Each command as a user types it at the command prompt, each in a process of its own.
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// New folders for each test, since xUnit builds a new instance of the class for every
        /// test.
        /// </summary>
        string configHome = Paths.NewFolder();
        string folder = Paths.NewFolder();
        Command server;

        public CommandLineTests()
        {
            // The 11-byte file that the HTTP test fetches.
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello world");
        }

        public void Dispose()
        {
            // Ended(0) checks without waiting. Removing every share makes the server end, as
            // RemoveAllTakesAllSharesAndEndsTheServer checks.
            if (server != null && !server.Ended(0))
            {
                Command.Run(configHome, "/removeall");
                Assert.True(server.Ended(30));
            }
        }

        string Create(string argShare, string argPermission)
        {
            // This first /create keeps running and serves the share. It is stored in server so the
            // tests and Dispose can watch it. The second argument is empty here, while the header
            // test passes the stub update server's address in that place.
            server = new Command(configHome, "", "/create", argShare, folder, argPermission);
            // The text waited for is the share's ftp URL line, e.g. one ending in '/Docs/' and a
            // newline.
            return server.WaitFor("/" + argShare + "/\n");
        }

        /// <summary>
        /// The empty InlineData runs the program with no arguments at all.
        /// </summary>
        [Theory]
        [InlineData()]
        [InlineData("/help")]
        public void PrintsTheHeaderAndTheOptions(params string[] args)
        {
            string help = Command.Run(configHome, args);
            Assert.Contains("File Servant\nServe files over FTP and HTTP", help);
            Assert.Matches(@"Version \d+\.\d+\.\d+\.\d+", help);
            Assert.Contains("FileServant.exe /create SHARENAME PATH PERMISSION [USER PASSWORD]", help);
            Assert.Contains("FileServant.exe /removeall", help);
        }

        [Fact]
        public void CreatePrintsTheShareAndServesIt()
        {
            string created = Create("Docs", "r");
            Assert.Contains("Share created:\n-> Share name: /Docs\n   Shared folder: " + folder, created);
            // The HTTP port is read from the printed text rather than fixed in advance.
            int httpPort = int.Parse(Regex.Match(created, @"HTTP port: (\d+)").Groups[1].Value);
            Assert.Matches(@"http://.*/Docs\n", created);
            Assert.Matches(@"ftp://.*/Docs/\n", created);

            using (TcpClient client = new TcpClient("127.0.0.1", httpPort))
            {
                // A bare GET request; the response body ends with the file's text.
                byte[] request = Encoding.ASCII.GetBytes("GET /Docs/a.txt HTTP/1.1\r\n\r\n");
                client.GetStream().Write(request, 0, request.Length);
                Assert.EndsWith("hello world", new StreamReader(client.GetStream()).ReadToEnd());
            }
        }

        [Fact]
        public void ListShowsTheSharesOfTheServingProcess()
        {
            Assert.Contains("Online Shares\n-------------\n (none)", Command.Run(configHome, "/list"));
            Create("Docs", "rw");
            string list = Command.Run(configHome, "/list");
            Assert.Contains("-> Share name: /Docs\n   Shared folder: " + folder, list);
            Assert.Matches(@"ftp://.*/Docs/\n", list);
        }

        [Fact]
        public void RemoveTakesOneShareAndTheLastEndsTheServer()
        {
            Create("Docs", "r");
            // The second share is created by a short-lived command while the first process keeps
            // serving. The /list and /remove commands then reach that process.
            Command.Run(configHome, "/create", "Other", folder, "r");
            Assert.Contains("Share successfully removed: /Docs", Command.Run(configHome, "/remove", "Docs"));
            Assert.DoesNotContain("/Docs", Command.Run(configHome, "/list"));
            Assert.Contains("Share successfully removed: /Other", Command.Run(configHome, "/remove", "Other"));
            // Removing the last share ends the serving process within 30 seconds.
            Assert.True(server.Ended(30));
        }

        [Fact]
        public void RemoveAllTakesAllSharesAndEndsTheServer()
        {
            Create("Docs", "r");
            Command.Run(configHome, "/create", "Other", folder, "rw");
            Assert.Contains("All shares successfully removed!", Command.Run(configHome, "/removeall"));
            Assert.True(server.Ended(30));
        }

        [Fact]
        public void PrintsErrors()
        {
            Create("Docs", "r");
            Assert.Contains("Error: Please specify at least SHARENAME PATH PERMISSION", Command.Run(configHome, "/create", "Docs", folder));
            // Reusing the name Docs and sharing a folder that does not exist both fail.
            Assert.Contains("Error: Failed creating share.", Command.Run(configHome, "/create", "Docs", folder, "r"));
            Assert.Contains("Error: Failed creating share.", Command.Run(configHome, "/create", "More", Path.Combine(folder, "missing"), "r"));
            Assert.Contains("Error: Please specify at least SHARENAME", Command.Run(configHome, "/remove"));
            Assert.Contains("Error: Failed removing share!", Command.Run(configHome, "/remove", "Nope"));
            Assert.Contains("Error: Unknown option!", Command.Run(configHome, "/bogus"));
        }

        [Fact]
        public void ServingControlAnswersAfterSittingIdle()
        {
            using (Served s = new Served(FileStore.Permission.read))
            {
                // idle through two of the serving Control's 10 s waits for a command
                System.Threading.Thread.Sleep(21000);
                // Served holds exactly one share, Docs.
                Assert.Single(s.control.ListShares());
                Assert.Equal("SUCCESS", s.control.DeleteShare(new FileStore.URL("Docs")));
            }
        }

        [Fact]
        public void ServingControlKeepsAFolderNameWhole()
        {
            using (Served s = new Served(FileStore.Permission.read))
            {
                // A name with a space, the euro sign and Japanese characters checks that the path
                // comes back from the Control unchanged.
                string named = Directory.CreateDirectory(Path.Combine(folder, "Dokumente € 日本")).FullName;
                Assert.Equal(named, s.control.CreateShare(new FileStore.URL("Other"), named, FileStore.Permission.read, null, null).directory.FullName);
                Assert.Contains(named, s.control.ListShares().ConvertAll(share => share.directory.FullName));
            }
        }

        /// <summary>
        /// Returns true when something accepts a TCP connection on the given loopback port.
        /// </summary>
        static bool Answers(int argPort)
        {
            try
            {
                new TcpClient("127.0.0.1", argPort).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Theory]
        [InlineData("9.9.9.9", "A newer version (9.9.9.9) is available online!\nDownload update here: http://downloads.invalid/FileServant.msi")]
        [InlineData("1.0.0.0", "Version 1.0.0.0 (latest version)")]
        [InlineData("not a version", "Version 1.0.0.0 (latest version)")]
        public void HeaderTellsWhetherANewerVersionIsOnline(string argOnline, string argNotice)
        {
            string versionFile = Path.Combine(configHome, "latestversion.txt");
            File.WriteAllText(versionFile, argOnline + "\nhttp://downloads.invalid/FileServant.msi\n");
            // Binding port 0 and stopping again finds a free port for the stub to listen on.
            TcpListener free = new TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            System.Diagnostics.Process updateServer = System.Diagnostics.Process.Start(Path.Combine(Paths.Root(), "stubs/update-server"), port + " " + Paths.Quote(versionFile));
            try
            {
                // Waits up to 100 × 100 ms, that is 10 seconds, for the stub to answer.
                for (int n = 0; n < 100 && !Answers(port); n++)
                    System.Threading.Thread.Sleep(100);
                Command c = new Command(configHome, "http://127.0.0.1:" + port, "/?");
                // Only waits for the process to finish; the result is not checked.
                c.Ended(60);
                Assert.Contains(argNotice, c.WaitFor("List of command line options"));
            }
            finally
            {
                updateServer.Kill();
            }
        }
    }
}
