// Stand-in for the Steam client library (Steam4NET): the types and members the plug-in calls.
// Steam itself cannot run here; StandInClient answers every call from the state file named by
// the environment variable STEAM_STANDIN.
using System.Text;

namespace Steam4NET
{
    public static class Steamworks
    {
        /// <summary>Finds "Steam": true when the state file exists.</summary>
        public static bool Load(bool client)
        {
            // The argument is ignored and the result is true only when STEAM_STANDIN names an
            // existing file; Steam4NET loads the Steam client's native library here and reports
            // whether that worked.
            return SteamState.Exists;
        }

        /// <summary>Null for the client engine when the state offers no client interfaces.</summary>
        public static T CreateInterface<T>() where T : class
        {
            if (typeof(T) == typeof(IClientEngine) && !SteamState.Load().ClientInterfaces) { return null; }
            return new StandInClient() as T;
        }
    }

    public struct GameID_t
    {
        public uint m_nAppID;
    }

    public struct CGameID
    {
        private ulong _id;

        public static explicit operator CGameID(ulong id) { return new CGameID { _id = id }; }
        /// <summary>
        /// Keeps the low 32 bits as the app id, while a Steamworks CGameID holds the app id in its
        /// low 24 bits with the game type above them.
        /// </summary>
        public static implicit operator GameID_t(CGameID id) { return new GameID_t { m_nAppID = (uint)id._id }; }
    }

    public struct CSteamID
    {
        private readonly ulong _id;

        public CSteamID(ulong id) { _id = id; }

        public ulong ConvertToUint64() { return _id; }
    }

    public struct FriendGameInfo_t
    {
        public GameID_t m_gameID;
    }

    public enum EGetAchievementIcon
    {
        EGetAchievementIcon_Normal,
        EGetAchievementIcon_Gray
    }

    /// <summary>Raised when an achievement is stored as achieved.</summary>
    public struct UserAchievementStored_t
    {
        public ulong m_nGameID;
        public string m_rgchAchievementName;
    }

    /// <summary>Raised when an app starts or ends.</summary>
    public struct AppLifetimeNotice_t
    {
    }

    public interface IClientEngine
    {
        int CreateSteamPipe();
        int ConnectToGlobalUser(int pipe);
        T GetIClientApps<T>(int user, int pipe) where T : class;
        T GetIClientFriends<T>(int user, int pipe) where T : class;
        T GetIClientUser<T>(int user, int pipe) where T : class;
        T GetIClientUserStats<T>(int user, int pipe) where T : class;
        T GetIClientUtils<T>(int pipe) where T : class;
    }

    public interface ISteamClient017
    {
        int CreateSteamPipe();
        int ConnectToGlobalUser(int pipe);
        T GetISteamApps<T>(int user, int pipe) where T : class;
        T GetISteamFriends<T>(int user, int pipe) where T : class;
        T GetISteamUser<T>(int user, int pipe) where T : class;
        T GetISteamUserStats<T>(int user, int pipe) where T : class;
        T GetISteamUtils<T>(int pipe) where T : class;
    }

    public interface IClientApps
    {
        int GetAppData(uint appId, string key, StringBuilder value);
    }

    public interface IClientFriends
    {
        bool GetFriendGamePlayed(CSteamID friend, ref FriendGameInfo_t info);
        string GetFriendGamePlayedExtraInfo(CSteamID friend);
    }

    public interface IClientUser
    {
        CSteamID GetSteamID();
    }

    public interface IClientUserStats
    {
        string GetLastAchievementUnlocked(GameID_t game);
        uint GetNumAchievements(GameID_t game);
        uint GetNumAchievedAchievements(GameID_t game);
        string GetAchievementName(GameID_t game, uint index);
        string GetAchievementDisplayAttribute(GameID_t game, string name, string key, bool localized);
        int GetAchievementIcon(GameID_t game, string name, EGetAchievementIcon type);
        bool StoreStats(GameID_t game);
    }

    public interface IClientUtils
    {
        bool GetImageSize(int image, ref uint width, ref uint height);
        bool GetImageRGBA(int image, byte[] rgba, int size);
    }

    public interface ISteamApps001
    {
        int GetAppData(uint appId, string key, StringBuilder value);
    }

    public interface ISteamFriends015
    {
        bool GetFriendGamePlayed(CSteamID friend, ref FriendGameInfo_t info);
    }

    public interface ISteamUser017
    {
        CSteamID GetSteamID();
    }

    /// <summary>The stable statistics take no game id: they answer for the game being played.</summary>
    public interface ISteamUserStats011
    {
        uint GetNumAchievements(GameID_t game);
        string GetAchievementName(uint index);
        bool GetAchievement(string name, ref bool achieved);
        bool GetAchievementAndUnlockTime(string name, ref bool achieved, ref uint unlockTime);
        string GetAchievementDisplayAttribute(string name, string key);
        int GetAchievementIcon(string name);
        bool StoreStats();
    }

    public interface ISteamUtils007
    {
        bool GetImageSize(int image, ref uint width, ref uint height);
        bool GetImageRGBA(int image, byte[] rgba, int size);
    }
}
