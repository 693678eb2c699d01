// Stand-in for Unity (UnityEngine): Transform and RectTransform hierarchy with local/world space maths.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Vector3 lp, ls = Vector3.one;
        internal Quaternion lr = Quaternion.identity;
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(lp) : lp;
            set => lp = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * lr : lr;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, ls) : ls;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix { get { var m = Matrix4x4.TRS(lp, lr, ls); return parentT != null ? parentT.localToWorldMatrix * m : m; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { position = p; rotation = q; }
        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lr * Vector3.Scale(ls, p) + lp;
            return parentT != null ? parentT.TransformPoint(v) : v;
        }
        internal Vector3 TransformVector(Vector3 p)
        {
            var v = lr * Vector3.Scale(ls, p);
            return parentT != null ? parentT.TransformVector(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentT != null) p = parentT.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lr) * (p - lp), ls);
        }
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x != 0 ? a.x / b.x : 0, b.y != 0 ? a.y / b.y : 0, b.z != 0 ? a.z / b.z : 0);

        public void Rotate(Vector3 euler) => localRotation = lr * Quaternion.Euler(euler);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));

        // Reparenting moves the hierarchy into or out of the scene with its new parent.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var t = p; t != null; t = t.parentT) if (t == this) throw new InvalidOperationException("Cannot parent a transform to itself or its child");
            Attach(p, worldPositionStays);
            if (p != null && p.go.inScene != go.inScene) EngineLoop.MoveScene(go, p.go.inScene);
            else EngineLoop.Refresh(go);
        }
        internal void Attach(Transform p, bool worldStays)
        {
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldStays) return;
            lr = p != null ? Quaternion.Inverse(p.rotation) * wr : wr;
            lp = p != null ? p.InverseTransformPoint(wp) : wp;
            ls = p != null ? Div(ws, p.lossyScale) : ws;
        }
    }

    // Holds a size and pivot: its rect is sizeDelta around the pivot, placed by the transform.
    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100, 100), pivot = new Vector2(0.5f, 0.5f);
        public void GetWorldCorners(Vector3[] corners)
        {
            // Only sizeDelta sets the rect here, and anchors are ignored; in Unity sizeDelta
            // equals the rect's size only when the anchors meet at one point, and otherwise the
            // anchors' span in the parent is added to it.
            float x0 = -pivot.x * sizeDelta.x, y0 = -pivot.y * sizeDelta.y, x1 = x0 + sizeDelta.x, y1 = y0 + sizeDelta.y;
            corners[0] = TransformPoint(new Vector3(x0, y0)); corners[1] = TransformPoint(new Vector3(x0, y1));
            corners[2] = TransformPoint(new Vector3(x1, y1)); corners[3] = TransformPoint(new Vector3(x1, y0));
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
    }
}
