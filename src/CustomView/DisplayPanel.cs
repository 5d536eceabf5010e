using System.Windows.Forms;

namespace CustomView
{
    /// <summary>
    /// A panel with anti-flicking feature
    /// </summary>
    public class DisplayPanel : Panel
    {
        /// <summary>
        /// Initialize this panel
        /// </summary>
        public DisplayPanel()
        {
            // Painting all in WM_PAINT with a double buffer stops the background being erased
            // first, which causes the flicker.
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            BackColor = System.Drawing.Color.White;
        }
    }
}
