// Stand-in for Unity: the transform hierarchy with local and world position, rotation and scale.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;
        private Vector3 _pos, _scale = Vector3.one;
        private Quaternion _rot = Quaternion.identity;

        public Transform parent => _parent;
        internal Transform Root => _parent is null ? this : _parent.Root;

        public virtual Vector3 localPosition { get => _pos; set => _pos = value; }
        public virtual Vector3 localScale { get => _scale; set => _scale = value; }
        public Quaternion localRotation { get => _rot; set => _rot = value; }
        public Vector3 localEulerAngles { get => _rot.eulerAngles; set => _rot = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent is null ? _rot : _parent.rotation * _rot;
            set => _rot = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        internal Vector3 TransformPoint(Vector3 p)
        {
            var local = localPosition + _rot * Vector3.Scale(localScale, p);
            return _parent is null ? local : _parent.TransformPoint(local);
        }
        internal Vector3 InverseTransformPoint(Vector3 world)
        {
            var p = (_parent is null ? world : _parent.InverseTransformPoint(world)) - localPosition;
            var s = localScale;
            var q = Quaternion.Inverse(_rot) * p;
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (p is not null && p.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            rotation = wr;
            position = wp;
            var ps = p is null ? Vector3.one : p.lossyScale;
            localScale = new Vector3(ws.x / ps.x, ws.y / ps.y, ws.z / ps.z);
        }

        public bool IsChildOf(Transform p)
        {
            if (p is null) return false;
            for (var t = this; t is not null; t = t._parent) if (ReferenceEquals(t, p)) return true;
            return false;
        }

        /// <summary>
        /// Only direct children whose name matches exactly are searched here, where Unity also
        /// takes a path with "/" and goes down through the children in steps.
        /// </summary>
        public Transform Find(string n) => Children.Find(c => c.name == n);

        public void SetAsLastSibling()
        {
            if (_parent is null) return;
            _parent.Children.Remove(this);
            _parent.Children.Add(this);
        }

        // Hands this transform's place, pose and children to the transform replacing it.
        internal void MoveTo(Transform t)
        {
            t._pos = _pos; t._rot = _rot; t._scale = _scale; t._parent = _parent;
            if (_parent is not null) _parent.Children[_parent.Children.IndexOf(this)] = t;
            foreach (var c in Children) { c._parent = t; t.Children.Add(c); }
            Children.Clear();
            _parent = null;
        }

        internal void Detach() { _parent?.Children.Remove(this); _parent = null; }
    }
}
