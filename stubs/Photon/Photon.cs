// Stand-in for Photon PUN 2, Realtime and the ExitGames hashtable: one offline room with this client
// as its only player and master. Room properties apply at once and call the callback targets,
// RPCs call the [PunRPC] method on this machine, events are delivered to this machine, and
// Instantiate builds the object through the prefab pool.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out object v) ? v : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        /// <summary>
        /// There is no reliability flag in this stub, and RaiseEvent ignores the send options. In
        /// PUN, SendReliable asks for reliable delivery.
        /// </summary>
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;
    using Photon.Pun;

    public class Player
    {
        public int ActorNumber { get; internal set; }
        public bool IsLocal => this == PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => PhotonNetwork.IsMasterClient && IsLocal;
    }

    public class Room
    {
        public string Name { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            Hashtable changed = new Hashtable();
            foreach (KeyValuePair<object, object> p in propertiesToSet)
            {
                if (p.Value == null) CustomProperties.Remove(p.Key);
                else CustomProperties[p.Key] = p.Value;
                changed[p.Key] = p.Value;
            }
            foreach (IInRoomCallbacks target in PhotonNetwork.Targets<IInRoomCallbacks>()) target.OnRoomPropertiesUpdate(changed);
            return true;
        }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
    }

    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }
    public interface IInRoomCallbacks { void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged); }
    public interface IMatchmakingCallbacks { void OnJoinedRoom(); }
}

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;
    using ExitGames.Client.Photon;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
        public double SentServerTime;
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            GameObject prefab = Resources.Load<GameObject>(prefabId);
            if (prefab == null)
            {
                Debug.LogError("No resource named " + prefabId + " to build a networked object from.");
                return null;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        private static readonly List<object> CallbackTargets = new List<object>();
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private static int lastViewId = 1000;

        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; } = new Player { ActorNumber = 1 };
        public static Player MasterClient => InRoom ? LocalPlayer : null;
        public static double Time => UnityEngine.Time.time;
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        internal static IEnumerable<T> Targets<T>() => CallbackTargets.OfType<T>().ToArray();

        public static void AddCallbackTarget(object target) { if (!CallbackTargets.Contains(target)) CallbackTargets.Add(target); }
        public static void RemoveCallbackTarget(object target) => CallbackTargets.Remove(target);

        /// <summary>Stand-in only: creates the offline room with this client as master and calls OnJoinedRoom.</summary>
        public static void JoinOfflineRoom(string roomName, Hashtable properties = null)
        {
            CurrentRoom = new Room { Name = roomName };
            if (properties != null) foreach (var p in properties) CurrentRoom.CustomProperties[p.Key] = p.Value;
            foreach (IMatchmakingCallbacks target in Targets<IMatchmakingCallbacks>()) target.OnJoinedRoom();
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            if ((raiseEventOptions ?? RaiseEventOptions.Default).Receivers == ReceiverGroup.Others) return true;
            EventData data = new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber };
            foreach (IOnEventCallback target in Targets<IOnEventCallback>()) target.OnEvent(data);
            return true;
        }

        /// <summary>
        /// The interest group argument is ignored in this stub. PUN puts the new object into that
        /// group.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!InRoom)
            {
                Debug.LogError("Cannot create " + prefabName + " over the network outside a room.");
                return null;
            }
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.InstantiationData = data;
                view.OwnerActorNr = LocalPlayer.ActorNumber;
                view.ViewID = AllocateViewID();
            }
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo) => PrefabPool.Destroy(targetGo);

        public static PhotonView GetPhotonView(int viewID) =>
            Views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        internal static int AllocateViewID() => ++lastViewId;

        internal static void Register(PhotonView view, int oldId)
        {
            if (oldId != 0 && Views.TryGetValue(oldId, out PhotonView old) && old == (object)view) Views.Remove(oldId);
            if (view.ViewID != 0) Views[view.ViewID] = view;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;
        public int ViewID
        {
            get => viewId;
            set { int old = viewId; viewId = value; PhotonNetwork.Register(this, old); }
        }
        public int OwnerActorNr { get; set; }
        public object[] InstantiationData { get; set; }
        public Player Owner => PhotonNetwork.InRoom && (OwnerActorNr == 0 || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber) ? PhotonNetwork.LocalPlayer : null;
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>
        /// In this stub, a view still at ID 0 takes the next free ID on Awake. In PUN, a view's ID
        /// comes from the editor or from instantiation, and Awake does not allocate one.
        /// </summary>
        private void Awake() { if (ViewID == 0) ViewID = PhotonNetwork.AllocateViewID(); }
        private void OnDestroy() => PhotonNetwork.Register(this, ViewID);

        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);
        public static PhotonView Get(Component component) => component.GetComponent<PhotonView>();

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            Execute(methodName, parameters ?? Array.Empty<object>());
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer != null && targetPlayer.IsLocal) Execute(methodName, parameters ?? Array.Empty<object>());
        }

        private void Execute(string methodName, object[] parameters)
        {
            PhotonMessageInfo info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer, photonView = this, SentServerTime = PhotonNetwork.Time };
            foreach (MonoBehaviour behaviour in gameObject.GetComponents<MonoBehaviour>())
            {
                for (Type t = behaviour.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true)) continue;
                        ParameterInfo[] ps = m.GetParameters();
                        bool withInfo = ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
                        if (ps.Length != parameters.Length && !withInfo) continue;
                        object[] args = withInfo ? parameters.Append(info).ToArray() : parameters;
                        try { m.Invoke(behaviour, args); }
                        catch (TargetInvocationException e) { Debug.LogError($"RPC {methodName}: {e.InnerException}"); }
                        return;
                    }
                }
            }
            Debug.LogError($"PhotonView with ID {ViewID} has no RPC method {methodName} taking {parameters.Length} argument(s).");
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView cachedView;
        public PhotonView photonView => cachedView != null ? cachedView : cachedView = GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
    }
}
