/*
 * Builds a fixed-size window in code, laid out with absolute pixel bounds: a share list with a
 * read-only detail box, input fields, a read-write check box and three buttons. Every action goes
 * through the Control. After each one, RefreshShares reloads the shares from it, so the list box
 * matches the shares list index for index. Selecting a share asks the Control for two ports and
 * shows the text Program.GetShareInfo builds for that share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FileServant
{
    /*****************************************************************************************************************/
    // The 'point-and-click' interface: lists, creates and removes shares through the Control.
    public class ManageForm : Form
    {
        private Control control;

        private ListBox shareList = new ListBox();
        private TextBox shareInfo = new TextBox();
        private TextBox shareName = new TextBox();
        private TextBox folder = new TextBox();
        private CheckBox readWrite = new CheckBox();
        private TextBox user = new TextBox();
        private TextBox password = new TextBox();
        private Button createButton = new Button();
        private Button removeButton = new Button();
        private Button removeAllButton = new Button();
        private Label status = new Label();

        /// <summary>
        /// Parallel to shareList.Items: item i is shares[i].rootDirName, which is how a selection
        /// is turned back into a share.
        /// </summary>
        private List<FileStore.RootShare> shares = new List<FileStore.RootShare>();

        /*****************************************************************************************************************/
        public ManageForm(Control argControl, string argPath)
        {
            control = argControl;

            Text = Util.toolName;
            ClientSize = new Size(640, 420);

            shareList.Name = "shareList";
            shareList.SetBounds(10, 10, 200, 300);
            shareList.SelectedIndexChanged += new EventHandler(ShareSelected);

            shareInfo.Name = "shareInfo";
            shareInfo.Multiline = true;
            shareInfo.ReadOnly = true;
            shareInfo.ScrollBars = ScrollBars.Both;
            shareInfo.WordWrap = false;
            shareInfo.SetBounds(220, 10, 410, 300);

            AddField("Share name:", shareName, "shareName", 320);
            AddField("Folder:", folder, "folder", 345);
            // A path given at start-up pre-fills the folder box; null becomes an empty field.
            folder.Text = argPath != null ? argPath : "";
            AddField("User:", user, "user", 370);
            AddField("Password:", password, "password", 395);

            readWrite.Name = "readWrite";
            readWrite.Text = "Read-write";
            // Sits at the top of the button column, level with the share-name row.
            readWrite.SetBounds(320, 320, 100, 20);

            AddButton(createButton, "createButton", "Create share", 345, new EventHandler(CreateClicked));
            AddButton(removeButton, "removeButton", "Remove share", 370, new EventHandler(RemoveClicked));
            AddButton(removeAllButton, "removeAllButton", "Remove all", 395, new EventHandler(RemoveAllClicked));

            status.Name = "status";
            status.SetBounds(430, 320, 200, 20);

            // The fields and buttons were already added by AddField and AddButton; this adds the
            // remaining controls.
            Controls.AddRange(new System.Windows.Forms.Control[] { shareList, shareInfo, readWrite, status });

            RefreshShares();
        }

        /// <summary>
        /// Places the label at x 10 (80 wide) and the box at x 90 (220 wide), so the box ends at x
        /// 310, just left of the button column at 320. Rows are 25 pixels apart, from 320 to 395.
        /// </summary>
        private void AddField(string argLabel, TextBox argBox, string argName, int argTop)
        {
            Label label = new Label();
            label.Text = argLabel;
            label.SetBounds(10, argTop, 80, 20);
            argBox.Name = argName;
            argBox.SetBounds(90, argTop, 220, 20);
            Controls.Add(label);
            Controls.Add(argBox);
        }

        private void AddButton(Button argButton, string argName, string argText, int argTop, EventHandler argClick)
        {
            argButton.Name = argName;
            argButton.Text = argText;
            argButton.SetBounds(320, argTop, 110, 23);
            argButton.Click += argClick;
            Controls.Add(argButton);
        }

        /*****************************************************************************************************************/
        private void RefreshShares()
        {
            // Both lists are rebuilt together and the detail box is cleared, since the old
            // selection may no longer exist.
            shares = control.ListShares();
            shareList.Items.Clear();
            foreach (FileStore.RootShare share in shares)
                shareList.Items.Add(share.rootDirName);
            shareInfo.Text = "";
        }

        private void ShareSelected(object sender, EventArgs e)
        {
            // Clearing the items on refresh leaves no selection (index -1); nothing is shown then.
            if (shareList.SelectedIndex < 0)
                return;

            // The ports are fetched on each selection and passed on in the order the Control
            // returns them.
            int[] ftpAndHttp = control.GetFtpHttpPorts();
            shareInfo.Text = Program.GetShareInfo(shares[shareList.SelectedIndex], ftpAndHttp[0], ftpAndHttp[1]);
        }

        /*****************************************************************************************************************/
        private void CreateClicked(object sender, EventArgs e)
        {
            // Empty user and password boxes become null, so the share is created without
            // credentials. The check box picks readwrite over read.
            FileStore.RootShare share = control.CreateShare(new FileStore.URL(shareName.Text), folder.Text,
                readWrite.Checked ? FileStore.Permission.readwrite : FileStore.Permission.read,
                user.Text == "" ? null : user.Text, password.Text == "" ? null : password.Text);
            // A null share means the Control could not create it.
            status.Text = share == null ? "Error: Failed creating share." : "Share created: " + share.rootDirName;
            RefreshShares();
        }

        private void RemoveClicked(object sender, EventArgs e)
        {
            if (shareList.SelectedIndex < 0)
                return;

            // The share is addressed by its name, looked up through the parallel list.
            string result = control.DeleteShare(new FileStore.URL(shares[shareList.SelectedIndex].rootDirName));
            // The Control reports success with the exact string 'SUCCESS'; anything else is shown
            // as a failure.
            status.Text = result == "SUCCESS" ? "Share removed." : "Error: Failed removing share!";
            RefreshShares();
        }

        private void RemoveAllClicked(object sender, EventArgs e)
        {
            string result = control.DeleteAll();
            status.Text = result == "SUCCESS" ? "All shares removed." : "Error: Failed removing all shares!";
            RefreshShares();
        }
    }
}
