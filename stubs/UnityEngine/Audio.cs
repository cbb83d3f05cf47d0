// Stand-in for part of the Unity engine: audio (AudioClip, AudioSource, AudioListener, AudioSettings) and WWW,
// which the code uses to load sound files. Nothing is played: a clip is a named object with its length read
// from the header of a WAV file, or by NVorbis from an Ogg Vorbis file; a missing file, or one in which no
// sound can be read (no length), loads as failed.
// A playing source advances its time with the frame loop and stops by itself at the end of a non-looping clip.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

	public enum AudioClipLoadType { DecompressOnLoad, CompressedInMemory, Streaming }

	public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }

	public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6, Prologic = 7 }

	//---------------------------------------------------------------------------
	public sealed class AudioClip : Object
	{
		AudioClip() { }

		public AudioDataLoadState loadState { get; private set; }
		public AudioClipLoadType loadType { get; private set; }
		public float length { get; private set; }

		internal static AudioClip FromFile(string path, AudioClipLoadType loadType = AudioClipLoadType.DecompressOnLoad)
		{
			AudioClip clip = new AudioClip { loadType = loadType, name = Path.GetFileNameWithoutExtension(path) };
			if (File.Exists(path))
				clip.length = path.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? OggLength(path) : WavLength(path);
			clip.loadState = clip.length > 0f ? AudioDataLoadState.Loaded : AudioDataLoadState.Failed;
			return clip;
		}

		// Seconds of sound in an Ogg Vorbis file, as NVorbis reads them.
		static float OggLength(string path)
		{
			try
			{
				using (NVorbis.VorbisReader reader = new NVorbis.VorbisReader(path))
					return (float)reader.TotalTime.TotalSeconds;
			}
			catch (Exception e) when (e is IOException || e is ArgumentException)
			{
				return 0f;
			}
		}

		// Seconds of sound in a RIFF/WAVE file: the size of the "data" chunk over the byte rate of the "fmt " chunk.
		static float WavLength(string path)
		{
			try
			{
				using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
				{
					if (r.BaseStream.Length < 12 || new string(r.ReadChars(4)) != "RIFF")
						return 0f;
					r.ReadInt32();
					if (new string(r.ReadChars(4)) != "WAVE")
						return 0f;
					int byteRate = 0;
					while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
					{
						string id = new string(r.ReadChars(4));
						uint size = r.ReadUInt32();
						long next = r.BaseStream.Position + size + (size & 1);
						if (id == "fmt " && size >= 12)
						{
							r.ReadInt16();
							r.ReadInt16();
							r.ReadInt32();
							byteRate = r.ReadInt32();
						}
						else if (id == "data")
							return byteRate > 0 ? (float)size / byteRate : 0f;
						r.BaseStream.Position = next;
					}
				}
			}
			catch (IOException)
			{
			}
			return 0f;
		}
	}

	//---------------------------------------------------------------------------
	// Loads a local file ("file://" URL) at once; only audio clips are asked of it.
	public class WWW
	{
		readonly string m_Path;

		public WWW(string url)
		{
			string path = url;
			if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
			{
				path = Uri.UnescapeDataString(path.Substring(5));
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					path = path.TrimStart('/');
				else
					path = "/" + path.TrimStart('/');
			}
			m_Path = path;
		}

		public bool isDone { get { return true; } }

		public AudioClip GetAudioClip(bool threeD, bool stream)
		{
			return AudioClip.FromFile(m_Path, stream ? AudioClipLoadType.Streaming : AudioClipLoadType.DecompressOnLoad);
		}
	}

	//---------------------------------------------------------------------------
	public class AudioSource : Behaviour
	{
		float m_Time, m_Volume = 1f;
		bool m_Playing, m_Paused;

		public AudioClip clip;
		// Kept between 0 and 1, as Unity keeps it.
		public float volume { get { return m_Volume; } set { m_Volume = Mathf.Clamp01(value); } }
		public float pitch = 1f;
		public bool loop;
		public int priority = 128;
		public float panStereo;
		public float spatialBlend;

		public bool isPlaying { get { return m_Playing; } }

		public float time { get { return m_Time; } set { m_Time = Math.Max(0f, value); } }

		// From the position in time (0 after Stop or at the end of the clip, else where the caller set it);
		// a missing or failed clip, or a disabled source, plays nothing.
		public void Play()
		{
			m_Paused = false;
			if (!isActiveAndEnabled)
			{
				Debug.LogWarning("Can not play a disabled audio source");
				m_Playing = false;
				return;
			}
			m_Playing = clip != null && clip.loadState == AudioDataLoadState.Loaded;
		}

		public void Pause()
		{
			if (!m_Playing)
				return;
			m_Playing = false;
			m_Paused = true;
		}

		public void UnPause()
		{
			if (!m_Paused)
				return;
			m_Paused = false;
			m_Playing = true;
		}

		public void Stop()
		{
			m_Playing = false;
			m_Paused = false;
			m_Time = 0f;
		}

		// Called by the frame loop with the real time of the frame.
		internal static void AdvanceAll(List<Component> components, float seconds)
		{
			foreach (Component c in components.ToArray())
			{
				AudioSource s = c as AudioSource;
				if (s == null || s.m_Destroyed || !s.m_Playing)
					continue;
				s.m_Time += seconds * Math.Abs(s.pitch);
				float length = s.clip != null ? s.clip.length : 0f;
				if (length <= 0f)
					continue;
				if (s.loop)
					s.m_Time %= length;
				else if (s.m_Time >= length)
					s.Stop();
			}
		}
	}

	//---------------------------------------------------------------------------
	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
	}

	public struct AudioConfiguration
	{
		public AudioSpeakerMode speakerMode;
	}

	// A stereo device; Reset accepts any configuration.
	public static class AudioSettings
	{
		static AudioConfiguration s_Config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };

		public static AudioSpeakerMode driverCapabilities { get { return AudioSpeakerMode.Stereo; } }

		public static AudioConfiguration GetConfiguration() { return s_Config; }

		public static bool Reset(AudioConfiguration config)
		{
			s_Config = config;
			return true;
		}

		internal static void ResetState() { s_Config = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo }; }
	}
}
