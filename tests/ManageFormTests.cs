/*
 * Drives ManageForm on a real Control the way a user would. Each test gets a fresh folder,
 * prefilled in the form, and a pipe name of its own. Child controls are found by name, the
 * share-name box and read-write box are filled in, and the buttons are clicked. Both what the
 * window shows and what the Control holds are then checked. Dispose closes the form and deletes
 * every share.
 */
using System;
using System.IO;
using System.Windows.Forms;
using FileServant;
using Xunit;

namespace FileServant.Tests
{
    // The window, driven as a user clicks it, on the real Control.
    public class ManageFormTests : IDisposable
    {
        Control control = new Control();
        string folder = Paths.NewFolder();
        ManageForm form;

        public ManageFormTests()
        {
            // The pipe name is set before the form is built so that this instance uses a pipe of
            // its own.
            Util.toolPipeName = "FileServantTest" + Guid.NewGuid().ToString("N");
            form = new ManageForm(control, folder);
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
            control.DeleteAll();
        }

        T Find<T>(string argName) where T : System.Windows.Forms.Control
        {
            // Searches all nested containers and takes the first match. A name that no control has
            // throws, which fails the test.
            return (T)form.Controls.Find(argName, true)[0];
        }

        void Create(string argName, bool argReadWrite)
        {
            Find<TextBox>("shareName").Text = argName;
            Find<CheckBox>("readWrite").Checked = argReadWrite;
            Find<Button>("createButton").PerformClick();
        }

        [Fact]
        public void CreatesAShareFromThePrefilledFolderAndShowsItsDetails()
        {
            // The window title is Util.toolName.
            Assert.Equal(Util.toolName, form.Text);
            Assert.Equal(folder, Find<TextBox>("folder").Text);
            Create("Docs", true);

            ListBox list = Find<ListBox>("shareList");
            Assert.Equal(new object[] { "/Docs" }, new System.Collections.ArrayList(list.Items).ToArray());
            list.SelectedIndex = 0;
            string info = Find<TextBox>("shareInfo").Text;
            Assert.Contains("-> Share name: /Docs", info);
            Assert.Contains("Shared folder: " + folder, info);
            // The details report the first port from GetFtpHttpPorts, which comes in FTP-then-HTTP
            // order.
            Assert.Contains("FTP port: " + control.GetFtpHttpPorts()[0], info);

            FileStore.RootShare share = control.ListShares()[0];
            // Ticking readWrite creates the share with readwrite permission.
            Assert.Equal(FileStore.Permission.readwrite, share.permission);
        }

        [Fact]
        public void EmptyShareNameSaysThatCreatingFailed()
        {
            Create("", false);
            // An empty name only sets the status text; no share is created.
            Assert.Equal("Error: Failed creating share.", Find<Label>("status").Text);
            Assert.Empty(control.ListShares());
        }

        [Fact]
        public void RemovesTheSelectedShare()
        {
            Create("Docs", false);
            Create("Other", false);
            ListBox list = Find<ListBox>("shareList");
            // Selects by item text rather than by position, so the test does not depend on list
            // order.
            list.SelectedIndex = list.Items.IndexOf("/Docs");
            Find<Button>("removeButton").PerformClick();
            Assert.Equal(new object[] { "/Other" }, new System.Collections.ArrayList(list.Items).ToArray());
            // The Control itself, not only the list, now holds only /Other.
            Assert.Equal("/Other", control.ListShares()[0].rootDirName);
        }

        [Fact]
        public void RemovesAllShares()
        {
            Create("Docs", false);
            Create("Other", false);
            Find<Button>("removeAllButton").PerformClick();
            Assert.Empty(Find<ListBox>("shareList").Items);
            Assert.Empty(control.ListShares());
        }
    }
}
