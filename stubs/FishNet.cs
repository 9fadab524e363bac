// Stand-in for FishNet, the game's networking: who is server or client, how many are connected, and
// a named byte channel. One process holds one side; what it sends is kept in Sent so a host (or a
// test) can hand it to the other side's handlers with Deliver.
using System;
using System.Collections.Generic;

namespace Il2CppFishNet
{
    public static class InstanceFinder
    {
        public static bool IsServer { get; set; } = true;
        public static bool IsClient { get; set; } = true;
        /// <summary>Connected clients, the host's own included.</summary>
        public static int ClientCount { get; set; } = 1;
    }

    public static class Broadcasts
    {
        private static readonly Dictionary<string, List<Action<byte[]>>> Handlers = new Dictionary<string, List<Action<byte[]>>>();
        /// <summary>What left this side: (channel, to the server?, bytes).</summary>
        public static readonly List<(string Channel, bool ToServer, byte[] Bytes)> Sent = new List<(string, bool, byte[])>();

        public static void Register(string channel, Action<byte[]> handler)
        {
            if (!Handlers.TryGetValue(channel, out var list)) Handlers[channel] = list = new List<Action<byte[]>>();
            list.Add(handler);
        }

        public static void ToServer(string channel, byte[] bytes) => Sent.Add((channel, true, (byte[])bytes.Clone()));
        public static void ToClients(string channel, byte[] bytes) => Sent.Add((channel, false, (byte[])bytes.Clone()));

        /// <summary>Bytes arriving from the other side on the channel.</summary>
        public static void Deliver(string channel, byte[] bytes)
        {
            if (Handlers.TryGetValue(channel, out var list)) foreach (var h in list.ToArray()) h((byte[])bytes.Clone());
        }
    }
}

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection { public int ClientId; }
}
