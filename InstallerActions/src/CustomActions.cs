/*
 * Install adds the install folder to the system Path and then a firewall rule for the program,
 * picking the Windows 7 or XP call by the detected firewall type and adding none for any other
 * type. Uninstall undoes both in reverse order. It calls the base class last, mirroring Install,
 * which calls it first.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallerActions
{
    /// <summary>
    /// The custom actions that the installer's host runs: the program's folder joins the
    /// system Path and the firewall admits the program; uninstalling takes both away again.
    /// </summary>
    [RunInstaller(true)]
    public class CustomActions : Installer
    {
        private static string InstallFolder()
        {
            // The folder of this assembly, which is also where the program's executable is looked
            // for.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string folder = InstallFolder();
            SetupUtil.EnsureValueInSystemPathEnvironment(true, folder);

            string program = Path.Combine(folder, SetupUtil.exe);
            SetupUtil.FirewallType firewall = SetupUtil.GetFirewallType();
            if (firewall == SetupUtil.FirewallType.win7)
                SetupUtil.Win7FirewallAdd(SetupUtil.toolName, program);
            else if (firewall == SetupUtil.FirewallType.xp)
                SetupUtil.XPFirewallAdd(SetupUtil.toolName, program);
        }

        public override void Uninstall(IDictionary savedState)
        {
            SetupUtil.FirewallType firewall = SetupUtil.GetFirewallType();
            if (firewall == SetupUtil.FirewallType.win7)
                SetupUtil.Win7FirewallRemove(SetupUtil.toolName);
            else if (firewall == SetupUtil.FirewallType.xp)
                SetupUtil.XPFirewallRemove(SetupUtil.toolName);

            SetupUtil.EnsureValueInSystemPathEnvironment(false, InstallFolder());

            base.Uninstall(savedState);
        }
    }
}
