/*
 * Drives the FTP server end to end. Served sets up the share /Docs over a folder holding the
 * 11-byte a.txt and a sub folder, and Ftp talks to it over the control connection. Send returns
 * one reply. Transfer also opens a data connection in the mode set on ftp.mode and returns what
 * came over it, followed by the closing reply. The tests go from login and navigation through
 * downloads, uploads and file operations to read-only and password-protected shares.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FileServant;
using Xunit;

namespace FileServant.Tests
{
    public class FtpTests
    {
        [Fact]
        public void LogsInAndLists()
        {
            // A null user leaves the connection logged out, so the test sends USER and PASS
            // itself.
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort, null))
            {
                // Any command before login gets 530 from the server's login loop.
                Assert.StartsWith("530", ftp.Send("PWD"));
                Assert.StartsWith("331", ftp.Send("USER anonymous"));
                Assert.StartsWith("230", ftp.Send("PASS guest"));

                // The root lists each share as a directory; a read-only share shows no write bits.
                Assert.Contains("dr-xr-xr-x", ftp.Transfer("LIST /"));
                Assert.StartsWith("250", ftp.Send("CWD /Docs"));
                string list = ftp.Transfer("LIST -la");
                // 11 is the size of 'hello world'.
                Assert.Matches(@"-r--r--r-- .* 11 .* a\.txt\r\n", list);
                Assert.Matches(@"dr-xr-xr-x .* sub\r\n", list);
                Assert.EndsWith("226 Directory send OK.\n", list);
                string names = ftp.Transfer("NLST");
                Assert.Contains("a.txt\r\n", names);
                Assert.Contains("sub\r\n", names);
                File.WriteAllText(Path.Combine(s.folder, "sub", "z.txt"), "z");
                // A file created on disk after login shows up at once, so listings are read afresh
                // each time.
                Assert.Contains("z.txt\r\n", ftp.Transfer("NLST sub"));
                Assert.Contains("a.txt", ftp.Send("STAT /Docs"));

                // a data connection that the client drops at once
                ftp.mode = "dropped";
                // The client drops the data connection and the transfer ends in 426. The NOOP
                // after it shows the control connection still works.
                Assert.Contains("\n426 ", ftp.Transfer("LIST"));
                Assert.StartsWith("200", ftp.Send("NOOP"));
            }
        }

        [Fact]
        public void ChangesAndPrintsTheWorkingDirectory()
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                Assert.Equal("257 \"/\"\n", ftp.Send("PWD"));
                // Relative CWDs build on the current directory, CDUP goes up one level, and XPWD
                // answers like PWD. CWD to a file or to a missing name gives 550.
                Assert.StartsWith("250", ftp.Send("CWD Docs"));
                Assert.StartsWith("250", ftp.Send("CWD sub"));
                Assert.Equal("257 \"/Docs/sub\"\n", ftp.Send("PWD"));
                Assert.StartsWith("250", ftp.Send("CDUP"));
                Assert.Equal("257 \"/Docs\"\n", ftp.Send("XPWD"));
                Assert.StartsWith("550", ftp.Send("CWD a.txt"));
                Assert.StartsWith("550", ftp.Send("CWD missing"));
            }
        }

        [Fact]
        public void AnswersThePlainCommands()
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                Assert.StartsWith("200", ftp.Send("TYPE I"));
                Assert.StartsWith("200", ftp.Send("TYPE A"));
                // An unknown type is answered with 500, while a MODE or STRU the server knows but
                // does not support gets 504.
                Assert.StartsWith("500", ftp.Send("TYPE E"));
                Assert.StartsWith("200", ftp.Send("MODE S"));
                Assert.StartsWith("504", ftp.Send("MODE B"));
                Assert.StartsWith("200", ftp.Send("STRU F"));
                Assert.StartsWith("504", ftp.Send("STRU R"));
                Assert.StartsWith("200", ftp.Send("NOOP"));
                Assert.Contains(" EPSV\n", ftp.Send("FEAT"));
                Assert.StartsWith("200", ftp.Send("OPTS UTF8 ON"));
                Assert.StartsWith("501", ftp.Send("OPTS MLST type"));
                Assert.StartsWith("215", ftp.Send("SYST"));
                Assert.StartsWith("500", ftp.Send("XYZ"));
                // USER after login is refused with 530.
                Assert.StartsWith("530", ftp.Send("USER other"));
                Assert.StartsWith("221", ftp.Send("QUIT"));
            }
        }

        [Fact]
        public void GivesFileSizes()
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                // The reply is 213 followed by the byte count; directories and missing files give
                // 550.
                Assert.Equal("213 11\n", ftp.Send("SIZE /Docs/a.txt"));
                Assert.StartsWith("550", ftp.Send("SIZE /Docs/sub"));
                Assert.StartsWith("550", ftp.Send("SIZE /Docs/missing"));
            }
        }

        [Fact]
        public void DownloadsAndResumes()
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                Assert.Contains("hello world226 File send OK.", ftp.Transfer("RETR /Docs/a.txt"));
                // REST 6 skips 'hello ', so the next RETR sends the last 5 of 11 bytes, 'world'.
                // The third RETR starts from 0 again, so the offset applies to one transfer only.
                Assert.StartsWith("350", ftp.Send("REST 6"));
                Assert.Contains("(5 bytes).\nworld226", ftp.Transfer("RETR /Docs/a.txt"));
                Assert.Contains("hello world226", ftp.Transfer("RETR /Docs/a.txt"));
                // A missing file fails with 550 before any data arrives.
                Assert.StartsWith("550", ftp.Transfer("RETR /Docs/missing"));
            }
        }

        [Theory]
        [InlineData("PASV")]
        [InlineData("EPSV")]
        [InlineData("PORT")]
        [InlineData("EPRT")]
        public void TransfersOverEachKindOfDataConnection(string argMode)
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                // PASV and EPSV have the client connect to a server listener; PORT and EPRT have
                // the server connect back to the client.
                ftp.mode = argMode;
                Assert.Contains("hello world226", ftp.Transfer("RETR /Docs/a.txt"));
                Assert.Contains("a.txt\r\n", ftp.Transfer("NLST /Docs"));
            }
        }

        [Fact]
        public void RefusesMalformedActiveAddresses()
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                // Three numbers are too few for PORT, 'nowhere' is not an address for EPRT, and
                // the bare commands have nothing to parse. Each case ends in the catch of SetPORT
                // or SetEPRT with 501.
                Assert.StartsWith("501", ftp.Send("PORT 127,0,0"));
                Assert.StartsWith("501", ftp.Send("EPRT |1|nowhere|x|"));
                Assert.StartsWith("501", ftp.Send("PORT"));
                Assert.StartsWith("501", ftp.Send("EPRT"));

                // data goes back to the client's own address only
                TcpListener other = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
                other.Start();
                int port = ((IPEndPoint)other.LocalEndpoint).Port;
                Assert.StartsWith("200", ftp.Send("PORT 127,0,0,2," + (port / 256) + "," + (port % 256)));
                Assert.StartsWith("425", ftp.Send("RETR /Docs/a.txt"));
                Assert.False(other.Pending());
                other.Stop();
            }
        }

        [Fact]
        public void UploadsAndAppends()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                Assert.StartsWith("250", ftp.Send("CWD /Docs"));
                // STOR replies with the number of bytes written, 5 for 'first'.
                Assert.Contains("226 File written OK (5 bytes)", ftp.Transfer("STOR up.txt", "first"));
                // APPE adds to the end of the file, while the second STOR replaces the whole file.
                Assert.Contains("226", ftp.Transfer("APPE up.txt", "+more"));
                Assert.Equal("first+more", File.ReadAllText(Path.Combine(s.folder, "up.txt")));
                Assert.Contains("226", ftp.Transfer("STOR up.txt", "new"));
                Assert.Equal("new", File.ReadAllText(Path.Combine(s.folder, "up.txt")));
            }
        }

        [Fact]
        public void MakesAndRemovesFolders()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                Assert.Equal("257 \"/Docs/new\" created.\n", ftp.Send("MKD /Docs/new"));
                Assert.True(Directory.Exists(Path.Combine(s.folder, "new")));
                Assert.StartsWith("250", ftp.Send("RMD /Docs/new"));
                Assert.False(Directory.Exists(Path.Combine(s.folder, "new")));
                // The share's own root can't be removed, and RMD on a file fails too.
                Assert.StartsWith("550", ftp.Send("RMD /Docs"));
                Assert.StartsWith("550", ftp.Send("RMD /Docs/a.txt"));
            }
        }

        [Fact]
        public void RenamesAndDeletes()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                // RNTO without a pending RNFR is out of sequence (503). Renaming onto an existing
                // folder gives 550.
                Assert.StartsWith("503", ftp.Send("RNTO /Docs/b.txt"));
                Assert.StartsWith("350", ftp.Send("RNFR /Docs/a.txt"));
                Assert.StartsWith("250", ftp.Send("RNTO /Docs/b.txt"));
                Assert.Equal("hello world", File.ReadAllText(Path.Combine(s.folder, "b.txt")));
                Assert.StartsWith("350", ftp.Send("RNFR /Docs/b.txt"));
                Assert.StartsWith("550", ftp.Send("RNTO /Docs/sub"));

                Assert.StartsWith("250", ftp.Send("DELE /Docs/b.txt"));
                Assert.False(File.Exists(Path.Combine(s.folder, "b.txt")));
                Assert.StartsWith("550", ftp.Send("DELE /Docs/b.txt"));
            }
        }

        [Fact]
        public void RefusesWritingOnAReadOnlyShare()
        {
            using (Served s = new Served(FileStore.Permission.read))
            using (Ftp ftp = new Ftp(s.ftpPort))
            {
                // Writes on a read-only share fail with 553 for uploads and 550 for other changes,
                // and the folder on disk is left as it was.
                Assert.StartsWith("553", ftp.Transfer("STOR /Docs/up.txt", "x"));
                Assert.StartsWith("553", ftp.Transfer("APPE /Docs/a.txt", "x"));
                Assert.StartsWith("550", ftp.Send("MKD /Docs/new"));
                Assert.StartsWith("550", ftp.Send("RMD /Docs/sub"));
                Assert.StartsWith("550", ftp.Send("RNFR /Docs/a.txt"));
                Assert.StartsWith("550", ftp.Send("DELE /Docs/a.txt"));
                Assert.Equal("hello world", File.ReadAllText(Path.Combine(s.folder, "a.txt")));
                Assert.True(Directory.Exists(Path.Combine(s.folder, "sub")));
                Assert.False(File.Exists(Path.Combine(s.folder, "up.txt")));
            }
        }

        [Fact]
        public void ProtectedShareNeedsTheRightUserAndPassword()
        {
            using (Served s = new Served(FileStore.Permission.readwrite, "me", "secret"))
            {
                // Login itself succeeds with the wrong password. The share then blocks reads and
                // deletes with 550 and uploads with 532.
                using (Ftp ftp = new Ftp(s.ftpPort, "me", "wrong"))
                {
                    Assert.StartsWith("550 Blocked", ftp.Send("CWD /Docs"));
                    Assert.StartsWith("550 Blocked", ftp.Transfer("RETR /Docs/a.txt"));
                    Assert.StartsWith("532", ftp.Transfer("STOR /Docs/up.txt", "x"));
                    Assert.StartsWith("550 Blocked", ftp.Send("DELE /Docs/a.txt"));
                }
                using (Ftp ftp = new Ftp(s.ftpPort, "me", "secret"))
                {
                    Assert.Contains("hello world226", ftp.Transfer("RETR /Docs/a.txt"));
                    Assert.Contains("226", ftp.Transfer("STOR /Docs/up.txt", "x"));
                }
                // The upload made with the right password reached the folder.
                Assert.True(File.Exists(Path.Combine(s.folder, "up.txt")));
            }
        }
    }
}
