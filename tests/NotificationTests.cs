/*
 * Runs the plug-in against the state file and checks what it broadcasts, logs and writes when an
 * achievement unlocks or the game played changes. Each test gets a fresh Host, and with it a fresh
 * copy of steam.json, through the field initializer, and xUnit disposes it after the test. Changes
 * reach the plug-in only through edits of the state file, seen on the dispatch thread's next poll,
 * so the tests wait with WaitFor or Thread.Sleep instead of checking at once.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SteamAchievements;
using Xunit;

public class NotificationTests : IDisposable
{
    private readonly Host _host = new Host();

    public void Dispose() { _host.Dispose(); }

    private void Unlock(string id)
    {
        // Marks the achievement achieved, with a fixed unlock time, in the first game of the state
        // file.
        _host.Edit(s =>
        {
            JToken achievement = Host.Achievement(s, 0, id);
            achievement["achieved"] = true;
            achievement["unlockTime"] = 1785009999;
        });
    }

    private static bool Is(JObject broadcast, string id)
    {
        // Game broadcasts have no achievement key, so ?. gives null and they never match an id.
        return (string)broadcast["achievement"]?["id"] == id;
    }

    [Fact]
    public void Unlock_is_broadcast_and_logged()
    {
        _host.Start();

        Unlock("STORM_PROOF");

        JToken unlocked = _host.WaitFor(b => Is(b, "STORM_PROOF"), 10).Single()["achievement"];
        Assert.Equal("Storm Proof", (string)unlocked["name"]);
        Assert.Equal(1.0, (double)unlocked["progress"]);
        Assert.Equal("progress", (string)unlocked["reason"]);
        Assert.StartsWith("data:image/png;base64,", (string)unlocked["icon_base64"]);
        Assert.Contains("Info: Achievement unlocked; Storm Proof", _host.Logs);
        // Host turns StoreLatest off, so no Steam folder may appear in the test's working
        // directory.
        Assert.False(Directory.Exists("Steam"));
    }

    [Fact]
    public void Store_latest_writes_files_at_start_and_at_an_unlock()
    {
        AchievementPlugin.StoreLatest = true;
        _host.Start();

        // These files are already written during Start, before any unlock, with an empty log.
        Assert.Equal("Night Watch", File.ReadAllText("Steam/AchievementName.txt"));
        Assert.Equal("", File.ReadAllText("Steam/AchievementLog.txt"));

        Unlock("STORM_PROOF");
        _host.WaitFor(b => Is(b, "STORM_PROOF"), 10);

        Assert.Equal("Lantern Keeper", File.ReadAllText("Steam/GameName.txt"));
        Assert.Equal("4", File.ReadAllText("Steam/GameAchievementCount.txt"));
        Assert.Equal("3", File.ReadAllText("Steam/GameAchievedCount.txt"));
        Assert.Equal("Storm Proof", File.ReadAllText("Steam/AchievementName.txt"));
        Assert.Equal("Keep every lantern lit through a storm.", File.ReadAllText("Steam/AchievementDescription.txt"));
        Assert.Equal(new Size(64, 64), new Bitmap("Steam/AchievementIcon.png").Size);
        JObject combined = JObject.Parse(File.ReadAllText("Steam/Combined.json"));
        Assert.Equal(3, (int)combined["game"]["achieved_achievements"]);
        Assert.Equal("Storm Proof", (string)combined["achievement"]["name"]);
        // One log line per unlock, ending in a newline.
        Assert.Matches(@"^\[.+\] \(.+ since going online\) Unlocked Lantern Keeper - Storm Proof\n$", File.ReadAllText("Steam/AchievementLog.txt"));
    }

    [Fact]
    public void Game_change_broadcasts_the_latest_achievement_once_then_the_game_after_5_s()
    {
        _host.Start();

        _host.Edit(s => s["playing"] = 1002);
        Thread.Sleep(3500);
        // Nothing in the first 3.5 s; the following wait of up to 6 s must see the achievement
        // first and then the game, which comes after the 5 s delay.
        Assert.Empty(_host.Broadcasts);

        JObject[] first = _host.WaitFor(b => true, 6, 2);
        Assert.Contains("Info: Current application changed; Orbit Rally", _host.Logs);
        Assert.Equal("LIFTOFF", (string)first[0]["achievement"]?["id"]);
        Assert.Equal(new JObject { ["name"] = "Orbit Rally", ["achievements"] = 3, ["achieved_achievements"] = 1 }, first[1]["game"]);

        _host.Edit(s => s["playing"] = 1001);
        // Broadcasts are never cleared, so three in all means switching back adds just one, the
        // game.
        JObject[] all = _host.WaitFor(b => true, 10, 3);
        Assert.Equal(3, all.Length);
        Assert.Equal("Lantern Keeper", (string)all[2]["game"]["name"]);
    }

    [Fact]
    public void Store_latest_starts_in_a_game_with_nothing_unlocked()
    {
        // With LIFTOFF locked again, the game played has nothing unlocked, so no icon file is
        // written.
        _host.Edit(s => { s["playing"] = 1002; Host.Achievement(s, 1, "LIFTOFF")["achieved"] = false; });
        AchievementPlugin.StoreLatest = true;
        _host.Start();

        Assert.Equal("Orbit Rally", File.ReadAllText("Steam/GameName.txt"));
        Assert.False(File.Exists("Steam/AchievementIcon.png"));
    }

    [Fact]
    public void Stop_ends_callback_dispatch()
    {
        _host.Start();
        _host.Stop();

        Unlock("STORM_PROOF");
        // 1.5 s spans six of the dispatcher's 250 ms polls, enough for an unlock to show if
        // dispatch were still running.
        Thread.Sleep(1500);

        Assert.Empty(_host.Broadcasts);
    }
}
