using System;
using System.Collections;
using System.IO;
using Microsoft.Win32;
using InstallerActions;
using Xunit;

namespace FileServant.Tests
{
    // The installer's custom actions, on a registry of the tests' own (Mono's registry stands in for Windows').
    public class InstallerTests
    {
        const string EnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        const string OriginalPath = @"C:\Windows\system32;C:\Windows";
        static string installFolder = Paths.Bin.TrimEnd('/');

        static InstallerTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Paths.NewFolder());
        }

        static string SystemPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(EnvironmentKey))
                return (string)key.GetValue("Path");
        }

        public InstallerTests()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(EnvironmentKey))
                key.SetValue("Path", OriginalPath);
        }

        [Fact]
        public void InstallAddsTheProgramFolderToPathOnce()
        {
            new CustomActions().Install(new Hashtable());
            Assert.Equal(OriginalPath + ";" + installFolder, SystemPath());
            new CustomActions().Install(new Hashtable());
            Assert.Equal(OriginalPath + ";" + installFolder, SystemPath());
        }

        [Fact]
        public void UninstallTakesTheFolderOutOfPath()
        {
            new CustomActions().Install(new Hashtable());
            new CustomActions().Uninstall(new Hashtable());
            Assert.Equal(OriginalPath, SystemPath());
        }
    }
}
