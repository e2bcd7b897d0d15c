/*
 * A TabPage that holds a docked browser, reachable through Browser.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace weber.Base
{
    [ToolboxBitmap(typeof(TabPage))]
    [ToolboxItem(true)]
    public class BaseTabPage : TabPage
    {
        private BaseWebBrowser _browser;

        public BaseWebBrowser Browser
        {
            get { return _browser; }
            // Docks the browser to fill the page and adds it as a child control, so the browser's
            // Parent becomes this page.
            set
            {
                _browser = value;
                _browser.Dock = DockStyle.Fill;
                this.Controls.Add(_browser);
            }
        }

        public BaseTabPage()
        {

        }
    }
}
