/*
 * Connects to the local Steam client and reports achievement events. The constructor loads
 * Steamworks and prefers the client engine, falling back to the stable ISteamClient017. It then
 * creates a pipe, connects to the global user and registers the stored-achievement and
 * app-lifetime callbacks. Init must follow to fetch the five apps, friends, user, stats and utils
 * interfaces of the chosen family, which Achievement and GameExtension read through the
 * ClientInterfaces flag. Start runs the callback dispatcher and, when progress tracking is on, a
 * poller thread that scrapes the user's public stats page each minute and raises
 * AchievementProgress for counters that rose; Stop ends both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Threading;
using System.Xml.XPath;
using HtmlAgilityPack;
using LibStreamOverlay.PluginInterface;
using Steam4NET;

namespace SteamAchievements
{
    internal class Steam
    {
        private Thread _poller;
        private bool _running;
        
        // Achievement callback
        private Callback<UserAchievementStored_t> userAchivement;

        /// <summary>
        /// This and the achievement callback above are kept in fields so their registration objects
        /// stay reachable for the life of this object.
        /// </summary>
        private Callback<AppLifetimeNotice_t> appNotice;

        // Interface
        public event EventHandler<AppLifetimeNotice_t> AppChange;
        /// <summary>
        /// Raised from the poller with partial progress and from the stored-achievement callback
        /// with Progress 1.
        /// </summary>
        public event EventHandler<Achievement> AchievementProgress;

        // Fields
        private IApplicationInterface App { get; set; }

        #region references
        // SteamEngine
        public int Pipe { get; private set; }
        public int User { get; private set; }

        #region engine
        /// <summary>
        /// Set once in the constructor; it chooses which interface family the rest of this code
        /// uses.
        /// </summary>
        public bool ClientInterfaces { get; private set; }

        #region clientinterfaces
        public IClientEngine ClientEngine { get; private set; }
        #endregion

        #region interfaces
        public ISteamClient017 SteamEngine { get; private set; }
        #endregion
        #endregion

        // Client
        internal IClientApps _clientApps { get; private set; }
        internal IClientFriends _clientFriends { get; private set; }
        internal IClientUser _clientUser { get; private set; }
        internal IClientUserStats _clientUserStats { get; private set; }
        internal IClientUtils _clientUtils { get; private set; }

        // Stable
        internal ISteamApps001 _steamApps { get; private set; }
        internal ISteamFriends015 _steamFriends { get; private set; }
        internal ISteamUser017 _steamUser { get; private set; }
        internal ISteamUserStats011 _steamUserStats { get; private set; }
        internal ISteamUtils007 _steamUtils { get; private set; }

        #endregion

        public FriendGameInfo_t Info
        {
            get
            {
                // A fresh struct is built on each read. If the call fills nothing, its app id
                // stays 0, which InGame treats as not playing.
                FriendGameInfo_t data = new FriendGameInfo_t();

                if (ClientInterfaces)
                {
                    _clientFriends.GetFriendGamePlayed(_clientUser.GetSteamID(), ref data);
                }
                else
                {
                    _steamFriends.GetFriendGamePlayed(_steamUser.GetSteamID(), ref data);
                }

                return data;
            }
        }

        /// <summary>
        /// Returns an Achievement for the game currently played. A null, empty or "latest" name
        /// means the most recently unlocked one.
        /// </summary>
        public Achievement GetAchievement(string name = null)
        {
            // Get current game info
            FriendGameInfo_t info = Info;

            // Get latest unlocked achievement
            if (string.IsNullOrEmpty(name) || (name == "latest"))
            {
                if (ClientInterfaces)
                {
                    name = _clientUserStats.GetLastAchievementUnlocked(info.m_gameID);
                }
                else
                {
                    // The stable path finds the latest unlock by scanning all achievements for the
                    // highest unlock time. With times 100, 250 and 250, the first 250 wins because
                    // the test is strict. If none is unlocked, name keeps its incoming value.
                    uint count = _steamUserStats.GetNumAchievements(info.m_gameID);

                    uint latestTime = 0;

                    for (uint i = 0; i < count; i++)
                    {
                        bool ach = false;
                        uint time = 0;
                        string aName = _steamUserStats.GetAchievementName(i);

                        _steamUserStats.GetAchievementAndUnlockTime(aName, ref ach, ref time);

                        if (ach && time > latestTime) { latestTime = time; name = aName; }
                    }
                }
            }

            // With a null name, the Achievement constructor leaves Name and Description null.
            return new Achievement(this, info.m_gameID, name);
        }

        public Steam(IApplicationInterface App)
        {
            this.App = App;

            // Steamworks.Load must succeed before any interface can be created.
            if (Steamworks.Load(true))
            {
                // Try loading Client Interfaces
                IClientEngine tempEngine = Steamworks.CreateInterface<IClientEngine>();

                // A null client engine switches the whole object to the stable interfaces.
                if (tempEngine == null)
                {
                    // Fall back to stable API
                    App.Logger.Error("Failed to load client interfaces, falling back to stable interfaces.");
                    App.Logger.Warning("Reduced functionality might occur");

                    ClientInterfaces = false;

                    ISteamClient017 tempSteam = Steamworks.CreateInterface<ISteamClient017>();

                    // Each failure from here on logs a fatal message and returns early, leaving
                    // Pipe, User and the callbacks unset. The constructor has no other way to
                    // report it.
                    if (tempSteam == null)
                    {
                        App.Logger.Fatal("Failed to get Steam interface.");
                        return;
                    }

                    SteamEngine = tempSteam;
                }
                else
                {
                    ClientInterfaces = true;
                    ClientEngine = tempEngine;
                }
            }
            else
            {
                App.Logger.Fatal("Failed to load Steam connection.");
                return;
            }

            // Create a pipe
            if (ClientInterfaces)
            {
                this.Pipe = ClientEngine.CreateSteamPipe();
            }
            else
            {
                this.Pipe = SteamEngine.CreateSteamPipe();
            }

            if (this.Pipe == 0)
            {
                App.Logger.Fatal("Failed to create Steam pipe, is Steam running?");
                return;
            }

            // Connect to a user
            if (ClientInterfaces)
            {
                this.User = ClientEngine.ConnectToGlobalUser(this.Pipe);
            }
            else
            {
                this.User = SteamEngine.ConnectToGlobalUser(this.Pipe);
            }

            if (this.User <= 0)
            {
                App.Logger.Fatal("Failed to connect to Steam user, is Steam running and logged in?");
                return;
            }

            // Register to get notified when an achievement is get
            userAchivement = new Callback<UserAchievementStored_t>(onAchievement);

            // Register game change to reend status!
            appNotice = new Callback<AppLifetimeNotice_t>(onApp);
        }

        /// <summary>
        /// Fetches each interface only while its field is null, so a call that returned false can
        /// be repeated and resumes at the first missing one. It needs the constructor to have
        /// succeeded, since it uses User, Pipe and the chosen engine.
        /// </summary>
        public bool Init()
        {
            // We now have a working user. Create our interfaces
            if (ClientInterfaces)
            {
                // Init client interfaces
                if (_clientApps == null)
                {
                    if ((_clientApps = ClientEngine.GetIClientApps<IClientApps>(User, Pipe)) == null) { return false; }
                }

                if (_clientFriends == null)
                {
                    if ((_clientFriends = ClientEngine.GetIClientFriends<IClientFriends>(User, Pipe)) == null) { return false; }
                }

                if (_clientUser == null)
                {
                    if ((_clientUser = ClientEngine.GetIClientUser<IClientUser>(User, Pipe)) == null) { return false; }
                }

                if (_clientUserStats == null)
                {
                    if ((_clientUserStats = ClientEngine.GetIClientUserStats<IClientUserStats>(User, Pipe)) == null) { return false; }
                }

                if (_clientUtils == null)
                {
                    // The utils interfaces are bound to the pipe alone, not to a user.
                    if ((_clientUtils = ClientEngine.GetIClientUtils<IClientUtils>(Pipe)) == null) { return false; }
                }
            }
            else
            {
                // Init stable interfaces
                if (_steamApps == null)
                {
                    if ((_steamApps = SteamEngine.GetISteamApps<ISteamApps001>(User, Pipe)) == null) { return false; }
                }

                if (_steamFriends == null)
                {
                    if ((_steamFriends = SteamEngine.GetISteamFriends<ISteamFriends015>(User, Pipe)) == null) { return false; }
                }

                if (_steamUser == null)
                {
                    if ((_steamUser = SteamEngine.GetISteamUser<ISteamUser017>(User, Pipe)) == null) { return false; }
                }

                if (_steamUserStats == null)
                {
                    if ((_steamUserStats = SteamEngine.GetISteamUserStats<ISteamUserStats011>(User, Pipe)) == null) { return false; }
                }

                if (_steamUtils == null)
                {
                    if ((_steamUtils = SteamEngine.GetISteamUtils<ISteamUtils007>(Pipe)) == null) { return false; }
                }
            }

            return true;
        }

        /// <summary>
        /// The dispatcher thread delivers the callbacks registered in the constructor. The poller
        /// only starts when AchievementPlugin.TrackProgress is set.
        /// </summary>
        public void Start()
        {
            // Spawn callback thead
            CallbackDispatcher.SpawnDispatchThread(Pipe);

            if (!AchievementPlugin.TrackProgress) { return; }

            _running = true;
            _poller = new Thread(() =>
            {
                WebClient wc = new WebClient();
                // first marks a pass that only seeds the cache, so progress already on the page
                // when a game starts raises no events.
                bool first = true;

                uint appId = 0U;
                // Maps a lowercased achievement title to its current and maximum counter from the
                // last scraped pass.
                Dictionary<string, Tuple<uint, uint>> cache = new Dictionary<string, Tuple<uint, uint>>();

                // The loop runs until Stop clears _running. Idle passes sleep 10 seconds and full
                // passes 60.
                while (_running)
                {
                    // Check for active game
                    if (!Info.InGame() || (AchievementProgress == null)) { Thread.Sleep(10000); continue; }

                    // Check if we changed game, clear cache and start over
                    if (Info.m_gameID.m_nAppID != appId)
                    {
                        // A new app id restarts seeding, so counters from the previous game are
                        // never compared against this one.
                        cache.Clear();
                        appId = Info.m_gameID.m_nAppID;
                        first = true;
                    }

                    // Holds the titles whose counters rose in this pass. It is filled only when
                    // first is false.
                    List<string> toUpdate = new List<string>();

                    // Get SteamId
                    CSteamID sid;

                    // The Steam id names the profile whose public stats page is fetched below.
                    if (ClientInterfaces)
                    {
                        sid = _clientUser.GetSteamID();
                    }
                    else
                    {
                        sid = _steamUser.GetSteamID();
                    }
                    
                    // Load Stats page
                    HtmlDocument doc = new HtmlDocument();
                    // Fetches the public stats page of this Steam id for the current app; when it
                    // can't be had, the next try comes after the usual wait.
                    try { doc.LoadHtml(wc.DownloadString(string.Format("http://steamcommunity.com/profiles/{0}/stats/{1}", sid.ConvertToUint64(), Info.m_gameID.m_nAppID))); }
                    catch (WebException) { Thread.Sleep(60000); continue; }

                    // Select achievements
                    XPathNodeIterator achievements = doc.CreateNavigator().Select("//div[@class=\"achieveTxt withProgress\"]");
                    // Only achievement blocks whose class attribute is exactly "achieveTxt
                    // withProgress" are matched, that is, those showing a counter.
                    while (achievements.MoveNext())
                    {
                        // The title is lowercased to match the lowercased display names looked up
                        // below. A counter text such as "1,234 / 5,000" splits on '/' into "1,234
                        // " and " 5,000", which are trimmed and parsed with thousands separators
                        // to 1234 and 5000.
                        XPathNavigator current = achievements.Current;

                        // Get name (header text)
                        string name = current.SelectSingleNode("./h3").Value.ToLower();

                        // Get progress
                        string[] progress = current.SelectSingleNode("./div/div[contains(@class,\"progressText\")]").Value.Trim().Split('/');

                        // Parse client
                        uint curProgress = uint.Parse(progress[0].TrimEnd(), NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
                        uint maxProgress = uint.Parse(progress[1].TrimStart(), NumberStyles.AllowThousands, CultureInfo.InvariantCulture);

                        // Set achievement
                        if (!first)
                        {
                            // Check if something updated
                            if (!cache.ContainsKey(name) || (cache[name].Item1 < curProgress))
                            {
                                // A title is queued when it is new or its current counter went up.
                                // An equal or lower counter is not reported.
                                toUpdate.Add(name);
                            }
                        }

                        // The cache is updated on every pass, seeding included, so the next pass
                        // compares against these values.
                        cache[name] = new Tuple<uint, uint>(curProgress, maxProgress);
                    }

                    // Check for updates in progress
                    if (toUpdate.Count > 0)
                    {
                        // Update the achievements
                        if (ClientInterfaces)
                        {
                            // Get achievement count
                            uint count = _clientUserStats.GetNumAchievements(Info.m_gameID);

                            // Loop achievements
                            for (uint i = 0; i < count; i++)
                            {
                                // Get name
                                string aName = _clientUserStats.GetAchievementName(Info.m_gameID, i);
                                // Scraped titles are matched to internal names through the
                                // lowercased display name.
                                string lName = _clientUserStats.GetAchievementDisplayAttribute(Info.m_gameID, aName, "name", false).ToLower();

                                // Update?
                                if (toUpdate.Contains(lName))
                                {
                                    // Each queued title is in the cache, since it was queued in
                                    // the same pass that wrote it.
                                    Tuple<uint, uint> progress = cache[lName];
                                    // With 1234 of 5000, pc is 0.2468 and an event fires. A full
                                    // counter gives 1 and fires nothing here.
                                    float pc = (progress.Item1 / (float)progress.Item2);

                                    if (pc < 1)
                                    {
                                        AchievementProgress(this, new Achievement(this, Info.m_gameID, aName) { CurValue = progress.Item1, MaxValue = progress.Item2, Progress = pc });
                                        App.Logger.Info("Achievement progress on {0}: {1}/{2}", lName, progress.Item1, progress.Item2);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Get achievement count
                            uint count = _steamUserStats.GetNumAchievements(Info.m_gameID);

                            // Loop achievements
                            for (uint i = 0; i < count; i++)
                            {
                                // Get name
                                string aName = _steamUserStats.GetAchievementName(i);
                                // Uses the same matching as the client branch, through the stable
                                // stats call that takes no game id.
                                string lName = _steamUserStats.GetAchievementDisplayAttribute(aName, "name").ToLower();

                                // Update?
                                if (toUpdate.Contains(lName))
                                {
                                    // Fire progress event
                                    Tuple<uint, uint> progress = cache[lName];
                                    float pc = (progress.Item1 / (float)progress.Item2);

                                    if (pc < 1)
                                    {
                                        AchievementProgress(this, new Achievement(this, Info.m_gameID, aName) { CurValue = progress.Item1, MaxValue = progress.Item2, Progress = pc });
                                        App.Logger.Info("Achievement progress on {0}: {1}/{2}", lName, progress.Item1, progress.Item2);
                                    }
                                }
                            }
                        }
                    }

                    // Stats are stored for the current game at the end of each pass that got the
                    // page, whether or not anything changed.
                    if (ClientInterfaces)
                    {
                        _clientUserStats.StoreStats(Info.m_gameID);
                    }
                    else
                    {
                        _steamUserStats.StoreStats();
                    }

                    // First run done, we were syncing initial data! 
                    first = false;

                    // One minute passes between scrapes of the community page.
                    Thread.Sleep(60000);
                }
            });

            _poller.Start();
        }

        public void Stop()
        {
            // Stop callback thread
            CallbackDispatcher.StopDispatchThread(Pipe);

            // With tracking off at Start no poller thread exists, so there is nothing to stop.
            if (_poller == null) { return; }

            _running = false;
            // Waits up to one second for the loop to notice _running, then aborts it, since it may
            // be inside a 60-second sleep.
            _poller.Join(1000);
            _poller.Abort();
            // Cleared so a later Stop returns before touching the poller again.
            _poller = null;
        }

        // Events

        private void onAchievement(UserAchievementStored_t param)
        {
            if (AchievementProgress != null)
            {
                // The callback's game id is cast to uint and kept as the app id alone.
                GameID_t gameId = new GameID_t();
                gameId.m_nAppID = (uint)param.m_nGameID;

                // Progress 1 marks the achievement as complete, which also makes Icon fetch the
                // colored image.
                AchievementProgress(this, new Achievement(this, gameId, param.m_rgchAchievementName) { Progress = 1 });
            }
        }

        private void onApp(AppLifetimeNotice_t param)
        {
            if (AppChange != null)
            {
                // AppChange is raised 5 seconds after the notice arrives, without holding up the
                // callback. Whether anyone is subscribed is checked now, before the delay.
                DelayedAction action = new DelayedAction();
                action.Execute(() =>
                {
                    AppChange(this, param);
                }, 5000);
            }
        }
    }
}
