/*
 * Decodes the single export of an Unreal package byte for byte and reports whether every byte was
 * read. Read loads the package through UAssetAPI with export parsing switched off and hands the
 * raw export bytes to Run. Run walks the property tree through ReadStruct, Header, Props and
 * ReadValue, which recurse into each other. All of them advance one shared cursor p over d. Each
 * SsKeyframe met on the way has its value type appended to keyTypes, and in json mode its row is
 * appended to keyRows. After the zero Int32, Run reads one tail payload per recorded type, in that
 * same order, so the tail can only be decoded once the whole property block has been walked. Dump
 * wraps Read into a JSON file and an exit code.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

// ============================================================================
// Byte-exact reader for the Ss6Project export (SpriteStudio 6 data).
// The contract: every byte of the export is read back — the property block as
// unversioned properties against the usmap schemas, the 4-byte object-GUID
// flag, then the SsKeyframe payloads sitting in the tail — with
// `consumed == ExportBytes` as the verdict.
//
//   * The export is left unparsed (RawExport); the property grammar is read
//     here against the usmap, starting at the Ss6Project struct.
//   * After the property block comes an Int32 that must be 0.
//   * Then, per key in file order, the payload of its SsValue type.
// ============================================================================
internal sealed class Ss6Reader
{
    /// <summary>
    /// All byte counts are relative to the export start. When Run returns, PropertyBytes +
    /// TrailerBytes + TailBytes equals ExportBytes.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Keys counts every SsKeyframe met in the property block. TailConsumed is the part of
        /// TailBytes that the key payloads used up.
        /// </summary>
        public long Keys, PropertyBytes, TrailerBytes, TailBytes, ExportBytes, TailConsumed;
        /// <summary>
        /// True only when the cursor ends exactly at the last export byte.
        /// </summary>
        public bool Consumed;
        public string Problem;                              // why, when not all consumed
        public JObject Tree = new();
        /// <summary>
        /// Maps each value type name to the number of keys carrying it.
        /// </summary>
        public Dictionary<string, long> ValueTypes = new();
        /// <summary>
        /// One [class, object, outer] triple per import. The outer is null unless it is itself an
        /// import.
        /// </summary>
        public JArray Imports = new();
    }

    private readonly Usmap map;
    private readonly IReadOnlyList<string> names;           // the package's name map
    private readonly bool json;
    /// <summary>
    /// Flattened property lists, keyed by struct name, with supertype members included. The enum
    /// cache maps value to name and holds an empty map for enums missing from the usmap, so later
    /// lookups fall back to the labelled form.
    /// </summary>
    private readonly Dictionary<string, List<UsmapProperty>> schemaCache = new();
    private readonly Dictionary<string, Dictionary<long, string>> enumCache = new();

    /// <summary>
    /// d holds the export bytes and p is the read cursor shared by every reader method. Each
    /// primitive read advances p.
    /// </summary>
    private byte[] d = Array.Empty<byte>();
    private int p;
    // key payload types in file order, and (json mode) the keys themselves
    private readonly List<byte> keyTypes = new();
    /// <summary>
    /// In json mode keyRows grows in step with keyTypes, because ReadKey appends to both, so Run
    /// can use one index k for the two lists.
    /// </summary>
    private readonly List<JArray> keyRows = new();

    // fixed-size structs read as one block: Vector2f and IntPoint as pairs,
    // the others as hex
    private static readonly Dictionary<string, int> BinaryStructs = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Vector2f"] = 8, ["IntPoint"] = 8, ["Vector2D"] = 16,
        ["Vector3f"] = 12, ["Vector"] = 24, ["Vector4f"] = 16, ["Vector4"] = 32,
        ["Guid"] = 16, ["Color"] = 4, ["LinearColor"] = 16,
        ["Rotator"] = 24, ["Quat"] = 32,
    };

    /// <summary>
    /// Instances come only from Read, or from Schema with an empty name map.
    /// </summary>
    private Ss6Reader(Usmap map, IReadOnlyList<string> names, bool json)
    { this.map = map; this.names = names; this.json = json; }

    /// <summary>
    /// Throws unless the package has exactly one export and that export stayed raw.
    /// </summary>
    public static Result Read(string uassetPath, Usmap map, bool json)
    {
        // exports are left unparsed; the property block is read right here
        // against the same usmap
        var asset = new UAsset(uassetPath, (EngineVersion)37, map,
            CustomSerializationFlags.SkipParsingExports);
        // The list is kept in name-map order, so the index read by Name() addresses it directly.
        var names = asset.GetNameMapIndexList().Select(n => n.Value).ToList();
        if (asset.Exports.Count != 1)
            throw new InvalidDataException($"expected one export, found {asset.Exports.Count}");
        // Only SkipParsingExports leaves the export as a RawExport. A parsed export is rejected
        // because its bytes would not be available here.
        byte[] data = asset.Exports[0] is RawExport raw ? raw.Data
            : throw new InvalidDataException("export parsed as " + asset.Exports[0].GetType().Name +
                "; expected RawExport with SkipParsingExports");
        // The cursor starts at 0, the first byte of the export's property block.
        var r = new Ss6Reader(map, names, json) { d = data };
        var result = r.Run();
        // import table: class, object and outer names
        foreach (var imp in asset.Imports)
            result.Imports.Add(new JArray(imp.ClassName?.ToString(), imp.ObjectName?.ToString(),
                imp.OuterIndex.IsImport() ? imp.OuterIndex.ToImport(asset).ObjectName.ToString() : null));
        return result;
    }

    /// <summary>
    /// The order is fixed: property block, then the 4-byte flag, then the tail. The tail cannot be
    /// read earlier, since its layout comes from the keys' headers.
    /// </summary>
    private Result Run()
    {
        var r = new Result { ExportBytes = d.Length };
        // Reading the root struct records every key on the way.
        r.Tree = (JObject)ReadStruct("Ss6Project");
        r.PropertyBytes = p;
        // Both a short buffer and a non-zero value stop the read here, before any tail bytes are
        // touched.
        if (p + 4 > d.Length || BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p)) != 0)
            throw new InvalidDataException($"no object-GUID flag after the property block at {p}");
        p += 4;
        r.TrailerBytes = 4;
        r.TailBytes = d.Length - p;
        int tail0 = p;
        // Tail payloads carry no type of their own. The k-th payload takes the type recorded by
        // the k-th ReadKey call.
        for (int k = 0; k < keyTypes.Count; k++)
        {
            var v = ReadPayload(keyTypes[k]);
            // The payload becomes the fifth element of the key's row.
            if (json) keyRows[k].Add(v);
        }
        r.TailConsumed = p - tail0;
        r.Keys = keyTypes.Count;
        foreach (var t in keyTypes)
        {
            string n = ValueTypeName(t);
            r.ValueTypes[n] = r.ValueTypes.GetValueOrDefault(n) + 1;
        }
        // bytes left after the key payloads are reported; with effect files
        // listed in the tree they are attributed to those
        var effects = r.Tree["effectList"] as JArray;
        // Problem stays null exactly when Consumed is true.
        r.Problem = p == d.Length ? null
            : effects is { Count: > 0 }
                ? $"{d.Length - p} tail bytes after the key payloads belong to {effects.Count} effect files (not decoded)"
                : $"{d.Length - p} unread bytes after the key payloads";
        r.Consumed = p == d.Length;
        return r;
    }

    /// <summary>
    /// Unlisted bytes get a generated name; for example, 9 gives "Type9".
    /// </summary>
    private static string ValueTypeName(byte t)
    {
        switch (t)
        {
            case 0: return "Unkown";
            case 1: return "StringType";
            case 2: return "IntType";
            case 3: return "FloatType";
            case 4: return "BooleanType";
            case 5: return "HashType";
            case 6: return "ArrayType";
            case 7: return "Point2Type";
            case 8: return "ColorType";
            default: return $"Type{t}";
        }
    }

    /// <summary>
    /// Throws before anything is read, so p is unchanged when the bounds check fails.
    /// </summary>
    private void Need(int n)
    {
        if (p + n > d.Length) throw new InvalidDataException($"read past the export end at {p} (+{n} of {d.Length})");
    }

    /// <summary>
    /// All multi-byte reads are little-endian and go through Need first.
    /// </summary>
    private byte U8() { Need(1); return d[p++]; }
    private ushort U16() { Need(2); var v = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(p)); p += 2; return v; }
    private int I32() { Need(4); var v = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p)); p += 4; return v; }
    private uint U32() { Need(4); var v = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(p)); p += 4; return v; }
    private long I64() { Need(8); var v = BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(p)); p += 8; return v; }
    private float F32() { Need(4); var v = BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(p)); p += 4; return v; }
    private double F64() { Need(8); var v = BinaryPrimitives.ReadDoubleLittleEndian(d.AsSpan(p)); p += 8; return v; }

    /// <summary>
    /// A positive length counts Latin-1 bytes including the trailing NUL: 4 gives three characters
    /// plus a 0 byte and moves p by 4. A negative length counts UTF-16 units: -3 gives 6 bytes,
    /// that is two characters plus the terminator. A length of 0 gives null.
    /// </summary>
    private string FString()
    {
        int n = I32();
        if (n == 0) return null;
        if (n > 0)
        {
            Need(n);
            // The text is decoded before the NUL check, but p only moves once the terminator is
            // confirmed.
            var s = Encoding.Latin1.GetString(d, p, n - 1);
            if (d[p + n - 1] != 0) throw new InvalidDataException($"FString at {p} lacks its NUL");
            p += n;
            return s;
        }
        // The terminator's two bytes are skipped but not checked.
        int bytes = -n * 2;
        Need(bytes);
        var u = Encoding.Unicode.GetString(d, p, bytes - 2);
        p += bytes;
        return u;
    }

    /// <summary>
    /// The instance number is stored one higher than the printed suffix: instance 3 on name "Part"
    /// yields "Part_2", and instance 0 yields the bare name.
    /// </summary>
    private string Name()
    {
        int i = I32(), inst = I32();
        if (i < 0 || i >= names.Count) throw new InvalidDataException($"name index {i} outside the name map ({names.Count})");
        return inst == 0 ? names[i] : $"{names[i]}_{inst - 1}";
    }

    // finite floats as f64 (the wire value, exactly), NaN/Inf as labelled strings
    private static JToken Num(float f) => float.IsFinite(f) ? (JToken)new JValue((double)f)
        : new JValue(f.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>
    /// Exposes schema flattening without any export bytes, so only Props is used on this instance.
    /// </summary>
    internal static List<UsmapProperty> Schema(Usmap m, string name) => new Ss6Reader(m, Array.Empty<string>(), false).Props(name);

    /// <summary>
    /// Walks the SuperType chain up from the struct, then reverses it so base-class members come
    /// first. Header indices count across this combined list: with a base of 2 members, index 2 is
    /// the derived struct's first member. Only a missing starting schema throws. A missing
    /// supertype just ends the chain.
    /// </summary>
    private List<UsmapProperty> Props(string structName)
    {
        if (schemaCache.TryGetValue(structName, out var cached)) return cached;
        var chain = new List<UsmapSchema>();
        for (var s = structName; !string.IsNullOrEmpty(s); )
        {
            if (!map.Schemas.TryGetValue(s, out var sc))
            {
                if (chain.Count == 0) throw new InvalidDataException("no usmap schema for " + s);
                break;
            }
            chain.Add(sc);
            s = sc.SuperType;
        }
        chain.Reverse();
        var list = new List<UsmapProperty>();
        foreach (var sc in chain)
            for (int i = 0; i < sc.PropCount; i++)
                if (sc.Properties.TryGetValue(i, out var pr)) list.Add(pr);
                else throw new InvalidDataException($"usmap schema {sc.Name} has no property {i}");
        schemaCache[structName] = list;
        return list;
    }

    /// <summary>
    /// Enum tables are built on first use. A value with no name comes back as "Enum#5"-style text
    /// instead of throwing.
    /// </summary>
    private string EnumName(string enumName, long index)
    {
        if (!enumCache.TryGetValue(enumName, out var m))
        {
            m = new Dictionary<long, string>();
            if (map.EnumMap.TryGetValue(enumName, out var e))
                foreach (var kv in e.Values) m[Convert.ToInt64(kv.Key)] = kv.Value;
            enumCache[enumName] = m;
        }
        return m.TryGetValue(index, out var n) ? n : $"{enumName}#{index}";
    }

    // ---- the unversioned property header ----
    //
    // A sequence of Uint16 fragments: skip = rec & 0x7F indices skipped
    // BEFORE the fragment's values, HasAnyZeroes = rec & 0x80,
    // IsLast = rec & 0x100, value count = rec >> 9 — terminated by IsLast.
    // Only the values of fragments with HasAnyZeroes spend a bit in the zero
    // mask that follows (a byte up to 8 bits, a Uint16 up to 16, else Uint32s).
    // Values: @(int index, bool zero)
    private List<(int index, bool zero)> Header()
    {
        // Worked example: w = 0x0383 gives skip 3, a zero mask, the last fragment and a count of
        // 1. This is one value at index 3, whose zero bit sits in the single mask byte that
        // follows.
        const int FragmentBits = 9, FragmentHasZero = 1 << 7, FragmentIsLast = 1 << 8, FragmentSkipMask = 0b1111111;
        var frags = new List<(int skip, int count, bool hasZero)>();
        // nz is the total number of mask bits, which decides whether the mask is a byte, a Uint16
        // or Uint32 words.
        int nz = 0;
        for (bool last = false; !last;)
        {
            ushort w = U16();
            int skip = w & FragmentSkipMask;
            bool hasZero = (w & FragmentHasZero) != 0;
            int count = w >> FragmentBits;
            last = (w & FragmentIsLast) != 0;
            frags.Add((skip, count, hasZero));
            if (hasZero) nz += count;                       // fragments without zeroes stay out of the mask
        }
        var flags = new bool[nz];
        if (nz > 0)
        {
            // Mask bits are taken least significant bit first.
            if (nz <= 8) { byte b = U8(); for (int i = 0; i < nz; i++) flags[i] = (b >> i & 1) != 0; }
            else if (nz <= 16) { ushort b = U16(); for (int i = 0; i < nz; i++) flags[i] = (b >> i & 1) != 0; }
            else
            {
                // Rounds up to whole words; for example, 40 bits need 2 words.
                int n = (nz + 31) / 32;
                var w = new uint[n];
                for (int i = 0; i < n; i++) w[i] = U32();
                for (int i = 0; i < nz; i++) flags[i] = (w[i >> 5] >> (i & 31) & 1) != 0;
            }
        }
        var members = new List<(int, bool)>();
        // index runs on across fragments. fi advances only for values of fragments that have
        // zeroes, matching the order of the mask bits.
        int index = 0, fi = 0;
        foreach (var f in frags)
        {
            index += f.skip;                                // the skipped indices sit before the fragment's first value
            for (int k = 0; k < f.count; k++)
            {
                // Example: fragments (skip 1, count 2, no zeroes) then (skip 2, count 1, zeroes)
                // yield indices 1 and 2 unflagged, then index 5 with flags[0].
                members.Add((index, f.hasZero && flags[fi++]));
                index++;
            }
        }
        return members;
    }

    /// <summary>
    /// Members missing from the header produce no JSON entry and consume no bytes. The members that
    /// are present are read in header order, straight from the cursor.
    /// </summary>
    private JToken ReadStruct(string structName)
    {
        if (structName == "SsKeyframe") return ReadKey();
        if (BinaryStructs.TryGetValue(structName, out int n)) return ReadBinaryStruct(structName, n);
        var props = Props(structName);
        var obj = new JObject();
        foreach (var (i, zero) in Header())
        {
            // Guards the index against the flattened schema length before it is used.
            if (i >= props.Count) throw new InvalidDataException($"{structName}: property index {i} past its {props.Count} properties");
            var pr = props[i];
            // Each element of a fixed-size array is its own schema entry, told apart by
            // ArrayIndex.
            string name = pr.ArraySize > 1 ? $"{pr.Name}[{pr.ArrayIndex}]" : pr.Name;
            // A zero-flagged member has no bytes at all, so only a placeholder is stored.
            obj[name] = zero ? ZeroValue(pr.PropertyData) : ReadValue(pr.PropertyData);
        }
        return obj;
    }

    /// <summary>
    /// Vector2f and IntPoint become number pairs. Every other block becomes uppercase hex, for
    /// example 4 bytes of Color giving 8 characters.
    /// </summary>
    private JToken ReadBinaryStruct(string structName, int size)
    {
        if (structName.Equals("Vector2f", StringComparison.OrdinalIgnoreCase))
            return new JArray(Num(F32()), Num(F32()));
        if (structName.Equals("IntPoint", StringComparison.OrdinalIgnoreCase))
            return new JArray(I32(), I32());
        Need(size);
        var hex = Convert.ToHexString(d, p, size);
        p += size;
        return hex;
    }

    /// <summary>
    /// Placeholders for zero-flagged members, made without reading. A header-less struct other than
    /// Vector2f gets the text "zero", a header struct gets an empty object, and an enum gets the
    /// name of value 0.
    /// </summary>
    private JToken ZeroValue(UsmapPropertyData t) => t switch
    {
        UsmapStructData s => BinaryStructs.ContainsKey(s.StructType)
            ? (s.StructType.Equals("Vector2f", StringComparison.OrdinalIgnoreCase)
                ? (JToken)new JArray(0d, 0d) : "zero")
            : new JObject(),
        UsmapArrayData => new JArray(),
        UsmapMapData => new JObject(),
        UsmapEnumData e => EnumName(e.Name, 0),
        _ => t.Type switch
        {
            EPropertyType.BoolProperty => false,
            EPropertyType.FloatProperty or EPropertyType.DoubleProperty => 0d,
            EPropertyType.NameProperty or EPropertyType.StrProperty => JValue.CreateNull(),
            _ => 0,
        },
    };

    private JToken ReadValue(UsmapPropertyData t)
    {
        switch (t)
        {
            case UsmapStructData s:
                // Outside json mode ReadStruct returns null for a key, which is stored as JSON
                // null.
                return ReadStruct(s.StructType) ?? JValue.CreateNull();
            case UsmapEnumData e:
            {
                // The width of an enum follows its inner type. A missing inner type is read as one
                // byte.
                long v = e.InnerType?.Type switch
                {
                    EPropertyType.ByteProperty or null => U8(),
                    EPropertyType.IntProperty => I32(),
                    EPropertyType.UInt16Property => U16(),
                    _ => throw new InvalidDataException($"enum {e.Name} with inner {e.InnerType?.Type}"),
                };
                return EnumName(e.Name, v);
            }
            case UsmapArrayData arr:
            {
                int count = I32();
                // Negative counts and counts above the export length are rejected before the loop
                // starts.
                if (count < 0 || count > d.Length) throw new InvalidDataException($"array count {count} at {p - 4}");
                // outside json mode the keys are only read and counted
                if (arr.InnerType is UsmapStructData sk && sk.StructType == "SsKeyframe" && !json)
                {
                    for (int i = 0; i < count; i++) ReadKey();
                    return new JObject { ["keyCount"] = count };
                }
                var a = new JArray();
                for (int i = 0; i < count; i++) a.Add(ReadValue(arr.InnerType) ?? JValue.CreateNull());
                return a;
            }
            case UsmapMapData m:
            {
                // The removed keys are read with the key type only to move the cursor past them.
                // They are not kept.
                int removals = I32();
                for (int i = 0; i < removals; i++) ReadValue(m.InnerType);
                int entries = I32();
                var o = new JObject();
                for (int i = 0; i < entries; i++)
                {
                    var k = ReadValue(m.InnerType);
                    // Keys are stringified to become JSON names, so a repeated key overwrites the
                    // earlier entry.
                    o[k.ToString()] = ReadValue(m.ValueType);
                }
                return o;
            }
        }
        // UInt64 reinterprets the Int64 bits, and ObjectProperty keeps the raw Int32 package
        // index.
        return t.Type switch
        {
            EPropertyType.BoolProperty => U8() != 0,
            EPropertyType.ByteProperty => (JToken)U8(),
            EPropertyType.Int8Property => (sbyte)U8(),
            EPropertyType.Int16Property => (short)U16(),
            EPropertyType.UInt16Property => U16(),
            EPropertyType.IntProperty => (JToken)I32(),
            EPropertyType.UInt32Property => U32(),
            EPropertyType.Int64Property => I64(),
            EPropertyType.UInt64Property => (ulong)I64(),
            EPropertyType.FloatProperty => Num(F32()),
            EPropertyType.DoubleProperty => F64(),
            EPropertyType.NameProperty => Name(),
            EPropertyType.StrProperty => (JToken)FString() ?? JValue.CreateNull(),
            EPropertyType.ObjectProperty => I32(),
            _ => throw new InvalidDataException($"unsupported property type {t.Type} at {p}"),
        };
    }

    /// <summary>
    /// Members start at their defaults, and the header only overrides the ones it lists. The type
    /// byte is recorded even outside json mode, because the tail needs it. The row is [time,
    /// interpolation, curve, [type name, int, float, bool]], and Run later appends the payload.
    /// </summary>
    private JToken ReadKey()
    {
        var props = Props("SsKeyframe");
        int time = 0;
        string ip = EnumName("SsInterpolationType", 0);
        JToken curve = new JArray(0d, 0d, 0d, 0d, 0d, 0d, false);
        byte type = 0; int ival = 0; float fval = 0; bool bval = false;
        foreach (var (i, zero) in Header())
        {
            // A member name outside the four known ones aborts the whole read.
            var n = props[i].Name;
            switch (n)
            {
                // a zero bit means the member keeps its default and has no bytes
                case "Time": time = zero ? 0 : I32(); break;
                case "IpType": ip = EnumName("SsInterpolationType", zero ? 0 : U8()); break;
                case "Curve": if (!zero) curve = ReadCurve(); break;
                case "Value": if (!zero) (type, ival, fval, bval) = ReadSsValueProps(); break;
                default: throw new InvalidDataException("SsKeyframe property " + n);
            }
        }
        keyTypes.Add(type);
        if (!json) return null;
        var row = new JArray(time, ip, curve, new JArray(ValueTypeName(type), ival, Num(fval), bval));
        keyRows.Add(row);
        return row;
    }

    /// <summary>
    /// Slots follow the header index, and the default array holds six floats and false. Whether a
    /// slot reads a byte or a float depends on the member's name, not its position.
    /// </summary>
    private JArray ReadCurve()
    {
        var props = Props("SsCurve");
        var c = new JToken[] { 0d, 0d, 0d, 0d, 0d, 0d, false };
        foreach (var (i, zero) in Header())
            if (!zero)
                c[i] = props[i].Name == "SyncStartEnd" ? (U8() != 0) : (JToken)Num(F32());
        return new JArray(c);
    }

    /// <summary>
    /// The returned Type byte decides how the following tail payload is read. Members that are zero
    /// or absent stay 0 or false.
    /// </summary>
    private (byte, int, float, bool) ReadSsValueProps()
    {
        var props = Props("SsValue");
        byte type = 0; int ival = 0; float fval = 0; bool bval = false;
        foreach (var (i, zero) in Header())
            if (!zero) switch (props[i].Name)
            {
                case "Type": type = U8(); break;
                case "Int_temp": ival = I32(); break;
                case "Float_temp": fval = F32(); break;
                case "Bool_temp": bval = U8() != 0; break;
                default: throw new InvalidDataException("SsValue property " + props[i].Name);
            }
        return (type, ival, fval, bval);
    }

    // ---- the tail: raw SsKeyframe payloads ----

    private JToken ReadPayload(byte type)
    {
        switch (type)
        {
            case 0: return JValue.CreateNull();
            // A zero-length string comes back as "" rather than null.
            case 1: return FString() ?? "";
            case 2: return I32();
            case 3: return Num(F32());
            // Booleans here take four bytes, unlike the one-byte BoolProperty.
            case 4: return U32() != 0;
            case 5:   // HashType: per entry a name, an SsValue header and its payload
            {
                int count = I32();
                var o = new JObject();
                // Counts are capped at 1<<20 (1048576) entries.
                if (count < 0 || count > (1 << 20)) throw new InvalidDataException($"hash count {count} at {p - 4}");
                for (int i = 0; i < count; i++)
                {
                    var key = Name();
                    var (t2, i2, f2, b2) = ReadSsValueProps();
                    // Inside a hash, each entry's payload follows its header directly, unlike
                    // top-level keys, whose payloads wait in the tail.
                    var v = new JObject { ["type"] = ValueTypeName(t2), ["value"] = ReadPayload(t2) };
                    // The temporary members appear only when they are non-zero.
                    if (i2 != 0) v["Int_temp"] = i2;
                    if (f2 != 0) v["Float_temp"] = Num(f2);
                    if (b2) v["Bool_temp"] = true;
                    o[key] = v;
                }
                return o;
            }
            case 6:   // ArrayType: Int32 count + count values (own header + payload each)
            {
                int count = I32();
                var a = new JArray();
                if (count < 0 || count > (1 << 20)) throw new InvalidDataException($"array count {count} at {p - 4}");
                for (int i = 0; i < count; i++) { var (t2, _, _, _) = ReadSsValueProps(); a.Add(ReadPayload(t2)); }
                return a;
            }
            case 7: return new JArray(Num(F32()), Num(F32()));           // Point2Type
            // Four unsigned 32-bit channels.
            case 8: return new JArray(U32(), U32(), U32(), U32());       // ColorType
            default: throw new InvalidDataException($"unknown SsValueType {type} at {p}");
        }
    }

    /// <summary>
    /// pos[1] is the package to read and pos[2] is the JSON file to write. Exceptions from Read
    /// propagate to the caller.
    /// </summary>
    public static int Dump(List<string> pos, Usmap mappings)
    {
        if (mappings is null) throw new ArgumentException("dump-ss6 requires --usmap");
        var r = Read(pos[1], mappings, json: true);
        var doc = new JObject
        {
            ["format"] = "calvavio-ss6-readback/1",
            ["asset"] = Path.GetFileName(pos[1]),
            ["exportBytes"] = r.ExportBytes,
            ["propertyBytes"] = r.PropertyBytes,
            ["tailBytes"] = r.TailBytes,
            ["tailConsumed"] = r.TailConsumed,
            ["consumed"] = r.Consumed,
            ["problem"] = r.Problem,
            ["keys"] = r.Keys,
            ["valueTypes"] = JObject.FromObject(r.ValueTypes),
            ["imports"] = r.Imports,
            ["tree"] = r.Tree,
        };
        // Written as compact JSON in UTF-8 without a byte-order mark.
        File.WriteAllText(pos[2], doc.ToString(Formatting.None), new UTF8Encoding(false));
        Console.WriteLine($"dump-ss6: {pos[2]} keys={r.Keys} properties={r.PropertyBytes}B tail={r.TailBytes}B consumed={r.Consumed}{(r.Problem != null ? " (" + r.Problem + ")" : "")}");
        // undecoded effect-file bytes in the tail do not count as a failure
        return r.Consumed || (r.Problem?.Contains("effect files") ?? false) ? 0 : 1;
    }
}
