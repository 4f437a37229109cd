// Example host: plays the overlay host's part. It loads the plug-in, turns on the settings named
// on the command line, prints what the plug-in logs, broadcasts and replies, and hands it each
// line of standard input as a message from one overlay page (or invokes the action so named).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using LibStreamOverlay.PluginInterface;
using Newtonsoft.Json;

namespace Example
{
    /// <summary>
    /// One object answers for the application, its socket, its logger and the single overlay page,
    /// so every broadcast, reply, error and log line ends up on standard output.
    /// </summary>
    internal class Host : IApplicationInterface, ISocket, ILogger, IClient
    {
        public ISocket Socket { get { return this; } }
        public ILogger Logger { get { return this; } }

        public event EventHandler<MessageEventArgs> OnMessageReceived;

        public void Broadcast(object data) { Console.WriteLine("broadcast: " + JsonConvert.SerializeObject(data)); }
        public void SendJSON(object data) { Console.WriteLine("reply: " + JsonConvert.SerializeObject(data)); }
        public void SendError(string message) { Console.WriteLine("error: " + message); }

        public void Info(string format, params object[] args) { Log("Info", string.Format(format, args)); }
        public void Warning(string message) { Log("Warning", message); }
        public void Error(string message) { Log("Error", message); }
        public void Fatal(string message) { Log("Fatal", message); }

        private static void Log(string level, string message) { Console.WriteLine("[" + level + "] " + message); }

        private static int Main(string[] args)
        {
            // Assembly.Load finds the plug-in by assembly name and throws if it is missing; First
            // then throws when no type both implements IPlugin and carries PluginAttribute.
            Assembly assembly = Assembly.Load("SteamAchievements");
            Type type = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<PluginAttribute>() != null);
            PluginAttribute about = type.GetCustomAttribute<PluginAttribute>();
            Console.WriteLine("{0} at {1}: {2}", about.Name, about.Path, about.Description);

            // Each InfoAttribute names a manifest resource; an unknown name makes
            // GetManifestResourceStream return null, and the StreamReader constructor then throws
            // ArgumentNullException.
            foreach (InfoAttribute info in type.GetCustomAttributes<InfoAttribute>())
            {
                using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream(info.Resource)))
                {
                    Console.WriteLine("{0} ({1}):\n{2}", info.Name, info.Type, reader.ReadToEnd());
                }
            }

            Dictionary<string, Action> actions = new Dictionary<string, Action>();
            // Settings are applied before the plug-in is created: only public static properties
            // with SettingAttribute count, an Action becomes a command keyed by its setting name,
            // a bool is set to true when that exact name is an argument, and other types are
            // skipped.
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
            {
                SettingAttribute setting = property.GetCustomAttribute<SettingAttribute>();
                if (setting == null) { continue; }
                if (property.PropertyType == typeof(Action)) { actions[setting.Name] = (Action)property.GetValue(null); }
                else if (property.PropertyType == typeof(bool) && args.Contains(setting.Name)) { property.SetValue(null, true); }
            }

            Host host = new Host();
            IPlugin plugin = (IPlugin)Activator.CreateInstance(type);
            // Init, Enable and Start run in that order; a false from Init or Enable ends the
            // process with exit code 1, and Stop and Disable are not called.
            bool ok = plugin.Init(host);
            Console.WriteLine("Init: " + ok);
            if (!ok) { return 1; }
            ok = plugin.Enable();
            Console.WriteLine("Enable: " + ok);
            if (!ok) { return 1; }
            plugin.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    // A line equal to an Action's setting name runs that action and is not sent;
                    // any other line, empty ones included, goes to the handler, and with no
                    // subscriber it is dropped.
                    if (actions.ContainsKey(line)) { actions[line](); }
                    else { host.OnMessageReceived?.Invoke(host, new MessageEventArgs(host, line)); }
                }
                catch (Exception e)
                {
                    // An exception from an action or a handler becomes an Error line, and reading
                    // goes on with the next line.
                    Log("Error", e.Message);
                }
            }

            // Stop comes before Disable, the reverse of Enable then Start.
            plugin.Stop();
            plugin.Disable();
            return 0;
        }
    }
}
