// Replacement for PurrNet's packing helpers: value equality and duplication as the synchronized types declare them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace PurrNet.Packing
{
    public interface IPurrEquatable<T>
    {
        /// <summary>A type that declares no PurrEquals of its own is compared by the default equality.</summary>
        bool PurrEquals(T other) => EqualityComparer<T>.Default.Equals((T)this, other);
    }

    public interface IDuplicate<T>
    {
        T Duplicate();
    }

    public static class PurrEquality<T>
    {
        static readonly bool equatable = typeof(IPurrEquatable<T>).IsAssignableFrom(typeof(T));
        static readonly Func<T, T, bool> arrays = typeof(T).IsSZArray
            ? (Func<T, T, bool>)typeof(ArrayHelpers).GetMethod(nameof(ArrayHelpers.Equal), BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(typeof(T).GetElementType()).CreateDelegate(typeof(Func<T, T, bool>))
            : null;

        /// <summary>IPurrEquatable when T implements it, arrays element by element, otherwise the default equality.</summary>
        public static bool Equals(T a, T b)
        {
            if (equatable)
            {
                if (a == null || b == null) return a == null && b == null;
                return ((IPurrEquatable<T>)a).PurrEquals(b);
            }
            if (arrays != null) return arrays(a, b);
            return EqualityComparer<T>.Default.Equals(a, b);
        }
    }

    public static class PurrCopy<T>
    {
        static readonly bool duplicable = typeof(IDuplicate<T>).IsAssignableFrom(typeof(T));
        static readonly Func<T, T> arrays = typeof(T).IsSZArray
            ? (Func<T, T>)typeof(ArrayHelpers).GetMethod(nameof(ArrayHelpers.Copy), BindingFlags.Static | BindingFlags.NonPublic)
                .MakeGenericMethod(typeof(T).GetElementType()).CreateDelegate(typeof(Func<T, T>))
            : null;

        /// <summary>IDuplicate when T implements it, arrays element by element, otherwise the value itself.</summary>
        public static T Duplicate(ref T value)
        {
            if (value == null) return value;
            if (duplicable) return ((IDuplicate<T>)value).Duplicate();
            if (arrays != null) return arrays(value);
            return value;
        }
    }

    static class ArrayHelpers
    {
        internal static bool Equal<E>(E[] a, E[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (!PurrEquality<E>.Equals(a[i], b[i])) return false;
            return true;
        }

        internal static E[] Copy<E>(E[] value)
        {
            var copy = new E[value.Length];
            for (int i = 0; i < value.Length; i++) copy[i] = PurrCopy<E>.Duplicate(ref value[i]);
            return copy;
        }
    }
}
