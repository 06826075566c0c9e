namespace Foldersweb;

/// <summary>
/// A progress bar that paints its bar in ForeColor, which the system style ignores.
/// </summary>
public class CustomProgressBar : ProgressBar
{
	public CustomProgressBar()
	{
		SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		e.Graphics.Clear(System.Drawing.SystemColors.ControlLight);
		int width = Maximum > Minimum ? (int)((long)(Value - Minimum) * (ClientRectangle.Width - 2) / (Maximum - Minimum)) : 0;
		using System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(ForeColor);
		e.Graphics.FillRectangle(brush, 1, 1, width, ClientRectangle.Height - 2);
	}
}
