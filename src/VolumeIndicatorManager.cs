/*
 * Shows a small topmost black popup with a volume label and bar, and hides it one second after the
 * latest update. Show builds the popup through InitPopup when none exists or the old one was
 * disposed. It then runs UpdatePopup on the popup's thread, using BeginInvoke when called from
 * another thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public static class VolumeIndicatorManager
{
	static IndicatorForm? popup;
	static Label? label;
	static Panel? bar;
	static Timer? timer;

	public static void Show(int volume, bool muted)
	{
		if (popup == null || popup.IsDisposed)
		{
			InitPopup();
		}

		if (popup!.InvokeRequired)
		{
			popup.BeginInvoke(new Action(() => UpdatePopup(volume, muted)));
		}
		else
		{
			UpdatePopup(volume, muted);
		}
	}

	static void InitPopup()
	{
		popup = new IndicatorForm
		{
			BackColor = Color.Black,
			Size = new Size(120, 40),
			TopMost = true,
			ShowInTaskbar = false,
			Opacity = 0.8,
			FormBorderStyle = FormBorderStyle.None,
			StartPosition = FormStartPosition.Manual,
			Padding = new Padding(4)
		};
		popup.AutoSize = false;
		popup.AutoSizeMode = AutoSizeMode.GrowAndShrink;
		label = new Label
		{
			Font = new Font("Segoe UI", 10, FontStyle.Bold),
			BackColor = Color.Black,
			ForeColor = Color.White,
			Dock = DockStyle.Fill,
			TextAlign = ContentAlignment.MiddleCenter,
			Margin = new Padding(4)
		};
		popup.Controls.Add(label);

		var barContainer = new Panel
		{
			Dock = DockStyle.Bottom,
			Height = 10,
			BackColor = Color.Gray,
			Padding = new Padding(1)
		};
		bar = new Panel
		{
			Dock = DockStyle.Left,
			Width = 0,
			Margin = new Padding(2)
		};
		barContainer.Controls.Add(bar);
		popup.Controls.Add(barContainer);

		timer = new Timer { Interval = 1000 };
		timer.Tick += (_, _) =>
		{
			popup.Hide();
			timer.Stop();
		};

		// The handle is created now so that InvokeRequired in Show can answer for the popup's
		// thread. The brief show at near-zero opacity keeps this step invisible.
		_ = popup.Handle;
		popup.Opacity = 0.001; // ハンドル生成のための事前表示
		popup.Show();
		Application.DoEvents(); // ハンドル強制生成
		popup.Hide();
		popup.Opacity = 0.8;
	}

	static void UpdatePopup(int volume, bool muted)
	{
		label!.Text = GetVolumeText(volume, muted);

		var screen = Screen.PrimaryScreen!.WorkingArea;
		popup!.Location = new Point(screen.Right - popup.Width - 20, screen.Top + 20);

		if (!popup.Visible)
		{
			popup.Show();
		}

		// Width scales with volume within the bar's padded container: at 50 and 110 px the bar is 55 px.
		bar!.Width = (int)(bar.Parent!.DisplayRectangle.Width * (volume / 100.0));
		bar.BackColor = muted ? Color.IndianRed : Color.White;

		popup.BringToFront();
		// Stopping before starting resets the one-second countdown, so repeated changes keep the
		// popup visible.
		timer!.Stop();
		timer.Start();
	}

	static string GetVolumeText(int volume, bool muted)
	{
		// Volume 0 reads as mute even when unmuted. For example, 30 gives the low-speaker text, 50
		// the medium one and 71 the high one.
		if (muted || volume == 0) return "🔇 MUTE";
		if (volume <= 30) return $"🔈\uFE0F {volume}%";
		if (volume <= 70) return $"🔉 {volume}%";
		return $"🔊 {volume}%";
	}
}
