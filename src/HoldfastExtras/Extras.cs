/*
 * Adds client-side extras to Holdfast: kill ticks and announcer calls on the local player's own
 * kills, replacement main-menu music with crossfades, seasonal particle overlays and a tinted menu
 * backdrop, a HUD-hiding screenshot mode, world-space headshot particle effects, and an IMGUI
 * settings menu. Awake binds the config, builds the audio sources, patches ScoreLogUI.DisplayScore
 * with Harmony, loads sounds and scans music. From then on, Update polls hotkeys and ticks round
 * state, the voice queue, music, seasons, screenshot mode and world effects every frame, while
 * OnGUI draws the headshot marker, the toast and the menu. Nearly all state is instance fields,
 * and the static postfix reaches it through the static I. Most queries into game singletons sit in
 * try/catch blocks that fall back to a default value instead of ending the frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using HarmonyLib;
using HoldfastGame;

namespace HoldfastExtras
{
    /// <summary>
    /// BepInEx identifies the plugin by these three constants. Guid also names the Harmony instance
    /// that Awake creates, and Version and Name show up in the menu header, the load log and the
    /// screenshot folder name.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Extras : BaseUnityPlugin
    {
        public const string Guid = "com.prilaria.holdfastextras";
        public const string Name = "Holdfast Extras";
        public const string Version = "1.0.1";

        /// <summary>
        /// Set first thing in Awake. The static ScorePostfix has no instance of its own, so it
        /// reaches the running plugin through this field and returns early while it is still null.
        /// </summary>
        internal static Extras I;

        /// <summary>
        /// Keyed by sound name. LoadSounds fills it from coroutine callbacks, so a name stays
        /// missing until its load finishes, or for good if no file was found. PlaySfx, Say,
        /// TickAudio and Play3D all check for a missing or null entry before playing.
        /// </summary>
        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Each name is looked up as a file with an .ogg, .wav or .mp3 extension by LoadSounds, in
        /// the order user folder, plugin sounds folder, anywhere under the plugin folder.
        /// </summary>
        static readonly string[] SoundNames = new[] {
            "kill_tick", "hs_wig", "hs_jackpot", "hs_firework_launch", "hs_firework_burst",
            "hs_champagne", "hs_laurel", "streak_roll", "death_thud", "streak_roll" };
        /// <summary>
        /// One-shot effects go through PlayOneShot on this source, so overlapping ticks do not cut
        /// each other off.
        /// </summary>
        AudioSource sfxSource;
        /// <summary>
        /// Announcer lines play one at a time here: TickAudio stops the current clip before
        /// starting the next.
        /// </summary>
        AudioSource voiceSource;
        /// <summary>
        /// A one-slot queue read by TickAudio. A pendingPri of -1 means the slot is empty, so any
        /// request with priority 0 or more fills it.
        /// </summary>
        string pendingLine;
        int pendingPri = -1;
        /// <summary>
        /// Unscaled time before which TickAudio holds the pending line back.
        /// </summary>
        float voiceFreeAt;
        /// <summary>
        /// Own streak and round kill counters. TickRound zeroes both on a round change, and zeroes
        /// the streak on death as well.
        /// </summary>
        int streak;
        int roundKills;
        /// <summary>
        /// Starts at int.MinValue, the same value TickRound uses for "not in a battle", so nothing
        /// is reset until a real round identifier shows up.
        /// </summary>
        int lastRound = int.MinValue;
        /// <summary>
        /// Alive state from the previous frame. TickRound compares it to the current state to catch
        /// the alive-to-dead edge exactly once.
        /// </summary>
        bool wasAlive;
        /// <summary>
        /// Folder that holds the plugin assembly. The bundled sounds and marches are searched under
        /// it.
        /// </summary>
        internal string PluginDir;
        /// <summary>
        /// Per-user folder under the BepInEx config path. It holds MyMusic and MySounds, which
        /// Awake creates if they are missing.
        /// </summary>
        internal string UserDir;

        // ---- config --------------------------------------------------------
        internal ConfigEntry<KeyboardShortcut> keyMenu;
        internal ConfigEntry<KeyboardShortcut> keyShotMode;
        internal ConfigEntry<KeyboardShortcut> keyCapture;
        internal ConfigEntry<bool> headshotFx;
        internal ConfigEntry<string> annVoice;
        /// <summary>
        /// Selecting the first entry is what UseGameAnnouncer checks for. The config's
        /// AcceptableValueList limits the setting to these two strings.
        /// </summary>
        internal static readonly string[] AnnouncerVoicesOpt = new[] { "Holdfast arena + Warlord", "Warlord only" };
        /// <summary>
        /// Latched the first time the game's arena announcer fails. It only stops GameAnnouncer
        /// from logging the failure again, and it turns UseGameAnnouncer false.
        /// </summary>
        bool gameAnnouncerBroken;
        /// <summary>
        /// These entries are read each time they are used rather than cached, so a toggle in the
        /// menu takes effect on the next kill or frame.
        /// </summary>
        internal ConfigEntry<bool> killOn;
        internal ConfigEntry<bool> killTick;
        internal ConfigEntry<bool> killDing;
        internal ConfigEntry<bool> annOn;
        internal ConfigEntry<bool> annMulti;
        internal ConfigEntry<bool> annStreak;
        internal ConfigEntry<bool> annFirst;
        internal ConfigEntry<bool> annHeadshot;
        internal ConfigEntry<bool> annLong;
        internal ConfigEntry<bool> annMelee;
        internal ConfigEntry<bool> deathThud;
        internal ConfigEntry<float> killVol;
        internal ConfigEntry<float> annVol;

        internal ConfigEntry<string> musicSource;
        internal ConfigEntry<string> musicEra;
        internal ConfigEntry<bool> musicShuffle;
        internal ConfigEntry<float> musicVol;
        /// <summary>
        /// ScanMusic, TickMusic and TabMusic compare musicSource against these strings literally.
        /// Renaming an entry here means changing those literals too.
        /// </summary>
        internal static readonly string[] MusicModes = new[] { "Game music", "Marches", "My music", "Marches + my music" };
        /// <summary>
        /// ScanMusic matches the era literally as well. A value outside this array is treated as
        /// "Everything".
        /// </summary>
        internal static readonly string[] MusicEras = new[] {
            "Everything", "Napoleonic", "WW1 (both sides)", "WW1 Entente & USA", "WW1 Central Powers" };
        /// <summary>
        /// Extensions Files accepts from the user's music folder. TypeFor maps .mp4 and .m4a to
        /// AudioType.ACC, and a file that then fails to decode is added to badFiles.
        /// </summary>
        internal static readonly string[] MusicExt = new[] { ".ogg", ".mp3", ".wav", ".mp4", ".m4a" };
        /// <summary>
        /// Name of the game's MasterAudio bus that MuteGameMusic silences while a replacement track
        /// plays. The same string is reused as the config section name for the music settings.
        /// </summary>
        const string GameMusicBus = "Menu Music";

        /// <summary>
        /// Source carrying the newest track. During a crossfade NextTrack swaps it between
        /// musicSourceA and musicSourceB, and the outgoing source moves to oldSource.
        /// </summary>
        AudioSource currentSource;
        /// <summary>
        /// Full paths of the playable tracks, in the order ScanMusic built them. Indices into it
        /// are what trackIndex and the shuffle bag hold.
        /// </summary>
        internal readonly List<string> tracks = new List<string>();
        /// <summary>
        /// -1 means no track has been chosen since the last scan, so PickNext starts at index 0.
        /// </summary>
        int trackIndex = -1;
        internal int myTrackCount;
        /// <summary>
        /// Shown in the music tab. ScanMusic sets it to the size of badFiles.
        /// </summary>
        internal int skippedTracks;
        internal string nowPlaying;
        /// <summary>
        /// True while a track's clip loads. TickMusic and NextTrack both do nothing while it is
        /// set, so only one load runs at a time.
        /// </summary>
        bool loadingTrack;
        /// <summary>
        /// Starts far in the past, so the two-second "just started" grace period in TickMusic does
        /// not apply before the first track.
        /// </summary>
        float trackStartedAt = -10f;
        /// <summary>
        /// Paths that failed to load in this session. ScanMusic removes them from every later scan,
        /// so a bad file is tried only once.
        /// </summary>
        readonly HashSet<string> badFiles = new HashSet<string>();
        readonly System.Random rng = new System.Random();
        /// <summary>
        /// Cached bus state, so MuteGameMusic skips repeated MasterAudio calls for a state already
        /// set.
        /// </summary>
        bool gameBusMuted;
        bool wantMusic;
        /// <summary>
        /// Overall music fade, 0 to 1. It fades in over 2 s when music is wanted and out over 0.8 s
        /// when it is not.
        /// </summary>
        float fade;
        /// <summary>
        /// Crossfade progress of currentSource, 0 to 1 over CrossFade seconds. It maps to volume
        /// through a sine curve in TickMusic.
        /// </summary>
        float newGain = 1f;
        /// <summary>
        /// Shuffle bag of track indices left to play. PickNext refills it once it is empty, and
        /// ScanMusic clears it.
        /// </summary>
        readonly List<int> bag = new List<int>();
        /// <summary>
        /// Clip owned by this code and playing on currentSource. It is destroyed once a later track
        /// replaces it, so decoded audio does not pile up.
        /// </summary>
        AudioClip currentClip;
        /// <summary>
        /// Crossfade length in seconds. It also sets how early before a track's end the next one
        /// starts.
        /// </summary>
        const float CrossFade = 4f;
        /// <summary>
        /// The two music sources that crossfades alternate between. A is the source built in
        /// BuildAudio, and B is created on first use in NextTrack.
        /// </summary>
        AudioSource musicSourceA, musicSourceB;
        /// <summary>
        /// Outgoing source and clip during a crossfade. oldGain falls from 1 to 0, after which
        /// TickMusic stops the source and destroys the clip.
        /// </summary>
        AudioSource oldSource;
        AudioClip oldClip;
        float oldGain;

        internal ConfigEntry<bool> seasonOn;
        internal ConfigEntry<bool> seasonMenu;
        internal ConfigEntry<bool> seasonScoreboard;
        internal ConfigEntry<bool> seasonBackdrop;
        internal ConfigEntry<string> seasonForce;
        internal ConfigEntry<float> seasonDensity;
        internal ConfigEntry<int> shotScale;
        internal ConfigEntry<bool> shotCleanCapture;
        internal ConfigEntry<bool> shotHideInMode;
        /// <summary>
        /// The first entry means "decide by the date". ActiveSeason returns the other strings, and
        /// those same strings are the switch keys in UpdateBackdrop and the season argument to
        /// sim.Step.
        /// </summary>
        internal static readonly string[] SeasonNames =
        {
            "Automatic (by date)", "Winter snow", "New Year fireworks",
            "4th of July fireworks", "Halloween embers",
        };
        /// <summary>
        /// Season particle state. TickSeasons resets it when the season changes, steps it once per
        /// visible frame, and hands its alphaQuads and glowQuads lists to the two overlay layers.
        /// </summary>
        readonly FxSim sim = new FxSim();
        /// <summary>
        /// One generated gradient per season. They are used when the game's menu art texture can't
        /// be found, and are created once and reused.
        /// </summary>
        readonly Dictionary<string, Texture2D> gradients = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Time of the last logged warning. Warn drops any other warning within 5 s of it.
        /// </summary>
        float lastWarn;
        /// <summary>
        /// Single toast slot. A new Toast replaces the text and expiry time, and DrawToast clears
        /// it once expired.
        /// </summary>
        string toast;
        float toastUntil;

        /// <summary>
        /// HideHud skips the root canvas whose GameObject has this name, so the season overlay is
        /// never hidden along with the game HUD.
        /// </summary>
        internal const string FxCanvasName = "HoldfastExtras Season FX";
        GameObject fxRoot;
        FxGraphic fxAlpha, fxGlow;
        RawImage backdrop;
        Texture art;
        /// <summary>
        /// Throttle for looking up the menu art: at most four searches, at least 5 s apart.
        /// </summary>
        float nextArtSearch;
        int artSearches;
        /// <summary>
        /// Texture names UpdateBackdrop looks for among loaded Texture2D objects to use as the
        /// backdrop art.
        /// </summary>
        static readonly string[] ArtNames =
        {
            "hui-event-sch-event-image-1", "hui-event-sch-event-image-2",
            "hui-event-sch-event-image-3",
        };
        /// <summary>
        /// Fade of the season overlay, 0 to 1. Both particle layers and the backdrop alpha follow
        /// it.
        /// </summary>
        float fxFade;
        /// <summary>
        /// Last season drawn. TickSeasons uses it to notice a change and to keep drawing during a
        /// fade-out after ActiveSeason turns null.
        /// </summary>
        string fxSeason;
        float fxTime;
        internal bool shotMode;
        /// <summary>
        /// Next unscaled time TickShotMode rescans for canvases to hide.
        /// </summary>
        float nextCanvasScan;
        /// <summary>
        /// True while CaptureRoutine runs, so a second capture request is ignored.
        /// </summary>
        bool capturing;
        /// <summary>
        /// Only the canvases this code disabled, so ShowHud turns back on those and nothing the
        /// game hid itself.
        /// </summary>
        readonly List<Canvas> hiddenCanvases = new List<Canvas>();

        internal bool menuOpen;
        /// <summary>
        /// Set for the frames around a capture so OnGUI draws nothing into the picture.
        /// </summary>
        bool hideOverlayForCapture;
        /// <summary>
        /// The game's mouse-unlock flag as it was when the menu opened. SetMenu restores it on
        /// close.
        /// </summary>
        bool savedUnlock;
        /// <summary>
        /// Index into Tabs. DrawMenu's switch dispatches on it, so the order of Tabs and of the
        /// switch cases must match.
        /// </summary>
        int tab;
        /// <summary>
        /// The key binding waiting for a new key, or null. While it is set, Update ignores hotkeys
        /// and Escape does not close the menu.
        /// </summary>
        internal ConfigEntry<KeyboardShortcut> listening;
        static readonly string[] Tabs = { "SOUNDS", "MUSIC", "SEASONS", "SCREENSHOTS", "DISCORD", "KEYS" };
        /// <summary>
        /// Menu palette. BuildStyles turns these colors into 1×1 textures that the IMGUI styles
        /// use.
        /// </summary>
        static readonly Color Gold = new Color32(0xC9, 0xA2, 0x4A, 0xFF);
        static readonly Color GoldDim = new Color32(0x7D, 0x66, 0x33, 0xFF);
        static readonly Color Ink = new Color32(0xE9, 0xDF, 0xC6, 0xFF);
        static readonly Color Muted = new Color32(0x9C, 0x93, 0x80, 0xFF);
        static readonly Color Panel = new Color32(0x14, 0x13, 0x10, 0xF2);
        static readonly Color Row = new Color32(0x22, 0x20, 0x1B, 0xFF);
        static readonly Color RowHot = new Color32(0x2E, 0x2A, 0x22, 0xFF);
        /// <summary>
        /// Built lazily by BuildStyles on the first OnGUI call that draws, because GUI.skin can
        /// only be read inside OnGUI.
        /// </summary>
        Texture2D texPanel, texRow, texRowHot, texGold, texGoldDim, texBlack;
        GUIStyle sTitle, sSub, sLabel, sMuted, sTab, sTabOn, sBtn, sValue, sToast, sSmallBtn, sHs;
        /// <summary>
        /// Layout cursor for the menu tabs. DrawMenu sets body and resets y each frame, and
        /// NextRow, Section and Note move y downward.
        /// </summary>
        Rect body;
        float y;

        // ---- headshot marker ----------------------------------------------
        internal float hsAt = -10f;

        internal ConfigEntry<string> headshotStyle;
        /// <summary>
        /// Indices 0 to 4 line up with HeadshotSoundFor and with the switch in SpawnHeadshot. Index
        /// 5 picks one of those at random, and index 6 turns the effect off.
        /// </summary>
        internal static readonly string[] HeadshotStyles = new[] {
            "Powdered wig", "Jackpot", "Firework", "Champagne", "Laurel crown", "Random", "None" };
        static readonly string[] HeadshotSoundFor = new[] {
            "hs_wig", "hs_jackpot", "hs_firework_launch", "hs_champagne", "hs_laurel" };
        /// <summary>
        /// Effects fade out between 35 m and 70 m from the camera and are not spawned beyond 70 m.
        /// The 3D sounds roll off linearly to 80 m.
        /// </summary>
        const float FxFadeStart = 35f, FxFadeEnd = 70f, SoundMaxDistance = 80f;
        /// <summary>
        /// Screen height divided by 1080, clamped to 0.8–2. OnGUI recomputes it every frame, and
        /// every menu size goes through it via U.
        /// </summary>
        float uiScale = 1f;
        /// <summary>
        /// Live headshot particles. Add caps the list at 1400 and drops anything beyond that.
        /// </summary>
        readonly List<WorldParticle> wparts = new List<WorldParticle>(512);
        /// <summary>
        /// Random source for the world effects, separate from the shuffle rng.
        /// </summary>
        readonly System.Random wr = new System.Random();
        /// <summary>
        /// Overlay canvas for the headshot effects and its two layers. EnsureWorldFx creates them,
        /// and TickWorldFx deactivates the canvas when no particles are left.
        /// </summary>
        GameObject wRoot;
        FxGraphic wAlpha, wGlow;
        /// <summary>
        /// Pool of 3D sources for effect sounds, at most six. Play3D reuses idle ones and takes
        /// over the first source when all are busy.
        /// </summary>
        readonly List<AudioSource> wAudio = new List<AudioSource>();
        /// <summary>
        /// Burst colors. Firework picks one at random per rocket, and RocketBurst uses it for the
        /// shower.
        /// </summary>
        static readonly Color[] RocketCols = {
            new Color(1f, 0.3f, 0.3f), new Color(1f, 0.85f, 0.4f),
            new Color(0.45f, 0.7f, 1f), new Color(0.5f, 1f, 0.6f),
            new Color(0.85f, 0.5f, 1f), Color.white };
        /// <summary>
        /// Extra size factor applied to every world particle after perspective scaling.
        /// </summary>
        const float FxScale = 1.7f;

        /// <summary>
        /// Builds three non-spatial sources. The music source does not loop, because TickMusic
        /// decides when a track ends and moves on by itself.
        /// </summary>
        void BuildAudio()
        {
            sfxSource = MakeSource("HoldfastExtras SFX");
            voiceSource = MakeSource("HoldfastExtras Voice");
            currentSource = MakeSource("HoldfastExtras Music");
            currentSource.loop = false;
        }

        /// <summary>
        /// The source lives on its own hidden GameObject that survives scene loads.
        /// ignoreListenerPause keeps it playing while the listener is paused, and reverb zones are
        /// bypassed so the sound stays dry.
        /// </summary>
        AudioSource MakeSource(string n)
        {
            GameObject g = new GameObject(n);
            DontDestroyOnLoad(g);
            g.hideFlags = HideFlags.HideAndDontSave;
            AudioSource s = g.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.ignoreListenerPause = true;
            s.priority = 16;
            s.bypassReverbZones = true;
            return s;
        }

        /// <summary>
        /// Clears clips first, so after a reload a name is missing until its new load finishes, and
        /// names whose files are gone stay missing. Each found file loads in its own coroutine, so
        /// clips fill in over the next frames in no fixed order.
        /// </summary>
        void LoadSounds()
        {
            clips.Clear();
            foreach (string n in SoundNames)
            {
                string path = FindSound(Path.Combine(UserDir, "MySounds"), n);
                if (path == null) path = FindSound(Path.Combine(PluginDir, "sounds"), n);
                if (path == null) path = FindAnywhere(n);
                if (path != null)
                    StartCoroutine(LoadClip(path, false, c => { if (c != null) { c.name = n; clips[n] = c; } }));
            }
        }

        /// <summary>
        /// Searches every subfolder of the plugin folder. Extensions are tried in the order .ogg,
        /// .wav, .mp3, and the first with any match wins. An IO error ends the search with null.
        /// </summary>
        string FindAnywhere(string n)
        {
            try
            {
                foreach (string ext in new[] { ".ogg", ".wav", ".mp3" })
                {
                    var found = Directory.GetFiles(PluginDir, n + ext, SearchOption.AllDirectories);
                    if (found.Length > 0) return found[0];
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Checks only this one folder for the exact name with each extension in turn. No match
        /// gives null.
        /// </summary>
        static string FindSound(string dir, string n)
        {
            foreach (string ext in new[] { ".ogg", ".wav", ".mp3" })
            {
                string p = Path.Combine(dir, n + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        /// <summary>
        /// Picks Unity's decoder from the lower-cased extension. Anything unlisted returns
        /// AudioType.UNKNOWN and is left to UnityWebRequest to handle or reject.
        /// </summary>
        internal static AudioType TypeFor(string path)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".ogg") return AudioType.OGGVORBIS;
            if (ext == ".wav") return AudioType.WAV;
            if (ext == ".mp3") return AudioType.MPEG;
            if (ext == ".mp4" || ext == ".m4a" || ext == ".aac") return AudioType.ACC;
            return AudioType.UNKNOWN;
        }

        /// <summary>
        /// Loads a local file as an AudioClip through UnityWebRequest, using the file URI built by
        /// Uri.AbsoluteUri. It calls done exactly once, with the clip or with null: when the
        /// request can't be built, when it reports an error, or when reading the content throws.
        /// Both callers pass stream false, so clips load fully.
        /// </summary>
        internal IEnumerator LoadClip(string path, bool stream, Action<AudioClip> done)
        {
            AudioClip clip = null;
            UnityWebRequest req = null;
            try
            {
                req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, TypeFor(path));
                var handler = (DownloadHandlerAudioClip)req.downloadHandler;
                handler.streamAudio = stream;
                handler.compressed = !stream;
            }
            catch (Exception e) { Warn("load " + Path.GetFileName(path), e); }
            // If building the request failed, the caller still gets its callback, so a flag like
            // loadingTrack is never left set.
            if (req == null) { done(null); yield break; }
            yield return req.SendWebRequest();
            try
            {
                if (string.IsNullOrEmpty(req.error))
                {
                    clip = DownloadHandlerAudioClip.GetContent(req);
                    // A non-streamed clip that Unity left unloaded is asked to load its audio data
                    // now, so the first play doesn't stall.
                    if (clip != null && !stream && clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
                }
                else Logger.LogWarning("Could not load " + Path.GetFileName(path) + ": " + req.error);
            }
            catch (Exception e) { Warn("load " + Path.GetFileName(path), e); clip = null; }
            finally
            {
                // The request is disposed on every path. The clip taken from it is kept.
                req.Dispose();
            }
            // done runs after the try/finally, so an exception thrown by a callback is not caught
            // and logged as a load failure.
            done(clip);
        }

        /// <summary>
        /// Plays a named effect at the kill-sound volume. A missing or null clip plays nothing.
        /// </summary>
        void PlaySfx(string n)
        {
            AudioClip c;
            if (clips.TryGetValue(n, out c) && c != null) sfxSource.PlayOneShot(c, killVol.Value);
        }

        /// <summary>
        /// Keeps the highest-priority line asked for before TickAudio's next play. An equal
        /// priority replaces the queued one. Example: Say("a", 2) then Say("b", 1) keeps "a", but a
        /// later Say("c", 2) replaces it.
        /// </summary>
        void Say(string n, int priority)
        {
            if (!annOn.Value || !clips.ContainsKey(n)) return;
            if (priority >= pendingPri) { pendingLine = n; pendingPri = priority; }
        }

        bool UseGameAnnouncer { get { return annVoice.Value == AnnouncerVoicesOpt[0] && !gameAnnouncerBroken; } }
        /// <summary>
        /// Any exception while asking the game state manager counts as "not in Melee Arena".
        /// </summary>
        static bool InArenaMode
        {
            get
            {
                try { return ClientHoldfastGameStateManager.Instance.GameplayMode == GameplayMode.MeleeArena; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Plays a line through the game's own audio player. A null result counts as a failure.
        /// Failures are logged once and latch gameAnnouncerBroken, but later calls still try to
        /// play.
        /// </summary>
        void GameAnnouncer(ArenaAnnouncerVoices v)
        {
            if (!annOn.Value) return;
            try
            {
                var s = ClientComponentReferenceManager.ClientInstance.audioPlayer.PlayArenaAnnouncerVoice(v);
                if (s == null) throw new Exception("no sound group");
            }
            catch (Exception e)
            {
                if (!gameAnnouncerBroken) Logger.LogWarning("Couldn't play Holdfast's arena announcer (" + e.Message + ").");
                gameAnnouncerBroken = true;
            }
        }

        internal void TestGameAnnouncer()
        {
            GameAnnouncer(ArenaAnnouncerVoices.Unstoppable);
        }

        /// <summary>
        /// Plays the queued line once the voice is free, then marks the next slot free after 85% of
        /// the clip's length. Example: a 2 s line lets the next line start after 1.7 s, and the
        /// Stop at that point cuts the last 0.3 s.
        /// </summary>
        void TickAudio()
        {
            if (pendingLine == null || Time.unscaledTime < voiceFreeAt) return;
            AudioClip c;
            if (clips.TryGetValue(pendingLine, out c) && c != null)
            {
                voiceSource.Stop();
                voiceSource.clip = c;
                voiceSource.volume = annVol.Value;
                voiceSource.Play();
                voiceFreeAt = Time.unscaledTime + c.length * 0.85f;
            }
            // The queue is cleared even when the clip is missing, so a missing sound can't block
            // every later line.
            pendingLine = null;
            pendingPri = -1;
        }

        // ---- gameplay ------------------------------------------------------

        void TickRound()
        {
            try
            {
                var sm = ClientHoldfastGameStateManager.Instance;
                var round = (sm != null && InBattle) ? sm.RoundIdentifier : int.MinValue;
                if (round != lastRound)
                {
                    lastRound = round;
                    streak = 0;
                    roundKills = 0;
                }
                var cm = ClientComponentReferenceManager.ClientInstance;
                var me = cm != null && cm.clientRoundPlayerManager != null ? cm.clientRoundPlayerManager.LocalPlayer : null;
                bool alive = me != null && me.PlayerBase != null && me.PlayerBase.SpawnedAndAlive;
                // The thud needs both the master kill-sound switch and its own toggle.
                if (wasAlive && !alive && InBattle) { streak = 0; if (killOn.Value && deathThud.Value) PlaySfx("death_thud"); }
                wasAlive = alive;
            }
            catch { }
        }

        // Hooked onto ScoreLogUI.DisplayScore, which fires once for every killed or scored action
        // in the game, including other players'. The audio is then played on the player's local
        // client only.
        static void ScorePostfix(ClientRoundPlayer killer, ClientRoundPlayer victim, ScorableAction scorableAction)
        {
            try
            {
                // Stops on plugin not ready, kill sounds off, no killer, or a self-kill.
                if (I == null || !I.killOn.Value || killer == null || killer == victim) return;
                var kill = scorableAction as PlayerKilledPlayerScorableAction;
                // Scores that are not player kills, and kills the game flags as team kills, are
                // ignored.
                if (kill == null || kill.TeamKill) return;
                var cm = ClientComponentReferenceManager.ClientInstance;
                var me = cm != null && cm.clientRoundPlayerManager != null ? cm.clientRoundPlayerManager.LocalPlayer : null;
                if (me == null || killer != me) return;   // only my own kills
                // A same-faction victim is also skipped, checked separately from the TeamKill
                // flag.
                if (killer.PlayerStartData != null && victim != null && victim.PlayerStartData != null
                    && killer.PlayerStartData.Faction == victim.PlayerStartData.Faction) return;
                I.OnMyKill(kill);
                if (kill.Headshot)
                {
                    // The effect starts from the victim's body. HeadshotAt does nothing if that
                    // position can't be read.
                    I.HeadshotAt(victim);
                }
            }
            catch (Exception e) { if (I != null) I.Warn("kill", e); }
        }

        /// <summary>
        /// Counts the kill, picks the marker or the tick, and triggers streak calls. The game's
        /// KillStreak is used when positive, otherwise the plugin's own counter.
        /// </summary>
        void OnMyKill(PlayerKilledPlayerScorableAction a)
        {
            streak++;
            roundKills++;
            int streakNow = a.KillStreak > 0 ? a.KillStreak : streak;

            // A headshot with the marker on sets hsAt, which OnGUI animates, and plays no tick.
            // Every other kill plays the tick when that is enabled.
            if (a.Headshot && headshotFx.Value) hsAt = Time.unscaledTime; else if (killTick.Value) PlaySfx("kill_tick");

            // streak announcer
            if (annStreak.Value && annOn.Value && !InArenaMode)
            {
                // Streak 3 gives KillingSpree, 4 Dominating, 5 Unstoppable, and 6, 9, 12 and so on
                // give OhThatsBrutal. Example: 7 gives (7 − 6) % 3 = 1, so no call. Outside Melee
                // Arena only, per the check above.
                ArenaAnnouncerVoices v = streakNow == 5 ? ArenaAnnouncerVoices.Unstoppable :
                    streakNow == 4 ? ArenaAnnouncerVoices.Dominating :
                    streakNow == 3 ? ArenaAnnouncerVoices.KillingSpree :
                    (streakNow >= 6 && (streakNow - 6) % 3 == 0) ? ArenaAnnouncerVoices.OhThatsBrutal : ArenaAnnouncerVoices.None;
                if (v != ArenaAnnouncerVoices.None)
                {
                    GameAnnouncer(v);
                    // The drum roll plays together with the call, and only when the kill tick is
                    // enabled.
                    if (killTick.Value) PlaySfx("streak_roll");
                }
            }
        }

        // ---- test kit (Sounds tab) -----------------------------------------
        internal void TestKillSound(int i)
        {
            // Cases follow the order of the four test buttons in TabKills. Any other index does
            // nothing.
            switch (i)
            {
                case 0: PlaySfx("kill_tick");                              break;
                case 1: TestHeadshot(); break;
                case 2: PlaySfx("streak_roll"); TestGameAnnouncer();                 break;
                case 3: GameAnnouncer(ArenaAnnouncerVoices.OhThatsBrutal);                 break;
            }
        }

        // ---- menu music ----------------------------------------------------
        internal string MyMusicDir { get { return Path.Combine(UserDir, "MyMusic"); } }

        /// <summary>
        /// Rebuilds tracks for the current mode: bundled marches filtered by era prefix in the
        /// order Napoleonic, Entente, Central, then the user's own files. Known bad files are
        /// removed, and the bag and index reset so the next pick starts fresh. Example: "WW1
        /// Entente &amp; USA" keeps only "WW1 Entente - " files.
        /// </summary>
        internal void ScanMusic()
        {
            tracks.Clear();
            myTrackCount = 0;
            string mode = musicSource.Value;
            if (mode == "Marches" || mode == "Marches + my music")
            {
                string era = musicEra.Value;
                var bundled = BundledTracks();
                bool all = era == "Everything" || Array.IndexOf(MusicEras, era) < 0;
                if (all || era == "Napoleonic")
                    tracks.AddRange(bundled.Where(f => Path.GetFileName(f).StartsWith("Napoleonic - ")));
                if (all || era == "WW1 (both sides)" || era == "WW1 Entente & USA")
                    tracks.AddRange(bundled.Where(f => Path.GetFileName(f).StartsWith("WW1 Entente - ")));
                if (all || era == "WW1 (both sides)" || era == "WW1 Central Powers")
                    tracks.AddRange(bundled.Where(f => Path.GetFileName(f).StartsWith("WW1 Central - ")));
                if (tracks.Count == 0) Logger.LogWarning("No bundled menu music found under " + PluginDir);
            }
            if (mode == "My music" || mode == "Marches + my music")
            {
                var mine = Files(MyMusicDir);
                myTrackCount = mine.Count;
                tracks.AddRange(mine);
            }
            tracks.RemoveAll(t => badFiles.Contains(t));
            bag.Clear();
            // Counts every path in badFiles, whether or not the current mode would list it.
            skippedTracks = badFiles.Count;
            trackIndex = -1;
        }

        /// <summary>
        /// Finds the bundled marches anywhere under the plugin folder by one of the three file-name
        /// prefixes and sorts them by file name, ignoring case. Any IO error gives an empty list.
        /// </summary>
        List<string> BundledTracks()
        {
            try
            {
                return Directory.GetFiles(PluginDir, "*.ogg", SearchOption.AllDirectories)
                    .Where(f => { string n = Path.GetFileName(f); return n.StartsWith("Napoleonic - ") || n.StartsWith("WW1 Entente - ") || n.StartsWith("WW1 Central - "); })
                    .OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Lists only the top level of the folder, keeps files whose lower-cased extension is in
        /// MusicExt, and sorts by full path, ignoring case. A missing folder or an IO error gives
        /// an empty list.
        /// </summary>
        static List<string> Files(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return new List<string>();
                return Directory.GetFiles(dir).Where(f => MusicExt.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// The game's menu music volume, clamped to 0–1. If any part of the chain is missing or
        /// throws, it reads as 0.3.
        /// </summary>
        static float GameMenuVolume
        {
            get
            {
                try { return Mathf.Clamp01(GameOptionsCollectionManager.Instance.GameOptions.AudioOptions.backgroundMusicVolume); }
                catch { return 0.3f; }
            }
        }

        /// <summary>
        /// Music plays only in the main menu, with a mode other than game music, at least one
        /// track, and both volumes above zero. The volume is fade × own volume × game volume × 2.
        /// Example: 0.6 × 0.5 × 2 gives 0.6 at full fade.
        /// </summary>
        void TickMusic()
        {
            wantMusic = musicSource.Value != "Game music" && InMenu && tracks.Count > 0 && GameMenuVolume > 0f && musicVol.Value > 0f;
            fade = Mathf.MoveTowards(fade, wantMusic ? 1f : 0f, Time.unscaledDeltaTime / (wantMusic ? 2f : 0.8f));
            float target = fade * musicVol.Value * GameMenuVolume * 2f;
            newGain = Mathf.MoveTowards(newGain, 1f, Time.unscaledDeltaTime / CrossFade);
            // Equal-power crossfade: halfway through, sin(0.5 · π/2) ≈ 0.71 for both tracks, so
            // the total loudness doesn't dip.
            currentSource.volume = target * Mathf.Sin(newGain * Mathf.PI / 2f);
            if (oldSource != null)
            {
                // The outgoing track fades over the same CrossFade seconds. Once silent or
                // stopped, its source is released and its clip destroyed.
                oldGain = Mathf.MoveTowards(oldGain, 0f, Time.unscaledDeltaTime / CrossFade);
                oldSource.volume = target * Mathf.Sin(oldGain * Mathf.PI / 2f);
                if (oldGain <= 0f || !oldSource.isPlaying)
                {
                    oldSource.Stop(); oldSource.clip = null;
                    if (oldClip != null) Destroy(oldClip);
                    oldClip = null; oldSource = null;
                }
            }
            if (wantMusic)
            {
                // The game's menu music is muted only while one of these sources is actually
                // playing, so a slow load doesn't leave silence.
                MuteGameMusic(currentSource.isPlaying || (oldSource != null && oldSource.isPlaying));
                if (loadingTrack) return;
                var clip = currentSource.clip;
                // A track counts as failed when it isn't playing, started more than 2 s ago, and
                // its clip isn't still loading. It ends CrossFade seconds before its length, but
                // only if longer than 12 s. Example: a 180 s track hands over at 176 s, and a 10 s
                // clip simply plays out and then reads as failed.
                bool justStarted = Time.unscaledTime - trackStartedAt < 2f;
                bool failed = !currentSource.isPlaying && !justStarted && (clip == null || clip.loadState != AudioDataLoadState.Loading);
                bool ended = currentSource.isPlaying && clip != null && clip.length > 12f && currentSource.time >= clip.length - CrossFade;
                if (clip == null || failed || ended) NextTrack(1);
            }
            else if (fade <= 0f)
            {
                if (currentSource.isPlaying) currentSource.Stop();
                if (oldSource != null) { oldSource.Stop(); oldSource = null; }
                MuteGameMusic(false);
            }
        }

        /// <summary>
        /// Forward picks with shuffle on and two or more tracks come from a bag. The bag is
        /// refilled with every index except the current one, so no track repeats until all have
        /// played and a refill can't repeat the last track. Otherwise the list order wraps.
        /// Example: index 0 going back in 5 tracks gives 4.
        /// </summary>
        int PickNext(int dir)
        {
            if (musicShuffle.Value && tracks.Count > 1 && dir > 0)
            {
                if (bag.Count == 0)
                    for (int i = 0; i < tracks.Count; i++) if (i != trackIndex) bag.Add(i);
                int k = rng.Next(bag.Count);
                int v = bag[k]; bag.RemoveAt(k);
                return v;
            }
            return trackIndex < 0 ? 0 : (int)Mathf.Repeat(trackIndex + dir, tracks.Count);
        }

        /// <summary>
        /// Does nothing if the bus is already in the wanted state. With no MasterAudio instance it
        /// returns without recording the state, so the next call tries again. After an exception
        /// the state is recorded anyway, so a failing call isn't repeated every frame.
        /// </summary>
        void MuteGameMusic(bool mute)
        {
            if (mute == gameBusMuted) return;
            try
            {
                if (DarkTonic.MasterAudio.MasterAudio.Instance == null) return;
                if (mute) DarkTonic.MasterAudio.MasterAudio.MuteBus(GameMusicBus);
                else DarkTonic.MasterAudio.MasterAudio.UnmuteBus(GameMusicBus, true);
                gameBusMuted = mute;
            }
            catch (Exception e) { Warn("menu music bus", e); gameBusMuted = mute; }
        }

        /// <summary>
        /// Picks the next index and loads that file asynchronously. loadingTrack blocks further
        /// picks and TickMusic's checks until the callback runs.
        /// </summary>
        internal void NextTrack(int dir)
        {
            if (tracks.Count == 0 || loadingTrack) return;
            int idx = Mathf.Clamp(PickNext(dir), 0, tracks.Count - 1);
            trackIndex = idx;
            string path = tracks[idx];
            loadingTrack = true;
            StartCoroutine(LoadClip(path, false, clip =>
            {
                loadingTrack = false;
                // An unreadable file is recorded as bad, and ScanMusic then drops it from tracks
                // and resets the index and shuffle bag.
                if (clip == null)
                {
                    badFiles.Add(path);
                    Logger.LogWarning("Skipped " + Path.GetFileName(path) + " (Holdfast can't read that file type; convert it to .mp3 or .ogg).");
                    ScanMusic();
                    return;
                }
                // The second source is created only on the first track change.
                if (musicSourceB == null) { musicSourceB = MakeSource("HoldfastExtras Music B"); musicSourceB.loop = false; }
                // A crossfade still in progress is cut off, so at most two tracks ever sound at
                // once.
                if (oldSource != null)
                {
                    oldSource.Stop(); oldSource.clip = null;
                }
                // A clip whose source was dropped by a fade-out or StopMusic is freed here too.
                if (oldClip != null) Destroy(oldClip);
                // A playing track becomes the outgoing one and the new track starts at gain 0. If
                // nothing is playing, the old clip is destroyed and the new track starts at full
                // gain.
                if (currentSource.isPlaying)
                {
                    oldSource = currentSource; oldClip = currentClip; oldGain = 1f; newGain = 0f;
                }
                else
                {
                    currentSource.clip = null;
                    if (currentClip != null) Destroy(currentClip);
                    newGain = 1f;
                }
                // Remembers the original source as A, so the next line can alternate the new track
                // between A and B.
                if (musicSourceA == null) musicSourceA = currentSource;
                if (oldSource != null)
                    currentSource = oldSource == musicSourceA ? musicSourceB : musicSourceA;
                currentClip = clip;
                currentSource.clip = clip;
                currentSource.Play();
                trackStartedAt = Time.unscaledTime;
                // The pretty name shows in the music tab and in the log line below.
                nowPlaying = Pretty(path);
                Logger.LogInfo("Menu music: " + nowPlaying + " (" + clip.length.ToString("0") + " s, volume " + currentSource.volume.ToString("0.00") + ")");
            }));
        }

        /// <summary>
        /// Strips the extension, then an era prefix, then a leading two-digit "NN - " number.
        /// Example: "Napoleonic - 03 - Some March.ogg" gives "Some March".
        /// </summary>
        internal static string Pretty(string path)
        {
            string n = Path.GetFileNameWithoutExtension(path);
            foreach (var p in new[] { "Napoleonic - ", "WW1 Entente - ", "WW1 Central - " }) if (n.StartsWith(p)) n = n.Substring(p.Length);
            if (n.Length > 5 && char.IsDigit(n[0]) && char.IsDigit(n[1])) { if (n.Substring(2, 3) == " - ") n = n.Substring(5); }
            return n;
        }

        /// <summary>
        /// After the stop, TickMusic sees the current source idle and past its grace period, so it
        /// reads the track as failed and picks a new one from the fresh list on the next frame.
        /// </summary>
        internal void RestartMusic() { StopMusic(); ScanMusic(); }

        /// <summary>
        /// Stops both sources and gives the game its music back. Clips are not destroyed here.
        /// NextTrack frees them on the next track change.
        /// </summary>
        void StopMusic()
        {
            try { currentSource.Stop(); if (oldSource != null) oldSource.Stop(); oldSource = null; }
            catch { }
            nowPlaying = null;
            MuteGameMusic(false);
        }

        /// <summary>
        /// Creates the folder if needed, then opens it with the system shell through Process.Start.
        /// </summary>
        internal void OpenMusicFolder()
        {
            try { Directory.CreateDirectory(MyMusicDir); System.Diagnostics.Process.Start(MyMusicDir); }
            catch (Exception e) { Warn("open folder", e); }
        }

        void Awake()
        {
            I = this;
            useGUILayout = false;
            PluginDir = Path.GetDirectoryName(Info.Location);
            UserDir = Path.Combine(Paths.ConfigPath, "HoldfastExtras");
            try { Directory.CreateDirectory(Path.Combine(UserDir, "MyMusic")); Directory.CreateDirectory(Path.Combine(UserDir, "MySounds")); }
            catch { }

            keyMenu = Config.Bind("Keys", "Open menu", new KeyboardShortcut(KeyCode.F8), "Opens the Holdfast Extras menu.");
            keyShotMode = Config.Bind("Keys", "Screenshot mode", new KeyboardShortcut(KeyCode.F10), "Hides the whole HUD until you press it again.");
            keyCapture = Config.Bind("Keys", "Take screenshot", new KeyboardShortcut(KeyCode.F9), "Saves a screenshot to Pictures\\Holdfast Extras.");

            killOn = Config.Bind("Kill Sounds", "Enabled", true, "Master switch for kill sounds and the announcer.");
            killTick = Config.Bind("Kill Sounds", "Kill confirm tick", true, "A short wood-block tick when you get a kill.");
            killDing = Config.Bind("Kill Sounds", "Headshot ding", true, "Play the headshot effect's own sound (3D: quieter the further away).");
            headshotFx = Config.Bind("Kill Sounds", "Headshot marker", true, "A gold hit-marker and HEADSHOT pop at your crosshair on headshot kills.");
            // The AcceptableValueList makes BepInEx reject styles outside HeadshotStyles, which
            // SpawnHeadshot relies on for its indices.
            headshotStyle = Config.Bind("Kill Sounds", "Headshot effect", "Random", new ConfigDescription("What bursts out of the head on your headshot kills (each has its own sound).", new AcceptableValueList<string>(HeadshotStyles)));
            deathThud = Config.Bind("Kill Sounds", "Death thud", false, "A soft drum thud when you die."); killVol = Config.Bind("Kill Sounds", "Sound volume", 0.6f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            annOn = Config.Bind("Announcer", "Enabled", true, "Voice lines for multi kills and streaks.");
            annVoice = Config.Bind("Announcer", "Voice", AnnouncerVoicesOpt[0], new ConfigDescription("Streaks by Holdfast's own arena announcer (from your game files) with the WARLORD voice for first blood, multi kills and headshots; or WARLORD for everything.", new AcceptableValueList<string>(AnnouncerVoicesOpt)));
            annMulti = Config.Bind("Announcer", "Multi kills", true, "Double / Triple / Multi kill / Massacre.");
            annStreak = Config.Bind("Announcer", "Kill streaks", true, "Kill-streak calls at 3, 4/5, 5/7 and up.");
            annFirst = Config.Bind("Announcer", "First kill of the round", true, "\"First blood!\" on your first kill each round.");
            annHeadshot = Config.Bind("Announcer", "Headshot line", true, "Says \"Headshot!\" (the ding still plays when this is off).");
            annLong = Config.Bind("Announcer", "Long shot line", true, "Says \"Long shot!\" when the game marks a long-range kill.");
            annMelee = Config.Bind("Announcer", "Melee line", true, "Says \"Cold steel!\" on melee kills.");
            annVol = Config.Bind("Announcer", "Voice volume", 0.7f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            // The section name comes from GameMusicBus, so it reads "Menu Music". The default mode
            // is "Marches + my music".
            musicSource = Config.Bind(GameMusicBus, "Play", MusicModes[3], new ConfigDescription("What plays in the main menu.", new AcceptableValueList<string>(MusicModes)));
            musicEra = Config.Bind(GameMusicBus, "Bundled music", MusicEras[0], new ConfigDescription("Which of the bundled sets to play.", new AcceptableValueList<string>(MusicEras)));
            musicShuffle = Config.Bind(GameMusicBus, "Shuffle", true, "");
            musicVol = Config.Bind(GameMusicBus, "Volume", 0.6f, new ConfigDescription("Multiplied by the game's own menu music volume.", new AcceptableValueRange<float>(0f, 1f)));
            seasonOn = Config.Bind("Seasons", "Enabled", true, "Snow in winter, fireworks at New Year and the 4th of July, embers at Halloween.");
            seasonMenu = Config.Bind("Seasons", "Main menu background", true, "Season effects in the main menu, behind Holdfast's own buttons and panels.");
            seasonBackdrop = Config.Bind("Seasons", "Themed menu background", true, "Recolours the main menu background to match the season (Holdfast's own menu art, from your game files).");
            seasonScoreboard = Config.Bind("Seasons", "Behind the scoreboard", true, "Season effects behind the scoreboard while you hold it open in a battle. Never shown during normal play.");
            seasonForce = Config.Bind("Seasons", "Season", SeasonNames[0], new ConfigDescription("Pick one to preview it any time of year.", new AcceptableValueList<string>(SeasonNames)));
            seasonDensity = Config.Bind("Seasons", "Amount", 0.6f, new ConfigDescription("", new AcceptableValueRange<float>(0.1f, 1f)));
            shotScale = Config.Bind("Screenshots", "Resolution multiplier", 1, new ConfigDescription("2 = double resolution (bigger files).", new AcceptableValueRange<int>(1, 4)));
            shotCleanCapture = Config.Bind("Screenshots", "Hide HUD in screenshots", true, "Takes the picture without the HUD even when screenshot mode is off.");
            shotHideInMode = Config.Bind("Screenshots", "Hide season effects in screenshot mode", false, "");

            BuildAudio();
            try
            {
                var harmony = new Harmony(Guid);
                var m = AccessTools.Method(typeof(ScoreLogUI), "DisplayScore");
                harmony.Patch(m, postfix: new HarmonyMethod(typeof(Extras), "ScorePostfix"));
            }
            catch (Exception e) { Logger.LogWarning("Could not hook the score log, kill sounds are off: " + e.Message); }
            // Sounds load through coroutines started here, so clips fill in over the first frames
            // after load.
            LoadSounds();
            ScanMusic();
            Toast("Holdfast Extras: press " + keyMenu.Value.ToString() + " for the menu", 6f);
            Logger.LogInfo(Name + " " + Version + " loaded. Press " + keyMenu.Value.ToString() + " for the menu.");
        }

        /// <summary>
        /// In battle means connected, level running, a map loaded and no map load in progress. Any
        /// exception reads as false.
        /// </summary>
        internal static bool InBattle
        {
            get
            {
                try
                {
                    var sm = ClientHoldfastGameStateManager.Instance;
                    return sm != null && ConnectionManager.Connected && sm.LevelRunning && sm.CurrentLoadedMap != null && !sm.InMapLoadingProcess;
                }
                catch { return false; }
            }
        }

        internal static bool Loading
        {
            get
            {
                try { var sm = ClientHoldfastGameStateManager.Instance; return sm != null && sm.InMapLoadingProcess; }
                catch { return false; }
            }
        }

        /// <summary>
        /// False while a map loads. Otherwise the player is in the menu when not connected. If the
        /// connection check throws, it falls back to "not in battle".
        /// </summary>
        internal static bool InMenu
        {
            get
            {
                if (Loading) return false;
                try { return !ConnectionManager.Connected; }
                catch { return !InBattle; }
            }
        }

        /// <summary>
        /// True when the UI focus is on a legacy or TextMeshPro input field. Update uses it so
        /// typing in chat doesn't fire hotkeys.
        /// </summary>
        internal static bool Typing()
        {
            try
            {
                var cur = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                return cur != null && (cur.GetComponent<InputField>() != null || cur.GetComponent<TMPro.TMP_InputField>() != null);
            }
            catch { return false; }
        }

        /// <summary>
        /// A shortcut with no main key never counts as pressed, so a cleared binding stays inert.
        /// </summary>
        static bool Pressed(ConfigEntry<KeyboardShortcut> k)
        {
            var s = k.Value;
            return s.MainKey != KeyCode.None && s.IsDown();
        }

        /// <summary>
        /// Hotkeys fire only when no key is being rebound and no text field has focus, at most one
        /// per frame. Escape closes the menu unless a rebind is waiting, since ListenForKey uses
        /// Escape to cancel that. One try covers all the ticks, so an exception skips the rest of
        /// that frame's ticks.
        /// </summary>
        void Update()
        {
            try
            {
                if (listening == null && !Typing())
                {
                    if (Pressed(keyMenu)) SetMenu(!menuOpen);
                    else if (Pressed(keyShotMode)) SetShotMode(!shotMode);
                    else if (Pressed(keyCapture)) Capture();
                }
                if (menuOpen && Input.GetKeyDown(KeyCode.Escape) && listening == null) SetMenu(false);
                if (shotMode && Input.GetKeyDown(KeyCode.Escape)) SetShotMode(false);
                if (menuOpen) KeepMouseFree();
                TickRound();
                TickAudio();
                TickMusic();
                TickSeasons(Time.unscaledDeltaTime);
                TickShotMode();
                TickWorldFx(Time.unscaledDeltaTime);
            }
            catch (Exception e) { Warn("update", e); }
        }

        /// <summary>
        /// Gives the HUD back, restores the mouse flag, saves the config and unmutes the game's
        /// music. Any failure is swallowed, since the plugin is going away.
        /// </summary>
        void OnDestroy() { try { SetShotMode(false); SetMenu(false); StopMusic(); } catch { } }

        /// <summary>
        /// Logs at most one warning every 5 s. Warnings inside that window are dropped, not queued.
        /// </summary>
        internal void Warn(string where, Exception e)
        {
            if (Time.unscaledTime - lastWarn < 5f) return;
            lastWarn = Time.unscaledTime;
            Logger.LogWarning(where + ": " + e.Message);
        }

        internal void Toast(string text, float seconds = 2.5f)
        {
            toast = text;
            toastUntil = Time.unscaledTime + seconds;
        }

        // ---- seasons -------------------------------------------------------

        internal string ActiveSeason
        {
            // A season picked in the menu always wins. Otherwise the local date decides, with the
            // single-day fireworks checks first, so a day inside the New Year or July window gets
            // fireworks rather than snow. Outside every window it returns null.
            get
            {
                string forced = seasonForce.Value;
                if (forced != SeasonNames[0]) return forced;
                var d = DateTime.Now;
                if (d.Month == 12 && d.Day == 31 || d.Month == 1 && d.Day == 1) return "New Year fireworks";
                if (d.Month == 7 && d.Day == 4) return "4th of July fireworks";
                if (d.Month == 10 && d.Day >= 24) return "Halloween embers";
                if (d.Month == 12 || d.Month == 1 && d.Day <= 6) return "Winter snow";
                return null;
            }
        }

        /// <summary>
        /// True while the game's scoreboard is showing. Any exception reads as false.
        /// </summary>
        static bool ScoreboardOpen
        {
            get
            {
                try
                {
                    var cm = ClientComponentReferenceManager.ClientInstance;
                    return cm != null && cm.scoreboardManager != null && cm.scoreboardManager.Showing;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Never during map loads. In screenshot mode with season effects hidden, also never. In
        /// the menu it follows the menu toggle, and in battle it needs the scoreboard toggle and an
        /// open scoreboard.
        /// </summary>
        bool SeasonWanted
        {
            get
            {
                if (!seasonOn.Value || ActiveSeason == null || Loading) return false;
                if (shotMode && shotHideInMode.Value) return false;
                if (InMenu) return seasonMenu.Value;
                return InBattle && seasonScoreboard.Value && ScoreboardOpen;
            }
        }

        /// <summary>
        /// Built once and kept across scenes. The overlay canvas uses sorting order -500, so
        /// canvases with a higher order draw over it. Children draw in sibling order: backdrop,
        /// then the alpha layer, then the additive glow layer.
        /// </summary>
        void EnsureFx()
        {
            if (fxRoot != null) return;
            fxRoot = new GameObject(FxCanvasName);
            DontDestroyOnLoad(fxRoot);
            var canvas = fxRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -500;
            canvas.pixelPerfect = false;
            Texture2D atlas = FxArt.Build();

            var go = new GameObject("Backdrop");
            go.transform.SetParent(fxRoot.transform, false);
            backdrop = go.AddComponent<RawImage>();
            backdrop.raycastTarget = false;
            RectTransform br = backdrop.rectTransform;
            br.anchorMin = Vector2.zero; br.anchorMax = Vector2.one;
            br.offsetMin = Vector2.zero; br.offsetMax = Vector2.zero;

            fxAlpha = MakeLayer("Snow", atlas, null);
            fxGlow = MakeLayer("Glow", atlas, FxArt.AdditiveMaterial());
        }

        /// <summary>
        /// Stretches the layer over the whole canvas with its pivot at the bottom-left corner, so
        /// local coordinates start there.
        /// </summary>
        FxGraphic MakeLayer(string n, Texture2D atlas, Material mat)
        {
            var go = new GameObject(n);
            go.transform.SetParent(fxRoot.transform, false);
            var g = go.AddComponent<FxGraphic>();
            g.atlas = atlas;
            g.raycastTarget = false;
            if (mat != null) g.material = mat;
            RectTransform rt = g.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = Vector2.zero;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return g;
        }

        /// <summary>
        /// Fades in over 0.6 s and out over 0.35 s, and deactivates the canvas once fully out.
        /// While fading out after the season ends it keeps drawing fxSeason. A season change resets
        /// the simulation. dt is capped at 50 ms so a hitch doesn't throw particles.
        /// </summary>
        void TickSeasons(float dt)
        {
            bool want = SeasonWanted;
            fxFade = Mathf.MoveTowards(fxFade, want ? 1f : 0f, dt / (want ? 0.6f : 0.35f));
            if (fxFade <= 0f)
            {
                if (fxRoot != null && fxRoot.activeSelf) fxRoot.SetActive(false);
                return;
            }
            EnsureFx();
            if (!fxRoot.activeSelf) fxRoot.SetActive(true);
            string season = ActiveSeason ?? fxSeason;
            if (season != fxSeason) { fxSeason = season; sim.Reset(); }
            dt = Mathf.Min(dt, 0.05f);
            fxTime += dt;
            sim.Step(season, dt, fxTime, Screen.width, Screen.height, seasonDensity.Value);
            UpdateBackdrop(season);
            fxAlpha.quads = sim.alphaQuads;
            fxAlpha.fade = fxFade;
            // Quads are handed over by reference, and marking the vertices dirty makes both layers
            // rebuild their mesh this frame.
            fxAlpha.SetVerticesDirty();
            fxGlow.quads = sim.glowQuads;
            fxGlow.fade = fxFade;
            fxGlow.SetVerticesDirty();
        }

        /// <summary>
        /// Shown only in the main menu with the backdrop toggle on. It uses the game's menu art
        /// tinted toward the season, or a generated gradient when the art can't be found. Its alpha
        /// follows fxFade.
        /// </summary>
        void UpdateBackdrop(string season)
        {
            if (backdrop == null) return;
            bool show = InMenu && seasonBackdrop.Value && season != null;
            backdrop.enabled = show;
            if (!show) return;
            // Searches all loaded Texture2D objects for one of ArtNames at least 1024 px wide. It
            // stops after four tries, 5 s apart, or once found.
            if (art == null && artSearches < 4 && Time.unscaledTime >= nextArtSearch)
            {
                nextArtSearch = Time.unscaledTime + 5f;
                artSearches++;
                try
                {
                    foreach (var t in Resources.FindObjectsOfTypeAll<Texture2D>())
                        if (t != null && Array.IndexOf(ArtNames, t.name) >= 0 && t.width >= 1024) { art = t; break; }
                }
                catch { }
            }
            // wash the menu's own art towards the season, so the menu stays readable
            Color tint, top, bottom;
            switch (season)
            {
                case "Winter snow": tint = new Color(0.62f, 0.72f, 0.88f); top = new Color(0.55f, 0.66f, 0.80f); bottom = new Color(0.20f, 0.24f, 0.30f); break;
                case "Halloween embers": tint = new Color(0.50f, 0.27f, 0.17f); top = new Color(0.18f, 0.08f, 0.05f); bottom = new Color(0.05f, 0.02f, 0.02f); break;
                default: tint = new Color(0.26f, 0.29f, 0.42f); top = new Color(0.03f, 0.04f, 0.09f); bottom = new Color(0.10f, 0.12f, 0.20f); break;
            }
            Texture tex = art;
            Color color = tint;
            // Without art, the gradient already carries the season's colors, so it is drawn
            // untinted.
            if (tex == null)
            {
                Texture2D g;
                if (!gradients.TryGetValue(season, out g))
                {
                    g = Gradient(top, bottom);
                    gradients[season] = g;
                }
                tex = g;
                color = Color.white;
            }
            backdrop.texture = tex;
            color.a = fxFade;
            backdrop.color = color;
            // cover without distortion: crop the source to the screen's own proportions
            float screen = (float)Screen.width / Mathf.Max(1, Screen.height);
            float src = (float)tex.width / Mathf.Max(1, tex.height);
            // Example: a 16:9 screen (1.78) over 4:3 art (1.33) takes the middle 0.75 of the art's
            // height, starting at 0.125, and stretches it to fill the screen.
            backdrop.uvRect = screen > src
                ? new Rect(0f, (1f - src / screen) / 2f, 1f, src / screen)
                : new Rect((1f - screen / src) / 2f, 0f, screen / src, 1f);
        }

        /// <summary>
        /// Builds a 64×128 texture blended from bottom to top with a smoothstep curve. Row 0 is the
        /// bottom of a Unity texture, so the bottom color sits at the base. Example: the centre
        /// column keeps full brightness and the edge columns drop to 0.65.
        /// </summary>
        static Texture2D Gradient(Color top, Color bottom)
        {
            const int w = 64, h = 128;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float v = y / (float)(h - 1);
                    float fromCentre = x / (float)(w - 1) - 0.5f;
                    Color c = Color.Lerp(bottom, top, v * v * (3f - 2f * v));
                    // fromCentre runs from −0.5 to 0.5, so 4 fromCentre² goes from 0 at the centre
                    // to 1 at the edges. This darkens the sides by up to 35%.
                    c *= 1f - 0.35f * fromCentre * fromCentre * 4f;
                    c.a = 1f;
                    t.SetPixel(x, y, c);
                }
            }
            t.Apply();
            return t;
        }

        // ---- screenshots ---------------------------------------------------

        internal string ShotDir
        {
            // Uses the user's Pictures folder, or a Screenshots folder in the game root if that
            // path is empty, plus a subfolder named after the plugin.
            get
            {
                string pics = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrEmpty(pics)) pics = Path.Combine(Paths.GameRootPath, "Screenshots");
                return Path.Combine(pics, Name);
            }
        }

        /// <summary>
        /// Turning the mode on closes the menu, hides the HUD and shows a short reminder toast.
        /// Turning it off re-enables every canvas it hid.
        /// </summary>
        internal void SetShotMode(bool on)
        {
            if (on == shotMode) return;
            shotMode = on;
            if (on)
            {
                SetMenu(false);
                HideHud();
                Toast("Screenshot mode - press " + keyShotMode.Value.ToString() + " to bring the HUD back", 2f);
            }
            else ShowHud();
        }

        /// <summary>
        /// Disables every enabled root canvas and remembers it. Canvases already disabled are
        /// skipped, so repeated calls from TickShotMode add no duplicates and leave canvases the
        /// game hid itself alone.
        /// </summary>
        void HideHud()
        {
            try
            {
                foreach (var c in FindObjectsOfType<Canvas>())
                {
                    if (c == null || !c.enabled || !c.isRootCanvas) continue;
                    // The season canvas, matched by name, and the headshot effects' canvas are never
                    // hidden. Whether effects show in screenshot mode is decided by SeasonWanted and
                    // TickWorldFx instead.
                    if (c.gameObject.name == FxCanvasName || c.gameObject == wRoot) continue;
                    c.enabled = false;
                    hiddenCanvases.Add(c);
                }
            }
            catch (Exception e) { Warn("hide hud", e); }
        }

        /// <summary>
        /// Re-enables only the remembered canvases, skipping any that were destroyed meanwhile,
        /// then forgets them.
        /// </summary>
        void ShowHud()
        {
            foreach (var c in hiddenCanvases) try { if (c != null) c.enabled = true; } catch { }
            hiddenCanvases.Clear();
        }
        /// <summary>
        /// Rescans every 0.5 s to hide canvases created after the mode began. A map load ends
        /// screenshot mode.
        /// </summary>
        void TickShotMode()
        {
            if (!shotMode) return;
            if (Loading) { SetShotMode(false); return; }
            if (Time.unscaledTime >= nextCanvasScan)
            {
                nextCanvasScan = Time.unscaledTime + 0.5f;
                HideHud();
            }
        }

        internal void Capture()
        {
            if (capturing) return;
            StartCoroutine(CaptureRoutine());
        }

        /// <summary>
        /// Hides the HUD, unless screenshot mode already did, and blanks the IMGUI overlay. It
        /// waits one frame so the hidden UI is gone from the picture, and since CaptureScreenshot
        /// writes at the end of a frame it waits two more before putting things back. The scale is
        /// clamped to 1–4.
        /// </summary>
        IEnumerator CaptureRoutine()
        {
            capturing = true;
            bool hideNow = !shotMode && shotCleanCapture.Value;
            if (menuOpen) SetMenu(false);
            if (hideNow) HideHud();
            hideOverlayForCapture = true;
            yield return null;
            string file = null;
            try
            {
                Directory.CreateDirectory(ShotDir);
                // The file name carries the local time to the second.
                file = Path.Combine(ShotDir, "Holdfast " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".png");
                ScreenCapture.CaptureScreenshot(file, Mathf.Clamp(shotScale.Value, 1, 4));
            }
            catch (Exception e) { Warn("screenshot", e); file = null; }
            yield return null; yield return null;
            hideOverlayForCapture = false;
            if (hideNow) ShowHud();
            capturing = false;
            if (file != null) Toast("Saved " + Path.GetFileName(file) + "  (Pictures\\Holdfast Extras)");
        }

        internal void OpenShotFolder()
        {
            try { Directory.CreateDirectory(ShotDir); System.Diagnostics.Process.Start(ShotDir); }
            catch (Exception e) { Warn("open folder", e); }
        }

        // ---- menu ----------------------------------------------------------

        internal void SetMenu(bool open)
        {
            // Either way, a pending key rebind is cancelled. Opening saves the game's mouse-unlock
            // flag, because KeepMouseFree overwrites it every frame while the menu is open.
            // Closing restores it and saves the config.
            if (open == menuOpen) return;
            menuOpen = open;
            listening = null;
            var gv = GlobalVars();
            if (open) { if (gv != null) { savedUnlock = gv.ShouldUnlockMouse; } }
            else
            {
                if (gv != null) gv.ShouldUnlockMouse = savedUnlock;
                try { Config.Save(); } catch { }
            }
        }

        /// <summary>
        /// The game's global client variables, or null if the component manager is missing or
        /// throws.
        /// </summary>
        static ClientGlobalVariables GlobalVars()
        {
            try
            {
                var cm = ClientComponentReferenceManager.ClientInstance;
                return cm != null ? cm.clientGlobalVariables : null;
            }
            catch { return null; }
        }

        // The game grabs and hides the cursor while a round is running; this keeps it usable
        // for the menu.
        void KeepMouseFree()
        {
            // Called every frame while the menu is open, since the game's own code could take the
            // cursor back.
            var gv = GlobalVars();
            if (gv != null) gv.ShouldUnlockMouse = true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// A 1×1 solid-color texture, used by the menu to fill rects.
        /// </summary>
        static Texture2D Tex(Color c)
        {
            var t = new Texture2D(1, 1);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Runs its body once. sTitle being set marks the styles as built. Font sizes are left to
        /// ScaleStyles.
        /// </summary>
        void BuildStyles()
        {
            if (sTitle != null) return;
            texPanel = Tex(Panel);
            texRow = Tex(Row);
            texRowHot = Tex(RowHot);
            texGold = Tex(Gold);
            texGoldDim = Tex(GoldDim);
            texBlack = Tex(new Color(0f, 0f, 0f, 0.55f));
            sTitle = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            sTitle.normal.textColor = Gold;
            sSub = new GUIStyle(sTitle) { fontStyle = FontStyle.Bold };
            sSub.normal.textColor = Gold;
            sLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false };
            sLabel.normal.textColor = Ink;
            sMuted = new GUIStyle(sLabel) { wordWrap = true, alignment = TextAnchor.UpperLeft };
            sMuted.normal.textColor = Muted;
            sValue = new GUIStyle(sLabel) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sValue.normal.textColor = Ink;
            sTab = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sTab.normal.textColor = Muted; sTab.hover.textColor = Ink;
            sTabOn = new GUIStyle(sTab); sTabOn.normal.textColor = Gold; sTabOn.hover.textColor = Gold;
            sBtn = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            sBtn.normal.background = texGoldDim; sBtn.normal.textColor = Ink;
            sBtn.hover.background = texGold; sBtn.hover.textColor = new Color32(0x14, 0x13, 0x10, 0xFF);
            sBtn.active.background = texGold; sBtn.active.textColor = new Color32(0x14, 0x13, 0x10, 0xFF);
            sSmallBtn = new GUIStyle(sBtn);
            sToast = new GUIStyle(sLabel) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        }

        /// <summary>
        /// Scales the base sizes by uiScale each frame. Example: a 1440 px high screen gives 1.33,
        /// so the title becomes 29 px.
        /// </summary>
        void ScaleStyles()
        {
            int f(float px) { return Mathf.RoundToInt(px * uiScale); }
            sTitle.fontSize = f(22);
            sSub.fontSize = f(14);
            sLabel.fontSize = f(14);
            sMuted.fontSize = f(12);
            sValue.fontSize = f(13);
            sTab.fontSize = f(12);
            sTabOn.fontSize = f(12);
            sBtn.fontSize = f(13);
            sSmallBtn.fontSize = f(12);
            sToast.fontSize = f(15);
        }
        /// <summary>
        /// Draws above other IMGUI, and draws nothing during a capture or when there is no toast,
        /// menu or running marker. Example: a 720 px screen gives 0.67, clamped up to 0.8.
        /// </summary>
        void OnGUI()
        {
            try
            {
                GUI.depth = -1000;
                if (hideOverlayForCapture) return;
                bool hsAnim = headshotFx.Value && Time.unscaledTime - hsAt < 0.9f;
                if (toast == null && !menuOpen && !hsAnim) return;
                BuildStyles();
                uiScale = Mathf.Clamp(Screen.height / 1080f, 0.8f, 2f);
                ScaleStyles();
                if (hsAnim && Time.unscaledTime - hsAt < 0.9f) DrawHeadshot(Time.unscaledTime - hsAt);
                if (toast != null) DrawToast();
                if (menuOpen) DrawMenu();
            }
            catch (Exception e) { Warn("ui", e); }
        }

        /// <summary>A gold hit-marker and HEADSHOT label that pop at the crosshair on a headshot kill.</summary>
        void DrawHeadshot(float t)
        {
            // Draws only on Repaint, since the marker takes no input.
            if (Event.current.type != EventType.Repaint) return;
            if (sHs == null)
                sHs = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            // Example: at t = 0.55 s the marker alpha is 1 − 0.2 / 0.4 = 0.5 while the text is
            // still at 0.88.
            float pop = t < 0.08f ? Mathf.Lerp(1.45f, 1f, t / 0.08f) : 1f;            // scale punch
            float alpha = t < 0.35f ? 1f : Mathf.Clamp01(1f - (t - 0.35f) / 0.40f);   // fade marker out
            float textA = t < 0.50f ? 1f : Mathf.Clamp01(1f - (t - 0.50f) / 0.40f);    // text fades slower
            Vector2 c = new Vector2(Screen.width / 2f, Screen.height / 2f);
            float u = uiScale * pop;
            // The arm thickness never goes below 2 px, so the marker stays visible at small
            // scales.
            float gap = 7f * u, len = 11f * u, th = Mathf.Max(2f, 2.6f * u);
            Matrix4x4 saved = GUI.matrix;
            Color savedCol = GUI.color;
            // Each of the four arms is drawn as a dark rect 1 px larger on every side, then the
            // gold arm on top, for contrast on bright scenes.
            for (int i = 0; i < 4; i++)
            {
                float ang = 45f + 90f * i;                // NW, NE, SE, SW
                // The matrix is reset before each rotation so the rotations don't add up.
                GUI.matrix = saved;
                GUIUtility.RotateAroundPivot(ang, c);
                GUI.color = new Color(0f, 0f, 0f, 0.55f * alpha);
                GUI.DrawTexture(new Rect(c.x + gap - 1f, c.y - th / 2f - 1f, len + 2f, th + 2f), Texture2D.whiteTexture);
                GUI.color = new Color(1f, 0.86f, 0.45f, alpha);
                GUI.DrawTexture(new Rect(c.x + gap, c.y - th / 2f, len, th), Texture2D.whiteTexture);
            }
            GUI.matrix = saved;
            sHs.fontSize = Mathf.RoundToInt(15f * uiScale);
            // The label slides down by up to 6 px as it fades.
            Rect lr = new Rect(c.x - 120f * uiScale, c.y + 26f * uiScale + (1f - textA) * 6f * uiScale, 240f * uiScale, 24f * uiScale);
            sHs.normal.textColor = new Color(0f, 0f, 0f, 0.6f * textA);
            // A dark copy offset by 1 px acts as a shadow behind the gold text.
            GUI.Label(new Rect(lr.x + 1f, lr.y + 1f, lr.width, lr.height), "HEADSHOT", sHs);
            sHs.normal.textColor = new Color(1f, 0.86f, 0.45f, textA);
            GUI.Label(lr, "HEADSHOT", sHs);
            // Color is restored here, and the matrix was already reset after the arms.
            GUI.color = savedCol;
        }

        void DrawToast()
        {
            // The toast expires the first time it is drawn past its end time.
            if (Time.unscaledTime > toastUntil) { toast = null; return; }
            // The panel is as wide as the text plus 40 px, scaled, and sits centred near the top
            // of the screen.
            float w = sToast.CalcSize(new GUIContent(toast)).x + 40f * uiScale;
            float h = 36f * uiScale;
            Rect r = new Rect((Screen.width - w) / 2f, 24f * uiScale, w, h);
            GUI.DrawTexture(r, texPanel);
            GUI.DrawTexture(new Rect(r.x, r.yMax - 2f * uiScale, r.width, 2f * uiScale), texGold);
            sToast.normal.textColor = Ink;
            GUI.Label(r, toast, sToast);
        }

        // ---- menu layout ---------------------------------------------------

        float U(float v) { return v * uiScale; }

        /// <summary>
        /// Takes a full-width row at the cursor and moves the cursor down by its height plus a 4 px
        /// gap, scaled.
        /// </summary>
        Rect NextRow(float h)
        {
            Rect r = new Rect(body.x, y, body.width, U(h));
            y += U(h) + U(4);
            return r;
        }

        void Section(string text)
        {
            y += U(6);
            var r = new Rect(body.x, y, body.width, U(22));
            GUI.Label(r, text.ToUpperInvariant(), sSub);
            GUI.DrawTexture(new Rect(body.x, r.yMax, body.width, Mathf.Max(1f, U(1))), texGoldDim);
            y += U(30);
        }

        /// <summary>
        /// Wraps the text to the body width and moves the cursor down by the wrapped height, so
        /// long notes push later rows down.
        /// </summary>
        void Note(string text)
        {
            float h = sMuted.CalcHeight(new GUIContent(text), body.width);
            GUI.Label(new Rect(body.x, y, body.width, h), text, sMuted);
            y += h + U(6);
        }

        /// <summary>
        /// A row background, highlighted while the mouse is over it.
        /// </summary>
        Rect RowBg(float h = 30f)
        {
            var r = NextRow(h);
            bool hot = r.Contains(Event.current.mousePosition);
            GUI.DrawTexture(r, hot ? texRowHot : texRow);
            return r;
        }

        /// <summary>
        /// The whole row is an invisible button, so a click anywhere on it flips the value. The
        /// knob sits right when on and left when off.
        /// </summary>
        void Toggle(string label, ConfigEntry<bool> e)
        {
            var r = RowBg();
            GUI.Label(new Rect(r.x + U(12), r.y, r.width - U(80), r.height), label, sLabel);
            var box = new Rect(r.xMax - U(58), r.y + U(7), U(46), r.height - U(14));
            GUI.DrawTexture(box, e.Value ? texGold : texBlack);
            var knob = new Rect(e.Value ? box.xMax - box.height : box.x, box.y, box.height, box.height);
            GUI.DrawTexture(new Rect(knob.x + U(2), knob.y + U(2), knob.width - U(4), knob.height - U(4)), e.Value ? texPanel : texGoldDim);
            if (GUI.Button(r, GUIContent.none, GUIStyle.none)) e.Value = !e.Value;
        }

        /// <summary>
        /// Clicks and drags within 6 px of the bar set the value and consume the event. The label
        /// shows the position within the range, not the value. Example: a click a quarter along a
        /// 0.1–1 bar stores 0.325 and shows 25%.
        /// </summary>
        void Slider(string label, ConfigEntry<float> e, float min = 0f, float max = 1f)
        {
            var r = RowBg();
            GUI.Label(new Rect(r.x + U(12), r.y, r.width * 0.45f, r.height), label, sLabel);
            var bar = new Rect(r.x + r.width * 0.48f, r.y + r.height / 2f - U(3), r.width * 0.38f, U(6));
            GUI.DrawTexture(bar, texBlack);
            float t = Mathf.InverseLerp(min, max, e.Value);
            GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * t, bar.height), texGold);
            GUI.DrawTexture(new Rect(bar.x + bar.width * t - U(5), bar.y - U(5), U(10), U(16)), texGold);
            GUI.Label(new Rect(bar.xMax + U(8), r.y, r.xMax - bar.xMax - U(12), r.height), Mathf.RoundToInt(t * 100f) + "%", sValue);
            Rect area = new Rect(bar.x - U(6), r.y, bar.width + U(12), r.height);
            Event ev = Event.current;
            if ((ev.type == EventType.MouseDown || ev.type == EventType.MouseDrag) && ev.button == 0 && area.Contains(ev.mousePosition))
            {
                e.Value = Mathf.Lerp(min, max, Mathf.Clamp01((ev.mousePosition.x - bar.x) / bar.width));
                ev.Use();
            }
        }

        /// <summary>
        /// A stored value missing from options shows the first option. The arrows wrap around the
        /// list and then call changed, which the music tab uses to rescan.
        /// </summary>
        void Choice(string label, ConfigEntry<string> e, string[] options, Action changed = null)
        {
            var r = RowBg();
            GUI.Label(new Rect(r.x + U(12), r.y, r.width * 0.40f, r.height), label, sLabel);
            int i = Math.Max(0, Array.IndexOf(options, e.Value));
            var left = new Rect(r.x + r.width * 0.42f, r.y + U(5), U(26), r.height - U(10));
            var right = new Rect(r.xMax - U(36), left.y, U(26), left.height);
            GUI.Label(new Rect(left.xMax, r.y, right.x - left.xMax, r.height), options[i], sValue);
            if (GUI.Button(left, "<", sSmallBtn)) { e.Value = options[(i - 1 + options.Length) % options.Length]; if (changed != null) changed(); }
            if (GUI.Button(right, ">", sSmallBtn)) { e.Value = options[(i + 1) % options.Length]; if (changed != null) changed(); }
        }

        /// <summary>Stepper for an integer value (clamped between min and max).</summary>
        void IntChoice(string label, ConfigEntry<int> e, int min, int max, string suffix)
        {
            var r = RowBg();
            GUI.Label(new Rect(r.x + U(12), r.y, r.width * 0.40f, r.height), label, sLabel);
            var left = new Rect(r.x + r.width * 0.42f, r.y + U(5), U(26), r.height - U(10));
            var right = new Rect(r.xMax - U(36), left.y, U(26), left.height);
            GUI.Label(new Rect(left.xMax, r.y, right.x - left.xMax, r.height), e.Value + suffix, sValue);
            if (GUI.Button(left, "<", sSmallBtn)) e.Value = Mathf.Max(min, e.Value - 1);
            if (GUI.Button(right, ">", sSmallBtn)) e.Value = Mathf.Min(max, e.Value + 1);
        }

        /// <summary>
        /// Returns true when any button was clicked, discarding which one.
        /// </summary>
        bool Buttons(params string[] labels)
        {
            int which;
            return Buttons(out which, labels);
        }

        /// <summary>
        /// Lays the buttons out at equal widths with 8 px gaps in one row and reports the clicked
        /// index, or -1.
        /// </summary>
        bool Buttons(out int which, params string[] labels)
        {
            which = -1;
            var r = NextRow(32);
            float gap = U(8);
            float bw = (r.width - gap * (labels.Length - 1)) / labels.Length;
            for (int i = 0; i < labels.Length; i++)
                if (GUI.Button(new Rect(r.x + i * (bw + gap), r.y, bw, r.height), labels[i], sBtn)) which = i;
            return which >= 0;
        }

        /// <summary>
        /// Clicking starts listening for this binding, and clicking again cancels. Only one binding
        /// listens at a time.
        /// </summary>
        void KeyRow(string label, ConfigEntry<KeyboardShortcut> e)
        {
            var r = RowBg();
            GUI.Label(new Rect(r.x + U(12), r.y, r.width * 0.5f, r.height), label, sLabel);
            var b = new Rect(r.xMax - U(170), r.y + U(5), U(158), r.height - U(10));
            string text = listening == e ? "Press a key..." : (e.Value.MainKey == KeyCode.None ? "Not set" : e.Value.ToString());
            if (GUI.Button(b, text, listening == e ? sBtn : sSmallBtn)) listening = listening == e ? null : e;
        }

        /// <summary>
        /// Escape cancels, Backspace or Delete clears the binding, and any other key binds with the
        /// held Ctrl, Shift and Alt mapped to their left-hand keys. The event is consumed so it
        /// reaches no button.
        /// </summary>
        void ListenForKey()
        {
            Event ev = Event.current;
            if (listening == null || ev.type != EventType.KeyDown || ev.keyCode == KeyCode.None) return;
            if (ev.keyCode == KeyCode.Escape) { listening = null; }
            else if (ev.keyCode == KeyCode.Backspace || ev.keyCode == KeyCode.Delete)
            {
                listening.Value = new KeyboardShortcut(KeyCode.None); listening = null;
            }
            else
            {
                var mods = new List<KeyCode>();
                if (ev.control) mods.Add(KeyCode.LeftControl);
                if (ev.shift) mods.Add(KeyCode.LeftShift);
                if (ev.alt) mods.Add(KeyCode.LeftAlt);
                listening.Value = new KeyboardShortcut(ev.keyCode, mods.ToArray());
                Toast(listening.Definition.Key + " = " + listening.Value.ToString());
                listening = null;
            }
            ev.Use();
        }

        void DrawMenu()
        {
            // The rebind key is read before any button is drawn, so the key event is consumed
            // first.
            ListenForKey();
            // The panel is capped at the screen size minus 40 px, so it fits on small screens.
            float w = Mathf.Min(U(620), Screen.width - 40f);
            float h = Mathf.Min(U(790), Screen.height - 40f);
            Rect r = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), texBlack);
            GUI.DrawTexture(r, texPanel);
            float t = Mathf.Max(1f, U(2));
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), texGold);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), texGold);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), texGoldDim);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), texGoldDim);

            float pad = U(24);
            GUI.Label(new Rect(r.x + pad, r.y + U(14), r.width - pad * 2f, U(34)), "HOLDFAST EXTRAS", sTitle);
            GUI.Label(new Rect(r.x + pad, r.y + U(44), r.width - pad * 2f, U(18)), "v" + Version + "  ·  by prilaria  ·  " + keyMenu.Value.ToString() + " or Esc to close", sMuted);
            if (GUI.Button(new Rect(r.xMax - U(44), r.y + U(14), U(28), U(28)), "X", sSmallBtn)) { SetMenu(false); return; }

            float tabY = r.y + U(72);
            float tw = (r.width - pad * 2f) / Tabs.Length;
            for (int i = 0; i < Tabs.Length; i++)
            {
                var tr = new Rect(r.x + pad + i * tw, tabY, tw, U(30));
                if (GUI.Button(tr, Tabs[i], i == tab ? sTabOn : sTab)) { tab = i; listening = null; }
                GUI.DrawTexture(new Rect(tr.x + U(6), tr.yMax - U(3), tr.width - U(12), U(3)), i == tab ? texGold : texRow);
            }
            body = new Rect(r.x + pad, tabY + U(42), r.width - pad * 2f, r.yMax - tabY - U(42) - pad);
            y = body.y;
            // A full-screen group keeps the tabs drawing in absolute screen coordinates.
            GUI.BeginGroup(new Rect(0f, 0f, Screen.width, Screen.height));
            switch (tab)
            {
                case 0: TabKills(); break;
                case 1: TabMusic(); break;
                case 2: TabSeasons(); break;
                case 3: TabShots(); break;
                case 4: TabDiscord(); break;
                case 5: TabKeys(); break;
            }
            GUI.EndGroup();
            Event ev = Event.current;
            // Mouse and scroll events over the panel are consumed after drawing, so handlers
            // running after this OnGUI see them as used.
            if (r.Contains(ev.mousePosition)) if (ev.type == EventType.MouseDown || ev.type == EventType.MouseUp || ev.type == EventType.ScrollWheel) ev.Use();
        }

        void TabKills()
        {
            Section("Sounds");
            Toggle("Kill sounds and announcer", killOn);
            Toggle("Kill confirm tick", killTick);
            Toggle("Headshot marker at the crosshair", headshotFx);
            Choice("Headshot effect (from their head)", headshotStyle, HeadshotStyles);
            Toggle("Headshot effect sound", killDing);
            // Sets hsAt as well, so the crosshair marker plays along with the test effect.
            if (Buttons("Test headshot (6 m in front of you)")) { hsAt = Time.unscaledTime; TestHeadshot(); }
            Toggle("Death thud", deathThud);
            Slider("Sound volume", killVol);
            Section("Announcer");
            Toggle("Announcer", annOn);
            Toggle("Kill streaks", annStreak);
            Note("Holdfast's own melee-arena announcer, from your game files: killing spree (3), dominating (4), unstoppable (5), oh that's brutal (6, 9, 12...). Its volume is the game's Announcer volume. In Melee Arena the game calls these itself.");
            int n;
            if (Buttons(out n, "Test tick", "Test headshot", "Test streak", "Test brutal")) { TestKillSound(n); }
        }

        void TabMusic()
        {
            Section("Main menu music");
            // Changing the mode or era stops the current track and rescans right away.
            Choice("Play", musicSource, MusicModes, RestartMusic);
            Choice("Bundled music", musicEra, MusicEras, RestartMusic);
            Toggle("Shuffle", musicShuffle);
            Slider("Volume", musicVol);
            // The status reads in order: game music mode, then no tracks, then menu or battle.
            string status = musicSource.Value == "Game music" ? "Holdfast's own menu music is playing."
                : tracks.Count == 0 ? "No tracks found. Put .mp3, .ogg or .wav files in your music folder, then press Rescan."
                : InMenu ? "Now playing: " + (nowPlaying ?? "...") : "Plays when you're back in the main menu.";
            Note(status + "  (" + tracks.Count.ToString() + " track" + (tracks.Count == 1 ? "" : "s") + (myTrackCount > 0 ? ", " + myTrackCount + " of yours" : "") + ")");
            Note("Status: " + (InMenu ? "main menu" : "in a battle") + "  ·  game menu-music volume " + Mathf.RoundToInt(GameMenuVolume * 100f) + "%  ·  " + (currentSource.isPlaying ? "playing" : "not playing") + (GameMenuVolume <= 0f ? "  (turn up Menu Music in Holdfast's audio settings)" : ""));
            if (skippedTracks > 0) Note(skippedTracks + " file(s) couldn't be read - convert .mp4/.m4a files to .mp3 or .ogg.");
            int n;
            if (Buttons(out n, "Previous", "Next", "Open my music folder", "Rescan"))
            {
                if (n == 0) NextTrack(-1);
                else if (n == 1) NextTrack(1);
                else if (n == 2) OpenMusicFolder();
                else { RestartMusic(); Toast(tracks.Count + " tracks found"); }
            }
            Note("The game's own menu music volume still applies. Bundled marches are public-domain recordings (see the README).");
        }

        void TabSeasons()
        {
            Section("Season effects");
            Toggle("Season effects", seasonOn);
            Choice("Season", seasonForce, SeasonNames);
            Toggle("Main menu background", seasonMenu);
            Toggle("  Themed menu backdrop", seasonBackdrop);
            Toggle("Behind the scoreboard in battles", seasonScoreboard);
            Slider("Amount", seasonDensity, 0.1f, 1f);
            string cur = ActiveSeason;
            Note(cur == null ? "No season right now. Pick one above to preview it."
                : "Active: " + cur + (seasonForce.Value == SeasonNames[0] ? " (by today's date)" : ""));
            Note("Snow Dec 1 - Jan 6  ·  Fireworks Dec 31 - Jan 1 and July 4  ·  Embers Oct 24 - 31. They sit behind Holdfast's menus, only on your screen, and never during normal play.");
        }

        void TabShots()
        {
            Section("Screenshot mode");
            Note(keyShotMode.Value.ToString() + " hides the whole HUD until you press it again (Esc also brings it back). " + keyCapture.Value.ToString() + " saves a picture.");
            Toggle("Hide HUD in every screenshot", shotCleanCapture);
            Toggle("Hide season effects in screenshot mode", shotHideInMode);
            IntChoice("Resolution", shotScale, 1, 4, "x");
            int n;
            if (Buttons(out n, "Screenshot mode now", "Open screenshots folder"))
            {
                if (n == 0) SetShotMode(true);
                else OpenShotFolder();
            }
            Note("Saved to " + ShotDir);
        }

        void TabDiscord()
        {
            // Reads another plugin's static instance. It is null when that plugin is not loaded,
            // and the tab then shows a note and stops.
            var d = HoldfastDiscordStatus.DiscordStatusPlugin.I;
            Section("Discord status");
            if (d == null) { Note("Discord status isn't running (it may have been switched off in BepInEx)."); return; }
            // Its settings are ConfigEntry<bool> fields, so the same Toggle rows edit them
            // directly.
            Toggle("Show Holdfast on my Discord profile", d.on);
            Toggle("Server name", d.showServer);
            Toggle("Game mode", d.showMode);
            Toggle("Map", d.showMap);
            Toggle("Class", d.showClass);
            Toggle("Class icon", d.showClassIcon);
            Toggle("Faction", d.showFaction);
            Toggle("Player count", d.showPlayers);
            Toggle("Round time", d.showTime);
            Note("Needs the Discord desktop app open on this PC, with Settings > Activity Privacy > \"Share your detected activities\" turned on. Nothing is sent anywhere except your own Discord app.");
        }

        void TabKeys()
        {
            Section("Keybinds");
            KeyRow("Open this menu", keyMenu);
            KeyRow("Screenshot mode", keyShotMode);
            KeyRow("Take screenshot", keyCapture);
            Note("Click a key, then press the new one (Ctrl / Shift / Alt combos work). Backspace clears it, Esc cancels. If a key is already used by Holdfast, pick another.");
            Section("Your own sounds");
            Note("Drop files named like the built-in ones (kill_tick, headshot_ding, rampage, triple ...) into BepInEx\\config\\HoldfastExtras\\MySounds to replace them.");
            // Reloading clears the current clips first, so sounds go quiet briefly until the new
            // loads finish.
            if (Buttons("Reload sounds")) { LoadSounds(); Toast("Sounds reloaded"); }
        }

        // ---- headshot effects ----------------------------------------------

        struct WorldParticle
        {
            /// <summary>
            /// Position and velocity in world units. life counts from spawn, including the phase
            /// delay, while max is the visible lifetime after that delay.
            /// </summary>
            public Vector3 p, v;
            public float life, max;
            public float size, rot, spin, grow;
            /// <summary>
            /// Start delay. The particle waits, undrawn, until life reaches phase, and is removed
            /// once life reaches max + phase.
            /// </summary>
            public float phase;
            public float drag, grav;
            public float flip, flipRate;
            public Color c;
            public int sprite;
            /// <summary>
            /// Flags that pick the draw path and extra motion: glow layer, velocity streak,
            /// flipping coin, sideways flutter, blinking crackle.
            /// </summary>
            public bool glow, stretch, coin, flutter, crackle;
            /// <summary>
            /// Laurel leaves orbit ringCenter at radius ringR while the centre flies with ringVel.
            /// A ringR above zero marks orbit mode until burstT.
            /// </summary>
            public Vector3 ringCenter;
            public float ringR, ringAng, ringSpeed;
            public Vector3 ringVel;
            public float burstT;
            /// <summary>
            /// A rocket sheds a trail spark whenever trail runs out and bursts in burstCol once it
            /// slows.
            /// </summary>
            public bool rocket;
            public float trail;
            public Color burstCol;
            /// <summary>Time after which the particle slows down and drifts with a flutter.</summary>
            public float floatAfter;
        }
        /// <summary>
        /// Uniform random value between a and b, from the effects' own Random.
        /// </summary>
        float W(float a, float b) { return a + (b - a) * (float)wr.NextDouble(); }

        /// <summary>
        /// A uniform random direction on the unit sphere, from a uniform height and a uniform angle
        /// around the vertical axis.
        /// </summary>
        Vector3 WSphere()
        {
            float y = W(-1f, 1f);
            float a = W(0f, 6.283f);         // 6.283 = 2π
            float r = Mathf.Sqrt(1f - y * y);
            return new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));
        }

        /// <summary>
        /// The effect origin: the model's chest bone, else the player transform plus 1.2 m up, else
        /// null if neither can be read.
        /// </summary>
        static Vector3? BodyOf(ClientRoundPlayer p)
        {
            try
            {
                var init = p.PlayerActorInitializer;
                var model = init != null ? init.CurrentModel : null;
                var bones = model != null ? model.modelBonePositions : null;
                if (bones != null && bones.chest != null) return bones.chest.position;
                if (p.PlayerTransform != null) return p.PlayerTransform.position + Vector3.up * 1.2f;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The main camera, but only while it is active and enabled. Otherwise null, and effects
        /// are neither spawned nor drawn.
        /// </summary>
        static Camera Cam
        {
            get
            {
                var c = Camera.main;
                return c != null && c.isActiveAndEnabled ? c : null;
            }
        }

        internal void HeadshotAt(ClientRoundPlayer victim)
        {
            Vector3? h = victim != null ? BodyOf(victim) : null;
            if (h == null) return;
            SpawnHeadshot(h.Value, false);
        }

        /// <summary>
        /// Spawns the effect 14 m ahead of the camera and 1.5 m lower, and skips the occlusion
        /// check so the test is always visible.
        /// </summary>
        internal void TestHeadshot()
        {
            Camera cam = Cam;
            if (cam == null) { Toast("No camera to test with right now"); return; }
            SpawnHeadshot(cam.transform.position + cam.transform.forward * 14f - Vector3.up * 1.5f, true);
        }

        /// <summary>
        /// "None" returns before any sound. "Random", or an index outside the five effects, picks
        /// one at random. The sound plays even if the effect is then skipped for distance or
        /// occlusion, since the 3D sound fades with distance by itself.
        /// </summary>
        void SpawnHeadshot(Vector3 head, bool test)
        {
            string chosen = headshotStyle.Value;
            if (chosen == HeadshotStyles[6]) return;
            int si = Array.IndexOf(HeadshotStyles, chosen);
            if (chosen == HeadshotStyles[5] || si < 0 || si >= HeadshotSoundFor.Length) si = wr.Next(HeadshotSoundFor.Length);
            Camera cam = Cam;
            float dist = cam != null ? Vector3.Distance(cam.transform.position, head) : 0f;
            if (killDing.Value) Play3D(HeadshotSoundFor[si], head);
            if (cam == null || dist > FxFadeEnd) return;
            if (!test && Blocked(cam.transform.position, head)) return;
            switch (si)
            {
                case 0: Wig(head); break;
                case 1: Jackpot(head); break;
                case 2: Firework(head); break;
                case 3: Champagne(head); break;
                case 4: Laurel(head); break;
            }
        }

        /// <summary>
        /// Casts from the camera toward the point, stopping 1.2 m short of it so colliders right at
        /// the target don't count. Hits on triggers and hits within 0.6 m of the camera are
        /// ignored. Points under 0.5 m away never count as blocked.
        /// </summary>
        static bool Blocked(Vector3 from, Vector3 to)
        {
            try
            {
                Vector3 d = to - from;
                float len = d.magnitude;
                if (len < 0.5f) return false;
                foreach (var h in Physics.RaycastAll(from, d / len, len - 1.2f))
                    if (!h.collider.isTrigger && h.distance > 0.6f) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reuses an idle pooled source. With six busy ones it takes over the first, which cuts off
        /// its sound. Sources are fully 3D with linear rolloff from 4 m to 80 m and no Doppler.
        /// </summary>
        void Play3D(string clip, Vector3 at)
        {
            AudioClip c;
            if (!clips.TryGetValue(clip, out c) || c == null) return;
            AudioSource src = null;
            foreach (var s in wAudio) if (s != null && !s.isPlaying) { src = s; break; }
            if (src == null)
            {
                if (wAudio.Count >= 6) src = wAudio[0];
                else
                {
                    GameObject g = new GameObject("HoldfastExtras 3D Sound");
                    DontDestroyOnLoad(g);
                    g.hideFlags = HideFlags.HideAndDontSave;
                    src = g.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.spatialBlend = 1f;                 // 3D
                    src.rolloffMode = AudioRolloffMode.Linear;
                    src.minDistance = 4f;
                    src.maxDistance = SoundMaxDistance;
                    src.dopplerLevel = 0f;
                    src.spread = 40f;
                    src.priority = 40;
                    wAudio.Add(src);
                }
            }
            src.transform.position = at;
            src.clip = c;
            src.volume = killVol.Value;
            src.Play();
        }

        /// <summary>
        /// Beyond 1400 live particles new ones are silently dropped, which bounds the per-frame
        /// cost.
        /// </summary>
        void Add(WorldParticle p)
        {
            if (wparts.Count >= 1400) return;
            wparts.Add(p);
        }

        /// <summary>Direction biased by `spread` about straight up.</summary>
        Vector3 Cone(float spread)
        {
            // Example: a spread of 0.18 tilts at most atan(0.18) ≈ 10° from vertical, and 0 points
            // straight up.
            Vector3 s = WSphere();
            Vector3 d = new Vector3(s.x * spread, 1f, s.z * spread);
            return d.normalized;
        }

        /// <summary>A puff of wig powder bursting out of the head.</summary>
        void Wig(Vector3 h)
        {
            // Smoke puffs are staggered 30 ms apart, so the puff builds up instead of appearing at
            // once.
            for (int i = 0; i < 16; i++)
                Add(new WorldParticle
                {
                    p = h, v = Cone(0.18f) * W(6f, 12f), max = W(1.8f, 2.6f),
                    size = W(0.30f, 0.50f), grow = W(0.7f, 1.2f), drag = 1.4f, grav = 0.6f,
                    rot = W(0f, 360f), spin = W(-60f, 60f), phase = i * 0.03f,
                    c = new Color(0.97f, 0.96f, 0.93f, 0.6f), sprite = FxArt.Smoke
                });
            // Fine powder specks with heavy gravity, so they fall faster than the smoke.
            for (int i = 0; i < 60; i++)
                Add(new WorldParticle
                {
                    p = h, v = Cone(0.35f) * W(6f, 13f), max = W(1.8f, 2.6f),
                    size = W(0.03f, 0.05f), drag = 0.9f, grav = 6f,
                    c = new Color(1f, 1f, 1f, 0.95f), sprite = FxArt.Dot
                });
            // A short flash at the origin with no velocity, drawn on the additive layer.
            Add(new WorldParticle { p = h, max = 0.25f, size = 1.2f, c = new Color(1f, 1f, 0.95f, 0.5f), sprite = FxArt.Glow, glow = true });
        }

        /// <summary>Gold coins bursting out of the head, spinning as they fall.</summary>
        void Jackpot(Vector3 h)
        {
            // The flip angle drives the coin's apparent width in TickWorldFx, so the coins look
            // like they are spinning.
            for (int i = 0; i < 40; i++)
                Add(new WorldParticle
                {
                    p = h, v = Cone(0.32f) * W(8f, 14f), max = W(2.4f, 3.2f),
                    size = W(0.12f, 0.17f), drag = 0.15f, grav = 9.8f,
                    flip = W(0f, 6.28f), flipRate = W(12f, 22f),
                    c = new Color(1f, 0.80f, 0.25f), sprite = FxArt.Coin, coin = true
                });
            Add(new WorldParticle { p = h, max = 0.3f, size = 1.4f, c = new Color(1f, 0.85f, 0.4f, 0.6f), sprite = FxArt.Glow, glow = true });
        }

        /// <summary>A rocket that climbs, then explodes in a shower of stars and crackle.</summary>
        void Firework(Vector3 h)
        {
            // At 14–15.5 m/s against 9.8 m/s² the rocket slows to 2 m/s after about 1.3 s, when
            // TickWorldFx bursts it, well within its 3 s life.
            Add(new WorldParticle
            {
                p = h, v = Cone(0.06f) * W(14f, 15.5f), max = 3f, size = 0.12f, grav = 9.8f, drag = 0.05f,
                rocket = true, burstCol = RocketCols[wr.Next(RocketCols.Length)],
                c = new Color(1f, 0.85f, 0.6f), sprite = FxArt.Streak, glow = true, stretch = true
            });
            Add(new WorldParticle { p = h, max = 0.2f, size = 1.2f, c = new Color(1f, 0.8f, 0.5f, 0.7f), sprite = FxArt.Glow, glow = true });
            // A little launch smoke rising slowly from the origin.
            for (int i = 0; i < 6; i++)
                Add(new WorldParticle
                {
                    p = h, v = WSphere() * 0.6f + Vector3.up, max = 1.2f, size = 0.30f, grow = 0.8f,
                    drag = 2f, c = new Color(0.8f, 0.78f, 0.74f, 0.45f), sprite = FxArt.Smoke
                });
        }

        /// <summary>
        /// Plays the burst sound at the burst point, then throws 90 streaks in every direction.
        /// Every third streak crackles, and a large glow and a short star flash mark the centre.
        /// </summary>
        void RocketBurst(Vector3 at, Color col)
        {
            if (killDing.Value) Play3D("hs_firework_burst", at);
            for (int i = 0; i < 90; i++)
            {
                Add(new WorldParticle
                {
                    p = at, v = WSphere() * W(8f, 11f), max = W(1.1f, 1.6f), size = 0.10f, drag = 1.6f, grav = 3f,
                    c = col, sprite = FxArt.Streak, glow = true, stretch = true, crackle = i % 3 == 0, flip = W(0f, 6.28f)
                });
            }
            Add(new WorldParticle { p = at, max = 0.3f, size = 6f, c = Color.Lerp(col, Color.white, 0.5f), sprite = FxArt.Glow, glow = true });
            Add(new WorldParticle { p = at, max = 0.15f, size = 2f, c = Color.white, sprite = FxArt.Star, glow = true });
        }

        /// <summary>A cork popping out of the head, then a spray of sparkly gold bubbles.</summary>
        void Champagne(Vector3 h)
        {
            // The cork flies straight up at 18 m/s under full gravity and spins fast.
            Add(new WorldParticle
            {
                p = h, v = new Vector3(W(-0.5f, 0.5f), 18f, W(-0.5f, 0.5f)), max = 3.6f, size = 0.12f,
                grav = 9.8f, spin = 900f, c = new Color(0.78f, 0.62f, 0.40f), sprite = FxArt.Dot
            });
            // The bubbles are staggered 8 ms apart, so the spray lasts about 0.9 s.
            for (int i = 0; i < 110; i++)
                Add(new WorldParticle
                {
                    p = h, v = Cone(0.15f) * W(9f, 15f), max = W(1.6f, 2.6f), size = W(0.04f, 0.07f),
                    drag = 0.35f, grav = 9.8f, phase = i * 0.008f, c = new Color(1f, 0.82f, 0.35f), sprite = FxArt.Dot
                });
            for (int i = 0; i < 8; i++)
                Add(new WorldParticle
                {
                    p = h, v = Cone(0.2f) * W(3f, 6f), max = 1.4f, size = 0.25f, grow = 0.6f, drag = 1.5f,
                    phase = i * 0.05f, c = new Color(1f, 0.98f, 0.9f, 0.5f), sprite = FxArt.Smoke
                });
        }

        /// <summary>A spiral wreath of laurel leaves that flies off and pops into light.</summary>
        void Laurel(Vector3 h)
        {
            // Example: the ring rises at 11 m/s, and by the burst at 1.05 s it is about 6 m up and
            // still climbing at 0.7 m/s.
            Vector3 up = Vector3.up * 11f;
            for (int i = 0; i < 24; i++)
            {
                float ang = i / 24f * 6.283f;
                // Leaves alternate ±28° of tilt and cycle through three gold shades by i % 3.
                Add(new WorldParticle
                {
                    ringCenter = h, ringVel = up, ringR = 0.45f, ringAng = ang, ringSpeed = 4.0f,
                    burstT = 1.05f, max = 3.2f, size = 0.16f,
                    rot = i % 2 == 0 ? 28f : -28f, c = Color.Lerp(new Color(1f, 0.86f, 0.38f), new Color(0.85f, 0.65f, 0.2f), (i % 3) / 2f),
                    sprite = FxArt.Leaf
                });
            }
            // Gold stars thrown upward alongside the wreath, each with its own short delay.
            for (int i = 0; i < 24; i++)
            {
                Add(new WorldParticle
                {
                    p = h, v = Cone(0.12f) * W(8f, 11.5f), max = W(1.0f, 1.4f), size = W(0.12f, 0.20f), drag = 0.4f,
                    grav = 9.8f, phase = i * 0.02f,
                    c = new Color(1f, 0.93f, 0.6f), sprite = FxArt.Star, glow = true
                });
            }
        }

        /// <summary>
        /// Built once and kept across scenes. Sorting order -400 puts it above the season canvas at
        /// -500. HideHud skips it by reference.
        /// </summary>
        void EnsureWorldFx()
        {
            if (wRoot != null) return;
            wRoot = new GameObject("HoldfastExtras Headshot FX");
            DontDestroyOnLoad(wRoot);
            var canvas = wRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = -400;
            Texture2D atlas = FxArt.Shared;
            wAlpha = MakeWorldLayer("Alpha", atlas, null);
            wGlow = MakeWorldLayer("Glow", atlas, FxArt.AdditiveMaterial());
        }

        /// <summary>
        /// Like MakeLayer, but it also gives the layer its own quad list, which TickWorldFx clears
        /// and refills every frame.
        /// </summary>
        FxGraphic MakeWorldLayer(string n, Texture2D atlas, Material mat)
        {
            var go = new GameObject(n);
            go.transform.SetParent(wRoot.transform, false);
            var g = go.AddComponent<FxGraphic>();
            g.atlas = atlas;
            g.raycastTarget = false;
            if (mat != null) g.material = mat;
            RectTransform rt = g.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one; rt.pivot = Vector2.zero;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            g.quads = new List<FxQuad>();
            return g;
        }

        /// <summary>Advances every kill effect and rebuilds the overlay meshes.</summary>
        void TickWorldFx(float dt)
        {
            // With no particles left, the overlay is emptied and deactivated once, then skipped
            // until the next effect.
            if (wparts.Count == 0)
            {
                if (wRoot != null && wRoot.activeSelf)
                {
                    wAlpha.quads.Clear(); wGlow.quads.Clear();
                    wAlpha.SetVerticesDirty(); wGlow.SetVerticesDirty();
                    wRoot.SetActive(false);
                }
                return;
            }
            EnsureWorldFx();
            if (!wRoot.activeSelf) wRoot.SetActive(true);
            Camera cam = Cam;
            wAlpha.quads.Clear();
            wGlow.quads.Clear();
            // dt is capped at 50 ms so a hitch doesn't fling particles across the scene.
            dt = Mathf.Min(dt, 0.05f);
            float tan = cam != null ? Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) : 1f;
            bool hidden = shotMode && shotHideInMode.Value;
            // The loop runs backwards, so RemoveAt and particles added by Add during the loop
            // don't disturb the indices still to visit.
            for (int i = wparts.Count - 1; i >= 0; i--)
            {
                WorldParticle p = wparts[i];
                p.life += dt;
                if (p.life >= p.max + p.phase) { wparts.RemoveAt(i); continue; }
                float t = p.life - p.phase;
                if (t >= 0f)
                {
                    // Orbit mode: the ring centre flies under gravity while the leaf circles it.
                    // At burstT the leaf leaves the ring, drifting outward and upward with
                    // flutter.
                    if (p.ringR > 0f)
                    {
                        p.ringVel.y -= 9.8f * dt;
                        p.ringCenter += p.ringVel * dt;
                        p.ringAng += p.ringSpeed * dt;
                        p.p = p.ringCenter + new Vector3(Mathf.Cos(p.ringAng), 0f, Mathf.Sin(p.ringAng)) * p.ringR;
                        if (t >= p.burstT)
                        {
                            Vector3 outward = (p.p - p.ringCenter).normalized;
                            p.v = outward * W(3f, 5f) + Vector3.up * W(1f, 3f);
                            p.ringR = 0f;
                            p.flutter = true;
                            p.drag = 2.2f; p.grav = 2.2f;
                            p.spin = W(-300f, 300f); p.flip = W(0f, 6.28f);
                            // The burst glow is skipped when the list is already large, which
                            // keeps room for the leaves themselves.
                            if (wparts.Count < 880)
                                Add(new WorldParticle { p = p.ringCenter, max = 0.4f, size = 3f, c = new Color(1f, 0.85f, 0.4f, 0.25f), sprite = FxArt.Glow, glow = true });
                        }
                    }
                    else
                    {
                        if (p.floatAfter > 0f && t > p.floatAfter)
                        {
                            p.drag = 3.4f; p.grav = 0.9f; p.flutter = true; p.floatAfter = 0f;
                        }
                        // Exponential drag behaves the same at any frame rate. Example: a drag of
                        // 1.4 keeps e^−1.4 ≈ 25% of the speed after one second.
                        p.v *= Mathf.Exp(-p.drag * dt);
                        p.v.y -= p.grav * dt;
                        if (p.rocket)
                        {
                            // A trail spark about every 20 ms. It drifts a little against the
                            // rocket's motion.
                            p.trail -= dt;
                            if (p.trail <= 0f)
                            {
                                p.trail = 0.020f;
                                Add(new WorldParticle
                                {
                                    p = p.p,
                                    v = WSphere() * 0.6f - p.v * 0.05f,
                                    max = W(0.35f, 0.6f), size = 0.05f, drag = 2f, grav = 2f,
                                    c = new Color(1f, 0.7f, 0.35f), sprite = FxArt.Dot, glow = true
                                });
                            }
                            // Ending the life here removes the rocket on the next pass through the
                            // loop.
                            if (p.v.y <= 2f) { RocketBurst(p.p, p.burstCol); p.life = p.max + p.phase; }
                        }
                        if (p.flutter) { p.v.x += Mathf.Sin(p.life * 6f + p.flip) * 2.4f * dt; p.v.z += Mathf.Cos(p.life * 5f + p.flip) * 2.4f * dt; }
                        p.p += p.v * dt;
                    }
                    p.rot += p.spin * dt;
                    p.size += p.grow * dt;
                    p.flip += p.flipRate * dt;
                }
                // WorldParticle is a struct, so p is a copy. Every change above is lost unless it is written
                // back into the list here.
                wparts[i] = p;
                // Simulation goes on while hidden in screenshot mode, and only drawing stops.
                if (t < 0f || cam == null || hidden) continue;
                Vector3 sp = cam.WorldToScreenPoint(p.p);
                // Points behind or almost at the camera are skipped. The z from WorldToScreenPoint
                // is the distance along the camera's view, in world units.
                if (sp.z < 0.2f) continue;
                float dist = sp.z;
                float alpha = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FxFadeStart, FxFadeEnd, dist));
                if (alpha <= 0f) continue;
                // Pixels per metre at this depth. Example: 1080 px, a 60° field of view and 10 m
                // give 1080 / (2 · 10 · 0.577) ≈ 94, so a 0.4 m puff draws at about 64 px with
                // FxScale.
                float ppu = Screen.height / (2f * dist * tan);
                float age = t / p.max;
                // Each sprite fades differently. Glow, and short Star flashes under 0.4 s, fade
                // linearly. A longer Star pulses in and out with a sine. Leaves fade in over the
                // first 15% and out from 65%. Everything else stays full until 55% of its life.
                float fade = p.sprite == FxArt.Glow || (p.sprite == FxArt.Star && p.max < 0.4f) ? 1f - age
                    : p.sprite == FxArt.Leaf ? (age < 0.15f ? age / 0.15f : 1f - Mathf.SmoothStep(0.65f, 1f, age))
                    : p.sprite == FxArt.Star ? Mathf.Sin(Mathf.PI * age)
                    : 1f - Mathf.SmoothStep(0.55f, 1f, age);
                // Crackle particles blink dim and bright in the second half of their life.
                if (p.crackle && age > 0.5f) fade *= Mathf.Sin(p.life * 50f + p.flip) > 0.1f ? 1f : 0.1f;
                Color col = p.c;
                col.a *= fade * alpha;
                float pix = Mathf.Max(1.5f, p.size * ppu * FxScale);
                Vector2 pos = new Vector2(sp.x, sp.y);
                List<FxQuad> dest = p.glow ? wGlow.quads : wAlpha.quads;
                // A streak is drawn along its screen-space motion over the last 0.06 s, at least
                // 1.5 times its size long, with a faint halo. It starts white and takes its own
                // color over the first 0.12 s.
                if (p.stretch)
                {
                    Vector3 bs = cam.WorldToScreenPoint(p.p - p.v * 0.06f);
                    Vector2 d = new Vector2(sp.x - bs.x, sp.y - bs.y);
                    float len = Mathf.Max(pix * 1.5f, d.magnitude);
                    Vector2 dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector2.right;
                    Color head = Color.Lerp(Color.white, col, Mathf.Clamp01(t / 0.12f));
                    head.a = col.a;
                    dest.Add(new FxQuad { pos = pos - dir * len * 0.25f, size = new Vector2(len, pix * 1.4f), dir = dir, color = head, sprite = FxArt.Streak });
                    Color halo = col;
                    halo.a *= 0.25f;
                    dest.Add(new FxQuad { pos = pos, size = new Vector2(pix * 5f, pix * 5f), dir = Vector2.right, color = halo, sprite = FxArt.Glow });
                }
                else if (p.coin)
                {
                    // The coin is drawn as wide as |cos flip|, but at least 18%. When it faces the
                    // camera almost square on, a star glint is added to the glow layer.
                    float across = Mathf.Abs(Mathf.Cos(p.flip));
                    Color side = Color.Lerp(col * new Color(0.75f, 0.7f, 0.6f, 1f), col, across);
                    side.a = col.a;
                    dest.Add(new FxQuad { pos = pos, size = new Vector2(Mathf.Max(pix * 0.18f, pix * across), pix), dir = Rot2(p.rot * Mathf.Deg2Rad), color = side, sprite = FxArt.Coin });
                    if (across > 0.97f)
                        wGlow.quads.Add(new FxQuad { pos = pos, size = new Vector2(pix * 2.2f, pix * 2.2f), dir = Vector2.right, color = new Color(1f, 0.95f, 0.75f, 0.8f * col.a), sprite = FxArt.Star });
                }
                else if (p.ringR > 0f)
                {
                    // The leaf points along the ring's tangent, found by projecting a point
                    // slightly ahead on the ring. It grows from half size over the first 20% of
                    // its life.
                    Vector3 o = p.ringCenter + new Vector3(Mathf.Cos(p.ringAng + 0.2f), 0f, Mathf.Sin(p.ringAng + 0.2f)) * p.ringR;
                    Vector3 so = cam.WorldToScreenPoint(o);
                    Vector2 d = new Vector2(so.x - sp.x, so.y - sp.y);
                    d = d.sqrMagnitude > 0.01f ? d.normalized : Vector2.right;
                    float ang = Mathf.Atan2(d.y, d.x) + p.rot * Mathf.Deg2Rad;
                    float pop = Mathf.Lerp(0.5f, 1f, Mathf.Clamp01(age / 0.2f));
                    dest.Add(new FxQuad { pos = pos, size = new Vector2(pix * 2f * pop, pix * pop), dir = Rot2(ang), color = col, sprite = FxArt.Leaf });
                }
                else
                {
                    // A Feather sprite is drawn elongated along its direction. Every other sprite
                    // is square.
                    float w = p.sprite == FxArt.Feather ? pix * 1.1f : pix;
                    float h = p.sprite == FxArt.Feather ? pix * 2.2f : pix;
                    dest.Add(new FxQuad { pos = pos, size = new Vector2(h, w), dir = Rot2(p.rot * Mathf.Deg2Rad), color = col, sprite = p.sprite });
                }
            }
            // Each quad's color already carries its own fades, so the layers draw at full
            // strength.
            wAlpha.fade = 1f;
            wGlow.fade = 1f;
            wAlpha.SetVerticesDirty();
            wGlow.SetVerticesDirty();
        }

        /// <summary>
        /// Unit direction for an angle in radians, used as a quad's rotation.
        /// </summary>
        static Vector2 Rot2(float a) { return new Vector2(Mathf.Cos(a), Mathf.Sin(a)); }
    }
}
