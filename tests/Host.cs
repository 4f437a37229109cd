/*
 * Gives each test its own host: the constructor makes a random temporary folder the current
 * directory, copies the steam.json fixture there and points STEAM_STANDIN at the copy. Because the
 * current directory and that variable are process-wide, the assembly turns off parallel test runs.
 * Logs and broadcasts are added under locks and read as snapshots, so they can come from the
 * plug-in's other threads; replies and errors come only through Send. Tests call Start, change the
 * state with Edit and poll with WaitFor; Dispose stops a started plug-in, restores the directory
 * and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LibStreamOverlay.PluginInterface;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SteamAchievements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's side for one test: records what the plug-in logs, broadcasts and replies, and keeps
/// the stand-in's state file and the working directory in a temporary folder.
/// </summary>
public class Host : IApplicationInterface, ISocket, ILogger, IClient, IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string _workingDirectory = Directory.GetCurrentDirectory();
    private readonly List<string> _logs = new List<string>();
    private readonly List<JObject> _broadcasts = new List<JObject>();

    private bool _started;

    public readonly AchievementPlugin Plugin = new AchievementPlugin();
    public readonly List<JObject> Replies = new List<JObject>();
    public readonly List<string> Errors = new List<string>();
    public string StateFile { get { return Path.Combine(_folder, "steam.json"); } }

    public Host()
    {
        Directory.CreateDirectory(_folder);
        Directory.SetCurrentDirectory(_folder);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "steam.json"), StateFile);
        Environment.SetEnvironmentVariable("STEAM_STANDIN", StateFile);
        // Both switches are static and outlive a test, so each host resets them; a test that wants
        // one on sets it after the host exists.
        AchievementPlugin.StoreLatest = false;
        AchievementPlugin.TrackProgress = false;
    }

    public ISocket Socket { get { return this; } }
    public ILogger Logger { get { return this; } }
    public event EventHandler<MessageEventArgs> OnMessageReceived;

    public void Broadcast(object data) { lock (_broadcasts) { _broadcasts.Add(JObject.FromObject(data)); } }
    public void SendJSON(object data) { Replies.Add(JObject.FromObject(data)); }
    public void SendError(string message) { Errors.Add(message); }
    public void Info(string format, params object[] args) { Log("Info: " + string.Format(format, args)); }
    public void Warning(string message) { Log("Warning: " + message); }
    public void Error(string message) { Log("Error: " + message); }
    public void Fatal(string message) { Log("Fatal: " + message); }
    private void Log(string line) { lock (_logs) { _logs.Add(line); } }

    public string[] Logs { get { lock (_logs) { return _logs.ToArray(); } } }
    public JObject[] Broadcasts { get { lock (_broadcasts) { return _broadcasts.ToArray(); } } }

    /// <summary>Init, Enable and Start, as the host calls them.</summary>
    public void Start()
    {
        // Assert.True throws on false, leaving _started false, so Dispose does not stop a plug-in
        // whose Init or Enable failed.
        Assert.True(Plugin.Init(this));
        Assert.True(Plugin.Enable());
        // Set before Plugin.Start so that Dispose still calls Stop if Start throws.
        _started = true;
        Plugin.Start();
    }

    public void Stop()
    {
        Plugin.Stop();
        _started = false;
    }

    public JObject Send(string message)
    {
        // The event is invoked directly, so this throws NullReferenceException before the plug-in
        // subscribes; the result is the newest reply overall, an earlier one when this message got
        // none.
        OnMessageReceived(this, new MessageEventArgs(this, message));
        return Replies.LastOrDefault();
    }

    /// <summary>Changes the state file at once, as an editor that saves by renaming does.</summary>
    public void Edit(Action<JObject> change)
    {
        JObject state = JObject.Parse(File.ReadAllText(StateFile));
        change(state);
        File.WriteAllText(StateFile + ".new", state.ToString());
        // Writing a sibling file and swapping it in means readers, which re-read the file on every
        // call, never meet a half-written one; no backup is kept.
        File.Replace(StateFile + ".new", StateFile, null);
    }

    public static JToken Achievement(JObject state, int game, string id)
    {
        // The game is chosen by its position in the games array, not by app id; First throws if no
        // achievement has that id.
        return state["games"][game]["achievements"].First(a => (string)a["id"] == id);
    }

    /// <summary>The broadcasts that match, once there are that many or the time is up.</summary>
    public JObject[] WaitFor(Func<JObject, bool> match, int seconds, int count = 1)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        JObject[] found;
        // Polls every 100 ms; at the time limit it returns what it has even if that is fewer than
        // count, for example one match when two were asked for.
        while ((found = Broadcasts.Where(match).ToArray()).Length < count && DateTime.Now < end) { Thread.Sleep(100); }
        return found;
    }

    public void Dispose()
    {
        if (_started) { Stop(); }
        // The old working directory is restored first, so the folder being deleted is no longer
        // the current directory.
        Directory.SetCurrentDirectory(_workingDirectory);
        Directory.Delete(_folder, true);
    }
}
