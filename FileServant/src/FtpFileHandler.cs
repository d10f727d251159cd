/*
 * Runs one FTP control session for a user whose name and password are given up front. It reads
 * command lines one at a time from the command stream and writes numbered replies back on the same
 * stream. Every file operation goes through the FileStore with those credentials, and any path not
 * starting with "/" is joined to the current working directory. PORT, EPRT, PASV or EPSV set up
 * the DataStreamHandler, and RETR, STOR, APPE, LIST and NLST then open its data stream and close
 * it again in a finally block. Between commands the session keeps the working directory, a pending
 * RNFR source and a REST offset that the next RETR, STOR or APPE uses up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Net;
using System.IO;
using FileServant;
using FtpServer;

namespace FileServant
{
	// Handles the FTP commands of one client connection against the file store.
	public class FtpFileHandler : FtpHandler
	{
		/// <summary>
		/// Set once by the constructor and used for every lookup, listing, read, write, rename and
		/// delete in Handle.
		/// </summary>
		private FileStore fileStore;
		/// <summary>
		/// Handle sets this at its start, and logging and EPSV read it later; because of
		/// ThreadStatic, each thread has its own copy of this static field.
		/// </summary>
		[ThreadStatic] static IPAddress clientIP; // each client is handled on a thread of its own
		/// <summary>
		/// Formats LIST timestamps so month abbreviations come out in English whatever the
		/// machine's culture is.
		/// </summary>
		static CultureInfo enUS = new CultureInfo("en-US");
		private enum Type {ASCII, Binary=1};

		public FtpFileHandler(FileStore argFileStore)
		{
			this.fileStore = argFileStore;
		}

		/// <summary>
		/// Runs until QUIT. The user and pass values are passed to each FileStore call, so access
		/// is checked on every command rather than once per session.
		/// </summary>
		public void Handle(string user, string pass, Stream commandStream, DataStreamHandler dataStreamHandler, IPAddress argClientIP)
		{
			clientIP = argClientIP;
			// The session starts at the root. No try surrounds this lookup, so if it throws,
			// Handle exits before any reply is written.
			FileStore.VirtualFile workingDirectory = fileStore.GetFile(new FileStore.URL("/"), user, pass, false);
			FileStore.RootShare renameShare = null;
			FileStore.URL renameURL = null;
			// AutoFlush sends each reply as soon as it is written; without it a reply could sit in
			// the writer's buffer while the client waits for it.
			StreamWriter commandWriter = Util.GetStreamWriter(commandStream);
			commandWriter.AutoFlush = true;
			long resumePosition = 0;

			// The condition stops the loop only when renameShare holds a share that has gone
			// offline; while it is null, only QUIT or an exception ends the session.
			while ((renameShare == null) || renameShare.online)
			{
				// cmd is a lowercased copy used to match verbs regardless of case, while line
				// keeps the original case for path and address arguments.
				string line = Util.ReadLineFromStream(commandStream).Trim();
				string cmd = line.ToLower();

				// Verbs are matched by prefix, so the first branch whose prefix fits wins;
				// branches for commands without arguments then check for an exact match.
				if( cmd.StartsWith("user") )
				{
					commandWriter.Write("530 Can't change to another user.\r\n");
				}
				else if( cmd.StartsWith("quit") )
				{
					commandWriter.Write("221 Goodbye.\r\n");
					break;
				}
				else if( cmd.StartsWith("port") )
				{
					// The argument is everything after the first space. With no space, IndexOf
					// returns -1 and the whole line is passed on.
					string argStr = line.Substring(line.IndexOf(' ')+1);
					try
					{
						dataStreamHandler.SetPORT(argStr);
						commandWriter.Write("200 PORT command successful. Consider using PASV.\r\n");
					}
					catch(FtpException ex)
					{
						// The FtpException message is used as the complete reply text, including
						// its code.
						commandWriter.Write(ex.Message+"\r\n");
					}
				}
				else if( cmd.StartsWith("eprt") )
				{
					string argStr = line.Substring(line.IndexOf(' ')+1);
					try
					{
						dataStreamHandler.SetEPRT(argStr);
						commandWriter.Write("200 EPRT command successful. Consider using EPSV.\r\n");
					}
					catch(FtpException ex)
					{
						commandWriter.Write(ex.Message+"\r\n");
					}
				}
				else if( cmd.StartsWith("pasv") )
				{
					// An exact match is needed, so PASV followed by any argument is rejected with
					// 500.
					if( cmd == "pasv" )
					{
						string argStr = dataStreamHandler.SetPASV();
						commandWriter.Write("227 Entering Passive Mode "+argStr+".\r\n");
					}
					else
					{
						commandWriter.Write("500 Syntax error, command unrecognized.\r\n");
					}
				}
				else if( cmd.StartsWith("epsv") )
				{
					string argStr = null;
					if( cmd.StartsWith("epsv ") )
					{
						// The substring starts at the space itself, so argStr keeps a leading
						// space ("EPSV 2" gives " 2"), unlike PORT and EPRT. A bare EPSV passes
						// null.
						argStr = line.Substring(line.IndexOf(' '));
					}
					// The client's address family is passed along with the argument so the handler
					// can answer for IPv4 or IPv6.
					string result = dataStreamHandler.SetEPSV(argStr, clientIP.AddressFamily);
					commandWriter.Write("229 Entering Extended Passive Mode "+result+".\r\n");
				}
				else if( cmd.StartsWith("type") )
				{
					// TYPE only produces a reply and stores nothing; RETR and STOR copy bytes
					// unchanged whatever type was chosen.
					if( cmd == "type a" )
					{
						commandWriter.Write("200 Switching to ASCII mode.\r\n");
					}
					else if( cmd == "type i" )
					{
						commandWriter.Write("200 Switching to Binary mode.\r\n");
					}
					else
					{
						commandWriter.Write("500 Unrecognised TYPE command.\r\n");
					}
				}
				else if( cmd.StartsWith("mode") )
				{
					if( cmd == "mode s" )
					{
						commandWriter.Write("200 Mode set to STREAM.\r\n");
					}
					else
					{
						commandWriter.Write("504 Bad MODE command. Only S is supported!\r\n");
					}
				}
				else if( cmd.StartsWith("stru") )
				{
					if( cmd == "stru f" )
					{
						commandWriter.Write("200 Structure set to FILE.\r\n");
					}
					else
					{
						commandWriter.Write("504 Bad STRU command. Only F is supported!\r\n");
					}
				}
				else if( cmd.StartsWith("noop") )
				{
					if( cmd == "noop" )
					{
						commandWriter.Write("200 NOOP ok.\r\n");
					}
					else
					{
						commandWriter.Write("500 Syntax error, command unrecognized.\r\n");
					}
				}
				else if( cmd.StartsWith("pwd") || cmd.StartsWith("xpwd") )
				{
					if( cmd == "pwd" || cmd == "xpwd" )
					{
						// Quotes inside the path are doubled because the 257 reply wraps the name
						// in quotes, so a/"b is sent as "a/""b".
						commandWriter.Write("257 \""+workingDirectory.virtualPath.Replace("\"","\"\"")+"\"\r\n");
					}
					else
					{
						commandWriter.Write("500 Syntax error, command unrecognized.\r\n");
					}
				}
				else if( cmd.StartsWith("cwd") || cmd.StartsWith("cdup") )
				{
					try
					{
						// For CDUP, any text after a space is ignored by the branch below.
						string path = line.Substring(line.IndexOf(' ')+1);
						if( cmd.StartsWith("cdup") || path == ".." )
						{
							// The parent is everything before the last '/'; for example
							// "/music/rock" becomes "/music".
							path = workingDirectory.virtualPath.Substring(0, workingDirectory.virtualPath.LastIndexOf('/'));
						}
						else if( !path.StartsWith("/") )
						{
							// A relative name is joined with "/", so working directory "/music"
							// plus "rock" gives "/music/rock".
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.VirtualFile newDirectory = fileStore.GetFile(new FileStore.URL(path), user, pass, false);
						if( newDirectory.type == FileStore.VirtualFile.filetype.directory )
						{
							// The working directory changes only when the target is a directory;
							// any failure leaves the old one in place.
							workingDirectory = newDirectory;
							commandWriter.Write("250 Directory successfully changed.\r\n");
						}
						else
						{
							commandWriter.Write("550 Failed to change directory. Path is a file!\r\n");
						}
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						// Authentication failures get their own message; every other failure falls
						// through to the generic 550 below.
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 Failed to change directory.\r\n");
					}
				}
				else if( cmd.StartsWith("mkd") )
				{
					try
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.URL url = new FileStore.URL(path);
						FileStore.VirtualFile newDirectory = fileStore.CreateDirectory(url, user, pass);
						Log.FileWrite( clientIP, newDirectory );
						// The reply echoes the path as rebuilt by URL.GetURL, not the raw
						// argument, with quotes doubled as in PWD.
						commandWriter.Write("257 \""+url.GetURL().Replace("\"","\"\"")+"\" created.\r\n");
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 Failed to make a directory.\r\n");
					}
				}
				else if( cmd.StartsWith("rmd") )
				{
					try
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.URL url = new FileStore.URL(path);
						FileStore.VirtualFile dir = fileStore.GetFile(url, user, pass, false);
						// Files, read-only entries and top-level entries are refused. For "/share"
						// LastIndexOf('/') is 0, so it is refused, while "/share/sub" may be
						// deleted.
						if( dir.type == FileStore.VirtualFile.filetype.file || dir.permission == FileStore.Permission.read || dir.virtualPath.LastIndexOf('/')==0 )
						{
							commandWriter.Write("550 Failed to delete directory.\r\n");
						}
						else
						{
							// The entry is logged before Delete, while dir still describes an
							// existing entry.
							Log.FileWrite( clientIP, dir );
							fileStore.Delete( dir, user, pass );
							commandWriter.Write("250 Directory deleted.\r\n");
						}
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 Failed to delete directory.\r\n");
					}
				}
				else if( cmd.StartsWith("feat")  )
				{
					commandWriter.Write("211-Features:\r\n"
						+" UTF8\r\n"
						+" XPWD\r\n"
						+" EPSV\r\n"
						+" EPRT\r\n"
						+"211 End\r\n");
				}
				else if( cmd.StartsWith("opts") )
				{
					if( cmd == "opts utf8 on" )
					{
						commandWriter.Write("200 Always in UTF8 mode.\r\n");
					}
					else
					{
						commandWriter.Write("501 Option not understood.\r\n");
					}
				}
				else if( cmd.StartsWith("rnfr") )
				{
					// Cleared first so that a failed RNFR leaves no earlier source for a later
					// RNTO to use.
					renameURL = null;
					try 
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.URL url = new FileStore.URL(path);
						FileStore.VirtualFile file = fileStore.GetFile(url, user, pass, false);
						// Only entries with readwrite permission can become rename sources.
						if( file.permission == FileStore.Permission.readwrite )
						{
							renameURL = url;
							commandWriter.Write("350 Ready for RNTO.\r\n");
						}
						else
						{
							commandWriter.Write("550 RNFR command failed.\r\n");
						}
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 RNFR command failed.\r\n");
					}
				}
				else if( cmd.StartsWith("rnto") )
				{
					if( renameURL == null )
					{
						commandWriter.Write("503 RNFR required first.\r\n");
					}
					else
					{
						try
						{
							string path = line.Substring(line.IndexOf(' ')+1);
							if( !path.StartsWith("/") )
							{
								path = workingDirectory.virtualPath+"/"+path;
							}
							FileStore.URL url = new FileStore.URL(path);
							// Both ends are looked up before Rename so they can be logged
							// afterwards. The last argument is true only for targets that may not
							// exist yet, here and for STOR/APPE.
							FileStore.VirtualFile fileFrom = fileStore.GetFile(renameURL, user, pass, false);
							FileStore.VirtualFile fileTo = fileStore.GetFile(url, user, pass, true);
							fileStore.Rename( renameURL, url, user, pass );
							Log.FileWrite(clientIP, fileFrom);
							Log.FileWrite(clientIP, fileTo);
							// Cleared only on success, so after a failed RNTO the same source
							// stays pending.
							renameURL = null;
							commandWriter.Write("250 Rename successful.\r\n");
						}
						catch(FileStore.AuthenticationRequired ex)
						{
							commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
						}
						catch(Exception ex)
						{
							commandWriter.Write("550 Rename failed.\r\n");
						}
					}
				}
				else if( cmd.StartsWith("size") )
				{
					try 
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.URL url = new FileStore.URL(path);
						FileStore.VirtualFile file = fileStore.GetFile(url, user, pass, false);
						if( file.type == FileStore.VirtualFile.filetype.file )
						{
							// Only files report a size; a directory gets 550.
							long size = file.GetSize();
							commandWriter.Write("213 "+size+"\r\n");
						}
						else
						{
							commandWriter.Write("550 Could not get file size.\r\n");
						}
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 Could not get file size.\r\n");
					}
				}
				else if( cmd.StartsWith("dele") )
				{
					try 
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.URL url = new FileStore.URL(path);
						FileStore.VirtualFile file = fileStore.GetFile(url, user, pass, false);
						// Logged before the delete. Delete is called for whatever entry GetFile
						// returns, with no file-or-directory check here.
						Log.FileWrite( clientIP, file );
						fileStore.Delete( file, user, pass );
						commandWriter.Write("250 File deleted.\r\n");
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 Failed to delete file.\r\n");
					}
				}
				else if( cmd.StartsWith("rest") )
				{
					// Reset first, so an argument that does not parse leaves 0 instead of the
					// previous offset. "REST abc" and "REST -5" both give 0, and "REST 1000" gives
					// 1000. The 350 reply is sent in every case.
					resumePosition = 0;
					try 
					{
						resumePosition = long.Parse( cmd.Substring( cmd.IndexOf(' ')+1 ) );
					}
					catch(Exception ex)
					{
					}
					if( resumePosition < 0 )
					{
						resumePosition = 0;
					}
					commandWriter.Write("350 Restart position accepted ("+resumePosition+").\r\n");
				}
				else if( cmd.StartsWith("retr") )
				{
					// The offset is copied and reset so it applies only to this transfer, even if
					// the transfer fails.
					long reqSeek = resumePosition;
					resumePosition = 0;
					BufferedStream localInputStream = null;
					try
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.VirtualFile file = fileStore.GetFile(new FileStore.URL(path), user, pass, false);
						long size = file.GetSize();
						if( file.type == FileStore.VirtualFile.filetype.file )
						{
							Log.FileServe( clientIP, file );
							localInputStream = new BufferedStream(fileStore.ReadFile(file, user, pass));
							Stream ftpDataStream = new BufferedStream(dataStreamHandler.GetDataStream());
							// The announced count is size minus offset: a 5000-byte file after
							// REST 1000 is announced as 4000 bytes.
							commandWriter.Write("150 Opening BINARY mode data connection for "+file.name+" ("+(size-reqSeek)+" bytes).\r\n");

							if( reqSeek > 0 )
							{
								localInputStream.Seek(reqSeek, SeekOrigin.Begin);
							}
							// Data is copied in 512 KiB chunks, and reqSeek now counts the
							// position reached in the file.
							byte[] buffer = new byte[512*1024];
							int read;
							// The copy stops when the position reaches the size, when a read
							// returns 0, or when the file's share goes offline.
							while( reqSeek < size && file.share.online )
							{
								read = localInputStream.Read(buffer, 0, buffer.Length);
								if( read == 0 )
								{
									break;
								}
								ftpDataStream.Write(buffer, 0, read);
								reqSeek += read;
							}
							// Flushed before the 226 reply so all data has been pushed into the
							// data connection before completion is announced.
							ftpDataStream.Flush();
							commandWriter.Write("226 File send OK.\r\n");
						}
						else
						{
							commandWriter.Write("550 Failed to open file.\r\n");
						}
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						commandWriter.Write("550 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(FtpException ex)
					{
						commandWriter.Write(ex.Message+"\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("550 An error occured.\r\n");
					}
					finally
					{
						// Runs on every path, including authentication failures before either
						// stream was opened.
						dataStreamHandler.CloseAnyClient();
						if( localInputStream != null )
						{
							localInputStream.Close();
						}
					}
				}
				else if( cmd.StartsWith("list") || cmd.StartsWith("nlst") || cmd.StartsWith("stat ") )
				{
					try
					{
						// LIST and STAT send long ls-style lines, and NLST sends bare names. A
						// bare "stat" with no space does not reach this branch and gets 500.
						bool longFormat = cmd.StartsWith("list") || cmd.StartsWith("stat");
						bool isStat=cmd.StartsWith("stat");
						if( isStat )
						{
							commandWriter.Write("213-Status follows:\r\n");
						}
						else
						{
							commandWriter.Write("150 Here comes the directory listing.\r\n");
						}
						Stream ftpDataStream = isStat ? null : dataStreamHandler.GetDataStream();
/*
	LIST [<SP> <pathname>] <CRLF>
	NLST [<SP> <pathname>] <CRLF>
	STAT [<SP> <pathname>] <CRLF>
*/
						string[] lineArray = line.Split(' ');
						// Option words starting with "-" are dropped until the first argument
						// after the verb that does not start with "-". "LIST -la /music" becomes
						// "LIST /music", and "LIST -a x -y" becomes "LIST x -y".
						line = "";
						int ignoreCount = 1;
						foreach( string arg in lineArray )
						{
							if( (ignoreCount < 0) || (arg.StartsWith("-") == false) )
							{
								line = line + " " + arg;
								--ignoreCount;
							}
						}
						// Removes the leading space added before the first word.
						line = line.Substring(1);

						string path = workingDirectory.virtualPath;
						// Without an argument, the working directory is listed.
						if( line.IndexOf(' ') > 0 )
						{
							path = line.Substring(line.IndexOf(' ') + 1);
						}
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						List<string> dirList = new List<string>();
						try
						{
							// baseDir is fetched only for the log entry; the rows come from
							// ListFiles.
							FileStore.VirtualFile baseDir = fileStore.GetFile(new FileStore.URL(path), user, pass, false);
							Log.DirServe(clientIP, baseDir);
							List<FileStore.VirtualFile> dir = fileStore.ListFiles(new FileStore.URL(path), user, pass);
							foreach( FileStore.VirtualFile file in dir )
							{
								string permissions = null;
								if( file.permission == FileStore.Permission.read )
								{
									// Read-only entries show r-x or r-- for everyone, and all
									// other entries show full rwx or rw- permissions.
									permissions = file.type==FileStore.VirtualFile.filetype.directory?"dr-xr-xr-x" : "-r--r--r--";
								}
								else
								{
									permissions = file.type==FileStore.VirtualFile.filetype.directory?"drwxrwxrwx" : "-rw-rw-rw-";
								}
								string numfiles = "  1";
								// The owner is padded and cut to 10 characters ("bob" becomes
								// "bob" plus seven spaces), while the group is the user name
								// unpadded.
								string owner = (user+"          ").Substring(0,10); //10chars
								string group = user;
								// Directories show a fixed size of 4096, and every size is
								// right-aligned in 12 columns.
								string size = file.type==FileStore.VirtualFile.filetype.file? ""+file.GetSize() : "4096";
								size = size.PadLeft(12, ' '); //12chars
								DateTime date = file.GetTime();
								string timestamp = null;
								// Entries older than 180 days show the year in place of the time
								// of day, as ls does.
								if( (DateTime.Now.Subtract(date)).Days > 180 )
								{
									timestamp = date.ToString("MMM dd  yyyy", enUS);
								}
								else
								{
									timestamp = date.ToString("MMM dd HH:mm", enUS);
								}
								// Only the last path segment is listed.
								string filename = file.virtualPath.Substring(file.virtualPath.LastIndexOf('/')+1);
								if( longFormat )
								{
									dirList.Add( permissions + " " + numfiles + " " + owner + " " + group + " " + size + " "+ timestamp +" "+ filename );
								}
								else
								{
									dirList.Add( filename );
								}
							}
						}
						catch(Exception ex)
						{
							// Any failure while listing gives an empty list, so the client still
							// receives a normal completion reply.
							dirList.Clear();
						}

						if( isStat )
						{
							foreach( string statLine in dirList )
							{
								commandWriter.Write( statLine + "\r\n" );
							}
							commandWriter.Write( "213 End of status\r\n" );
							commandWriter.Flush();
						}
						else
						{
							StreamWriter ftpDataWriter = Util.GetStreamWriter(ftpDataStream);
							foreach( string dirline in dirList )
							{
								ftpDataWriter.Write( dirline + "\r\n" );
							}
							// The writer and then the stream are flushed so the listing is fully
							// sent before the 226 reply.
							ftpDataWriter.Flush();
							ftpDataStream.Flush();
							commandWriter.Write("226 Directory send OK.\r\n" );
							ftpDataStream.Close();
						}
					}
					catch(FtpException ex)
					{
						commandWriter.Write(ex.Message+"\r\n");
					}
					catch(Exception ex)
					{
						// Other failures are reported as an aborted transfer.
						commandWriter.Write("426 Connection closed; transfer aborted.\r\n");
					}
					finally
					{
						dataStreamHandler.CloseAnyClient();
					}
				}
				else if( cmd.StartsWith("stor") || cmd.StartsWith("appe") )
				{
					long reqSeek = resumePosition;
					resumePosition = 0;
					BufferedStream localOutputStream = null;
					try
					{
						string path = line.Substring(line.IndexOf(' ')+1);
						if( !path.StartsWith("/") )
						{
							path = workingDirectory.virtualPath+"/"+path;
						}
						FileStore.URL url = new FileStore.URL(path);
						FileStore.VirtualFile file = fileStore.GetFile(url, user, pass, true);

						// APPE ignores REST and writes from the file's current size, or from 0 for
						// a new file; STOR writes from the REST offset.
						if( cmd.StartsWith("appe") )
						{
							if( file.Exists() )
							{
								reqSeek = file.GetSize();
							}
							else
							{
								reqSeek = 0;
							}
						}

						// The store opens the file for writing at offset reqSeek.
						Stream localOS = fileStore.WriteFile(file, reqSeek, user, pass);
						localOutputStream = new BufferedStream(localOS);

						Log.FileWrite( clientIP, file );

						Stream ftpDataStream = new BufferedStream(dataStreamHandler.GetDataStream());
						commandWriter.Write("150 Opening BINARY mode data connection for "+file.name+".\r\n");

						byte[] buffer = new byte[512*1024];
						long written = 0;
						int read;
						// Reads until the client closes the data connection (Read returns 0) or
						// the share goes offline; written counts the bytes received.
						while( file.share.online )
						{
							read = ftpDataStream.Read(buffer, 0, buffer.Length);
							if( read == 0 )
							{
								break;
							}
							localOutputStream.Write(buffer, 0, read);
							written += read;
						}
						localOutputStream.Flush();
						commandWriter.Write("226 File written OK ("+written+" bytes).\r\n");
					}
					catch(FileStore.AuthenticationRequired ex)
					{
						// Upload failures reply with 532 and 553, while other commands use 550.
						commandWriter.Write("532 Blocked. Log in with correct username and password to access!\r\n");
					}
					catch(FtpException ex)
					{
						commandWriter.Write(ex.Message+"\r\n");
					}
					catch(Exception ex)
					{
						commandWriter.Write("553 An error occured.\r\n");
					}
					finally
					{
						dataStreamHandler.CloseAnyClient();
						if( localOutputStream != null )
						{
							localOutputStream.Close();
						}
					}
				}
				else if( cmd.StartsWith("syst") )
				{
					if( cmd == "syst" )
					{
						// Fixed system type reply; arguments after SYST are rejected with 500.
						commandWriter.Write("215 UNIX Type: L8\r\n");
					}
					else
					{
						commandWriter.Write("500 Syntax error, command unrecognized.\r\n");
					}
				}
				else
				{
					commandWriter.Write("500 Unknown command.\r\n");
				}
			}
		}
	}
}
