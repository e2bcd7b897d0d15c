/*
 * Hosts the browser window: a menu, a navigation toolbar, a status bar and a tab control whose
 * page is created on load and held in CurrentTabPage, which every toolbar action targets. Each
 * browser's Navigating event records the target with Helper so the proxy lets that domain through.
 * DocumentCompleted, or arrival at the navcancl.htm cancel page, removes it again and refreshes
 * the URL box, tab title, cursor and status.
 */
using Fiddler;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using weber.Base;

namespace weber
{
    public class MainForm : Form
    {
        /// <summary>
        /// Tab captions are padded or cut to exactly this many characters.
        /// </summary>
        private const int TabPageTitleLength = 25;
        private MenuStrip MainMenu;
        private ToolStrip Toolbar;
        private StatusStrip MainStatus;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuEdit;
        private ToolStripMenuItem mnuFavorites;
        private ToolStripMenuItem mnuSettings;
        private ToolStripButton btnBack;
        private ToolStripMenuItem mnuHelp;
        private ToolStripMenuItem mnuView;
        private ToolStripButton btnForward;
        private ToolStripTextBox txtUrl;
        private ToolStripButton btnRefresh;
        private ToolStripButton btnStop;
        private BaseTabControl MainTab;
        private ToolStripStatusLabel lblStatus;
        private IContainer components = null;
        /// <summary>
        /// Set only by AddTabPageToTab; it is null until MainForm_Load runs, and the toolbar and
        /// browser handlers read it.
        /// </summary>
        private BaseTabPage CurrentTabPage { get; set; }

        public MainForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(MainForm));
            this.MainMenu = new MenuStrip();
            this.mnuFile = new ToolStripMenuItem();
            this.mnuEdit = new ToolStripMenuItem();
            this.mnuView = new ToolStripMenuItem();
            this.mnuFavorites = new ToolStripMenuItem();
            this.mnuSettings = new ToolStripMenuItem();
            this.mnuHelp = new ToolStripMenuItem();
            this.Toolbar = new ToolStrip();
            this.btnBack = new ToolStripButton();
            this.btnForward = new ToolStripButton();
            this.txtUrl = new ToolStripTextBox();
            this.btnRefresh = new ToolStripButton();
            this.btnStop = new ToolStripButton();
            this.MainStatus = new StatusStrip();
            this.MainTab = new BaseTabControl();
            this.lblStatus = new ToolStripStatusLabel();
            this.MainMenu.SuspendLayout();
            this.Toolbar.SuspendLayout();
            this.MainStatus.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainMenu
            // 
            this.MainMenu.Items.AddRange(new ToolStripItem[] {
                this.mnuFile,
                this.mnuEdit,
                this.mnuView,
                this.mnuFavorites,
                this.mnuSettings,
                this.mnuHelp});
            resources.ApplyResources(this.MainMenu, "MainMenu");
            this.MainMenu.Name = "MainMenu";
            // 
            // mnuFile
            // 
            this.mnuFile.Name = "mnuFile";
            resources.ApplyResources(this.mnuFile, "mnuFile");
            // 
            // mnuEdit
            // 
            this.mnuEdit.Name = "mnuEdit";
            resources.ApplyResources(this.mnuEdit, "mnuEdit");
            // 
            // mnuView
            // 
            this.mnuView.Name = "mnuView";
            resources.ApplyResources(this.mnuView, "mnuView");
            // 
            // mnuFavorites
            // 
            this.mnuFavorites.Name = "mnuFavorites";
            resources.ApplyResources(this.mnuFavorites, "mnuFavorites");
            // 
            // mnuSettings
            // 
            this.mnuSettings.Name = "mnuSettings";
            resources.ApplyResources(this.mnuSettings, "mnuSettings");
            // 
            // mnuHelp
            // 
            this.mnuHelp.Name = "mnuHelp";
            resources.ApplyResources(this.mnuHelp, "mnuHelp");
            // 
            // Toolbar
            // 
            this.Toolbar.Items.AddRange(new ToolStripItem[] {
                this.btnBack,
                this.btnForward,
                this.txtUrl,
                this.btnRefresh,
                this.btnStop});
            resources.ApplyResources(this.Toolbar, "Toolbar");
            this.Toolbar.Name = "Toolbar";
            // 
            // btnBack
            // 
            this.btnBack.DisplayStyle = ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btnBack, "btnBack");
            this.btnBack.Name = "btnBack";
            this.btnBack.Click += new EventHandler(this.btnBack_Click);
            // 
            // btnForward
            // 
            this.btnForward.DisplayStyle = ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btnForward, "btnForward");
            this.btnForward.Name = "btnForward";
            this.btnForward.Click += new EventHandler(this.btnForward_Click);
            // 
            // txtUrl
            // 
            this.txtUrl.BackColor = SystemColors.Window;
            this.txtUrl.BorderStyle = BorderStyle.FixedSingle;
            this.txtUrl.Name = "txtUrl";
            resources.ApplyResources(this.txtUrl, "txtUrl");
            this.txtUrl.KeyPress += new KeyPressEventHandler(this.txtUrl_KeyPress);
            this.txtUrl.Click += new EventHandler(this.txtUrl_Click);
            // 
            // btnRefresh
            // 
            this.btnRefresh.DisplayStyle = ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
            // 
            // btnStop
            // 
            this.btnStop.DisplayStyle = ToolStripItemDisplayStyle.Image;
            resources.ApplyResources(this.btnStop, "btnStop");
            this.btnStop.Name = "btnStop";
            this.btnStop.Click += new EventHandler(this.btnStop_Click);
            // 
            // MainStatus
            // 
            this.MainStatus.Items.AddRange(new ToolStripItem[] {
                this.lblStatus});
            resources.ApplyResources(this.MainStatus, "MainStatus");
            this.MainStatus.Name = "MainStatus";
            // 
            // MainTab
            // 
            resources.ApplyResources(this.MainTab, "MainTab");
            this.MainTab.Name = "MainTab";
            this.MainTab.SelectedIndex = 0;
            // 
            // lblStatus
            // 
            this.lblStatus.Name = "lblStatus";
            resources.ApplyResources(this.lblStatus, "lblStatus");
            // 
            // MainForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.MainTab);
            this.Controls.Add(this.MainStatus);
            this.Controls.Add(this.Toolbar);
            this.Controls.Add(this.MainMenu);
            this.MainMenuStrip = this.MainMenu;
            this.Name = "MainForm";
            this.WindowState = FormWindowState.Maximized;
            this.FormClosing += new FormClosingEventHandler(this.MainForm_FormClosing);
            this.Load += new EventHandler(this.MainForm_Load);
            this.MainMenu.ResumeLayout(false);
            this.MainMenu.PerformLayout();
            this.Toolbar.ResumeLayout(false);
            this.Toolbar.PerformLayout();
            this.MainStatus.ResumeLayout(false);
            this.MainStatus.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // The tab must exist before GoHome, since CurrentTabPage is null until AddTabPageToTab
            // sets it.
            AddTabPageToTab();
            CurrentTabPage.Browser.GoHome();
            txtUrl.Focus();
        }

        private void AddTabPageToTab()
        {
            BaseTabPage tabPage = new BaseTabPage();
            // Setting Browser adds it to the page and makes the page its Parent, which
            // SetTabPageTitle needs.
            tabPage.Browser = GetBrowser();
            MainTab.TabPages.Add(tabPage);
            CurrentTabPage = tabPage;
            SetTabPageTitle(tabPage.Browser);
        }

        private BaseWebBrowser GetBrowser()
        {
            BaseWebBrowser browser = new BaseWebBrowser();
            // All browsers share these handlers, which tell them apart through sender.
            browser.Navigating += new WebBrowserNavigatingEventHandler(MainBrowser_Navigating);
            browser.Navigated += new WebBrowserNavigatedEventHandler(MainBrowser_Navigated);
            browser.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(MainBrowser_DocumentCompleted);
            browser.StatusTextChanged += new EventHandler(MainBrowser_StatusTextChanged);
            browser.ScriptErrorsSuppressed = true;
            return browser;
        }

        private void MainBrowser_StatusTextChanged(object sender, EventArgs e)
        {
            BaseWebBrowser browser = sender as BaseWebBrowser;
            // Only the current tab's browser may update the status bar.
            if (browser == CurrentTabPage.Browser)
            {
                lblStatus.Text = browser.StatusText;
            }
        }

        private void MainBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            BaseWebBrowser browser = sender as BaseWebBrowser;
            // Recording the target before the request goes out lets the proxy's BeforeRequest find
            // the domain key and allow the request.
            Helper.SaveRequest(browser.BrowserId, e.Url);
            SetWaitCursor(browser);
        }

        private void MainBrowser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            string navigatedUrl = e.Url.AbsoluteUri.ToLower();
            if (navigatedUrl.Contains("navcancl.htm"))
            {
                // The cancel page is treated as completion, so the entry is removed and the wait
                // cursor reset; the event args are null here.
                MainBrowser_DocumentCompleted(sender, null);
            }
        }

        private void MainBrowser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            DeleteRequestAfterEvents(sender as BaseWebBrowser);
        }

        private void DeleteRequestAfterEvents(BaseWebBrowser browser)
        {
            // Once the entry is gone, later requests from this process to that domain are aborted
            // unless another browser's entry shares the key.
            Helper.DeleteRequest(browser.BrowserId);
            txtUrl.Text = browser.Url.AbsoluteUri;
            SetTabPageTitle(browser);
            SetDefaultCursor(browser);
            lblStatus.Text = string.Empty;
        }

        private void SetTabPageTitle(BaseWebBrowser browser)
        {
            // Example: a 5-character title gets 20 spaces to reach 25 characters, and a title of
            // 25 or more keeps its first 22 characters plus three dots, also 25. The full title
            // stays in the tooltip.
            BaseTabPage tabPage = browser.Parent as BaseTabPage;
            string title = browser.DocumentTitle.Trim();
            tabPage.ToolTipText = title;
            StringBuilder builder = new StringBuilder();
            if (title.Length >= TabPageTitleLength)
            {
                builder.Append(title.Substring(0, TabPageTitleLength - 3));
                builder.Append("...");
                tabPage.Text = builder.ToString();
            }
            else
            {
                builder.Append(title);
                builder.Append(new string(' ', TabPageTitleLength - title.Length));
                tabPage.Text = builder.ToString();
            }
        }

        private void btnBack_Click(object sender, EventArgs e)
        {
            CurrentTabPage.Browser.GoBack();
        }

        private void txtUrl_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                // Whitespace-only input is ignored; any other text is trimmed and navigated as
                // typed.
                if (!string.IsNullOrWhiteSpace(txtUrl.Text))
                {
                    CurrentTabPage.Browser.Navigate(txtUrl.Text.Trim());
                }
            }
        }

        private void btnStop_Click(object sender, EventArgs e)
        {
            CurrentTabPage.Browser.Stop();
        }

        private void btnForward_Click(object sender, EventArgs e)
        {
            CurrentTabPage.Browser.GoForward();
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            CurrentTabPage.Browser.Refresh(WebBrowserRefreshOption.Completely);
        }

        private void txtUrl_Click(object sender, EventArgs e)
        {
            // The first click selects the whole URL; a click while text is already selected leaves
            // the selection as it is.
            ToolStripTextBox txtUrl = sender as ToolStripTextBox;
            if (txtUrl.SelectionLength == 0)
            {
                txtUrl.Select(0, txtUrl.Text.Length);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Detaches the system proxy and clears the WinINET cache before the window closes.
            Helper.AppCleanup();
        }

        private void SetWaitCursor(BaseWebBrowser browser)
        {
            // Only the form, the tab control and the tab page get the wait cursor; the menu and
            // toolbar keep the default cursor.
            this.Cursor = Cursors.WaitCursor;
            MainTab.Cursor = Cursors.WaitCursor;
            CurrentTabPage.Cursor = Cursors.WaitCursor;
            MainMenu.Cursor = Cursors.Default;
            Toolbar.Cursor = Cursors.Default;
        }

        private void SetDefaultCursor(BaseWebBrowser browser)
        {
            // Resets the cursors set by SetWaitCursor; the menu and toolbar were never changed.
            this.Cursor = Cursors.Default;
            MainTab.Cursor = Cursors.Default;
            CurrentTabPage.Cursor = Cursors.Default;
        }
    }
}
