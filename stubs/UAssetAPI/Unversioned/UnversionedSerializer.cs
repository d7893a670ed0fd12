// This project's replacement for the UAssetAPI library: the unversioned property block reader and writer (FORMAT.md §5).
using System.Runtime.CompilerServices;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.Unversioned
{
    /// One unversioned property block against the usmap schema of a struct or class:
    /// u16 fragments (SkipNum 0-6, HasAnyZeroes 7, IsLast 8, ValueNum 9-15), the zero mask, then the values.
    public static class UnversionedSerializer
    {
        const int MaxCount = 1 << 20, MaxDepth = 64;

        /// A struct's schema flattened: own properties first, then the super struct's, and so on.
        internal sealed class FlatSchema
        {
            public string Name;
            public UsmapProperty[] Slots;
            public int Size;   // slots that hold a property
            public Dictionary<string, int> First = new(StringComparer.OrdinalIgnoreCase);

            public int Find(string name, int arrayIndex)
            {
                if (name == null || !First.TryGetValue(name, out int first) || arrayIndex < 0) return -1;
                int i = first + arrayIndex;
                return i < Slots.Length && Slots[i] is { } s && s.ArrayIndex == arrayIndex
                    && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase) ? i : -1;
            }
        }

        static readonly ConditionalWeakTable<Usmap, Dictionary<string, FlatSchema>> cache = new();

        /// The flattened schema of a struct, or null without mappings or when the mappings lack it.
        internal static FlatSchema Schema(Usmap mappings, string structName)
        {
            if (mappings == null || structName == null) return null;
            var known = cache.GetOrCreateValue(mappings);
            lock (known) if (known.TryGetValue(structName, out var found)) return found;
            FlatSchema flat = null;
            if (mappings.Schemas.TryGetValue(structName, out var schema))
            {
                var slots = new List<UsmapProperty>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (var s = schema; s != null;)
                {
                    if (!seen.Add(s.Name)) throw new InvalidDataException($"the super chain of {structName} repeats {s.Name}");
                    for (int i = 0; i < s.PropCount; i++) slots.Add(s.Properties.GetValueOrDefault(i));
                    if (s.SuperType == null) break;
                    if (!mappings.Schemas.TryGetValue(s.SuperType, out var super))
                        throw new InvalidDataException($"the mappings lack {s.SuperType}, the super struct of {s.Name}");
                    s = super;
                }
                flat = new FlatSchema { Name = structName, Slots = slots.ToArray() };
                for (int i = 0; i < flat.Slots.Length; i++)
                    if (flat.Slots[i] is { } p)
                    {
                        flat.Size++;
                        if (p.ArrayIndex == 0) flat.First.TryAdd(p.Name ?? "", i);
                    }
            }
            lock (known) known[structName] = flat;
            return flat;
        }

        // Native binary structs (FORMAT.md §5, 5.2 sizes); -1 = GameplayTagContainer (i32 count + FNames).
        static readonly Dictionary<string, int> Natives = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Vector"] = 24, ["Vector_NetQuantize"] = 24, ["Vector_NetQuantize10"] = 24, ["Vector_NetQuantize100"] = 24,
            ["Vector_NetQuantizeNormal"] = 24, ["Vector2D"] = 16, ["Vector4"] = 32, ["Quat"] = 32, ["Plane"] = 32,
            ["Rotator"] = 24, ["Vector2f"] = 8, ["DeprecateSlateVector2D"] = 8, ["Vector3f"] = 12, ["Vector4f"] = 16,
            ["LinearColor"] = 16, ["Color"] = 4, ["Guid"] = 16, ["IntPoint"] = 8, ["IntVector2"] = 8, ["IntVector"] = 12,
            ["Box"] = 49, ["Box2D"] = 33, ["Box2f"] = 17, ["Matrix"] = 128, ["TwoVectors"] = 48, ["DateTime"] = 8,
            ["Timespan"] = 8, ["FrameNumber"] = 4, ["RichCurveKey"] = 27, ["GameplayTagContainer"] = -1,
        };

        /// True for structs stored as native bytes rather than as a nested block.
        internal static bool IsNative(string structType) => structType != null && Natives.ContainsKey(structType);

        /// <summary>
        /// Structs of these types are rejected when read, whereas UAssetAPI reads them into its own
        /// property classes, such as SoftObjectPathPropertyData and FloatRangePropertyData.
        /// </summary>
        static bool Unsupported(string structType) =>
            structType is "SoftObjectPath" or "SoftClassPath" or "FloatRange" or "SmartName"
            || structType.StartsWith("PerPlatform", StringComparison.OrdinalIgnoreCase)
            || structType.StartsWith("PerQuality", StringComparison.OrdinalIgnoreCase);

        static FName Dummy(UAsset asset, string s) => FName.DefineDummy(asset, s);

        // ---------------- reading ----------------

        /// Reads one block; masked values are present with their type default, skipped ones are absent.
        public static List<PropertyData> Read(AssetBinaryReader reader, string structName)
        {
            try { return ReadBlock(reader, structName, new[] { Dummy(reader.Asset, structName) }, 0); }
            catch (EndOfStreamException) { throw new InvalidDataException($"property block of {structName} runs past the end of the data"); }
        }

        static List<PropertyData> ReadBlock(AssetBinaryReader r, string structName, FName[] ancestry, int depth)
        {
            if (depth > MaxDepth) throw new InvalidDataException($"properties nested deeper than {MaxDepth} at {structName}");
            var asset = r.Asset;
            var schema = Schema(asset?.Mappings, structName);
            var fragments = new List<ushort>();
            int values = 0, zeroValues = 0, index = 0;
            while (true)
            {
                ushort f = r.ReadUInt16();
                fragments.Add(f);
                int num = f >> 9;
                index += (f & 0x7F) + num;
                if (schema != null && index > schema.Slots.Length)
                    throw new InvalidDataException($"property block of {structName} reaches schema index {index}, the schema has {schema.Slots.Length}");
                values += num;
                if ((f & 0x80) != 0) zeroValues += num;
                if ((f & 0x100) != 0) break;
                if (fragments.Count > 1 << 16) throw new InvalidDataException($"property block of {structName} has no last fragment");
            }
            if (schema == null)
            {
                if (values == 0) return new List<PropertyData>();
                throw new InvalidDataException(asset?.Mappings == null
                    ? $"property block of {structName} has {values} values but no mappings were given"
                    : $"the mappings have no schema for {structName}");
            }
            byte[] mask = null;
            if (zeroValues > 0)
            {
                int n = zeroValues <= 8 ? 1 : zeroValues <= 16 ? 2 : (zeroValues + 31) / 32 * 4;
                mask = r.ReadBytes(n);
                if (mask.Length != n) throw new EndOfStreamException();
            }
            var list = new List<PropertyData>(values);
            int bit = 0;
            index = 0;
            foreach (var f in fragments)
            {
                index += f & 0x7F;
                bool flagged = (f & 0x80) != 0;
                for (int k = f >> 9; k > 0; k--, index++)
                {
                    var slot = schema.Slots[index] ?? throw new InvalidDataException($"schema index {index} of {structName} holds no property");
                    bool zero = flagged && (mask[bit >> 3] >> (bit & 7) & 1) != 0;
                    if (flagged) bit++;
                    var p = Value(r, asset, slot.PropertyData, Dummy(asset, slot.Name), ancestry, depth, zero);
                    p.ArrayIndex = slot.ArrayIndex;
                    list.Add(p);
                }
            }
            return list;
        }

        static int Count(AssetBinaryReader r, string what)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > MaxCount || n > r.BaseStream.Length - r.BaseStream.Position)
                throw new InvalidDataException($"{what} count {n} at {r.BaseStream.Position - 4} is invalid");
            return n;
        }

        static PropertyData[] Elements(AssetBinaryReader r, UAsset asset, UsmapPropertyData type, FName name, FName[] ancestry, int depth)
        {
            var a = new PropertyData[Count(r, $"{name} element")];
            for (int i = 0; i < a.Length; i++) a[i] = Value(r, asset, type, name, ancestry, depth + 1, false);
            return a;
        }

        /// Reads a value of a usmap type, or (zero) makes its type default without reading.
        static PropertyData Value(AssetBinaryReader r, UAsset asset, UsmapPropertyData type, FName name, FName[] ancestry, int depth, bool zero)
        {
            PropertyData p;
            switch (type.Type)
            {
                case EPropertyType.BoolProperty:
                    byte b = zero ? (byte)0 : r.ReadByte();
                    if (b > 1) throw new InvalidDataException($"bool {name} is {b} at {r.BaseStream.Position - 1}");
                    p = new BoolPropertyData(name) { Value = b != 0 };
                    break;
                case EPropertyType.ByteProperty: p = new BytePropertyData(name) { Value = zero ? (byte)0 : r.ReadByte() }; break;
                case EPropertyType.Int8Property: p = new Int8PropertyData(name) { Value = zero ? (sbyte)0 : r.ReadSByte() }; break;
                case EPropertyType.Int16Property: p = new Int16PropertyData(name) { Value = zero ? (short)0 : r.ReadInt16() }; break;
                case EPropertyType.UInt16Property: p = new UInt16PropertyData(name) { Value = zero ? (ushort)0 : r.ReadUInt16() }; break;
                case EPropertyType.IntProperty: p = new IntPropertyData(name) { Value = zero ? 0 : r.ReadInt32() }; break;
                case EPropertyType.UInt32Property: p = new UInt32PropertyData(name) { Value = zero ? 0 : r.ReadUInt32() }; break;
                case EPropertyType.Int64Property: p = new Int64PropertyData(name) { Value = zero ? 0 : r.ReadInt64() }; break;
                case EPropertyType.UInt64Property: p = new UInt64PropertyData(name) { Value = zero ? 0 : r.ReadUInt64() }; break;
                case EPropertyType.FloatProperty: p = new FloatPropertyData(name) { Value = zero ? 0 : r.ReadSingle() }; break;
                case EPropertyType.DoubleProperty: p = new DoublePropertyData(name) { Value = zero ? 0 : r.ReadDouble() }; break;
                case EPropertyType.NameProperty: p = new NamePropertyData(name) { Value = zero ? Dummy(asset, "None") : r.ReadFName() }; break;
                case EPropertyType.StrProperty: p = new StrPropertyData(name) { Value = zero ? null : r.ReadFString() }; break;
                case EPropertyType.ObjectProperty or EPropertyType.WeakObjectProperty:
                    int o = zero ? 0 : r.ReadInt32();
                    if (o < -asset.Imports.Count || o > asset.Exports.Count)
                        throw new InvalidDataException($"object {name} = {o} at {r.BaseStream.Position - 4} is outside -{asset.Imports.Count}..{asset.Exports.Count}");
                    p = new ObjectPropertyData(name) { Value = new FPackageIndex(o) };
                    break;
                case EPropertyType.EnumProperty:
                    var ed = type as UsmapEnumData ?? throw new InvalidDataException($"enum {name} has no enum data in the mappings");
                    var inner = ed.InnerType.Type;
                    EnumPropertyData.Width(inner);
                    long v = zero ? 0 : inner switch
                    {
                        EPropertyType.ByteProperty => r.ReadByte(),
                        EPropertyType.Int8Property => r.ReadSByte(),
                        EPropertyType.UInt16Property => r.ReadUInt16(),
                        EPropertyType.Int16Property => r.ReadInt16(),
                        EPropertyType.IntProperty => r.ReadInt32(),
                        EPropertyType.UInt32Property => r.ReadUInt32(),
                        EPropertyType.Int64Property => r.ReadInt64(),
                        _ => (long)r.ReadUInt64(),
                    };
                    p = new EnumPropertyData(name)
                    {
                        EnumType = ed.Name == null ? null : Dummy(asset, ed.Name), InnerType = inner,
                        Value = Dummy(asset, EnumPropertyData.EntryName(asset?.Mappings, ed.Name, v)),
                    };
                    break;
                case EPropertyType.StructProperty:
                    var sd = type as UsmapStructData ?? throw new InvalidDataException($"struct {name} has no struct data in the mappings");
                    p = Struct(r, asset, sd.StructType, name, ancestry, depth, zero);
                    break;
                case EPropertyType.ArrayProperty or EPropertyType.SetProperty:
                    var ad = type as UsmapArrayData ?? throw new InvalidDataException($"container {name} has no inner type in the mappings");
                    var arr = type.Type == EPropertyType.SetProperty ? new SetPropertyData(name) : new ArrayPropertyData(name);
                    arr.ArrayType = Dummy(asset, ad.InnerType.Type.ToString());
                    if (!zero)
                    {
                        if (arr is SetPropertyData set) set.ElementsToRemove = Elements(r, asset, ad.InnerType, name, ancestry, depth);
                        arr.Value = Elements(r, asset, ad.InnerType, name, ancestry, depth);
                    }
                    p = arr;
                    break;
                case EPropertyType.MapProperty:
                    var md = type as UsmapMapData ?? throw new InvalidDataException($"map {name} has no key and value types in the mappings");
                    var map = new MapPropertyData(name) { KeyType = Dummy(asset, md.InnerType.Type.ToString()), ValueType = Dummy(asset, md.ValueType.Type.ToString()) };
                    if (!zero)
                    {
                        map.KeysToRemove = Elements(r, asset, md.InnerType, name, ancestry, depth);
                        int n = Count(r, $"{name} pair");
                        for (int i = 0; i < n; i++)
                        {
                            var key = Value(r, asset, md.InnerType, name, ancestry, depth + 1, false);
                            map.Value.Add(new(key, Value(r, asset, md.ValueType, name, ancestry, depth + 1, false)));
                        }
                    }
                    p = map;
                    break;
                // Property types not listed above, such as TextProperty or SoftObjectProperty,
                // throw here, while UAssetAPI reads them into TextPropertyData and
                // SoftObjectPropertyData.
                default:
                    throw new InvalidDataException($"unsupported property type {type.Type} ({name})");
            }
            p.Ancestry = ancestry;
            return p;
        }

        static StructPropertyData Struct(AssetBinaryReader r, UAsset asset, string structType, FName name, FName[] ancestry, int depth, bool zero)
        {
            if (structType == null) throw new InvalidDataException($"struct {name} has no struct type in the mappings");
            if (Unsupported(structType)) throw new InvalidDataException($"unsupported property type {structType} ({name})");
            var sp = new StructPropertyData(name, Dummy(asset, structType)) { Ancestry = ancestry };
            FName[] inner = [.. ancestry, sp.StructType];
            // Native structs other than Vector2f, DeprecateSlateVector2D and IntPoint come back as
            // one RawStructPropertyData child holding their bytes, unlike UAssetAPI, which gives
            // typed children such as VectorPropertyData, RotatorPropertyData or GuidPropertyData.
            if (Natives.TryGetValue(structType, out int size))
            {
                PropertyData child;
                if (structType.Equals("Vector2f", StringComparison.OrdinalIgnoreCase) || structType.Equals("DeprecateSlateVector2D", StringComparison.OrdinalIgnoreCase))
                    child = new Vector2fPropertyData(name) { Value = zero ? default : new FVector2f(r.ReadSingle(), r.ReadSingle()) };
                else if (structType.Equals("IntPoint", StringComparison.OrdinalIgnoreCase))
                    child = new IntPointPropertyData(name) { Value = zero ? new int[2] : [r.ReadInt32(), r.ReadInt32()] };
                else if (size >= 0)
                    child = new RawStructPropertyData(name) { Value = zero ? new byte[size] : Bytes(r, size) };
                else
                {
                    // A GameplayTagContainer stays as raw bytes: its i32 count followed by 8 bytes
                    // per tag. UAssetAPI instead gives a GameplayTagContainerPropertyData that
                    // holds the tag names.
                    byte[] tags = new byte[4];
                    if (!zero)
                    {
                        int n = Count(r, $"{name} tag");
                        tags = [.. BitConverter.GetBytes(n), .. Bytes(r, n * 8)];
                    }
                    child = new RawStructPropertyData(name) { Value = tags };
                }
                child.Ancestry = inner;
                sp.Value.Add(child);
            }
            else if (!zero) sp.Value = ReadBlock(r, structType, inner, depth + 1);
            else
            {
                // A zero-masked nested struct: every member with its type default.
                if (depth > MaxDepth) throw new InvalidDataException($"properties nested deeper than {MaxDepth} at {structType}");
                var schema = Schema(asset?.Mappings, structType) ?? throw new InvalidDataException($"the mappings have no schema for {structType}");
                foreach (var slot in schema.Slots)
                    if (slot != null)
                    {
                        var p = Value(r, asset, slot.PropertyData, Dummy(asset, slot.Name), inner, depth + 1, true);
                        p.ArrayIndex = slot.ArrayIndex;
                        sp.Value.Add(p);
                    }
            }
            return sp;
        }

        static byte[] Bytes(AssetBinaryReader r, int n)
        {
            var b = r.ReadBytes(n);
            return b.Length == n ? b : throw new EndOfStreamException();
        }

        // ---------------- writing ----------------

        /// Writes one block: the properties in schema-index order, zero values masked, long skips and runs split.
        public static void Write(AssetBinaryWriter writer, List<PropertyData> data, string structName) => WriteBlock(writer, data, structName);

        /// Write, returning the bytes written.
        internal static int WriteBlock(AssetBinaryWriter writer, List<PropertyData> data, string structName)
        {
            var asset = writer.Asset;
            var mappings = asset?.Mappings;
            var schema = Schema(mappings, structName);
            if (data == null || data.Count == 0)
            {
                writer.Write((ushort)(Math.Min(schema?.Slots.Length ?? 0, 127) | 0x100));
                return 2;
            }
            if (schema == null)
                throw new InvalidDataException(mappings == null
                    ? $"cannot write the properties of {structName} without mappings"
                    : $"the mappings have no schema for {structName}");

            int count = data.Count;
            var index = new int[count];
            var props = new PropertyData[count];
            for (int i = 0; i < count; i++)
            {
                var p = props[i] = data[i] ?? throw new InvalidDataException($"null property in {structName}");
                string name = p.Name?.ToString() ?? throw new InvalidDataException($"property without a name in {structName}");
                index[i] = schema.Find(name, p.ArrayIndex);
                if (index[i] < 0)
                    throw new InvalidDataException($"property {name}{(p.ArrayIndex != 0 ? $"[{p.ArrayIndex}]" : "")} is not in the schema of {structName}");
                Bind(asset, p, schema.Slots[index[i]].PropertyData, structName);
            }
            Array.Sort(index, props);
            var zero = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (i > 0 && index[i] == index[i - 1])
                    throw new InvalidDataException($"property {props[i].Name} appears twice in {structName}");
                zero[i] = props[i].IsZero(mappings);
            }

            // Fragments: (skip, first value, value count, any zero).
            var fragments = new List<(int Skip, int Start, int Num, bool Zeroes)>();
            int next = 0;
            for (int k = 0; k < count;)
            {
                int start = k;
                while (k + 1 < count && index[k + 1] == index[k] + 1) k++;
                k++;
                int skip = index[start] - next;
                for (; skip > 127; skip -= 127) fragments.Add((127, start, 0, false));
                for (int c = start; c < k; c += 127)
                {
                    int num = Math.Min(127, k - c);
                    fragments.Add((c == start ? skip : 0, c, num, Array.IndexOf(zero, true, c, num) >= 0));
                }
                next = index[k - 1] + 1;
            }
            int zeroValues = 0;
            for (int f = 0; f < fragments.Count; f++)
            {
                var (skip, _, num, zeroes) = fragments[f];
                writer.Write((ushort)(skip | (zeroes ? 0x80 : 0) | (f == fragments.Count - 1 ? 0x100 : 0) | num << 9));
                if (zeroes) zeroValues += num;
            }
            int written = 2 * fragments.Count;
            if (zeroValues > 0)
            {
                var mask = new byte[zeroValues <= 8 ? 1 : zeroValues <= 16 ? 2 : (zeroValues + 31) / 32 * 4];
                int bit = 0;
                foreach (var (_, start, num, zeroes) in fragments)
                    if (zeroes)
                        for (int i = start; i < start + num; i++, bit++)
                            if (zero[i]) mask[bit >> 3] |= (byte)(1 << (bit & 7));
                writer.Write(mask);
                written += mask.Length;
            }
            for (int i = 0; i < count; i++)
                if (!zero[i]) written += props[i].Write(writer, false, PropertySerializationContext.Normal);
            return written;
        }

        /// Checks a value against its usmap type and fills in what writing needs (enum type and width, struct and element types).
        static void Bind(UAsset asset, PropertyData p, UsmapPropertyData type, string owner)
        {
            bool ok = type.Type switch
            {
                EPropertyType.BoolProperty => p is BoolPropertyData,
                EPropertyType.ByteProperty => p is BytePropertyData,
                EPropertyType.Int8Property => p is Int8PropertyData,
                EPropertyType.Int16Property => p is Int16PropertyData,
                EPropertyType.UInt16Property => p is UInt16PropertyData,
                EPropertyType.IntProperty => p is IntPropertyData,
                EPropertyType.UInt32Property => p is UInt32PropertyData,
                EPropertyType.Int64Property => p is Int64PropertyData,
                EPropertyType.UInt64Property => p is UInt64PropertyData,
                EPropertyType.FloatProperty => p is FloatPropertyData,
                EPropertyType.DoubleProperty => p is DoublePropertyData,
                EPropertyType.NameProperty => p is NamePropertyData,
                EPropertyType.StrProperty => p is StrPropertyData,
                EPropertyType.ObjectProperty or EPropertyType.WeakObjectProperty => p is ObjectPropertyData,
                EPropertyType.EnumProperty => p is EnumPropertyData,
                EPropertyType.StructProperty => p is StructPropertyData,
                EPropertyType.ArrayProperty => p is ArrayPropertyData and not SetPropertyData,
                EPropertyType.SetProperty => p is SetPropertyData,
                EPropertyType.MapProperty => p is MapPropertyData,
                _ => throw new InvalidDataException($"unsupported property type {type.Type} ({p.Name} of {owner})"),
            };
            if (!ok) throw new InvalidDataException($"property {p.Name} of {owner} is a {p.GetType().Name}, the mappings say {type.Type}");
            switch (p)
            {
                case EnumPropertyData e when type is UsmapEnumData ed:
                    if (ed.Name != null && !string.Equals(e.EnumType?.ToString(), ed.Name, StringComparison.OrdinalIgnoreCase)) e.EnumType = Dummy(asset, ed.Name);
                    e.InnerType = ed.InnerType.Type;
                    EnumPropertyData.Width(e.InnerType);
                    break;
                case StructPropertyData s when type is UsmapStructData sd:
                    if (s.StructType == null) s.StructType = Dummy(asset, sd.StructType);
                    else if (!string.Equals(s.StructType.ToString(), sd.StructType, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException($"struct {p.Name} of {owner} is a {s.StructType}, the mappings say {sd.StructType}");
                    if (Natives.TryGetValue(sd.StructType, out int size) && size >= 0 && s.Value is { Count: 1 } && s.Value[0] is RawStructPropertyData raw
                        && (raw.Value?.Length ?? 0) != size)
                        throw new InvalidDataException($"native struct {sd.StructType} {p.Name} of {owner} has {raw.Value?.Length ?? 0} bytes, needs {size}");
                    break;
                case ArrayPropertyData a when type is UsmapArrayData ad:
                    a.ArrayType ??= Dummy(asset, ad.InnerType.Type.ToString());
                    foreach (var el in a.Value ?? Array.Empty<PropertyData>())
                        Bind(asset, el ?? throw new InvalidDataException($"null element in {p.Name} of {owner}"), ad.InnerType, owner);
                    if (a is SetPropertyData set)
                        foreach (var el in set.ElementsToRemove ?? Array.Empty<PropertyData>())
                            Bind(asset, el ?? throw new InvalidDataException($"null element in {p.Name} of {owner}"), ad.InnerType, owner);
                    break;
                case MapPropertyData m when type is UsmapMapData md:
                    foreach (var k in m.KeysToRemove ?? Array.Empty<PropertyData>())
                        Bind(asset, k ?? throw new InvalidDataException($"null key in {p.Name} of {owner}"), md.InnerType, owner);
                    foreach (var kv in m.Value ?? new())
                    {
                        Bind(asset, kv.Key ?? throw new InvalidDataException($"null key in {p.Name} of {owner}"), md.InnerType, owner);
                        Bind(asset, kv.Value ?? throw new InvalidDataException($"null value in {p.Name} of {owner}"), md.ValueType, owner);
                    }
                    break;
            }
        }
    }
}
