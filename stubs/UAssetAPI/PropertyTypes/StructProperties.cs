// This project's replacement for the UAssetAPI library: struct property values (nested blocks and native binary structs).
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

namespace UAssetAPI.PropertyTypes.Structs
{
    /// A struct value. Native binary structs (FORMAT.md §5 table) hold one child with their bytes
    /// (Vector2fPropertyData, IntPointPropertyData or RawStructPropertyData); every other struct is a
    /// nested unversioned block whose members are Value, written against the schema of StructType.
    public class StructPropertyData : PropertyData<List<PropertyData>>
    {
        static readonly FString Type = new("StructProperty");
        public FName StructType;
        /// Kept for callers; unversioned blocks have no None terminator.
        public bool SerializeNone = true;

        public StructPropertyData() { Value = new(); }
        public StructPropertyData(FName name) : base(name) { Value = new(); }
        public StructPropertyData(FName name, FName structType) : base(name) { Value = new(); StructType = structType; }

        public override FString PropertyType => Type;

        public override PropertyData Clone()
        {
            var c = (StructPropertyData)base.Clone();
            c.Value = Value?.Select(p => p?.Clone()).ToList();
            return c;
        }

        public override void ResolveAncestries(UAsset asset, FName[] ancestry)
        {
            base.ResolveAncestries(asset, ancestry);
            var inner = StructType == null ? Ancestry : [.. Ancestry, StructType];
            foreach (var p in Value ?? new()) p?.ResolveAncestries(asset, inner);
        }

        /// <summary>
        /// The includeHeader argument is ignored, so only the value bytes are written. UAssetAPI
        /// writes StructType, the struct GUID and the property GUID ahead of the value when a
        /// header is asked for.
        /// </summary>
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        {
            string type = StructType?.ToString() ?? throw new InvalidDataException($"struct property {Name} has no StructType");
            if (UnversionedSerializer.IsNative(type))
            {
                if (Value is not { Count: 1 } || Value[0] == null)
                    throw new InvalidDataException($"native struct {type} of property {Name} needs exactly one value, has {Value?.Count ?? 0}");
                return Value[0].Write(writer, false, serializationContext);
            }
            return UnversionedSerializer.WriteBlock(writer, Value, type);
        }

        internal override bool IsZero(Usmap mappings)
        {
            string type = StructType?.ToString();
            if (type == null) return false;
            if (UnversionedSerializer.IsNative(type)) return Value is { Count: 1 } && Value[0] != null && Value[0].IsZero(mappings);
            // A nested block is zero when it holds every member of its schema, each zero.
            var schema = UnversionedSerializer.Schema(mappings, type);
            return schema != null && Value != null && Value.Count == schema.Size && Value.All(p => p != null && p.IsZero(mappings));
        }
    }

    public class Vector2fPropertyData : PropertyData<FVector2f>
    {
        static readonly FString Type = new("Vector2f");
        public Vector2fPropertyData() { }
        public Vector2fPropertyData(FName name) : base(name) { }
        public override FString PropertyType => Type;
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { writer.Write(Value.X); writer.Write(Value.Y); return 8; }
        internal override bool IsZero(Usmap mappings) =>
            BitConverter.SingleToInt32Bits(Value.X) == 0 && BitConverter.SingleToInt32Bits(Value.Y) == 0;
    }

    /// Two i32 (X, Y).
    public class IntPointPropertyData : PropertyData<int[]>
    {
        static readonly FString Type = new("IntPoint");
        public IntPointPropertyData() { Value = new int[2]; }
        public IntPointPropertyData(FName name) : base(name) { Value = new int[2]; }
        public override FString PropertyType => Type;
        public override PropertyData Clone()
        {
            var c = (IntPointPropertyData)base.Clone();
            c.Value = (int[])Value?.Clone();
            return c;
        }
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        {
            if (Value is not { Length: 2 }) throw new InvalidDataException($"IntPoint {Name} needs 2 values");
            writer.Write(Value[0]); writer.Write(Value[1]);
            return 8;
        }
        internal override bool IsZero(Usmap mappings) => Value is { Length: 2 } && Value[0] == 0 && Value[1] == 0;
    }

    /// The bytes of a native struct this library does not model (Vector, Rotator, Guid, Color, …), kept as they are.
    public class RawStructPropertyData : PropertyData<byte[]>
    {
        static readonly FString Type = new("RawStruct");
        public RawStructPropertyData() { Value = Array.Empty<byte>(); }
        public RawStructPropertyData(FName name) : base(name) { Value = Array.Empty<byte>(); }
        public override FString PropertyType => Type;
        public override PropertyData Clone()
        {
            var c = (RawStructPropertyData)base.Clone();
            c.Value = (byte[])Value?.Clone();
            return c;
        }
        public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
        { var b = Value ?? Array.Empty<byte>(); writer.Write(b); return b.Length; }
        internal override bool IsZero(Usmap mappings) => !(Value ?? Array.Empty<byte>()).AsSpan().ContainsAnyExcept((byte)0);
    }
}
