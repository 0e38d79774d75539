/*
 * Runs a tabbed web browser on Gecko controls: toolbar buttons and the address box read the typed
 * text, check connectivity, optionally query a lookup URL from the app settings, and then navigate
 * the browser held in webBrowser1 inside a tab page. webBrowser1 is shared state that is
 * reassigned when a tab is created, a popup opens or the selection changes, so most handlers act
 * on whichever browser was set last. Clicks inside any page record the clicked element, and
 * on-screen keyboard input is replayed into it as DOM key events. Gecko must be initialised in the
 * constructor before any browser control is created, and Form1_Load hooks Gecko's download prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net.NetworkInformation;
using System.Net;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using Gecko;
using Gecko.Events;
using Gecko.DOM;

namespace webbrowsertest
{
    public partial class Form1 : Form
    {
        private object thisLock = new Object();
        /// <summary>
        /// Static navigation flag shared by all Form1 instances. While it is 0, the Go and Enter
        /// handlers replace the last tab with a fresh page instead of reusing the selected tab;
        /// most navigation sets it to 1, and Home resets it to 0 once no tabs remain.
        /// </summary>
        public static int UserID;

        /// <summary>
        /// Index of the tab selected when New Tab or a popup created a page. DocumentCompleted
        /// checks it: when it is zero or more, the caption goes on the loading browser's own parent
        /// page rather than on the selected tab.
        /// </summary>
        public static int UserTab;

        /// <summary>
        /// Set to 0 by the address box, Refresh and New Tab, and set to 1 when Enter handling fails
        /// with a null-reference message.
        /// </summary>
        public static int UserVk;

        /// <summary>
        /// On-screen keyboard window. It stays null until the keyboard button is first pressed, and
        /// its InputChanged event drives HandleInputChanged.
        /// </summary>
        private VirtualKeyboard keybrd;

        /// <summary>
        /// The browser that the toolbar acts on. The one made in the constructor sits in no tab
        /// until the Go or Enter handlers add it to a tab page.
        /// </summary>
        private GeckoWebBrowser webBrowser1;

        /// <summary>
        /// DOM element last clicked in any page; synthetic key events are dispatched to it. It is
        /// null until the first click and is cleared when its tab closes.
        /// </summary>
        private DomEventTarget vkbdTarget;

        /// <summary>
        /// Browser whose document creates the synthetic keyboard events. It is set by DomClick and
        /// by popup handling, and cleared together with vkbdTarget.
        /// </summary>
        private  GeckoWebBrowser refBrowser;

        /// <summary>
        /// Win32 call that reports whether the system has an internet connection; the Description
        /// flags it returns are ignored.
        /// </summary>
        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(out int Description, int ReservedValue);
        public static bool IsConnectedToInternet()
        {
            int Desc;
            return InternetGetConnectedState(out Desc, 0);
        }
        /// <summary>
        /// The order of steps matters: the designer controls come first, then Gecko is initialised
        /// from the folder beside the executable, and only then can a GeckoWebBrowser be
        /// constructed.
        /// </summary>
        public Form1()
        {
            try
            {
                InitializeComponent();

                // These limits cover the whole form (900 high), while the designer caps the tab
                // control at 700 high.
                MaximumSize = new Size(1492, 900);
                MinimumSize = new Size(700, 900);
                tabControl1.Size = this.Size;
                WindowState = FormWindowState.Maximized;
                Gecko.Xpcom.Initialize(Application.StartupPath + "\\xulrunner-29.0.en-US.win32\\xulrunner");


                webBrowser1 = new GeckoWebBrowser();
                webBrowser1.DomClick += new EventHandler<DomMouseEventArgs>(WebBrowser_DomClick);
                // CreateWindow is routed to WebBrowser_NewWindow, so pages that open windows get a
                // new tab instead.
                webBrowser1.CreateWindow += new EventHandler<GeckoCreateWindowEventArgs>(WebBrowser_NewWindow);
                vkbdTarget = null;

            }
            catch (Exception et)
            {
                // The message is shown to the user, then the exception is rethrown so the form is
                // not constructed half-initialised.
                MessageBox.Show(et.Message);
                throw;
            }
        }

        /// <summary>
        /// Handles Gecko's download prompt, which is hooked in Form1_Load. It asks for a
        /// destination, registers the transfer with the download manager, and starts a persist save
        /// from the source URL to the chosen file, with the download object receiving progress.
        /// Cancelling the dialog does nothing.
        /// </summary>
        private void LauncherDialog_Download(object sender, LauncherDialogEvent e)
        {
            nsILocalFile tempFile = Xpcom.CreateInstance<nsILocalFile>("@mozilla.org/file/local;1");
            using (var p = new nsAString(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "temp.tmp")))
                tempFile.InitWithPath(p);

            SaveFileDialog sfd2 = new SaveFileDialog();
            {
                sfd2.Filter = "All files (*.*)|*.*";
                sfd2.FilterIndex = 2;
                sfd2.RestoreDirectory = true;
                // Gecko's suggested file name is used as the default choice.
                sfd2.FileName = e.Filename;

                if (sfd2.ShowDialog() == DialogResult.OK)
                {
                    Stream fileStream;
                    if ((fileStream = sfd2.OpenFile()) != null)
                    {
                        var source = IOService.CreateNsIUri(e.Url);
                        var target = IOService.CreateNsIUri(new Uri(sfd2.FileName).AbsoluteUri);
                        var displayName = new nsAString(Path.GetFileName(sfd2.FileName));
                        var persist = Xpcom.CreateInstance<nsIWebBrowserPersist>("@mozilla.org/embedding/browser/nsWebBrowserPersist;1");
                        nsIDownloadManager manager = Xpcom.CreateInstance<nsIDownloadManager>("@mozilla.org/download-manager;1");
                        // The persist object is passed as the cancelable, so cancelling the
                        // download in the manager cancels the save.
                        nsIDownload dl = manager.AddDownload(
                            0, source, target, displayName,
                            e.Mime, 0, null, (nsICancelable)persist, false);
                        // The save starts only if the manager returned a download to report
                        // progress to.
                        if (dl != null)
                        {
                            persist.SetPersistFlagsAttribute(16418u);

                            persist.SetProgressListenerAttribute((nsIWebProgressListener)dl);
                            persist.SaveURI(source, null, null, null, null, (nsISupports)target, null);
                        }
                        fileStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Records the clicked element and its browser for any click, not just clicks on input
        /// fields, so the keyboard always types into the last thing clicked.
        /// </summary>
        private void WebBrowser_DomClick(object sender, DomMouseEventArgs e)
        {
            vkbdTarget = e.Target;
            refBrowser = (GeckoWebBrowser) sender;
        }

        /// <summary>
        /// Cancels Gecko's own window creation and opens the requested URI in a new tab with a
        /// fresh browser. That browser gets the same click, popup and load handlers, so popups
        /// opened from popups also become tabs. It becomes both the current browser and the
        /// keyboard's reference browser.
        /// </summary>
        private void WebBrowser_NewWindow(object sender, GeckoCreateWindowEventArgs e)
        {
            e.Cancel = true;

            GeckoWebBrowser gb = new GeckoWebBrowser();
            refBrowser = gb;
            gb.Dock = DockStyle.Fill;
            // Forces the native control to exist before Navigate is called on it.
            gb.CreateControl();

            TabPage newTab = new TabPage("New WebBrowser");
            tabControl1.TabPages.Add(newTab);
            newTab.Controls.Add(gb);
            gb.Navigate(e.Uri);

            gb.DomClick += new EventHandler<DomMouseEventArgs>(WebBrowser_DomClick);
            gb.CreateWindow += new EventHandler<GeckoCreateWindowEventArgs>(WebBrowser_NewWindow);
            gb.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
            webBrowser1 = gb;

            tabControl1.SelectedTab = newTab;
            // Makes DocumentCompleted caption this tab through the browser's parent page.
            UserTab = tabControl1.SelectedIndex;
        }

        /// <summary>
        /// Runs on each key press of the on-screen keyboard. One KeyboardEvent is created from
        /// refBrowser's document and dispatched three times to vkbdTarget, re-initialised in turn
        /// as keydown, keypress and keyup. It returns early if nothing has been clicked yet.
        /// </summary>
        public void HandleInputChanged(object sender, EventArgs e)
        {
            nsIDOMKeyEvent keyEvent;
            if (vkbdTarget == null) return;
            if (refBrowser == null) return;

            var domEvent = refBrowser.Document.CreateEvent("KeyboardEvent");
            keyEvent = (nsIDOMKeyEvent)domEvent.DomEvent;

            // keyCode on keypress stays 0 except for backspace (8). For example, 'a' (97) gives
            // keypress keyCode 0 and charCode 97, while backspace gives keyCode 8 and charCode 8.
            char KeyBuff = '\0';

            if (keybrd.InputData == 8)
            {
                KeyBuff = keybrd.InputData;
            }

            // With Shift down, the shiftKey flag is set and keydown and keyup carry the keyboard's
            // unmodified button code; otherwise they carry the typed character's code itself.
            if (keybrd.isShiftPressed() == true)
            {
                keyEvent.InitKeyEvent(new nsAString("keydown"), true, true, null, false, false, true, false, keybrd.UnModifiedButton, 0);
                vkbdTarget.DispatchEvent(domEvent);

                keyEvent.InitKeyEvent(new nsAString("keypress"), true, true, null, false, false, true, false, KeyBuff, keybrd.InputData);
                vkbdTarget.DispatchEvent(domEvent);

                keyEvent.InitKeyEvent(new nsAString("keyup"), true, true, null, false, false, true, false, keybrd.UnModifiedButton, 0);
                vkbdTarget.DispatchEvent(domEvent);
            }
            else
            {
                keyEvent.InitKeyEvent(new nsAString("keydown"), true, true, null, false, false, false, false, keybrd.InputData, 0);
                vkbdTarget.DispatchEvent(domEvent);

                keyEvent.InitKeyEvent(new nsAString("keypress"), true, true, null, false, false, false, false, KeyBuff, keybrd.InputData);
                vkbdTarget.DispatchEvent(domEvent);

                keyEvent.InitKeyEvent(new nsAString("keyup"), true, true, null, false, false, false, false, keybrd.InputData, 0);
                vkbdTarget.DispatchEvent(domEvent);
            }
        }
        /// <summary>
        /// Back: the selected tab's first control is taken as its browser. With no selected tab the
        /// cast line throws, and the empty catch ignores it.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            try
            {
                GeckoWebBrowser browser = (GeckoWebBrowser)this.tabControl1.SelectedTab.Controls[0];
                browser.GoBack(); UserID = 1;
            }
            catch (Exception)
            {
            }
        }

        private void toolStripButton2_Click(object sender, EventArgs e)
        {
            try
            {
                GeckoWebBrowser browser = (GeckoWebBrowser)this.tabControl1.SelectedTab.Controls[0];
                browser.GoForward();
                UserID = 1;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Go button. It works only when both the wininet check and the .NET network check succeed;
        /// otherwise the tabs are hidden. An empty box re-navigates the current browser with no tab
        /// changes. Text with no dot is searched. Text with a dot is checked against the lookup
        /// service and then opened: in a replacement tab while UserID is 0, or in the selected tab
        /// otherwise.
        /// </summary>
        private void toolStripButton3_Click_1(object sender, EventArgs e)
        {

            bool result = IsConnectedToInternet();
            if (result == true)
            {
                bool reslt1 = NetworkInterface.GetIsNetworkAvailable();
                if (reslt1 == true)
                {
                    tabControl1.Visible = true;


                    // Parents the browser to the form first; adding it to a tab page later
                    // re-parents it.
                    webBrowser1.Parent = this.tabControl1.Parent;

                    string browserURL = toolStripComboBox1.Text;
                    string browserURLSearch = browserURL;

                    if (toolStripComboBox1.Text.Length != 0)
                    {
                        try
                        {
                            if (!browserURL.Contains("http") && !browserURL.Contains("https"))
                            {
                                browserURL = "http://" + browserURL;
                            }
                            if (!browserURL.Contains(".com") && !(browserURL.Contains(".")))
                            {
                                browserURL = browserURLSearch;

                                int countTabs = this.tabControl1.TabPages.Count;


                                webBrowser1.Name = "Page" + countTabs;
                                webBrowser1.Dock = DockStyle.Fill;
                                webBrowser1.Navigate("http://www.google.com/search?q=" + browserURLSearch);
                                // With no selected tab, SelectedTab is null here, so the exception
                                // sends control to the catch block, which builds a tab and
                                // searches there.
                                this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                                UserID = 1;
                                webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
                            }
                            else
                            {
                                if (browserURL.EndsWith("/"))
                                {
                                    browserURL = browserURL.Substring(0, browserURL.Length - 1);
                                }
                                // The escaped address is appended to the configured lookup URL. A
                                // missing setting leaves url null, and the request then fails into
                                // the catch block.
                                string url = System.Configuration.ConfigurationManager.AppSettings["SafeBrowsingLookup"];
                                url += Uri.EscapeDataString(browserURL);
                                var req = (HttpWebRequest)WebRequest.Create(url);
                                // GetResponse throws for error statuses such as 404, so those
                                // answers reach the catch block, which searches the raw text
                                // instead of opening it.
                                var resp = (HttpWebResponse)req.GetResponse();

                                // A 200 answer means the address is listed. The selected tab is
                                // disposed, which also removes it from the tab control.
                                if (resp.StatusCode == HttpStatusCode.OK)
                                {
                                    MessageBox.Show("This site is Blocked by Administration");
                                    webBrowser1.Document.Cookie = null;
                                    this.tabControl1.SelectedTab.Dispose();
                                    if (tabControl1.TabPages.Count <= 0)
                                    {
                                        toolStripComboBox1.Text = "";
                                        Text = "Max Safe Browser";
                                        tabControl1.Visible = false;
                                    }
                                    resp.Close();
                                }
                                else
                                {
                                    resp.Close();
                                    // With UserID 0, any existing last tab is removed first, so
                                    // the fresh page is named Page0 and is the only tab the
                                    // handler adds.
                                    if (UserID == 0)
                                    {
                                        TabPage newtab = new TabPage();
                                        int countTabs = this.tabControl1.TabPages.Count;
                                        if (countTabs > 0)
                                        {
                                            tabControl1.TabPages.RemoveAt(tabControl1.TabPages.Count - 1);
                                            countTabs = 0;
                                        }
                                        webBrowser1.Name = "Page" + countTabs;
                                        webBrowser1.Dock = DockStyle.Fill;
                                        webBrowser1.Navigate(browserURL);
                                        newtab.Controls.Add(webBrowser1);
                                        tabControl1.TabPages.Add(newtab);
                                        this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                                        UserID = 1;
                                    }
                                    else
                                    {
                                        webBrowser1.Name = "Page" + this.tabControl1.TabPages.Count;
                                        webBrowser1.Dock = DockStyle.Fill;
                                        webBrowser1.Navigate(browserURL);
                                        this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                                    }
                                    // Each load then updates the window title, tab caption and
                                    // address box through webBrowser1_DocumentCompleted.
                                    webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
                                }
                            }
                        }
                        catch (Exception)
                        {

                            // Fallback for any failure above: replace the last tab with a new one
                            // and search for the text exactly as typed.
                            TabPage newtab = new TabPage();
                            int countTabs = this.tabControl1.TabPages.Count;
                            if (countTabs > 0)
                            {
                                tabControl1.TabPages.RemoveAt(tabControl1.TabPages.Count - 1);
                                countTabs = 0;
                            }
                            webBrowser1.Name = "Page" + countTabs;
                            webBrowser1.Dock = DockStyle.Fill;
                            webBrowser1.Navigate("http://www.google.com/search?q=" + browserURLSearch);
                            newtab.Controls.Add(webBrowser1);
                            tabControl1.TabPages.Add(newtab);
                            this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                            UserID = 1;

                            webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
                        }
                    }
                    else
                    {
                        // An empty address navigates the current browser to the empty string,
                        // without touching the tab set or the lookup.
                        int countTabs = this.tabControl1.TabPages.Count;
                        webBrowser1.Name = "Page" + countTabs;
                        webBrowser1.Dock = DockStyle.Fill;
                        webBrowser1.Navigate(toolStripComboBox1.Text);
                        UserID = 1;

                        webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);

                    }
                }
                else
                {
                    tabControl1.Visible = false;
                }
            }
            else
            {
                tabControl1.Visible = false;
            }
        }

        /// <summary>
        /// After a page loads, this shows the page title in the window and on its tab, fixes tab
        /// size, and puts the final URL in the address box. Any failure hides the tab control. For
        /// example, a title of "Docs" gives the window title "Docs - Max Safe Browser".
        /// </summary>
        private void webBrowser1_DocumentCompleted(object sender, EventArgs e)
        {
            try
            {
                GeckoWebBrowser browser = (GeckoWebBrowser)sender;
                if (this.tabControl1.TabPages.Count <= 0)
                {
                    Text = "Max Safe Browser";
                    tabControl1.Visible = false;
                }
                
                toolStripComboBox1.Text = "";

                Text = browser.DocumentTitle + " - Max Safe Browser";
                tabControl1.SelectedTab.ForeColor = System.Drawing.Color.Violet;
                try
                {
                    // The caption goes on the browser's own page, which may not be the selected
                    // tab. If that browser has no parent, the catch labels the selected tab
                    // instead.
                    if (UserTab >= 0)
                    {
                        browser.Parent.Text = browser.DocumentTitle;
                    }

                    else
                    {
                        tabControl1.TabPages[tabControl1.SelectedIndex].Text = browser.DocumentTitle;
                    }
                }
                catch(Exception)
                {
                    tabControl1.TabPages[tabControl1.SelectedIndex].Text = browser.DocumentTitle;
                }
                // The 200-pixel width fits the drawn close image at x+176, 22 wide (ends at 198),
                // and the click box in tabControl1_MouseClick.
                tabControl1.ItemSize = new Size(200, 20);
                tabControl1.SizeMode = TabSizeMode.Fixed;
                toolStripComboBox1.Text = browser.Url.ToString();
            }
            catch(Exception)
            {
                tabControl1.Visible = false;
            }
        }

        /// <summary>
        /// Refresh re-navigates the current browser to whatever is in the address box rather than
        /// reloading its page, and it does not check the lookup service.
        /// </summary>
        private void toolStripButton4_Click(object sender, EventArgs e)
        {
            try
            {
                bool result = IsConnectedToInternet();
                if (result == true)
                {
                    bool reslt1 = NetworkInterface.GetIsNetworkAvailable();
                    if (reslt1 == true)
                    {
                        UserVk = 0;
                        string browserURL = toolStripComboBox1.Text;
                        webBrowser1.Dock = DockStyle.Fill;
                        webBrowser1.Navigate(browserURL);
                        this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                    }
                    else
                    {
                        tabControl1.Visible = false;
                    }

                }
                else
                {
                    tabControl1.Visible = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// New Tab: a fresh browser opens the home page in a new, selected tab and receives the
        /// load, click and popup handlers. UserTab is set so that later loads caption this tab.
        /// </summary>
        private void toolStripButton5_Click(object sender, EventArgs e)
        {
            try
            {
                bool result = IsConnectedToInternet();
                if (result == true)
                {
                    bool reslt1 = NetworkInterface.GetIsNetworkAvailable();
                    if (reslt1 == true)
                    {
                        UserVk = 0;
                        tabControl1.Visible = true;

                        toolStripComboBox1.Text = "";
                        UserID = 1;

                        TabPage newtab = new TabPage();
                        webBrowser1 = new GeckoWebBrowser();
                        webBrowser1.Parent = this.tabControl1.Parent;

                        // This name counts one past the existing tabs; e.g. with 2 tabs it is
                        // Page3, whereas the Go handlers use the current count.
                        webBrowser1.Name = "Page" + (tabControl1.TabPages.Count + 1);
                        webBrowser1.Dock = DockStyle.Fill;
                        webBrowser1.Navigate("http://www.google.com");
                        newtab.Controls.Add(webBrowser1);
                        tabControl1.TabPages.Add(newtab);
                        tabControl1.SelectTab(newtab);
                        UserTab = tabControl1.SelectedIndex;

                        tabControl1.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabControl1_DrawItem_1);

                        webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
                        webBrowser1.DomClick += new EventHandler<DomMouseEventArgs>(WebBrowser_DomClick);
                        webBrowser1.CreateWindow += new EventHandler<GeckoCreateWindowEventArgs>(WebBrowser_NewWindow);
                    }
                    else
                    {
                        tabControl1.Visible = false;
                    }

                }
                else
                {
                    tabControl1.Visible = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stop only acts when both connectivity checks pass; otherwise the tabs are hidden.
        /// </summary>
        private void toolStripButton7_Click(object sender, EventArgs e)
        {
            try
            {
                bool result = IsConnectedToInternet();
                if (result == true)
                {
                    bool reslt1 = NetworkInterface.GetIsNetworkAvailable();
                    if (reslt1 == true)
                    {
                        GeckoWebBrowser browser = (GeckoWebBrowser)this.tabControl1.SelectedTab.Controls[0];
                        browser.Stop();
                        UserID = 1;
                    }
                    else
                    {
                        tabControl1.Visible = false;
                    }
                }
                else
                {
                    tabControl1.Visible = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Enter in the address box follows the same flow as the Go button, except that it skips
        /// the connectivity checks. Other keys only reset UserVk.
        /// </summary>
        private void toolStripComboBox1_KeyDown(object sender, KeyEventArgs e)
        {
            UserVk = 0;
            if (e.KeyCode == Keys.Return)
            {
                tabControl1.Visible = true;

                webBrowser1.Parent = this.tabControl1.Parent;

                string browserURL = toolStripComboBox1.Text;
                string browserURLSearch = browserURL;
                try
                {
                    if (!browserURL.Contains("http") && !browserURL.Contains("https"))
                    {
                        browserURL = "http://" + browserURL;
                    }
                    if (!browserURL.Contains(".com") && !(browserURL.Contains(".")))
                    {
                        browserURL = browserURLSearch;

                        int countTabs = this.tabControl1.TabPages.Count;


                        webBrowser1.Name = "Page" + countTabs;
                        webBrowser1.Dock = DockStyle.Fill;
                        webBrowser1.Navigate("http://www.google.com/search?q=" + browserURLSearch);
                        this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                        UserID = 1;
                    }
                    else
                    {
                        if (browserURL.EndsWith("/"))
                        {
                            browserURL = browserURL.Substring(0, browserURL.Length - 1);
                        }
                        string url = System.Configuration.ConfigurationManager.AppSettings["SafeBrowsingLookup"];
                        url += Uri.EscapeDataString(browserURL);
                        var req = (HttpWebRequest)WebRequest.Create(url);
                        var resp = (HttpWebResponse)req.GetResponse();

                        if (resp.StatusCode == HttpStatusCode.OK)
                        {
                            MessageBox.Show("This site is Blocked by Administration");
                            webBrowser1.Document.Cookie = null;
                            this.tabControl1.SelectedTab.Dispose();
                            if (tabControl1.TabPages.Count <= 0)
                            {
                                toolStripComboBox1.Text = "";
                                Text = "Max Safe Browser";
                                tabControl1.Visible = false;
                            }
                            resp.Close();
                        }
                        else
                        {
                            resp.Close();
                            if (UserID == 0)
                            {
                                TabPage newtab = new TabPage();
                                int countTabs = this.tabControl1.TabPages.Count;
                                if (countTabs > 0)
                                {
                                    tabControl1.TabPages.RemoveAt(tabControl1.TabPages.Count - 1);
                                    countTabs = 0;
                                }
                                webBrowser1.Name = "Page" + countTabs;
                                webBrowser1.Dock = DockStyle.Fill;
                                webBrowser1.Navigate(browserURL);
                                newtab.Controls.Add(webBrowser1);
                                tabControl1.TabPages.Add(newtab);
                                this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                                UserID = 1;
                            }
                            else
                            {
                                webBrowser1.Name = "Page" + this.tabControl1.TabPages.Count;
                                webBrowser1.Dock = DockStyle.Fill;
                                webBrowser1.Navigate(browserURL);
                                this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                            }
                        }
                    }
                    // Reached by the search and lookup paths alike, but skipped when a blocked or
                    // failed lookup throws first.
                    webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
                }
                catch (Exception et)
                {
                    string errM = et.Message;
                    // The test matches the exception's message text rather than its type. A
                    // null-reference failure only sets UserVk; other failures fall back to
                    // searching in a replacement tab.
                    if(errM.Contains("Object reference"))
                    {
                        UserVk = 1;
                    }
                    else
                    {
                        TabPage newtab = new TabPage();
                        int countTabs = this.tabControl1.TabPages.Count;
                        if (countTabs > 0)
                        {
                            tabControl1.TabPages.RemoveAt(tabControl1.TabPages.Count - 1);
                            countTabs = 0;
                        }
                        webBrowser1.Name = "Page" + countTabs;
                        webBrowser1.Dock = DockStyle.Fill;
                        webBrowser1.Navigate("http://www.google.com/search?q=" + browserURLSearch);
                        newtab.Controls.Add(webBrowser1);
                        tabControl1.TabPages.Add(newtab);
                        this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                        UserID = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Reverses encrypt: Base64-decodes the value, reads the bytes as ASCII and trims them. For
        /// example, "aGVsbG8=" gives "hello". Empty input, null input and malformed Base64 all
        /// return an empty string through the check or the catch.
        /// </summary>
        public string Decrypt(string Value)
        {
            try
            {
                if (Value.Equals(string.Empty))
                    return string.Empty;

                return Encoding.ASCII.GetString(Convert.FromBase64String(Value)).Trim();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Trims the value and Base64-encodes its UTF-8 bytes; for example, "hello" gives
        /// "aGVsbG8=". Empty or null input returns an empty string.
        /// </summary>
        public string encrypt(string Value)
        {
            try
            {
                if (Value.Equals(string.Empty))
                    return string.Empty;

                return Convert.ToBase64String(Encoding.UTF8.GetBytes(Value.Trim()));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// When the form loses focus with the network up, any open form named ConfirmDialog is
        /// closed. If there is none, the lookup yields null, and the resulting exception is
        /// ignored.
        /// </summary>
        private void Form1_Deactivate(object sender, EventArgs e)
        {
            try
            {
                bool result = NetworkInterface.GetIsNetworkAvailable();
                if (result == true)
                {
                    Application.OpenForms["ConfirmDialog"].Close();
                }
                else
                {
                    tabControl1.Visible = false;
                    return;
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Paints each owner-drawn tab: a white-to-light-gray gradient for indices 0 to 6 (later
        /// tabs get no fill), the caption in black 4 pixels down, then the close bitmap read from
        /// the startup folder on each paint. If the bitmap is missing, the caption is already drawn
        /// and the error is swallowed.
        /// </summary>
        private void tabControl1_DrawItem_1(object sender, DrawItemEventArgs e)

        {
            try
            {
                List<int> bluecolor = new List<int>() { 0, 1, 2, 3 };
                List<int> greencolor = new List<int>() { 4, 5, 6 };
                if (bluecolor.Contains(e.Index))
                {
                    LinearGradientBrush linearBrush = new LinearGradientBrush(e.Bounds, Color.White, Color.LightGray, LinearGradientMode.BackwardDiagonal);
                    e.Graphics.FillRectangle(linearBrush, e.Bounds);
                    linearBrush.Dispose();
                }
                if (greencolor.Contains(e.Index))
                {
                    LinearGradientBrush linearBrush = new LinearGradientBrush(e.Bounds, Color.White, Color.LightGray, LinearGradientMode.BackwardDiagonal);
                    e.Graphics.FillRectangle(linearBrush, e.Bounds);
                    linearBrush.Dispose();
                }
                Font fnt = e.Font;
                Brush brsh = new SolidBrush(Color.Black);
                string text = tabControl1.TabPages[e.Index].Text;
                StringFormat format = new StringFormat();
                Rectangle rect = new Rectangle(e.Bounds.X, e.Bounds.Y + 4, e.Bounds.Width, e.Bounds.Height - 4);
                e.Graphics.DrawString(text, fnt, brsh, rect, format);
                brsh.Dispose();
                format.Dispose();

                // The image is placed at x+176, y+2, 22 by 20, which lines up with the 200-wide
                // tabs and the hit box in tabControl1_MouseClick.
                using (Bitmap bit = new Bitmap(Path.Combine(Application.StartupPath, "maxsafebrowser resource", "close-tab-over02.bmp")))
                {
                    e.Graphics.DrawImage(bit, new Rectangle(e.Bounds.X + 176, e.Bounds.Y + 2, 22, 20));

                }
            }

            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Checks each tab for a click on its close mark. A tab whose rectangle starts at X,Y gets
        /// the box X+172 to X+194 by Y+2 to Y+17; a click inside it closes that tab.
        /// </summary>
        private void tabControl1_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                // click position 
                Point p = e.Location;
                // The title is refreshed from the selected tab before any close; with no selected
                // tab this throws, and the click is ignored.
                Text = this.tabControl1.SelectedTab.Text + " - Max Safe Browser";
                for (int tab = 0; tab < tabControl1.TabCount; tab++)
                {

                    Rectangle r = tabControl1.GetTabRect(tab);

                    r.Offset(172, 2);


                    r.Width = 22;

                    r.Height = 15;

                    //if both crossmark position and click position matched
                    if (r.Contains(p))
                    {
                        CloseTab(tab);
                        if (tabControl1.TabPages.Count <= 0)
                        {
                            toolStripComboBox1.Text = "";
                            Text = "Max Safe Browser";
                            tabControl1.Visible = false;
                        }
                    }
                }
            }
            catch(Exception)
            {

            }
        }

        /// <summary>
        /// Removes and disposes the tab at index i. If that tab holds the keyboard's browser, both
        /// keyboard references are cleared first, so HandleInputChanged returns early instead of
        /// touching a disposed page.
        /// </summary>
        private void CloseTab(int i)
        {
            // To check  if this is the current active browser
            // and remove its reference if it is.
            if (refBrowser == tabControl1.TabPages[i].Controls[0])
            {
                refBrowser = null;
                vkbdTarget = null;
            }
            TabPage page = tabControl1.TabPages[i];
            tabControl1.TabPages.Remove(page);
            // This only affects the page when the current browser is inside it; disposing the page
            // then disposes whatever controls remain in it.
            page.Controls.Remove(webBrowser1);
            page.Dispose();
            if (tabControl1.TabCount < 1)
            {
                tabControl1.Visible = false;
                return;
            }
            this.Text = this.tabControl1.SelectedTab.Text + " - Max Safe Browser";
        }

        /// <summary>
        /// Home: with no tabs, UserID is reset so a new browser and tab are created for the home
        /// page. Otherwise the current browser navigates home inside the selected tab.
        /// </summary>
        private void toolStripButton8_Click(object sender, EventArgs e)
        {
            try
            {
                bool result = IsConnectedToInternet();
                if (result == true)
                {
                    bool reslt1 = NetworkInterface.GetIsNetworkAvailable();
                    if (reslt1 == true)
                    {
                        tabControl1.Visible = true;
                        if (tabControl1.TabCount == 0)
                        {
                            UserID = 0;
                        }
                        if (UserID == 0)
                        {
                            TabPage newtab = new TabPage();


                            webBrowser1 = new GeckoWebBrowser();
                            webBrowser1.Parent = this.tabControl1.Parent;

                            webBrowser1.Name = "Page" + tabControl1.TabPages.Count;
                            webBrowser1.Dock = DockStyle.Fill;
                            webBrowser1.Navigate("http://www.google.com");
                            newtab.Controls.Add(webBrowser1);
                            tabControl1.TabPages.Add(newtab);
                            this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                            webBrowser1.DocumentCompleted += new EventHandler<GeckoDocumentCompletedEventArgs>(webBrowser1_DocumentCompleted);
                            webBrowser1.DomClick += new EventHandler<DomMouseEventArgs>(WebBrowser_DomClick);
                            UserID = 1;
                        }
                        else
                        {
                            webBrowser1.Name = "Page" + tabControl1.TabPages.Count;
                            webBrowser1.Dock = DockStyle.Fill;
                            webBrowser1.Navigate("http://www.google.com");
                            this.tabControl1.SelectedTab.Controls.Add(webBrowser1);
                        }

                        tabControl1.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabControl1_DrawItem_1);
                    }
                    else
                    {
                        tabControl1.Visible = false;
                    }

                }
                else
                {
                    tabControl1.Visible = false;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Makes the newly selected tab's browser the current one, so toolbar actions target it,
        /// and shows its address and caption. If the tab has no browser or URL, the catch titles
        /// the window from the previous current browser.
        /// </summary>
        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                webBrowser1 = (GeckoWebBrowser)this.tabControl1.SelectedTab.Controls[0];
                string temp = ((GeckoWebBrowser)this.tabControl1.SelectedTab.Controls[0]).Url.AbsoluteUri;
                Text = this.tabControl1.SelectedTab.Text + " - Max Safe Browser";
                toolStripComboBox1.Text = temp;
            }
            catch (Exception)
            {
                Text = webBrowser1.DocumentTitle + " - Max Safe Browser";
            }
        }

        /// <summary>
        /// Keeps a single keyboard window. If one is showing, nothing happens; a hidden one is
        /// disposed and replaced. The new keyboard stays on top, is owned by this form, and sends
        /// its input to HandleInputChanged.
        /// </summary>
        private void toolStripButton6_Click(object sender, EventArgs e)
        {
            try
            {
                if (keybrd != null)
                {
                    if (keybrd.isshown)
                    {
                        return;
                    }
                    else
                    {
                        keybrd.Dispose();
                        keybrd = null;
                    }
                }

                this.keybrd = new VirtualKeyboard();
                this.keybrd.TopMost = true;
                this.keybrd.Owner = this;
                this.keybrd.InputChanged += HandleInputChanged;
                this.keybrd.Show();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Minimises the keyboard along with the form. Before any keyboard exists, keybrd is null
        /// and the exception is ignored.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            try
            {
                if (this.WindowState == FormWindowState.Minimized)
                {
                    this.keybrd.WindowState = FormWindowState.Minimized;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// LauncherDialog.Download is a static event, so the download prompt handler is attached
        /// when the form loads rather than per browser.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            LauncherDialog.Download += new EventHandler<Gecko.LauncherDialogEvent>(LauncherDialog_Download);
        }
    }
}
