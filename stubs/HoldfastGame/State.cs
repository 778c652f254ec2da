// Stand-in for the game's own classes that the plug-ins read: plain, settable state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HoldfastGame
{
    public enum FactionCountry
    {
        None, British, French, Prussian, Russian, Italian, Austrian, Spanish, Privateer, ARBritish, ARAmerican,
        Allied, Allies, Central, Internal_Frontline_UnitedStates,
    }

    public enum PlayerClass
    {
        None, ArmyLineInfantry, ArmyInfantryOfficer, NavalMarine, NavalCaptain, NavalSailor, NavalSailor2, CoastGuard,
        FlagBearer, LightInfantry, Cannoneer, Carpenter, Sapper, Surgeon, Deprecated_Rocketeer, ArmyCannoneer2,
        VET_Cannoneer, DEPRECATED_SoldierMedic,
    }

    public enum GameplayMode
    {
        None, Linebattle, ArmyBattlefield, ArmyConquest, ArmyDeathmatch, ArmySiege, ArmyAssault, AROffensive, ARInvasion,
        MeleeArena, DuelsOnly, GroupFighting, JailBreak, TeamBattleRoyale, Misc,
    }

    public enum MapName { None, GreenHillFarm, RiverCrossing, FortSentinel, TrainingGrounds }

    public enum ArenaAnnouncerVoices { None, KillingSpree, Dominating, Unstoppable, OhThatsBrutal }

    public class MapDetails { public MapName mapName; }

    public class ClientHoldfastGameStateManager
    {
        public static ClientHoldfastGameStateManager Instance;
        public bool InMapLoadingProcess, LevelRunning;
        public MapName CurrentLobbyServerMap;
        public string CurrentLobbyServerName;
        public MapDetails CurrentLoadedMap;
        public GameplayMode GameplayMode;
        public int RoundIdentifier;
    }

    public static class ConnectionManager { public static bool Connected; }

    public class PlayerStartData { public FactionCountry Faction; public PlayerClass ClassType; }
    public class PlayerBase { public bool SpawnedAndAlive; }
    public class ModelBonePositions { public Transform chest; }
    public class PlayerModel { public ModelBonePositions modelBonePositions; }
    public class PlayerActorInitializer { public PlayerModel CurrentModel; }

    public class ClientRoundPlayer
    {
        public string Name;
        public PlayerStartData PlayerStartData;
        public PlayerBase PlayerBase;
        public PlayerActorInitializer PlayerActorInitializer;
        public Transform PlayerTransform;
    }

    public class ClientRoundPlayerManager
    {
        public ClientRoundPlayer LocalPlayer;
        public List<ClientRoundPlayer> roundPlayersList = new List<ClientRoundPlayer>();
    }

    public class RoundGameDetails { public int MaxPlayers; }
    public class ClientGameManager { public RoundGameDetails CurrentRoundGameDetails; }
    public class ScoreboardManager { public bool Showing; }
    public class ClientGlobalVariables { public bool ShouldUnlockMouse; }

    public class AudioPlayer
    {
        /// <summary>Plays one of the arena announcer's lines through MasterAudio; null without it.</summary>
        public DarkTonic.MasterAudio.SoundGroup PlayArenaAnnouncerVoice(ArenaAnnouncerVoices voice)
        {
            if (DarkTonic.MasterAudio.MasterAudio.Instance == null) return null;
            System.Console.WriteLine("[announcer] " + voice);
            return new DarkTonic.MasterAudio.SoundGroup { name = "ArenaAnnouncer_" + voice };
        }
    }

    public class ClientComponentReferenceManager
    {
        public static ClientComponentReferenceManager ClientInstance;
        public ClientRoundPlayerManager clientRoundPlayerManager;
        public ClientGameManager clientGameManager;
        public AudioPlayer audioPlayer;
        public ScoreboardManager scoreboardManager;
        public ClientGlobalVariables clientGlobalVariables;
    }

    public class AudioOptions { public float backgroundMusicVolume; }
    public class GameOptions { public AudioOptions AudioOptions = new AudioOptions(); }
    public class GameOptionsCollectionManager
    {
        public static GameOptionsCollectionManager Instance;
        public GameOptions GameOptions = new GameOptions();
    }

    public class ScorableAction { }

    public class PlayerKilledPlayerScorableAction : ScorableAction
    {
        public bool Headshot, TeamKill;
        /// <summary>The killer's kills since their last death.</summary>
        public int KillStreak;
    }

    public class ScoreLogUI
    {
        /// <summary>Called by the game for every scored action; writes it to the score log.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DisplayScore(ClientRoundPlayer killer, ClientRoundPlayer victim, ScorableAction scorableAction)
        {
            var kill = scorableAction as PlayerKilledPlayerScorableAction;
            System.Console.WriteLine("[score log] " + killer?.Name + (kill != null ? " killed " : " scored against ") + victim?.Name
                + (kill != null && kill.Headshot ? " (headshot)" : "") + (kill != null && kill.TeamKill ? " (team kill)" : ""));
        }
    }
}

namespace DarkTonic.MasterAudio
{
    public class SoundGroup { public string name; }

    public class MasterAudio : MonoBehaviour
    {
        static readonly HashSet<string> muted = new HashSet<string>();
        public static MasterAudio Instance => System.Linq.Enumerable.FirstOrDefault(FindObjectsOfType<MasterAudio>());

        public static void MuteBus(string busName) { if (muted.Add(busName)) System.Console.WriteLine("[MasterAudio] bus " + busName + " muted"); }

        public static void UnmuteBus(string busName, bool stopPlaylistIfMuted)
        {
            if (muted.Remove(busName)) System.Console.WriteLine("[MasterAudio] bus " + busName + " unmuted");
        }
    }
}
