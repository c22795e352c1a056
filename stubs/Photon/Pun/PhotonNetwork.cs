// Stand-in for Photon PUN's PhotonNetwork: an offline room held in memory (see PhotonOffline for
// the host side). Events and RPCs reach only this client, when their receivers include it;
// events come through NetworkingClient.EventReceived on the next frame (or PhotonOffline.DispatchEvents).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        /// <summary>A plain flag as in PUN: when set, this client counts as connected and master.</summary>
        public static bool OfflineMode { get; set; }

        public static bool IsConnected => OfflineMode || InRoom;
        public static bool IsConnectedAndReady => IsConnected;
        public static bool InRoom => NetworkingClient.InRoom;
        public static Room CurrentRoom => NetworkingClient.CurrentRoom;
        public static Player LocalPlayer => NetworkingClient.LocalPlayer;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);

        public static bool IsMasterClient
            => OfflineMode || (InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber);

        /// <summary>The room's players sorted by actor number (empty outside a room).</summary>
        public static Player[] PlayerList
            => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();

        public static string NickName
        {
            get { return LocalPlayer.NickName; }
            set { LocalPlayer.NickName = value; }
        }

        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        // ---- events ----

        private static readonly Queue<EventData> incoming = new Queue<EventData>();
        private static readonly List<object> callbackTargets = new List<object>();
        private static PhotonHandler handler;

        /// <summary>
        /// Sends an event to the room. This client receives it (on its next dispatch) when
        /// TargetActors lists it, or else when Receivers is All, or MasterClient and it is master.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom)
            {
                Debug.LogWarning("RaiseEvent(" + eventCode + ") failed: not in a room.");
                return false;
            }
            var opts = raiseEventOptions ?? RaiseEventOptions.Default;
            var receivers = new List<int>();
            foreach (Player p in PlayerList)
            {
                bool gets = opts.TargetActors != null
                    ? Array.IndexOf(opts.TargetActors, p.ActorNumber) >= 0
                    : opts.Receivers == ReceiverGroup.All
                      || (opts.Receivers == ReceiverGroup.Others && !p.IsLocal)
                      || (opts.Receivers == ReceiverGroup.MasterClient && p.IsMasterClient);
                if (gets) receivers.Add(p.ActorNumber);
            }
            PhotonOffline.Sent.Add(new PhotonOffline.SentEvent(eventCode, eventContent, receivers.ToArray(), sendOptions.Reliability));
            if (receivers.Contains(LocalPlayer.ActorNumber)) Enqueue(eventCode, eventContent, LocalPlayer.ActorNumber);
            return true;
        }

        internal static void Enqueue(byte code, object content, int sender)
        {
            var ev = new EventData { Code = code, CustomData = content, Sender = sender };
            ev.Parameters[245] = content;
            ev.Parameters[254] = sender;
            incoming.Enqueue(ev);
            if (handler == null)
            {
                var go = new GameObject("PhotonMono");
                UnityEngine.Object.DontDestroyOnLoad(go);
                handler = go.AddComponent<PhotonHandler>();
            }
        }

        internal static int PendingEvents => incoming.Count;

        /// <summary>Hands the events queued so far to EventReceived and the IOnEventCallback targets.</summary>
        internal static int DispatchEvents()
        {
            int n = incoming.Count, done = 0;
            while (done < n && incoming.Count > 0)
            {
                EventData ev = incoming.Dequeue();
                done++;
                try
                {
                    NetworkingClient.OnEvent(ev);
                    foreach (var t in callbackTargets.ToArray())
                        (t as IOnEventCallback)?.OnEvent(ev);
                }
                catch (Exception e) { Debug.LogError(e); }
            }
            return done;
        }

        internal static void ClearEvents() => incoming.Clear();

        // ---- callbacks ----

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !callbackTargets.Contains(target)) callbackTargets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        internal static void Callback<T>(Action<T> call) where T : class
        {
            foreach (var t in callbackTargets.ToArray())
                if (t is T c) call(c);
        }

        internal static void OnPlayerPropertiesChanged(Player p, Hashtable changed)
            => Callback<IInRoomCallbacks>(c => c.OnPlayerPropertiesUpdate(p, changed));

        internal static void OnRoomPropertiesChanged(Room r, Hashtable changed)
        {
            if (r == CurrentRoom) Callback<IInRoomCallbacks>(c => c.OnRoomPropertiesUpdate(changed));
        }

        // ---- room ----

        /// <summary>Makes another player of the room its master client.</summary>
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!InRoom || masterClientPlayer == null || CurrentRoom.GetPlayer(masterClientPlayer.ActorNumber) != masterClientPlayer) return false;
            if (CurrentRoom.MasterClientId == masterClientPlayer.ActorNumber) return true;
            CurrentRoom.MasterClientId = masterClientPlayer.ActorNumber;
            Callback<IInRoomCallbacks>(c => c.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }

        /// <summary>Leaves the room: the local player's actor number goes back to -1.</summary>
        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (!InRoom) return false;
            Room room = CurrentRoom;
            foreach (var p in room.Players.Values.ToArray()) room.Remove(p);
            NetworkingClient.CurrentRoom = null;
            LocalPlayer.ActorNumber = -1;
            incoming.Clear();
            Callback<IMatchmakingCallbacks>(c => c.OnLeftRoom());
            return true;
        }

        // ---- views ----

        private static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<int, int> lastSubId = new Dictionary<int, int>();

        internal static void RegisterView(PhotonView view)
        {
            PhotonView old;
            if (views.TryGetValue(view.ViewID, out old) && old != null && !ReferenceEquals(old, view))
                Debug.LogError("PhotonView ID duplicate found: " + view.ViewID + ". The older view is replaced.");
            views[view.ViewID] = view;
        }

        internal static void UnregisterView(PhotonView view)
        {
            PhotonView old;
            if (views.TryGetValue(view.ViewID, out old) && ReferenceEquals(old, view)) views.Remove(view.ViewID);
        }

        internal static PhotonView GetPhotonView(int viewID)
        {
            PhotonView v;
            if (!views.TryGetValue(viewID, out v)) return null;
            if (v == null) { views.Remove(viewID); return null; }
            return v;
        }

        /// <summary>A free ViewID for a room object (owner 0) or for the local player.</summary>
        public static int AllocateViewID(bool roomObject)
            => AllocateViewID(roomObject ? 0 : Math.Max(LocalPlayer.ActorNumber, 1));

        /// <summary>A free ViewID in the range of that owner: owner * MAX_VIEW_IDS + 1..999.</summary>
        public static int AllocateViewID(int ownerId)
        {
            int last;
            lastSubId.TryGetValue(ownerId, out last);
            for (int i = 1; i < MAX_VIEW_IDS; i++)
            {
                int sub = (last + i - 1) % (MAX_VIEW_IDS - 1) + 1;
                int id = ownerId * MAX_VIEW_IDS + sub;
                if (GetPhotonView(id) == null)
                {
                    lastSubId[ownerId] = sub;
                    return id;
                }
            }
            throw new InvalidOperationException("AllocateViewID() failed: owner " + ownerId + " has no free view id left.");
        }

        /// <summary>Gives the view a fresh ViewID owned by the local player.</summary>
        public static bool AllocateViewID(PhotonView view)
        {
            if (view == null || view.ViewID != 0) return false;
            view.ViewID = AllocateViewID(false);
            return true;
        }

        // ---- instantiate / destroy ----

        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom && !OfflineMode)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            return NetworkInstantiate(prefabName, position, rotation, group, data, InRoom ? LocalPlayer.ActorNumber : 1);
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom && !OfflineMode)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            if (!IsMasterClient)
            {
                Debug.LogError("Failed to InstantiateRoomObject prefab: " + prefabName + ". Only the master client can.");
                return null;
            }
            return NetworkInstantiate(prefabName, position, rotation, group, data, 0);
        }

        private static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, int owner)
        {
            GameObject go = PrefabPool?.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            PhotonView[] pvs = go.GetComponentsInChildren<PhotonView>(true);
            if (pvs == null || pvs.Length == 0) pvs = new[] { go.AddComponent<PhotonView>() };
            foreach (PhotonView v in pvs)
            {
                v.ViewID = 0;
                v.ViewID = AllocateViewID(owner);
                v.TransferOwnership(owner);
                v.Group = group;
                v.InstantiationData = data;
            }
            go.SetActive(true);
            return go;
        }

        /// <summary>Destroys a networked object (its PhotonView's owner or the master client may).</summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view == null)
            {
                Debug.LogError("Failed to network-remove GameObject because it has no PhotonView: " + targetGo.name);
                return;
            }
            if (InRoom && !view.IsMine && !IsMasterClient)
            {
                Debug.LogError("Failed to Destroy " + view + ": only its owner or the master client can.");
                return;
            }
            foreach (PhotonView v in targetGo.GetComponentsInChildren<PhotonView>(true))
                if (v.ViewID != 0) UnregisterView(v);
            if (PrefabPool != null) PrefabPool.Destroy(targetGo);
            else UnityEngine.Object.Destroy(targetGo);
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
        }

        // ---- RPC ----

        internal static void RpcToTarget(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            if (!InRoom && !OfflineMode)
            {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + methodName + "\" is not executed.");
                return;
            }
            bool local;
            switch (target)
            {
                case RpcTarget.All:
                case RpcTarget.AllBuffered:
                case RpcTarget.AllViaServer:
                case RpcTarget.AllBufferedViaServer:
                    local = true; break;
                case RpcTarget.MasterClient:
                    local = IsMasterClient; break;
                default:
                    local = false; break;
            }
            if (local) ExecuteRpc(view, methodName, parameters);
        }

        internal static void RpcToPlayer(PhotonView view, string methodName, Player targetPlayer, object[] parameters)
        {
            if (!InRoom && !OfflineMode)
            {
                Debug.LogWarning("RPCs can only be sent in rooms. Call of \"" + methodName + "\" is not executed.");
                return;
            }
            if (targetPlayer != null && (targetPlayer.IsLocal || !InRoom)) ExecuteRpc(view, methodName, parameters);
        }

        /// <summary>Calls every [PunRPC] method of that name whose parameters fit, on the view's GameObject.</summary>
        private static void ExecuteRpc(PhotonView view, string methodName, object[] args)
        {
            if (view == null) return;
            args = args ?? new object[0];
            var info = new PhotonMessageInfo(LocalPlayer, Environment.TickCount, view);
            int called = 0;
            foreach (MonoBehaviour mb in view.gameObject.GetComponents<MonoBehaviour>())
            {
                if (mb == null) continue;
                for (Type t = mb.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true)) continue;
                        object[] call = Bind(m.GetParameters(), args, info);
                        if (call == null) continue;
                        called++;
                        try { m.Invoke(mb, call); }
                        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                    }
                }
            }
            if (called == 0)
                Debug.LogError("PhotonView with ID " + view.ViewID + " has no [PunRPC] method '" + methodName + "' that takes " + args.Length + " argument(s).");
        }

        private static object[] Bind(ParameterInfo[] ps, object[] args, PhotonMessageInfo info)
        {
            if (ps.Length < args.Length) return null;
            var call = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (i < args.Length)
                {
                    object a = args[i];
                    if (a == null ? pt.IsValueType && Nullable.GetUnderlyingType(pt) == null : !pt.IsInstanceOfType(a)) return null;
                    call[i] = a;
                }
                else if (pt == typeof(PhotonMessageInfo) && i == ps.Length - 1) call[i] = info;
                else if (ps[i].HasDefaultValue)
                    call[i] = ps[i].DefaultValue ?? (pt.IsValueType ? Activator.CreateInstance(pt) : null);
                else return null;
            }
            return call;
        }
    }

    /// <summary>Delivers the queued events once a frame.</summary>
    internal class PhotonHandler : MonoBehaviour
    {
        private void Update() => PhotonNetwork.DispatchEvents();
    }
}
