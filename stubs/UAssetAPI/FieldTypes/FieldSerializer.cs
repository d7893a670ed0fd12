// This project's replacement for the UAssetAPI library: reading and writing FField records (FORMAT.md §4b).
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.FieldTypes
{
    internal static class FieldSerializer
    {
        const int MaxDepth = 16;

        internal static FProperty Read(AssetBinaryReader r, int depth = 0)
        {
            if (depth > MaxDepth) throw new InvalidDataException($"FField records nested deeper than {MaxDepth} at {r.BaseStream.Position}");
            var type = r.ReadFName();
            string t = type.ToString();
            if (t.EndsWith("Property")) t = t[..^8];
            // Set and Optional records become FArrayProperty, and the delegate, interface and soft
            // kinds become FObjectProperty or FClassProperty in this stub, whereas UAssetAPI
            // builds its own classes for them, such as FSetProperty, FDelegateProperty and
            // FInterfaceProperty.
            FProperty p = t switch
            {
                "Bool" => new FBoolProperty(),
                "Byte" => new FByteProperty(),
                "Enum" => new FEnumProperty(),
                "Struct" => new FStructProperty(),
                "Object" or "SoftObject" or "WeakObject" or "Interface" or "Delegate" or "MulticastDelegate" or "MulticastInlineDelegate" => new FObjectProperty(),
                "Class" or "SoftClass" => new FClassProperty(),
                "Array" or "Set" or "Optional" => new FArrayProperty(),
                "Map" => new FMapProperty(),
                _ => new FGenericProperty(),
            };
            p.SerializedType = type;
            p.Name = r.ReadFName();
            p.Flags = r.ReadUInt32();
            p.ArrayDim = (EArrayDim)r.ReadInt32();
            p.ElementSize = r.ReadInt32();
            p.PropertyFlags = (EPropertyFlags)r.ReadUInt64();
            p.RepIndex = r.ReadUInt16();
            p.RepNotifyFunc = r.ReadFName();
            p.BlueprintReplicationCondition = r.ReadByte();
            switch (p)
            {
                case FBoolProperty b:
                    b.FieldSize = r.ReadByte(); b.ByteOffset = r.ReadByte(); b.ByteMask = r.ReadByte(); b.FieldMask = r.ReadByte();
                    b.NativeBool = Bool8(r); b.Value = Bool8(r);
                    break;
                case FByteProperty b: b.Enum = r.Asset.ReadCheckedIndex(r); break;
                case FEnumProperty e: e.Enum = r.Asset.ReadCheckedIndex(r); e.UnderlyingProp = Read(r, depth + 1); break;
                case FStructProperty s: s.Struct = r.Asset.ReadCheckedIndex(r); break;
                case FClassProperty c: c.PropertyClass = r.Asset.ReadCheckedIndex(r); c.MetaClass = r.Asset.ReadCheckedIndex(r); break;
                case FObjectProperty o: o.PropertyClass = r.Asset.ReadCheckedIndex(r); break;
                case FArrayProperty a: a.Inner = Read(r, depth + 1); break;
                case FMapProperty m: m.KeyProp = Read(r, depth + 1); m.ValueProp = Read(r, depth + 1); break;
            }
            return p;
        }

        static bool Bool8(AssetBinaryReader r)
        {
            byte b = r.ReadByte();
            return b <= 1 ? b == 1 : throw new InvalidDataException($"bool8 {b} at {r.BaseStream.Position - 1}");
        }

        internal static void Write(FProperty p, AssetBinaryWriter w, int depth = 0)
        {
            if (p == null) throw new InvalidDataException("a null FField record cannot be written");
            if (depth > MaxDepth) throw new InvalidDataException($"FField records nested deeper than {MaxDepth}");
            if (p.SerializedType == null || p.Name == null)
                throw new InvalidDataException($"FField record '{p.Name}' has no {(p.Name == null ? "Name" : "SerializedType")}");
            w.Write(p.SerializedType);
            w.Write(p.Name);
            w.Write(p.Flags);
            w.Write((int)p.ArrayDim);
            w.Write(p.ElementSize);
            w.Write((ulong)p.PropertyFlags);
            w.Write(p.RepIndex);
            w.Write(p.RepNotifyFunc ?? FName.FromString(w.Asset, "None"));
            w.Write(p.BlueprintReplicationCondition);
            switch (p)
            {
                case FBoolProperty b:
                    w.Write(b.FieldSize); w.Write(b.ByteOffset); w.Write(b.ByteMask); w.Write(b.FieldMask);
                    w.Write((byte)(b.NativeBool ? 1 : 0)); w.Write((byte)(b.Value ? 1 : 0));
                    break;
                case FByteProperty b: w.Write(b.Enum); break;
                case FEnumProperty e:
                    w.Write(e.Enum);
                    Write(e.UnderlyingProp ?? throw new InvalidDataException($"enum property '{p.Name}' has no underlying property"), w, depth + 1);
                    break;
                case FStructProperty s: w.Write(s.Struct); break;
                case FClassProperty c: w.Write(c.PropertyClass); w.Write(c.MetaClass); break;
                case FObjectProperty o: w.Write(o.PropertyClass); break;
                case FArrayProperty a: Write(a.Inner ?? throw new InvalidDataException($"container property '{p.Name}' has no inner property"), w, depth + 1); break;
                case FMapProperty m:
                    if (m.KeyProp == null || m.ValueProp == null) throw new InvalidDataException($"map property '{p.Name}' lacks its key or value property");
                    Write(m.KeyProp, w, depth + 1); Write(m.ValueProp, w, depth + 1);
                    break;
            }
        }
    }
}
