using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GhostSplitAlpha
{
    internal sealed class NetworkForm : Form
    {
        private TextBox host;
        private TextBox user;
        private TextBox pass;
        private TextBox remotePath;
        private NumericUpDown port;
        private CheckBox ftps;
        private TreeView folders;
        private ListView files;
        private Label status;
        /// <summary>
        /// Chooses between English and German for every label, message and status string; it is set
        /// once, in the constructor.
        /// </summary>
        private bool english;
        /// <summary>
        /// True only while LoadRoot selects the new root node, so that AfterSelect and
        /// RefreshSelectedFolder skip a listing that LoadRoot performs itself right afterwards;
        /// without it the root would be listed twice.
        /// </summary>
        private bool suppressSelectionRefresh;

        public NetworkForm(bool english)
        {
            this.english = english;
            Text = english ? "GhostSplit Network – EXPERIMENTAL" : "GhostSplit Netzwerk – EXPERIMENTELL";
            Label experimental = new Label
            {
                Text = english
                    ? "Experimental feature: server compatibility and stability may vary."
                    : "Experimentelle Funktion: Server-Kompatibilität und Stabilität können abweichen.",
                Left = 18,
                Top = 132,
                Width = 720,
                Height = 22,
                ForeColor = Color.DarkOrange
            };
            Controls.Add(experimental);
            ClientSize = new Size(860, 560);
            MinimumSize = new Size(760, 500);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);

            Controls.Add(new Label { Text = "Server", Left = 18, Top = 18, AutoSize = true });
            host = new TextBox { Left = 18, Top = 39, Width = 330 };
            Controls.Add(host);
            Controls.Add(new Label { Text = "Port", Left = 365, Top = 18, AutoSize = true });
            // The range is 1 to 65535 and the default is the standard FTP control port; the value
            // is placed in every URI that UriFor builds.
            port = new NumericUpDown { Left = 365, Top = 39, Width = 80, Minimum = 1, Maximum = 65535, Value = 21 };
            Controls.Add(port);
            ftps = new CheckBox { Text = "FTPS (Explicit TLS)", Left = 465, Top = 41, AutoSize = true };
            Controls.Add(ftps);

            Controls.Add(new Label { Text = english ? "User" : "Benutzer", Left = 18, Top = 78, AutoSize = true });
            user = new TextBox { Left = 18, Top = 99, Width = 220 };
            Controls.Add(user);
            Controls.Add(new Label { Text = english ? "Password" : "Passwort", Left = 255, Top = 78, AutoSize = true });
            pass = new TextBox { Left = 255, Top = 99, Width = 220, UseSystemPasswordChar = true };
            Controls.Add(pass);
            Controls.Add(new Label { Text = english ? "Start folder" : "Startordner", Left = 492, Top = 78, AutoSize = true });
            // Defaults to the server root; LoadRoot normalizes whatever is typed here before using
            // it as the root node's path.
            remotePath = new TextBox { Left = 492, Top = 99, Width = 345, Text = "/" };
            Controls.Add(remotePath);

            Button connect = new Button { Text = english ? "Connect" : "Verbinden", Left = 18, Top = 164, Width = 120, Height = 34 };
            Button refresh = new Button { Text = english ? "Refresh" : "Aktualisieren", Left = 148, Top = 164, Width = 110, Height = 34 };
            Button newFolder = new Button { Text = english ? "New folder" : "Neuer Ordner", Left = 268, Top = 164, Width = 120, Height = 34 };
            Button upload = new Button { Text = english ? "Upload files" : "Dateien hochladen", Left = 398, Top = 164, Width = 135, Height = 34 };
            Button download = new Button { Text = english ? "Download selected" : "Auswahl herunterladen", Left = 543, Top = 164, Width = 165, Height = 34 };
            Controls.Add(connect); Controls.Add(refresh); Controls.Add(newFolder); Controls.Add(upload); Controls.Add(download);

            // Anchored on all four sides so the tree and the list grow with the form; the tree
            // pane starts 270 pixels wide.
            SplitContainer split = new SplitContainer { Left = 18, Top = 190, Width = 819, Height = 300, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, SplitterDistance = 270 };
            Controls.Add(split);
            folders = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            split.Panel1.Controls.Add(folders);
            files = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
            files.Columns.Add("Name", 330);
            files.Columns.Add(english ? "Type" : "Typ", 90);
            split.Panel2.Controls.Add(files);

            status = new Label { Text = english ? "Ready" : "Bereit", Left = 18, Top = 510, Width = 700, AutoEllipsis = true, Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(status);
            Button close = new Button { Text = english ? "Close" : "Schließen", Left = 752, Top = 505, Width = 85, Height = 32, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            Controls.Add(close);

            // Wrapping LoadRoot in Run means a missing server name or a failed login shows up as
            // an error message instead of an unhandled exception.
            connect.Click += delegate { Run(delegate { LoadRoot(); }); };
            refresh.Click += delegate { Run(RefreshSelectedFolder); };
            newFolder.Click += delegate { CreateFolder(); };
            upload.Click += delegate { UploadFiles(); };
            download.Click += delegate { DownloadSelected(); };
            folders.BeforeExpand += delegate(object sender, TreeViewCancelEventArgs e)
            {
                // A folder node that has not been loaded has exactly one child, a placeholder
                // whose Tag is null; only then is the real listing fetched. A node already filled
                // with one real subfolder has a path in that child's Tag, so it is not reloaded.
                if (e.Node.Nodes.Count == 1 && e.Node.Nodes[0].Tag == null)
                    Run(delegate { LoadChildFolders(e.Node); });
            };
            // Selecting a folder lists its contents into the file pane, except while LoadRoot is
            // setting the selection itself.
            folders.AfterSelect += delegate { if (!suppressSelectionRefresh) Run(RefreshSelectedFolder); };
            files.DoubleClick += delegate { OpenSelectedFolder(); };
            AcceptButton = connect;
            CancelButton = close;
        }

        /// <summary>
        /// Built anew from the text boxes on every request, so edits to the user or password take
        /// effect on the next operation without reconnecting.
        /// </summary>
        private NetworkCredential Credentials { get { return new NetworkCredential(user.Text, pass.Text); } }

        /// <summary>
        /// Turns any input into an absolute, slash-separated path without a trailing slash. For
        /// example, " \data//logs/ " trims to "\data//logs/", becomes "/data//logs/", then
        /// "/data/logs/", then "/data/logs". Null or blank input yields "/".
        /// </summary>
        private string NormalizePath(string path)
        {
            string p = (path ?? "/").Trim().Replace('\\', '/');
            if (p.Length == 0) p = "/";
            if (!p.StartsWith("/")) p = "/" + p;
            while (p.Contains("//")) p = p.Replace("//", "/");
            if (p.Length > 1 && p.EndsWith("/")) p = p.Substring(0, p.Length - 1);
            return p;
        }

        /// <summary>
        /// Avoids a double slash at the root: ("/", "a") gives "/a", while ("/x/", "a") gives
        /// "/x/a". The name is appended as is.
        /// </summary>
        private string CombineRemote(string basePath, string name)
        {
            string b = NormalizePath(basePath);
            return b == "/" ? "/" + name : b + "/" + name;
        }

        private string UriFor(string path, bool trailingSlash)
        {
            string h = host.Text.Trim();
            if (h.Length == 0) throw new InvalidOperationException(english ? "Server is missing." : "Server fehlt.");
            string p = NormalizePath(path);
            string[] parts = p.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            foreach (string part in parts) sb.Append('/').Append(Uri.EscapeDataString(part));
            // The root path has no segments, so the URI path would otherwise be empty.
            if (sb.Length == 0) sb.Append('/');
            if (trailingSlash && sb[sb.Length - 1] != '/') sb.Append('/');
            return "ftp://" + h + ":" + (int)port.Value + sb.ToString();
        }

        /// <summary>
        /// Each operation gets its own request. KeepAlive false closes the control connection
        /// afterwards. The 15-second timeout covers waiting for a response, and the 30-second limit
        /// covers stream reads and writes.
        /// </summary>
        private FtpWebRequest Request(string uri, string method)
        {
            FtpWebRequest r = (FtpWebRequest)WebRequest.Create(uri);
            r.Method = method;
            r.Credentials = Credentials;
            r.EnableSsl = ftps.Checked;
            r.UseBinary = true;
            r.KeepAlive = false;
            r.Timeout = 15000;
            r.ReadWriteTimeout = 30000;
            return r;
        }

        /// <summary>
        /// Reads the detailed listing as UTF-8, drops the "." and ".." entries, and sorts the rest
        /// so that folders come before files.
        /// </summary>
        private List<RemoteItem> ListEntries(string path)
        {
            List<RemoteItem> result = new List<RemoteItem>();
            FtpWebRequest req = Request(UriFor(path, true), WebRequestMethods.Ftp.ListDirectoryDetails);
            using (FtpWebResponse resp = (FtpWebResponse)req.GetResponse())
            using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    RemoteItem item = ParseListLine(path, line);
                    if (item != null && item.Name != "." && item.Name != "..") result.Add(item);
                }
            }
            result.Sort(delegate(RemoteItem a, RemoteItem b)
            {
                // Returns -1 when only a is a folder; entries of the same kind are compared by
                // name, ignoring case, in the current culture.
                return a.IsDirectory == b.IsDirectory ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) : a.IsDirectory ? -1 : 1;
            });
            return result;
        }

        /// <summary>
        /// Tries three layouts in order: DOS-style, then Unix-style, then a bare name. A DOS line
        /// needs at least four tokens; the first must start with a digit and contain '-', and the
        /// third must be &lt;DIR&gt; or a whole number. The name is every token from the fourth
        /// onward, joined with single spaces.
        /// </summary>
        private RemoteItem ParseListLine(string path, string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return null;
            string trimmed = line.Trim();
            string[] dosParts = trimmed.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (dosParts.Length >= 4 && dosParts[0].Contains("-") && char.IsDigit(dosParts[0][0]))
            {
                if (dosParts[2].Equals("<DIR>", StringComparison.OrdinalIgnoreCase) || IsNumeric(dosParts[2]))
                {
                    bool isDir = dosParts[2].Equals("<DIR>", StringComparison.OrdinalIgnoreCase);
                    string name = String.Join(" ", dosParts, 3, dosParts.Length - 3);
                    return new RemoteItem { Name = name, Path = CombineRemote(path, name), IsDirectory = isDir };
                }
            }
            // A Unix line starts with d, - or l and has at least nine tokens; the name is the
            // ninth token onward. Only a leading d marks a folder, so symbolic links are listed as
            // files.
            if (trimmed.Length > 10 && (trimmed[0] == 'd' || trimmed[0] == '-' || trimmed[0] == 'l'))
            {
                string[] unixParts = trimmed.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (unixParts.Length >= 9)
                {
                    string name = String.Join(" ", unixParts, 8, unixParts.Length - 8);
                    bool isDir = trimmed[0] == 'd';
                    if (trimmed[0] == 'l')
                    {
                        int arrow = name.IndexOf(" -> ", StringComparison.Ordinal);
                        // For a link shown as "name -> target", only the part before the arrow is
                        // kept.
                        if (arrow >= 0) name = name.Substring(0, arrow);
                    }
                    return new RemoteItem { Name = name, Path = CombineRemote(path, name), IsDirectory = isDir };
                }
            }
            // Any line that fits neither layout becomes a file named by the whole trimmed line.
            return new RemoteItem { Name = trimmed, Path = CombineRemote(path, trimmed), IsDirectory = false };
        }

        /// <summary>
        /// Used for the DOS size column, which must parse as a 64-bit integer.
        /// </summary>
        private static bool IsNumeric(string value)
        {
            long tmp; return long.TryParse(value, out tmp);
        }

        /// <summary>
        /// Rebuilds the tree with a single root taken from the start folder, labelled with its last
        /// segment, e.g. "/data/logs" shows as "logs". The root is selected with refresh
        /// suppressed, then listed once, with the file pane filled. The success text is set only if
        /// the listing did not throw.
        /// </summary>
        private void LoadRoot()
        {
            string path = NormalizePath(remotePath.Text);
            folders.Nodes.Clear();
            TreeNode root = new TreeNode(path == "/" ? "/" : Path.GetFileName(path));
            root.Tag = path;
            // The placeholder makes the root expandable and marks it as not yet loaded.
            root.Nodes.Add(new TreeNode("...") { Tag = null });
            folders.Nodes.Add(root);
            suppressSelectionRefresh = true;
            folders.SelectedNode = root;
            suppressSelectionRefresh = false;
            LoadFolder(root, true);
            root.Expand();
            status.Text = english ? "Connection successful." : "Verbindung erfolgreich.";
        }

        /// <summary>
        /// Replaces the node's children, including the placeholder, with one node per subfolder,
        /// each with its own placeholder. When refreshFiles is set, it also fills the file pane
        /// with all entries, keeping each RemoteItem in the row's Tag for opening and downloading.
        /// A null node or a placeholder is ignored.
        /// </summary>
        private void LoadFolder(TreeNode node, bool refreshFiles)
        {
            if (node == null || node.Tag == null) return;
            string path = Convert.ToString(node.Tag);
            List<RemoteItem> items = ListEntries(path);
            node.Nodes.Clear();
            foreach (RemoteItem item in items)
            {
                if (item.IsDirectory)
                {
                    TreeNode child = new TreeNode(item.Name);
                    child.Tag = item.Path;
                    child.Nodes.Add(new TreeNode("...") { Tag = null });
                    node.Nodes.Add(child);
                }
            }
            if (refreshFiles)
            {
                files.BeginUpdate();
                try
                {
                    files.Items.Clear();
                    foreach (RemoteItem item in items)
                    {
                        ListViewItem lvi = new ListViewItem(item.Name);
                        lvi.SubItems.Add(item.IsDirectory ? (english ? "Folder" : "Ordner") : (english ? "File" : "Datei"));
                        lvi.Tag = item;
                        files.Items.Add(lvi);
                    }
                }
                finally { files.EndUpdate(); }
                // Shows, for example, "12 entries  •  /data".
                status.Text = files.Items.Count + (english ? " entries" : " Einträge") + "  •  " + path;
            }
        }

        /// <summary>
        /// Used when a node is expanded: it lists subfolders without touching the file pane.
        /// </summary>
        private void LoadChildFolders(TreeNode parent)
        {
            LoadFolder(parent, false);
        }

        private void RefreshSelectedFolder()
        {
            if (suppressSelectionRefresh || folders.SelectedNode == null || folders.SelectedNode.Tag == null) return;
            LoadFolder(folders.SelectedNode, true);
        }

        /// <summary>
        /// When exactly one folder row is double-clicked, selects the tree node with the same path;
        /// AfterSelect then lists it, and Expand loads its subfolders if needed. The node exists
        /// because LoadFolder builds tree nodes and list rows from the same RemoteItem paths.
        /// </summary>
        private void OpenSelectedFolder()
        {
            if (files.SelectedItems.Count != 1) return;
            RemoteItem item = files.SelectedItems[0].Tag as RemoteItem;
            if (item == null || !item.IsDirectory) return;
            TreeNode found = FindNodeByPath(folders.Nodes, item.Path);
            if (found != null) { folders.SelectedNode = found; found.Expand(); }
        }

        /// <summary>
        /// Depth-first search comparing Tag strings exactly; a placeholder's null Tag converts to
        /// an empty string and never matches a path.
        /// </summary>
        private TreeNode FindNodeByPath(TreeNodeCollection nodes, string path)
        {
            foreach (TreeNode n in nodes)
            {
                if (Convert.ToString(n.Tag) == path) return n;
                TreeNode child = FindNodeByPath(n.Nodes, path);
                if (child != null) return child;
            }
            return null;
        }

        /// <summary>
        /// Asks for a name, rejects blank names and names containing any of the listed characters,
        /// sends MKD for the trimmed name under the selected folder, then relists that folder.
        /// </summary>
        private void CreateFolder()
        {
            if (folders.SelectedNode == null || folders.SelectedNode.Tag == null) return;
            string name = Prompt(english ? "Folder name:" : "Ordnername:", english ? "New folder" : "Neuer Ordner");
            if (string.IsNullOrWhiteSpace(name)) return;
            if (name.IndexOfAny(new char[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
            {
                MessageBox.Show(english ? "The folder name contains invalid characters." : "Der Ordnername enthält ungültige Zeichen.");
                return;
            }
            Run(delegate
            {
                string parent = Convert.ToString(folders.SelectedNode.Tag);
                string target = CombineRemote(parent, name.Trim());
                FtpWebRequest req = Request(UriFor(target, false), WebRequestMethods.Ftp.MakeDirectory);
                // GetResponse is what sends the command and throws on a server error; the response
                // itself is not needed.
                using (FtpWebResponse resp = (FtpWebResponse)req.GetResponse()) { }
                LoadFolder(folders.SelectedNode, true);
                status.Text = english ? "Folder created." : "Ordner erstellt.";
            });
        }

        /// <summary>
        /// Uploads each chosen file one after another on the UI thread, under its local file name,
        /// into the selected folder. DoEvents lets the status label repaint between files.
        /// </summary>
        private void UploadFiles()
        {
            if (folders.SelectedNode == null || folders.SelectedNode.Tag == null) return;
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Run(delegate
                {
                    string parent = Convert.ToString(folders.SelectedNode.Tag);
                    foreach (string local in dialog.FileNames)
                    {
                        status.Text = (english ? "Uploading: " : "Upload: ") + Path.GetFileName(local);
                        Application.DoEvents();
                        string target = CombineRemote(parent, Path.GetFileName(local));
                        FtpWebRequest req = Request(UriFor(target, false), WebRequestMethods.Ftp.UploadFile);
                        using (FileStream input = File.OpenRead(local))
                        using (Stream output = req.GetRequestStream()) input.CopyTo(output);
                        // The request stream is written and closed first; GetResponse then
                        // completes the transfer and surfaces any server error for this file.
                        using (FtpWebResponse resp = (FtpWebResponse)req.GetResponse()) { }
                    }
                    LoadFolder(folders.SelectedNode, true);
                    status.Text = english ? "Upload complete." : "Upload abgeschlossen.";
                });
            }
        }

        /// <summary>
        /// Before any dialog is shown, checks every selected row and stops with a message if any of
        /// them is a folder. Each file is saved into the chosen local folder under the last part of
        /// its name, using File.Create.
        /// </summary>
        private void DownloadSelected()
        {
            if (files.SelectedItems.Count == 0) { MessageBox.Show(english ? "Select at least one file first." : "Bitte zuerst mindestens eine Datei auswählen."); return; }
            foreach (ListViewItem selected in files.SelectedItems)
            {
                RemoteItem item = selected.Tag as RemoteItem;
                if (item != null && item.IsDirectory)
                {
                    MessageBox.Show(english ? "Folders cannot be downloaded in this version." : "Ordner können in dieser Version noch nicht heruntergeladen werden.");
                    return;
                }
            }
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Run(delegate
                {
                    foreach (ListViewItem selected in files.SelectedItems)
                    {
                        RemoteItem item = (RemoteItem)selected.Tag;
                        status.Text = (english ? "Downloading: " : "Download: ") + item.Name;
                        Application.DoEvents();
                        FtpWebRequest req = Request(UriFor(item.Path, false), WebRequestMethods.Ftp.DownloadFile);
                        using (FtpWebResponse resp = (FtpWebResponse)req.GetResponse())
                        using (Stream input = resp.GetResponseStream())
                        using (FileStream output = File.Create(Path.Combine(dialog.SelectedPath, Path.GetFileName(item.Name)))) input.CopyTo(output);
                    }
                    status.Text = english ? "Download complete." : "Download abgeschlossen.";
                });
            }
        }

        /// <summary>
        /// Shows a modal input box; returns the typed text on OK and null on cancel or close.
        /// </summary>
        private static string Prompt(string text, string caption)
        {
            using (Form f = new Form())
            {
                f.Text = caption; f.ClientSize = new Size(380, 125); f.StartPosition = FormStartPosition.CenterParent;
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = false; f.MaximizeBox = false;
                Label l = new Label { Text = text, Left = 12, Top = 12, AutoSize = true };
                TextBox t = new TextBox { Left = 12, Top = 38, Width = 350 };
                Button ok = new Button { Text = "OK", Left = 206, Top = 78, Width = 75, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Abbrechen", Left = 287, Top = 78, Width = 75, DialogResult = DialogResult.Cancel };
                f.Controls.Add(l); f.Controls.Add(t); f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                return f.ShowDialog() == DialogResult.OK ? t.Text : null;
            }
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread; the wait cursor is cleared in finally,
        /// even after an error.
        /// </summary>
        private void Run(Action action)
        {
            try { UseWaitCursor = true; action(); }
            catch (Exception ex) { status.Text = (english ? "Error: " : "Fehler: ") + ex.Message; MessageBox.Show(ex.Message, english ? "GhostSplit Network" : "GhostSplit Netzwerk", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { UseWaitCursor = false; }
        }

        /// <summary>
        /// Path holds the absolute remote path built by CombineRemote; it is used both for tree
        /// lookup and for building transfer URIs.
        /// </summary>
        private sealed class RemoteItem
        {
            public string Name;
            public string Path;
            public bool IsDirectory;
        }
    }
}
