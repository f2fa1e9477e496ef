// Stand-in for the Unity engine: the transform hierarchy with local and world pose.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stores only the local pose and derives every world value by walking up the parent chain on
    /// each read, so nothing is cached.
    /// </summary>
    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        Transform parentTransform;
        Vector3 localPositionValue;
        Quaternion localRotationValue = Quaternion.identity;
        Vector3 localScaleValue = Vector3.one;

        public Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Quaternion localRotation { get => localRotationValue; set => localRotationValue = value.normalized; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform ? parentTransform.root : this;
        public int childCount => children.Count;

        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPositionValue) : localPositionValue;
            set => localPositionValue = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotationValue : localRotationValue;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation. Unity's lossy scale comes from the
        /// full world matrix, so it differs from this one when a rotated parent is scaled unevenly.
        /// </summary>
        public Vector3 lossyScale => parentTransform ? Vector3.Scale(parentTransform.lossyScale, localScaleValue) : localScaleValue;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }

        Matrix4x4 localToWorldMatrix => parentTransform
            ? parentTransform.localToWorldMatrix * Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue)
            : Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Transform GetChild(int index) => children[index];
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children) if (child.gameObject.name == part) { next = child; break; }
                if (!next) return null;
                current = next;
            }
            return current;
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t; t = t.parentTransform) if (t == parent) return true;
            return false;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            localPositionValue = localPosition;
            this.localRotation = localRotation;
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            for (Transform t = parent; t; t = t.parentTransform) if (t == this) return;
            Vector3 worldPosition = position, scale = lossyScale;
            Quaternion worldRotation = rotation;
            GameObject go = gameObject;
            bool before = go.activeInHierarchy;
            if (!parent) go.objectScene = go.scene;
            Detach();
            parentTransform = parent;
            if (parent) parent.children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(worldPosition, worldRotation);
                Vector3 parentScale = parent ? parent.lossyScale : Vector3.one;
                localScaleValue = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }
            if (before != go.activeInHierarchy) go.Activated(go.activeInHierarchy);
        }
        static float Divide(float a, float b) => Mathf.Abs(b) < 1e-9f ? a : a / b;

        internal void Detach()
        {
            if (parentTransform) parentTransform.children.Remove(this);
            parentTransform = null;
        }

        internal virtual void CopyFrom(Transform source) { }

        Vector3 ToParent(Vector3 p) => localPositionValue + localRotationValue * Vector3.Scale(localScaleValue, p);
        Vector3 FromParent(Vector3 p)
        {
            Vector3 q = Quaternion.Inverse(localRotationValue) * (p - localPositionValue);
            return new Vector3(Divide(q.x, localScaleValue.x), Divide(q.y, localScaleValue.y), Divide(q.z, localScaleValue.z));
        }
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = ToParent(position);
            return parentTransform ? parentTransform.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 position) => FromParent(parentTransform ? parentTransform.InverseTransformPoint(position) : position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 v = localRotationValue * Vector3.Scale(localScaleValue, vector);
            return parentTransform ? parentTransform.TransformVector(v) : v;
        }
        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 v = parentTransform ? parentTransform.InverseTransformVector(vector) : vector;
            Vector3 q = Quaternion.Inverse(localRotationValue) * v;
            return new Vector3(Divide(q.x, localScaleValue.x), Divide(q.y, localScaleValue.y), Divide(q.z, localScaleValue.z));
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        /// <summary>
        /// Stored apart from localPosition, so setting it moves nothing, unlike Unity, where the
        /// anchored position places the transform within its parent's rect.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        internal override void CopyFrom(Transform source)
        {
            if (!(source is RectTransform r)) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta;
        }
    }
}
