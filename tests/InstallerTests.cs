/*
 * Runs the installer's Install and Uninstall custom actions on a machine Path value and firewall
 * rules that exist only for this test run. Afterwards it checks the Path string and the rule
 * listing that netsh prints. Each test starts from the same Path, so repeated and reversed
 * installs can be compared exactly.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using InstallerActions;
using Xunit;

namespace FileServant.Tests
{
    // The installer's custom actions, on a registry and firewall rules of the tests' own (Mono's registry stands in
    // for Windows', stubs/netsh for its firewall).
    public class InstallerTests
    {
        const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        const string OriginalPath = @"C:\Windows\system32;C:\Windows";
        /// <summary>
        /// The trailing slash is trimmed so this matches the entry the tests expect Install to
        /// append to Path.
        /// </summary>
        static string installFolder = Paths.Bin.TrimEnd('/');

        /// <summary>
        /// A static constructor runs once, before any test touches the registry or netsh, so both
        /// variables already point at the fresh temporary folders.
        /// </summary>
        static InstallerTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Paths.NewFolder());
            Environment.SetEnvironmentVariable("NETSH_RULES", Path.Combine(Paths.NewFolder(), "rules"));
        }

        static string FirewallRules()
        {
            // Lists every rule named "File Servant" through the netsh at the filesystem root. The
            // output is matched line by line below.
            ProcessStartInfo info = new ProcessStartInfo("/netsh.exe", "advfirewall firewall show rule name=\"File Servant\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process netsh = Process.Start(info))
                return netsh.StandardOutput.ReadToEnd();
        }

        static string SystemPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EnvironmentKey))
                return (string)key.GetValue("Path");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with Path reset to
        /// OriginalPath.
        /// </summary>
        public InstallerTests()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentKey))
                key.SetValue("Path", OriginalPath);
        }

        [Fact]
        public void InstallAddsTheProgramFolderToPathAndTheFirewallRulesOnce()
        {
            new CustomActions().Install(new Hashtable());
            Assert.Equal(OriginalPath + ";" + installFolder, SystemPath());
            // A second Install must leave Path as it was, with no duplicate entry.
            new CustomActions().Install(new Hashtable());
            Assert.Equal(OriginalPath + ";" + installFolder, SystemPath());
            string rules = FirewallRules();
            // Two Installs still leave exactly two rules for FileServant.exe in the install
            // folder: one inbound and one outbound, as the next two checks show.
            Assert.Equal(2, Regex.Matches(rules, "program: +" + Regex.Escape(Path.Combine(installFolder, "FileServant.exe")) + "\n").Count);
            Assert.Matches("dir: +in\n", rules);
            Assert.Matches("dir: +out\n", rules);
        }

        [Fact]
        public void UninstallTakesTheFolderOutOfPathAndTheFirewallRulesAway()
        {
            new CustomActions().Install(new Hashtable());
            new CustomActions().Uninstall(new Hashtable());
            Assert.Equal(OriginalPath, SystemPath());
            // After Uninstall no rule with the name is left.
            Assert.Contains("No rules match the specified criteria.", FirewallRules());

            // an entry that only ends as the program's folder does is another folder
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentKey))
                key.SetValue("Path", OriginalPath + ";/old" + installFolder);
            // The "/old" entry ends with the install folder but is not equal to it, so Install
            // still appends the real folder and Uninstall removes only that exact entry.
            new CustomActions().Install(new Hashtable());
            Assert.Equal(OriginalPath + ";/old" + installFolder + ";" + installFolder, SystemPath());
            new CustomActions().Uninstall(new Hashtable());
            Assert.Equal(OriginalPath + ";/old" + installFolder, SystemPath());
        }
    }
}
