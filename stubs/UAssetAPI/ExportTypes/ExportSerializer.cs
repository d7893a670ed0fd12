// This project's replacement for the UAssetAPI library: reading and writing export payloads (FORMAT.md §4).
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

namespace UAssetAPI.ExportTypes
{
    internal static class ExportSerializer
    {
        const uint ClassDefaultObject = 0x10;

        /// The class name of an export: its class import's (or class export's) ObjectName.
        internal static string ClassName(UAsset asset, FPackageIndex cls) =>
            cls == null || cls.IsNull() ? null
            : cls.IsImport() ? cls.ToImport(asset).ObjectName?.ToString() : cls.ToExport(asset).ObjectName?.ToString();

        /// Parses the payload by class ("Function" or a plain object); a RawExport when skipped or unparsable.
        internal static Export Read(UAsset asset, Export header, byte[] data)
        {
            Export e;
            if (asset.CustomSerializationFlags.HasFlag(CustomSerializationFlags.SkipParsingExports)) e = new RawExport { Data = data };
            else
            {
                try { e = Parse(asset, header, data); }
                catch (Exception) { e = new RawExport { Data = data }; }
            }
            e.CopyHeaderFrom(header);
            return e;
        }

        static Export Parse(UAsset asset, Export header, byte[] data)
        {
            var r = new AssetBinaryReader(new MemoryStream(data, false), asset);
            string cls = ClassName(asset, header.ClassIndex) ?? throw new InvalidDataException($"export '{header.ObjectName}' has no class");
            if (cls == "Function")
            {
                var f = new FunctionExport();
                f.Data = ReadFunctionBlock(r);
                f.ObjectGuid = ReadGuid(r);
                f.SuperStruct = asset.ReadCheckedIndex(r);
                int children = UAsset.ReadCount(r, "children");
                f.Children = new FPackageIndex[children];
                for (int i = 0; i < children; i++) f.Children[i] = asset.ReadCheckedIndex(r);
                int props = UAsset.ReadCount(r, "child properties");
                f.LoadedProperties = new FProperty[props];
                for (int i = 0; i < props; i++) f.LoadedProperties[i] = FieldSerializer.Read(r);
                f.ScriptBytecodeSize = r.ReadInt32();
                int serializedSize = r.ReadInt32();
                long start = r.BaseStream.Position;
                f.ScriptBytecode = ExpressionSerializer.ReadBytecode(r, serializedSize);
                if (r.BaseStream.Position != start + serializedSize) throw new InvalidDataException("bytecode did not fill its serialized size");
                f.FunctionFlags = (EFunctionFlags)r.ReadUInt32();
                f.Extras = Rest(r, data);
                return f;
            }
            var n = new NormalExport();
            n.Data = UnversionedSerializer.Read(r, cls);
            if ((header.ObjectFlags & ClassDefaultObject) == 0) n.ObjectGuid = ReadGuid(r);
            n.Extras = Rest(r, data);
            return n;
        }

        // A function's property block is normally empty (00 01): read that without mappings.
        static List<PropertyData> ReadFunctionBlock(AssetBinaryReader r)
        {
            long at = r.BaseStream.Position;
            ushort fragment = r.ReadUInt16();
            if ((fragment & 0x100) != 0 && fragment >> 9 == 0) return new List<PropertyData>();
            r.BaseStream.Position = at;
            return UnversionedSerializer.Read(r, "Function");
        }

        static Guid? ReadGuid(AssetBinaryReader r)
        {
            int flag = r.ReadInt32();
            if (flag == 0) return null;
            if (flag != 1) throw new InvalidDataException($"object GUID flag {flag} at {r.BaseStream.Position - 4}");
            var b = r.ReadBytes(16);
            return b.Length == 16 ? new Guid(b) : throw new EndOfStreamException();
        }

        static byte[] Rest(AssetBinaryReader r, byte[] data) => data[(int)r.BaseStream.Position..];

        /// Writes the payload of an export; recomputes a function's ScriptBytecodeSize.
        internal static void Write(UAsset asset, Export e, AssetBinaryWriter w)
        {
            if (e is RawExport raw) { w.Write(raw.Data ?? Array.Empty<byte>()); return; }
            if (e is NormalExport n)
            {
                if (e is StructExport s)
                {
                    if (n.Data == null || n.Data.Count == 0) w.Write((ushort)0x100);
                    else UnversionedSerializer.Write(w, n.Data, ClassName(asset, e.ClassIndex) ?? "Function");
                    WriteGuid(w, n.ObjectGuid);
                    w.Write(s.SuperStruct);
                    var children = s.Children ?? Array.Empty<FPackageIndex>();
                    w.Write(children.Length);
                    foreach (var c in children) w.Write(c);
                    var props = s.LoadedProperties ?? Array.Empty<FProperty>();
                    w.Write(props.Length);
                    foreach (var p in props) FieldSerializer.Write(p, w);
                    var code = new MemoryStream();
                    var cw = new AssetBinaryWriter(code, asset);
                    int vm = 0;
                    foreach (var x in s.ScriptBytecode ?? Array.Empty<KismetExpression>()) vm += ExpressionSerializer.WriteExpression(x, cw);
                    cw.Flush();
                    s.ScriptBytecodeSize = vm;
                    w.Write(vm);
                    w.Write((int)code.Length);
                    w.Write(code.ToArray());
                    if (e is FunctionExport f) w.Write((uint)f.FunctionFlags);
                }
                else
                {
                    string cls = ClassName(asset, e.ClassIndex) ?? throw new InvalidDataException($"export '{e.ObjectName}' has no class");
                    UnversionedSerializer.Write(w, n.Data ?? new List<PropertyData>(), cls);
                    if ((e.ObjectFlags & ClassDefaultObject) == 0) WriteGuid(w, n.ObjectGuid);
                }
            }
            w.Write(e.Extras ?? Array.Empty<byte>());
        }

        static void WriteGuid(AssetBinaryWriter w, Guid? guid)
        {
            w.Write(guid.HasValue ? 1 : 0);
            if (guid.HasValue) w.Write(guid.Value.ToByteArray());
        }
    }
}
