// Stand-in for Steam's callbacks: the dispatch thread watches the state file and raises
// AppLifetimeNotice_t when the game played changes and UserAchievementStored_t when an
// achievement turns achieved, to the callbacks registered for the user on that pipe.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Steam4NET
{
    public class Callback<T>
    {
        private static readonly List<Callback<T>> _registered = new List<Callback<T>>();

        private readonly int _pipe;
        private readonly Action<T> _handler;

        public Callback(Action<T> handler)
        {
            _handler = handler;
            _pipe = StandInClient.UserPipe;
            lock (_registered) { _registered.Add(this); }
        }

        internal static void Raise(int pipe, T data)
        {
            Callback<T>[] callbacks;
            lock (_registered) { callbacks = _registered.Where(c => c._pipe == pipe).ToArray(); }
            foreach (Callback<T> c in callbacks) { c._handler(data); }
        }
    }

    public static class CallbackDispatcher
    {
        private const int PollMilliseconds = 250;

        private static readonly Dictionary<int, Tuple<Thread, ManualResetEvent>> _threads = new Dictionary<int, Tuple<Thread, ManualResetEvent>>();

        /// <summary>
        /// Each poll re-reads the state file and compares it with the previous reading, starting
        /// from the state at the spawn, so achievements achieved by then raise nothing while they
        /// stay achieved; Steam4NET's dispatch thread instead takes the callbacks that the Steam
        /// client posts on the pipe.
        /// </summary>
        public static void SpawnDispatchThread(int pipe)
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            SteamState start = Read();
            Thread thread = new Thread(() => Dispatch(pipe, start, stop)) { IsBackground = true };
            lock (_threads) { _threads[pipe] = Tuple.Create(thread, stop); }
            thread.Start();
        }

        public static void StopDispatchThread(int pipe)
        {
            Tuple<Thread, ManualResetEvent> dispatch;
            lock (_threads)
            {
                if (!_threads.TryGetValue(pipe, out dispatch)) { return; }
                _threads.Remove(pipe);
            }
            dispatch.Item2.Set();
            dispatch.Item1.Join();
        }

        /// <summary>Compares each reading of the state with the last one, from the state at the spawn.</summary>
        private static void Dispatch(int pipe, SteamState last, WaitHandle stop)
        {
            while (!stop.WaitOne(PollMilliseconds))
            {
                SteamState now = Read();
                if (now == null) { continue; }
                if (last != null) { Compare(pipe, last, now); }
                last = now;
            }
        }

        private static void Compare(int pipe, SteamState last, SteamState now)
        {
            if (now.Playing != last.Playing)
            {
                Callback<AppLifetimeNotice_t>.Raise(pipe, new AppLifetimeNotice_t());
            }

            foreach (SteamState.Game game in now.Games)
            {
                foreach (SteamState.Achievement a in game.Achievements.Where(a => a.Achieved))
                {
                    if (last.Find(game.AppId).Find(a.Id)?.Achieved != true)
                    {
                        Callback<UserAchievementStored_t>.Raise(pipe, new UserAchievementStored_t { m_nGameID = game.AppId, m_rgchAchievementName = a.Id });
                    }
                }
            }
        }

        /// <summary>Null while the file is missing or half written.</summary>
        private static SteamState Read()
        {
            try { return SteamState.Load(); }
            catch (Exception) { return null; }
        }
    }
}
