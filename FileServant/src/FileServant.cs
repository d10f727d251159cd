/*
 * Implements the program's entry point. From the arguments, and from whether the foreground window
 * belongs to a cmd process, it either opens the ManageForm window, prints help, or runs one share
 * command (/list, /create, /remove, /removeall) against a Control object. Console output goes
 * through Write and WriteLine, which print only after Attatch has attached to the prompt's console
 * and set the shared attached flag. WriteHeader starts an UpdateCheck, which compares the assembly
 * version with a version line fetched over HTTP on a worker thread or read from a per-day cache
 * file in the application data folder. Util holds shared names, Win32 file constants and small
 * stream, address and URL-encoding helpers. Main ends by calling WaitForNoServer, giving a pending
 * update check extra time, then closing the log and exiting.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Windows.Forms;
using System.Resources;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices; // for DLLImport

namespace FileServant
{
    public class Program
    {
        /// <summary>
        /// Console imports: AttachConsole lets Console output reach the console of the cmd process
        /// found by Attatch, and FreeConsole detaches from it again.
        /// </summary>
        [DllImport("kernel32.dll",
            EntryPoint = "AllocConsole",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        private static extern bool AllocConsole();

        [DllImport("kernel32.dll",
            EntryPoint = "FreeConsole",
            SetLastError = true,
            CharSet = CharSet.Auto,
            CallingConvention = CallingConvention.StdCall)]
        private static extern bool FreeConsole();

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool
        AttachConsole(Int32 dwProcessId);

       /// <summary>
       /// Together these identify the process that owns the window in front, which
       /// FromCommandPrompt and Attatch treat as the launching shell.
       /// </summary>
       [DllImport("user32.dll")]
       private static extern IntPtr GetForegroundWindow();

       [DllImport("user32.dll", SetLastError = true)]
       private static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, out Int32 lpdwProcessId);

        /// <summary>
        /// Set by Attatch after calling AttachConsole and cleared by Detatch. Every console write
        /// in Program is gated on it, so output is dropped while it is false.
        /// </summary>
        private static bool attached = false;
        /// <summary>
        /// Created only by WriteHeader and null otherwise, which Main checks before waiting for the
        /// update check to finish.
        /// </summary>
        private static UpdateCheck update;

        /// <summary>
        /// Returns true when the process owning the foreground window is named exactly cmd. A
        /// launch from any other foreground process, such as Explorer or a PowerShell window, gives
        /// false, so Main treats it as a window start.
        /// </summary>
        private static bool FromCommandPrompt()
        {
            Process parentProcess = null;

            IntPtr hWnd = GetForegroundWindow();
            Int32 pid;
            GetWindowThreadProcessId(hWnd,out pid);
            // The owner of the foreground window is used as the parent process; no actual
            // parent-process lookup is made.
            parentProcess = Process.GetProcessById(pid);

            bool cmdLine = parentProcess.ProcessName == "cmd";
            return cmdLine;
        }

        /// <summary>
        /// Repeats the FromCommandPrompt test and, when it holds, attaches to that cmd process's
        /// console so Console output appears in the prompt window.
        /// </summary>
        private static void Attatch()
        {
            Process parentProcess = null;

            IntPtr hWnd = GetForegroundWindow();
            Int32 pid;
            GetWindowThreadProcessId(hWnd, out pid);
            parentProcess = Process.GetProcessById(pid);

            bool cmdLine = parentProcess.ProcessName == "cmd";
            if (cmdLine)
            {
                AttachConsole(parentProcess.Id);
                attached = true;
            }
        }

        /// <summary>
        /// Frees the console only if Attatch attached one. Main calls it on the window path and
        /// again before exiting, and the second call does nothing.
        /// </summary>
        private static void Detatch()
        {
            if (attached)
            {
                FreeConsole();
                attached = false;
            }
        }

        /// <summary>
        /// Console helpers that drop the text when no console is attached, so the command branches
        /// can call them without checking first.
        /// </summary>
        private static void WriteLine(string s)
        {
            if (attached)
            {
                Console.WriteLine(s);
            }
        }

        private static void Write(string s)
        {
            if (attached)
            {
                Console.Write(s);
            }
        }

        /// <summary>
        /// Prints the banner and version status only when a console is attached; it is the only
        /// place an UpdateCheck is created.
        /// </summary>
        private static void WriteHeader()
        {

            if (attached)
            {
                // Overwrites the current console line with WindowWidth-1 spaces between carriage
                // returns, clearing any text already on it, such as a prompt, so the banner starts
                // at column zero.
                Console.Write("\r" + new string(' ', Console.WindowWidth - 1) + "\r");
                Console.WriteLine(Util.toolName);
                Console.WriteLine("Serve files over FTP and HTTP - at the snap of a finger!");
                // Ends in '\r' with no newline, so the next WriteLine overwrites this placeholder
                // once the version check answers.
                Console.Write("(checking version...)\r");

                // Passing true makes the constructor poll for up to about three seconds (30 polls
                // of 100 ms), so the result is usually ready for the branch below.
                update = new UpdateCheck(true);

                if (update.CheckIsDone())
                {
                    if (update.OnlineVersionAvailable())
                    {
                        Console.WriteLine("Version " + update.GetCurrentVersion().ToString());
                        Console.WriteLine("A newer version (" + update.GetOnlineVersion().ToString() + ") is available online!");
                        Console.WriteLine("Download update here: " + update.GetOnlineVersionURL());
                    }
                    else
                    {
                        Console.WriteLine("Version " + update.GetCurrentVersion().ToString() + " (latest version)");
                    }
                }
                else
                {
                    // The check is still running after the short wait. Main later gives it up to
                    // 15 more seconds, so the worker can finish and write the cache file.
                    Console.WriteLine("Version " + update.GetCurrentVersion().ToString() + " (checking online for newer version...)");
                }

                Console.WriteLine("");
            }

        }

        /// <summary>
        /// Ends output with a line shaped like a cmd prompt built from the current directory, e.g.
        /// 'C:\work&gt;'.
        /// </summary>
        private static void WriteFooter()
        {
            WriteLine("");
            Write(Directory.GetCurrentDirectory() + ">");
        }

        /// <summary>
        /// Every usage line is built from the executable's own file name, so a renamed executable
        /// shows its real name.
        /// </summary>
        private static void WriteHelp()
        {
            WriteLine("List of command line options:");
            WriteLine("");

            FileInfo me = new FileInfo(System.Windows.Forms.Application.ExecutablePath);

            WriteLine("  Display this help message:");
            WriteLine("    " + me.Name + " | " + me.Name + " /? | " + me.Name + " /help");
            WriteLine("");

            WriteLine("  Summon 'point-and-click' interface:");
            WriteLine("    " + me.Name + " /window");
            WriteLine("");

            WriteLine("  Summon 'point-and-click' interface for sharing specific folder:");
            WriteLine("    " + me.Name + " PATH");
            WriteLine("   where");
            WriteLine("    PATH is the filesystem path passed to the 'point-and-click' interface");
            WriteLine("");

            WriteLine("  List online shares:");
            WriteLine("    " + me.Name + " /list");
            WriteLine("");

            WriteLine("  Create a share:");
            WriteLine("    " + me.Name + " /create SHARENAME PATH PERMISSION [USER PASSWORD]");
            WriteLine("   where");
            WriteLine("    SHARENAME is name used to identify share");
            WriteLine("    PATH is the file system path to be shared");
            WriteLine("    PERMISSION is type of permission to grant, specify either r or rw");
            WriteLine("    [USER PASSWORD]: optional pair of user name and password");
            WriteLine("");
            WriteLine("   example: Create a read-only share named 'Docs' to share files from folder");
            WriteLine("            'C:\\Users\\user\\My Documents' and require authentication");
            WriteLine("            with username 'me' and password 'mypass'");
            WriteLine("    " + me.Name + " /create MyDocuments \"C:\\Users\\user\\My Documents\" r me mypass");
            WriteLine("");

            WriteLine("  Remove a share:");
            WriteLine("    " + me.Name + " /remove SHARENAME");
            WriteLine("  or");
            WriteLine("    " + me.Name + " /removeall");
        }
        
        /// <summary>
        /// Builds the multi-line text for one share: its name, optional credentials, folder, host
        /// and ports, then HTTP and FTP URLs. The URLs are formed for the host name and for the
        /// first IPv4 and first IPv6 address returned by a DNS lookup of the local host name.
        /// </summary>
        public static string GetShareInfo(FileStore.RootShare share, int ftpPort, int httpPort)
        {
            string ipv4 = null;
            string ipv6 = null;

            string host = System.Net.Dns.GetHostName();
            IPAddress[] addressList = System.Net.Dns.GetHostEntry(host).AddressList;
            // Keeps only the first address of each family in list order; later addresses are
            // ignored.
            foreach (IPAddress ip in addressList)
            {
                if (ipv4 == null && ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    // IPToString strips the '%scope' suffix so an IPv6 address can sit inside
                    // brackets in a URL.
                    ipv4 = Util.IPToString(ip);
                }
                if (ipv6 == null && ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ipv6 = Util.IPToString(ip);
                }
            }

            string result = "-> Share name: " + share.rootDirName;
            // Credentials are shown when either part is set, and a missing part prints as empty;
            // e.g. user 'me' with no password gives USER/PASSWORD=(me:).
            if (share.user != null || share.pass != null)
            {
                result += " USER/PASSWORD=(" + (share.user != null ? share.user : "") + ":" + (share.pass != null ? share.pass : "") + ")\r\n";
            }
            else
            {
                result += "\r\n";
            }

            result += "   Shared folder: " + share.directory.FullName + "\r\n";

            // Userinfo prefix for URLs: 'me' plus 'mypass' gives 'me:mypass@', a user alone gives
            // 'me:@', a password alone gives ':mypass@'. With neither, it stays empty and the
            // credential URL lines are skipped.
            string formUserPass = "";
            if (share.user != null && share.pass != null)
            {
                formUserPass = share.user + ":" + share.pass + "@";
            }
            if (share.user != null && share.pass == null)
            {
                formUserPass = share.user + ":@";
            }
            if (share.user == null && share.pass != null)
            {
                formUserPass = ":" + share.pass + "@";
            }

            result = result + "   Host name: " + host + "   FTP port: " + ftpPort + "   HTTP port: " + httpPort + "\r\n";
            if (ipv4 != null)
            {
                result = result + "   IPv4 address: " + ipv4 + "\r\n";
            }
            if (ipv6 != null)
            {
                result = result + "   IPv6 address: " + ipv6 + "\r\n";
            }
            result = result + "    (some handy URLs to access share)\r\n";
            // The default HTTP port is left out: port 80 adds nothing after the host, while port
            // 8080 adds ':8080'.
            string httpPortString = (httpPort == 80 ? "" : ":" + httpPort);
            result = result + "     http://" + host + httpPortString + share.rootDirName + "\r\n";
            if (ipv4 != null)
            {
                result = result + "     http://" + ipv4 + httpPortString + share.rootDirName + "\r\n";
            }
            if (ipv6 != null)
            {
                // IPv6 literals are bracketed so the colons in the address are not read as a port
                // separator.
                result = result + "     http://[" + ipv6 + "]" + httpPortString + share.rootDirName + "\r\n";
            }
            if (formUserPass != "")
            {
                result = result + "     http://" + formUserPass + host + httpPortString + share.rootDirName + "\r\n";
                if (ipv4 != null)
                {
                    result = result + "     http://" + formUserPass + ipv4 + httpPortString + share.rootDirName + "\r\n";
                }
                if (ipv6 != null)
                {
                    result = result + "     http://" + formUserPass + "[" + ipv6 + "]" + httpPortString + share.rootDirName + "\r\n";
                }
            }

            // The same rule applies to FTP with default port 21. FTP URLs also end with a slash
            // after the share name.
            string ftpPortString = (ftpPort == 21 ? "" : ":" + ftpPort);
            result = result + "     ftp://" + host + ftpPortString + share.rootDirName + "/\r\n";
            if (ipv4 != null)
            {
                result = result + "     ftp://" + ipv4 + ftpPortString + share.rootDirName + "/\r\n";
            }
            if (ipv6 != null)
            {
                result = result + "     ftp://[" + ipv6 + "]" + ftpPortString + share.rootDirName + "/\r\n";
            }
            if (formUserPass != "")
            {
                result = result + "     ftp://" + formUserPass + host + ftpPortString + share.rootDirName + "/\r\n";
                if (ipv4 != null)
                {
                    result = result + "     ftp://" + formUserPass + ipv4 + ftpPortString + share.rootDirName + "/\r\n";
                }
                if (ipv6 != null)
                {
                    result = result + "     ftp://" + formUserPass + "[" + ipv6 + "]" + ftpPortString + share.rootDirName + "/\r\n";
                }
            }

            return result;
        }

        private static void WriteShare(FileStore.RootShare share, int ftpPort, int httpPort)
        {
            Write(GetShareInfo(share, ftpPort, httpPort));
        }
        
        /// <summary>
        /// STAThread gives the main thread the single-threaded apartment that Windows Forms needs
        /// for ManageForm.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
            // One Control instance serves every branch, whether a command or the form.
            Control c = new Control();

            // Read before Attatch runs; both use the same foreground-window test, so
            // fromCommandLine and attached agree.
            bool fromCommandLine = FromCommandPrompt();
            Attatch();
            
            // No arguments from a command prompt prints help instead of opening the window.
            if (args.Length == 0 && fromCommandLine != false)
            {
                WriteHeader();
                WriteHelp();
                WriteFooter();
            }
            else if
            (
                ( args.Length == 1 && (args[0].StartsWith("/") == false || args[0] == "/window") )
            )
            {
                // A single argument that does not start with '/' (taken as a folder path), or
                // exactly /window, opens the form. The console is released first because nothing
                // more is printed on this path.
                Detatch();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                string path = null;
                if (args[0] != "/window")
                {
                    // A path string that DirectoryInfo rejects throws here. The error is dropped
                    // and the form opens with a null path, as for /window.
                    try
                    {
                        DirectoryInfo di = new DirectoryInfo(args[0]);
                        path = di.FullName;
                    }
                    catch (Exception) { } 
                }

                Application.Run(new ManageForm(c,path));
            }
            else if (fromCommandLine == false && args.Length == 0)
            {
                // No arguments and no cmd foreground window: the form opens with no folder.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new ManageForm(c,null));
            }
            else
            {

                // All remaining cases: a first argument starting with '/' other than /window, or
                // two or more arguments. Outside a command prompt the commands still run but print
                // nothing, because a console is attached only from cmd.
                if (fromCommandLine)
                {
                    WriteHeader();
                }

                if
                (
                    (fromCommandLine && args[0] == "/help") ||
                    args[0] == "/?"
                )
                {
                    // /? matches from any launcher but is visible only in cmd. /help is matched
                    // only from cmd; from elsewhere it falls through to the unknown-option test
                    // and prints nothing.
                    WriteHelp();
                }
                else if
                    ( fromCommandLine && args[0] == "/list" )
                {
                    WriteLine("Online Shares");
                    WriteLine("-------------");
                    List<FileStore.RootShare> shares = c.ListShares();
                    if (shares.Count == 0)
                    {
                        WriteLine(" (none)");
                    }
                    // Ports are fetched only when shares exist, so ftpAndHttp stays null for an
                    // empty list, which the loop then never reads. Index 0 is the FTP port and
                    // index 1 the HTTP port, matching WriteShare's parameters.
                    int[] ftpAndHttp = null;
                    if (shares.Count != 0)
                    {
                        ftpAndHttp = c.GetFtpHttpPorts();
                    }
                    foreach(FileStore.RootShare share in shares)
                    {
                        WriteShare(share,ftpAndHttp[0],ftpAndHttp[1]);
                    }
                }
                else if
                    ( args[0] == "/create" )
                {
                    // /create needs SHARENAME PATH PERMISSION, i.e. at least four arguments
                    // counting /create itself; with fewer, nothing is created.
                    if (args.Length < 4)
                    {
		    	if (fromCommandLine)
                        {
	                        WriteLine("Error: Please specify at least SHARENAME PATH PERMISSION");
	                        FileInfo me = new FileInfo(System.Windows.Forms.Application.ExecutablePath);
	                        WriteLine("To view options, type " + me.Name + " /help");
			}
                    }
                    else
                    {
                        string shareName = args[1];
                        string fsPath = args[2];
                        try
                        {
                            // A relative path becomes absolute against the current directory; e.g.
                            // 'docs' run from C:\work becomes C:\work\docs.
                            DirectoryInfo di = new DirectoryInfo(fsPath);
                            fsPath = di.FullName;
                        }
                        catch (Exception) { } // the serving process refuses a path it can't take
                        // Any permission text other than exactly 'rw', including 'r', 'RW' or a
                        // typo, yields read-only.
                        FileStore.Permission perm = FileStore.Permission.read;
                        if (args[3] == "rw")
                        {
                            perm = FileStore.Permission.readwrite;
                        }
                        // User and password are positional, so a password can only be given after
                        // a user.
                        string user = null;
                        if (args.Length >= 5)
                        {
                            user = args[4];
                        }
                        string password = null;
                        if (args.Length >= 6)
                        {
                            password = args[5];
                        }
                        // A null return is reported as failure.
                        FileStore.RootShare share = c.CreateShare(new FileStore.URL(shareName),fsPath,perm,user,password);
                        if (fromCommandLine)
                        {
                            if (share == null)
                            {
                                WriteLine("Error: Failed creating share.");
                            }
                            else
                            {
                                WriteLine("Share created:");
                                int[] ftpAndHttp = c.GetFtpHttpPorts();
                                WriteShare(share,ftpAndHttp[0],ftpAndHttp[1]);
                            }
                        }
                    }
                }
                else if
                ( args[0] == "/remove" )
                {
                    // /remove needs the share name in args[1]; further arguments are ignored.
                    if (args.Length < 2)
		     {
                        if (fromCommandLine)
		       {
		                WriteLine("Error: Please specify at least SHARENAME");
		                FileInfo me = new FileInfo(System.Windows.Forms.Application.ExecutablePath);
		                WriteLine("To view options, type " + me.Name + " /help");
            		  }
		  }
                    else
                    {
                        string shareName = args[1];
                        FileStore.URL url = new FileStore.URL(shareName);
                        string status = c.DeleteShare(url);
		        if (fromCommandLine)
                        {
                            // DeleteShare signals success with the exact string SUCCESS; any other
                            // status is shown as failure.
                            if (status == "SUCCESS")
                            {
                                WriteLine("Share successfully removed: " + url.GetURL());
                            }
                            else
                            {
                                WriteLine("Error: Failed removing share!");
                            }
                        }
                    }
                }
                else if
                ( args[0] == "/removeall" )
                {
                    string status = c.DeleteAll();
		    if (fromCommandLine)
		    {
                    	// Same SUCCESS convention as /remove, applied to removing every share at
                    	// once.
                    	if (status == "SUCCESS")
                    	{
                        	WriteLine("All shares successfully removed!");
                    	}
                    	else
                    	{
                        	WriteLine("Error: Failed removing all shares!");
                    	}
		     }
                }
                else if (fromCommandLine)
                {
                    // Unrecognized options are reported only from a command prompt; elsewhere they
                    // are ignored without output.
                    WriteLine("Error: Unknown option!");
                }

                if (fromCommandLine)
                {
                    WriteFooter();
                }
            }

            // Nothing is printed after this point, so the console is released before the waits
            // below.
            Detatch();

            // Reached on every path that does not throw, after the form closes or the command
            // finishes.
            c.WaitForNoServer();
            // A check still running after WriteHeader's short wait gets up to 15 more one-second
            // polls, so the worker can finish and write today's cache file before the process
            // exits.
            if (update != null && !update.CheckIsDone())
            {
                for (int n = 0; n < 15; n++)
                {
                    System.Threading.Thread.Sleep(1000);
                    if (update.CheckIsDone())
                    {
                        break;
                    }
                }
            }

            }
            finally
            {
                // Runs even when a step above throws. Environment.Exit(0) ends the process,
                // including the update-check thread, which is a foreground thread, and reports
                // exit code 0 in every case.
                Log.Close();
                Application.Exit();
                System.Environment.Exit(0);
            }
        }

    }















    partial class Util
    {
        /// <summary>
        /// toolName is printed by WriteHeader, and verbCanonicalName forms the update cache file
        /// name in UpdateCheck. The two link strings append a site label in plain and HTML form.
        /// </summary>
        public static string toolName = "File Servant";
        public static string toolPipeName = "FileServantPipe";
        public static string verbCanonicalName = "FileServant";
        public static string toolNameLink = Util.toolName + " [www.downloads.example]";
        public static string toolNameHtmlLink = Util.toolName + " [<a href=\"http://www.downloads.example/\">www.downloads.example</a>]";

        /// <summary>
        /// Access, share, disposition and flag values for the CreateFile import below.
        /// FILE_FLAG_BACKUP_SEMANTICS lets CreateFile open a directory as well as a file.
        /// </summary>
        public const uint GENERIC_READ = 0x80000000;
        public const uint FILE_SHARE_READ = 0x00000001;
        public const uint FILE_SHARE_WRITE = 0x00000002;
        public const uint OPEN_EXISTING = 3;
        public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
        public const uint FILE_ATTRIBUTE_READONLY = 0x00000001;

        /// <summary>
        /// Unicode CreateFile returning a SafeFileHandle, so the Win32 handle is released when that
        /// object is disposed or finalized.
        /// </summary>
        [DllImport("KERNEL32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern SafeFileHandle CreateFile(
        string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode,
        IntPtr lpSecurityAttributes, UInt32 dwCreationDisposition,
        UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// Reads one byte at a time up to '\n' or end of stream, dropping every '\r', and decodes
        /// the collected bytes as UTF-8; e.g. 'GET /\r\n' gives 'GET /'. The '\n' is consumed but
        /// not returned. Reading byte by byte leaves the stream positioned just after the line, so
        /// later bytes can still be read raw. At end of stream it returns an empty string, the same
        /// as for a blank line.
        /// </summary>
        public static string ReadLineFromStream(Stream readFrom)
        {
            int v = readFrom.ReadByte();
            List<Byte> bytes = new List<Byte>();
            while (v >= 0)
            {
                Byte c = (Byte)v;
                // Decoding waits until the whole line is gathered, so multi-byte UTF-8 characters
                // decode correctly; their bytes are all 0x80 or above and never match '\n' or
                // '\r'.
                if ((char)v == '\n')
                {
                    break;
                }
                if ((char)v != '\r')
                {
                    bytes.Add(c);
                }
                v = readFrom.ReadByte();
            }
            string result = Encoding.UTF8.GetString(bytes.ToArray());
            return result;

        }

        /// <summary>
        /// For IPv6, removes the '%scope' suffix, e.g. fe80::1%12 becomes fe80::1; IPv4 addresses
        /// are returned unchanged.
        /// </summary>
        public static string IPToString(IPAddress ip)
        {
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
            {
                string scopeStr = "%" + ip.ScopeId.ToString();
                string s = ip.ToString();
                s = s.Replace(scopeStr, "");
                return s;
            }
            else
            {
                return ip.ToString();
            }
        }

        public static byte[] StringToUTF8Bytes(string s)
        {
            byte[] ret = Encoding.UTF8.GetBytes(s);
            return ret;
        }

        /// <summary>
        /// StreamWriter(Stream) writes UTF-8 without a byte order mark, and disposing the writer
        /// also closes s.
        /// </summary>
        public static StreamWriter GetStreamWriter(Stream s)
        {
            return new StreamWriter(s);
        }

        /// <summary>
        /// Percent-encodes everything EscapeDataString escapes, then restores encoded slashes, so
        /// 'My Docs/a b.txt' becomes 'My%20Docs/a%20b.txt' with its separators kept.
        /// </summary>
        public static string UrlEncode(string s)
        {
            string result = System.Uri.EscapeDataString(s);
            return result.Replace("%2F", "/");
        }
    }

    /// <summary>
    /// Compares this assembly's version with a published one, keeping the outcome in fields that
    /// WriteHeader reads through the getters.
    /// </summary>
    class UpdateCheck
    {
        /// <summary>
        /// Expected to hold two lines, the version number and then a download URL, as CheckOnline
        /// reads it.
        /// </summary>
        private static string updateServer = "http://www.downloads.example/download/latestversion.txt";
        private System.Version myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// volatile because the worker thread sets it while the main thread polls CheckIsDone. It
        /// is set after onlineVersion and oVersion are assigned, so a reader that sees true sees
        /// both values.
        /// </summary>
        private volatile bool checkDone = false;
        /// <summary>
        /// Falls back to myVersion whenever no parsable online version is known, which makes
        /// OnlineVersionAvailable return false.
        /// </summary>
        private System.Version onlineVersion;
        private OnlineVersion oVersion;

        /// <summary>
        /// Holds the two raw lines of the version file: the version text and the download URL.
        /// </summary>
        private class OnlineVersion
        {
            public string versionNumber;
            public string url;

            public OnlineVersion(string argVerNum, string argUrl)
            {
                versionNumber = argVerNum;
                url = argUrl;
            }
        }

        /// <summary>
        /// If the cache file was last written today, its two lines are used and no request is made;
        /// otherwise a worker thread checks online. With smallWait, the constructor polls for up to
        /// 30 × 100 ms = 3 s. Any exception is swallowed.
        /// </summary>
        public UpdateCheck(bool smallWait)
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fileName = path + "\\" + Util.verbCanonicalName + "-updatecheck.txt";

            try
            {
                FileInfo info = new FileInfo(fileName);
                if (info.Exists)
                {
                    DateTime dt = info.LastWriteTime;
                    // Compares calendar dates in local time, so a file written at 23:59 counts as
                    // stale one minute later.
                    if (dt.Date == DateTime.Now.Date)
                    {
                        // already checked today, don't check again
                        StreamReader reader = new StreamReader(info.OpenRead());
                        // An empty or one-line cache file yields null lines; a null version fails
                        // TryParse and falls back to myVersion.
                        string verNumStr = reader.ReadLine();
                        string url = reader.ReadLine();
                        reader.Close();
                        oVersion = new OnlineVersion(verNumStr,url);
                        if (oVersion == null)
                        {
                            onlineVersion = this.myVersion;
                        }
                        else if (!System.Version.TryParse(oVersion.versionNumber, out onlineVersion))
                        {
                            onlineVersion = this.myVersion;
                        }
                        checkDone = true;
                        return;
                    }
                }

                // A foreground thread, so only the Environment.Exit in Main can end the process
                // before the thread finishes.
                Thread t = new Thread(new ThreadStart(this.UpdateCheckThread));
                t.Start();

                if (smallWait)
                {
                    for (int n = 0; n < 30; n++)
                    {
                        Thread.Sleep(100);
                        if (CheckIsDone())
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception) {}
        }

        /// <summary>
        /// Runs on the worker thread: it fetches the version, rewrites the cache file only when
        /// both lines arrived, sets onlineVersion, and sets checkDone last.
        /// </summary>
        private void UpdateCheckThread()
        {
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string fileName = path + "\\" + Util.verbCanonicalName + "-updatecheck.txt";

            try
            {
                FileInfo info = new FileInfo(fileName);
                oVersion = CheckOnline();
                if (oVersion != null)
                {
                    // FileMode.Create truncates any existing cache file, and the new write time
                    // marks today's check as done for later runs.
                    StreamWriter writer = new StreamWriter(info.Open(FileMode.Create,FileAccess.Write,FileShare.ReadWrite));
                    writer.WriteLine(oVersion.versionNumber);
                    writer.WriteLine(oVersion.url);
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception) {}

            // Runs even when the fetch or the file write threw, so checkDone always ends up true
            // and pollers stop waiting.
            if (oVersion == null)
            {
                onlineVersion = this.myVersion;
            }
            else if (!System.Version.TryParse(oVersion.versionNumber, out onlineVersion))
            {
                onlineVersion = this.myVersion;
            }
            this.checkDone = true;
        }

        public bool CheckIsDone()
        {
            return this.checkDone;
        }

        /// <summary>
        /// Makes one GET request and reads two UTF-8 lines. Any network or read error, or a
        /// response with fewer than two lines, yields null.
        /// </summary>
        private OnlineVersion CheckOnline()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(updateServer);
                request.Method = "GET";
                string verNumStr;
                string url;
                using (WebResponse response = request.GetResponse())
                {
                    StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);
                    verNumStr = reader.ReadLine();
                    url = reader.ReadLine();
                    reader.Close();
                    response.Close();
                }
                if (verNumStr != null && url != null)
                {
                    return new OnlineVersion(verNumStr, url);
                }
            }
            catch (Exception) { }
            return null;
        }

        public bool OnlineVersionAvailable()
        {
            if (this.checkDone == false)
            {
                return false;
            }
            if (this.myVersion < this.onlineVersion)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Null when no version data was obtained; otherwise the second line of the version file.
        /// </summary>
        public string GetOnlineVersionURL()
        {
            if (this.oVersion == null)
            {
                return null;
            }
            else
            {
                return this.oVersion.url;
            }
        }

        public System.Version GetCurrentVersion()
        {
            return this.myVersion;
        }

        /// <summary>
        /// Null until the check finishes, since onlineVersion is assigned only at the end of either
        /// path.
        /// </summary>
        public System.Version GetOnlineVersion()
        {
            return this.onlineVersion;
        }
    }
}
