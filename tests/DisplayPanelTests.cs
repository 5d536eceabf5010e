/*
 * Checks that a DisplayPanel inside a form paints white behind what its Paint handlers draw, by
 * rendering it to a bitmap and sampling two pixels.
 */
using System.Drawing;
using System.Windows.Forms;
using CustomView;
using Xunit;

namespace Tests
{
    public class DisplayPanelTests
    {
        [Fact]
        public void FormPaintsOnAWhitePanel()
        {
            using (Form form = new Form())
            using (DisplayPanel panel = new DisplayPanel { Size = new Size(40, 30) })
            using (Bitmap bitmap = new Bitmap(40, 30))
            {
                panel.Paint += (sender, e) => e.Graphics.FillRectangle(Brushes.Red, 10, 10, 10, 10);
                form.Controls.Add(panel);

                panel.DrawToBitmap(bitmap, new Rectangle(0, 0, 40, 30));

                // The red square covers 10 to 19 on both axes, so (2,2) shows only the background
                // and (15,15) the square.
                Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(2, 2).ToArgb());
                Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(15, 15).ToArgb());
            }
        }
    }
}
