// Stand-in for Photon Realtime's Room: the players of the offline room, its master and properties.
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Room
    {
        private readonly Dictionary<int, Player> players = new Dictionary<int, Player>();

        internal Room(string name) { Name = name; }

        public string Name { get; internal set; }
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public int MaxPlayers { get; set; } = 20;
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players => players;
        public int PlayerCount => players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>The player with that actor number, or null; with findMaster, 0 means the master.</summary>
        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            Player p;
            return players.TryGetValue(id, out p) ? p : null;
        }

        /// <summary>Merges the properties (a null value removes the key) and tells the callbacks.</summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            Hashtable changed = Merge(CustomProperties, propertiesToSet, expectedProperties);
            if (changed == null) return false;
            Photon.Pun.PhotonNetwork.OnRoomPropertiesChanged(this, changed);
            return true;
        }

        /// <summary>Merges properties into target when target holds the expected values (a null
        /// value removes the key); returns the changed keys, or null when nothing was set.</summary>
        internal static Hashtable Merge(Hashtable target, Hashtable propertiesToSet, Hashtable expected)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return null;
            if (expected != null)
                foreach (var kv in expected)
                    if (!Equals(target[kv.Key], kv.Value)) return null;
            var changed = new Hashtable();
            foreach (var kv in propertiesToSet)
            {
                if (kv.Value == null) target.Remove(kv.Key);
                else target[kv.Key] = kv.Value;
                changed[kv.Key] = kv.Value;
            }
            return changed;
        }

        internal void Add(Player p) { p.room = this; players[p.ActorNumber] = p; }
        internal void Remove(Player p) { players.Remove(p.ActorNumber); p.room = null; }

        public override string ToString() => "Room '" + Name + "' " + PlayerCount + "/" + MaxPlayers;
    }
}
