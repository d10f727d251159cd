/*
 * Answers HTTP requests against a FileStore, with user name and password taken from a Basic
 * Authorization header and passed to every FileStore call that takes credentials. GET and HEAD
 * resolve the URL to a virtual file and then send one of these: a 401 challenge, a 404, an HTML
 * directory listing with management forms, or the file bytes, with support for a single byte
 * range. A POST to "/" with a form-urlencoded body runs createdir, rename or delete. A multipart
 * POST uploads a file into the directory named by the URL. A successful POST ends in a 303
 * redirect to the affected directory. Each response written here carries "Connection: close", and
 * the clientIP field is reset at the start of every request for logging.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Drawing;

namespace FileServant
{
	/// <summary>
	/// One instance keeps the FileStore for its lifetime, and the client address of whichever
	/// request Handle most recently started.
	/// </summary>
	public class HttpFileHandler : HttpServer.HttpHandler
	{
		/// <summary>
		/// Source of all lookups, listings, reads, writes and permission checks; every call passes
		/// the credentials parsed from the current request.
		/// </summary>
		private FileStore fileStore;
		
		/// <summary>
		/// Overwritten at the start of each Handle call and read only by the Log calls made during
		/// that same call.
		/// </summary>
		private IPAddress clientIP;

		public HttpFileHandler(FileStore argFileStore)
		{
			fileStore = argFileStore;
		}
		
		
		/// <summary>
		/// Sends a complete 404 with the URL HTML-encoded into the page; the headers go out first,
		/// then the body, and there is no Content-Type header.
		/// </summary>
		private void Serve404(Stream responseStream, string url)
		{
			// this is the http 404 error message!
			string responseString = "<html><head><title>404 Not Found</title></head>" +
				"<body><h1>Not Found</h1><p>The requested URL " + WebUtility.HtmlEncode(url) + " was not found on this server.</p></body></html>";
			// Content-Length is counted from the UTF-8 bytes of the page, while the text itself is
			// written through the writer from Util.GetStreamWriter.
			byte[] body   = Util.StringToUTF8Bytes(responseString);
			List<string> headers = new List<string>();
			headers.Add("HTTP/1.1 404 Not Found");
			headers.Add("Content-Length: " + body.Length);
			headers.Add("Connection: close");
			HttpServer.WriteResponseHeaders(headers, responseStream);
			StreamWriter responseWriter = Util.GetStreamWriter(responseStream);
			responseWriter.Write(responseString);
			responseWriter.Flush();			
		}

		/// <summary>
		/// Same shape as Serve404 but with status 400; callers return right after it, so it is the
		/// last thing written for the request.
		/// </summary>
		private void Serve400(Stream responseStream, string message)
		{
			// http 400 error message
			string responseString = "<html><head><title>400 Bad Request</title></head>" +
				"<body><h1>Bad Request</h1><p>"+ WebUtility.HtmlEncode(message) +"</p></body></html>";
			byte[] body          = Util.StringToUTF8Bytes(responseString);
			List<string> headers = new List<string>();
			headers.Add("HTTP/1.1 400 Bad Request");
			headers.Add("Content-Length: " + body.Length);
			headers.Add("Connection: close");
			HttpServer.WriteResponseHeaders(headers, responseStream);
			StreamWriter responseWriter = Util.GetStreamWriter(responseStream);
			responseWriter.Write(responseString);
			responseWriter.Flush();			
		}
		
		
		/// <summary>
		/// Entry point for one request: branches on the method, and every branch writes exactly one
		/// status line before returning or throwing.
		/// </summary>
		public void Handle(HttpServer.RequestMethod requestMethod, string url, List<string> requestHeaders, Stream requestBody, Stream responseStream, IPAddress argClientIP)
		{
			// The URL object is built before credentials are parsed, so the listing and 401 page
			// use its normalised form rather than the raw url string.
			FileStore.URL requestedURL = new FileStore.URL(url);
			
			this.clientIP = argClientIP;
			
			string username = null;
			string password = null;
			foreach (string header in requestHeaders)
			{
				// Uses the text after the last space, so "Authorization: Basic <token>" yields the
				// token; invalid base64 makes Convert.FromBase64String throw FormatException out
				// of Handle.
				if (header.StartsWith("Authorization:"))
				{
					byte[] userandpwdBase64 = Convert.FromBase64String(header.Substring(header.LastIndexOf(' ') + 1));
					char[] userandpwdRaw = new char[userandpwdBase64.Length];
					for (int i = 0; i < userandpwdBase64.Length; i++)
					{
						// Each decoded byte becomes the char with the same code, so non-ASCII
						// credentials are read byte by byte, not as UTF-8.
						userandpwdRaw[i] = Convert.ToChar(userandpwdBase64[i]);
					}
					string userandpwd = new string(userandpwdRaw);
					// Splits at the first colon, so the password may hold colons: "u:p:q" gives
					// user "u" and password "p:q"; a token without a colon stops the header scan
					// and leaves both null.
					int sepIndex = userandpwd.IndexOf(':');
					if (sepIndex < 0) break;
					username = userandpwd.Substring(0, sepIndex);
					password = userandpwd.Substring(sepIndex + 1);
				}
			}
			
			// Logs the request together with whatever credentials were parsed, even when they are
			// null.
			Log.HttpRequest(clientIP, url, requestMethod, username, password);

			
			
			if (requestMethod == HttpServer.RequestMethod.HEAD || requestMethod == HttpServer.RequestMethod.GET)
			{
				FileStore.VirtualFile virtualFile = null;


				bool unauthorized = false;
				// Any failure other than AuthenticationRequired is swallowed here and leaves
				// virtualFile null, which later becomes a 404.
				try
				{
					virtualFile = fileStore.GetFile(requestedURL, username, password);
				}
				catch (Exception ex)
				{
					if (ex is FileStore.AuthenticationRequired)
					{
						unauthorized = true;
					}
				}
				
				// The favicon is answered for every client and replaces any lookup result; the
				// unauthorized flag is tested first, though, so a 401 still wins.
				if (url.ToLower() == "/favicon.ico")
				{
					virtualFile = new FileServant.FileStore.VirtualFile("/favicon.ico", FileServant.FileStore.VirtualFile.filetype.file, null, null);
				}
				
				// The WWW-Authenticate header is what makes a browser show its login prompt and
				// retry with an Authorization header.
				if (unauthorized)
				{
					// if login has failed or is not yet processed
					string responseString = "<html><head><title>" + WebUtility.HtmlEncode(requestedURL.GetURL()) + "</title><body><pre>\n";
					responseString += Util.toolNameHtmlLink + "\n\n";
					// Substring(1) drops the leading slash, because the root link "/" is printed
					// separately just before it.
					responseString += "Blocked: <a href=\"/\">/</a> " + WebUtility.HtmlEncode(requestedURL.GetURL().Substring(1)) + "\n\n";
					responseString += "Authentication required. Provide correct username and password to access resource!\n\n";
					responseString += "</pre></body></html>";
					byte[] body = Util.StringToUTF8Bytes(responseString);					
					List<string> headers = new List<string>();
					headers.Add("HTTP/1.1 401 Authorization Required");
					headers.Add("WWW-Authenticate: Basic realm=\"" + Util.toolName + " - protected resource\"");
					headers.Add("Content-Type: text/html; charset=utf-8");
					headers.Add("Content-Length: " + body.Length);
					headers.Add("Connection: close");
					HttpServer.WriteResponseHeaders(headers, responseStream);
					// HEAD gets the same headers and Content-Length as GET but no body; the same
					// rule applies to the listing and file branches.
					if (requestMethod != HttpServer.RequestMethod.HEAD)
					{
						StreamWriter responseWriter = Util.GetStreamWriter(responseStream);
						responseWriter.Write(responseString);
						responseWriter.Flush();						
					}
					
					
				}
				else
				{
					if (virtualFile == null)
					{
						Serve404(responseStream, url);
					}
					else if (virtualFile.type == FileStore.VirtualFile.filetype.directory)
					{
						// we list directories
						Log.DirServe(clientIP, virtualFile);
						
						string directoryName = requestedURL.GetURL();
						List<FileStore.VirtualFile> files = fileStore.ListFiles(requestedURL, username, password);
						string responseString = "<html><head><title>" + WebUtility.HtmlEncode(directoryName) +
							"</title><body><pre>\n";
						responseString += Util.toolNameHtmlLink + "\n\n";
						


						responseString += "Serving: <a href=\"/\">/</a> ";
						// Builds one link per path segment: for "/a/bc/d" the links are "/a" shown
						// as "a", "/a/bc" shown as "/bc" and "/a/bc/d" shown as "/d". The loop
						// ends when IndexOf returns -1 and start becomes negative, and for "/" it
						// never runs.
						for (int start = 1, end = 1; start >= 0 && start < directoryName.Length; start = end)
						{
							end = directoryName.IndexOf('/', start + 1);
							if (end > 0)
							{
								responseString += "<a href=\"" + Util.UrlEncode(directoryName.Substring(0,end)) + "\">" + WebUtility.HtmlEncode(directoryName.Substring(start, end - start)) + "</a> ";
							}
							else
							{
								responseString += "<a href=\"" + Util.UrlEncode(directoryName) + "\">" + WebUtility.HtmlEncode(directoryName.Substring(start)) + "</a>";
							}
						}
						responseString += "\n\n";
						
						
						
						// Only writable directories get the upload form, which posts to the
						// directory's own path, and the create-directory form, which posts to "/"
						// with the directory as parameter1.
						if (virtualFile.permission == FileStore.Permission.readwrite)
						{							
							// upload
							responseString += "<form action=\"" +
								Util.UrlEncode(virtualFile.virtualPath) +
								"\" method=\"post\" enctype=\"multipart/form-data\"><input type=\"file\" name=\"file\"/><input type=\"submit\" value=\"Upload File\"/></form>";
							// new folder
							responseString += "<form action=\"/\" method=\"post\"><input type=\"hidden\" name=\"action\" value=\"createdir\"/>" +
								"<input type=\"hidden\" name=\"parameter1\" value=\"" +  Util.UrlEncode(virtualFile.virtualPath) + "\"/>" +
								"<input type=\"text\" name=\"parameter2\" value=\"\"/><input type=\"submit\" value=\"Create Directory\" onclick=\"return confirm('Really create new directory?')\" /></form></td>";
						}


						// Row counter used in the element ids d1, d2 and so on; it is incremented
						// before use, so ids start at 1 and each row's buttons toggle only its own
						// hidden div.
						int i = 0;
						foreach (FileStore.VirtualFile file in files)
						{
							string timestring = file.GetTime().ToShortDateString() + " " + file.GetTime().ToShortTimeString();
							// Files show their byte count and other entries show "<dir>". Padding
							// to 15 characters lines up the columns inside the pre block, and the
							// encoding afterwards makes "<dir>" display literally.
							string sizestring = (file.type == FileStore.VirtualFile.filetype.file) ? "" + file.GetSize() : "<dir>";
							string displayName = file.name;
							

							sizestring = WebUtility.HtmlEncode(sizestring.PadLeft(15, ' '));
							
							i++;
							// download time size filename - write permissions will give a second line with forms
							
							if (file.permission == FileStore.Permission.readwrite)
							{
								// show second line
								responseString += "<input type=\"button\" value=\"&gt;\" onclick=\"document.getElementById('d" + i + "').style.display = ''\"/>";
							}
							responseString += timestring + "   " + sizestring + " <a href=\"" + Util.UrlEncode(file.virtualPath) + "\">" + WebUtility.HtmlEncode(displayName) + "</a>";
							
							if (file.permission == FileStore.Permission.readwrite)
							{
								// Hidden per-row panel with the rename and delete forms. Both post
								// to "/" with the item's path as parameter1, which the POST branch
								// decodes twice.
								responseString += "<div style=\"display: none\" id=\"d" + i + "\"><table><tr>";
								responseString += "<td><form><input type=\"button\" value=\"&lt;\" onclick=\"document.getElementById('d" + i + "').style.display = 'none'\"/>&nbsp;&nbsp;</form></td>";
								// rename file/folder
								responseString += "<td><form action=\"/\" method=\"post\"><input type=\"hidden\" name=\"action\" value=\"rename\"/>" +
									"<input type=\"hidden\" name=\"parameter1\" value=\"" +  Util.UrlEncode(file.virtualPath) + "\"/>" +
									"<input type=\"test\" name=\"parameter2\" value=\"" + WebUtility.HtmlEncode(file.name) + "\"/>" +
									"<input type=\"submit\" value=\"Rename\" onclick=\"return confirm('Really rename " + WebUtility.HtmlEncode(System.Web.HttpUtility.JavaScriptStringEncode(file.name)) + "?')\" /></form></td>";
								// delete file/folder
								responseString += "<td><form action=\"/\" method=\"post\"><input type=\"hidden\" name=\"action\" value=\"delete\"/>" +
									"<input type=\"hidden\" name=\"parameter1\" value=\"" + Util.UrlEncode(file.virtualPath) + "\"/>" +
									"<input type=\"submit\" value=\"Delete\" onclick=\"return confirm('Really DELETE " + WebUtility.HtmlEncode(System.Web.HttpUtility.JavaScriptStringEncode(file.name)) + "?')\"/></form></td>";
								responseString += "</tr></table></div>";
							}
							responseString += "\n";
						}
						responseString += "</pre></body></html>";
						byte[] body = Util.StringToUTF8Bytes(responseString);
						List<string> headers = new List<string>();
						headers.Add("HTTP/1.1 200 OK");
						// A past Expires date and the no-cache headers make the browser refetch
						// the listing after the 303 redirect that follows an upload, rename or
						// delete.
						headers.Add("Expires: Tue, 03 Jul 2001 06:00:00 GMT");
						headers.Add("Cache-Control: no-store, no-cache, must-revalidate, max-age=0");
						headers.Add("Cache-Control: post-check=0, pre-check=0");
						headers.Add("Pragma: no-cache");
						headers.Add("Content-Type: text/html; charset=utf-8");
						headers.Add("Content-Length: " + body.Length);
						headers.Add("Connection: close");
						HttpServer.WriteResponseHeaders(headers, responseStream);
						if (requestMethod != HttpServer.RequestMethod.HEAD)
						{
							StreamWriter responseWriter = Util.GetStreamWriter(responseStream);
							responseWriter.Write(responseString);
							responseWriter.Flush();
						}
						
					}
					else
					{					
						// Plain file download: size and fileStream are set by one of the two
						// branches below and then shared by the range and copy logic.
						long size = 0;
						BufferedStream fileStream = null;
						
						if (virtualFile.virtualPath == "/favicon.ico")
						{
							// dynamic icon
							Icon icon = Properties.Resources.icon;
							MemoryStream iconStream = new MemoryStream();
							icon.Save(iconStream);

							size = iconStream.Length;
							iconStream.Position = 0;

							fileStream = new BufferedStream(iconStream);
						}
						else
						{
							// normal files .. favicon is dynamic and not stored in any share
							Log.FileServe(clientIP, virtualFile);
							
							// This size drives Content-Length, the default range end and the range
							// clamping below.
							size = virtualFile.GetSize();
							fileStream = new BufferedStream(fileStore.ReadFile(virtualFile, username, password));
						}
						
						try
						{
							bool chunkedRespone = false;
							long chunkStart = 0;
							// The defaults describe the whole file: for size 1000 that is start 0,
							// end 999, 1000 bytes.
							long chunkEnd = size - 1;
							long chunkSize = size;
							try
							{
								foreach (string header in requestHeaders)
								{
									// Only the first header starting "Range: bytes=" is used. A
									// list with a comma keeps the defaults and the request gets a
									// full 200.
									if (header.StartsWith("Range: bytes="))
									{
										string range = header.Substring(header.IndexOf('=') + 1);
										if (range.IndexOf(',') >= 0) break;
										
										// "500-" means from 500 to the end. In "100-199" the end
										// is clamped to size-1, so with size 1000 "900-1999" gives
										// 900-999, 100 bytes. The suffix form "-500" parses an
										// empty string, throws, and falls back to 200.
										if (range.EndsWith("-")) chunkStart = long.Parse(range.Substring(0, range.Length - 1));
										else
										{	
											chunkStart = long.Parse(range.Substring(0, range.IndexOf('-')));
											long subChunkEnd = long.Parse(range.Substring(range.IndexOf('-') + 1));
											if (subChunkEnd < chunkEnd) chunkEnd = subChunkEnd;
										}
										
										// A start past the end yields a plain 200 of the whole
										// file; the negative chunkSize computed next is replaced
										// at the later reset.
										chunkedRespone = chunkStart <= chunkEnd;
										chunkSize = chunkEnd - chunkStart + 1;
										break;
									}
								}
							}
							catch (Exception) { chunkedRespone = false; }

							List<string> headers = new List<string>();
							// status line
							if (chunkedRespone)
							{
								headers.Add("HTTP/1.1 206 Partial Content");
								headers.Add("Content-Length: " + chunkSize);
								headers.Add("Content-Range: bytes " + chunkStart + "-" + chunkEnd + "/" + size);
							}
							else
							{
								headers.Add("HTTP/1.1 200 OK");
								headers.Add("Content-Length: " + size);
							}
							// more response headers
							headers.Add("Last-Modified: " + virtualFile.GetTime().ToString("r"));
							// Advertising byte ranges lets clients resume interrupted downloads
							// with Range headers.
							headers.Add("Accept-Ranges: bytes");
							
							// right now every file type will be the same!
							headers.Add("Content-Type: application/octet-stream");
							headers.Add("Connection: close");

							// close connection after this request! otherwise we have to wait for a timeout before
							// transfering the next file when a browser loads multipe files at once.
							// combined with the KeepAlive option activated this might result in a thread spam attack
							
							HttpServer.WriteResponseHeaders(headers, responseStream);
							if (requestMethod != HttpServer.RequestMethod.HEAD)
							{
								if (chunkedRespone)
								{
									// Only partial responses seek; a full response reads from the
									// stream's current position.
									fileStream.Seek(chunkStart, SeekOrigin.Begin);
								}
								else
								{
									chunkSize = size; // in case arguments were incorrect in a chunked request
								}
								
								// Each read asks for at most the bytes still owed: 1,200,000 bytes
								// go out as 524,288, 524,288 and 151,424. The loop also stops at
								// end of stream or when the file's share goes offline, and a null
								// share (the favicon) never stops it.
								BufferedStream responseStreamBuffered = new BufferedStream(responseStream);
								// i tried 2 MiB but ran into timeouts at end of transfer
								byte[] buffer = new byte[524288];
								long sendBytesTotal = 0;
								while (sendBytesTotal < chunkSize && (virtualFile.share == null || virtualFile.share.online))
								{
									int sendBytesSingle = fileStream.Read(buffer, 0, (int)Math.Min(buffer.Length, chunkSize - sendBytesTotal));
									if (sendBytesSingle == 0) break;
									responseStreamBuffered.Write(buffer, 0, sendBytesSingle);
									sendBytesTotal += sendBytesSingle;
								}
								responseStreamBuffered.Flush();
							}
						}
						finally
						{
							// Closes the file or icon stream even if writing headers or body
							// throws; the response stream is left to the caller.
							fileStream.Close();
							
						}
					}
				}
			}
			else if (requestMethod == HttpServer.RequestMethod.POST)
			{
				// The header prefixes are matched case-sensitively with exactly one space after
				// the colon, and a Content-Length that is not a number throws out of Handle.
				long contentLength = 0;
				bool multipartFormData = false;
				bool formUrlEncoded = false;
				string postBoundary = null;
				string postContentTransferEncoding = "binary";
				foreach (string header in requestHeaders)
				{
					if (header.StartsWith("Content-Length: "))
					{
						contentLength = long.Parse(header.Substring(header.IndexOf(' ') + 1));
					}
					if (header.StartsWith("Content-Type: application/x-www-form-urlencoded"))
					{
						// used for operations
						formUrlEncoded = true;
					}
					if (header.StartsWith("Content-Transfer-Encoding: "))
					{
						postContentTransferEncoding = header.Substring(header.IndexOf(' ') + 1).Trim().ToLower();
					}
					if (header.StartsWith("Content-Type: multipart/form-data; boundary"))
					{
						multipartFormData = true;
						// The boundary is everything after the first '=' in the Content-Type
						// header.
						postBoundary = header.Substring(header.IndexOf('=') + 1);
					}
				}
				
				string operationInformation = null;
				bool operationSuccessfull = false;
				
				// File operations are accepted only as form-urlencoded posts to exactly "/"; all
				// other form posts fall through to the upload or 400 branches.
				if (url == "/" && formUrlEncoded)
				{	
					// Content-Type would be application/x-www-form-urlencoded

					if (contentLength > 4096) contentLength = 4096; // post request arguments should not exceed 4096 bytes!
					string postRequestArguments = "";
					// Reads byte by byte up to the capped length or end of stream, turning each
					// byte into one char; form encoding keeps non-ASCII as percent escapes, so
					// this stays lossless.
					for (long readpos = 0; readpos < contentLength; readpos++)
					{
						int inbyte = requestBody.ReadByte();
						if (inbyte < 0) break;
						postRequestArguments += (char)inbyte;
					}
					string action = null;
					string parameter1 = null;
					string parameter2 = null;
					// Keys are matched by prefix, and a key that repeats overwrites its earlier
					// value.
					foreach (string keyvalue in postRequestArguments.Split("&".ToCharArray()))
					{
						if (keyvalue.StartsWith("action="))
						{
							action = Uri.UnescapeDataString(keyvalue.Substring(keyvalue.IndexOf('=') + 1)); // should be unneccessary, but does not hurt
						}
						else if (keyvalue.StartsWith("parameter1="))
						{
							// will use %252F in opera
							parameter1 = Uri.UnescapeDataString(Uri.UnescapeDataString(keyvalue.Substring(keyvalue.IndexOf('=') + 1))); // for support of url/folder/file requests...
						}
						else if (keyvalue.StartsWith("parameter2="))
						{
							parameter2 = Uri.UnescapeDataString(keyvalue.Substring(keyvalue.IndexOf('=') + 1));
						}
					}
			
					if (action == "createdir" && parameter1 != null && parameter2 != null)
					{
						// create new folder, parameter1 has url
						parameter2 = parameter2.Replace('+', ' ');
						parameter2 = parameter2.Trim();
						if (parameter2 == "")
						{
							Serve400(responseStream, "No directory name specified.");
							return;
						}
						// parameter1 names the parent directory in which the new folder goes.
						FileStore.URL newDirURL = new FileStore.URL(parameter1);
					
						// user tried to create in virtual root directory
						if (newDirURL.GetURL() == "/")
						{
							Serve400(responseStream, "Cannot create root elements.");
							return;
						}
						
						
						
						// will throw exception if no read permissions
						FileStore.VirtualFile writeLoction = fileStore.GetFile(newDirURL, username, password);
						
						// check if readonly
						if (writeLoction.permission == FileStore.Permission.read)
						{
							Serve400(responseStream, "Error: read only " + writeLoction.virtualPath);
							return;
						}
						
						
						// Slashes, backslashes and colons are stripped so the name stays one level
						// under the parent: "a/b:c" becomes "abc".
						FileStore.URL newDirForcedURL = new FileStore.URL(newDirURL.GetURL() + "/" + parameter2.Replace("/", "").Replace("\\", "").Replace(":", ""));
												 
						try
						{
							// The directory is logged only after CreateDirectory returns; on
							// failure the attempted path is reported in the 400.
							FileStore.VirtualFile result = fileStore.CreateDirectory(newDirForcedURL, username, password);
							Log.FileWrite(clientIP, result);
							operationSuccessfull = true;
						}
						catch (Exception)
						{
							Serve400(responseStream, "Could not create directory " + newDirForcedURL.GetURL());
							return;
						}						
						
						
						// The redirect goes back to the parent directory so the new folder shows
						// in its listing.
						operationInformation = writeLoction.virtualPath;
					}
					else if (action == "rename" && parameter1 != null && parameter2 != null)
					{
						parameter2 = parameter2.Replace('+', ' ');
						parameter2 = parameter2.Trim();
						if (parameter2 == "")
						{
							Serve400(responseStream, "No filename specified.");
							return;
						}
						FileStore.URL oldNameURL = new FileStore.URL(parameter1);
						// The parent is everything before the last slash: "/share/x.txt" gives
						// "/share", and parameter2 "y.txt" then yields "/share/y.txt".
						FileStore.URL floderURL  = new FileStore.URL(oldNameURL.GetURL().Substring(0, oldNameURL.GetURL().LastIndexOf('/')));
						FileStore.URL newNameURL = new FileStore.URL(floderURL.GetURL() + "/" + parameter2.Replace("/", "").Replace("\\", "").Replace(":", ""));
						
						// user tried to rename in virtual root container directory
						if (floderURL.GetURL() == "/")
						{
							Serve400(responseStream, "Cannot rename root elements.");
							return;
						}
						
						// Any exception from these lookups or from Rename ends in the single "Move
						// failed." response.
						try
						{					
							// will throw exception if no read permissions
							FileStore.VirtualFile oldname = fileStore.GetFile(oldNameURL, username, password);
							
							// check if readonly
							if (oldname.permission == FileStore.Permission.read)
							{
								Serve400(responseStream, "Error: read only " + oldname.virtualPath);
								return;
							}
													
							// will throw if destination folder is not accessible
							fileStore.GetFile(floderURL, username, password);

							// VirtualPathDoesNotExist means the new name is free; any other
							// exception escapes to the outer catch.
							FileStore.VirtualFile existingNewnameCheck = null;
							try
							{
								existingNewnameCheck = fileStore.GetFile(newNameURL, username, password);
							}
							catch (FileStore.VirtualPathDoesNotExist) { }
							if (existingNewnameCheck != null)
							{
								Serve400(responseStream, "Target already exists " + existingNewnameCheck.virtualPath);
								return;
							}
							
							// create so we can log it
							FileStore.VirtualFile newname = fileStore.GetFile(newNameURL, username, password, true);
							
							fileStore.Rename(oldNameURL, newNameURL, username, password);
							
							Log.FileWrite(clientIP, oldname);
							Log.FileWrite(clientIP, newname);
							
							// Redirects to the folder that held the renamed item.
							operationInformation = oldNameURL.GetURL().Substring(0, oldNameURL.GetURL().LastIndexOf('/'));
							operationSuccessfull = true;
						}
						catch (Exception)
						{
							Serve400(responseStream, "Move failed.");
							return;
						}						
					}
					else if (action == "delete" && parameter1 != null)
					{
						FileStore.URL nameURL = new FileStore.URL(parameter1);
						
						
						// will throw exception if no read permissions
						FileStore.VirtualFile delStore = fileStore.GetFile(nameURL, username, password);
						
						// check if readonly or share root
						if (delStore.permission == FileStore.Permission.read || delStore.virtualPath.LastIndexOf('/') == 0)
						{
							Serve400(responseStream, "Error: read only " + delStore.virtualPath);
							return;
						}

						try
						{
							// The deletion is logged before Delete runs, and an exception from
							// Delete is swallowed here, leaving the operation marked as failed.
							Log.FileWrite(clientIP, delStore);
							fileStore.Delete(delStore, username, password);
							operationInformation = nameURL.GetURL().Substring(0, nameURL.GetURL().LastIndexOf('/'));
							operationSuccessfull = true;
						}
						catch (Exception) {}
					}
	
					// Also covers an unknown action or a missing parameter, since those leave
					// operationSuccessfull false.
					if (!operationSuccessfull)
					{
						Serve400(responseStream, "Operation failed.");
						return;
					}				
				}
				else if (multipartFormData)
				{
					// upload
					postBoundary = "\r\n--" + postBoundary;
					long readpos = 0;
					string foundData = "";
					// Reads the opening boundary line and the part headers byte by byte until the
					// blank line; the file data begins right after it.
					while (readpos < contentLength)
					{
						int inbyte = requestBody.ReadByte();
						readpos++;
						foundData += (char)inbyte;
						if (foundData.EndsWith("\r\n\r\n")) break;
					}
					// IndexOf must be above zero, not just non-negative; 27 is the length of
					// "Content-Transfer-Encoding: ", and the value runs to the next carriage
					// return.
					if (foundData.IndexOf("Content-Transfer-Encoding: ") > 0)
					{
						int pos = foundData.IndexOf("Content-Transfer-Encoding: ");
						postContentTransferEncoding = foundData.Substring(pos + 27);
						postContentTransferEncoding = postContentTransferEncoding.Substring(0, postContentTransferEncoding.IndexOf('\r')).ToLower().Trim();
					}
					
					
					if (foundData.IndexOf(" filename=\"") < 0)
					{
						Serve400(responseStream, "Bad Request.");
						return;
					}
					
					
					string filenameinput = "";
					if (foundData.IndexOf(" filename=\"") >= 0)
					{
						// 11 is the length of ' filename="'; after stripping, a sent path such as
						// C:\dir\a.txt becomes "Cdira.txt".
						filenameinput = foundData.Substring(foundData.IndexOf(" filename=\"") + 11);
						filenameinput = filenameinput.Substring(0, filenameinput.IndexOf('"')).Replace("/", "").Replace("\\", "").Replace(":", "").Trim();
					}
					
					if (filenameinput == "")
					{
						// abort if no file was uploaded
						Serve400(responseStream, "No file submitted.");
						return;
					}
					
					// Rejects "/" and the empty URL; any other URL is taken as the target
					// directory.
					if (url.Length <= 1)
					{
						// Uploading in the virtual root directory would be bullshit
						Serve400(responseStream, "Cannot upload to root directory");
						return;
					}
					FileStore.URL uploadURL = new FileStore.URL(url + "/" + filenameinput);
					
					// double check for write access and create file so we can log it
					FileStore.VirtualFile vf = fileStore.GetFile(uploadURL, username, password, true);
					if (vf.permission == FileStore.Permission.read)
					{
						Serve400(responseStream, "Error: read only " + vf.virtualPath);
						return;
					}					
					System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
					byte[] matchingBytes = encoder.GetBytes(postBoundary);
					
					if (postContentTransferEncoding != "binary")
					{
						Serve400(responseStream, "Error does not support Content-Transfer-Encoding of \"" + postContentTransferEncoding + "\". Only \"binary\" is supported.");
						return;
					}
					
					// Writing starts at offset 0 of the target file.
					Stream uploadFileStream = fileStore.WriteFile(vf, 0, username, password);
					Log.FileWrite(clientIP, vf);					
					BufferedStream fileOut = new BufferedStream(uploadFileStream);
					// i tried 2 MiB but ran into timeouts at end of transfer
					byte[] buffer = new byte[524288];
					int bytesReadSingle = 0;
					try
					{
						// Bytes that match the start of the delimiter are held back until the
						// match completes or breaks. For delimiter "\r\n--XY", the input "\r\nA"
						// holds two bytes, then writes "\r\n" and "A" when "A" fails to match.
						int endMatchProgress = 0;
						while (readpos < contentLength && vf.share.online)
						{
							bytesReadSingle = requestBody.Read(buffer, 0, buffer.Length);
							if (bytesReadSingle == 0) break; // the client is gone
							readpos += bytesReadSingle;
							for (int i = 0; i < bytesReadSingle; i++)
							{
								byte curbyte = buffer[i];
								if (matchingBytes[endMatchProgress] == curbyte)
								{
									endMatchProgress++;
								}
								else if (endMatchProgress != 0)
								{
									for (int j = 0; j < endMatchProgress; j++)
									{
										fileOut.WriteByte(matchingBytes[j]);
									}
									// A byte that breaks a match may itself start a new one, so
									// only the first delimiter byte is tested to restart.
									if (matchingBytes[0] == curbyte)
									{
										endMatchProgress = 1;
									}
									else
									{
										endMatchProgress = 0;
										fileOut.WriteByte(curbyte);
									}
								}
								else
								{
									fileOut.WriteByte(curbyte);
								}
								// Once the whole delimiter has been seen, the rest of the body
								// (closing dashes and trailer) is read and discarded up to
								// Content-Length so the client finishes sending.
								if (endMatchProgress == matchingBytes.Length)
								{
									while (readpos < contentLength)
									{
										bytesReadSingle = requestBody.Read(buffer, 0, buffer.Length);
										if (bytesReadSingle == 0) break;
										readpos += bytesReadSingle;
									}
									break;
								}
							}
						}
						operationInformation = vf.virtualPath.Substring(0, vf.virtualPath.LastIndexOf('/'));
						// Success needs the full delimiter to have been seen; a body that ends
						// early leaves the flag false and gives "Upload failed.".
						operationSuccessfull = endMatchProgress == matchingBytes.Length; // the end boundary has come
					}
					catch (Exception)
					{
						// timeout: the upload has failed
					}
					finally
					{
						// Whatever was received is flushed and the file is closed even after a
						// timeout or an incomplete upload.
						fileOut.Flush();
						fileOut.Close();
					}
					
					if (!operationSuccessfull)
					{
						Serve400(responseStream, "Upload failed.");
						return;
					}
				}
				else
				{
					Serve400(responseStream, "Bad Request.");
					return;
				}
				
				// all done. present success-html
				string responseString = "<html><head><title>Success!</title><body><pre>\n";
				responseString += "Operation successfull!\nGo to <a href=\"" + Util.UrlEncode(operationInformation) + "\">" + WebUtility.HtmlEncode(operationInformation) + "</a>";

				responseString += "</pre></body></html>";
				byte[] body = Util.StringToUTF8Bytes(responseString);
				
				List<string> headers = new List<string>();
				headers.Add("HTTP/1.1 303 See Other");
				headers.Add("Location: " + operationInformation);
				headers.Add("Expires: Tue, 03 Jul 2001 06:00:00 GMT");
				headers.Add("Cache-Control: no-store, no-cache, must-revalidate, max-age=0");
				headers.Add("Cache-Control: post-check=0, pre-check=0");
				headers.Add("Pragma: no-cache");
				headers.Add("Content-Type: text/html; charset=utf-8");
				headers.Add("Content-Length: " + body.Length);
				headers.Add("Connection: close");
				HttpServer.WriteResponseHeaders(headers, responseStream);
				StreamWriter responseWriter = Util.GetStreamWriter(responseStream);
				responseWriter.Write(responseString);
				responseWriter.Flush();
				return;

			}
			else
			{
				// Methods other than GET, HEAD and POST get a 400.
				Serve400(responseStream, "Request failed");
			}
		}
		
	}
}
