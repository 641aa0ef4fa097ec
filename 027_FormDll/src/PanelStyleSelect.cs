/*
 * Paints bevelled frame lines on a Panel from inside its Paint event, choosing the pattern from
 * PStyle. The tens digit picks the outer frame: 1x draws light top and left with dark bottom and
 * right, and 2x reverses the colours. When BorderWidth is positive, the units digit adds an inner
 * frame inset by about BorderWidth: 1 puts the light colour top-left and 2 puts the dark colour
 * top-left. Drawing uses only the sender's Width and Height and the event's Graphics, and nothing
 * is kept between calls.
 */
using System.Windows.Forms;

namespace FormDll
{
    /// <summary>
    /// This derives from Form, yet the painting method reads nothing from the form itself, so any
    /// instance can paint any panel.
    /// </summary>
    public class PanelStyleSelect : Form
    {
        /// <summary>
        /// The six parameters do not match PaintEventHandler, so the method cannot be attached to
        /// Panel.Paint directly; a handler must forward sender and e along with the style values. A
        /// PStyle other than 10, 11, 12, 20, 21 or 22 draws nothing.
        /// </summary>
        public void Custmer_PanelPaint(
            object sender, PaintEventArgs e, int BevelOuter,
            int BevelInner, int BorderWidth, int PStyle)
        {
            // The cast throws InvalidCastException for a non-Panel sender whatever PStyle is. A
            // null sender casts to null and then fails on p.Height in any drawing case.
            Panel p = (Panel)sender;
            switch (PStyle)
            {
                // The outer frame's right and bottom edges sit at Width-2 and Height-2, one pixel
                // in from the last column and row; on a panel 100 pixels wide the right edge is at
                // x=98.
                case 10: 
                    {
                        // Each DrawLine builds its own Pen from a SystemColors value, so the
                        // colours follow the current system colour settings at paint time.
                        var graphics = e.Graphics;
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), 0, 0, 0, p.Height - 2);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), 0, 0, p.Width - 2, 0);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - 2, p.Height - 2, 0, p.Height - 2);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - 2, p.Height - 2, p.Width - 2, 0);
                    }

                    break;
                case 11: 
                    {
                        var graphics = e.Graphics;
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), 0, 0, 0, p.Height - 2);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), 0, 0, p.Width - 2, 0);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - 2, p.Height - 2, 0, p.Height - 2);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - 2, p.Height - 2, p.Width - 2, 0);
                        // The inner frame keeps the outer colour order and runs from BorderWidth+1
                        // to Width-(BorderWidth+3). For a 100 by 50 panel with BorderWidth 4, its
                        // edges fall at x=5, x=93, y=5 and y=43. A BorderWidth of zero or less
                        // leaves only the outer frame, the same as style 10.
                        if (BorderWidth > 0)
                        {
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), BorderWidth + 1, BorderWidth + 1, BorderWidth + 1, p.Height - (BorderWidth + 3));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), BorderWidth + 1, BorderWidth + 1, p.Width - (BorderWidth + 3), BorderWidth + 1);
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - (BorderWidth + 3), p.Height - (BorderWidth + 3), BorderWidth + 1, p.Height - (BorderWidth + 3));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - (BorderWidth + 3), p.Height - (BorderWidth + 3), p.Width - (BorderWidth + 3), BorderWidth + 1);
                        }
                    }

                    break;
                case 12: 
                    {
                        var graphics = e.Graphics;
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), 0, 0, 0, p.Height - 2);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), 0, 0, p.Width - 2, 0);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - 2, p.Height - 2, 0, p.Height - 2);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - 2, p.Height - 2, p.Width - 2, 0);
                        // The inner frame swaps the colours and spans BorderWidth to
                        // Width-(BorderWidth+2). With BorderWidth 4 on a 100-wide panel it runs
                        // from x=4 to x=94, one pixel further out on each side than style 11's
                        // inner frame.
                        if (BorderWidth > 0)
                        {
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), BorderWidth, BorderWidth, BorderWidth, p.Height - (BorderWidth + 2));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), BorderWidth, BorderWidth, p.Width - (BorderWidth + 2), BorderWidth);
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - (BorderWidth + 2), p.Height - (BorderWidth + 2), BorderWidth, p.Height - (BorderWidth + 2));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - (BorderWidth + 2), p.Height - (BorderWidth + 2), p.Width - (BorderWidth + 2), BorderWidth);
                        }
                    }

                    break;
                // The dark left and top lines run the full Width and Height, while the light
                // bottom and right lines lie on the last column and row, Width-1 and Height-1.
                case 20: 
                    {
                        var graphics = e.Graphics;
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), 0, 0, 0, p.Height);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), 0, 0, p.Width, 0);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - 1, p.Height - 1, 0, p.Height - 1);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - 1, p.Height - 1, p.Width - 1, 0);
                    }

                    break;
                case 21: 
                    {
                        var graphics = e.Graphics;
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), 0, 0, 0, p.Height);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), 0, 0, p.Width, 0);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - 1, p.Height - 1, 0, p.Height - 1);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - 1, p.Height - 1, p.Width - 1, 0);
                        // The inner frame has light left and top lines at BorderWidth and dark
                        // bottom and right lines at Width-(BorderWidth+1) and
                        // Height-(BorderWidth+1). On a 100 by 50 panel with BorderWidth 4, the
                        // lines fall at x=4, x=95, y=4 and y=45.
                        if (BorderWidth > 0)
                        {
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), BorderWidth, BorderWidth, BorderWidth, p.Height - BorderWidth);
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), BorderWidth, BorderWidth, p.Width - BorderWidth, BorderWidth);
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - (BorderWidth + 1), p.Height - (BorderWidth + 1), BorderWidth, p.Height - (BorderWidth + 1));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), p.Width - (BorderWidth + 1), p.Height - (BorderWidth + 1), p.Width - (BorderWidth + 1), BorderWidth);
                        }
                    }

                    break;
                case 22: 
                    {
                        var graphics = e.Graphics;
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), 0, 0, 0, p.Height);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), 0, 0, p.Width, 0);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - 1, p.Height - 1, 0, p.Height - 1);
                        graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - 1, p.Height - 1, p.Width - 1, 0);
                        // The inner frame has dark left and top lines at BorderWidth+1 and light
                        // bottom and right lines at Width-(BorderWidth+2) and
                        // Height-(BorderWidth+2), and the light lines run back to BorderWidth.
                        // With BorderWidth 4 on a 100 by 50 panel, they fall at x=5, x=94, y=5 and
                        // y=44.
                        if (BorderWidth > 0)
                        {
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), BorderWidth + 1, BorderWidth + 1, BorderWidth + 1, p.Height - (BorderWidth + 2));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlDark), BorderWidth + 1, BorderWidth + 1, p.Width - (BorderWidth + 2), BorderWidth + 1);
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - (BorderWidth + 2), p.Height - (BorderWidth + 2), BorderWidth, p.Height - (BorderWidth + 2));
                            graphics.DrawLine(new System.Drawing.Pen(System.Drawing.SystemColors.ControlLightLight), p.Width - (BorderWidth + 2), p.Height - (BorderWidth + 2), p.Width - (BorderWidth + 2), BorderWidth);
                        }
                    }

                    break;
            }
        }
    }
}
