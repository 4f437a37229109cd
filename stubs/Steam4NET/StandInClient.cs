// Stand-in for the Steam client behind Steam4NET: every interface that the plug-in asks for,
// answering from the state file as it is at the moment of the call.
using System.Linq;
using System.Text;
using System.Threading;

namespace Steam4NET
{
    internal class StandInClient : IClientEngine, ISteamClient017, IClientApps, IClientFriends, IClientUser,
        IClientUserStats, IClientUtils, ISteamApps001, ISteamFriends015, ISteamUser017, ISteamUserStats011, ISteamUtils007
    {
        /// <summary>Image handles of the placeholder icons, one size for all.</summary>
        private const int NormalIcon = 1, GrayIcon = 2, IconSize = 64;

        private static int _pipes;

        /// <summary>The pipe of the user connected last; new callbacks listen on it.</summary>
        internal static int UserPipe { get; private set; }

        private static SteamState State { get { return SteamState.Load(); } }

        private static SteamState.Game Played { get { SteamState s = State; return s.Find(s.Playing); } }

        public int CreateSteamPipe()
        {
            return State.Running ? Interlocked.Increment(ref _pipes) : 0;
        }

        public int ConnectToGlobalUser(int pipe)
        {
            if (pipe == 0 || !State.LoggedIn) { return 0; }
            return UserPipe = pipe;
        }

        private T Offer<T>(int user, int pipe) where T : class
        {
            return user > 0 && pipe > 0 ? this as T : null;
        }

        public T GetIClientApps<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetIClientFriends<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetIClientUser<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetIClientUserStats<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetIClientUtils<T>(int pipe) where T : class { return Offer<T>(pipe, pipe); }
        public T GetISteamApps<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetISteamFriends<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetISteamUser<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetISteamUserStats<T>(int user, int pipe) where T : class { return Offer<T>(user, pipe); }
        public T GetISteamUtils<T>(int pipe) where T : class { return Offer<T>(pipe, pipe); }

        public int GetAppData(uint appId, string key, StringBuilder value)
        {
            string name = key == "name" ? State.Find(appId).Name ?? "" : "";
            value.Append(name);
            return name.Length;
        }

        /// <summary>
        /// The friend argument is ignored: any id gets the state's Playing app, and true while that
        /// is not 0, where Steamworks answers for the friend given.
        /// </summary>
        public bool GetFriendGamePlayed(CSteamID friend, ref FriendGameInfo_t info)
        {
            info.m_gameID.m_nAppID = State.Playing;
            return info.m_gameID.m_nAppID != 0;
        }

        public string GetFriendGamePlayedExtraInfo(CSteamID friend)
        {
            return Played.Name ?? "";
        }

        public CSteamID GetSteamID()
        {
            return new CSteamID(State.SteamId);
        }

        public string GetLastAchievementUnlocked(GameID_t game)
        {
            return State.Find(game.m_nAppID).Achievements.Where(a => a.Achieved).OrderBy(a => a.UnlockTime).LastOrDefault()?.Id;
        }

        public uint GetNumAchievements(GameID_t game)
        {
            return (uint)State.Find(game.m_nAppID).Achievements.Count;
        }

        public uint GetNumAchievedAchievements(GameID_t game)
        {
            return (uint)State.Find(game.m_nAppID).Achievements.Count(a => a.Achieved);
        }

        public string GetAchievementName(GameID_t game, uint index)
        {
            return Name(State.Find(game.m_nAppID), index);
        }

        public string GetAchievementDisplayAttribute(GameID_t game, string name, string key, bool localized)
        {
            return Attribute(State.Find(game.m_nAppID).Find(name), key);
        }

        public int GetAchievementIcon(GameID_t game, string name, EGetAchievementIcon type)
        {
            if (State.Find(game.m_nAppID).Find(name) == null) { return 0; }
            return type == EGetAchievementIcon.EGetAchievementIcon_Gray ? GrayIcon : NormalIcon;
        }

        /// <summary>
        /// Stores nothing and returns true, as does the overload without a game id; Steamworks
        /// sends the changed stats and achievements to the server.
        /// </summary>
        public bool StoreStats(GameID_t game)
        {
            return true;
        }

        public string GetAchievementName(uint index)
        {
            return Name(Played, index);
        }

        public bool GetAchievement(string name, ref bool achieved)
        {
            uint time = 0;
            return GetAchievementAndUnlockTime(name, ref achieved, ref time);
        }

        public bool GetAchievementAndUnlockTime(string name, ref bool achieved, ref uint unlockTime)
        {
            SteamState.Achievement a = Played.Find(name);
            if (a == null) { return false; }
            achieved = a.Achieved;
            unlockTime = a.UnlockTime;
            return true;
        }

        public string GetAchievementDisplayAttribute(string name, string key)
        {
            return Attribute(Played.Find(name), key);
        }

        /// <summary>The stable call has no icon type: a locked achievement gets the gray icon.</summary>
        public int GetAchievementIcon(string name)
        {
            SteamState.Achievement a = Played.Find(name);
            if (a == null) { return 0; }
            return a.Achieved ? NormalIcon : GrayIcon;
        }

        public bool StoreStats()
        {
            return true;
        }

        public bool GetImageSize(int image, ref uint width, ref uint height)
        {
            if (image != NormalIcon && image != GrayIcon) { return false; }
            width = height = IconSize;
            return true;
        }

        /// <summary>A blank (white) placeholder, or a gray one.</summary>
        public bool GetImageRGBA(int image, byte[] rgba, int size)
        {
            if (image != NormalIcon && image != GrayIcon) { return false; }
            for (int i = 0; i < size; i++)
            {
                // Every pixel gets the same value: opaque white for the normal handle, RGB 128
                // with alpha 255 for the gray one, where Steamworks copies the icon's real pixels.
                rgba[i] = (byte)(i % 4 == 3 || image == NormalIcon ? 255 : 128);
            }
            return true;
        }

        private static string Name(SteamState.Game game, uint index)
        {
            return index < game.Achievements.Count ? game.Achievements[(int)index].Id : "";
        }

        private static string Attribute(SteamState.Achievement a, string key)
        {
            if (a == null) { return ""; }
            return key == "name" ? a.Name : key == "desc" ? a.Desc : "";
        }
    }
}
