/*
 * Extension helpers on Steam game ids and friend game info that read a game's name and achievement
 * counts. They go through the shared AchievementPlugin.Steam instance, using the client or stable
 * interfaces as it selects. Throughout, an app id of 0 stands for no game.
 */
using System.Text;
using Steam4NET;

namespace SteamAchievements
{
    internal static class GameExtension
    {
        public static string GetName(this GameID_t id)
        {
            if (id.m_nAppID == 0) { return "No Game"; }

            Steam steam = AchievementPlugin.Steam;
            // GetAppData writes the name into this 256-character buffer. If nothing is written, an
            // empty string is returned.
            StringBuilder name = new StringBuilder(256);

            if (steam.ClientInterfaces)
            {
                steam._clientApps.GetAppData(id.m_nAppID, "name", name);
                // An empty app name falls back to the extra game info Steam reports for the
                // logged-in user.
                if (name.Length == 0) { name = new StringBuilder(steam._clientFriends.GetFriendGamePlayedExtraInfo(steam._clientUser.GetSteamID())); }
            }
            else
            {
                steam._steamApps.GetAppData(id.m_nAppID, "name", name);
            }

            return name.ToString();
        }

        public static bool IsValid(this GameID_t id)
        {
            return id.m_nAppID != 0;
        }

        public static bool InGame(this FriendGameInfo_t info)
        {
            return IsValid(info.m_gameID);
        }

        public static uint GetAchievementCount(this GameID_t id)
        {
            if (id.m_nAppID == 0) { return 0; }

            if (AchievementPlugin.Steam.ClientInterfaces)
            {
                return AchievementPlugin.Steam._clientUserStats.GetNumAchievements(id);
            }
            else
            {
                return AchievementPlugin.Steam._steamUserStats.GetNumAchievements(id);
            }
        }

        public static uint GetAchievedCount(this GameID_t id)
        {
            if (id.m_nAppID == 0) { return 0; }

            if (AchievementPlugin.Steam.ClientInterfaces)
            {
                return AchievementPlugin.Steam._clientUserStats.GetNumAchievedAchievements(id);
            }
            else
            {
                ISteamUserStats011 stats = AchievementPlugin.Steam._steamUserStats;

                uint achieved = 0;

                // Counts by walking each achievement index and checking its unlocked flag. The
                // total is read again on each step.
                for (uint i = 0; i < stats.GetNumAchievements(id); i++)
                {
                    bool ach = false;
                    stats.GetAchievement(stats.GetAchievementName(i), ref ach);

                    if (ach) { achieved++; }
                }

                return achieved;
            }
        }
    }
}
