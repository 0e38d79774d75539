/*
 * Test harness that drives Form1 and runs the two HTTP services the tests need. Browser zeroes
 * Form1's static fields and the download handler, installs a WinForms synchronization context so
 * WebClient completions arrive through the message loop that WaitFor and Pump run, and reaches
 * Form1's private controls and handlers by reflection. Pages serves the test pages from a listener
 * that starts on first use, off the test thread, and records each path it serves so tests can
 * count loads and hold slow ones. Lookup runs the lookup server as a separate mono process and
 * returns once that server is listening.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Gecko;
using Xunit;

namespace webbrowsertest.Tests
{
    // Form1 as the program starts it, driven as a user would: toolbar buttons, the address box and
    // the tabs, reached by reflection. Each one begins with the state a fresh start has.
    internal sealed class Browser : IDisposable
    {
        public readonly Form1 Form;

        // The window state Form1 asks for: under Xvfb no window manager maximizes the shown window.
        public readonly FormWindowState StartState;

        public Browser()
        {
            // These statics and the static Download event outlive any one Form1, so they are reset
            // before each form is built; otherwise a handler added by an earlier test would still
            // be called.
            Form1.UserID = 0;
            Form1.UserTab = 0;
            Form1.UserVk = 0;
            // Clears the event's backing field, which has the event's name, removing every
            // subscriber at once.
            typeof(LauncherDialog).GetField("Download", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // WebClient posts its async completion to the synchronization context current when the
            // call starts. With this context, GeckoWebBrowser's DownloadDataCompleted handlers run
            // on this thread when Application.DoEvents pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            Form = new Form1();
            // Read before Show, so it records what Form1 set rather than what the shown window
            // becomes.
            StartState = Form.WindowState;
            Form.Show();
            Application.DoEvents();
        }

        public T Get<T>(string field)
        {
            // Throws NullReferenceException if Form1 has no private instance field by that name,
            // and InvalidCastException if the field's type doesn't match T.
            return (T)typeof(Form1).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
        }

        public TabControl Tabs { get { return Get<TabControl>("tabControl1"); } }

        public ToolStripComboBox Address { get { return Get<ToolStripComboBox>("toolStripComboBox1"); } }

        /// <summary>
        /// Assumes the browser is the first control on the selected tab; with no tab, SelectedTab
        /// is null and this throws.
        /// </summary>
        public GeckoWebBrowser Page { get { return (GeckoWebBrowser)Tabs.SelectedTab.Controls[0]; } }

        public void Click(string button)
        {
            Get<ToolStripButton>(button).PerformClick();
        }

        public void Enter(string text)
        {
            Address.Text = text;
            // Calls the private KeyDown handler directly with Return, as pressing Enter in the box
            // would, with no need for keyboard focus.
            typeof(Form1).GetMethod("toolStripComboBox1_KeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Form, new object[] { Address, new KeyEventArgs(Keys.Return) });
        }

        // A new tab, then the address put in it by the address box and Refresh.
        public void Open(string path)
        {
            Click("toolStripButton5");
            Load(path);
        }

        public void Load(string path)
        {
            Address.Text = Pages.Root + path;
            Click("toolStripButton4");
            // Succeeds once the window title starts with the page's title, for example "Page
            // first" for path "first". A path that is not served as a page, such as file.bin,
            // never matches and fails after 15 seconds.
            WaitFor(() => Form.Text.StartsWith("Page " + path));
        }

        public static void MouseClick(Control control, int x, int y)
        {
            // Calls the protected OnMouseClick, which raises MouseClick, so the handlers
            // GeckoWebBrowser attaches run without a real mouse event.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        public static IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each child comes before its own descendants.
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
        }

        // Answers the next modal dialog from a timer that ticks inside its message loop.
        public static void OnDialog(Action<Form> answer)
        {
            // ShowDialog runs its own message loop, which still dispatches timer ticks, so this
            // fires while the test is blocked inside the call that opened the dialog. The timer
            // keeps ticking until some modal form is open.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Modal);
                if (dialog != null)
                {
                    // Disposed before answering, so no later tick answers this dialog again or a
                    // later one.
                    timer.Dispose();
                    answer(dialog);
                }
            };
            timer.Start();
        }

        public static void WaitFor(Func<bool> done)
        {
            // After 15 seconds the assertion fails the test. DoEvents between checks lets posted
            // download completions and dialog timers run.
            DateTime until = DateTime.Now.AddSeconds(15);
            while (!done())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static void Pump(int milliseconds)
        {
            // Runs the message loop for a fixed time with no condition, for checking that
            // something has not happened once late completions have had time to arrive.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            Form.Dispose();
        }
    }

    // The tests' pages on 127.0.0.1: /<name> is a page titled "Page <name>" with a link that opens
    // /second in a new window and a text field; /file.bin is a file; /slow... waits for Release.
    internal static class Pages
    {
        public static readonly string Root = "http://127.0.0.1:8091/";
        public static readonly byte[] File = { 1, 2, 3, 0, 255 };
        /// <summary>
        /// Starts unset. A /slow... request blocks its serving thread until Set is called or 15
        /// seconds pass, so tests call Reset before requesting one.
        /// </summary>
        public static readonly ManualResetEvent Release = new ManualResetEvent(false);
        /// <summary>
        /// Each path served, without slashes, in arrival order. Serve runs off the test thread, so
        /// every access locks the list.
        /// </summary>
        public static readonly List<string> Requested = new List<string>();
        private static readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// Runs before any member of Pages is first used, which starts the listener on port 8091.
        /// </summary>
        static Pages()
        {
            listener.Prefixes.Add(Root);
            listener.Start();
            listener.BeginGetContext(Serve, null);
        }

        private static void Serve(IAsyncResult result)
        {
            HttpListenerContext context = listener.EndGetContext(result);
            // Accepts the next request before handling this one, so a held /slow request does not
            // stop other pages being served.
            listener.BeginGetContext(Serve, null);
            string name = context.Request.Url.AbsolutePath.Trim('/');
            lock (Requested)
            {
                Requested.Add(name);
            }
            // The request is recorded before it blocks, so a test can wait on Count to know it has
            // arrived and is being held.
            if (name.StartsWith("slow"))
            {
                Release.WaitOne(15000);
            }
            // Only file.bin is sent as application/octet-stream. Any other path gets HTML titled
            // "Page <name>", for example "Page first" for /first, with one target="_blank" link to
            // /second and one empty text field.
            byte[] body = File;
            context.Response.ContentType = "application/octet-stream";
            if (name != "file.bin")
            {
                body = Encoding.UTF8.GetBytes("<html><head><title>Page " + name + "</title></head><body><p>Text of " + name +
                    "</p><a href=\"/second\" target=\"_blank\">Open second</a><input type=\"text\" value=\"\"></body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        public static int Count(string name)
        {
            lock (Requested)
            {
                return Requested.Count(requested => requested == name);
            }
        }
    }

    // The Safe Browsing lookup stand-in, on the port that the tests' App.config names.
    internal sealed class Lookup : IDisposable
    {
        private readonly Process process;

        public Lookup()
        {
            // Standard output is redirected so the server's start-up line can be read.
            process = Process.Start(new ProcessStartInfo("mono", "SafeBrowsing.exe http://127.0.0.1:8090/")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The server writes this line only after its listener has started, so the read blocks
            // until lookups can be answered.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            // Waits for the process to exit, so the port is free before the next Lookup starts.
            process.WaitForExit();
        }
    }
}
