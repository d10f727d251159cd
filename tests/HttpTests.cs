/*
 * Runs each test against a fresh share /Docs, sending raw HTTP through Served.Http. The share's
 * temporary folder starts out holding a.txt ("hello world") and an empty folder "sub". The tests
 * cover listings and 404s, whole, HEAD and ranged downloads, the icon, Basic authentication,
 * multipart uploads, form actions, escaping of names, refusal on read-only shares, empty names and
 * the log. Replies are checked as whole strings, headers and body together. Disposing Served
 * deletes every share, so no test sees another's state.
 */
using System;
using System.IO;
using FileServant;
using Xunit;

namespace FileServant.Tests
{
    public class HttpTests
    {
        [Fact]
        public void ListsSharesAndFoldersAndGives404ForMissingPaths()
        {
            using (Served s = new Served(FileStore.Permission.read))
            {
                // The root page links each share by its name.
                Assert.Contains("<a href=\"/Docs\">Docs</a>", s.Http("GET / HTTP/1.1"));
                string folder = s.Http("GET /Docs HTTP/1.1");
                Assert.StartsWith("HTTP/1.1 200 OK", folder);
                Assert.Contains("<a href=\"/Docs/a.txt\">a.txt</a>", folder);
                Assert.Contains("<a href=\"/Docs/sub\">sub</a>", folder);
                // A missing file inside an existing share and a share that does not exist both
                // answer 404.
                Assert.StartsWith("HTTP/1.1 404", s.Http("GET /Docs/missing.txt HTTP/1.1"));
                Assert.StartsWith("HTTP/1.1 404", s.Http("GET /Nope HTTP/1.1"));
            }
        }

        [Fact]
        public void DownloadsFilesWholeHeadAndByRange()
        {
            using (Served s = new Served(FileStore.Permission.read))
            {
                string whole = s.Http("GET /Docs/a.txt HTTP/1.1");
                Assert.StartsWith("HTTP/1.1 200 OK", whole);
                // Checking the end of the reply proves that the body after the blank header line
                // is exactly the 11 file bytes.
                Assert.EndsWith("\r\n\r\nhello world", whole);

                string head = s.Http("HEAD /Docs/a.txt HTTP/1.1");
                Assert.Contains("Content-Length: 11", head);
                // HEAD reports the full 11-byte length, yet the reply must stop right after the
                // header terminator with no body.
                Assert.EndsWith("\r\n\r\n", head);

                // An open-ended range runs to the last byte. For the 11-byte file, "6-" covers
                // bytes 6 to 10, which is "world" and gives Content-Range 6-10/11.
                string range = s.Http("GET /Docs/a.txt HTTP/1.1\r\nRange: bytes=6-");
                Assert.StartsWith("HTTP/1.1 206 Partial Content", range);
                Assert.Contains("Content-Range: bytes 6-10/11", range);
                Assert.EndsWith("\r\n\r\nworld", range);

                // Range ends are inclusive: bytes 2 to 4 of "hello world" are the three bytes
                // "llo".
                Assert.EndsWith("\r\n\r\nllo", s.Http("GET /Docs/a.txt HTTP/1.1\r\nRange: bytes=2-4"));
            }
        }

        [Fact]
        public void ServesTheIcon()
        {
            using (Served s = new Served(FileStore.Permission.read))
            {
                string icon = s.Http("GET /favicon.ico HTTP/1.1");
                // No share is named favicon.ico, yet this path answers 200, so it is served apart
                // from the shares.
                Assert.StartsWith("HTTP/1.1 200 OK", icon);
                Assert.Contains("Content-Length: 1150", icon);
            }
        }

        [Fact]
        public void ProtectedShareAnswers401UntilCredentialsMatch()
        {
            // Only this test's share carries a user and password, so only here are requests
            // refused without credentials.
            using (Served s = new Served(FileStore.Permission.read, "me", "secret"))
            {
                string denied = s.Http("GET /Docs/a.txt HTTP/1.1");
                Assert.StartsWith("HTTP/1.1 401", denied);
                Assert.Contains("WWW-Authenticate: Basic", denied);
                // Basic credentials are the base64 of "user:password". The right user with the
                // wrong password still gets 401.
                Assert.StartsWith("HTTP/1.1 401", s.Http("GET /Docs/a.txt HTTP/1.1\r\nAuthorization: Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("me:wrong"))));
                Assert.EndsWith("hello world", s.Http("GET /Docs/a.txt HTTP/1.1\r\nAuthorization: Basic " + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("me:secret"))));
            }
        }

        /// <summary>
        /// Form actions are posted to "/", and the path they act on travels in parameter1,
        /// percent-encoded, where %2F is '/'.
        /// </summary>
        const string Form = "POST / HTTP/1.1\r\nContent-Type: application/x-www-form-urlencoded";

        /// <summary>
        /// Builds a single-part multipart body with boundary XyZ and a field named "file" carrying
        /// the given filename, then posts it to /Docs.
        /// </summary>
        static string Upload(Served s, string argName, string argContent)
        {
            string body = "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + argName + "\"\r\nContent-Type: text/plain\r\n\r\n" + argContent + "\r\n--XyZ--\r\n";
            return s.Http("POST /Docs HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=XyZ", body);
        }

        [Fact]
        public void UploadsToAReadWriteShare()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            {
                // The content holds "--Xy", a prefix of the delimiter "--XyZ", and ends in CRLF.
                // The saved file must keep both, so only a full delimiter ends the part and only
                // the CRLF right before it is dropped.
                string reply = Upload(s, "up.txt", "line one\r\n--Xy not the end\r\n");
                // A successful upload answers with a 303 redirect back to the folder it went into.
                Assert.StartsWith("HTTP/1.1 303", reply);
                Assert.Contains("Location: /Docs", reply);
                Assert.Equal("line one\r\n--Xy not the end\r\n", File.ReadAllText(Path.Combine(s.folder, "up.txt")));

                // the client stops sending before the end of the file
                string cut = s.Http("POST /Docs HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=XyZ", "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"cut.txt\"\r\n\r\npart", 1000);
                // Passing 1000 makes Content-Length claim 1000 bytes more than are sent.
                // Served.Http then half-closes the connection, so the server meets end of stream
                // before any closing boundary.
                Assert.StartsWith("HTTP/1.1 400", cut);
                Assert.Contains("Upload failed.", cut);
            }
        }

        [Fact]
        public void CreatesRenamesAndDeletesOnAReadWriteShare()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            {
                // Form decoding turns '+' into a space, so parameter2 "new+dir" creates a folder
                // named "new dir" inside /Docs.
                Assert.StartsWith("HTTP/1.1 303", s.Http(Form, "action=createdir&parameter1=%2FDocs&parameter2=new+dir"));
                Assert.True(Directory.Exists(Path.Combine(s.folder, "new dir")));

                // Rename keeps the file in its folder and gives it the name in parameter2, which
                // is a bare name, not a path.
                Assert.StartsWith("HTTP/1.1 303", s.Http(Form, "action=rename&parameter1=%2FDocs%2Fa.txt&parameter2=b.txt"));
                Assert.Equal("hello world", File.ReadAllText(Path.Combine(s.folder, "b.txt")));
                Assert.False(File.Exists(Path.Combine(s.folder, "a.txt")));
                // Renaming b.txt to "sub", the name of an existing folder, is refused with 400.
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=rename&parameter1=%2FDocs%2Fb.txt&parameter2=sub"));

                Assert.StartsWith("HTTP/1.1 303", s.Http(Form, "action=delete&parameter1=%2FDocs%2Fb.txt"));
                Assert.False(File.Exists(Path.Combine(s.folder, "b.txt")));
                // Deleting the share root /Docs itself is refused, while deleting a file inside it
                // succeeds.
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=delete&parameter1=%2FDocs"));
            }
        }

        [Fact]
        public void PagesShowNamesAsText()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            {
                // The file name holds markup and both kinds of quote, so any page that shows it
                // must escape it.
                File.WriteAllText(Path.Combine(s.folder, "<i>'x\".txt"), "x");
                Assert.DoesNotContain("<i>", s.Http("GET /Docs HTTP/1.1"));
                // The 404 page for a missing path containing "<i>" must not echo that markup raw
                // either.
                Assert.DoesNotContain("<i>", s.Http("GET /Docs/%3Ci%3Enone HTTP/1.1"));
                // A part header value carrying markup must not come back raw in the upload reply.
                Assert.DoesNotContain("<i>", s.Http("POST /Docs HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=XyZ", "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"t.txt\"\r\nContent-Transfer-Encoding: <i>\r\n\r\nx\r\n--XyZ--\r\n"));
                Directory.CreateDirectory(Path.Combine(s.folder, "x#y"));
                // '#' in a folder name must be percent-encoded as %23 in the form action, or a
                // browser would read the rest of the path as a fragment.
                Assert.Contains("<form action=\"/Docs/x%23y\"", s.Http("GET /Docs/x%23y HTTP/1.1"));
            }
        }

        [Fact]
        public void RefusesChangesOnAReadOnlyShare()
        {
            using (Served s = new Served(FileStore.Permission.read))
            {
                // A read-only listing offers no upload form.
                Assert.DoesNotContain("Upload File", s.Http("GET /Docs HTTP/1.1"));
                // The test only requires that no redirect follows; the exact refusal status is not
                // fixed here.
                Assert.DoesNotContain("303", Upload(s, "up.txt", "x"));
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=createdir&parameter1=%2FDocs&parameter2=new"));
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=rename&parameter1=%2FDocs%2Fa.txt&parameter2=b.txt"));
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=delete&parameter1=%2FDocs%2Fa.txt"));
                // After the three refused actions the folder still holds only a.txt. GetFiles
                // lists files only, so "sub" does not appear.
                Assert.Equal(new[] { "a.txt" }, Array.ConvertAll(Directory.GetFiles(s.folder), Path.GetFileName));
                Assert.False(Directory.Exists(Path.Combine(s.folder, "new")));
            }
        }

        [Fact]
        public void EmptyNamesGive400()
        {
            using (Served s = new Served(FileStore.Permission.readwrite))
            {
                // An empty name for createdir, an empty new name for rename and an empty upload
                // filename each give 400.
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=createdir&parameter1=%2FDocs&parameter2="));
                Assert.StartsWith("HTTP/1.1 400", s.Http(Form, "action=rename&parameter1=%2FDocs%2Fa.txt&parameter2="));
                Assert.StartsWith("HTTP/1.1 400", Upload(s, "", "x"));
            }
        }

        [Fact]
        public void LogRecordsSharesRequestsFilesAndServers()
        {
            // The log sits in the shared app-data folder and outlives earlier runs. Its length
            // before the test marks where this test's entries begin.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FileServant.log");
            long start = File.Exists(log) ? new FileInfo(log).Length : 0;
            string folder;
            using (Served s = new Served(FileStore.Permission.readwrite))
            {
                folder = s.folder;
                s.Http("GET /Docs HTTP/1.1");
                s.Http("GET /Docs/a.txt HTTP/1.1");
                Upload(s, "up.txt", "x");

                // each FTP client under its own address, while another is logged in
                using (Ftp first = new Ftp(s.ftpPort))
                {
                    // The first client is logged in and active before the second connects.
                    first.Send("NOOP");
                    using (Ftp second = new Ftp(s.ftpPort, "anonymous", "guest", "127.0.0.2"))
                    {
                        second.Send("NOOP");
                        // The first client downloads the upload while the second is still logged
                        // in, and the log must credit the download to 127.0.0.1.
                        first.Transfer("RETR /Docs/up.txt");
                    }
                }
            }

            string written;
            // FileShare.ReadWrite lets this read open the log even while another handle has it
            // open for writing.
            using (FileStream stream = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                written = new StreamReader(stream).ReadToEnd();
            }
            // The share-deleted and server-offline entries can be found here because
            // Served.Dispose called DeleteAll before the log is read.
            Assert.Contains("Share created: /Docs -> " + folder, written);
            Assert.Contains("HTTP server online", written);
            Assert.Contains("127.0.0.1 HTTP GET /Docs/a.txt", written);
            Assert.Contains("127.0.0.1 directory listed: /Docs", written);
            Assert.Contains("127.0.0.1 file served: /Docs/a.txt", written);
            Assert.Contains("127.0.0.1 file written: /Docs/up.txt", written);
            Assert.Contains("127.0.0.1 file served: /Docs/up.txt", written);
            Assert.Contains("Share deleted: /Docs -> " + folder, written);
            Assert.Contains("HTTP server offline", written);
        }
    }
}
