using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;


namespace AppScanUpdates
{
	/// <summary>
	/// EtchedLine Summary
	/// 
	/// The EtchedLine serves as a visual separator with a raised etched look.
	/// 
	/// </summary>
	
	public class EtchedLine : Control
	{
		public EtchedLine()
		{
			// set docking to top and location to 0, 0
			this.Dock = DockStyle.Top;
			this.Location = new Point(0, 0);
		}
		
		
		// renders the control on the form
		protected override void OnPaint(PaintEventArgs pe)
		{
			Graphics g = pe.Graphics;
			// use gray for the top line
			using ( Pen borderDrk = new Pen(Color.FromArgb(128,128,128)))
			{
				// Two 1-pixel lines fill the fixed 2-pixel height: gray at y = 0 and white at y =
				// 1.
				g.DrawLine(borderDrk, new Point(0, 0), new Point(this.Width, 0));
			}
			// white for the bottom line
			g.DrawLine(Pens.White, new Point(0, 1), new Point(this.Width, 1));
			// call the underlying OnPaint method (so that default painting occurs)
			base.OnPaint(pe);
		}
		
		
		
		// default sizing override
		protected override Size DefaultSize
		{
			get{ return new Size(488, 2); }
		}
		
		
		// a simple width property, so users of the control just need to call Width when the window is resized just to update the control to
		// be the width of the window automatically
		[Description("Gets/Sets the width of the line")]
		[Browsable(true)]
		[Category("Layout")]
		public int Width
		{
			get
			{
				return Size.Width;
			}
			set
			{
				// the line always has a fixed height of two pixels
				Size = new Size(value, 2);
			}
		}
	}

}
