/*
 * Form subclass that enables double-buffered user painting, handled entirely in WM_PAINT, to
 * reduce flicker.
 */
using System.Windows.Forms;

public class IndicatorForm : Form
{
	public IndicatorForm()
	{
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
		UpdateStyles();
	}
}
