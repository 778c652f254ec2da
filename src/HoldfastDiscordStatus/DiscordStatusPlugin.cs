/*
 * Every three seconds, reads the game's state managers and turns them into a Discord rich-presence
 * activity, written out as a JSON string and handed to Ipc.Set. BuildActivity picks one of three
 * states: loading a map, the main menu, or playing. While playing, the mode and map, class,
 * faction, server name and player count each depend on their own config toggle. Class, faction and
 * mode enum values become display text through lookup tables, with Nice as the fallback that
 * splits joined-up names. The round start is kept across calls in lastRound and roundStart, so the
 * elapsed timer restarts only when the round identifier changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HoldfastGame;
using UnityEngine;

namespace HoldfastDiscordStatus
{
    /// <summary>
    /// Shows what Holdfast is doing on the player's Discord profile: the mode and map, the class
    /// (its insignia in the corner of the Holdfast logo), the faction, the server, the player
    /// count, the time since the round began, and, on request, a button under the status.
    /// </summary>
    [BepInPlugin("com.prilaria.discordstatus", "Holdfast Discord Status", "1.1.0")]
    public class DiscordStatusPlugin : BaseUnityPlugin
    {
        // Every value in the status is an asset key registered on the application; another
        // application does nothing until the matching assets are uploaded to it, which is why
        // the id is a setting.
        const string DefaultAppId = "YOUR_DISCORD_APPLICATION_ID";

        /// <summary>
        /// The loaded plugin instance, set in Awake.
        /// </summary>
        internal static DiscordStatusPlugin I;
        /// <summary>
        /// Master switch: while it is false Update sends nothing, and switching it off sends a
        /// single null activity through the handler bound in Awake.
        /// </summary>
        internal ConfigEntry<bool> on;
        internal ConfigEntry<bool> showMap, showMode, showClass, showFaction, showPlayers, showServer, showTime, showClassIcon;
        ConfigEntry<string> appId, buttonLabel, buttonUrl;

        void Awake()
        {
            I = this;
            on = Config.Bind("General", "On", true, "Show what you're playing on your Discord profile (needs the Discord desktop app open on this PC).");
            appId = Config.Bind("General", "ApplicationId", DefaultAppId,
                                "Discord application the status comes from (leave as is).");
            showMode = Config.Bind("Show", "GameMode", true, "Show the game mode (Line Battle, Conquest...).");
            showMap = Config.Bind("Show", "Map", true, "Show the map name.");
            showClass = Config.Bind("Show", "Class", true, "Show your class.");
            showClassIcon = Config.Bind("Show", "ClassIcon", true, "Show your class icon in the corner of the Holdfast logo.");
            showFaction = Config.Bind("Show", "Faction", true, "Show your faction.");
            showPlayers = Config.Bind("Show", "PlayerCount", true, "Show how many players are in the server.");
            showServer = Config.Bind("Show", "ServerName", true, "Show the server you're playing on as the top line (your class then shows as the corner icon).");
            showTime = Config.Bind("Show", "ElapsedTime", true, "Show how long you've been in this round.");
            buttonLabel = Config.Bind("Button", "Label", "",
                                      "Optional button on your profile, for example 'Get Holdfast'. Leave empty for none.");
            buttonUrl = Config.Bind("Button", "Url", "https://store.steampowered.com/app/589290/", "Where the button goes (must start with https://).");
            // Update stops sending as soon as On is false, so this handler is what passes null to
            // Ipc.Set, once, when the setting is turned off; turning it back on needs no handler
            // because the next three-second check sends a full activity again.
            on.SettingChanged += (s, a) => { if (!on.Value) Ipc.Set(null); };
            // The application id is read only here, so a changed ApplicationId takes effect the
            // next time the plugin loads.
            Ipc.Start(appId.Value);
            Logger.LogInfo("Holdfast Discord Status 1.1.0 loaded (by prilaria)");
        }

        void OnDestroy() => Ipc.Stop();

        /// <summary>
        /// Unscaled time at which the next rebuild is due.
        /// </summary>
        float nextCheck;
        string lastScene = "";
        /// <summary>
        /// -1 means no round is being timed; the menu and loading branches set it back so that
        /// joining any round, even one with the same identifier, restarts the timer.
        /// </summary>
        int lastRound = -1;
        /// <summary>
        /// Unix seconds at which the current round was first seen.
        /// </summary>
        long roundStart;

        void Update()
        {
            // Unscaled time keeps the three-second cadence even when the game's time scale is
            // changed or zero. The next check is scheduled before the try, so a failing build is
            // retried three seconds later rather than every frame.
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 3f;
            try
            {
                if (!on.Value) return;
                Ipc.Set(BuildActivity());
            }
            catch (Exception e) { Logger.LogWarning("status: " + e.Message); }
        }

        string BuildActivity()
        {
            var gsm = ClientHoldfastGameStateManager.Instance;
            var crm = ClientComponentReferenceManager.ClientInstance;

            string details;            // first line: mode and map while playing
            string state = null;       // second line: the place and who you are there
            string smallKey = null;    // bottom-right the class insignia
            string smallText = null;
            string large = "Holdfast: Nations At War";
            long start = 0;            // elapsed time
            int[] party = null;        // player count bar

            // Playing needs both managers, a running level and a loaded map; anything else that is
            // not loading counts as the main menu.
            bool inGame = gsm != null && crm != null && gsm.LevelRunning && gsm.CurrentLoadedMap != null;

            // Loading is tested first, so it wins whenever InMapLoadingProcess is set, whatever
            // inGame says.
            if (gsm != null && gsm.InMapLoadingProcess)
            {
                details = "Loading" + (showMap.Value ? " " + Nice(gsm.CurrentLobbyServerMap.ToString()) : "") + "...";
                if (showServer.Value) state = CleanServer(gsm.CurrentLobbyServerName);
                lastRound = -1;
            }
            else if (!inGame)
            {
                details = "In the main menu";
                lastRound = -1;
            }
            else
            {
                var head = new List<string>();
                if (showMode.Value) head.Add(Mode(gsm.GameplayMode));
                if (showMap.Value) head.Add(Nice(gsm.CurrentLoadedMap.mapName.ToString()));
                // With both mode and map hidden, the first line falls back to "In a battle".
                details = head.Count > 0 ? string.Join(" · ", head.ToArray()) : "In a battle";

                var me = crm.clientRoundPlayerManager != null ? crm.clientRoundPlayerManager.LocalPlayer : null;
                string server = showServer.Value ? CleanServer(gsm.CurrentLobbyServerName) : null;
                var bits = new List<string>();
                // Class, faction and icon come only from a player who is spawned and alive; a
                // dead, unspawned or missing player is shown as spectating.
                if (me != null && me.PlayerStartData != null && me.PlayerBase != null && me.PlayerBase.SpawnedAndAlive)
                {
                    FactionCountry f = me.PlayerStartData.Faction;
                    PlayerClass c = me.PlayerStartData.ClassType;
                    if (showClass.Value) bits.Add(ClassName(c, f));
                    if (showFaction.Value) bits.Add(FactionName(f));
                    if (showClassIcon.Value) { smallKey = IconKey(c, f); smallText = ClassName(c, f); }
                }
                else bits.Add("Spectating");
                // The round list plus one for a local player: 31 in the list and a local player
                // gives 32; with no round manager the count is 0 and no count is shown.
                int count = crm.clientRoundPlayerManager != null
                    ? crm.clientRoundPlayerManager.roundPlayersList.Count + (me != null ? 1 : 0) : 0;
                // With a server name the lines shift: the server goes on top, mode and map drop to
                // the second line, the faction moves into the icon's hover text, and the class
                // joins the second line only when there is no icon to carry it (bits[0] is then
                // the class or, with class hidden, the faction).
                if (server != null)
                {
                    // second line: what you're doing and how many with it, the server on top
                    state = details;
                    details = server;
                    if (smallText != null && showFaction.Value && me != null && me.PlayerStartData != null)
                        smallText += " · " + FactionName(me.PlayerStartData.Faction);
                    if (bits.Count == 1 && bits[0] == "Spectating") state += " · Spectating";
                    else if (smallKey == null && bits.Count > 0) state += " · " + bits[0];
                    // a player-count bar along the bottom, when the cap is known
                    if (showPlayers.Value && count > 0)
                    {
                        // The max-players lookup is guarded so any failure leaves cap at 0.
                        int cap = 0;
                        try { cap = crm.clientGameManager != null && crm.clientGameManager.CurrentRoundGameDetails != null ? crm.clientGameManager.CurrentRoundGameDetails.MaxPlayers : 0; }
                        catch { }
                        // The bar is used only when the cap covers the count: 32 of 50 gives size
                        // [32, 50], while a cap of 0 falls back to " · 32 players" as text.
                        if (cap >= count) party = new[] { count, cap };
                        else state += " · " + count + " players";
                    }
                }
                else
                {
                    // Without a server, the count joins class and faction, for example "Line
                    // Infantry · British · 32 players", with "player" for a count of one.
                    if (showPlayers.Value && count > 0) bits.Add(count + (count == 1 ? " player" : " players"));
                    state = string.Join(" · ", bits.ToArray());
                }
                // The start time is taken on the first build that sees a new round identifier, so
                // it can trail the real round start by up to one three-second check.
                if (gsm.RoundIdentifier != lastRound) { lastRound = gsm.RoundIdentifier; roundStart = DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
                if (showTime.Value) start = roundStart;
            }

            // The JSON is built by hand: each text value goes through Q for escaping, and the two
            // status lines are cut to 120 characters by Trim.
            var sb = new StringBuilder("{");
            sb.Append("\"details\":").Append(Q(Trim(details, 120)));
            if (!string.IsNullOrEmpty(state)) sb.Append(",\"state\":").Append(Q(Trim(state, 120)));
            // start stays 0 when ElapsedTime is off, which leaves the timestamps object out.
            if (start > 0) sb.Append(",\"timestamps\":{\"start\":").Append(start).Append('}');
            // The party id carries the round identifier, so each round gets its own id.
            if (party != null) sb.Append(",\"party\":{\"id\":\"hf-").Append(lastRound).Append("\",\"size\":[").Append(party[0]).Append(',').Append(party[1]).Append("]}");
            // The assets object opened here stays open for the optional small image and is closed
            // by the next Append('}').
            sb.Append(",\"assets\":{\"large_image\":\"holdfast_logo\",\"large_text\":").Append(Q(large));
            if (smallKey != null) sb.Append(",\"small_image\":").Append(Q(smallKey)).Append(",\"small_text\":").Append(Q(smallText));
            sb.Append('}');
            string label = (buttonLabel.Value ?? "").Trim(), url = (buttonUrl.Value ?? "").Trim();
            if (label.Length > 0 && url.StartsWith("https://"))
                sb.Append(",\"buttons\":[{\"label\":").Append(Q(Trim(label, 32))).Append(",\"url\":").Append(Q(url)).Append("}]");
            sb.Append('}');
            return sb.ToString();
        }

        // ---------- reading the class ----------

        // the World War 1 factions, whose classes have their own insignia and names
        static bool IsWW1(FactionCountry f) => f == FactionCountry.Allies || f == FactionCountry.Central
            || f.ToString().StartsWith("Internal_Frontline");

        /// <summary>
        /// Which asset on the application this is: an uploaded key, always lower case. The World
        /// War 1 side has its own, with "WW1_" ahead of the class. The rocketeer has a key of its
        /// own; a few classes with no insignia of their own borrow the officer's.
        /// </summary>
        static string IconKey(PlayerClass c, FactionCountry f)
        {
            // An ArmyLineInfantry on the Allies side gives "WW1_ArmyLineInfantry", then
            // "ww1_armylineinfantry"; an ArmyCannoneer2 borrows "armyinfantryofficer", or its WW1_
            // form on that side.
            string n = (c == PlayerClass.Deprecated_Rocketeer) ? "Rocketeer"
                     : (c == PlayerClass.ArmyCannoneer2 || c == PlayerClass.VET_Cannoneer || c == PlayerClass.DEPRECATED_SoldierMedic) ? "ArmyInfantryOfficer"
                     : c.ToString();
            // The prefix is added only for names listed in WW1Icons, so other WW1 classes keep the
            // standard key.
            if (IsWW1(f) && WW1Icons.Contains(n)) n = "WW1_" + n;
            return n.ToLowerInvariant();
        }

        /// <summary>The class's display name (Line Infantry, Officer...).</summary>
        static string ClassName(PlayerClass c, FactionCountry f)
        {
            string n = c.ToString();
            string wwName;
            // WW1 sides try their own names first, then the shared table, then Nice on the raw
            // enum name.
            if (IsWW1(f) && WW1Names.TryGetValue(n, out wwName)) return wwName;
            string name;
            return ClassNames.TryGetValue(n, out name) ? name : Nice(n);
        }

        static string FactionName(FactionCountry f)
        {
            string s = f.ToString();
            string name;
            if (FactionNames.TryGetValue(s, out name)) return name;
            // Names outside the table lose the Internal_Frontline_ prefix before Nice spaces them
            // out.
            return Nice(s.Replace("Internal_Frontline_", ""));
        }

        static string Mode(GameplayMode m)
        {
            string s = m.ToString();
            string name;
            return Modes.TryGetValue(s, out name) ? name : Nice(s);
        }

        // "GotlandIsland" to "Gotland Island"
        static string Nice(string s)
        {
            s = (s ?? "").Replace("_", " ");
            // A space goes between a lower-case letter and a capital or digit, between a digit and
            // a letter, and before the last capital of a run that starts a new word:
            // "NavalSailor2" becomes "Naval Sailor 2", and "ARBritish" becomes "AR British".
            s = Regex.Replace(s, "(?<=[a-z])(?=[A-Z0-9])|(?<=[0-9])(?=[A-Za-z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
            return Regex.Replace(s, "\\s+", " ").Trim();
        }

        /// <summary>Keeps a server name, without the tags and links with which many servers pad it out.</summary>
        static string CleanServer(string s)
        {
            // Null means no server line, which sends BuildActivity down its no-server branch.
            // "<b>My Server</b> | discord.gg/abc" loses its tags and link to become "My Server |
            // ". Collapsing the whitespace leaves "My Server |", and trimming the separators
            // leaves "My Server".
            if (string.IsNullOrEmpty(s)) return null;
            s = Regex.Replace(s, "<[^>]*>", "");                                    // rich-text tags
            s = Regex.Replace(s, @"(https?://\S+|discord\.gg/\S+|discord\.com/\S+)", "", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s+", " ").Trim();
            s = s.Trim(' ', '|', '-', '–', '—', '·', ':', '/');                     // separators the removed text left at an end
            s = Regex.Replace(s, @"\s*[|]\s*$", "");
            // Cut to 64 characters, and null if nothing is left.
            return s.Length == 0 ? null : Trim(s, 64);
        }

        /// <summary>
        /// All four tables are keyed by enum names exactly as ToString returns them.
        /// </summary>
        static readonly HashSet<string> WW1Icons = new HashSet<string> {
            "ArmyInfantryOfficer", "ArmyLineInfantry", "Cannoneer", "Carpenter", "Sapper", "Surgeon" };
        static readonly Dictionary<string, string> ClassNames = new Dictionary<string, string> {
            { "ArmyLineInfantry", "Line Infantry" }, { "ArmyInfantryOfficer", "Officer" },
            { "NavalMarine", "Marine" }, { "NavalCaptain", "Captain" }, { "NavalSailor", "Sailor" },
            { "NavalSailor2", "Sailor" }, { "CoastGuard", "Coast Guard" }, { "FlagBearer", "Flag Bearer" },
            { "LightInfantry", "Light Infantry" }, { "Deprecated_Rocketeer", "Rocketeer" },
        };
        static readonly Dictionary<string, string> WW1Names = new Dictionary<string, string> {
            { "ArmyLineInfantry", "Infantry" }, { "ArmyInfantryOfficer", "Officer" },
            { "Surgeon", "Medic" }, { "Cannoneer", "Artillery" },
        };
        static readonly Dictionary<string, string> FactionNames = new Dictionary<string, string> {
            { "British", "British" }, { "French", "French" }, { "Prussian", "Prussian" },
            { "Russian", "Russian" }, { "Italian", "Italian" }, { "Austrian", "Austrian" },
            { "Spanish", "Spanish" }, { "Privateer", "Privateers" },
            { "ARBritish", "British" }, { "ARAmerican", "Continental" },
            { "Allied", "Allies" }, { "Central", "Central Powers" },
        };
        static readonly Dictionary<string, string> Modes = new Dictionary<string, string> {
            { "Linebattle", "Line Battle" }, { "ArmyBattlefield", "Army Battlefield" },
            { "ArmyConquest", "Conquest" }, { "ArmyDeathmatch", "Deathmatch" },
            { "ArmySiege", "Siege" }, { "ArmyAssault", "Assault" }, { "AROffensive", "Offensive" },
            { "ARInvasion", "Invasion" }, { "MeleeArena", "Melee Arena" }, { "DuelsOnly", "Duels" },
            { "GroupFighting", "Group Fighting" }, { "JailBreak", "Jailbreak" },
            { "TeamBattleRoyale", "Team Battle Royale" }, { "Misc", "Custom game" }, { "None", "Custom game" },
        };

        /// <summary>
        /// Longer text keeps n - 1 characters plus an ellipsis, so the result is exactly n long: a
        /// 70-character name at n = 64 keeps 63 characters and "…". Null becomes empty.
        /// </summary>
        static string Trim(string s, int n) { s = s ?? ""; return s.Length <= n ? s : s.Substring(0, n - 1) + "…"; }

        static string Q(string s)
        {
            var b = new StringBuilder("\"");
            s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }
}
