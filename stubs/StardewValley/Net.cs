// Stands in for the game's Netcode library: synchronised field wrappers (one player, so plain values).
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework;

namespace Netcode
{
    public abstract class NetFieldBase<T, TSelf> where TSelf : NetFieldBase<T, TSelf>
    {
        protected T value;
        protected NetFieldBase() { }
        protected NetFieldBase(T value) { this.value = value; }
        public T Value { get => value; set => this.value = value; }
        public T Get() => value;
        public void Set(T newValue) => value = newValue;
        public static implicit operator T(NetFieldBase<T, TSelf> field) => field.value;
        public override string ToString() => value?.ToString() ?? "";
    }

    public sealed class NetRef<T> : NetFieldBase<T, NetRef<T>> where T : class
    {
        public NetRef() { }
        public NetRef(T value) : base(value) { }
    }

    public sealed class NetBool : NetFieldBase<bool, NetBool> { public NetBool() { } public NetBool(bool value) : base(value) { } }
    public sealed class NetInt : NetFieldBase<int, NetInt> { public NetInt() { } public NetInt(int value) : base(value) { } }
    public sealed class NetLong : NetFieldBase<long, NetLong> { public NetLong() { } public NetLong(long value) : base(value) { } }
    public sealed class NetFloat : NetFieldBase<float, NetFloat> { public NetFloat() { } public NetFloat(float value) : base(value) { } }
    public sealed class NetString : NetFieldBase<string, NetString> { public NetString() { } public NetString(string value) : base(value) { } }
    public sealed class NetPoint : NetFieldBase<Point, NetPoint> { public NetPoint() { } public NetPoint(Point value) : base(value) { } }
    public sealed class NetVector2 : NetFieldBase<Vector2, NetVector2> { public NetVector2() { } public NetVector2(Vector2 value) : base(value) { } }

    public class NetCollection<T> : Collection<T>
    {
        public NetCollection() { }
        public NetCollection(IEnumerable<T> values) { foreach (T v in values) Add(v); }
        public void AddRange(IEnumerable<T> values) { foreach (T v in values) Add(v); }
    }

    public class NetDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public NetDictionary() { }
        public NetDictionary(IEqualityComparer<TKey> comparer) : base(comparer) { }
    }
}
