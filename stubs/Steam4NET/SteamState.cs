// Stand-in for the Steam client's state: the JSON file named by the environment variable
// STEAM_STANDIN, read anew on every call so that a person can edit it while the plug-in runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Steam4NET
{
    public class SteamState
    {
        public bool Running { get; set; }
        public bool LoggedIn { get; set; }
        public bool ClientInterfaces { get; set; }
        public ulong SteamId { get; set; }
        /// <summary>App id of the game being played, 0 for none.</summary>
        public uint Playing { get; set; }
        public List<Game> Games { get; set; } = new List<Game>();

        public class Game
        {
            public uint AppId { get; set; }
            public string Name { get; set; }
            public List<Achievement> Achievements { get; set; } = new List<Achievement>();

            public Achievement Find(string id)
            {
                return Achievements.FirstOrDefault(a => a.Id == id);
            }
        }

        public class Achievement
        {
            /// <summary>The internal name.</summary>
            public string Id { get; set; }
            public string Name { get; set; }
            public string Desc { get; set; }
            public bool Achieved { get; set; }
            /// <summary>Unix time of the unlock.</summary>
            public uint UnlockTime { get; set; }
            /// <summary>Partial progress, current of max; max 0 for none.</summary>
            public uint Cur { get; set; }
            public uint Max { get; set; }
        }

        private static string FilePath { get { return Environment.GetEnvironmentVariable("STEAM_STANDIN"); } }

        public static bool Exists { get { return !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath); } }

        public static SteamState Load()
        {
            return JsonConvert.DeserializeObject<SteamState>(File.ReadAllText(FilePath));
        }

        /// <summary>The game of that app id, or one with no name nor achievements.</summary>
        public Game Find(uint appId)
        {
            return Games.FirstOrDefault(g => g.AppId == appId) ?? new Game();
        }
    }
}
