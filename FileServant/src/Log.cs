/*
 * Appends timestamped event lines about shares, file access and the HTTP server to one log file in
 * the user's application-data folder. It writes through a single static writer that is opened on
 * first use. Every write and Close takes a lock on the Log type, so lines from different threads
 * don't interleave. After Close, the next write reopens the file.
 */
using System;
using System.IO;
using System.Net;

namespace FileServant
{
    /*****************************************************************************************************************/
    // Writes one dated line per event to FileServant.log in the user's application-data folder.
    public class Log
    {
        /// <summary>
        /// Null until the first Write, and null again after Close.
        /// </summary>
        private static StreamWriter writer;

        /*****************************************************************************************************************/
        private static void Write(string argLine)
        {
            lock (typeof(Log))
            {
                // Any failure opening or writing the file is swallowed here, so the line is lost
                // and the caller goes on.
                try
                {
                    if (writer == null)
                    {
                        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Util.verbCanonicalName + ".log");
                        // Append keeps lines from earlier runs, and FileShare.ReadWrite lets other
                        // processes open the file while it is held. AutoFlush puts each line on
                        // disk at once.
                        writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
                        writer.AutoFlush = true;
                    }
                    // Local time on a 24-hour clock, then a space and the event text.
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + argLine);
                }
                catch (Exception e)
                {
                }
            }
        }

        public static void Close()
        {
            lock (typeof(Log))
            {
                if (writer != null)
                {
                    writer.Close();
                    // Nulling the writer makes the next Write open the file again.
                    writer = null;
                }
            }
        }

        /*****************************************************************************************************************/
        public static void CreatedShare(FileStore.RootShare argShare)
        {
            Write("Share created: " + argShare.rootDirName + " -> " + argShare.directory.FullName + " (" + argShare.permission + ")");
        }

        public static void DeletedShare(FileStore.RootShare argShare)
        {
            Write("Share deleted: " + argShare.rootDirName + " -> " + argShare.directory.FullName);
        }

        /*****************************************************************************************************************/
        public static void FileServe(IPAddress argClientIP, FileStore.VirtualFile argFile)
        {
            Write(argClientIP + " file served: " + argFile.virtualPath);
        }

        public static void FileWrite(IPAddress argClientIP, FileStore.VirtualFile argFile)
        {
            Write(argClientIP + " file written: " + argFile.virtualPath);
        }

        public static void DirServe(IPAddress argClientIP, FileStore.VirtualFile argFile)
        {
            Write(argClientIP + " directory listed: " + argFile.virtualPath);
        }

        /*****************************************************************************************************************/
        public static void HttpRequest(IPAddress argClientIP, string argUrl, HttpServer.RequestMethod argMethod, string argUser, string argPass)
        {
            // The user name is logged when one is given; the password argument is not written.
            Write(argClientIP + " HTTP " + argMethod + " " + argUrl + (argUser != null ? " user " + argUser : ""));
        }

        public static void HttpOnline(HttpServer argServer)
        {
            Write("HTTP server online: port " + argServer.port + " (" + argServer.addressFamily + ")");
        }

        public static void HttpOffline(HttpServer argServer)
        {
            Write("HTTP server offline: port " + argServer.port + " (" + argServer.addressFamily + ")");
        }
    }
}
