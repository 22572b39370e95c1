// Stand-in for Photon PUN 2 and Photon Realtime (Photon can't be had here): one client on loopback. Events raised for
// All (or MasterClient while this client is master) reach this client's EventReceived handlers at once; RPCs call the
// named [PunRPC] method on the view's GameObject.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber;
        public bool IsMasterClient { get; set; }
        public Player(int actorNumber, bool isMaster) { ActorNumber = actorNumber; IsMasterClient = isMaster; }
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        internal void Deliver(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public PhotonMessageInfo(Player player) { Sender = player; }
    }

    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static bool IsConnected { get; set; }
        public static Player LocalPlayer { get; private set; } = new Player(1, true);
        public static bool IsMasterClient => IsConnected && LocalPlayer.IsMasterClient;
        /// <summary>Stub-only: added to Time.timeAsDouble to give the server clock.</summary>
        public static double TimeOffset;
        public static double Time => IsConnected ? UnityEngine.Time.timeAsDouble + TimeOffset : 0d;
        /// <summary>Stub-only logs: every event raised ("code") and RPC sent ("viewID:method:target").</summary>
        public static readonly List<EventData> EventLog = new List<EventData>();
        public static readonly List<string> RpcLog = new List<string>();

        /// <summary>Stub-only: joins a room of one on loopback (this client master unless asked otherwise).</summary>
        public static void ConnectLoopback(bool asMaster = true) { IsConnected = true; LocalPlayer.IsMasterClient = asMaster; }

        /// <summary>Stub-only: back to a fresh, disconnected client; EventReceived subscribers stay.</summary>
        public static void ResetStandIn()
        {
            IsConnected = false; TimeOffset = 0d; LocalPlayer = new Player(1, true);
            EventLog.Clear(); RpcLog.Clear(); PhotonView.views.Clear(); PhotonView.nextId = 1000;
        }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!IsConnected) return false;
            var data = new EventData { Code = eventCode, CustomData = Wire(eventContent) };
            EventLog.Add(data);
            ReceiverGroup to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            int[] actors = raiseEventOptions?.TargetActors;
            bool me = actors != null ? Array.IndexOf(actors, LocalPlayer.ActorNumber) >= 0
                : to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && LocalPlayer.IsMasterClient);
            if (me) NetworkingClient.Deliver(data);
            return true;
        }

        // What arrives is a copy, as after serialisation: arrays are new arrays.
        internal static object Wire(object o)
        {
            if (o is object[] a) { var c = new object[a.Length]; for (int i = 0; i < a.Length; i++) c[i] = Wire(a[i]); return c; }
            return o is Array arr ? arr.Clone() : o;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        internal static int nextId = 1000;
        [SerializeField] int viewID;

        // Unique among live views: a copy of a prefab gets the next free id when it wakes.
        public int ViewID
        {
            get => viewID;
            set { if (views.TryGetValue(viewID, out var v) && v == this) views.Remove(viewID); viewID = value; if (value != 0) views[value] = this; }
        }

        void Awake() { if (viewID == 0 || (views.TryGetValue(viewID, out var v) && v != this && v != null)) { while (views.ContainsKey(nextId)) nextId++; viewID = nextId++; } views[viewID] = this; }
        void OnDestroy() { if (views.TryGetValue(viewID, out var v) && v == this) views.Remove(viewID); }

        // Only this client exists, so it receives the call unless the target leaves it out.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            PhotonNetwork.RpcLog.Add($"{ViewID}:{methodName}:{target}");
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) return;
            if (target == RpcTarget.MasterClient && !PhotonNetwork.LocalPlayer.IsMasterClient && PhotonNetwork.IsConnected) return;
            object[] args = (object[])PhotonNetwork.Wire(parameters ?? Array.Empty<object>());
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
            int calls = 0;
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC), true)) continue;
                    object[] call = Bind(m.GetParameters(), args, info);
                    if (call == null) continue;
                    calls++;
                    try { m.Invoke(mb, call); }
                    catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                }
            }
            if (calls == 0) Debug.LogError($"PhotonView with ID {ViewID} has no [PunRPC] method \"{methodName}\" taking {args.Length} argument(s).");
        }

        // Arguments in order, then PhotonMessageInfo if declared last, then defaults for optional parameters.
        static object[] Bind(ParameterInfo[] ps, object[] args, PhotonMessageInfo info)
        {
            var call = new object[ps.Length];
            int a = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                Type t = ps[i].ParameterType;
                if (t == typeof(PhotonMessageInfo) && i == ps.Length - 1 && a == args.Length) { call[i] = info; continue; }
                if (a < args.Length)
                {
                    object v = args[a++];
                    if (v == null ? t.IsValueType : !t.IsInstanceOfType(v)) return null;
                    call[i] = v;
                }
                else if (ps[i].IsOptional) call[i] = ps[i].DefaultValue is DBNull ? null : ps[i].DefaultValue;
                else return null;
            }
            return a == args.Length ? call : null;
        }
    }
}
