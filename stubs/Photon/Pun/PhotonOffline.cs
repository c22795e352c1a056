// Stand-in only (no such class in Photon): the host side of the offline room, for the example host
// and the tests. Join a room as actor 1 and master, add and remove other players, leave the room,
// feed events as if other players sent them, and read what this client sent.
using System;
using System.Collections.Generic;
using Photon.Realtime;

namespace Photon.Pun
{
    public static class PhotonOffline
    {
        private static int nextActor = 2;

        /// <summary>An event raised by this client, with the actors it was meant for.</summary>
        public sealed class SentEvent
        {
            public readonly byte Code;
            public readonly object Content;
            public readonly int[] Receivers;
            public readonly bool Reliable;

            public SentEvent(byte code, object content, int[] receivers, bool reliable)
            {
                Code = code; Content = content; Receivers = receivers; Reliable = reliable;
            }

            public override string ToString() => "Event " + Code + " to [" + string.Join(",", Receivers) + "]: " + Content;
        }

        /// <summary>Every RaiseEvent made in a room, oldest first (the host or tests may clear it).</summary>
        public static readonly List<SentEvent> Sent = new List<SentEvent>();

        /// <summary>
        /// Joins a new room (leaving the current one): the local player becomes actor 1 and master.
        /// </summary>
        public static Room JoinRoom(string roomName = "Offline", string localNickName = null)
        {
            if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
            var room = new Room(roomName);
            Player local = PhotonNetwork.LocalPlayer;
            local.ActorNumber = 1;
            if (localNickName != null) local.NickName = localNickName;
            if (string.IsNullOrEmpty(local.UserId)) local.UserId = Guid.NewGuid().ToString();
            room.Add(local);
            room.MasterClientId = 1;
            nextActor = 2;
            PhotonNetwork.NetworkingClient.CurrentRoom = room;
            PhotonNetwork.Callback<IMatchmakingCallbacks>(c => c.OnCreatedRoom());
            PhotonNetwork.Callback<IMatchmakingCallbacks>(c => c.OnJoinedRoom());
            return room;
        }

        /// <summary>Leaves the room, so PhotonNetwork.InRoom becomes false.</summary>
        public static void LeaveRoom() => PhotonNetwork.LeaveRoom();

        /// <summary>Adds a remote player with the next actor number (2, 3, ...); null outside a room.</summary>
        public static Player AddPlayer(string nickName = null)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null) return null;
            int actor = nextActor++;
            var p = new Player(actor, nickName ?? "Player " + actor, false) { UserId = Guid.NewGuid().ToString() };
            room.Add(p);
            PhotonNetwork.Callback<IInRoomCallbacks>(c => c.OnPlayerEnteredRoom(p));
            return p;
        }

        /// <summary>
        /// Removes a remote player (not the local one). When it was master, the player with the
        /// lowest actor number becomes master.
        /// </summary>
        public static bool RemovePlayer(Player player)
        {
            Room room = PhotonNetwork.CurrentRoom;
            if (room == null || player == null || player.IsLocal || room.GetPlayer(player.ActorNumber) != player) return false;
            bool wasMaster = player.IsMasterClient;
            room.Remove(player);
            PhotonNetwork.Callback<IInRoomCallbacks>(c => c.OnPlayerLeftRoom(player));
            if (wasMaster)
            {
                Player next = null;
                foreach (Player p in room.Players.Values)
                    if (next == null || p.ActorNumber < next.ActorNumber) next = p;
                room.MasterClientId = next.ActorNumber;
                PhotonNetwork.Callback<IInRoomCallbacks>(c => c.OnMasterClientSwitched(next));
            }
            return true;
        }

        public static bool RemovePlayer(int actorNumber) => RemovePlayer(PhotonNetwork.CurrentRoom?.GetPlayer(actorNumber));

        /// <summary>Queues an event as if the player senderActor had sent it to this client.</summary>
        public static void ReceiveEvent(byte code, object content, int senderActor)
        {
            if (PhotonNetwork.InRoom) PhotonNetwork.Enqueue(code, content, senderActor);
        }

        /// <summary>Delivers the queued events now (otherwise done once a frame); returns how many.</summary>
        public static int DispatchEvents() => PhotonNetwork.DispatchEvents();

        public static int PendingEvents => PhotonNetwork.PendingEvents;
    }
}
