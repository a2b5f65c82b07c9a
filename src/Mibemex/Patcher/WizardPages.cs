using System.Drawing;
using System.Windows.Forms;

namespace Mibemex.Patcher
{
    /// <summary>
    /// The wizard's pages: a tab control whose tab headers are neither shown nor clickable, so the
    /// pages change only through Next and Previous.
    /// </summary>
    public class WizardPages : TabControl
    {
        public WizardPages()
        {
            Appearance = TabAppearance.FlatButtons;
            SizeMode = TabSizeMode.Fixed;
            ItemSize = new Size(0, 1);
        }

        public override Rectangle DisplayRectangle
        {
            get { return ClientRectangle; }
        }

        protected override void OnKeyDown(KeyEventArgs ke)
        {
            // Ctrl+Tab, Ctrl+PageUp/PageDown and, on the tabs themselves, the arrow keys would
            // change the page without Next or Previous; the pages' own controls keep their keys.
            bool changesPage = ke.Control && (ke.KeyCode == Keys.Tab || ke.KeyCode == Keys.PageUp || ke.KeyCode == Keys.PageDown);
            if (changesPage || Focused)
                ke.Handled = true;
            else
                base.OnKeyDown(ke);
        }
    }
}
