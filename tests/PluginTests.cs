/*
 * Tests the Steam achievements plugin through a Host that keeps an editable state and a state
 * file, starts the plugin, sends it JSON requests and records its logs, errors and broadcasts.
 * Each test edits the state first, then starts the host or calls Init and Enable itself, then
 * checks what was logged or returned. Each test gets a new Host, and Dispose releases it.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using LibStreamOverlay.PluginInterface;
using Newtonsoft.Json.Linq;
using SteamAchievements;
using Xunit;

public class PluginTests : IDisposable
{
    private readonly Host _host = new Host();

    public void Dispose() { _host.Dispose(); }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Connects_with_client_interfaces_else_the_stable_ones(bool client)
    {
        // The flag must be set before Start, because the interface choice is made while
        // connecting.
        _host.Edit(s => s["clientInterfaces"] = client);

        _host.Start();

        // With client interfaces nothing is logged; otherwise exactly the error and the warning
        // are logged, in this order.
        Assert.Equal(client ? new string[0] : new[]
        {
            "Error: Failed to load client interfaces, falling back to stable interfaces.",
            "Warning: Reduced functionality might occur"
        }, _host.Logs);
    }

    [Theory]
    [InlineData("running", "Fatal: Failed to create Steam pipe, is Steam running?")]
    [InlineData("loggedIn", "Fatal: Failed to connect to Steam user, is Steam running and logged in?")]
    [InlineData(null, "Fatal: Failed to load Steam connection.")]
    public void Without_Steam_or_its_user_Init_fails(string missing, string fatal)
    {
        // With no state file, loading fails before any Steam check; otherwise one flag in the
        // state is turned off.
        if (missing == null) { File.Delete(_host.StateFile); }
        else { _host.Edit(s => s[missing] = false); }

        Assert.False(_host.Plugin.Init(_host));
        Assert.Equal(new[] { fatal }, _host.Logs);

        // With no state file there is nothing to enable, so the Enable check applies only to the
        // other two cases.
        if (missing == null) { return; }
        Assert.False(_host.Plugin.Enable());
        Assert.Equal("Fatal: Failed to initialize Steam interfaces.", _host.Logs.Last());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Answers_achievement_requests_with_icons(bool client)
    {
        _host.Edit(s => s["clientInterfaces"] = client);
        _host.Start();

        JToken latest = _host.Send("{\"achievement\": \"latest\"}")["achievement"];
        Assert.Equal("NIGHT_WATCH", (string)latest["id"]);
        Assert.Equal("Night Watch", (string)latest["name"]);
        Assert.Equal("Keep a lantern burning until dawn.", (string)latest["description"]);
        Assert.Equal("request", (string)latest["reason"]);
        // A white pixel at (10, 20) is expected for the achieved icon.
        Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), Icon(latest).GetPixel(10, 20).ToArgb());

        JToken locked = _host.Send("{\"achievement\": \"LAMPLIGHTER\", \"type\": \"unachieved\"}")["achievement"];
        Assert.Equal("Lamplighter", (string)locked["name"]);
        Assert.Equal("request", (string)locked["reason"]);
        // The locked achievement reports progress 0.0 and a grey pixel at the same point.
        Assert.Equal(0.0, (double)locked["progress"]);
        Assert.Equal(Color.FromArgb(128, 128, 128).ToArgb(), Icon(locked).GetPixel(10, 20).ToArgb());
    }

    private static Bitmap Icon(JToken achievement)
    {
        string uri = (string)achievement["icon_base64"];
        Assert.StartsWith("data:image/png;base64,", uri);
        // The prefix "data:image/png;base64," is 22 characters long, so Substring(22) leaves only
        // the base64 PNG data.
        Bitmap icon = new Bitmap(new MemoryStream(Convert.FromBase64String(uri.Substring(22))));
        Assert.Equal(new Size(64, 64), icon.Size);
        return icon;
    }

    [Theory]
    [InlineData(true, 1001, "Lantern Keeper", 4, 2)]
    [InlineData(false, 1002, "Orbit Rally", 3, 1)]
    [InlineData(true, 0, "No Game", 0, 0)]
    public void Answers_game_requests_and_rejects_others(bool client, int playing, string name, int count, int achieved)
    {
        _host.Edit(s => { s["clientInterfaces"] = client; s["playing"] = playing; });
        _host.Start();

        JToken game = _host.Send("{\"game\": 1}")["game"];
        // When playing is 0 the answer is "No Game" with both counts zero, not an error.
        Assert.Equal(new JObject { ["name"] = name, ["achievements"] = count, ["achieved_achievements"] = achieved }, game);

        _host.Send("{\"x\": 1}");
        // A request with no known key adds "Unknown request." to Errors.
        Assert.Equal(new[] { "Unknown request." }, _host.Errors);
    }

    [Fact]
    public void Test_actions_broadcast_a_fake_achievement_and_game()
    {
        _host.Start();

        AchievementPlugin.Test_Achievement();
        AchievementPlugin.Test_Follow();

        // The achievement test broadcast comes first and the follow test broadcast comes second.
        Assert.Equal("FAKE_ACHIEVEMENT", (string)_host.Broadcasts[0]["achievement"]["id"]);
        Assert.Equal("Fake game", (string)_host.Broadcasts[1]["game"]["name"]);
    }

    [Fact]
    public void Info_pages_are_the_embedded_resources()
    {
        Assembly assembly = typeof(AchievementPlugin).Assembly;
        // Each InfoAttribute resource is read from the manifest in attribute order, so the order
        // of the attributes must match Options then Example.
        string[] pages = typeof(AchievementPlugin).GetCustomAttributes<InfoAttribute>().Select(info =>
        {
            using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(info.Resource)))
            {
                return reader.ReadToEnd();
            }
        }).ToArray();

        Assert.Equal(new[] { SteamAchievements.Properties.Resources.Options, SteamAchievements.Properties.Resources.Example }, pages);
        Assert.Contains("\"data\": \"track_progress\"", pages[0]);
        Assert.Contains("\"#PluginName\": \"Steam Achievements\"", pages[1]);
    }
}
