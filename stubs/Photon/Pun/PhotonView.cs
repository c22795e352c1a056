// Stand-in for Photon PUN's PhotonView: a network id (ViewID), its owner and controller in the
// offline room, and RPCs run on this client's [PunRPC] methods when the target includes it.
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private int viewId;
        private int ownerActorNr;

        /// <summary>
        /// The network id, unique among the live views (Find looks it up). Setting it also sets the
        /// creator and owner to ViewID / MAX_VIEW_IDS, as Photon numbers ids per actor.
        /// </summary>
        public int ViewID
        {
            get { return viewId; }
            set
            {
                if (viewId == value) return;
                if (viewId != 0) PhotonNetwork.UnregisterView(this);
                viewId = value;
                CreatorActorNr = ownerActorNr = value / PhotonNetwork.MAX_VIEW_IDS;
                if (viewId != 0) PhotonNetwork.RegisterView(this);
            }
        }

        public int CreatorActorNr { get; private set; }
        public int OwnerActorNr => ownerActorNr;
        public bool IsRoomView => CreatorActorNr == 0;
        public byte Group { get; set; }
        public object[] InstantiationData { get; set; }

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr);

        /// <summary>The owner while it is in the room, otherwise the master client.</summary>
        public int ControllerActorNr
        {
            get
            {
                var room = PhotonNetwork.CurrentRoom;
                if (room == null) return ownerActorNr;
                return ownerActorNr != 0 && room.GetPlayer(ownerActorNr) != null ? ownerActorNr : room.MasterClientId;
            }
        }

        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);

        /// <summary>True when this client controls the view; always true outside a room or offline.</summary>
        public bool IsMine => PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom
                              || ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public void TransferOwnership(Player newOwner) => TransferOwnership(newOwner != null ? newOwner.ActorNumber : 0);
        public void TransferOwnership(int newOwnerId) { ownerActorNr = newOwnerId; }
        public void RequestOwnership() => TransferOwnership(PhotonNetwork.LocalPlayer);

        /// <summary>Calls the [PunRPC] method on this GameObject's components when the target includes this client.</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
            => PhotonNetwork.RpcToTarget(this, methodName, target, parameters);

        /// <summary>Calls the [PunRPC] method here when targetPlayer is the local player.</summary>
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
            => PhotonNetwork.RpcToPlayer(this, methodName, targetPlayer, parameters);

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public static PhotonView Get(Component component) => component ? component.GetComponentInParent<PhotonView>() : null;

        public static PhotonView Get(GameObject gameObj) => gameObj ? gameObj.GetComponentInParent<PhotonView>() : null;

        private void OnDestroy()
        {
            if (viewId != 0) PhotonNetwork.UnregisterView(this);
        }

        public override string ToString()
            => string.Format("View {0} on {1} {2}", viewId, gameObject ? gameObject.name : "null", IsRoomView ? "(scene)" : "");
    }
}
