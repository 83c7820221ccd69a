// Stand-in for UnityEngine (Unity can't be had here): Transform and RectTransform (hierarchy, local and world places).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal List<Transform> kids = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Transform parent { get => parentT; set => SetParent(value); }

        public int childCount => kids.Count;

        public Transform GetChild(int index) => kids[index];

        /// <summary>
        /// Enumerates a copy taken when the loop starts, so reparenting children inside it skips
        /// none, unlike Unity's enumerator, which reads children by index as it goes.
        /// </summary>
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        public Vector3 position
        {
            get => (object)parentT == null ? _localPosition : parentT.TransformPoint(_localPosition);
            set => _localPosition = (object)parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)parentT == null ? _localRotation : parentT.rotation * _localRotation;
            set => _localRotation = (object)parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 lossyScale => (object)parentT == null ? _localScale : Vector3.Scale(parentT.lossyScale, _localScale);

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Built from world rotation and lossyScale rather than a full matrix, so results can
        /// differ from Unity's where a non-uniformly scaled transform has a descendant rotated
        /// relative to it.
        /// </summary>
        public Vector3 TransformPoint(Vector3 position) => this.position + rotation * Vector3.Scale(lossyScale, position);

        public Vector3 InverseTransformPoint(Vector3 position) =>
            Divide(Quaternion.Inverse(rotation) * (position - this.position), lossyScale);

        public void SetParent(Transform parent) => SetParent(parent, true);

        // Moving under an active parent (or to the root) runs the pending Awakes.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (var t = parent; (object)t != null; t = t.parentT)
            {
                if (ReferenceEquals(t, this)) return;
            }

            Vector3 position = this.position, scale = lossyScale;
            var rotation = this.rotation;
            Attach(parent);
            if (worldPositionStays)
            {
                SetPositionAndRotation(position, rotation);
                _localScale = (object)parent == null ? scale : Divide(scale, parent.lossyScale);
            }

            GameObject.Wake(gameObject);
        }

        internal void Attach(Transform parent)
        {
            parentT?.kids.Remove(this);
            parentT = parent;
            parent?.kids.Add(this);
        }

        // "a" or "a/b": direct children by name, inactive ones too.
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.kids.FirstOrDefault(k => k.name == part);
                if ((object)t == null) return null;
            }

            return t;
        }

        public void SetSiblingIndex(int index)
        {
            if ((object)parentT == null) return;
            parentT.kids.Remove(this);
            parentT.kids.Insert(Mathf.Clamp(index, 0, parentT.kids.Count), this);
        }

        internal static Vector3 Divide(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0f ? 0f : v.x / s.x, s.y == 0f ? 0f : v.y / s.y, s.z == 0f ? 0f : v.z / s.z);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
