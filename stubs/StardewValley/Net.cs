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
        /// <summary>
        /// Setting Value here only stores it; in Netcode the setter also marks the field for
        /// syncing and raises its change events.
        /// </summary>
        public T Value { get => value; set => this.value = value; }
        public override string ToString() => value?.ToString() ?? "";
    }

    public sealed class NetRef<T> : NetFieldBase<T, NetRef<T>> where T : class
    {
        public NetRef() { }
    }

    public sealed class NetBool : NetFieldBase<bool, NetBool> { public NetBool() { } }
    public sealed class NetInt : NetFieldBase<int, NetInt> { public NetInt() { } public NetInt(int value) : base(value) { } }
    public sealed class NetLong : NetFieldBase<long, NetLong> { public NetLong() { } }
    public sealed class NetString : NetFieldBase<string, NetString> { public NetString() { } }
    public sealed class NetPoint : NetFieldBase<Point, NetPoint> { public NetPoint() { } }
    public sealed class NetVector2 : NetFieldBase<Vector2, NetVector2> { public NetVector2() { } }

    public class NetCollection<T> : Collection<T>
    {
        public NetCollection() { }
    }

    public class NetDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public NetDictionary() { }
    }
}
