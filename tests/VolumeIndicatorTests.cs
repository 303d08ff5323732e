/*
 * Tests the volume overlay and the tray program, steering them through the volume.txt file that
 * stands in for the playback device. Every UI action is queued to one STA thread, and a test waits
 * for the returned task. Private static fields of Program and VolumeIndicatorManager are read by
 * reflection. Changes that arrive on the file watcher's thread are checked by polling with a
 * timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// One class, so xunit runs these one at a time: the program and the overlay keep static state.
public class VolumeIndicatorTests
{
	/// <summary>
	/// Program is looked up by name in the assembly that holds VolumeIndicatorManager, so that Main
	/// and its static fields can be reached by reflection.
	/// </summary>
	static readonly Type program = typeof(VolumeIndicatorManager).Assembly.GetType("Program")!;
	/// <summary>
	/// Nothing ever completes this queue, so the consumer thread below runs each queued action in
	/// order for the life of the process.
	/// </summary>
	static readonly BlockingCollection<Action> uiWork = new();

	// All the UI runs on one STA thread, as in the program: Mono's WinForms posts every
	// SynchronizationContext callback to the thread that created the first control.
	static VolumeIndicatorTests()
	{
		// WinForms tries the X display once per process; wait until xvfb-run's display answers,
		// and keep this connection open so that the server does not reset under the tests.
		var end = DateTime.Now.AddSeconds(30);
		while (XOpenDisplay(IntPtr.Zero) == IntPtr.Zero)
		{
			if (DateTime.Now > end) throw new InvalidOperationException($"no X display: DISPLAY={Environment.GetEnvironmentVariable("DISPLAY")}, XAUTHORITY={Environment.GetEnvironmentVariable("XAUTHORITY")}, host {Environment.MachineName}");
			Thread.Sleep(100);
		}
		Thread thread = new(() =>
		{
			foreach (var action in uiWork.GetConsumingEnumerable()) action();
		}) { IsBackground = true };
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
	}

	[DllImport("libX11")]
	static extern IntPtr XOpenDisplay(IntPtr name);

	/// <summary>
	/// The task ends with the action's exception, if any, so a test that waits on it fails.
	/// </summary>
	static Task OnUiThread(Action action)
	{
		TaskCompletionSource<bool> done = new();
		uiWork.Add(() =>
		{
			try { action(); done.SetResult(true); }
			catch (Exception ex) { done.SetException(ex); }
		});
		return done.Task;
	}

	/// <summary>
	/// Reads a static field whether it is public or not; a misspelled name throws
	/// NullReferenceException.
	/// </summary>
	static T Field<T>(Type type, string name) => (T)type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

	static Form? Popup => Field<Form?>(typeof(VolumeIndicatorManager), "popup");
	static Label Label => Field<Label>(typeof(VolumeIndicatorManager), "label");
	static Panel Bar => Field<Panel>(typeof(VolumeIndicatorManager), "bar");

	/// <summary>
	/// Polls every 50 ms and fails the test after 15 seconds.
	/// </summary>
	static void WaitFor(Func<bool> condition)
	{
		var end = DateTime.Now.AddSeconds(15);
		while (!condition())
		{
			Assert.True(DateTime.Now < end, "timed out");
			Thread.Sleep(50);
		}
	}

	static string NewDirectory()
	{
		var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void MainShowsTheLevelFollowsItsChangesAndExits()
	{
		// Each run gets a fresh directory, because volume.txt is read from the working directory.
		Environment.CurrentDirectory = NewDirectory();
		File.WriteAllText("volume.txt", "35");
		var main = OnUiThread(() => program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null));

		var trayIcon = Field<NotifyIcon>(program, "trayIcon");
		WaitFor(() => trayIcon.Visible && trayIcon.ContextMenuStrip != null && Field<SynchronizationContext?>(program, "uiContext") != null);
		// The starting icon is kept so the test can check that the replaced icon was disposed.
		var startIcon = trayIcon.Icon;

		File.WriteAllText("volume.txt", "80 muted");
		WaitFor(() => Popup?.Visible == true && Label.Text == "🔇 MUTE" && trayIcon.Icon != startIcon);
		Assert.Throws<ObjectDisposedException>(() => startIcon.ToBitmap());
		WaitFor(() => !Popup!.Visible);

		// The UI thread is still busy running Main's action, so the click on the first menu item
		// goes through the program's own uiContext.
		Field<SynchronizationContext>(program, "uiContext").Post(_ => trayIcon.ContextMenuStrip!.Items[0].PerformClick(), null);
		Assert.True(main.Wait(15000), "Main did not return");
		Assert.False(File.Exists("VoluBar-crash.log"));
	}

	[Fact]
	public void MainWithoutADeviceWritesTheCrashLog()
	{
		var dir = NewDirectory();
		var exe = typeof(VolumeIndicatorManager).Assembly.Location;
		// A separate process with an empty working directory has no volume.txt, so getting the
		// default device throws and the program should log the crash.
		using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\"") { WorkingDirectory = dir, UseShellExecute = false })!;
		try
		{
			var log = Path.Combine(dir, "VoluBar-crash.log");
			// The wait is for content, not just for the file, because the log can exist before it
			// has been written.
			WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("volume.txt"));
			Assert.StartsWith("System.IO.FileNotFoundException", File.ReadAllText(log));
		}
		finally
		{
			process.Kill();
		}
	}

	[Fact]
	public async Task OverlayShowsTheLevelAndIsRebuiltOnceClosed()
	{
		await OnUiThread(() =>
		{
			// The cases cover zero, muted, and each side of the icon thresholds at 30/31 and
			// 70/71.
			foreach (var (volume, muted, text) in new[] { (0, false, "🔇 MUTE"), (50, true, "🔇 MUTE"), (30, false, "🔈\uFE0F 30%"), (31, false, "🔉 31%"), (70, false, "🔉 70%"), (71, false, "🔊 71%") })
			{
				VolumeIndicatorManager.Show(volume, muted);
				Assert.Equal(text, Label.Text);
			}
			Assert.True(Popup!.Visible);
			Assert.True(Label.Height >= Label.PreferredHeight, "the label is too short for its text");

			VolumeIndicatorManager.Show(50, false);
			Assert.Equal(55, Bar.Width);
			Assert.Equal(Color.White, Bar.BackColor);
			VolumeIndicatorManager.Show(50, true);
			Assert.Equal(Color.IndianRed, Bar.BackColor);

			var closed = Popup;
			// Closing the form disposes it, so the next Show must build a new overlay.
			closed.Close();
			VolumeIndicatorManager.Show(40, false);
			Assert.NotSame(closed, Popup);
			Assert.True(Popup.Visible);
			Assert.Equal("🔉 40%", Label.Text);
		});
	}
}
