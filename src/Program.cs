using NAudio.CoreAudioApi;
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

class Program
{
	static MMDevice device;
	static NotifyIcon trayIcon = new();
	public static SynchronizationContext? uiContext;

	[DllImport("user32.dll")]
	static extern bool DestroyIcon(IntPtr handle);

	[STAThread]
	static void Main()
	{
		try
		{
			// アプリケーション初期化
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Only the default render device present at startup is watched; a later change of
			// default device is not followed.
			MMDeviceEnumerator enumerator = new();
			device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);

			// 初期表示
			var (volume, muted) = GetVolumeStatus();
			trayIcon.Icon = GenerateIcon(volume, muted);
			trayIcon.Visible = true;
			trayIcon.ContextMenuStrip = BuildContextMenu();

			// UIスレッドのコンテキスト保持（スレッド安全に呼び出す）
			uiContext = SynchronizationContext.Current;

			// 音量通知監視
			device.AudioEndpointVolume.OnVolumeNotification += data =>
			{
				// The callback reports 0.0 to 1.0; 0.505 rounds to 51, while the startup read
				// truncates, so the two can differ by one.
				var liveVolume = (int)Math.Round(data.MasterVolume * 100.0f, MidpointRounding.AwayFromZero);
				var liveMute = data.Muted;
				// The notification arrives on an audio thread, so the icon and the overlay are posted
				// to the UI context captured above; it is null if Main had none. The icon replaced is
				// disposed, so changes do not pile up icons.
				uiContext?.Post(_ =>
				{
					var previousIcon = trayIcon.Icon;
					trayIcon.Icon = GenerateIcon(liveVolume, liveMute);
					previousIcon?.Dispose();
					VolumeIndicatorManager.Show(liveVolume, liveMute);
				}, null);
			};

			Application.Run();
		}
		catch (Exception ex)
		{
			File.WriteAllText("VoluBar-crash.log", ex.ToString());  // デバッグ用保存
			MessageBox.Show("エラーが発生しました。VoluBar-crash.log をご確認ください。");
		}
		finally
		{
			trayIcon.Dispose();
		}
	}

	static (int volume, bool muted) GetVolumeStatus()
	{
		var endpoint = device.AudioEndpointVolume;
		// Truncated, not rounded: 0.999 shows as 99.
		var volume = (int)(endpoint.MasterVolumeLevelScalar * 100.0f);
		var muted = endpoint.Mute;
		return (volume, muted);
	}

	static ContextMenuStrip BuildContextMenu()
	{
		ContextMenuStrip menu = new();
		menu.Items.Add("Exit", null, (s, e) => Application.Exit());
		return menu;
	}

	static Icon GenerateIcon(int volume, bool muted)
	{
		using Bitmap bmp = new(32, 32);
		using Graphics g = Graphics.FromImage(bmp);
		g.Clear(Color.White);

		// Muted shows a glyph instead of the number, whatever the level.
		string display = muted ? "🔇" : volume.ToString();

		using var font = new Font("Segoe UI Emoji", 16, FontStyle.Bold);
		using Brush brush = new SolidBrush(Color.Black);
		var size = g.MeasureString(display, font);
		// Centres the text in the 32x32 icon; wide text such as "100" gives a negative x and is
		// clipped on both sides.
		float x = (32 - size.Width) / 2;
		float y = (32 - size.Height) / 2;
		g.DrawString(display, font, brush, x, y);

		// FromHandle does not own the HICON, so an owned copy is returned and the HICON destroyed;
		// off Windows there is no user32 to destroy it with.
		var hIcon = bmp.GetHicon(); // GDI+ API
		var icon = (Icon)Icon.FromHandle(hIcon).Clone();
		if (Environment.OSVersion.Platform == PlatformID.Win32NT) DestroyIcon(hIcon);
		return icon;
	}
}
