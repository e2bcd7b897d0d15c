/*
 * A TabControl subclass listed in the designer toolbox with the standard TabControl icon.
 */
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

namespace weber.Base
{
    [ToolboxBitmap(typeof(TabControl))]
    [ToolboxItem(true)]
    public class BaseTabControl : TabControl
    {
        public BaseTabControl()
        {

        }
    }
}
