// Stand-in for the game itself, for the host: the main menu, joining a server, a round with
// players, kills through the score log, dying, the scoreboard and leaving.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace HoldfastGame
{
    public static class Game
    {
        public const float LoadingSeconds = 5f;
        static readonly ScoreLogUI scoreLog = new ScoreLogUI();
        static GameplayMode joinMode;
        static int cap, rounds, killsSinceDeath;
        static float loadedAt = float.MaxValue;

        public static Camera MainCamera { get; private set; }
        public static Canvas Hud { get; private set; }
        static ClientHoldfastGameStateManager State => ClientHoldfastGameStateManager.Instance;
        static ClientComponentReferenceManager Refs => ClientComponentReferenceManager.ClientInstance;
        public static ClientRoundPlayer Me => Refs.clientRoundPlayerManager.LocalPlayer;

        /// <summary>The game starts at its main menu: not connected, no level running.</summary>
        public static void StartMainMenu()
        {
            Shader.Available.Add("Legacy Shaders/Particles/Additive");
            var cam = new GameObject("Main Camera");
            cam.transform.position = new Vector3(0f, 1.7f, 0f);
            MainCamera = cam.AddComponent<Camera>();
            var hud = new GameObject("Game HUD");
            Hud = hud.AddComponent<Canvas>();
            var crosshair = new GameObject("Crosshair");
            crosshair.transform.SetParent(hud.transform, false);
            crosshair.AddComponent<RawImage>();
            new GameObject("MasterAudio").AddComponent<DarkTonic.MasterAudio.MasterAudio>();
            new GameObject("Game").AddComponent<GameLoop>();
            GameOptionsCollectionManager.Instance = new GameOptionsCollectionManager();
            GameOptionsCollectionManager.Instance.GameOptions.AudioOptions.backgroundMusicVolume = 0.5f;
            ClientHoldfastGameStateManager.Instance = new ClientHoldfastGameStateManager();
            ClientComponentReferenceManager.ClientInstance = new ClientComponentReferenceManager
            {
                clientRoundPlayerManager = new ClientRoundPlayerManager(), clientGameManager = new ClientGameManager(),
                audioPlayer = new AudioPlayer(), scoreboardManager = new ScoreboardManager(), clientGlobalVariables = new ClientGlobalVariables(),
            };
            ConnectionManager.Connected = false;
            Console.WriteLine("[game] main menu");
        }

        /// <summary>Connects and loads the map; the round starts LoadingSeconds later.</summary>
        public static void Join(string server, MapName map, GameplayMode mode, int playerCap)
        {
            Leave();
            ConnectionManager.Connected = true;
            State.InMapLoadingProcess = true;
            State.CurrentLobbyServerMap = map;
            State.CurrentLobbyServerName = server;
            joinMode = mode;
            cap = playerCap;
            loadedAt = Time.unscaledTime + LoadingSeconds;
            Console.WriteLine("[game] joining " + server + ", loading " + map);
        }

        class GameLoop : MonoBehaviour
        {
            void Update() { if (Time.unscaledTime >= loadedAt) { loadedAt = float.MaxValue; StartRound(); } }
        }

        /// <summary>A new round on the loaded map, the local player spawned among the others.</summary>
        public static void StartRound()
        {
            State.InMapLoadingProcess = false;
            State.LevelRunning = true;
            State.CurrentLoadedMap = new MapDetails { mapName = State.CurrentLobbyServerMap };
            State.GameplayMode = joinMode;
            State.RoundIdentifier = ++rounds;
            Refs.clientGameManager.CurrentRoundGameDetails = new RoundGameDetails { MaxPlayers = cap };
            var players = Refs.clientRoundPlayerManager;
            DropPlayers();
            players.LocalPlayer = Player("You", FactionCountry.British, PlayerClass.ArmyLineInfantry);
            for (int i = 1; i <= 41; i++)
                players.roundPlayersList.Add(Player("Player " + i, i % 2 == 0 ? FactionCountry.British : FactionCountry.French, PlayerClass.ArmyLineInfantry));
            killsSinceDeath = 0;
            Console.WriteLine("[game] round " + rounds + ": " + joinMode + " on " + State.CurrentLobbyServerMap + ", 42 players of " + cap);
        }

        public static ClientRoundPlayer Player(string name, FactionCountry faction, PlayerClass cls)
        {
            var body = new GameObject(name).transform;
            var chest = new GameObject(name + " chest").transform;
            return new ClientRoundPlayer
            {
                Name = name, PlayerTransform = body,
                PlayerStartData = new PlayerStartData { Faction = faction, ClassType = cls },
                PlayerBase = new PlayerBase { SpawnedAndAlive = true },
                PlayerActorInitializer = new PlayerActorInitializer { CurrentModel = new PlayerModel { modelBonePositions = new ModelBonePositions { chest = chest } } },
            };
        }

        /// <summary>The round's players leave, and their bodies with them.</summary>
        static void DropPlayers()
        {
            var players = Refs.clientRoundPlayerManager;
            foreach (var p in players.roundPlayersList.Append(players.LocalPlayer).Where(p => p != null))
            {
                UnityEngine.Object.Destroy(p.PlayerTransform.gameObject);
                UnityEngine.Object.Destroy(p.PlayerActorInitializer.CurrentModel.modelBonePositions.chest.gameObject);
            }
            players.LocalPlayer = null;
            players.roundPlayersList.Clear();
        }

        /// <summary>Puts a player's body in front of the local camera, at the given distance.</summary>
        public static void PlaceInFront(ClientRoundPlayer p, float distance)
        {
            Transform cam = MainCamera.transform;
            p.PlayerTransform.position = cam.position + cam.forward * distance - Vector3.up * 1.7f;
            p.PlayerActorInitializer.CurrentModel.modelBonePositions.chest.position = p.PlayerTransform.position + Vector3.up * 1.3f;
        }

        /// <summary>The local player kills the first enemy, who stands in front of them.</summary>
        public static void Kill(bool headshot, float distance = 20f)
        {
            ClientRoundPlayer victim = Enemy();
            PlaceInFront(victim, distance);
            scoreLog.DisplayScore(Me, victim, new PlayerKilledPlayerScorableAction { Headshot = headshot, KillStreak = ++killsSinceDeath });
        }

        /// <summary>The first player of another faction than the local player's.</summary>
        static ClientRoundPlayer Enemy() => Refs.clientRoundPlayerManager.roundPlayersList.First(p => p.PlayerStartData.Faction != Me.PlayerStartData.Faction);

        /// <summary>An enemy kills the local player.</summary>
        public static void Die()
        {
            Me.PlayerBase.SpawnedAndAlive = false;
            killsSinceDeath = 0;
            scoreLog.DisplayScore(Enemy(), Me, new PlayerKilledPlayerScorableAction { KillStreak = 1 });
        }

        public static void Scoreboard(bool showing) => Refs.scoreboardManager.Showing = showing;

        /// <summary>Back to the main menu.</summary>
        public static void Leave()
        {
            ConnectionManager.Connected = false;
            State.InMapLoadingProcess = State.LevelRunning = false;
            State.CurrentLoadedMap = null;
            State.CurrentLobbyServerName = null;
            DropPlayers();
            Refs.scoreboardManager.Showing = false;
            loadedAt = float.MaxValue;
        }

        /// <summary>The score log entry for any kill, as the game calls it.</summary>
        public static void ScoreLog(ClientRoundPlayer killer, ClientRoundPlayer victim, ScorableAction action) => scoreLog.DisplayScore(killer, victim, action);
    }
}
