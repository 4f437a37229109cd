// Stand-in for the overlay host's plug-in contract (LibStreamOverlay.PluginInterface): only the
// types and members the plug-in uses. The host implements the interfaces; no host logic is here.
using System;

namespace LibStreamOverlay.PluginInterface
{
    public interface IPlugin
    {
        bool Init(IApplicationInterface app);
        bool Enable();
        void Disable();
        void Start();
        void Stop();
    }

    public interface IApplicationInterface
    {
        ISocket Socket { get; }
        ILogger Logger { get; }
    }

    /// <summary>The overlay pages connected at the plug-in's path.</summary>
    public interface ISocket
    {
        void Broadcast(object data);
        event EventHandler<MessageEventArgs> OnMessageReceived;
    }

    public interface ILogger
    {
        void Info(string format, params object[] args);
        void Warning(string message);
        void Error(string message);
        void Fatal(string message);
    }

    /// <summary>One overlay page.</summary>
    public interface IClient
    {
        void SendJSON(object data);
        void SendError(string message);
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(IClient client, string message)
        {
            Client = client;
            Message = message;
        }

        public IClient Client { get; }
        public string Message { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Description { get; set; }
    }

    /// <summary>A page the host shows, read from the embedded resource of that name.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class InfoAttribute : Attribute
    {
        public enum FileType { Markdown }

        public InfoAttribute(string name, string resource)
        {
            Name = name;
            Resource = resource;
        }

        public string Name { get; }
        public string Resource { get; }
        public FileType Type { get; set; }
    }

    /// <summary>A bool setting, or an Action the host offers as a button.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
