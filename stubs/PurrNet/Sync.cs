// Replacement for PurrNet's synchronized fields (SyncVar, SyncList, SyncArray): in one process they hold the value and raise their change events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PurrNet
{
    [Serializable]
    public class SyncVar<T>
    {
        [SerializeField] T held;

        /// <summary>Raised with the new value when the value changes.</summary>
        public event Action<T> onChanged;

        SyncVar() { }
        /// <summary>
        /// ownerAuth and the send interval are ignored, so any caller can set the value; in PurrNet
        /// only the server, or the owner with ownerAuth, may.
        /// </summary>
        public SyncVar(T initialValue = default, float sendIntervalInSeconds = 0, bool ownerAuth = false) => held = initialValue;

        public T value
        {
            get => held;
            set
            {
                if (EqualityComparer<T>.Default.Equals(held, value)) return;
                held = value;
                onChanged?.Invoke(value);
            }
        }

        public static implicit operator T(SyncVar<T> syncVar) => syncVar.value;
    }

    /// <summary>
    /// Unlike PurrNet's SyncList, this one raises no change event.
    /// </summary>
    [Serializable]
    public class SyncList<T>
    {
        [SerializeField] List<T> list = new();

        public int Count => list.Count;
        public T this[int index] { get => list[index]; set => list[index] = value; }
        public void Add(T item) => list.Add(item);
        public void Clear() => list.Clear();
        public void RemoveAt(int index) => list.RemoveAt(index);
        public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
    }

    [Serializable]
    public class SyncArray<T> : IEnumerable<T>
    {
        [SerializeField] T[] array;

        /// <summary>Raised when an element changes.</summary>
        public event Action<SyncArrayChange<T>> onChanged;

        SyncArray() => array = Array.Empty<T>();
        public SyncArray(int length) => array = new T[length];

        public int Length => array.Length;
        public T this[int index]
        {
            get => array[index];
            set
            {
                T old = array[index];
                if (EqualityComparer<T>.Default.Equals(old, value)) return;
                array[index] = value;
                onChanged?.Invoke(new SyncArrayChange<T>(index, old, value));
            }
        }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)array).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => array.GetEnumerator();
    }

    public struct SyncArrayChange<T>
    {
        public int index;
        public T oldValue, newValue;

        public SyncArrayChange(int index, T oldValue, T newValue)
        {
            this.index = index;
            this.oldValue = oldValue;
            this.newValue = newValue;
        }
    }
}
