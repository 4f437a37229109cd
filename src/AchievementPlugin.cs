/*
 * Connects a Steam client wrapper to an overlay host and turns Steam events and client requests
 * into AchievementData JSON. Init creates the Steam instance, subscribes to its
 * achievement-progress and app-change events, and listens for socket messages; Enable, Start and
 * Stop all use that instance, so Init must run first. Steam events are broadcast over the socket,
 * while a client's request for an achievement or the current game gets a reply sent only to that
 * client. When StoreLatest is set, the latest unlocked achievement and the running game are also
 * written as text, PNG and JSON files under a relative Steam folder. _latest is shared by the
 * handlers and replaced on a full unlock or on the first valid game.
 */
using System;
using System.IO;
using LibStreamOverlay.PluginInterface;
using Newtonsoft.Json;

namespace SteamAchievements
{
    [Plugin(Name = "Steam Achievement", Path = "/steam", Description = "Tracks achievements and game play from Steam")]
    [Info("Options", "SteamAchievements.Resources.Options.txt", Type = InfoAttribute.FileType.Markdown)]
    [Info("Example Usage", "SteamAchievements.Resources.Example.txt", Type = InfoAttribute.FileType.Markdown)]
    public class AchievementPlugin : IPlugin
    {
        #region JSON object

        /// <summary>
        /// Wire shape for every message: game, achievement or both may be set, and a null one is
        /// left out of the JSON, so an achievement-only message has no game key.
        /// </summary>
        [JsonObject]
        public class AchievementData
        {
            [JsonObject]
            public class Achievement
            {
                /// <summary>
                /// A null id is left out, because the default of a string is null; this is how
                /// Combined.json ends up with no id key.
                /// </summary>
                [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
                public string id { get; set; }
                [JsonProperty]
                public string name { get; set; }
                [JsonProperty]
                public string description { get; set; }
                [JsonProperty]
                public string icon_base64 { get; set; }

                /// <summary>
                /// The default of a nullable is null, so a progress of exactly 0 is still sent.
                /// </summary>
                [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
                public float? progress { get; set; }

                /// <summary>
                /// cur_value and max_value are filled only by progress broadcasts; null is omitted,
                /// but 0 is still sent because the default of uint? is null.
                /// </summary>
                [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
                public uint? cur_value { get; set; }

                [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
                public uint? max_value { get; set; }

                [JsonProperty(NullValueHandling = NullValueHandling.Ignore, DefaultValueHandling = DefaultValueHandling.Ignore)]
                public Reason? reason { get; set; }

                /// <summary>
                /// StringEnumConverter writes reason as the text "progress" or "request" rather
                /// than 0 or 1.
                /// </summary>
                [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
                public enum Reason
                {
                    progress, request
                }
            }
            [JsonObject]
            public class Game
            {
                [JsonProperty]
                public string name { get; set; }

                /// <summary>
                /// Total achievements for the game; achieved_achievements is how many of them are
                /// unlocked, e.g. 10 and 7 in the test message.
                /// </summary>
                [JsonProperty]
                public uint achievements { get; set; }

                [JsonProperty]
                public uint achieved_achievements { get; set; }
            }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public Game game { get; set; }

            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public Achievement achievement { get; set; }
        }
        #endregion JSON object

        /// <summary>
        /// Static so the static test actions can reach the socket; it is set only in Init, so those
        /// actions throw a NullReferenceException if invoked before Init.
        /// </summary>
        internal static IApplicationInterface App { get; private set; }

        static Steam _steam = null;

        /// <summary>
        /// Starts as an Achievement built with null arguments; _steam_AppChange treats a null
        /// InternalName as "latest not loaded yet".
        /// </summary>
        private Achievement _latest;
        /// <summary>
        /// Set in Start and used only to print the elapsed time in the unlock log line.
        /// </summary>
        private DateTime _start;

        [Setting(Name = "Store Latest to Files", Description = "Saves the latest achievement to a series of files.\nCan be found in the folder named 'Steam'")]
        public static bool StoreLatest { get; set; }

        [Setting(Name = "Track Achievement Progress",
            Description = "(EXPERIMENTAL!) Tracks partial achievement progress as well as full unlocks.\nOnly updates once per minute at the moment.")]
        public static bool TrackProgress { get; set; }

        internal static Steam Steam { get { return _steam; } }

        [Setting(Name = "Test Achievement", Description = "Sends a fake achievement notification, for testing.")]
        public static Action Test_Achievement { get; } = () =>
        {
            // Mimics a real unlock broadcast (reason progress, progress 1.0) but carries no icon.
            App.Socket.Broadcast(new AchievementData
            {
                achievement = new AchievementData.Achievement
                {
                    id = "FAKE_ACHIEVEMENT",
                    name = "Fake Achievement",
                    description = "This is just for testing",
                    reason = AchievementData.Achievement.Reason.progress,
                    progress = 1.0f
                }
            });
        };

        [Setting(Name = "Test Game", Description = "Sends a fake game notification, for testing.")]
        public static Action Test_Follow { get; } = () =>
        {
            App.Socket.Broadcast(new AchievementData
            {
                game = new AchievementData.Game
                {
                    name = "Fake game",
                    achievements = 10,
                    achieved_achievements = 7
                }
            });
        };

        /// <summary>
        /// App is assigned before the Steam instance is created, because that constructor receives
        /// app and the handlers use App. The result is true only when both Pipe and User are
        /// positive.
        /// </summary>
        public bool Init(IApplicationInterface app)
        {
            App = app;
            _steam = new Steam(app);
            _latest = new Achievement(null, new Steam4NET.GameID_t(), null);

            _steam.AchievementProgress += _steam_AchievementProgress;
            _steam.AppChange += _steam_AppChange;

            App.Socket.OnMessageReceived += Socket_OnMessage;

            return _steam.Pipe > 0 && _steam.User > 0;
        }
        JsonSerializer _ser = new JsonSerializer();

        private void Socket_OnMessage(object sender, MessageEventArgs e)
        {
            using (var ss = new StringReader(e.Message))
            using (var jsonReader = new JsonTextReader(ss))
            {
                // Deserialize with no target type gives a JSON token tree; through dynamic, a
                // missing key reads as null, so the null checks below choose the request kind.
                // Example: {"achievement":"ACH_WIN","type":"achieved"} looks up ACH_WIN and
                // reports progress 1.0. When both keys are present, achievement wins.
                dynamic received = new JsonSerializer().Deserialize(jsonReader);

                if (received.achievement != null)
                {
                    // .Value takes the raw string from the token and passes it as the achievement
                    // name.
                    Achievement achievement = _steam.GetAchievement(received.achievement.Value);

                    if (received.type != null && received.type.Value == "achieved")
                    {
                        // Only the two exact type strings override the progress; any other type
                        // keeps what GetAchievement returned.
                        achievement.Progress = 1.0f;
                    }
                    else if (received.type != null && received.type.Value == "unachieved")
                    {
                        achievement.Progress = 0.0f;
                    }

                    // The reply reports the Progress set above with reason request, or 1.0 when no
                    // type set one.
                    e.Client.SendJSON(new AchievementData
                    {
                        achievement = new AchievementData.Achievement
                        {
                            id = achievement.InternalName,
                            name = achievement.Name,
                            description = achievement.Description,
                            icon_base64 = achievement.Base64Icon,
                            reason = AchievementData.Achievement.Reason.request,
                            progress = achievement.Progress ?? 1.0f
                        }
                    });
                }
                else if (received.game != null)
                {
                    // The value of the game key is never read; the reply always describes the game
                    // Steam reports as current.
                    Steam4NET.GameID_t gID = _steam.Info.m_gameID;

                    e.Client.SendJSON(new AchievementData
                    {
                        game = new AchievementData.Game
                        {
                            name = gID.GetName(),
                            achievements = gID.GetAchievementCount(),
                            achieved_achievements = gID.GetAchievedCount()
                        }
                    });
                }
                else
                {
                    // Reached when the message has neither an achievement key nor a game key.
                    e.Client.SendError("Unknown request.");
                }
            }
        }

        /// <summary>
        /// Returns false and logs a fatal message when the Steam interfaces cannot be set up; the
        /// caller decides what to do next.
        /// </summary>
        public bool Enable()
        {
            bool ret = _steam.Init();
            if (!ret)
                App.Logger.Fatal("Failed to initialize Steam interfaces.");

            return ret;
        }

        public void Disable()
        {
        }

        /// <summary>
        /// _start is taken after Steam has started, so logged elapsed times count from then. The
        /// initial store passes log false: it writes the files and creates an empty log if needed,
        /// but appends no line.
        /// </summary>
        public void Start()
        {
            _steam.Start();
            _start = DateTime.Now;

            if (_steam.Info.InGame() && StoreLatest)
            {
                _latest = _steam.GetAchievement(null);
                StoreLatestAchievement(false);
            }
        }

        public void Stop()
        {
            _steam.Stop();
        }

        /// <summary>
        /// Progress of 1.0 or more counts as an unlock; anything lower, including null, goes to the
        /// progress branch, e.g. 0.25 logs "25%". Every event is broadcast, whichever branch runs.
        /// </summary>
        private void _steam_AchievementProgress(object sender, Achievement e)
        {
            if (e.Progress >= 1.0f)
            {
                App.Logger.Info("Achievement unlocked; {0}", e.Name);

                lock (_latest)
                {
                    // The unlocked achievement replaces _latest before the files are written,
                    // because StoreLatestAchievement reads _latest.
                    _latest = e;
                }

                if (StoreLatest)
                {
                    StoreLatestAchievement(true);
                }
            }
            else
            {
                App.Logger.Info("Achievement progress; {0} {1}%", e.Name, e.Progress * 100);
            }

            App.Socket.Broadcast(new AchievementData
            {
                achievement = new AchievementData.Achievement
                {
                    id = e.InternalName,
                    name = e.Name,
                    description = e.Description,
                    icon_base64 = e.Base64Icon,
                    reason = AchievementData.Achievement.Reason.progress,
                    progress = e.Progress,
                    cur_value = e.CurValue,
                    max_value = e.MaxValue
                }
            });
        }

        /// <summary>
        /// Loads and broadcasts the latest achievement only on the first change to a valid game
        /// while _latest still has a null InternalName; later changes skip it.
        /// </summary>
        private void _steam_AppChange(object sender, Steam4NET.AppLifetimeNotice_t e)
        {
            App.Logger.Info("Current application changed; {0}", _steam.Info.m_gameID.GetName());

            if (_steam.Info.m_gameID.IsValid() && _latest.InternalName == null)
            {
                lock (_latest)
                {
                    _latest = _steam.GetAchievement(null);
                }

                App.Logger.Info("Read latest achievement: {0}", _latest.Name);
                // No reason or progress is set, so both keys are left out, which sets this apart
                // from unlock and request messages.
                App.Socket.Broadcast(new AchievementData
                {
                    achievement = new AchievementData.Achievement
                    {
                        id = _latest.InternalName,
                        name = _latest.Name,
                        description = _latest.Description,
                        icon_base64 = _latest.Base64Icon
                    }
                });

                if (StoreLatest)
                {
                    StoreLatestAchievement();
                }
            }

            // Game files are rewritten on every app change, even when the latest achievement was
            // not reloaded.
            if (StoreLatest)
            {
                StoreRunningGame();
            }

            // Game details describe the game Steam reports now, as in game replies.
            Steam4NET.GameID_t gID = _steam.Info.m_gameID;
            App.Socket.Broadcast(new AchievementData
            {
                game = new AchievementData.Game
                {
                    name = gID.GetName(),
                    achievements = gID.GetAchievementCount(),
                    achieved_achievements = gID.GetAchievedCount()
                }
            });
        }

        /// <summary>
        /// Paths are relative to the working directory; the three files are overwritten on each
        /// call.
        /// </summary>
        private void StoreRunningGame()
        {
            if (!Directory.Exists("Steam"))
                Directory.CreateDirectory("Steam");

            File.WriteAllText(Path.Combine("Steam", "GameName.txt"), _steam.Info.m_gameID.GetName());
            File.WriteAllText(Path.Combine("Steam", "GameAchievementCount.txt"), _steam.Info.m_gameID.GetAchievementCount().ToString());
            File.WriteAllText(Path.Combine("Steam", "GameAchievedCount.txt"), _steam.Info.m_gameID.GetAchievedCount().ToString());
        }

        /// <summary>
        /// With log true, appends a line such as "[now] (01:02:03 since going online) Unlocked
        /// GameName - AchName". Otherwise it only creates an empty log file if none exists; Dispose
        /// releases the handle that File.Create opens.
        /// </summary>
        private void StoreLatestAchievement(bool log = false)
        {
            if (!Directory.Exists("Steam"))
                Directory.CreateDirectory("Steam");

            if (log)
                File.AppendAllText(Path.Combine("Steam", "AchievementLog.txt"),
                    $"[{DateTime.Now}] ({DateTime.Now - _start} since going online) Unlocked {_latest.Game.GetName()} - {_latest.Name}\n");
            else if (!File.Exists(Path.Combine("Steam", "AchievementLog.txt")))
                File.Create(Path.Combine("Steam", "AchievementLog.txt")).Dispose();

            // The text game files use the game Steam reports now, while Combined.json below uses
            // the game stored on _latest.
            StoreRunningGame();

            File.WriteAllText(Path.Combine("Steam", "AchievementName.txt"), _latest.Name);
            File.WriteAllText(Path.Combine("Steam", "AchievementDescription.txt"), _latest.Description);

            // The PNG is overwritten in place on every store, alongside the text files; an
            // achievement without an icon (none unlocked yet) writes none.
            _latest.Icon?.Save(Path.Combine("Steam", "AchievementIcon.png"));

            // File.Create truncates Combined.json each time; it holds game and achievement details
            // but no id, reason or progress.
            using (var f = File.Create(Path.Combine("Steam", "Combined.json")))
            using (var s = new StreamWriter(f))
            using (var j = new JsonTextWriter(s))
                new JsonSerializer().Serialize(j, new AchievementData
                {
                    game = new AchievementData.Game
                    {
                        name = _latest.Game.GetName(),
                        achievements = _latest.Game.GetAchievementCount(),
                        achieved_achievements = _latest.Game.GetAchievedCount()
                    },
                    achievement = new AchievementData.Achievement
                    {
                        name = _latest.Name,
                        description = _latest.Description,
                        icon_base64 = _latest.Base64Icon
                    }
                });
        }
    }
}
