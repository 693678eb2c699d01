// Stand-in for Unity (UnityEngine.Networking): network flags, identities and byte serialisation.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public override string ToString() => Value.ToString();
    }

    public static class NetworkServer
    {
        public static bool active { get; set; }
        /// <summary>
        /// This stub only destroys the local object, whereas Unity's NetworkServer.Destroy also
        /// removes the object on clients.
        /// </summary>
        public static void Destroy(GameObject obj) { if (obj) Object.Destroy(obj); }
    }

    public static class NetworkClient
    {
        public static bool active { get; set; }
    }

    // Gets a network id when its object first goes live in the scene; ids resolve back to their object.
    public sealed class NetworkIdentity : MonoBehaviour
    {
        internal static readonly Dictionary<uint, NetworkIdentity> registry = new Dictionary<uint, NetworkIdentity>();
        static uint nextId;
        uint nid;
        public NetworkInstanceId netId => new NetworkInstanceId(nid);
        /// <summary>
        /// In this stub, ids come from a counter on the first EngineAwake, whereas Unity's
        /// networking assigns netId when the server spawns the object.
        /// </summary>
        internal override void EngineAwake() { if (nid == 0) registry[nid = ++nextId] = this; base.EngineAwake(); }
        internal override void EngineDestroy() { registry.Remove(nid); base.EngineDestroy(); }
        internal override void AfterClone() { base.AfterClone(); nid = 0; }
        internal static void ResetIds() { registry.Clear(); nextId = 0; }
    }

    // Little-endian fixed-width numbers, length-prefixed UTF-8 strings; a GameObject travels as the
    // network id of its NetworkIdentity (0 for none or null).
    public class NetworkWriter
    {
        byte[] buf = new byte[64];
        int pos;
        public byte[] ToArray() { var r = new byte[pos]; Array.Copy(buf, r, pos); return r; }
        void Raw(ulong v, int bytes)
        {
            if (pos + bytes > buf.Length) Array.Resize(ref buf, Math.Max(buf.Length * 2, pos + bytes));
            for (int i = 0; i < bytes; i++) buf[pos++] = (byte)(v >> (8 * i));
        }
        public void Write(byte v) => Raw(v, 1);
        public void Write(bool v) => Raw(v ? 1u : 0u, 1);
        public void Write(int v) => Raw((uint)v, 4);
        public void Write(uint v) => Raw(v, 4);
        public void Write(float v) => Raw((uint)BitConverter.SingleToInt32Bits(v), 4);
        public void Write(string v)
        {
            var b = Encoding.UTF8.GetBytes(v ?? "");
            if (b.Length > ushort.MaxValue) throw new IndexOutOfRangeException("NetworkWriter.Write(string): too long (" + b.Length + " bytes)");
            Raw((ushort)b.Length, 2);
            foreach (var x in b) Raw(x, 1);
        }
        public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
        public void Write(Quaternion v) { Write(v.x); Write(v.y); Write(v.z); Write(v.w); }
        public void Write(GameObject v) { var id = v ? v.GetComponent<NetworkIdentity>() : null; Write(id ? id.netId.Value : 0u); }
    }

    public class NetworkReader
    {
        readonly byte[] buf;
        int pos;
        public NetworkReader(byte[] buffer) { buf = buffer ?? new byte[0]; }
        ulong Raw(int bytes)
        {
            if (pos + bytes > buf.Length) throw new IndexOutOfRangeException($"NetworkReader: reading {bytes} bytes at {pos} passes the end ({buf.Length})");
            ulong v = 0; for (int i = 0; i < bytes; i++) v |= (ulong)buf[pos++] << (8 * i); return v;
        }
        public byte ReadByte() => (byte)Raw(1);
        public bool ReadBoolean() => Raw(1) != 0;
        public int ReadInt32() => (int)Raw(4);
        public uint ReadUInt32() => (uint)Raw(4);
        public float ReadSingle() => BitConverter.Int32BitsToSingle((int)Raw(4));
        public string ReadString()
        {
            int n = (int)Raw(2);
            if (pos + n > buf.Length) throw new IndexOutOfRangeException($"NetworkReader.ReadString: {n} bytes at {pos} pass the end ({buf.Length})");
            var s = Encoding.UTF8.GetString(buf, pos, n); pos += n; return s;
        }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
        public GameObject ReadGameObject() => NetworkIdentity.registry.TryGetValue(ReadUInt32(), out var id) && id ? id.gameObject : null;
    }
}
