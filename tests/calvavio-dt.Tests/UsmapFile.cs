// Test helper: writes a small .usmap mappings file (FORMAT.md §6) from a compact description.
#nullable enable
using System.Text;

namespace CalvavioDt.Tests;

/// <summary>
/// Builds a binary .usmap mappings file in memory from enums and structs registered through chained
/// Enum and Struct calls. Payload writes the enum and struct body first and meanwhile interns every
/// string through Idx, and only then writes the name map ahead of that body, so names are numbered
/// in the order they are first used. ToBytes wraps the payload in a header with the magic, version,
/// an optional versioning flag, the compression byte and both sizes. Version changes the widths of
/// several length fields.
/// </summary>
public sealed class UsmapFile
{
    // A type tree: Code is the EPropertyType byte; Name is the struct or enum name.
    public sealed record Ty(byte Code, string? Name = null, Ty? Inner = null, Ty? Value = null);

    /// <summary>
    /// The codes are EPropertyType bytes for the leaf types, and WriteTy writes them as a single
    /// byte.
    /// </summary>
    public static readonly Ty Byte = new(0), Bool = new(1), Int = new(2), Float = new(3), Object = new(4),
        Name = new(5), Double = new(7), Str = new(10), Text = new(11), SoftObject = new(17);
    public static Ty Of(byte code) => new(code);
    /// <summary>
    /// Struct, Array, Set, Enum and Map carry a name or inner types, and WriteTy writes those after
    /// the code byte. An enum keeps its underlying type in Inner and its name in Name.
    /// </summary>
    public static Ty Struct(string name) => new(9, name);
    public static Ty Array(Ty inner) => new(8, null, inner);
    public static Ty Set(Ty inner) => new(25, null, inner);
    public static Ty Enum(Ty inner, string enumName) => new(26, enumName, inner);
    public static Ty Map(Ty key, Ty value) => new(24, null, key, value);

    /// <summary>
    /// A version below 2 writes name lengths as one byte, and a version below 3 writes enum entry
    /// counts as one byte. Version 4 adds a long value before every enum entry.
    /// </summary>
    public byte Version = 3;   // 0..4; version >= 1 writes "no versioning"
    readonly List<(string Name, string[] Entries)> enums = new();
    readonly List<(string Name, string? Super, (string Name, Ty Type)[] Props)> structs = new();
    /// <summary>
    /// names and nameIndex are rebuilt on every Payload call, so saving twice does not accumulate
    /// names.
    /// </summary>
    readonly List<string> names = new();
    readonly Dictionary<string, int> nameIndex = new();

    /// <summary>
    /// Both builders return this so that registrations can be chained.
    /// </summary>
    public UsmapFile Enum(string name, params string[] entries) { enums.Add((name, entries)); return this; }
    public UsmapFile Struct(string name, string? super, params (string Name, Ty Type)[] props)
    { structs.Add((name, super, props)); return this; }

    public void Save(string path, byte compression = 0, Func<byte[], byte[]>? compress = null)
        => File.WriteAllBytes(path, ToBytes(compression, compress));

    // compression 0 = None; otherwise compress must produce that method's bytes (e.g. ZStandard = 3).
    public byte[] ToBytes(byte compression = 0, Func<byte[], byte[]>? compress = null)
    {
        byte[] payload = Payload();
        // When compress is null the payload is stored raw whatever compression byte is passed, so
        // a nonzero method needs a matching compress function.
        byte[] packed = compress == null ? payload : compress(payload);
        var w = new BinaryWriter(new MemoryStream());
        // BinaryWriter writes little-endian, so the magic appears as bytes C4 30.
        w.Write((ushort)0x30C4); w.Write(Version);
        if (Version >= 1) w.Write(0);   // hasVersioning = false
        // The compressed length and the uncompressed length are written in that order before the
        // packed bytes, and both are equal when nothing is compressed.
        w.Write(compression); w.Write(packed.Length); w.Write(payload.Length); w.Write(packed);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    public byte[] Payload()
    {
        names.Clear(); nameIndex.Clear();
        // The body is written first because the name map placed before it must already list every
        // name that Idx added.
        var body = new BinaryWriter(new MemoryStream());   // everything after the name map
        body.Write(enums.Count);
        foreach (var (name, entries) in enums)
        {
            body.Write(Idx(name));
            if (Version < 3) body.Write((byte)entries.Length); else body.Write((ushort)entries.Length);
            for (int i = 0; i < entries.Length; i++)
            {
                // Each entry's value is its position: 0, 1, 2 and so on.
                if (Version >= 4) body.Write((long)i);
                body.Write(Idx(entries[i]));
            }
        }
        body.Write(structs.Count);
        foreach (var (name, super, props) in structs)
        {
            // A struct with no super is written as -1 instead of a name index.
            body.Write(Idx(name)); body.Write(super == null ? -1 : Idx(super));
            // The property count is written twice with the same value.
            body.Write((ushort)props.Length); body.Write((ushort)props.Length);
            for (int i = 0; i < props.Length; i++)
            {
                // Each property writes its position, a fixed byte 1, the index of its name and
                // then its type tree.
                body.Write((ushort)i); body.Write((byte)1); body.Write(Idx(props[i].Name));
                WriteTy(body, props[i].Type);
            }
        }
        var w = new BinaryWriter(new MemoryStream());
        w.Write(names.Count);
        foreach (var n in names)
        {
            byte[] b = Encoding.UTF8.GetBytes(n);
            // The prefix is the UTF-8 byte count, not the character count.
            if (Version < 2) w.Write((byte)b.Length); else w.Write((ushort)b.Length);
            w.Write(b);
        }
        w.Write(((MemoryStream)body.BaseStream).ToArray());
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    void WriteTy(BinaryWriter w, Ty t)
    {
        w.Write(t.Code);
        // Types nest recursively. An enum writes its inner type and then its name, a struct writes
        // its name, codes 8, 25 and 28 write one inner type, and a map writes its key and then its
        // value.
        if (t.Code == 26) { WriteTy(w, t.Inner!); w.Write(Idx(t.Name!)); }
        else if (t.Code == 9) w.Write(Idx(t.Name!));
        else if (t.Code is 8 or 25 or 28) WriteTy(w, t.Inner!);
        else if (t.Code == 24) { WriteTy(w, t.Inner!); WriteTy(w, t.Value!); }
    }

    int Idx(string s)
    {
        // A string seen for the first time takes the next index; repeats reuse it. For example,
        // Idx("A"), Idx("B"), Idx("A") returns 0, 1, 0.
        if (!nameIndex.TryGetValue(s, out int i)) { i = names.Count; names.Add(s); nameIndex[s] = i; }
        return i;
    }
}
