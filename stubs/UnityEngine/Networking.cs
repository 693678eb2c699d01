// Stand-in for Unity (UnityEngine.Networking): network flags, identities, behaviours, byte serialisation.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public bool IsEmpty() => Value == 0;
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static NetworkInstanceId Zero => new NetworkInstanceId(0);
        public bool Equals(NetworkInstanceId o) => Value == o.Value;
        public override bool Equals(object o) => o is NetworkInstanceId n && Equals(n);
        public override int GetHashCode() => (int)Value;
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public override string ToString() => Value.ToString();
    }

    public struct NetworkHash128
    {
        public byte i0, i1, i2, i3, i4, i5, i6, i7, i8, i9, i10, i11, i12, i13, i14, i15;
        public bool IsValid() => (i0 | i1 | i2 | i3 | i4 | i5 | i6 | i7 | i8 | i9 | i10 | i11 | i12 | i13 | i14 | i15) != 0;
    }

    public static class Channels { public const int DefaultReliable = 0, DefaultUnreliable = 1; }
    public enum QosType { Reliable, Unreliable, ReliableSequenced, UnreliableSequenced, AllCostDelivery, StateUpdate }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class TargetRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ServerCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ClientCallbackAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class NetworkSettingsAttribute : Attribute { public int channel; public float sendInterval = 0.1f; }

    public class NetworkConnection
    {
        public int connectionId;
        public bool isReady = true, isConnected = true;
        public string address = "localhost";
        public readonly HashSet<NetworkInstanceId> clientOwnedObjects = new HashSet<NetworkInstanceId>();
        public virtual bool Send(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultReliable);
        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId) { var w = new NetworkWriter(); msg.Serialize(w); return NetworkTransport.Deliver(this, msgType, w.ToArray()); }
        public virtual bool SendUnreliable(short msgType, MessageBase msg) => SendByChannel(msgType, msg, Channels.DefaultUnreliable);
        public void Disconnect() => isConnected = false;
        public override string ToString() => $"connectionId: {connectionId}";
    }

    public sealed class NetworkMessage
    {
        public short msgType; public NetworkConnection conn; public NetworkReader reader; public int channelId;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(reader); return m; }
        public void ReadMessage<TMsg>(TMsg msg) where TMsg : MessageBase => msg.Deserialize(reader);
    }
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    // Loopback delivery: whatever a connection sends is read by the handlers registered for that message type on the other side.
    public static class NetworkTransport
    {
        internal static bool Deliver(NetworkConnection conn, short msgType, byte[] bytes)
        {
            var handlers = conn == NetworkClient.serverConnection ? NetworkServer.handlers : NetworkClient.handlers;
            if (!handlers.TryGetValue(msgType, out var h)) return false;
            h(new NetworkMessage { msgType = msgType, conn = conn, reader = new NetworkReader(bytes) });
            return true;
        }
    }

    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    public static class NetworkServer
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        public static bool active { get; set; }
        public static bool localClientActive => active && NetworkClient.active;
        public static bool dontListen { get; set; } = true;
        public static readonly NetworkConnection hostConnection = new NetworkConnection { connectionId = 0 };
        public static List<NetworkConnection> connections => NetworkClient.active ? new List<NetworkConnection> { hostConnection } : new List<NetworkConnection>();
        public static List<NetworkConnection> localConnections => connections;
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.registry;
        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public static void ClearHandlers() => handlers.Clear();
        public static bool SendToAll(short msgType, MessageBase msg) { bool ok = false; foreach (var c in connections) ok |= c.Send(msgType, msg); return ok; }
        public static bool SendByChannelToAll(short msgType, MessageBase msg, int channelId) => SendToAll(msgType, msg);
        public static bool SendToReady(GameObject contextObj, short msgType, MessageBase msg) => SendToAll(msgType, msg);
        public static bool SendToClient(int connectionId, short msgType, MessageBase msg) => connectionId == 0 && hostConnection.Send(msgType, msg);
        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId, out var id) && id ? id.gameObject : null;
        public static void Spawn(GameObject obj) { var id = obj ? obj.GetComponent<NetworkIdentity>() : null; if (id) id.Assign(); }
        public static bool SpawnWithClientAuthority(GameObject obj, NetworkConnection conn) { Spawn(obj); return obj; }
        public static bool SpawnWithClientAuthority(GameObject obj, GameObject player) { Spawn(obj); return obj; }
        public static void UnSpawn(GameObject obj) { }
        public static void Destroy(GameObject obj) { if (obj) Object.Destroy(obj); }
        public static void DestroyPlayersForConnection(NetworkConnection conn) { }
    }

    public class NetworkClient
    {
        internal static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();
        internal static readonly NetworkConnection serverConnection = new NetworkConnection { connectionId = 0 };
        public static bool active { get; set; }
        public static List<NetworkClient> allClients => active ? new List<NetworkClient> { new NetworkClient() } : new List<NetworkClient>();
        public NetworkConnection connection => serverConnection;
        public bool isConnected => active;
        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => serverConnection.Send(msgType, msg);
        public bool SendByChannel(short msgType, MessageBase msg, int channelId) => Send(msgType, msg);
        public bool SendUnreliable(short msgType, MessageBase msg) => Send(msgType, msg);
    }

    public static class ClientScene
    {
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkIdentity.registry;
        public static NetworkConnection readyConnection => NetworkClient.active ? NetworkClient.serverConnection : null;
        public static bool ready => NetworkClient.active;
        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> registry = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static uint nextId;
        NetworkInstanceId nid;
        bool? authority, localPlayer;
        public bool serverOnly, localPlayerAuthority;
        public NetworkHash128 assetId;
        public NetworkInstanceId netId => nid;
        public NetworkInstanceId sceneId => NetworkInstanceId.Zero;
        public bool isServer => NetworkServer.active && !nid.IsEmpty();
        public bool isClient => NetworkClient.active;
        public bool hasAuthority { get => authority ?? NetworkServer.active; set => authority = value; }
        public bool isLocalPlayer { get => localPlayer ?? false; set => localPlayer = value; }
        public short playerControllerId => 0;
        public NetworkConnection connectionToClient => isLocalPlayer && NetworkServer.active ? NetworkServer.hostConnection : null;
        public NetworkConnection connectionToServer => isLocalPlayer && NetworkClient.active ? NetworkClient.serverConnection : null;
        public NetworkConnection clientAuthorityOwner => connectionToClient;
        public bool AssignClientAuthority(NetworkConnection conn) { authority = true; return true; }
        public bool RemoveClientAuthority(NetworkConnection conn) { authority = null; return true; }
        internal void Assign() { if (nid.IsEmpty()) { nid = new NetworkInstanceId(++nextId); registry[nid] = this; } }
        internal override void EngineAwake() { Assign(); base.EngineAwake(); }
        internal override void EngineDestroy() { registry.Remove(nid); base.EngineDestroy(); }
        internal override void AfterClone() { base.AfterClone(); nid = default; }
        internal static void ResetIds() { registry.Clear(); nextId = 0; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity identity;
        public NetworkIdentity netIdentity => identity ? identity : identity = GetComponent<NetworkIdentity>();
        public bool isServer => netIdentity ? netIdentity.isServer : NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public bool isLocalPlayer => netIdentity && netIdentity.isLocalPlayer;
        public bool hasAuthority => netIdentity ? netIdentity.hasAuthority : NetworkServer.active;
        public bool localPlayerAuthority => netIdentity && netIdentity.localPlayerAuthority;
        public NetworkInstanceId netId => netIdentity ? netIdentity.netId : NetworkInstanceId.Zero;
        public short playerControllerId => 0;
        public NetworkConnection connectionToClient => netIdentity ? netIdentity.connectionToClient : null;
        public NetworkConnection connectionToServer => netIdentity ? netIdentity.connectionToServer : null;
        protected uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;
        public void ClearAllDirtyBits() => syncVarDirtyBits = 0;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient() { }
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual void OnNetworkDestroy() { }
        public virtual int GetNetworkChannel() => Channels.DefaultReliable;
        public virtual float GetNetworkSendInterval() => 0.1f;
        internal override void AfterClone() { base.AfterClone(); identity = null; syncVarDirtyBits = 0; }
    }

    // Little-endian fixed-width numbers, LEB128 packed integers, length-prefixed UTF-8 strings;
    // objects travel as the network id of their NetworkIdentity (0 for none).
    public class NetworkWriter
    {
        byte[] buf;
        int pos;
        public NetworkWriter() { buf = new byte[64]; }
        public NetworkWriter(byte[] buffer) { buf = buffer; }
        public short Position => (short)pos;
        public int Length => pos;
        public byte[] ToArray() { var r = new byte[pos]; Array.Copy(buf, r, pos); return r; }
        public byte[] AsArray() => buf;
        public void SeekZero() => pos = 0;
        void Need(int n) { if (pos + n > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + n)); }
        void Raw(ulong v, int bytes) { Need(bytes); for (int i = 0; i < bytes; i++) buf[pos++] = (byte)(v >> (8 * i)); }
        public void Write(byte v) => Raw(v, 1);
        public void Write(sbyte v) => Raw((byte)v, 1);
        public void Write(bool v) => Raw(v ? 1u : 0u, 1);
        public void Write(char v) => Raw(v, 2);
        public void Write(short v) => Raw((ushort)v, 2);
        public void Write(ushort v) => Raw(v, 2);
        public void Write(int v) => Raw((uint)v, 4);
        public void Write(uint v) => Raw(v, 4);
        public void Write(long v) => Raw((ulong)v, 8);
        public void Write(ulong v) => Raw(v, 8);
        public void Write(float v) => Write(BitConverter.ToUInt32(BitConverter.GetBytes(v), 0));
        public void Write(double v) => Write((ulong)BitConverter.DoubleToInt64Bits(v));
        public void Write(decimal v) { foreach (int b in decimal.GetBits(v)) Write(b); }
        public void Write(string v)
        {
            if (v == null) { Write((ushort)0); return; }
            var b = Encoding.UTF8.GetBytes(v);
            if (b.Length >= 32768) throw new IndexOutOfRangeException("Serialize(string) too long: " + b.Length);
            Write((ushort)b.Length); Write(b, b.Length);
        }
        public void Write(byte[] buffer, int count) => Write(buffer, 0, count);
        public void Write(byte[] buffer, int offset, int count) { Need(count); Array.Copy(buffer, offset, buf, pos, count); pos += count; }
        public void WriteBytesAndSize(byte[] buffer, int count) { Write((ushort)count); Write(buffer, count); }
        public void WriteBytesFull(byte[] buffer) { if (buffer == null) { Write((ushort)0); return; } WriteBytesAndSize(buffer, buffer.Length); }
        public void WritePackedUInt32(uint v) => WritePackedUInt64(v);
        public void WritePackedUInt64(ulong v) { do { byte b = (byte)(v & 0x7f); v >>= 7; Write(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0); }
        public void Write(Vector2 v) { Write(v.x); Write(v.y); }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Vector4 v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Color v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(Color32 v) { Write(v.r); Write(v.g); Write(v.b); Write(v.a); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(Rect v) { Write(v.x); Write(v.y); Write(v.width); Write(v.height); }
        public void Write(Ray v) { Write(v.origin); Write(v.direction); }
        public void Write(Matrix4x4 v) { for (int i = 0; i < 16; i++) Write(v[i]); }
        public void Write(NetworkInstanceId v) => WritePackedUInt32(v.Value);
        public void Write(NetworkHash128 v) { foreach (var b in new[] { v.i0, v.i1, v.i2, v.i3, v.i4, v.i5, v.i6, v.i7, v.i8, v.i9, v.i10, v.i11, v.i12, v.i13, v.i14, v.i15 }) Write(b); }
        public void Write(NetworkIdentity v) => Write(v ? v.netId : NetworkInstanceId.Zero);
        public void Write(GameObject v) => Write(v ? v.GetComponent<NetworkIdentity>() : null);
        public void Write(Transform v) => Write(v ? v.gameObject : null);
        public void Write(MessageBase msg) => msg.Serialize(this);
        int msgStart = -1;
        public void StartMessage(short msgType) { msgStart = pos; Write((ushort)0); Write(msgType); }
        public void FinishMessage() { if (msgStart < 0) return; int len = pos - msgStart - 4; buf[msgStart] = (byte)len; buf[msgStart + 1] = (byte)(len >> 8); msgStart = -1; }
    }

    public class NetworkReader
    {
        readonly byte[] buf;
        int pos;
        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { buf = buffer ?? new byte[0]; }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public uint Position => (uint)pos;
        public int Length => buf.Length;
        public void SeekZero() => pos = 0;
        ulong Raw(int bytes)
        {
            if (pos + bytes > buf.Length) throw new IndexOutOfRangeException($"NetworkReader: read {bytes} bytes at {pos} past the end ({buf.Length})");
            ulong v = 0; for (int i = 0; i < bytes; i++) v |= (ulong)buf[pos++] << (8 * i); return v;
        }
        public byte ReadByte() => (byte)Raw(1);
        public sbyte ReadSByte() => (sbyte)(byte)Raw(1);
        public bool ReadBoolean() => Raw(1) != 0;
        public char ReadChar() => (char)Raw(2);
        public short ReadInt16() => (short)Raw(2);
        public ushort ReadUInt16() => (ushort)Raw(2);
        public int ReadInt32() => (int)Raw(4);
        public uint ReadUInt32() => (uint)Raw(4);
        public long ReadInt64() => (long)Raw(8);
        public ulong ReadUInt64() => Raw(8);
        public float ReadSingle() => BitConverter.ToSingle(BitConverter.GetBytes(ReadUInt32()), 0);
        public double ReadDouble() => BitConverter.Int64BitsToDouble((long)Raw(8));
        public decimal ReadDecimal() => new decimal(new[] { ReadInt32(), ReadInt32(), ReadInt32(), ReadInt32() });
        public string ReadString() { int n = ReadUInt16(); return n == 0 ? "" : Encoding.UTF8.GetString(ReadBytes(n)); }
        public byte[] ReadBytes(int count)
        {
            if (count < 0 || pos + count > buf.Length) throw new IndexOutOfRangeException($"NetworkReader: ReadBytes({count}) at {pos} past the end ({buf.Length})");
            var r = new byte[count]; Array.Copy(buf, pos, r, 0, count); pos += count; return r;
        }
        public byte[] ReadBytesAndSize() { int n = ReadUInt16(); return n == 0 ? new byte[0] : ReadBytes(n); }
        public uint ReadPackedUInt32() { ulong v = ReadPackedUInt64(); if (v > uint.MaxValue) throw new IndexOutOfRangeException("ReadPackedUInt32: value too large"); return (uint)v; }
        public ulong ReadPackedUInt64()
        {
            ulong v = 0; int shift = 0; byte b;
            do { b = ReadByte(); v |= (ulong)(b & 0x7f) << shift; shift += 7; } while ((b & 0x80) != 0 && shift < 70);
            return v;
        }
        public Vector2 ReadVector2() => new Vector2(ReadSingle(), ReadSingle());
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Vector4 ReadVector4() => new Vector4(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color ReadColor() => new Color(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Color32 ReadColor32() => new Color32(ReadByte(), ReadByte(), ReadByte(), ReadByte());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Rect ReadRect() => new Rect(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public Ray ReadRay() => new Ray(ReadVector3(), ReadVector3());
        public Matrix4x4 ReadMatrix4x4() { var m = new Matrix4x4(); for (int i = 0; i < 16; i++) m[i] = ReadSingle(); return m; }
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());
        public NetworkHash128 ReadNetworkHash128()
        {
            var b = ReadBytes(16);
            return new NetworkHash128 { i0 = b[0], i1 = b[1], i2 = b[2], i3 = b[3], i4 = b[4], i5 = b[5], i6 = b[6], i7 = b[7], i8 = b[8], i9 = b[9], i10 = b[10], i11 = b[11], i12 = b[12], i13 = b[13], i14 = b[14], i15 = b[15] };
        }
        public NetworkIdentity ReadNetworkIdentity() { var id = ReadNetworkId(); return !id.IsEmpty() && NetworkIdentity.registry.TryGetValue(id, out var n) && n ? n : null; }
        public GameObject ReadGameObject() { var n = ReadNetworkIdentity(); return n ? n.gameObject : null; }
        public Transform ReadTransform() { var g = ReadGameObject(); return g ? g.transform : null; }
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(this); return m; }
    }
}
