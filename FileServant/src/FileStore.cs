/*
 * Maps virtual slash-separated paths onto real directories registered as root shares. It serves
 * lookups, listings, streams, renames and deletes, applying each share's optional user, password
 * and read or read/write permission. Every incoming URL is normalised first. GetRootShareForPath
 * then picks the share from the first path segment through shareMap, and
 * GetFileAndCheckPermissions checks credentials and builds the real filesystem path from the rest.
 * Changes to the share registry and path lookups run under lock (this), while Delete, ReadFile and
 * WriteFile act on a VirtualFile already resolved by GetFile. The public methods wrap other
 * exceptions in FileStoreException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace FileServant
{
    /*****************************************************************************************************************/
    public class FileStore
    {
        /// <summary>
        /// Holds a virtual path in normalised form; only '/' separates segments, and the value
        /// never changes after construction.
        /// </summary>
        public class URL
        {
            private string url;

            /// <summary>
            /// Example trace: "share\a//b/../c/" loses the backslash ("sharea//b/../c/"), then the
            /// trailing slash ("sharea//b/../c"), collapses "//" ("sharea/b/../c"), turns "/../"
            /// into "/" ("sharea/b/c") and gains a leading slash, giving "/sharea/b/c".
            /// </summary>
            public URL(string argUrl) //ctr
            {
                try
                {
                    url = argUrl;
                    // A null argument ends up as a FileStoreException through the catch below.
                    if (url == null) throw new NullReferenceException();

                    // Characters that Windows forbids in file names, including the backslash, are
                    // removed outright rather than escaped, so "a:b" becomes "ab".
                    url = url.Replace("\\", "").Replace(":", "").Replace("*", "").Replace("?", "").Replace("\"", "").Replace("<", "").Replace(">", "").Replace("|", "");

                    // Trims any number of trailing slashes, but the length check keeps a lone "/".
                    while (url.Length > 1 && url.LastIndexOf('/') == url.Length - 1)
                        url = url.Substring(0, url.Length - 1);

                    // Loops because a single Replace pass turns "///" into "//".
                    while (url.Length > 1 && url.IndexOf("//") >= 0)
                        url = url.Replace("//", "/");

                    // Each "/../" becomes "/", so the dot-dot segment is dropped rather than
                    // stepping up a level: "/s/a/../b" becomes "/s/a/b".
                    while (url.IndexOf("/../") >= 0)
                        url = url.Replace("/../", "/");

                    // Replace removes every "/.." in the string, not only the trailing one.
                    if (url.EndsWith("/.."))
                        url = url.Replace("/..", "");

                    // After this step the path always starts with "/", so an empty or fully
                    // stripped input becomes "/".
                    if (!url.StartsWith("/"))
                        url = "/" + url;
                }
                catch (Exception e)
                {
                    // A FileStoreException is rethrown unchanged; anything else, such as the null
                    // case, is wrapped.
                    if (e is FileStoreException)
                        throw e;

                    throw new FileStoreException(e);
                }
            }


            public string GetURL()
            {
                return url;
            }
        }

        /*****************************************************************************************************************/
        List<RootShare> shares = new List<RootShare>();
        /// <summary>
        /// Keyed by the normalised share name, such as "/music". CreateShare and DeleteShare keep
        /// it in step with shares, which holds the shares in insertion order for the root listing.
        /// </summary>
        Dictionary<string, RootShare> shareMap = new Dictionary<string, RootShare>();

        /// <summary>
        /// Tells GetFileAndCheckPermissions whether the path must already exist (none) or may be
        /// produced as a file or a directory.
        /// </summary>
        private enum CreateType { none, createFile, createDir }

        /*****************************************************************************************************************/
        public enum Permission { read, readwrite }
        /// <summary>
        /// One real directory published under a single-segment virtual name, together with optional
        /// credentials, a permission, the handle from LockDirectory and an online flag.
        /// </summary>
        public class RootShare
        {
            public RootShare(DirectoryInfo argDirectory, URL argRootDirName, Permission argPermission, string argUser, string argPass)
            {
                directory = argDirectory;
                rootDirName = argRootDirName.GetURL();
                user = argUser;
                pass = argPass;
                permission = argPermission;

                // The name must be one segment: "/music" passes, while "/" is too short and "/a/b"
                // has two slashes, so both throw. URL always supplies the leading slash, so a
                // valid name has matching first and last slash indexes.
                if (rootDirName.Length < 2 || rootDirName.LastIndexOf("/") != rootDirName.IndexOf("/"))
                    throw new Exception("Not a valid RootShare path " + rootDirName);
            }

            /// <summary>
            /// Produces name|path|rw-or-r|user|pass, writing a null user or password as an empty
            /// field; FromString reads this same layout.
            /// </summary>
            public override string ToString()
            {
                return rootDirName + "|" + directory.FullName + "|" + (permission == Permission.readwrite ? "rw" : "r") + "|" + (user != null ? user : "") + "|" + (pass != null ? pass : "");
            }

            /// <summary>
            /// Returns null unless there are exactly five fields, so a value containing "|" makes
            /// parsing fail. It also returns null when building the URL or RootShare throws.
            /// </summary>
            public static RootShare FromString(string str)
            {
                try
                {
                    string[] components = str.Split("|".ToCharArray());
                    if (components.Length != 5)
                        return null;

                    URL url = new URL(components[0]);
                    DirectoryInfo dir = new DirectoryInfo(components[1]);
                    // Any value other than "rw" gives a read-only share.
                    Permission permission = (components[2] == "rw" ? Permission.readwrite : Permission.read);
                    string user = components[3];
                    // Empty fields map back to null, meaning no check, which mirrors ToString.
                    if (user == "") user = null;
                    string pass = components[4];
                    if (pass == "") pass = null;

                    return new RootShare(dir, url, permission, user, pass);
                }
                catch (Exception e) { }

                return null;
            }

            public DirectoryInfo directory = null;
            public string rootDirName;
            public string user;
            public string pass;
            public Permission permission;

            /// <summary>
            /// Stays open for the share's lifetime and is closed by DeleteShare; it is null if
            /// LockDirectory failed.
            /// </summary>
            public SafeFileHandle dirHandle;
            /// <summary>
            /// Cleared by DeleteShare so that VirtualFile objects still holding this share can see
            /// it was removed.
            /// </summary>
            public bool online = true;
        }

        /*****************************************************************************************************************/
        public RootShare CreateShare(URL shareURL, string fileSystemPath, Permission permission, string optionalUser, string optionalPassword)
        {
            try
            {
                // The duplicate check, the existence check and both collection updates happen
                // under one lock, so two concurrent calls cannot register the same name.
                lock (this)
                {
                    foreach (RootShare r in shares)
                    {
                        // Names are compared after normalisation, so "music/" clashes with an
                        // existing "/music".
                        if (shareURL.GetURL() == r.rootDirName)
                            throw new FileStoreException("A share with this name already exists");
                    }

                    DirectoryInfo dir = new DirectoryInfo(fileSystemPath);
                    if (!dir.Exists)
                        throw new FileStoreException("Path does not exist");

                    // The RootShare constructor rejects names with more than one segment; the
                    // catch below wraps its plain Exception.
                    RootShare rootShare = new RootShare(dir, shareURL, permission, optionalUser, optionalPassword);
                    // A null result from LockDirectory does not stop the share from being
                    // registered.
                    rootShare.dirHandle = LockDirectory(dir);

                    shares.Add(rootShare);
                    // The loop above has already rejected duplicate names, so this Add does not
                    // hit an existing key.
                    shareMap.Add(shareURL.GetURL(), rootShare);

                    Log.CreatedShare(rootShare);

                    return rootShare;
                }
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        public void DeleteShare(RootShare share)
        {
            try
            {
                lock (this)
                {
                    // RootShare does not override Equals, so only the very instance held in shares
                    // is found.
                    if (!shares.Contains(share))
                        throw new FileStoreException("Share no int filestore");

                    // The share is marked offline, removed from both collections and its handle
                    // closed, all inside the same lock.
                    share.online = false;
                    shares.Remove(share);
                    shareMap.Remove(share.rootDirName);
                    ReleaseDirectory(share.dirHandle);

                    Log.DeletedShare(share);
                }
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        private SafeFileHandle LockDirectory(DirectoryInfo dir)
        {
            try
            {
                // The flags follow Win32 CreateFile. FILE_FLAG_BACKUP_SEMANTICS is needed to open
                // a directory, and because FILE_SHARE_DELETE is left out, others cannot delete or
                // rename the directory while the handle stays open.
                SafeFileHandle handle = Util.CreateFile(dir.FullName, Util.GENERIC_READ, Util.FILE_SHARE_READ | Util.FILE_SHARE_WRITE, IntPtr.Zero, Util.OPEN_EXISTING, Util.FILE_FLAG_BACKUP_SEMANTICS | Util.FILE_ATTRIBUTE_READONLY, IntPtr.Zero);
                // An invalid handle, or any exception, yields null instead of failing share
                // creation.
                if (handle.IsInvalid == false)
                {
                    return handle;
                }
            }
            catch (Exception e)
            {
            }

            return null;
        }

        private void ReleaseDirectory(SafeFileHandle dirHandle)
        {
            try
            {
                // Skips a null handle from a failed LockDirectory and a handle that is already
                // closed; errors on close are ignored.
                if (dirHandle != null && dirHandle.IsClosed == false)
                    dirHandle.Close();
            }
            catch (Exception e)
            { 
            }
        }

        /*****************************************************************************************************************/
        private RootShare GetRootShareForPath(URL url)
        {
            // The first segment names the share: "/music/a/b.mp3" gives "/music", while "/music"
            // (a single slash) is used whole.
            string urlStr = url.GetURL();

            string rootDirName = urlStr;
            // IndexOf('/', 1) finds the second slash, which exists whenever the first and last
            // slash differ.
            if (rootDirName.IndexOf('/') != rootDirName.LastIndexOf('/'))
            {
                rootDirName = urlStr.Substring(0, urlStr.IndexOf('/', 1));
            }

            RootShare rootShare;
            // An unknown share name throws VirtualPathDoesNotExist. Every caller holds the lock
            // while shareMap is read here.
            if (!shareMap.TryGetValue(rootDirName, out rootShare) || rootShare == null)
                throw new VirtualPathDoesNotExist(urlStr);

            return rootShare;
        }


        /*****************************************************************************************************************/
        private FileSystemInfo GetFileAndCheckPermissions(RootShare rootShare, URL url, CreateType createType, string user, string pass)
        {
            // A null share user or password is not checked; otherwise the caller's value must
            // match with ordinal string equality.
            string urlStr = url.GetURL();

            if (rootShare.user != null && rootShare.user != user)
                throw new AuthenticationRequired(urlStr);

            if (rootShare.pass != null && rootShare.pass != pass)
                throw new AuthenticationRequired(urlStr);

            // Strips the share name and maps the remainder under the real directory: with FullName
            // D, "/music/a/b.mp3" becomes D + "\" + "\a\b.mp3", and "/music" alone becomes D
            // followed by a separator.
            String itemPath = rootShare.directory.FullName + Path.DirectorySeparatorChar + urlStr.Substring(rootShare.rootDirName.Length).Replace('/', Path.DirectorySeparatorChar);
            // Collapses the doubled separator that every deeper path produces, because the
            // remainder starts with a slash.
            itemPath = itemPath.Replace(new String(Path.DirectorySeparatorChar, 2), Path.DirectorySeparatorChar.ToString());

            // GetParent is null only for a filesystem root, which must then exist itself;
            // otherwise the parent directory must exist, even when creating.
            DirectoryInfo itemParent = Directory.GetParent(itemPath);

            if ((itemParent == null && !Directory.Exists(itemPath)) || (itemParent != null && itemParent.Exists == false))
                throw new VirtualPathDoesNotExist(urlStr);

            // For a plain lookup the item must exist, and a file takes precedence over a directory
            // of the same name.
            if (createType == CreateType.none)
            {
                if (File.Exists(itemPath))
                    return new FileInfo(itemPath);

                if (Directory.Exists(itemPath))
                    return new DirectoryInfo(itemPath);

                throw new VirtualPathDoesNotExist(urlStr);
            }

            //CreateFile
            if (createType == CreateType.createFile && rootShare.permission == Permission.readwrite)
                return new FileInfo(itemPath);

            //CreateDir
            if (createType == CreateType.createDir && rootShare.permission == Permission.readwrite)
            {
                DirectoryInfo d = new DirectoryInfo(itemPath);
                // Create does nothing if the directory already exists, so an existing directory is
                // returned as well.
                d.Create();
                return d;
            }

            // Creation requests on a read-only share end here. The createFile branch above returns
            // a FileInfo without touching the disk, leaving the file to be created by WriteFile.
            throw new FileStoreException("No write permission");
        }

        /*****************************************************************************************************************/
        public VirtualFile GetFile(URL url, string user, string pass, bool createFile = false)
        {
            try
            {
                string urlStr = url.GetURL();

                lock (this)
                {
                    // The virtual root is a synthetic directory with no share and no file behind
                    // it, so its permission is read and GetTime and GetSize fall back to defaults.
                    if (urlStr == "/")
                        return new VirtualFile("/", VirtualFile.filetype.directory, null, null);

                    RootShare rootShare = GetRootShareForPath(url);

                    // With createFile true, a missing path on a read/write share still yields a
                    // FileInfo whose Exists is false; Rename and WriteFile rely on this.
                    FileSystemInfo item = GetFileAndCheckPermissions(rootShare, url, createFile ? CreateType.createFile : CreateType.none, user, pass);

                    // When createFile is true the item is always a FileInfo, so the entry is typed
                    // as a file.
                    VirtualFile vf = new VirtualFile(urlStr, item is DirectoryInfo ? VirtualFile.filetype.directory :
                        VirtualFile.filetype.file, item, rootShare);

                    return vf;
                }
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        public List<VirtualFile> ListFiles(URL url, string user, string pass)
        {
            try
            {
                lock (this)
                {
                    string urlStr = url.GetURL();

                    // Length one or less can only be "/", because URL always adds a leading slash.
                    // The root lists every share as a directory without checking credentials.
                    if (urlStr.Length <= 1)
                    { //List virtual root-shares
                        List<VirtualFile> vfs = new List<VirtualFile>();

                        foreach (RootShare r in shares)
                        {
                            VirtualFile vf = new VirtualFile(r.rootDirName, VirtualFile.filetype.directory, r.directory, r);
                            // Overrides the share permission that the VirtualFile constructor
                            // copied, so share entries at the root always show as read.
                            vf.permission = Permission.read;
                            vfs.Add(vf);
                        }

                        return vfs;
                    }
                    else
                    {
                        RootShare rootShare = GetRootShareForPath(url);

                        // The cast throws if the path names a file, and the catch turns that into
                        // a general FileStoreException.
                        DirectoryInfo dir = (DirectoryInfo)GetFileAndCheckPermissions(rootShare, url, CreateType.none, user, pass);

                        List<VirtualFile> vfs = new List<VirtualFile>();

                        foreach (FileSystemInfo item in dir.GetFileSystemInfos())
                        {
                            if ((item.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                            {
                                // Child paths join the normalised URL, a "/" and the entry name:
                                // "/music/a" plus "b.mp3" gives "/music/a/b.mp3".
                                vfs.Add(new VirtualFile(urlStr + "/" + item.Name, VirtualFile.filetype.directory, item, rootShare));
                            }
                            else
                            {
                                vfs.Add(new VirtualFile(urlStr + "/" + item.Name, VirtualFile.filetype.file, item, rootShare));
                            }
                        }

                        return vfs;
                    }
                }
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        public class VirtualFile
        {
            /// <summary>
            /// Permission comes from the share, or is read when there is no share, as for the
            /// virtual root. If virtualPath is null, the exception is swallowed and name stays
            /// null.
            /// </summary>
            public VirtualFile(string argVirtualPath, filetype argType, FileSystemInfo argFile, RootShare argShare) //ctr
            {
                virtualPath = argVirtualPath;
                type = argType;
                theFile = argFile;
                share = argShare;
                permission = share == null ? Permission.read : share.permission;

                try
                {
                    // name is the last segment: "b.mp3" for "/music/a/b.mp3".
                    name = virtualPath != "/" ? virtualPath.Substring(virtualPath.LastIndexOf('/') + 1) : virtualPath.Substring(1);
                }
                catch(Exception e) { }
            }

            public DateTime GetTime()
            {
                // Returns the creation time of the real item, or a fixed constant date for the
                // virtual root, which has no file.
                if (theFile != null)
                    return theFile.CreationTime;
                return new DateTime(1980, 11, 23);
            }

            public long GetSize()
            {
                // Directories and the virtual root report size 0.
                if (theFile is FileInfo)
                    return ((FileInfo)theFile).Length;
                return 0;
            }

            public bool Exists()
            {
                // Needs theFile, which is null for the virtual root; FileSystemInfo.Exists can
                // reflect cached state from an earlier refresh.
                return theFile.Exists;
            }

            public string virtualPath;
            public string name;
            public filetype type;
            public FileSystemInfo theFile;
            public RootShare share;
            public Permission permission;

            public enum filetype { file, directory };
        }

        /*****************************************************************************************************************/
        public VirtualFile CreateDirectory(URL url, string user, string pass)
        {
            try
            {
                string urlStr = url.GetURL();

                lock (this)
                {
                    RootShare rootShare = GetRootShareForPath(url);
                    // Read-only shares are rejected before the credential check, with a plain
                    // Exception that the catch wraps as a general FileStoreException.
                    if (rootShare.permission != Permission.readwrite)
                        throw new Exception("Target is read-only " + urlStr);

                    // The parent directory must exist; the new directory is created inside
                    // GetFileAndCheckPermissions.
                    DirectoryInfo dir = (DirectoryInfo)GetFileAndCheckPermissions(rootShare, url, CreateType.createDir, user, pass);
                    
                    return new VirtualFile(urlStr, VirtualFile.filetype.directory, dir, rootShare);
                }
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        //Delete a file
        public void Delete(VirtualFile file, string user, string pass)
        {
            try
            {
                // Credentials are checked against the share stored in the VirtualFile, without
                // taking the lock or looking the share up again.
                if (file.share.user != null && file.share.user != user)
                    throw new AuthenticationRequired(file.virtualPath);

                if (file.share.pass != null && file.share.pass != pass)
                    throw new AuthenticationRequired(file.virtualPath);

                if (file.share.permission == Permission.readwrite)
                {
                    // The runtime type of theFile decides between FileInfo.Delete and
                    // DirectoryInfo.Delete; the directory form removes only empty directories.
                    file.theFile.Delete();
                }
                else
                {
                    throw new FileStoreException("File is read-only");
                }
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        //Open a file for reading
        public Stream ReadFile(VirtualFile file, string user, string pass)
        {
            try
            {
                if (file.share.user != null && file.share.user != user)
                    throw new AuthenticationRequired(file.virtualPath);

                if (file.share.pass != null && file.share.pass != pass)
                    throw new AuthenticationRequired(file.virtualPath);

                // The cast fails for directory entries. FileShare.Read lets other readers open the
                // file at the same time but keeps writers out.
                return ((FileInfo)file.theFile).Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;
                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        //Open a file for writing
        public Stream WriteFile(VirtualFile file, long writeFromIndex, string user, string pass)
        {
            try
            {
                if (file.share.user != null && file.share.user != user)
                    throw new AuthenticationRequired(file.virtualPath);

                if (file.share.pass != null && file.share.pass != pass)
                    throw new AuthenticationRequired(file.virtualPath);

                // The size is taken before opening, and a file that does not exist yet counts as
                // 0, so only index 0 is accepted for it.
                long originalFileSize = file.theFile.Exists ? file.GetSize() : 0;

                Stream fileStream = null;

                // An existing file is opened for writing without truncation. A missing one is
                // created, which requires the FileInfo that GetFile returns with createFile true.
                if (file.theFile.Exists)
                    fileStream = ((FileInfo)file.theFile).Open(FileMode.Open, FileAccess.Write, FileShare.Read);
                else
                    fileStream = ((FileInfo)file.theFile).Create();

                // An index beyond the old size would leave a gap, so the stream is closed and the
                // call fails; a newly created file stays on disk, empty.
                if (writeFromIndex > originalFileSize)
                {
                    fileStream.Close();
                    throw new FileStoreException("File size is less than resume index");
                }

                // Truncates to the resume point before seeking: a 1000-byte file resumed at 400
                // becomes 400 bytes long, and writing continues at offset 400.
                fileStream.SetLength(writeFromIndex);

                fileStream.Seek(writeFromIndex, SeekOrigin.Begin);

                return fileStream;
            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        public void Rename(URL renameFrom, URL renameTo, string user, string pass)
        {
            new URL(renameTo.GetURL().Substring(0, renameTo.GetURL().LastIndexOf('/')));

            // Both paths must lie below a share, because a single slash, as in "/music", names a
            // share itself.
            if (renameFrom.GetURL().LastIndexOf('/') == 0 || renameTo.GetURL().LastIndexOf('/')==0)
                throw new FileStoreException("Cannot rename root elements.");
            try
            {
                // The source is resolved with the caller's credentials and must come from a
                // read/write share.
                VirtualFile vFileFrom = GetFile(renameFrom, user, pass, false);

                if (vFileFrom.permission == Permission.read)
                    throw new FileStoreException("Read only");

                VirtualFile vFileTo = null;
                try
                {
                    // The target must not exist yet, so VirtualPathDoesNotExist is the expected
                    // outcome and is swallowed, while other failures such as
                    // AuthenticationRequired propagate.
                    vFileTo = GetFile(renameTo, user, pass, false);
                }
                catch (VirtualPathDoesNotExist e)
                {
                }

                if (vFileTo != null)
                    throw new FileStoreException("Target already exists");

                // Resolved again with createFile, so the target's share must be read/write and its
                // parent must exist; only FullName is used for the move.
                vFileTo = GetFile(renameTo, user, pass, true);

                //everything ok ren from to
                if (vFileFrom.type == VirtualFile.filetype.directory)
                    ((DirectoryInfo)vFileFrom.theFile).MoveTo(vFileTo.theFile.FullName);
                else
                    ((FileInfo)vFileFrom.theFile).MoveTo(vFileTo.theFile.FullName);

            }
            catch (Exception e)
            {
                if (e is FileStoreException)
                    throw e;

                throw new FileStoreException(e);
            }
        }

        /*****************************************************************************************************************/
        public class FileStoreException : Exception
        {
            /// <summary>
            /// The message is always "General Exception", and the real cause is kept in
            /// InnerException.
            /// </summary>
            public FileStoreException(Exception innerException)
                : base("General Exception", innerException)
            {
            }

            public FileStoreException(string message)
                : base(message)
            {
            }
        }

        /*****************************************************************************************************************/
        public class VirtualPathDoesNotExist : FileStoreException
        {
            /// <summary>
            /// The virtual path becomes the exception message.
            /// </summary>
            public VirtualPathDoesNotExist(string virtualPath)
                : base(virtualPath)
            {
            }
        }

        /*****************************************************************************************************************/
        public class AuthenticationRequired : FileStoreException
        {
            /// <summary>
            /// Thrown when a share's user or password does not match; the virtual path becomes the
            /// message.
            /// </summary>
            public AuthenticationRequired(string virtualPath)
                : base(virtualPath)
            {
            }
        }
    }
}
