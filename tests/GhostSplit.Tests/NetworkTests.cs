/*
 * Tests NetworkForm's FTP browsing without the main window, reading its private controls and
 * calling its private methods by reflection. One test fills the connection fields, loads the start
 * folder from a real FTP server started on a free loopback port, and checks the folder tree, the
 * file list and the status text. The other feeds single Unix-style and DOS-style listing lines to
 * the line parser and checks name, path and kind.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GhostSplitAlpha.Tests
{
    // NetworkForm is built here directly: the main window keeps it behind the Pro licence, and no key can be made.
    public class NetworkTests
    {
        /// <summary>
        /// Returns the value of a field with this name, or else invokes the method with this name
        /// and passes args; a property is found by neither lookup, so Name, Path and IsDirectory
        /// below must be fields, and an unknown name makes GetMethod return null.
        /// </summary>
        private static object Member(object target, string name, params object[] args)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;
            FieldInfo field = target.GetType().GetField(name, flags);
            return field != null ? field.GetValue(target) : target.GetType().GetMethod(name, flags).Invoke(target, args);
        }

        [Fact]
        public void Connect_lists_the_start_folder_of_a_real_ftp_server()
        {
            // A random folder name keeps each run's server root separate; the folder is deleted
            // recursively at the end.
            string root = Path.Combine(Path.GetTempPath(), "GhostSplit.Tests.ftp." + Path.GetRandomFileName());
            // pub gets a subfolder that holds another subfolder, plus two files, one of them with
            // a space in its name.
            Directory.CreateDirectory(Path.Combine(root, "pub", "docs", "2026"));
            File.WriteAllText(Path.Combine(root, "pub", "my notes.txt"), "notes");
            File.WriteAllText(Path.Combine(root, "pub", "readme.txt"), "readme");

            // User, password, port and root folder go to the script as arguments in that order;
            // "{port}" is replaced with the port that StubServer picked.
            using (StubServer server = new StubServer("ftp_server.py", "ghost", "secret", "{port}", root))
            {
                Ui.Invoke(delegate
                {
                    using (NetworkForm form = new NetworkForm(true))
                    {
                        ((TextBox)Member(form, "host")).Text = "127.0.0.1";
                        ((NumericUpDown)Member(form, "port")).Value = server.Port;
                        ((TextBox)Member(form, "user")).Text = "ghost";
                        ((TextBox)Member(form, "pass")).Text = "secret";
                        ((TextBox)Member(form, "remotePath")).Text = "pub/";
                        // The asserts follow straight after this call, so the test expects the
                        // tree and the list to be filled by the time it returns.
                        Member(form, "LoadRoot");

                        // The trailing slash in "pub/" must not yield an empty name: exactly one
                        // root node, named pub, is expected.
                        TreeNode start = ((TreeView)Member(form, "folders")).Nodes.Cast<TreeNode>().Single();
                        Assert.Equal("pub", start.Text);
                        // Only folders become child nodes, so docs is the only child and the two
                        // files are left out of the tree.
                        Assert.Equal(new[] { "docs" }, start.Nodes.Cast<TreeNode>().Select(n => n.Text));
                        ListView files = (ListView)Member(form, "files");
                        // The list puts folders before files, each with its kind in the second
                        // column.
                        Assert.Equal(new[] { "docs|Folder", "my notes.txt|File", "readme.txt|File" },
                            files.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text));
                        Assert.Equal("Connection successful.", ((Label)Member(form, "status")).Text);
                    }
                });
            }
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Rows cover Unix lines for a directory, a file and a symlink whose " -&gt; target" part
        /// is dropped, DOS lines with &lt;DIR&gt; or a size, and a bare name trimmed of spaces;
        /// names with spaces must stay whole.
        /// </summary>
        [Theory]
        [InlineData("drwxr-xr-x 2 ghost ftp 4096 Dec 11 09:15 Old Builds", "Old Builds", true)]
        [InlineData("-rw-r--r-- 1 ghost ftp 1024 Dec 11 09:15 setup.exe", "setup.exe", false)]
        [InlineData("lrwxrwxrwx 1 ghost ftp 11 Dec 11 09:15 latest -> releases/37", "latest", false)]
        [InlineData("12-11-26  09:15AM       <DIR>          Old Builds", "Old Builds", true)]
        [InlineData("12-11-26  09:15AM            1024 setup file.exe", "setup file.exe", false)]
        [InlineData("  notes  ", "notes", false)]
        public void Listing_lines_of_unix_and_dos_servers_are_parsed(string line, string name, bool isDirectory)
        {
            Ui.Invoke(delegate
            {
                using (NetworkForm form = new NetworkForm(true))
                {
                    // The parent path and the name are joined with a single slash, giving "/pub/"
                    // plus the name.
                    object item = Member(form, "ParseListLine", "/pub", line);
                    Assert.Equal(name, Member(item, "Name"));
                    Assert.Equal("/pub/" + name, Member(item, "Path"));
                    Assert.Equal(isDirectory, Member(item, "IsDirectory"));
                }
            });
        }
    }
}
