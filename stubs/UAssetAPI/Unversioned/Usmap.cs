// This project's replacement for the UAssetAPI library: the .usmap mappings reader (names, enums, schemas, property types).
using System.Text;

namespace UAssetAPI.Unversioned;

// Reads a .usmap file (FORMAT.md §6). All errors are InvalidDataException.
public class Usmap
{
    public const ushort Magic = 0x30C4;
    const uint CextMagic = 0x54584543;   // "CEXT"

    public List<string> NameMap = new();
    public Dictionary<string, UsmapEnum> EnumMap = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, UsmapSchema> Schemas = new(StringComparer.OrdinalIgnoreCase);
    public int FileVersionUE4;   // from the versioning block, 0 when absent
    public int FileVersionUE5;

    byte version;

    public Usmap(string path) : this(File.ReadAllBytes(path)) { }

    public Usmap(byte[] data)
    {
        try { Read(data); }
        catch (EndOfStreamException) { throw new InvalidDataException("usmap is truncated"); }
    }

    void Read(byte[] data)
    {
        var r = new BinaryReader(new MemoryStream(data, false));
        ushort magic = r.ReadUInt16();
        if (magic != Magic) throw new InvalidDataException($"not a usmap file (magic 0x{magic:X4}, expected 0x{Magic:X4})");
        version = r.ReadByte();
        if (version > 4) throw new InvalidDataException($"usmap version {version} is not supported (0..4)");
        if (version >= 1 && r.ReadInt32() > 0)
        {
            FileVersionUE4 = r.ReadInt32();
            FileVersionUE5 = r.ReadInt32();
            int n = Count(r, 20, "custom version");
            // Custom versions are skipped over and kept nowhere, while UAssetAPI reads them into
            // its custom version list.
            r.BaseStream.Position += n * 20L;
            r.ReadUInt32();   // NetCL
        }

        byte method = r.ReadByte();
        uint csize = r.ReadUInt32(), dsize = r.ReadUInt32();
        long left = data.Length - r.BaseStream.Position;
        if (csize > left) throw new InvalidDataException($"usmap compressed size {csize} exceeds the {left} bytes left");
        if (dsize > int.MaxValue / 2) throw new InvalidDataException($"usmap decompressed size {dsize} is too large");
        byte[] payload;
        switch (method)
        {
            case 0:
                if (csize != dsize) throw new InvalidDataException($"uncompressed usmap sizes differ ({csize} vs {dsize})");
                payload = r.ReadBytes((int)csize);
                break;
            case 3:
                payload = new byte[dsize];
                try
                {
                    using var z = new ZstdSharp.Decompressor();
                    int got = z.Unwrap(new ReadOnlySpan<byte>(data, (int)r.BaseStream.Position, (int)csize), payload);
                    if (got != dsize) throw new InvalidDataException($"usmap ZStandard data gave {got} bytes, expected {dsize}");
                }
                catch (ZstdSharp.ZstdException e) { throw new InvalidDataException("usmap ZStandard data is corrupt: " + e.Message); }
                break;
            // Oodle-compressed mappings are refused here, whereas UAssetAPI decompresses them when
            // the Oodle library is present.
            case 1: throw new InvalidDataException("usmap compression Oodle is not supported");
            // Brotli-compressed mappings are refused here, whereas UAssetAPI decompresses them.
            case 2: throw new InvalidDataException("usmap compression Brotli is not supported");
            default: throw new InvalidDataException($"usmap compression method {method} is unknown");
        }
        ReadPayload(new BinaryReader(new MemoryStream(payload, false)));
    }

    // A non-negative count whose items take at least minSize bytes each.
    static int Count(BinaryReader r, int minSize, string what)
    {
        int n = r.ReadInt32();
        if (n < 0 || (long)n * minSize > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException($"usmap {what} count {n} is invalid");
        return n;
    }

    string Name(BinaryReader r)
    {
        int i = r.ReadInt32();
        if (i == -1) return null;
        if (i < 0 || i >= NameMap.Count) throw new InvalidDataException($"usmap name index {i} is out of range (0..{NameMap.Count - 1})");
        return NameMap[i];
    }

    void ReadPayload(BinaryReader r)
    {
        int names = Count(r, 1, "name");
        for (int i = 0; i < names; i++)
        {
            int len = version < 2 ? r.ReadByte() : r.ReadUInt16();
            byte[] b = r.ReadBytes(len);
            if (b.Length != len) throw new EndOfStreamException();
            NameMap.Add(Encoding.UTF8.GetString(b));
        }

        int enumCount = Count(r, 5, "enum");
        var enums = new List<UsmapEnum>(enumCount);
        for (int i = 0; i < enumCount; i++)
        {
            var e = new UsmapEnum(Name(r) ?? "");
            int entries = version < 3 ? r.ReadByte() : r.ReadUInt16();
            for (int k = 0; k < entries; k++)
            {
                long value = version < 4 ? k : r.ReadInt64();
                e.Values[value] = Name(r);
            }
            enums.Add(e);
            EnumMap[e.Name] = e;
        }

        int schemaCount = Count(r, 12, "schema");
        for (int i = 0; i < schemaCount; i++)
        {
            var s = new UsmapSchema(Name(r) ?? "", Name(r), r.ReadUInt16());
            int serial = r.ReadUInt16();
            for (int k = 0; k < serial; k++)
            {
                int index = r.ReadUInt16();
                int arraySize = r.ReadByte();
                string name = Name(r);
                var data = ReadType(r, 0);
                for (int a = 0; a < Math.Max(1, arraySize); a++)
                    s.Properties[index + a] = new UsmapProperty(name, index + a, arraySize, a, data);
            }
            Schemas[s.Name] = s;
        }

        ReadExtensions(r, enums);
    }

    UsmapPropertyData ReadType(BinaryReader r, int depth)
    {
        if (depth > 64) throw new InvalidDataException("usmap type tree is nested too deeply");
        var t = (EPropertyType)r.ReadByte();
        switch (t)
        {
            case EPropertyType.EnumProperty:
                var inner = ReadType(r, depth + 1);
                return new UsmapEnumData(inner, Name(r));
            case EPropertyType.StructProperty:
                return new UsmapStructData(Name(r));
            case EPropertyType.ArrayProperty or EPropertyType.SetProperty or EPropertyType.OptionalProperty:
                return new UsmapArrayData(ReadType(r, depth + 1), t);
            case EPropertyType.MapProperty:
                var key = ReadType(r, depth + 1);
                return new UsmapMapData(key, ReadType(r, depth + 1));
            default:
                if (t > EPropertyType.AnsiStrProperty && t != EPropertyType.Unknown)
                    throw new InvalidDataException($"usmap property type {(byte)t} is unknown");
                return new UsmapPropertyData(t);
        }
    }

    // Optional trailer: CEXT extensions (ENVP applied, others skipped by length). Anything else is ignored.
    void ReadExtensions(BinaryReader r, List<UsmapEnum> enums)
    {
        var s = r.BaseStream;
        if (s.Length - s.Position < 9 || r.ReadUInt32() != CextMagic || r.ReadByte() != 0) return;
        int n = Count(r, 8, "extension");
        for (int i = 0; i < n; i++)
        {
            string id = Encoding.ASCII.GetString(r.ReadBytes(4));
            uint len = r.ReadUInt32();
            if (len > s.Length - s.Position) throw new InvalidDataException($"usmap extension {id} length {len} exceeds the data");
            long end = s.Position + len;
            if (id == "ENVP")
            {
                var body = new BinaryReader(new MemoryStream(r.ReadBytes((int)len), false));
                body.ReadByte();   // extension version
                int count = Count(body, 4, "ENVP enum");
                if (count > enums.Count) throw new InvalidDataException($"usmap ENVP has {count} enums, the file has {enums.Count}");
                for (int e = 0; e < count; e++)
                {
                    int entries = Count(body, 12, "ENVP entry");
                    var values = new Dictionary<long, string>();
                    for (int k = 0; k < entries; k++)
                    {
                        string name = Name(body);
                        values[body.ReadInt64()] = name;
                    }
                    enums[e].Values = values;
                }
            }
            s.Position = end;
        }
    }
}
