/*
 * Checks the plugin's progress poller, which is switched on by the static TrackProgress flag. Web
 * requests reach a local server, or a closed port, through the process-wide default proxy. The
 * poller thread is read by reflection so the tests can see whether it is alive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;
using SteamAchievements;
using Xunit;

public class ProgressTests : IDisposable
{
    private readonly Host _host = new Host();

    public void Dispose()
    {
        // The default proxy is global to the process, so it is cleared to keep it out of later
        // tests.
        WebRequest.DefaultWebProxy = null;
        _host.Dispose();
    }

    [Fact]
    public void A_rise_in_progress_between_two_polls_is_broadcast_and_Stop_ends_the_poller()
    {
        // Port 0 makes the system pick a free port, which is then read back for the proxy address.
        TcpListener community = new TcpListener(IPAddress.Loopback, 0);
        community.Start();
        new Thread(() => SteamCommunity.Program.Serve(community)) { IsBackground = true }.Start();
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)community.LocalEndpoint).Port);
        AchievementPlugin.TrackProgress = true;

        _host.Start();
        // The wait gives the poller time to read the old value before the edit raises it.
        Thread.Sleep(10000);
        _host.Edit(s => Host.Achievement(s, 0, "LAMPLIGHTER")["cur"] = 1300);

        JToken progress = Assert.Single(_host.WaitFor(b => b["achievement"] != null, 70))["achievement"];
        Assert.Equal("LAMPLIGHTER", (string)progress["id"]);
        Assert.Equal(1300, (int)progress["cur_value"]);
        Assert.Equal(1500, (int)progress["max_value"]);
        // 1300 / 1500 is about 0.867, which falls within this range.
        Assert.InRange((double)progress["progress"], 0.86, 0.87);

        Thread poller = Poller();
        AchievementPlugin.TrackProgress = false;
        _host.Stop();
        Assert.True(poller.Join(5000));
    }

    [Fact]
    public void A_stats_page_that_cannot_be_had_leaves_the_poller_running()
    {
        // Starting and stopping the listener leaves a port number with no listener on it, so every
        // request through the proxy fails.
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port);
        AchievementPlugin.TrackProgress = true;

        _host.Start();
        Thread.Sleep(2000);

        Assert.True(Poller().IsAlive);
    }

    private static Thread Poller()
    {
        object steam = typeof(AchievementPlugin).GetProperty("Steam", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return (Thread)steam.GetType().GetField("_poller", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(steam);
    }
}
