// Stand-in for ExitGames.Client.Photon (Photon's transport library): Hashtable, EventData,
// SendOptions. Plain data holders; nothing is sent over a network.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's Hashtable: a Dictionary whose indexer gives null for a missing key.</summary>
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int capacity) : base(capacity) { }

        public new object this[object key]
        {
            get { object v; return key != null && TryGetValue(key, out v) ? v : null; }
            set { base[key] = value; }
        }

        public object Clone() { var h = new Hashtable(Count); foreach (var kv in this) h.Add(kv.Key, kv.Value); return h; }

        public override string ToString()
        {
            var parts = new List<string>();
            foreach (var kv in this) parts.Add(kv.Key + "=" + kv.Value);
            return "{" + string.Join(", ", parts) + "}";
        }
    }

    /// <summary>An event received from the room: its code, content and sending actor.</summary>
    public class EventData
    {
        public byte Code;
        public readonly Dictionary<byte, object> Parameters = new Dictionary<byte, object>();
        public object CustomData { get; set; }
        public int Sender { get; set; }

        public override string ToString() => "Event " + Code + " from " + Sender + ": " + CustomData;
    }

    public enum DeliveryMode { Unreliable = 0, Reliable = 1, UnreliableUnsequenced = 2, ReliableUnsequenced = 3 }

    /// <summary>How an event is sent (reliable or not); kept for callers, with no effect offline.</summary>
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };

        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;

        public bool Reliability
        {
            get { return DeliveryMode == DeliveryMode.Reliable; }
            set { DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable; }
        }
    }
}
