// This project's replacement for the UAssetAPI library: the scalar, enum and container property values.
using System.Globalization;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

namespace UAssetAPI.PropertyTypes.Objects
{
    public class BoolPropertyData : PropertyData<bool>
    {
        static readonly FString Type = new("BoolProperty");
        public BoolPropertyData() { }
        public BoolPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        /// <summary>
        /// The includeHeader argument is ignored, so this always writes the value byte and returns
        /// 1. UAssetAPI's BoolPropertyData, when a header is asked for, puts the value in the tag
        /// along with the property GUID and returns 0.
        /// </summary>
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write((byte)(Value ? 1 : 0)); return 1; }
        internal override bool IsZero(Usmap mappings) => !Value;
    }

    public class BytePropertyData : PropertyData<byte>
    {
        static readonly FString Type = new("ByteProperty");
        public BytePropertyData() { }
        public BytePropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 1; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class Int8PropertyData : PropertyData<sbyte>
    {
        static readonly FString Type = new("Int8Property");
        public Int8PropertyData() { }
        public Int8PropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 1; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class Int16PropertyData : PropertyData<short>
    {
        static readonly FString Type = new("Int16Property");
        public Int16PropertyData() { }
        public Int16PropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 2; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class UInt16PropertyData : PropertyData<ushort>
    {
        static readonly FString Type = new("UInt16Property");
        public UInt16PropertyData() { }
        public UInt16PropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 2; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class IntPropertyData : PropertyData<int>
    {
        static readonly FString Type = new("IntProperty");
        public IntPropertyData() { }
        public IntPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        /// <summary>
        /// Like every Write in this stub, this ignores includeHeader and writes only the value
        /// bytes. UAssetAPI first writes the property GUID when includeHeader is true.
        /// </summary>
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 4; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class UInt32PropertyData : PropertyData<uint>
    {
        static readonly FString Type = new("UInt32Property");
        public UInt32PropertyData() { }
        public UInt32PropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 4; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class Int64PropertyData : PropertyData<long>
    {
        static readonly FString Type = new("Int64Property");
        public Int64PropertyData() { }
        public Int64PropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 8; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class UInt64PropertyData : PropertyData<ulong>
    {
        static readonly FString Type = new("UInt64Property");
        public UInt64PropertyData() { }
        public UInt64PropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 8; }
        internal override bool IsZero(Usmap mappings) => Value == 0;
    }

    public class FloatPropertyData : PropertyData<float>
    {
        static readonly FString Type = new("FloatProperty");
        public FloatPropertyData() { }
        public FloatPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 4; }
        internal override bool IsZero(Usmap mappings) => BitConverter.SingleToInt32Bits(Value) == 0;
    }

    public class DoublePropertyData : PropertyData<double>
    {
        static readonly FString Type = new("DoubleProperty");
        public DoublePropertyData() { }
        public DoublePropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value); return 8; }
        internal override bool IsZero(Usmap mappings) => BitConverter.DoubleToInt64Bits(Value) == 0;
    }

    /// An FName value; null is written as None.
    public class NamePropertyData : PropertyData<FName>
    {
        static readonly FString Type = new("NameProperty");
        public NamePropertyData() { }
        public NamePropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value ?? FName.DefineDummy(writer.Asset, "None")); return 8; }
        internal override bool IsZero(Usmap mappings) =>
            Value == null || Value.Number == 0 && string.Equals(Value.Value?.Value, "None", StringComparison.OrdinalIgnoreCase);
    }

    /// An FString value; null (or a null string) is the empty string written as count 0.
    public class StrPropertyData : PropertyData<FString>
    {
        static readonly FString Type = new("StrProperty");
        public StrPropertyData() { }
        public StrPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
            => writer.Write(Value);
        internal override bool IsZero(Usmap mappings) => Value?.Value == null;
    }

    /// An object reference (Object, Class and WeakObject properties).
    public class ObjectPropertyData : PropertyData<FPackageIndex>
    {
        static readonly FString Type = new("ObjectProperty");
        public ObjectPropertyData() { Value = new(); }
        public ObjectPropertyData(FName name) : base(name) { Value = new(); }
        public override FString PropertyType => Type;
        public override PropertyData Clone()
        {
            var c = (ObjectPropertyData)base.Clone();
            c.Value = new FPackageIndex(Value?.Index ?? 0);
            return c;
        }
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value?.Index ?? 0); return 4; }
        internal override bool IsZero(Usmap mappings) => (Value?.Index ?? 0) == 0;
    }

    /// An enum value by entry name; written as an integer of the inner type's width, mapped through Usmap.EnumMap.
    /// A name that is no entry but a number is written as that number.
    public class EnumPropertyData : PropertyData<FName>
    {
        static readonly FString Type = new("EnumProperty");
        public FName EnumType;
        public EPropertyType InnerType = EPropertyType.ByteProperty;
        public EnumPropertyData() { }
        public EnumPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;

        internal static int Width(EPropertyType inner) => inner switch
        {
            EPropertyType.ByteProperty or EPropertyType.Int8Property => 1,
            EPropertyType.UInt16Property or EPropertyType.Int16Property => 2,
            EPropertyType.IntProperty or EPropertyType.UInt32Property => 4,
            EPropertyType.Int64Property or EPropertyType.UInt64Property => 8,
            _ => throw new InvalidDataException($"unsupported enum inner type {inner}"),
        };

        internal static string EntryName(Usmap mappings, string enumName, long value) =>
            enumName != null && mappings != null && mappings.EnumMap.TryGetValue(enumName, out var e)
            && e.Values.TryGetValue(value, out var n) && n != null ? n : value.ToString(CultureInfo.InvariantCulture);

        /// The integer of the current Value.
        internal long ToInteger(Usmap mappings)
        {
            if (Value == null) return 0;
            string s = Value.ToString();
            if (EnumType != null && mappings != null && mappings.EnumMap.TryGetValue(EnumType.ToString(), out var e))
            {
                foreach (var kv in e.Values) if (kv.Value == s) return kv.Key;
                int c = s.IndexOf("::", StringComparison.Ordinal);
                if (c >= 0) foreach (var kv in e.Values) if (kv.Value == s[(c + 2)..]) return kv.Key;
            }
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long v)) return v;
            throw new InvalidDataException($"enum {EnumType?.ToString() ?? "(unknown)"} of property {Name} has no entry '{s}'");
        }

        /// <summary>
        /// This writes only the integer, whatever includeHeader says. UAssetAPI writes EnumType and
        /// the property GUID before the value when a header is asked for.
        /// </summary>
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        {
            long v = ToInteger(writer.Asset?.Mappings);
            int width = Width(InnerType);
            if (width < 8 && (v < -(1L << (8 * width - 1)) || v >= 1L << (8 * width)))
                throw new InvalidDataException($"enum value {v} of property {Name} does not fit {InnerType}");
            switch (width)
            {
                case 1: writer.Write((byte)v); break;
                case 2: writer.Write((ushort)v); break;
                case 4: writer.Write((uint)v); break;
                default: writer.Write(v); break;
            }
            return width;
        }

        internal override bool IsZero(Usmap mappings) => ToInteger(mappings) == 0;
    }

    /// An array: i32 count, then each element written as an Array-context value.
    public class ArrayPropertyData : PropertyData<PropertyData[]>
    {
        static readonly FString Type = new("ArrayProperty");
        /// The element kind, e.g. IntProperty or StructProperty.
        public FName ArrayType;
        public ArrayPropertyData() { Value = Array.Empty<PropertyData>(); }
        public ArrayPropertyData(FName name) : base(name) { Value = Array.Empty<PropertyData>(); }
        public override FString PropertyType => Type;

        public override PropertyData Clone()
        {
            var c = (ArrayPropertyData)base.Clone();
            c.Value = Value?.Select(p => p?.Clone()).ToArray();
            return c;
        }

        public override void ResolveAncestries(UAsset asset, FName[] ancestry)
        {
            base.ResolveAncestries(asset, ancestry);
            foreach (var p in Value ?? Array.Empty<PropertyData>()) p?.ResolveAncestries(asset, Ancestry);
        }

        internal static int WriteElements(AssetBinaryWriter writer, PropertyData[] elements, PropertySerializationContext context)
        {
            elements ??= Array.Empty<PropertyData>();
            writer.Write(elements.Length);
            int n = 4;
            foreach (var p in elements)
                n += (p ?? throw new InvalidDataException("null array element")).Write(writer, false, context);
            return n;
        }

        /// <summary>
        /// This writes only the count and the elements. UAssetAPI writes ArrayType and the property
        /// GUID first when includeHeader is true.
        /// </summary>
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
            => WriteElements(writer, Value, PropertySerializationContext.Array);

        internal override bool IsZero(Usmap mappings) => (Value?.Length ?? 0) == 0;
    }

    /// A set: i32 removed count + elements, then i32 count + elements.
    public class SetPropertyData : ArrayPropertyData
    {
        static readonly FString Type = new("SetProperty");
        public PropertyData[] ElementsToRemove = Array.Empty<PropertyData>();
        public SetPropertyData() { }
        public SetPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;

        public override PropertyData Clone()
        {
            var c = (SetPropertyData)base.Clone();
            c.ElementsToRemove = ElementsToRemove?.Select(p => p?.Clone()).ToArray();
            return c;
        }

        public override void ResolveAncestries(UAsset asset, FName[] ancestry)
        {
            base.ResolveAncestries(asset, ancestry);
            foreach (var p in ElementsToRemove ?? Array.Empty<PropertyData>()) p?.ResolveAncestries(asset, Ancestry);
        }

        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
            => WriteElements(writer, ElementsToRemove, PropertySerializationContext.Array) + WriteElements(writer, Value, PropertySerializationContext.Array);

        internal override bool IsZero(Usmap mappings) => base.IsZero(mappings) && (ElementsToRemove?.Length ?? 0) == 0;
    }

    /// A map: i32 removed-key count + keys, then i32 count + (key, value) pairs.
    public class MapPropertyData : PropertyData<List<KeyValuePair<PropertyData, PropertyData>>>
    {
        static readonly FString Type = new("MapProperty");
        public FName KeyType, ValueType;
        public PropertyData[] KeysToRemove = Array.Empty<PropertyData>();
        public MapPropertyData() { Value = new(); }
        public MapPropertyData(FName name) : base(name) { Value = new(); }
        public override FString PropertyType => Type;

        public override PropertyData Clone()
        {
            var c = (MapPropertyData)base.Clone();
            c.KeysToRemove = KeysToRemove?.Select(p => p?.Clone()).ToArray();
            c.Value = Value?.Select(kv => new KeyValuePair<PropertyData, PropertyData>(kv.Key?.Clone(), kv.Value?.Clone())).ToList();
            return c;
        }

        public override void ResolveAncestries(UAsset asset, FName[] ancestry)
        {
            base.ResolveAncestries(asset, ancestry);
            foreach (var p in KeysToRemove ?? Array.Empty<PropertyData>()) p?.ResolveAncestries(asset, Ancestry);
            foreach (var kv in Value ?? new()) { kv.Key?.ResolveAncestries(asset, Ancestry); kv.Value?.ResolveAncestries(asset, Ancestry); }
        }

        /// <summary>
        /// The includeHeader argument is ignored here. UAssetAPI would first write KeyType,
        /// ValueType and the property GUID, which this stub never writes.
        /// </summary>
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        {
            int n = ArrayPropertyData.WriteElements(writer, KeysToRemove, PropertySerializationContext.Map);
            var pairs = Value ?? new();
            writer.Write(pairs.Count);
            n += 4;
            foreach (var kv in pairs)
            {
                if (kv.Key == null || kv.Value == null) throw new InvalidDataException($"null key or value in map {Name}");
                n += kv.Key.Write(writer, false, PropertySerializationContext.Map);
                n += kv.Value.Write(writer, false, PropertySerializationContext.Map);
            }
            return n;
        }

        internal override bool IsZero(Usmap mappings) => (Value?.Count ?? 0) == 0 && (KeysToRemove?.Length ?? 0) == 0;
    }
}
