// This project's replacement for the UAssetAPI library: the base of all property values (PropertyData).
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

namespace UAssetAPI.PropertyTypes.Objects
{
    public enum PropertySerializationContext { Normal, Array, Map, StructFallback }

    /// One property value of an unversioned property block (or an element of a container).
    public abstract class PropertyData
    {
        public FName Name;
        /// Position in a static array (usmap ArraySize > 1), else 0.
        public int ArrayIndex;
        /// The struct types above this property, outermost (the export's class) first.
        public FName[] Ancestry = Array.Empty<FName>();

        public PropertyData() { }
        public PropertyData(FName name) { Name = name; }

        public virtual FString PropertyType => new("Property");

        /// Deep copy: child properties, lists and arrays are copied; names and strings are shared.
        public virtual PropertyData Clone() => (PropertyData)MemberwiseClone();

        /// Sets the chain of struct types above this property; children get it plus their struct's type.
        public virtual void ResolveAncestries(UAsset asset, FName[] ancestry) { Ancestry = ancestry ?? Array.Empty<FName>(); }

        /// Writes the value bytes (unversioned: there is never a tag header); returns the bytes written.
        public abstract int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal);

        /// True when the unversioned writer may zero-mask the value (FORMAT.md §5 zero rule).
        internal virtual bool IsZero(Usmap mappings) => false;
    }

    public abstract class PropertyData<T> : PropertyData
    {
        public T Value;
        public PropertyData() { }
        public PropertyData(FName name) : base(name) { }
    }
}
