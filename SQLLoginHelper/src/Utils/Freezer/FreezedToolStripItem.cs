/*
 * Wraps one ToolStripItem so the FreezedItem Enable and Disable overrides switch it on and off by
 * setting its Enabled flag.
 */
using System.Windows.Forms;

namespace SQLLoginHelper.Utils.Freezer
{
    internal sealed class FreezedToolStripItem : FreezedItem
    {
        public FreezedToolStripItem(ToolStripItem item)
        {
            Verification.CheckArgumentForNull(item, "item");
            _item = item;
        }

        public override void Enable()
        {
            _item.Enabled = true;
        }

        public override void Disable()
        {
            _item.Enabled = false;
        }

        private readonly ToolStripItem _item;
    }
}
