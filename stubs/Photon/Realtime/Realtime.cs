// Stand-in for Photon Realtime: the client object, its event hook and the event options.
using System;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    /// <summary>Who receives a raised event (ignored when TargetActors is set).</summary>
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public enum EventCaching : byte
    {
        DoNotCache = 0, MergeCache = 1, ReplaceCache = 2, RemoveCache = 3,
        AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6, RemoveFromRoomCacheForActorsLeft = 7,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public enum ClientState { PeerCreated, ConnectedToMasterServer, Joining, Joined, Leaving, Disconnected }

    /// <summary>The client behind PhotonNetwork: its local player, current room and event hook.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public Player LocalPlayer { get; internal set; }
        public Room CurrentRoom { get; internal set; }
        public bool InRoom => CurrentRoom != null;
        public ClientState State => CurrentRoom != null ? ClientState.Joined : ClientState.PeerCreated;
        public string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }

        internal LoadBalancingClient() { LocalPlayer = new Player(-1, "", true); }

        /// <summary>Hands an incoming event to the EventReceived listeners.</summary>
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}
