// Replacement for the UtilityLibrary.Wizards control library, written for SQL Expeditor:
// only the members that the program uses.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace UtilityLibrary.Wizards
{
	/// <summary>
	/// A page that draws its own heading: HeaderImage down the left side, the image at ImageIndex
	/// of ImageList, then Title, Description and Description2.
	/// </summary>
	public class WizardWelcomePage : WizardPageBase
	{
		private string description2 = "";
		public Image HeaderImage;
		public ImageList ImageList;
		public int ImageIndex = -1;

		public string Description2
		{
			get { return this.description2; }
			set { this.description2 = value; this.Invalidate(); }
		}
		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int left = 16;
			if(this.HeaderImage != null)
			{
				e.Graphics.DrawImage(this.HeaderImage, 0, 0, this.HeaderImage.Width, this.Height);
				left += this.HeaderImage.Width;
			}
			if(this.ImageList != null && this.ImageIndex >= 0 && this.ImageIndex < this.ImageList.Images.Count)
				this.ImageList.Draw(e.Graphics, left, 16, this.ImageIndex);
			using(Font bold = new Font(this.Font.FontFamily, 12, FontStyle.Bold))
				e.Graphics.DrawString(this.Title, bold, Brushes.Black, new RectangleF(left + 40, 16, this.Width - left - 56, 48));
			e.Graphics.DrawString(this.Description, this.Font, Brushes.Black, new RectangleF(left, 72, this.Width - left - 16, 48));
			e.Graphics.DrawString(this.Description2, this.Font, Brushes.Black, new RectangleF(left, 128, this.Width - left - 16, this.Height - 144));
		}
	}
}
