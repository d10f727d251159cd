/*
 * Helpers an installer can call to register or unregister an assembly with the .NET 4 RegAsm tool,
 * to strip a leading run of repeated bytes from a file, to add or remove a value in the
 * machine-wide Path in the registry, and to add or remove program rules in the Windows firewall.
 * External steps run a console tool (RegAsm or netsh) hidden, with its output redirected, and
 * success is judged by searching that output for text. The firewall helpers come in two sets, the
 * advfirewall commands and the older firewall allowedprogram commands, and GetFirewallType reports
 * which set the machine offers. Each Add calls its matching Remove first, so any rule of that name
 * is cleared before adding. Except in the Path helper, exceptions are caught, shown in a message
 * box, and reported as false or FirewallType.error.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace InstallerActions
{
    class SetupUtil
    {
        /// <summary>
        /// Product name that RegAsm's output must contain, followed by " registerring" or "
        /// un-registerring", for RegAsm to report success.
        /// </summary>
        public static string toolName = "File Servant";
        public static string exe = "FileServant.exe";
        /// <param name="exePath"></param>
        /// <param name="register">true==register. false==unregister</param>
        public static bool RegAsm(string exePath, bool register)
        {
            // Returns true only when the file and the RegAsm tool both exist and the tool's output
            // contains the expected phrase; a missing file or tool returns false without showing
            // anything.
            try
            {
                if (File.Exists(exePath))
                {
                    // The machine-level systemroot variable is tried first, with windir as the
                    // fallback when it is not set.
                    string win = Environment.GetEnvironmentVariable("systemroot", EnvironmentVariableTarget.Machine);
                    if (win == null)
                        win = Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine);
                    // A name ending in x64.dll, in any case, picks the 64-bit Framework64 RegAsm
                    // and anything else picks the 32-bit one; for example "C:\App\Ext.x64.dll"
                    // uses Framework64\v4.0.30319\RegAsm.exe.
                    string reg = win + ((exePath.ToLower().EndsWith("x64.dll")) ? "\\Microsoft.NET\\Framework64\\v4.0.30319\\RegAsm.exe" : "\\Microsoft.NET\\Framework\\v4.0.30319\\RegAsm.exe");
                    if (File.Exists(reg))
                    {
                        // /codebase records the assembly's file path in the registration, while
                        // /unregister removes the registration.
                        string des = register ? " /codebase" : " /unregister";
                        var proc = new System.Diagnostics.Process();
                        proc.StartInfo.FileName = reg;
                        proc.StartInfo.Arguments = " \"" + exePath + "\" " + des;
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.UseShellExecute = false;
                        proc.StartInfo.RedirectStandardOutput = true;
                        proc.Start();
                        // Output is read to the end before WaitForExit, so the tool cannot block
                        // on a full pipe while this process waits on it.
                        string result = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                        proc.Close();
                        // The exit code is not consulted, so success rests only on one of these
                        // phrases appearing in the output.
                        return result.Contains(toolName + " registerring") || result.Contains(toolName + " un-registerring");
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failed Start, is shown to the user and reported as
                // false.
                MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                return false;
            }
        }
        /// <summary>
        /// Reads the whole file into memory, then removes its first numBytes bytes only when all of
        /// them equal the first byte; if any differs, the file is left as it is and true is still
        /// returned. For example, with numBytes 3 a file starting 0x00 0x00 0x00 0x41 is rewritten
        /// to start at 0x41, while one starting 0x00 0x01 0x02 is unchanged.
        /// </summary>
        public static bool PurgeFirstBytesFromFile(string file, int numBytes)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                byte[] bytes = new byte[info.Length];
                var reader = info.OpenRead();
                int read = 0;
                int total = 0;
                do
                {
                    // Read may return fewer bytes than asked, so the loop keeps filling from
                    // offset total until a read returns 0.
                    read = reader.Read(bytes, total, bytes.Length - total);
                    total += read;
                } while (read != 0);
                reader.Close();

                //Rewrite to file without numBytes from front
                byte firstByte = bytes[0];
                // An empty file makes bytes[0] throw, and the catch reports that as false; a
                // numBytes larger than the file can also throw in this loop.
                for (int i = 1; i < numBytes; i++)
                {
                    if (bytes[i] != firstByte)
                        return true;
                }

                var writer = info.OpenWrite();
                // OpenWrite does not shorten an existing file, so its length is cut to zero before
                // writing the remaining bytes, which leaves the file exactly numBytes shorter.
                writer.SetLength(0);
                writer.Write(bytes, numBytes, bytes.Length - numBytes);
                writer.Flush();
                writer.Close();

                return true;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                return false;
            }
        }

        #region Environment Manipulation
        /// <summary>
        /// Flags for SendMessageTimeout; only SMTO_NORMAL is passed below.
        /// </summary>
        public enum SendMessageTimeoutFlags : uint
        {
            SMTO_NORMAL = 0x0000,
            SMTO_BLOCK = 0x0001,
            SMTO_ABORTIFHUNG = 0x0002,
            SMTO_NOTIMEOUTIFNOTHUNG = 0x0008
        }
        /// <summary>
        /// Win32 SendMessageTimeout, used to broadcast the environment change with a time limit
        /// instead of waiting indefinitely on windows that do not respond.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll",
            SetLastError = true, CharSet=System.Runtime.InteropServices.CharSet.Auto)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint Msg,
           UIntPtr wParam, string lParam, SendMessageTimeoutFlags fuFlags,
           uint uTimeout, out UIntPtr lpdwResult);

        /// <summary>
        /// Adds value to the machine Path stored under HKLM, or removes it, then reads the value
        /// back and returns whether it matches what was meant to be stored. The key is opened with
        /// full control, and registry errors are not caught here, so they reach the caller.
        /// </summary>
        public static bool EnsureValueInSystemPathEnvironment(bool shouldBePresent, string value)
        {
            string rootPath = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

            RegistryKey root = Registry.LocalMachine.OpenSubKey(rootPath, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.FullControl);

            // DoNotExpandEnvironmentNames keeps entries such as %SystemRoot% unexpanded, so they
            // are written back in the same form; a missing value reads as "".
            string oldPath = (string)root.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);

            string oldSearchPath = oldPath.ToLower();
            string lowerValue = value.ToLower();

            bool ok = true;

            // Matching ignores case and compares whole entries: value counts as present only as
            // the sole entry, as the first or the last entry, or as one with a semicolon on both
            // sides, so "c:\tool" does not match "c:\tools".
            bool found = oldSearchPath.EndsWith(";" + lowerValue) || oldSearchPath.StartsWith(lowerValue + ";") || oldSearchPath.IndexOf(";" + lowerValue + ";") >= 0 || oldSearchPath == lowerValue;

            if (shouldBePresent)
            {
                if (!found)
                {
                    // If Path is empty the value becomes the whole Path; otherwise it is appended
                    // after one semicolon.
                    if (oldPath.Length == 0)
                        oldPath = value;
                    else
                        oldPath = oldPath + ";" + value;

                    // Written as ExpandString so that %...% references in the Path keep expanding.
                    root.SetValue("Path", oldPath, RegistryValueKind.ExpandString);
                }

                string newPath = (string)root.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                // When the value was already present, oldPath is unchanged and this compares the
                // Path read before with the Path stored now.
                ok = oldPath == newPath;
            }
            else
            {
                if (found)
                {
                    // Starts at the first case-insensitive occurrence and moves on to later ones
                    // until one has ';' after it and either ';' or the start of the string before
                    // it; an occurrence that reaches the end of the string ends the loop at once.
                    int start = oldSearchPath.IndexOf(lowerValue);
                    while (start + lowerValue.Length < oldSearchPath.Length)
                    {
                        if (start + lowerValue.Length < oldSearchPath.Length)
                        {
                            if (oldSearchPath[start + lowerValue.Length] == ';' && (start == 0 || oldSearchPath[start - 1] == ';'))
                                break;
                            else
                                start = oldSearchPath.IndexOf(lowerValue, start + 1);
                        }
                    }

                    // Cuts the matched text from the original-case Path at the same index; for
                    // example "C:\a;C:\b;D:\x" minus "c:\b", found at 5, gives "C:\a;;D:\x", which
                    // the next line collapses to "C:\a;D:\x".
                    oldPath = oldPath.Substring(0, start) + oldPath.Substring(start + lowerValue.Length);
                    oldPath = oldPath.Replace(";;", ";");

                    // Removing the first or last entry leaves a leading or trailing semicolon,
                    // which is trimmed here.
                    if (oldPath.StartsWith(";"))
                        oldPath = oldPath.Substring(1);
                    if (oldPath.EndsWith(";"))
                        oldPath = oldPath.Substring(0, oldPath.Length - 1);

                    root.SetValue("Path", oldPath, RegistryValueKind.ExpandString);
                }

                string newPath = (string)root.GetValue("Path", "", RegistryValueOptions.DoNotExpandEnvironmentNames);

                ok = oldPath == newPath;
            }
            root.Close();

            UIntPtr res;
            // Broadcasts WM_SETTINGCHANGE (0x001a) with "Environment" to all top-level windows
            // (0xffff), waiting up to 10 seconds per window; the result does not affect the return
            // value.
            SendMessageTimeout((IntPtr)0xffff, 0x001a, (UIntPtr)0, "Environment", SendMessageTimeoutFlags.SMTO_NORMAL, 10000, out res);

            return ok;
        }
        #endregion

        #region Firewalls
        /// <summary>
        /// Which netsh firewall command set the machine offers; error means netsh is missing or
        /// could not be run.
        /// </summary>
        public enum FirewallType

        {
            xp,win7,error
        }
        /// <summary>
        /// Runs "netsh /?" and returns win7 when its help lists the advfirewall context, otherwise
        /// xp.
        /// </summary>
        public static FirewallType GetFirewallType()
        {
            string netsh = Environment.SystemDirectory + "\\netsh.exe";
            if (File.Exists(netsh))
            {
                try
                {
                    var proc = new System.Diagnostics.Process();
                    proc.StartInfo.FileName = netsh;
                    proc.StartInfo.Arguments = " /?";
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    string result = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    proc.Close();

                    if (result.Contains("advfirewall"))
                        return FirewallType.win7;
                    else
                        return FirewallType.xp;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                    return FirewallType.error;
                }
            }
            else
                return FirewallType.error;
        }
        /// <summary>
        /// Removes double quotes so that a name or path cannot end the quoted argument it is placed
        /// in on the netsh command line; null stays null.
        /// </summary>
        private static string StripQuotes(string value)
        {
            return value == null ? null : value.Replace("\"", "");
        }
        /// <summary>
        /// Remove from Win 7 Firewall
        /// </summary>
        /// <param name="ruleName"></param>
        public static bool Win7FirewallRemove(string ruleName)
        {
            // Repeats a show-and-delete of the named advfirewall rule up to 10 times and returns
            // true as soon as the show output no longer contains ruleName. It returns false if the
            // name is still listed after ten deletes, if netsh is missing, or on an exception.
            string netsh = Environment.SystemDirectory + "\\netsh.exe";
            if (File.Exists(netsh))
            {
                try
                {
                    for (int i = 0; i < 10; i++)
                    {
                        var proc = new System.Diagnostics.Process();
                        proc.StartInfo.FileName = netsh;
                        proc.StartInfo.Arguments = " advfirewall firewall show rule name=\"" + StripQuotes(ruleName) + "\"";
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.UseShellExecute = false;
                        proc.StartInfo.RedirectStandardOutput = true;
                        proc.Start();
                        string result = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                        proc.Close();

                        // The check looks for ruleName as given, while the command above uses the
                        // form with quotes removed.
                        if (result.Contains(ruleName))
                        {
                            //Remove rule
                            proc = new System.Diagnostics.Process();
                            proc.StartInfo.FileName = netsh;
                            proc.StartInfo.Arguments = " advfirewall firewall delete rule name=\"" + StripQuotes(ruleName) + "\"";
                            proc.StartInfo.CreateNoWindow = true;
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.RedirectStandardOutput = true;
                            proc.Start();
                            // The delete output is not checked; the next round's show tells
                            // whether the rule is gone.
                            result = proc.StandardOutput.ReadToEnd();
                            proc.WaitForExit();
                            proc.Close();
                        }
                        else
                        {
                            //Firewall setting not there
                            return true;
                        }
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                    return false;
                }
            }
            return false;
        }

        public static bool Win7FirewallAdd(string ruleName, string program)
        {
            // Clears any rule of the same name first, and adds nothing if that removal cannot be
            // confirmed.
            if (!Win7FirewallRemove(ruleName))
                return false;

            string netsh = Environment.SystemDirectory + "\\netsh.exe";
            if (File.Exists(netsh))
            {
                try
                {
                    var proc = new System.Diagnostics.Process();
                    
                    //Inbound
                    proc.StartInfo.FileName = netsh;
                    proc.StartInfo.Arguments = " advfirewall firewall add rule name=\"" + StripQuotes(ruleName) + "\" dir=in action=allow program=\"" + StripQuotes(program) + "\" enable=yes profile=any";
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    string result = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    proc.Close();

                    // Each add counts as successful only if netsh's output contains "ok" in any
                    // case; when the outbound add fails, false is returned while the inbound rule
                    // is already in place.
                    if (!result.ToLower().Contains("ok"))
                        return false;

                    //Outbound
                    proc = new System.Diagnostics.Process();
                    proc.StartInfo.FileName = netsh;
                    proc.StartInfo.Arguments = " advfirewall firewall add rule name=\"" + StripQuotes(ruleName) + "\" dir=out action=allow program=\"" + StripQuotes(program) + "\" enable=yes profile=any";
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    result = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    proc.Close();

                    if (!result.ToLower().Contains("ok"))
                        return false;

                    return true;
                        
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                    return false;
                }
            }
            else
                return false;
        }
        /// <summary>
        /// Returns true if our rule was removed from XP firewall
        /// </summary>
        /// <param name="ruleName"></param>
        public static bool XPFirewallRemove(string ruleName)
        {
            // Lists the allowed programs and, while the list contains ruleName, deletes the
            // program entry found under that name, for at most 10 rounds; returns true once the
            // name is absent, false otherwise.
            string netsh = Environment.SystemDirectory + "\\netsh.exe";
            if (File.Exists(netsh))
            {
                try
                {
                    for (int i = 0; i < 10; i++)
                    {
                        var proc = new System.Diagnostics.Process();
                        proc.StartInfo.FileName = netsh;
                        proc.StartInfo.Arguments = " firewall show allowedprogram";
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.UseShellExecute = false;
                        proc.StartInfo.RedirectStandardOutput = true;
                        proc.Start();
                        string result = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                        proc.Close();

                        if (result.Contains(ruleName))
                        {
                            //File is listed, remove it
                            int indexOfExceptionName = result.IndexOf(ruleName);
                            // Takes the text after the first '/' that follows the name, skipping
                            // the '/' and one more character, up to the line's carriage return;
                            // for a line "File Servant / C:\App\FileServant.exe" this yields
                            // "C:\App\FileServant.exe".
                            int indexOfSlash = result.IndexOf('/', indexOfExceptionName);
                            result = result.Substring(indexOfSlash + 2);
                            result = result.Substring(0, result.IndexOf('\r'));

                            //result is path to app that is the same being removed
                            proc = new System.Diagnostics.Process();
                            proc.StartInfo.FileName = netsh;
                            // The delete command names the entry by its program path, so the path
                            // read from the list is passed here, for all profiles.
                            proc.StartInfo.Arguments = " firewall delete allowedprogram program=\"" + StripQuotes(result) + "\" profile=ALL"; //for all profiles
                            proc.StartInfo.CreateNoWindow = true;
                            proc.StartInfo.UseShellExecute = false;
                            proc.StartInfo.RedirectStandardOutput = true;
                            proc.Start();
                            result = proc.StandardOutput.ReadToEnd();
                            proc.WaitForExit();
                            proc.Close();
                        }
                        else
                        {
                            //Firewall setting not there
                            return true;
                        }
                    }

                    return false;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns true if sucessfully added
        /// </summary>
        /// <param name="ruleName"></param>
        /// <param name="program"></param>
        public static bool XPFirewallAdd(string ruleName, string program)
        {
            //Have to remove first
            if(!XPFirewallRemove(ruleName))
                return false;

            string netsh = Environment.SystemDirectory + "\\netsh.exe";
            if (File.Exists(netsh))
            {
                try
                {
                    // Adds the program under ruleName, enabled for all profiles; the add output is
                    // not checked, and success is judged only by whether a fresh listing contains
                    // ruleName.
                    var proc = new System.Diagnostics.Process();
                    proc.StartInfo.FileName = netsh;
                    proc.StartInfo.Arguments = " firewall add allowedprogram program=\"" + StripQuotes(program) + "\" name=\"" + StripQuotes(ruleName) +"\" profile=ALL mode=ENABLE"; //enable for all networks
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    string result = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    proc.Close();

                    //Now check again
                    proc = new System.Diagnostics.Process();
                    proc.StartInfo.FileName = netsh;
                    proc.StartInfo.Arguments = " firewall show allowedprogram";
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput = true;
                    proc.Start();
                    result = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    proc.Close();
                    if (result.Contains(ruleName)) 
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace);
                    return false;
                }
            }
            else
                return false;
        }
        #endregion



    }
}
