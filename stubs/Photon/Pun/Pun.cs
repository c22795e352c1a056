// Stand-in for Photon PUN's small types: RPC attribute and targets, message info, the
// MonoBehaviour bases, callback interfaces and the prefab pool.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>Marks a method that PhotonView.RPC may call.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    /// <summary>Optional last parameter of an RPC method: who sent it and through which view.</summary>
    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public readonly PhotonView photonView;
        private readonly int timeInt;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)timeInt / 1000.0;
        public int SentServerTimestamp => timeInt;
    }

    /// <summary>A MonoBehaviour with a cached photonView (the PhotonView on itself or a parent).</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (pvCache == null) pvCache = PhotonView.Get(this);
                return pvCache;
            }
        }
    }

    /// <summary>A MonoBehaviourPun that receives the room callbacks while it is enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        public virtual void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }

        public virtual void OnCreatedRoom() { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    /// <summary>Where PhotonNetwork.Instantiate gets its objects. The pool returns them inactive.</summary>
    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>
    /// The default pool: clones the prefab stored under its id in ResourceCache (filled by the host),
    /// or logs an error and gives null when the id is missing.
    /// </summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject res;
            if (prefabId == null || !ResourceCache.TryGetValue(prefabId, out res) || res == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\": it is not in ResourceCache.");
                return null;
            }
            // The clone is made inactive so that its Awake runs only once PUN has set up its views.
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }
}

namespace Photon.Realtime
{
    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnJoinedRoom();
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
