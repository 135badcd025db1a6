using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Forms, the licence store and the default proxy are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GhostSplitAlpha.Tests
{
    internal static class Store
    {
        /// <summary>
        /// One folder per test process, shared by every test class.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "GhostSplit.Tests." + Guid.NewGuid().ToString("N"));

        // LicenseManager keeps its store under LocalApplicationData, which Mono takes from XDG_DATA_HOME.
        public static string Isolate()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            // Created up front so tests can list the store before anything has been saved to it.
            Directory.CreateDirectory(LicenseManager.GetStoreDirectory());
            return LicenseManager.GetStoreDirectory();
        }
    }

    internal static class Ui
    {
        // One UI thread for the whole run: Mono posts every BackgroundWorker's completion to the thread
        // that first used WinForms, so all forms of the tests are made and shown on this one.
        private static readonly Control Dispatcher = StartUiThread();

        /// <summary>
        /// An STA thread with its own message loop. The control is created before the thread
        /// signals ready, so Invoke has a handle to post to. It is a background thread so it never
        /// keeps the process alive.
        /// </summary>
        private static Control StartUiThread()
        {
            Control dispatcher = null;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(delegate()
            {
                dispatcher = new Control();
                dispatcher.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            return dispatcher;
        }

        public static void Invoke(Action action)
        {
            // Blocks until the action has run on the UI thread; an exception thrown there reaches
            // the caller.
            Dispatcher.Invoke(action);
        }

        // Shows GhostSplit's main window and plays the user: clicks the entry button, then hands each
        // window that opens to answer until answer says the job is done. Returns the texts of the
        // message boxes shown (Mono's MessageBoxForm keeps them in msgbox_text).
        public static List<string> Run(string entry, Func<Form, bool> answer)
        {
            List<string> messages = new List<string>();
            Exception failure = null;
            ManualResetEvent finished = new ManualResetEvent(false);
            Dispatcher.BeginInvoke((MethodInvoker)delegate
            {
                MainForm main = new MainForm(true);
                HashSet<Form> seen = new HashSet<Form>();
                bool done = false;
                // The inner deadline of 60 s is shorter than the outer wait of 90 s, so a stuck
                // job reports its messages before the window is declared hung.
                DateTime deadline = DateTime.Now.AddSeconds(60);
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    try
                    {
                        List<Form> open = Application.OpenForms.Cast<Form>().Where(f => f != main && f.Visible).ToList();
                        // Once done, each tick closes the topmost open window, and finally the
                        // main window, whose FormClosed releases the waiting caller.
                        if (done || DateTime.Now > deadline)
                        {
                            if (!done) failure = new TimeoutException("The job did not finish. Messages: " + string.Join(" | ", messages));
                            done = true;
                            if (open.Count > 0) open[open.Count - 1].Close(); else main.Close();
                            return;
                        }
                        // seen.Add is true only the first time a form appears, so each window is
                        // answered exactly once.
                        Form form = open.FirstOrDefault(f => seen.Add(f));
                        if (form == null) return;
                        FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (text != null) messages.Add((string)text.GetValue(form));
                        // Answered from the queue, not from the tick: a dialog that the answer opens must not stop the timer.
                        main.BeginInvoke((MethodInvoker)delegate
                        {
                            try { done |= answer(form); }
                            catch (Exception e) { failure = e; done = true; }
                        });
                    }
                    catch (Exception e) { failure = e; done = true; }
                };
                main.FormClosed += delegate { timer.Dispose(); finished.Set(); };
                main.Shown += delegate { timer.Start(); Click(main, entry); };
                main.Show();
            });
            if (!finished.WaitOne(TimeSpan.FromSeconds(90))) throw new TimeoutException("The main window hangs. Messages: " + string.Join(" | ", messages));
            if (failure != null) throw new Exception(failure.Message, failure);
            return messages;
        }

        public static bool IsMessageBox(Form form)
        {
            return form.GetType().Name == "MessageBoxForm";
        }

        public static IEnumerable<T> Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T) yield return (T)child;
                foreach (T inner in Find<T>(child)) yield return inner;
            }
        }

        public static bool Click(Control parent, string text)
        {
            Button button = Find<Button>(parent).FirstOrDefault(b => b.Text == text);
            if (button != null) button.PerformClick();
            return button != null;
        }
    }

    // A server from stubs/ (or Debian's pyftpdlib through stubs/ftp_server.py), started on a free port of 127.0.0.1.
    internal sealed class StubServer : IDisposable
    {
        private readonly Process process;
        public readonly int Port;

        public StubServer(string script, params string[] args)
        {
            // Port 0 lets the system pick a free port. It is released at once so the script can
            // bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            string arguments = "\"" + Path.Combine(root, "stubs", script) + "\" " + string.Join(" ", args.Select(a => "\"" + a.Replace("{port}", Port.ToString()) + "\""));
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false });

            // Polls up to 100 times at 100 ms intervals (about 10 s) until the server accepts a
            // connection.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            // Kills the process before throwing so the server does not outlive the failed test.
            Dispose();
            throw new InvalidOperationException(script + " did not start");
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit();
        }
    }
}
