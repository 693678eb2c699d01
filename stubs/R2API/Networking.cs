// Stand-in for R2API networking (R2API.Networking, R2API.Networking.Interfaces): message registration and Send over the Unity stand-in's NetworkWriter/NetworkReader.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API.Networking
{
    [Flags] public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        public const string PluginGUID = "com.bepis.r2api.networking";
        static readonly HashSet<Type> registered = new HashSet<Type>();
        public static IReadOnlyCollection<Type> RegisteredMessageTypes => registered;
        // Driver: true puts a remote client peer on the line; each Send then also delivers a copy read back from the bytes with NetworkServer.active false.
        public static bool RemotePeer { get; set; }
        // Messages sent and received, one line each, for the start program to print.
        public static readonly List<string> Log = new List<string>();

        public static bool RegisterMessageType<TMessage>() where TMessage : INetMessage, new()
        {
            if (registered.Add(typeof(TMessage))) return true;
            Console.Error.WriteLine("[Error  :R2API.Networking] Message type registered twice: " + typeof(TMessage).FullName);
            return false;
        }

        // Driver: forget registered types, the log and the remote peer (a fresh load in the same process).
        public static void Reset() { registered.Clear(); Log.Clear(); RemotePeer = false; }

        internal static void Send(INetMessage message, NetworkDestination destination)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            var type = message.GetType();
            if (!registered.Contains(type)) throw new InvalidOperationException($"Message type {type.FullName} is not registered with NetworkingAPI.RegisterMessageType");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var bytes = writer.ToArray();
            Log.Add($"send {type.Name} to {destination} ({bytes.Length} bytes)");
            // Unlike R2API, where a message sent while no server is active goes over the client's
            // connection to the server, this stub logs it as dropped and delivers it nowhere.
            if (!NetworkServer.active) { Log.Add($"drop {type.Name}: no server to relay it"); return; }
            if ((destination & NetworkDestination.Server) != 0) Deliver(type, bytes, "server");
            if ((destination & NetworkDestination.Clients) == 0) return;
            Deliver(type, bytes, "host client");
            if (!RemotePeer) return;
            bool server = NetworkServer.active, client = NetworkClient.active;
            NetworkServer.active = false; NetworkClient.active = true;
            try { Deliver(type, bytes, "remote client"); }
            finally { NetworkServer.active = server; NetworkClient.active = client; }
        }

        static void Deliver(Type type, byte[] bytes, string peer)
        {
            try
            {
                var copy = (INetMessage)Activator.CreateInstance(type);
                copy.Deserialize(new NetworkReader(bytes));
                copy.OnReceived();
                Log.Add($"recv {type.Name} on {peer}");
            }
            catch (Exception e)
            {
                Log.Add($"fail {type.Name} on {peer}: {e.GetType().Name}: {e.Message}");
                Console.Error.WriteLine($"[Error  :R2API.Networking] {type.Name} on {peer}: {e}");
            }
        }
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }
    public interface INetMessage : ISerializableObject { void OnReceived(); }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination) => NetworkingAPI.Send(message, destination);
    }
}
