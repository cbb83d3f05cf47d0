/*
 * Plays game sounds and music through a fixed pool of AudioSource channels. Initialize must run
 * first: it builds the play channels plus a music and a fade-out channel under a persistent root.
 * A sound request turns group and key into a weighted ClipSet via FindSoundEntry, which reads
 * Sound.ini with Redir links and a fallback group and caches every result; Play then picks a
 * channel, parents it to an anchor if given and starts it. LoadClip searches mod folders and the
 * persistent data path before Resources, and leaves file loads in PendingLoad so the channel that
 * gets the clip waits for the download. PlayMusic swaps the music and fade-out sources for a
 * crossfade, and SaveState and Load mirror one another field by field.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class SoundManager
{
    /// <summary>
    /// Selects the volume music uses: Music follows MusicVolume, the other modes use AmbienceVolume
    /// scaled by AmbienceScale, as GetMusicVolume shows.
    /// </summary>
    public enum MusicMode
    {
        Music,
        Ambience,
        Other
    }

    /// <summary>
    /// Controls how the clip overload of Play chooses a channel: Unique drops the request when the
    /// same clip is already active on the same anchor, Interruptible reuses the first interruptible
    /// channel on that anchor, and Normal, or either of the others when nothing matches, takes the
    /// first inactive play channel.
    /// </summary>
    public enum PlayBehavior
    {
        Unique,
        Normal,
        Interruptible
    }

    /// <summary>
    /// One AudioSource slot; Group, Key and Variant are the lookup that filled it, which Stop
    /// matches on and SaveState writes so Load can find the clip again.
    /// </summary>
    public class SoundChannel
    {
        public GameObject ChannelObject;

        public string Group;

        public string Key;

        public string Variant;

        public SoundAttachment Attachment;

        public bool KeepAlive;

        public bool IsPaused;

        public bool Interruptible;

        public AudioSource Source;

        /// <summary>
        /// Download started by LoadClip whose clip sits on Source; while it is set the channel
        /// counts as active and Play defers.
        /// </summary>
        public WWW PendingWww;

        /// <summary>
        /// Reports busy when paused, playing, while the clip is still Loading, or while a download
        /// is pending, so the free-channel search in Play does not hand out a slot whose deferred
        /// start is still to come.
        /// </summary>
        public bool IsActive()
        {
            if (!IsPaused && !Source.isPlaying)
            {
                if (Source.clip == null || Source.clip.loadState != AudioDataLoadState.Loading)
                {
                    return PendingWww != null;
                }
            }
            return true;
        }

        public void Stop()
        {
            Source.Stop();
            IsPaused = false;
        }

        /// <summary>
        /// Streaming clips start at once; others wait in PlayDeferred while a download is pending
        /// or the data is Loading or Unloaded. A null clip does nothing. The immediate flag is only
        /// passed on to PlayDeferred and back.
        /// </summary>
        public void Play(bool immediate = true)
        {
            if (Source.clip == null)
            {
                return;
            }
            if (Source.clip.loadType != AudioClipLoadType.Streaming)
            {
                if (PendingWww != null || Source.clip.loadState == AudioDataLoadState.Loading || Source.clip.loadState == AudioDataLoadState.Unloaded)
                {
                    GameUtils.StartRoutine(PlayDeferred(immediate));
                    return;
                }
            }
            Source.Play();
            IsPaused = false;
        }

        public IEnumerator PlayDeferred(bool immediate)
        {
            // The loop waits at least one frame. It keeps waiting until the download finishes and
            // the clip, unless it was taken away meanwhile, reaches either Loaded or Failed.
            do
            {
                yield return null;
            }
            while ((PendingWww != null && !PendingWww.isDone) || (Source.clip != null && Source.clip.loadState != AudioDataLoadState.Loaded && Source.clip.loadState != AudioDataLoadState.Failed));
            // Clearing the finished download lets IsActive judge the channel by its real play
            // state, and makes the repeated Play start the source directly instead of deferring
            // again.
            if (PendingWww != null)
            {
                PendingWww = null;
            }
            Play(immediate);
        }
    }

    /// <summary>
    /// Weighted alternatives for one sound key, either parsed from an ini value or wrapping one
    /// already loaded clip; Pick chooses randomly by weight, PickAt by index.
    /// </summary>
    public class ClipSet
    {
        public class ClipEntry
        {
            public string ClipName;

            public int Weight;

            public float Volume;

            public AudioClip Clip;

            /// <summary>
            /// Loads the clip from Sounds (under folder when given) the first time it is needed and
            /// keeps it; a failed load leaves Clip null so the next call tries again. The caller's
            /// volume is multiplied by this entry's Volume.
            /// </summary>
            public AudioClip Resolve(ref float volume, string folder)
            {
                if (Clip == null)
                {
                    Clip = LoadClip(ClipName, folder, false, true);
                }
                volume = volume * Volume;
                return Clip;
            }
        }

        public ClipEntry[] Entries;

        /// <summary>
        /// Sum of all entry weights; it stays 0 for the single-clip constructor, where Pick skips
        /// the roll because there is only one entry.
        /// </summary>
        private readonly int totalWeight;

        private readonly string folder;

        /// <summary>
        /// Weight of an entry with no third field; a parsed weight w becomes w × 1000, so a weight
        /// of 1 matches the default.
        /// </summary>
        private const int DefaultWeight = 1000;

        /// <summary>
        /// Parses a comma list of entries, each "name [volume [weight]]" split on spaces; "." as
        /// volume keeps 1. Example: "Hit1 0.5 2,Hit2" gives Hit1 at volume 0.5, weight 2000 and
        /// Hit2 at volume 1, weight 1000, total 3000. Clips are not loaded here.
        /// </summary>
        public ClipSet(string list, string folder)
        {
            string[] parts = GameUtils.SplitOn(list, ',');
            Entries = new ClipEntry[parts.Length];
            this.folder = folder;
            for (int i = 0; i < parts.Length; i++)
            {
                string[] fields = GameUtils.SplitOn(parts[i], ' ');
                Entries[i] = new ClipEntry { ClipName = fields[0], Weight = DefaultWeight, Volume = 1f };
                if (fields.Length > 1)
                {
                    if (fields[1] != "." && !MathUtils.TryParseFloat(fields[1], out Entries[i].Volume))
                    {
                        Debug.LogWarningFormat("'{0}' isn't a number in '{1}'", fields[1], list);
                    }
                    if (fields.Length > 2)
                    {
                        if (MathUtils.TryParseFloat(fields[2], out float weight))
                        {
                            // The floor of 1 keeps every entry pickable: a weight of 0.0001 or a
                            // negative one still yields 1.
                            Entries[i].Weight = (int)Mathf.Max(1f, weight * 1000f);
                        }
                        else
                        {
                            Debug.LogWarningFormat("'{0}' isn't a number in '{1}'", fields[2], list);
                        }
                    }
                }
                totalWeight += Entries[i].Weight;
            }
        }

        public ClipSet(AudioClip clip)
        {
            Entries = new ClipEntry[1];
            Entries[0] = new ClipEntry { Clip = clip, Volume = 1f };
        }

        /// <summary>
        /// Walks the entries subtracting weights until the roll fits. With weights 2000 and 1000, a
        /// roll of 2500 passes the first (2500 &gt; 2000), leaves 500 and lands on index 1; a roll
        /// of exactly 2000 stays on index 0 because the test is strictly greater. index returns the
        /// choice so a caller can replay it.
        /// </summary>
        public AudioClip Pick(ref float volume, out int index)
        {
            if (Entries.Length == 1)
            {
                index = 0;
                return Entries[0].Resolve(ref volume, folder);
            }
            float roll = GameUtils.RandomIndex(totalWeight);
            int i = 0;
            while (roll > Entries[i].Weight)
            {
                roll -= Entries[i].Weight;
                i++;
            }
            index = i;
            return Entries[i].Resolve(ref volume, folder);
        }

        /// <summary>
        /// Indexes past the end are clamped to the last entry, so an index taken from a larger set
        /// still plays something.
        /// </summary>
        public AudioClip PickAt(int index, ref float volume)
        {
            return Entries[Mathf.Min(index, Entries.Length - 1)].Resolve(ref volume, folder);
        }
    }

    /// <summary>
    /// Ini value meaning no sound: it stops the lookup in FindSoundEntry and suppresses the
    /// missing-clip warning.
    /// </summary>
    public const string NoneMarker = "<None>";

    public static IniFile SoundIni;

    /// <summary>
    /// Keyed by "folder/group" (or group alone) and then by key; null results are stored too, so a
    /// missing sound is searched for and warned about only once.
    /// </summary>
    private static Dictionary<string, Dictionary<string, ClipSet>> ClipCache;

    /// <summary>
    /// Each folder's Sound.ini, read once on first use by FindSoundEntry or LoadSoundIni.
    /// </summary>
    private static Dictionary<string, IniFile> IniCache;

    public static GameObject EngineRoot;

    /// <summary>
    /// Play channels sit at 0 to PlayChannelCount − 1, then the music channel, then the fade-out
    /// channel last.
    /// </summary>
    public static SoundChannel[] Channels;

    /// <summary>
    /// Only Pause reads these; they are paused and resumed alongside the play channels.
    /// </summary>
    public static SoundChannel[] ExtraChannels;

    /// <summary>
    /// Highest index the free-channel search in Play reached; it equals PlayChannelCount when every
    /// play channel was busy and the sound was dropped.
    /// </summary>
    public static int PeakChannelIndex;

    /// <summary>
    /// Number of play channels with an anchor, kept in step by Play and ReleaseChannelsOf; zero
    /// lets ReleaseChannelsOf return at once.
    /// </summary>
    public static int AttachedCount;

    public static int PlayChannelCount;

    public static float AmbienceVolume;

    public static float MusicVolume;

    public static float AmbienceScale;

    public static string[][] Voices;

    public static string MusicFolder;

    /// <summary>
    /// Download created by the most recent file load in LoadClip; the clip overload of Play gives
    /// it to the chosen channel and then clears it.
    /// </summary>
    public static WWW PendingLoad;

    public const string ChannelNamePrefix = "Channel#";

    public static AudioConfiguration AudioConfig;

    public static AudioSpeakerMode[] SpeakerModes;

    /// <summary>
    /// The music channel and the fade-out channel at the end of Channels.
    /// </summary>
    public const int ReservedChannels = 2;

    /// <summary>
    /// Index into SpeakerModes of the active mode; DriverSpeakerMode holds the index of the
    /// driver's capability.
    /// </summary>
    public static int CurrentSpeakerMode;

    public static int DriverSpeakerMode;

    /// <summary>
    /// Running crossfade, stopped before a new one starts and cleared when it ends.
    /// </summary>
    private static Coroutine FadeRoutine;

    public static MusicMode CurrentMusicMode;

    /// <summary>
    /// Clip chosen by the last group/key Play, set even when GameSystem.m_SoundFx is false.
    /// </summary>
    public static AudioClip ResolvedClip;

    /// <summary>
    /// Tried in this order by LoadClip, so an .ogg file wins over a .wav with the same name.
    /// </summary>
    public static readonly string[] ClipExtensions;

    public static readonly AudioType[] AudioTypes;

    /// <summary>
    /// Writes a version byte, then AttachedCount, then every channel except the fade-out one. Each
    /// channel writes its active flag; active channels and the music channel add their identity,
    /// KeepAlive, Interruptible, time, volume (or music mode for music) and loop; all end with the
    /// attachment kind and local position. Load must read in exactly this order.
    /// </summary>
    public static void SaveState(ModFile file)
    {
        // Load treats a negative first byte as a version and a non-negative one as a bare
        // AttachedCount with version 0.
        sbyte version = -2;
        file.WriteByteValue((byte)version);
        file.WriteByteValue((byte)AttachedCount);
        for (int i = 0; i < Channels.Length - 1; i++)
        {
            SoundChannel channel = Channels[i];
            bool isActive = channel.IsActive();
            // The music channel writes its fields even when silent, because Load reads them for it
            // whether or not the active flag is set.
            bool isMusic = i == GetMusicIndex();
            file.WriteBool(isActive);
            if (isActive || isMusic)
            {
                if (!isMusic)
                {
                    file.WriteStringValue(channel.Group);
                    file.WriteStringValue(channel.Key);
                    file.WriteStringValue(channel.Variant ?? string.Empty);
                    // The clip name lets Load restore the exact alternative that was chosen;
                    // file-loaded clips carry their full path here.
                    file.WriteStringValue(channel.Source.clip != null && channel.Source.clip.name != null ? channel.Source.clip.name : string.Empty);
                }
                else
                {
                    file.WriteStringValue(channel.Key ?? string.Empty);
                }
                file.WriteBool(channel.KeepAlive);
                file.WriteBool(channel.Interruptible);
                file.WriteFloat(channel.Source.time);
                if (isMusic)
                {
                    file.WriteInt((int)CurrentMusicMode);
                }
                else
                {
                    file.WriteFloat(channel.Source.volume);
                }
                file.WriteBool(channel.Source.loop);
            }
            channel.Attachment.SaveTo(file);
            file.WriteVector3(channel.Source.transform.localPosition);
        }
    }

    /// <summary>
    /// Reads what SaveState wrote. Version 0 has no clip name and restores Interruptible as true;
    /// version 1 adds the clip name; version 2 also stores Interruptible. Non-music channels get
    /// their clip back by name or by a fresh lookup, and the music channel only reloads when its
    /// key changed.
    /// </summary>
    public static void Load(ModFile file)
    {
        // SaveState writes -2 as byte 254, which the sbyte cast reads back as -2, giving version
        // 2.
        int version = (sbyte)file.ReadByteValue();
        if (version < 0)
        {
            version = -version;
            AttachedCount = file.ReadByteValue();
        }
        else
        {
            AttachedCount = version;
            version = 0;
        }
        for (int i = 0; i < Channels.Length - 1; i++)
        {
            SoundChannel channel = Channels[i];
            bool isActive = file.ReadBool();
            bool isMusic = i == GetMusicIndex();
            bool restart = true;
            if (isActive || isMusic)
            {
                if (!isMusic)
                {
                    channel.Group = file.ReadStringValue();
                    channel.Key = file.ReadStringValue();
                    channel.Variant = file.ReadStringValue();
                    // SaveState writes a null Variant as an empty string; turning it back into
                    // null keeps the exact match in Stop working.
                    if (channel.Variant.Length == 0)
                    {
                        channel.Variant = null;
                    }
                    string clipName = string.Empty;
                    if (version > 0)
                    {
                        clipName = file.ReadStringValue();
                    }
                    if (clipName.Length > 0)
                    {
                        // A clip loaded from a file is named after its full path: LoadClip takes the
                        // part after "Sounds/" (with the sub-folder) without the extension.
                        int soundsAt = clipName.LastIndexOf("Sounds/");
                        channel.Source.clip = LoadClip((soundsAt >= 0) ? System.IO.Path.ChangeExtension(clipName.Substring(soundsAt + 7), null) : clipName, null, isLooping: false);
                    }
                    else
                    {
                        // Without a saved name the clip is found again by group and key, with
                        // Variant as the fallback group, which may pick a different weighted
                        // alternative.
                        channel.Source.clip = ResolveClip(channel.Group, channel.Key, channel.Variant);
                    }
                }
                else
                {
                    string musicName = file.ReadStringValue();
                    if (musicName != channel.Key)
                    {
                        channel.Key = musicName;
                    }
                    else
                    {
                        // The same music is already loaded, so its clip and position are kept and
                        // it is neither restarted nor stopped below.
                        restart = false;
                    }
                }
                channel.KeepAlive = file.ReadBool();
                channel.Interruptible = ((version > 1) ? file.ReadBool() : true);
                if (restart)
                {
                    channel.Source.time = file.ReadFloat();
                }
                else
                {
                    // Still read so the stream stays aligned for the fields that follow.
                    file.ReadFloat();
                }
                if (!isMusic)
                {
                    channel.Source.volume = file.ReadFloat();
                }
                else
                {
                    CurrentMusicMode = (MusicMode)file.ReadInt();
                }
                channel.Source.loop = file.ReadBool();
                if (isMusic)
                {
                    // Music volume comes from the current settings, not the file; a near-zero
                    // volume leaves the music stopped.
                    channel.Source.volume = GetMusicVolume();
                    isActive = !MathUtils.IsNearZero(channel.Source.volume);
                    if (isActive && channel.Key.Length > 0 && restart)
                    {
                        channel.Source.clip = LoadClip(channel.Key, null, isLooping: true);
                    }
                }
            }
            if (!channel.Attachment.Load(file))
            {
                isActive = false;
            }
            // Attachment.Load sets Anchor to null, so the channel goes back under EngineRoot here.
            if (channel.Attachment.Anchor != null)
            {
                channel.ChannelObject.transform.parent = channel.Attachment.Anchor.transform;
            }
            else
            {
                channel.ChannelObject.transform.parent = EngineRoot.transform;
            }
            channel.ChannelObject.transform.localPosition = file.ReadVector3();
            if (restart)
            {
                if (isActive)
                {
                    channel.Source.Play();
                }
                else
                {
                    channel.Source.Stop();
                }
            }
        }
    }

    /// <summary>
    /// Prefab instantiated once per channel; it must carry an AudioSource, which Initialize fetches
    /// with GetComponent.
    /// </summary>
    public static UnityEngine.Object LoadSourceTemplate()
    {
        return Resources.Load("Specifics/Data/AudioSource", typeof(GameObject));
    }

    /// <summary>
    /// Creates a persistent root object and channelCount play channels plus the two reserved ones,
    /// each a copy of the template parented under the root. Ini data, caches and the two voice
    /// lists are created only on the first call; every call builds a new root and a new channel
    /// array. Volumes and the music folder come from GameUtils.IniConfig.
    /// </summary>
    public static void Initialize(int channelCount = 16)
    {
        if (SoundIni == null)
        {
            SoundIni = new IniFile("Specifics/Ini/Sound.ini", logMissing: true, allowDuplicates: false);
            ClipCache = new Dictionary<string, Dictionary<string, ClipSet>>();
            IniCache = new Dictionary<string, IniFile>();
            Voices = new string[2][];
            Voices[0] = GameUtils.SplitOn(SoundIni.GetString("Voices", "Male", "01"), ',');
            Voices[1] = GameUtils.SplitOn(SoundIni.GetString("Voices", "Female", "01"), ',');
        }
        EngineRoot = new GameObject("SoundEngine");
        UnityEngine.Object.DontDestroyOnLoad(EngineRoot);
        Channels = new SoundChannel[channelCount + ReservedChannels];
        UnityEngine.Object template = LoadSourceTemplate();
        Debug.Log("Initializing Sound with " + channelCount + " Channels\n");
        for (int i = 0; i < Channels.Length; i++)
        {
            Channels[i] = new SoundChannel();
            GameObject gameObject = UnityEngine.Object.Instantiate(template) as GameObject;
            Channels[i].ChannelObject = gameObject;
            gameObject.transform.parent = EngineRoot.transform;
            if (i < channelCount)
            {
                gameObject.name = ChannelNamePrefix + i;
            }
            else
            {
                // Of the two reserved objects, the last is named FadingOut and the music channel
                // before it Ambience.
                gameObject.name = ((i == Channels.Length - 1) ? "FadingOut" : "Ambience");
            }
            Channels[i].Source = gameObject.GetComponent<AudioSource>();
            Channels[i].Source.priority = 50;
            Channels[i].Attachment = new SoundAttachment();
        }
        AttachedCount = 0;
        PlayChannelCount = Channels.Length - ReservedChannels;
        SoundAttachment.DefaultAttachment = new SoundAttachment();
        AudioListener.volume = GameUtils.IniConfig.GetFloat("Sound", "MasterVol", 1f);
        AmbienceVolume = GameUtils.IniConfig.GetFloat("Sound", "AmbienceVol", 0.6f);
        MusicVolume = GameUtils.IniConfig.GetFloat("Sound", "MusicVolume", 1f);
        // The trailing slash lets LoadClip prepend MusicFolder directly to a path.
        MusicFolder = GameUtils.IniConfig.GetString("Sound", "MusicPath", "Music") + "/";
        ApplySpeakerSettings();
    }

    /// <summary>
    /// The stored SpeakerMode index defaults to the driver's capability; writeToIni false means
    /// startup neither saves it nor restarts the music.
    /// </summary>
    private static void ApplySpeakerSettings()
    {
        AudioConfig = AudioSettings.GetConfiguration();
        CurrentSpeakerMode = GetSpeakerModeIndex(AudioConfig.speakerMode);
        DriverSpeakerMode = GetSpeakerModeIndex(AudioSettings.driverCapabilities);
        int modeIndex = GameUtils.IniConfig.GetInt("Audio", "SpeakerMode", DriverSpeakerMode, true);
        Debug.LogFormat("[Audio] Current Speaker Mode : {0} ; Drivers cap : {1} ; Setting to : {2}\n", AudioConfig.speakerMode, AudioSettings.driverCapabilities, SpeakerModes[modeIndex]);
        SetSpeakerMode(modeIndex, writeToIni: false);
    }

    /// <summary>
    /// An unsupported mode fails the assert and falls back to index 0, which is Mono.
    /// </summary>
    private static int GetSpeakerModeIndex(AudioSpeakerMode mode)
    {
        for (int i = 0; i < SpeakerModes.Length; i++)
        {
            if (SpeakerModes[i] == mode)
            {
                return i;
            }
        }
        CAssert.Check(condition: false, $"Not a supported Speaker Mode '{mode}' ?!?");
        return 0;
    }

    /// <summary>
    /// Adds the upmix component to both the music and fade sources for Quad and wider modes and
    /// removes it otherwise; PlayMusic swaps those sources, so both need it. The audio system is
    /// only reset when the index changes, and a user change is saved and reloads the current music,
    /// since resetting the audio system stops playback.
    /// </summary>
    public static void SetSpeakerMode(int modeIndex, bool writeToIni = true)
    {
        bool needsUpmix = SpeakerModes[modeIndex] >= AudioSpeakerMode.Quad;
        for (int i = 0; i < 2; i++)
        {
            AudioSource audioSource = (i == 0) ? GetMusicChannel().Source : GetFadeChannel().Source;
            CDspStereoUpmix component = audioSource.GetComponent<CDspStereoUpmix>();
            if (needsUpmix)
            {
                if (component == null)
                {
                    audioSource.gameObject.AddComponent<CDspStereoUpmix>();
                }
            }
            else if (component != null)
            {
                UnityEngine.Object.Destroy(component);
            }
        }
        if (modeIndex != CurrentSpeakerMode)
        {
            AudioConfig.speakerMode = SpeakerModes[modeIndex];
            CurrentSpeakerMode = modeIndex;
            bool success = AudioSettings.Reset(AudioConfig);
            Debug.LogFormat("Change to Speaker Mode {0}: {1}", AudioConfig.speakerMode, success ? "Success" : "Failure");
            if (writeToIni)
            {
                GameUtils.IniConfig.SetValue("Audio", "SpeakerMode", modeIndex);
                PlayMusic(GetMusicChannel().Key, CurrentMusicMode, isLooping: true, useFading: true, isForceLoading: true);
            }
        }
    }

    /// <summary>
    /// With an anchor, releases only channels following it; with null, releases every anchored
    /// channel. Each is detached, moved back under EngineRoot, stopped if active and subtracted
    /// from AttachedCount.
    /// </summary>
    public static void ReleaseChannelsOf(GameObject anchor)
    {
        if (AttachedCount <= 0)
        {
            return;
        }
        for (int i = 0; i < PlayChannelCount; i++)
        {
            if (anchor != null)
            {
                if (Channels[i].Attachment.Anchor != anchor)
                {
                    continue;
                }
            }
            else if (Channels[i].Attachment.Anchor == null)
            {
                continue;
            }
            SoundChannel channel = Channels[i];
            channel.Attachment.Set(null);
            channel.ChannelObject.transform.parent = EngineRoot.transform;
            if (channel.IsActive())
            {
                channel.Stop();
            }
            AttachedCount--;
        }
    }

    public static void ReleaseAllAttached()
    {
        ReleaseChannelsOf(null);
    }

    /// <summary>
    /// With the default 16 play channels Channels holds 18, so music is index 16 and the fade
    /// channel 17.
    /// </summary>
    public static int GetMusicIndex()
    {
        return Channels.Length - ReservedChannels;
    }

    public static SoundChannel GetMusicChannel()
    {
        return Channels[GetMusicIndex()];
    }

    public static SoundChannel GetFadeChannel()
    {
        return Channels[Channels.Length - 1];
    }

    public static float GetMusicVolume()
    {
        if (CurrentMusicMode == MusicMode.Music)
        {
            return MusicVolume;
        }
        return AmbienceVolume * AmbienceScale;
    }

    /// <summary>
    /// Music counts as playing only with a clip loaded.
    /// </summary>
    public static bool IsMusicPlaying()
    {
        AudioSource source = GetMusicChannel().Source;
        if (source.clip != null)
        {
            return source.isPlaying;
        }
        return false;
    }

    /// <summary>
    /// Does nothing when the same music is already playing unless isForceLoading. Otherwise it
    /// records the name first, so even a muted request changes Key; a near-zero volume clears the
    /// clip and stops there. With fading, the sources of the music and fade channels are swapped so
    /// the old track keeps playing on the fade channel while the new one starts and
    /// CrossfadeRoutine blends them.
    /// </summary>
    public static void PlayMusic(string musicName = "MainMenu", MusicMode mode = MusicMode.Music, bool isLooping = true, bool useFading = true, bool isForceLoading = false)
    {
        SoundChannel channel = GetMusicChannel();
        CurrentMusicMode = mode;
        if (musicName == channel.Key && !isForceLoading && IsMusicPlaying())
        {
            return;
        }
        if (useFading)
        {
            // Fading needs something playing; otherwise the new music starts straight at the
            // target volume.
            useFading = IsMusicPlaying();
        }
        channel.Key = musicName;
        float targetVolume = GetMusicVolume();
        if (MathUtils.IsNearZero(targetVolume))
        {
            channel.Source.clip = null;
            return;
        }
        SoundChannel fadeChannel = null;
        float volume = 0f;
        if (useFading)
        {
            fadeChannel = GetFadeChannel();
            // Checked before the swap: this source is about to receive the new music, and if it
            // was still fading out the same track the fade-in starts from its current volume
            // rather than 0. Example: MusicFolder "Music/" and name "Battle" match a clip path
            // ending in Music/Battle.ogg.
            if (fadeChannel.Source.clip != null && System.IO.Path.ChangeExtension(fadeChannel.Source.clip.name, null).EndsWith(MusicFolder + musicName))
            {
                volume = fadeChannel.Source.volume;
            }
            GameUtils.Swap(ref fadeChannel.Source, ref channel.Source);
            // The GameObject names are exchanged too, so each object stays named after its current
            // role.
            string name = fadeChannel.Source.name;
            fadeChannel.Source.name = channel.Source.name;
            channel.Source.name = name;
        }
        channel.Source.clip = LoadClip(musicName, null, isLooping: true);
        if (channel.Source.clip == null)
        {
            Debug.LogWarningFormat("Couldn't load music '{0}'", musicName);
        }
        else
        {
            Debug.LogFormat("Playing music '{0}'", channel.Source.clip.name);
        }
        channel.Source.time = 0f;
        channel.Source.volume = (useFading ? volume : targetVolume);
        channel.Source.loop = isLooping;
        channel.Source.spatialBlend = 0f;
        channel.Source.priority = 0;
        // Music is loaded with isLooping true, which makes LoadClip stream file clips, so a
        // streamed clip starts here without deferring.
        channel.Play(immediate: false);
        if (useFading)
        {
            if (FadeRoutine != null)
            {
                GameUtils.StopRoutine(FadeRoutine);
            }
            FadeRoutine = GameUtils.StartRoutine(CrossfadeRoutine(targetVolume, channel.Source, fadeChannel.Source));
        }
    }

    /// <summary>
    /// Ramps in fractions of the music volume over about three seconds of unscaled time, so a zero
    /// Time.timeScale does not stall it. The new source starts at its volume divided by
    /// GetMusicVolume and rises by (1 − start)/3 per second until it reaches 1; the old one falls
    /// by its starting volume/3 per second. Example: starting at 0, the new source reaches 1 after
    /// 3 s. Then the new source is set to GetMusicVolume and the old one stopped.
    /// </summary>
    public static IEnumerator CrossfadeRoutine(float targetVolume, AudioSource to, AudioSource from)
    {
        float toStep = 0f;
        float fromStep = 0f;
        float startVolume = GetMusicVolume();
        float fromVolume = from.volume;
        startVolume = ((startVolume > 0f) ? (to.volume / startVolume) : 0f);
        toStep = (1f - startVolume) / 3f;
        fromStep = (0f - fromVolume) / 3f;
        to.volume = startVolume;
        from.volume = fromVolume;
        while (true)
        {
            to.volume += Time.unscaledDeltaTime * toStep;
            if (!(to.volume >= 1f))
            {
                from.volume += Time.unscaledDeltaTime * fromStep;
                yield return null;
                continue;
            }
            break;
        }
        to.volume = GetMusicVolume();
        from.Stop();
        FadeRoutine = null;
    }

    public static void StopMusic()
    {
        GetMusicChannel().Source.Stop();
    }

    /// <summary>
    /// Chooses a channel, then configures and starts it. For Unique and Interruptible it first
    /// scans play channels on the same anchor (both unanchored, or the same Anchor object). A null
    /// clip ends after that scan, which lets an interruptible request with no clip stop a sound.
    /// Otherwise the first inactive play channel is taken; when all are busy the sound is dropped.
    /// </summary>
    public static void Play(AudioClip clip, string group, string key, string variant, Vector3 position, SoundAttachment attachment = null, float volume = 1f, bool keepAlive = true, PlayBehavior behavior = PlayBehavior.Normal, float pan = 0f)
    {
        SoundChannel channel = null;
        if (behavior != PlayBehavior.Normal)
        {
            for (int i = 0; i < PlayChannelCount; i++)
            {
                SoundChannel candidate = Channels[i];
                if ((attachment == null && candidate.Attachment.Anchor == null) || (attachment != null && candidate.Attachment.Anchor == attachment.Anchor))
                {
                    if (behavior == PlayBehavior.Unique)
                    {
                        if (candidate.Source.clip == clip && candidate.IsActive())
                        {
                            return;
                        }
                        continue;
                    }
                    if (!candidate.Interruptible)
                    {
                        continue;
                    }
                    // The same looping clip is already on this channel, so it is left playing.
                    if (candidate.Source.clip == clip && candidate.Source.loop)
                    {
                        return;
                    }
                    // Only loops, or any active sound when the new clip is null, are stopped here;
                    // a one-shot is not stopped but the channel is still reused below.
                    if (candidate.IsActive() && (candidate.Source.loop || clip == null))
                    {
                        candidate.Stop();
                    }
                    channel = candidate;
                    break;
                }
            }
        }
        if (clip == null)
        {
            return;
        }
        if (channel == null)
        {
            int j;
            for (j = 0; j < PlayChannelCount; j++)
            {
                CAssert.Check(Channels[j].Source != null, "AudioSource #" + j + " is null");
                if (!Channels[j].IsActive())
                {
                    channel = Channels[j];
                    break;
                }
            }
            PeakChannelIndex = Mathf.Max(PeakChannelIndex, j);
        }
        if (channel != null)
        {
            channel.Source.clip = clip;
            channel.Source.time = 0f;
            channel.KeepAlive = keepAlive;
            channel.Interruptible = (behavior == PlayBehavior.Interruptible);
            // Anchored or positioned sounds are fully 3D; Vector3.zero with no attachment means a
            // plain 2D sound.
            channel.Source.spatialBlend = ((attachment != null || position != Vector3.zero) ? 1f : 0f);
            // AttachedCount changes only when the channel's anchored status flips, so reusing an
            // anchored channel for another anchored sound leaves it unchanged.
            if ((attachment != null) != (channel.Attachment.Anchor != null))
            {
                if (attachment != null)
                {
                    CAssert.Check(attachment.Anchor != null);
                    AttachedCount++;
                }
                else
                {
                    AttachedCount--;
                }
            }
            if (attachment != null)
            {
                channel.ChannelObject.transform.parent = attachment.Anchor.transform;
                channel.ChannelObject.transform.localPosition = position;
            }
            else
            {
                channel.ChannelObject.transform.parent = EngineRoot.transform;
                channel.ChannelObject.transform.localPosition = position;
            }
            channel.Group = group;
            channel.Key = key;
            channel.Variant = variant;
            channel.Source.volume = volume;
            channel.Source.panStereo = pan;
            channel.Attachment.Set(attachment);
            int loopIndex = clip.name.IndexOf("Loop.");
            // Besides the EndsWithAt test, a name where "Loop." leaves three characters after it
            // also loops: "RainLoop.ogg" has it at index 4, and 12 − 8 = 4. IndexOf uses the first
            // occurrence.
            channel.Source.loop = (GameUtils.EndsWithAt(clip.name, "Loop") || (loopIndex >= 0 && loopIndex == clip.name.Length - 8));
            // The download from this lookup's LoadClip, if any, so Play defers until it is done.
            channel.PendingWww = PendingLoad;
            channel.Play(keepAlive);
        }
        // Cleared even when no channel was found, so a later Play cannot pick up a download that
        // belongs to this sound.
        PendingLoad = null;
    }

    /// <summary>
    /// Matches exactly, so the default null variant only stops channels that were played with no
    /// variant.
    /// </summary>
    public static void Stop(string group, string key, string variant = null)
    {
        for (int i = 0; i < PlayChannelCount; i++)
        {
            if (Channels[i].Group == group && Channels[i].Key == key && Channels[i].Variant == variant)
            {
                Channels[i].Stop();
            }
        }
    }

    /// <summary>
    /// Unanchored 2D sound; allowDuplicates false maps to Unique. Returns the alternative index so
    /// the same variant can be replayed by passing it back.
    /// </summary>
    public static int PlaySound(string group, string key, string variant = null, string folder = null, float volume = 1f, bool keepAlive = false, float pan = 0f, int index = -1, bool allowDuplicates = true)
    {
        return Play(group, key, Vector3.zero, null, variant, folder, volume, keepAlive, allowDuplicates ? PlayBehavior.Normal : PlayBehavior.Unique, pan, index);
    }

    /// <summary>
    /// Plays a clip without any ini lookup; key defaults to the clip's name and group to empty,
    /// which Stop can then match.
    /// </summary>
    public static void PlayClip(AudioClip clip, string key = null, string group = null, string variant = null, float volume = 1f, bool keepAlive = false, float pan = 0f, int index = -1, bool allowDuplicates = true)
    {
        Play(clip, group ?? string.Empty, key ?? clip.name, variant, Vector3.zero, null, volume, keepAlive, allowDuplicates ? PlayBehavior.Normal : PlayBehavior.Unique, pan);
    }

    /// <summary>
    /// Resolves group and key to a clip set, with variant as the fallback group, picks an
    /// alternative (or the given index), then plays it if GameSystem.m_SoundFx is set. Returns the
    /// index used, or -1 when nothing was found and none was given.
    /// </summary>
    public static int Play(string group, string key, Vector3 position, SoundAttachment attachment = null, string variant = null, string folder = null, float volume = 1f, bool keepAlive = true, PlayBehavior behavior = PlayBehavior.Interruptible, float pan = 0f, int index = -1)
    {
        // Clearing first means PendingLoad afterwards only reflects a file load triggered by this
        // lookup; a cached clip leaves it null and plays at once.
        PendingLoad = null;
        ClipSet clipSet = FindSoundEntry(group, key, variant, folder);
        if (clipSet != null)
        {
            if (index < 0)
            {
                ResolvedClip = clipSet.Pick(ref volume, out index);
            }
            else
            {
                ResolvedClip = clipSet.PickAt(index, ref volume);
            }
        }
        else
        {
            ResolvedClip = null;
        }
        if (GameSystem.m_SoundFx)
        {
            Play(ResolvedClip, group, key, variant, position, attachment, volume, keepAlive, behavior, pan);
        }
        return index;
    }

    public static IniFile LoadSoundIni(string folder)
    {
        if (!IniCache.TryGetValue(folder, out var value))
        {
            IniCache[folder] = (value = new IniFile("Sounds/" + folder + "/Sound.ini", logMissing: false, allowDuplicates: false));
        }
        return value;
    }

    /// <summary>
    /// Resolves a sound: the caret prefix is stripped, the cache checked, then the folder's
    /// Sound.ini (or the global one) searched. The clip name defaults to group + key, e.g. group
    /// Door and key Open give DoorOpen, unless the [Door] section sets Open. A single name is
    /// loaded at once; a list with commas or spaces becomes a lazily loaded ClipSet. Then Redir
    /// links and finally fallbackGroup are tried, and the result, null included, is cached.
    /// </summary>
    public static ClipSet FindSoundEntry(string group, string key, string fallbackGroup = null, string folder = null)
    {
        // Everything up to the first caret is dropped, so "A^Door" looks up Door.
        int caretIndex = group.IndexOf('^');
        if (caretIndex >= 0)
        {
            group = group.Substring(caretIndex + 1);
        }
        string cacheKey = (folder != null) ? (folder + "/" + group) : group;
        if (!ClipCache.TryGetValue(cacheKey, out var groupCache))
        {
            ClipCache[cacheKey] = (groupCache = new Dictionary<string, ClipSet>());
        }
        if (!groupCache.TryGetValue(key, out var clipSet))
        {
            IniFile ini;
            if (folder != null)
            {
                if (!IniCache.TryGetValue(folder, out ini))
                {
                    IniCache[folder] = (ini = new IniFile("Sounds/" + folder + "/Sound.ini", logMissing: false, allowDuplicates: false));
                }
                // A folder without a usable Sound.ini falls back to the global one; a usable one
                // gets the global ini as its m_sCopyIni.
                if (!ini.Good())
                {
                    ini = SoundIni;
                }
                else
                {
                    ini.m_sCopyIni = SoundIni;
                }
            }
            else
            {
                ini = SoundIni;
            }
            clipSet = null;
            string clipName = null;
            string originalGroup = group;
            while (true)
            {
                clipName = group + key;
                IniFile.CSection section = ini.GetOrigSection(group, false, false);
                if (section != null)
                {
                    clipName = section.GetValue(key, clipName, true);
                    if (clipName == NoneMarker)
                    {
                        break;
                    }
                }
                // A list is not loaded here, so it yields a ClipSet even if its files are missing;
                // only a single name is checked now.
                if (clipName.IndexOf(',') < 0 && clipName.IndexOf(' ') < 0)
                {
                    AudioClip clip = LoadClip(clipName, folder, false, false);
                    if (clip != null)
                    {
                        clipSet = new ClipSet(clip);
                    }
                }
                else
                {
                    clipSet = new ClipSet(clipName, folder);
                }
                // Follows the section's Redir to another section while nothing is found; the tenth
                // link logs an error and stops, so at most nine are followed. A missing redirected
                // section still has its default name redirect + key tried before the loop ends.
                int redirectCount = 0;
                while (clipSet == null && section != null)
                {
                    string redirect = section.GetValue("Redir", null, true);
                    if (redirect == null)
                    {
                        break;
                    }
                    if (++redirectCount == 10)
                    {
                        Debug.LogError($"Too much recursion to get AudioClip '{clipName}' (/{originalGroup}/{key}) ; Max = {redirectCount}");
                        break;
                    }
                    section = ini.GetOrigSection(redirect, false, false);
                    clipName = redirect + key;
                    if (section != null)
                    {
                        clipName = section.GetValue(key, clipName, true);
                        if (clipName == NoneMarker)
                        {
                            break;
                        }
                    }
                    if (clipName.IndexOf(',') < 0 && clipName.IndexOf(' ') < 0)
                    {
                        AudioClip redirectClip = LoadClip(clipName, folder, false, false);
                        if (redirectClip != null)
                        {
                            clipSet = new ClipSet(redirectClip);
                        }
                    }
                    else
                    {
                        clipSet = new ClipSet(clipName, folder);
                    }
                }
                // The fallback group is tried once, starting again from its own section.
                if (clipSet != null || fallbackGroup == null)
                {
                    break;
                }
                group = fallbackGroup;
                fallbackGroup = null;
            }
            // No warning for an explicit NoneMarker, for keys passing the EndsWithAt Stop test, or
            // for Dot and DotEnd.
            if (clipSet == null && clipName != NoneMarker && !GameUtils.EndsWithAt(key, "Stop") && key != "Dot" && key != "DotEnd")
            {
                Debug.LogWarningFormat("Warning: Can't find AudioClip '{0}' (/{1}/{2})\n", clipName, originalGroup, key);
            }
            groupCache[key] = clipSet;
        }
        return clipSet;
    }

    /// <summary>
    /// Picks a random alternative and discards its volume; Load uses it when no clip name was
    /// saved.
    /// </summary>
    public static AudioClip ResolveClip(string group, string key, string fallbackGroup)
    {
        ClipSet clipSet = FindSoundEntry(group, key, fallbackGroup);
        float volume = 1f;
        if (clipSet == null)
        {
            return null;
        }
        return clipSet.Pick(ref volume, out var _);
    }

    /// <summary>
    /// Builds Sounds/[folder/]path, or MusicFolder + path when isLooping, e.g. ("Hit", "Orc") gives
    /// Sounds/Orc/Hit. Each mod folder from ModPaths.Head is searched in turn, then the persistent
    /// data path, trying every extension; the first file that does not report Failed is returned,
    /// named with its full path and streamed when isLooping. Otherwise it falls back to
    /// Resources.Load with the extensionless path.
    /// </summary>
    public static AudioClip LoadClip(string path, string folder = null, bool isLooping = false, bool warnIfMissing = true)
    {
        if (folder != null)
        {
            path = folder + "/" + path;
        }
        if (isLooping)
        {
            path = MusicFolder + path;
        }
        else
        {
            path = "Sounds/" + path;
        }
        ModFolder modItem = ((ModFile.ModPaths == null) ? null : (ModFile.ModPaths.Head as ModFolder));
        while (true)
        {
            string basePath = (modItem != null) ? modItem.FolderPath : ModFile.GetPersistentDataPath();
            // '#' is escaped as %23 because in a URL it would start a fragment; the existence
            // check uses the unescaped path.
            string urlPath = basePath + path.Replace("#", "%23");
            string filePath = basePath + path;
            for (int i = 0; i < ClipExtensions.Length; i++)
            {
                string name = filePath + ClipExtensions[i];
                if (ModFile.FileExists(name, false))
                {
                    // PendingLoad keeps the request so the clip overload of Play can defer
                    // playback until the download completes.
                    PendingLoad = new WWW("file:///" + urlPath + ClipExtensions[i]);
                    AudioClip audioClip = PendingLoad.GetAudioClip(threeD: true, stream: isLooping);
                    if (audioClip.loadState != AudioDataLoadState.Failed)
                    {
                        audioClip.name = name;
                        return audioClip;
                    }
                    Debug.LogWarningFormat("Could find {0} but couldn't load it!", name);
                }
            }
            // A null modItem means the persistent data path was just searched, the last place on
            // disk.
            if (modItem == null)
            {
                break;
            }
            modItem = modItem.Next as ModFolder;
        }
        AudioClip resourceClip = Resources.Load(path) as AudioClip;
        if (resourceClip == null && warnIfMissing)
        {
            Debug.LogWarningFormat("Warning: can't find AudioClip {0}\n", path);
        }
        return resourceClip;
    }

    /// <summary>
    /// Applies to play channels and ExtraChannels, not to music or fade-out, and only to KeepAlive
    /// channels with a clip. When pausing, a channel that isn't playing loses its clip, so it won't
    /// be resumed; playing ones are paused and flagged so IsActive keeps them reserved. Unpausing
    /// resumes every such channel.
    /// </summary>
    public static void Pause(bool isPaused)
    {
        int count = PlayChannelCount;
        if (ExtraChannels != null)
        {
            count += ExtraChannels.Length;
        }
        for (int i = 0; i < count; i++)
        {
            SoundChannel channel = ((i < PlayChannelCount) ? Channels[i] : ExtraChannels[i - PlayChannelCount]);
            if (channel.Source.clip != null && channel.KeepAlive)
            {
                if (isPaused)
                {
                    if (!channel.Source.isPlaying)
                    {
                        channel.Source.clip = null;
                        continue;
                    }
                    channel.Source.Pause();
                    channel.IsPaused = true;
                }
                else
                {
                    channel.Source.UnPause();
                    channel.IsPaused = false;
                }
            }
        }
    }

    /// <summary>
    /// Fills the lookup tables; AmbienceScale starts at 1 so ambience volume equals AmbienceVolume
    /// until changed.
    /// </summary>
    static SoundManager()
    {
        ClipExtensions = new string[2] { ".ogg", ".wav" };
        AudioTypes = new AudioType[2]
        {
            AudioType.OGGVORBIS,
            AudioType.WAV
        };
        // The [Audio] SpeakerMode setting is an index into this list.
        SpeakerModes = new AudioSpeakerMode[6] { AudioSpeakerMode.Mono, AudioSpeakerMode.Stereo, AudioSpeakerMode.Quad, AudioSpeakerMode.Surround, AudioSpeakerMode.Mode5point1, AudioSpeakerMode.Mode7point1 };
        AmbienceScale = 1f;
        SoundAttachment.DefaultAttachment = new SoundAttachment();
    }
}
