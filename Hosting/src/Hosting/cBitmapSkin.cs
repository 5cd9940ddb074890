/*
 * Sizes a form or a button to a bitmap, shows the bitmap as its background and clips the control
 * to a region from CalculateControlGraphicsPath; other control types are only resized.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Hosting
{
	/// <summary>
	/// BitmapSkin の概要の説明です。
	/// </summary>
	class cBitmapSkin
	{
		// formの全体スキン
		public static void CreateControlRegion(Control ctl, Bitmap bmp)
		{
			if (null == ctl || null == bmp)
			{
				return;
			}

			ctl.Width = bmp.Width;
			ctl.Height = bmp.Height;
			if (ctl is Form)
			{
				Form f = (Form)ctl;

				f.Width += 15;
				f.Height += 35;
				f.FormBorderStyle = FormBorderStyle.None;
				f.BackgroundImage = bmp;
				GraphicsPath gp = CalculateControlGraphicsPath(bmp);
				f.Region = new System.Drawing.Region(gp);
			}
			else if (ctl is Button)
			{
				Button b = (Button)ctl;

				b.Text = "";
				b.BackgroundImage = bmp;
				GraphicsPath gp = CalculateControlGraphicsPath(bmp);
				b.Region = new System.Drawing.Region(gp);
			}
		}

		private static GraphicsPath CalculateControlGraphicsPath(Bitmap bmp)
		{
			GraphicsPath gp = new GraphicsPath();
			// The region is the bitmap's whole rectangle, so every pixel of the image stays
			// visible.
			gp.AddRectangle(new Rectangle(0, 0, bmp.Width, bmp.Height));
			return gp;
		}
	}
}
