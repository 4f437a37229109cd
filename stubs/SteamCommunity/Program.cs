// Stand-in for the Steam community site: answers GET /profiles/{steam id}/stats/{app id} on
// 127.0.0.1 with a stats page built from the STEAM_STANDIN state file, one progress entry for each
// achievement of that app that has partial progress. The plug-in reaches it as its HTTP proxy.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Steam4NET;

namespace SteamCommunity
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Stats pages on 127.0.0.1:" + args[0]);
            Serve(listener);
        }

        public static void Serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    Answer(stream);
                }
            }
        }

        private static void Answer(Stream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            string[] request = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }

            // Through a proxy the target is the whole URL; asked directly, only its path.
            string path = request.Length > 1 ? new Uri(new Uri("http://localhost"), request[1]).AbsolutePath : "";
            Match match = Regex.Match(path, @"^/profiles/(\d+)/stats/(\d+)/?$");
            string page = match.Success ? Page(ulong.Parse(match.Groups[1].Value), uint.Parse(match.Groups[2].Value)) : null;

            byte[] body = Encoding.UTF8.GetBytes(page ?? "Not found");
            byte[] head = Encoding.ASCII.GetBytes(string.Format(
                "HTTP/1.1 {0}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                page == null ? "404 Not Found" : "200 OK", body.Length));
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>The stats page of that user and app; null for a user Steam does not have.</summary>
        private static string Page(ulong steamId, uint appId)
        {
            SteamState state = SteamState.Load();
            if (steamId != state.SteamId) { return null; }

            StringBuilder page = new StringBuilder("<html><body>\n");
            foreach (SteamState.Achievement a in state.Find(appId).Achievements.Where(a => a.Max > 0))
            {
                page.AppendFormat(CultureInfo.InvariantCulture,
                    "<div class=\"achieveTxt withProgress\">\n<h3>{0}</h3>\n<h5>{1}</h5>\n" +
                    "<div class=\"achievementProgressBar\"><div class=\"progressText\">{2:N0} / {3:N0}</div></div>\n</div>\n",
                    WebUtility.HtmlEncode(a.Name), WebUtility.HtmlEncode(a.Desc), a.Cur, a.Max);
            }
            return page.Append("</body></html>\n").ToString();
        }
    }
}
