// Stand-in for the engine's Transform: a parent/child tree of local position, rotation and scale.
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale of a GameObject, relative to its parent.</summary>
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;

        internal Transform() { }

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition { get; set; }

        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>The parent, or null at the root.</summary>
        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        /// <summary>Number of children.</summary>
        public int childCount => Children.Count;

        /// <summary>Child by index, in the order they were parented.</summary>
        public Transform GetChild(int index) => Children[index];

        /// <summary>Enumerates the children.</summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        /// <summary>World position.</summary>
        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        /// <summary>World rotation.</summary>
        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>The world direction of local +Z.</summary>
        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        /// <summary>The world direction of local +X.</summary>
        public Vector3 right => rotation * Vector3.right;

        /// <summary>The world direction of local +Y.</summary>
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Local space to world space.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var m = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent is null ? m : _parent.localToWorldMatrix * m;
            }
        }

        /// <summary>World space to local space.</summary>
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>Scale in world space (approximate under rotated parents, as in the engine).</summary>
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>Sets world position and rotation together.</summary>
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Local point to world point.</summary>
        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);

        /// <summary>World point to local point.</summary>
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        /// <summary>Local direction to world direction (rotation only).</summary>
        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        /// <summary>Turns +Z towards a world point, with +Y kept up.</summary>
        public void LookAt(Vector3 worldPosition)
        {
            var d = worldPosition - position;
            if (d != Vector3.zero) rotation = Quaternion.LookRotation(d, Vector3.up);
        }

        /// <summary>Sets the parent (null for the root); worldPositionStays keeps the world placement.</summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (ReferenceEquals(p, _parent)) return;
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p is null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x != 0 ? scale.x / ps.x : scale.x, ps.y != 0 ? scale.y / ps.y : scale.y, ps.z != 0 ? scale.z / ps.z : scale.z);
            }
            if (gameObject.activeInHierarchy) Engine.Activated(gameObject);
        }

        internal void Detach()
        {
            _parent?.Children.Remove(this);
            _parent = null;
        }
    }
}
