// Stand-in for Windows' Core Audio (NAudio.CoreAudioApi from the NAudio.Wasapi package), which is a
// COM API and can't run off Windows. The default playback device is the text file volume.txt in the
// working directory: a level in percent, optionally followed by "muted", e.g. "35" or "80 muted".
using System;
using System.Globalization;
using System.IO;

namespace NAudio.CoreAudioApi
{
	public enum DataFlow { Render }

	public enum Role { Multimedia }

	public class MMDeviceEnumerator
	{
		// A missing volume.txt means there is no playback device, so this throws, as Windows does.
		public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => new(new AudioEndpointVolume(Path.GetFullPath("volume.txt")));
	}

	public class MMDevice
	{
		internal MMDevice(AudioEndpointVolume volume) => AudioEndpointVolume = volume;

		public AudioEndpointVolume AudioEndpointVolume { get; }
	}

	public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

	public class AudioVolumeNotificationData
	{
		internal AudioVolumeNotificationData(float masterVolume, bool muted)
		{
			MasterVolume = masterVolume;
			Muted = muted;
		}

		public float MasterVolume { get; }
		public bool Muted { get; }
	}

	public class AudioEndpointVolume
	{
		readonly string path;
		readonly FileSystemWatcher watcher;

		internal AudioEndpointVolume(string path)
		{
			this.path = path;
			Read(File.ReadAllText(path));
			watcher = new(Path.GetDirectoryName(path), Path.GetFileName(path));
			watcher.Changed += (_, _) => Reread();
			watcher.Created += (_, _) => Reread();
			watcher.EnableRaisingEvents = true;
		}

		public float MasterVolumeLevelScalar { get; private set; }
		public bool Mute { get; private set; }

		// Raised on the watcher's background thread, as Core Audio raises it on its own.
		public event AudioEndpointVolumeNotificationDelegate? OnVolumeNotification;

		void Reread()
		{
			string text;
			try { text = File.ReadAllText(path); }
			catch (IOException) { return; } // still being written; its next change reads it again
			if (Read(text))
			{
				OnVolumeNotification?.Invoke(new(MasterVolumeLevelScalar, Mute));
			}
		}

		// Content that is not a level is ignored.
		bool Read(string text)
		{
			var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
			if (words.Length is < 1 or > 2 || (words.Length == 2 && words[1] != "muted")
				|| !float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var percent)
				|| percent < 0 || percent > 100)
			{
				return false;
			}
			MasterVolumeLevelScalar = percent / 100;
			Mute = words.Length == 2;
			return true;
		}
	}
}
