// Stand-in for Photon Realtime's Player: one actor of the (offline) room, with its custom properties.
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        internal Room room;

        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public bool IsLocal { get; }
        public bool IsInactive => false;
        public object TagObject { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;

        /// <summary>
        /// Merges the given properties into CustomProperties (a null value removes the key), then
        /// tells the room callbacks. Offline there is no server, so the change is immediate.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null)
        {
            Hashtable changed = Room.Merge(CustomProperties, propertiesToSet, expectedValues);
            if (changed == null) return false;
            if (room != null) Photon.Pun.PhotonNetwork.OnPlayerPropertiesChanged(this, changed);
            return true;
        }

        public Player Get(int id) => room?.GetPlayer(id);

        public Player GetNext() => GetNextFor(ActorNumber);

        public Player GetNextFor(int currentPlayerId)
        {
            if (room == null) return null;
            Player next = null, lowest = null;
            foreach (var p in room.Players.Values)
            {
                if (lowest == null || p.ActorNumber < lowest.ActorNumber) lowest = p;
                if (p.ActorNumber > currentPlayerId && (next == null || p.ActorNumber < next.ActorNumber)) next = p;
            }
            return next ?? lowest;
        }

        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }
}
