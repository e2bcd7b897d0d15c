/*
 * A WebBrowser subclass that gives each instance a fresh Guid, which Helper uses as the key for
 * that browser's recorded navigation.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace weber.Base
{
    [ToolboxBitmap(typeof(WebBrowser))]
    [ToolboxItem(true)]
    public class BaseWebBrowser : WebBrowser
    {
        public Guid BrowserId { get; private set; }

        public BaseWebBrowser()
        {
            InitializeComponent();
            BrowserId = Guid.NewGuid();
        }

        private void InitializeComponent()
        {
        }
    }
}
