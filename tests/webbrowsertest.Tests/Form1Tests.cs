/*
 * One xUnit fact per browser feature. Each builds a fresh Browser and drives Form1 through toolbar
 * buttons named by field: as the tests use them, toolStripButton1 is back, 2 forward, 3 Go, 4
 * refresh, 5 new tab, 6 keyboard, 7 stop and 8 home. Pages serves the test pages on port 8091, and
 * the tests that create a Lookup also run the lookup server. Waits poll through WaitFor, and a
 * dialog is answered by an OnDialog handler registered before the action that opens it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Gecko;
using Xunit;

namespace webbrowsertest.Tests
{
    // What the browser offers a user, one test each, through Form1 as the program joins it.
    public class Form1Tests
    {
        [Fact]
        public void Start_ShowsTheMaximizedWindowWithItsToolbarAndNoTabs()
        {
            using (var browser = new Browser())
            {
                Assert.Equal(FormWindowState.Maximized, browser.StartState);
                Assert.True(browser.Form.Visible);
                // A page's title is added to the window title as "Page first - ...", so with no
                // page shown the title has no " - ".
                Assert.DoesNotContain(" - ", browser.Form.Text);
                Assert.NotNull(browser.Get<GeckoWebBrowser>("webBrowser1"));
                var items = browser.Get<ToolStrip>("toolStrip1").Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();
                // The third item has empty text, and the keyboard button's text is its own field
                // name.
                Assert.Equal(new[] { "Back", "Forward", "", "Go", "Refresh", "Stop", "Home", "New Tab", "toolStripButton6" }, items);
                Assert.False(browser.Tabs.Visible);
                Assert.Equal(0, browser.Tabs.TabCount);
            }
        }

        [Fact]
        public void EncryptThenDecrypt_GivesTheTextBack()
        {
            using (var browser = new Browser())
            {
                // A round trip gives the text back, and the empty string maps to itself in both
                // directions.
                Assert.Equal("Hello, world", browser.Form.Decrypt(browser.Form.encrypt("Hello, world")));
                Assert.Equal("", browser.Form.encrypt(""));
                Assert.Equal("", browser.Form.Decrypt(""));
            }
        }

        [Fact]
        public void EnterAnAddress_OpensThePageInATab()
        {
            using (new Lookup())
            using (var browser = new Browser())
            {
                browser.Enter("127.0.0.1:8091/first");
                Browser.WaitFor(() => browser.Form.Text.StartsWith("Page first - "));
                Assert.True(browser.Tabs.Visible);
                Assert.Equal("Page first", browser.Tabs.SelectedTab.Text);
                Assert.Equal(Pages.Root + "first", browser.Address.Text);
            }
        }

        [Fact]
        public void EnterAListedAddress_ShowsTheMessageAndOpensNothing()
        {
            using (new Lookup())
            using (var browser = new Browser())
            {
                string[] shown = null;
                // Registered before Enter because the dialog is modal: Enter does not return until
                // this handler closes it, so shown is already filled when the assertions run.
                Browser.OnDialog(dialog =>
                {
                    // Collects every private string field of the dialog; the blocked message must
                    // be one of them.
                    shown = dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Select(field => field.GetValue(dialog)).OfType<string>().ToArray();
                    dialog.Close();
                });
                // The lookup server answers 200 "malware" only for hosts listed in its
                // blocklist.txt, so this test needs malware.example.test to be listed there.
                browser.Enter("malware.example.test");
                Assert.Contains("This site is Blocked by Administration", shown);
                Assert.Equal(0, browser.Tabs.TabCount);
            }
        }

        [Fact]
        public void Download_SavesTheServedBytesToTheChosenFile()
        {
            using (var browser = new Browser())
            {
                // A unique temporary name, so runs never find a file left by an earlier one.
                string target = Path.Combine(Path.GetTempPath(), "browser-download-" + Guid.NewGuid().ToString("N"));
                string offered = null;
                Browser.OnDialog(dialog =>
                {
                    // The file name box is found by its .bin suffix. Its offered name is recorded,
                    // then replaced with the temporary path before Save is clicked.
                    Control name = Browser.All(dialog).First(control => control is ComboBox && control.Text.EndsWith(".bin"));
                    offered = name.Text;
                    name.Text = target;
                    Browser.All(dialog).OfType<Button>().First(button => button.Text == "Save").PerformClick();
                });
                browser.Open("first");
                browser.Address.Text = Pages.Root + "file.bin";
                // /file.bin is application/octet-stream with no Content-Disposition, so
                // GeckoWebBrowser raises the download event with the URL's last segment,
                // "file.bin", as the name.
                browser.Click("toolStripButton4");
                // Polls because the bytes are fetched and written asynchronously after Save.
                Browser.WaitFor(() => File.Exists(target) && File.ReadAllBytes(target).SequenceEqual(Pages.File));
                Assert.Equal("file.bin", offered);
                // The download does not replace the current page: the download branch returns
                // before ShowPage, so the title is unchanged.
                Assert.Equal("Page first", browser.Page.DocumentTitle);
                File.Delete(target);
            }
        }

        [Fact]
        public void EnterWords_SearchesInTheTab_AndAnAddressIsSearchedWhenTheLookupIsDown()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                browser.Enter("hello world");
                // The words go into a search URL in the same tab, with the space escaped: "hello
                // world" becomes q=hello%20world.
                Browser.WaitFor(() => browser.Page.Url.AbsoluteUri == "http://www.google.com/search?q=hello%20world");
                // The test expects this fetch to fail, so the error branch gives the page its
                // title.
                Assert.Equal("Problem loading page", browser.Page.DocumentTitle);

                browser.Enter("127.0.0.1:8091/first");
                // With no lookup server running, even an address is searched, left unescaped in
                // the query, and it loads in the existing tab rather than a new one.
                Browser.WaitFor(() => browser.Page.Url.AbsoluteUri == "http://www.google.com/search?q=127.0.0.1:8091/first");
                Assert.Equal(1, browser.Tabs.TabCount);
            }
        }

        [Fact]
        public void Go_OpensTheTypedAddressInATab()
        {
            using (new Lookup())
            using (var browser = new Browser())
            {
                browser.Address.Text = "127.0.0.1:8091/first";
                browser.Click("toolStripButton3");
                Browser.WaitFor(() => browser.Form.Text.StartsWith("Page first - "));
                Assert.Equal(1, browser.Tabs.TabCount);
                // The page Go opened is the one Form1 holds in webBrowser1.
                Assert.Same(browser.Page, browser.Get<GeckoWebBrowser>("webBrowser1"));
            }
        }

        [Fact]
        public void BackAndForward_WalkTheTabsHistory()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                browser.Load("second");
                // History is [first, second] at index 1; Back moves to index 0, and Forward below
                // returns to index 1.
                browser.Click("toolStripButton1");
                Browser.WaitFor(() => browser.Form.Text.StartsWith("Page first - "));
                browser.Click("toolStripButton2");
                Browser.WaitFor(() => browser.Form.Text.StartsWith("Page second - "));
                Assert.Equal(Pages.Root + "second", browser.Address.Text);
            }
        }

        [Fact]
        public void Refresh_LoadsTheAddressInTheBoxAgain()
        {
            using (var browser = new Browser())
            {
                browser.Open("refreshed");
                int loads = Pages.Count("refreshed");
                // The reloaded page has the same title, so clearing the window title first lets
                // the wait succeed only after the reload completes.
                browser.Form.Text = "";
                browser.Click("toolStripButton4");
                Browser.WaitFor(() => browser.Form.Text.StartsWith("Page refreshed - "));
                // Exactly one more request for the page.
                Assert.Equal(loads + 1, Pages.Count("refreshed"));
            }
        }

        [Fact]
        public void Stop_CancelsTheLoadUnderWay()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                Pages.Release.Reset();
                browser.Address.Text = Pages.Root + "slow";
                browser.Click("toolStripButton4");
                // Waits until the server holds the request, so Stop cancels a load that is under
                // way rather than one not yet sent.
                Browser.WaitFor(() => Pages.Count("slow") == 1);
                browser.Click("toolStripButton7");
                Pages.Release.Set();
                // After Release the server sends the page, so the pause gives a late completion
                // time to arrive. The unchanged title shows it was discarded.
                Browser.Pump(1000);
                Assert.Equal("Page first", browser.Page.DocumentTitle);
                Assert.StartsWith("Page first - ", browser.Form.Text);
            }
        }

        [Fact]
        public void Home_OpensATabAtTheHomePage()
        {
            using (var browser = new Browser())
            {
                browser.Click("toolStripButton8");
                Assert.Equal(1, browser.Tabs.TabCount);
                Browser.WaitFor(() => browser.Page.Url != null);
                Assert.Equal("http://www.google.com/", browser.Page.Url.AbsoluteUri);
                // The home page load is expected to fail, and the tab takes the error page's
                // title.
                Assert.Equal("Problem loading page", browser.Tabs.SelectedTab.Text);
            }
        }

        [Fact]
        public void NewTab_AddsASelectedTabAtTheHomePage()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                browser.Click("toolStripButton5");
                Assert.Equal(2, browser.Tabs.TabCount);
                // The new tab is added after the existing one and becomes the selected tab.
                Assert.Equal(1, browser.Tabs.SelectedIndex);
                Browser.WaitFor(() => browser.Page.Url != null);
                Assert.Equal("http://www.google.com/", browser.Page.Url.AbsoluteUri);
            }
        }

        [Fact]
        public void CloseMark_ClosesItsTab_AndTheLastOneHidesTheTabs()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                TabPage first = browser.Tabs.SelectedTab;
                GeckoWebBrowser firstPage = browser.Page;
                browser.Open("second");
                for (int open = 2; open > 0; open--)
                {
                    var mark = browser.Tabs.GetTabRect(0);
                    // The close mark is taken to be 180 pixels right of the first tab's left edge
                    // and 8 pixels down. The first click closes the "first" tab and the second
                    // closes the tab that remains. The dispose check holds after both clicks
                    // because the first click already disposed that tab and its browser.
                    Browser.MouseClick(browser.Tabs, mark.X + 180, mark.Y + 8);
                    Assert.Equal(open - 1, browser.Tabs.TabCount);
                    Assert.True(first.IsDisposed && firstPage.IsDisposed);
                }
                Assert.False(browser.Tabs.Visible);
                // Once no tab is left, the address box is empty and the window title has no page
                // part.
                Assert.Equal("", browser.Address.Text);
                Assert.DoesNotContain(" - ", browser.Form.Text);
            }
        }

        [Fact]
        public void SwitchingTabs_TitleAndAddressFollowTheTab_WhichLoadsInItsOwnPage()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                Pages.Release.Reset();
                browser.Address.Text = Pages.Root + "slowtab";
                browser.Click("toolStripButton4");
                // The slowtab load is held while a second tab is opened and selected, so its
                // completion arrives after tab 0 is no longer selected.
                Browser.WaitFor(() => Pages.Count("slowtab") == 1);
                browser.Open("second");
                Pages.Release.Set();
                // The completion updates tab 0's own text, not the selected tab's.
                Browser.WaitFor(() => browser.Tabs.TabPages[0].Text == "Page slowtab");
                Assert.Equal("Page second", browser.Tabs.TabPages[1].Text);

                browser.Tabs.SelectedIndex = 0;
                // Selecting tab 0 brings its title and address into the window.
                Assert.StartsWith("Page slowtab - ", browser.Form.Text);
                Assert.Equal(Pages.Root + "slowtab", browser.Address.Text);
                browser.Load("first");
                Assert.Equal("Page first", browser.Page.DocumentTitle);
                // Loading into tab 0 leaves tab 1's page unchanged.
                Assert.Equal("Page second", ((GeckoWebBrowser)browser.Tabs.TabPages[1].Controls[0]).DocumentTitle);
            }
        }

        [Fact]
        public void NewWindowLink_OpensInANewSelectedTab()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                // Each test page has exactly one link, and it targets a new window. The tab count
                // is checked right after the click, so the new tab must be added while the click
                // is handled.
                Browser.MouseClick(Browser.All(browser.Page).OfType<LinkLabel>().Single(), 1, 1);
                Assert.Equal(2, browser.Tabs.TabCount);
                Assert.Equal(1, browser.Tabs.SelectedIndex);
                Browser.WaitFor(() => browser.Page.DocumentTitle == "Page second");
            }
        }

        [Fact]
        public void OnScreenKeyboard_TypesIntoTheClickedField()
        {
            using (var browser = new Browser())
            {
                browser.Open("first");
                browser.Click("toolStripButton6");
                var keyboard = browser.Get<VirtualKeyboard>("keybrd");
                Assert.True(keyboard.Visible);
                TextBox field = Browser.All(browser.Page).OfType<TextBox>().Single();
                // Clicking the field raises DomClick with the field as target; the keys typed next
                // are expected to reach it.
                Browser.MouseClick(field, 1, 1);
                foreach (string key in new[] { "a", "Shift", "b", "Shift", "c", "Backspace" })
                {
                    // Matched case-insensitively because while shift is on the letter keys are
                    // labelled in capitals. Trace: a gives "a", Shift turns shift on, b gives
                    // "aB", Shift turns it off, c gives "aBc", and Backspace removes the c.
                    Browser.All(keyboard).OfType<Button>().First(button => button.Text.ToLower() == key.ToLower()).PerformClick();
                }
                Assert.Equal("aB", field.Text);

                browser.Click("toolStripButton6");
                // Clicking the keyboard button again keeps the same keyboard rather than creating
                // another.
                Assert.Same(keyboard, browser.Get<VirtualKeyboard>("keybrd"));
                browser.Form.WindowState = FormWindowState.Minimized;
                // Minimizing the browser is expected to minimize the keyboard as well.
                Browser.WaitFor(() => keyboard.WindowState == FormWindowState.Minimized);
            }
        }
    }
}
