// This project's replacement for the UAssetAPI library: binary reader and writer that know
// their package (names, package indices, strings of the cooked layout, all little-endian).
using System.Text;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI
{
    public class AssetBinaryReader : BinaryReader
    {
        public UAsset Asset;
        public AssetBinaryReader(Stream stream, UAsset asset) : base(stream, Encoding.UTF8, true) { Asset = asset; }

        public FString ReadFString()
        {
            int n = ReadInt32();
            if (n == 0) return null;
            if (n > 0)
            {
                if (n > 1 << 20) throw new InvalidDataException($"string length {n} at {BaseStream.Position - 4}");
                var b = ReadBytes(n);
                if (b.Length != n || b[^1] != 0) throw new InvalidDataException($"bad string at {BaseStream.Position - n - 4}");
                return new FString(Encoding.ASCII.GetString(b, 0, n - 1), Encoding.ASCII);
            }
            if (n < -(1 << 20)) throw new InvalidDataException($"string length {n} at {BaseStream.Position - 4}");
            var u = ReadBytes(-n * 2);
            if (u.Length != -n * 2) throw new InvalidDataException("string past the end of the data");
            return new FString(Encoding.Unicode.GetString(u, 0, u.Length - 2), Encoding.Unicode);
        }

        public FName ReadFName()
        {
            int index = ReadInt32(), number = ReadInt32();
            var names = Asset.GetNameMapIndexList();
            if (index < 0 || index >= names.Count || number < 0)
                throw new InvalidDataException($"name ({index}, {number}) outside the name map of {names.Count} at {BaseStream.Position - 8}");
            return new FName(Asset, names[index], number);
        }

        public FPackageIndex ReadPackageIndex() => new(ReadInt32());
    }

    public class AssetBinaryWriter : BinaryWriter
    {
        public UAsset Asset;
        public AssetBinaryWriter(Stream stream, UAsset asset) : base(stream, Encoding.UTF8, true) { Asset = asset; }
        public AssetBinaryWriter(Stream stream, Encoding encoding, bool leaveOpen, UAsset asset) : base(stream, encoding, leaveOpen) { Asset = asset; }

        /// Writes the string; returns the bytes written.
        public int Write(FString s)
        {
            // A string with any character at or above 0x80 is written as UTF-16 here even when its
            // Encoding is ASCII; UAssetAPI writes it in the FString's own Encoding.
            if (s?.Value == null) { Write(0); return 4; }
            if (s.Value.All(c => c < 0x80) && s.Encoding != Encoding.Unicode)
            {
                Write(s.Value.Length + 1);
                Write(Encoding.ASCII.GetBytes(s.Value));
                Write((byte)0);
                return 4 + s.Value.Length + 1;
            }
            Write(-(s.Value.Length + 1));
            Write(Encoding.Unicode.GetBytes(s.Value));
            Write((short)0);
            return 4 + 2 * (s.Value.Length + 1);
        }

        /// Writes the name as its name-map index and Number; the name must be in the map.
        public void Write(FName name)
        {
            Write(Asset.SearchNameReference(name.Value));
            Write(name.Number);
        }

        public void Write(FPackageIndex index) => Write(index?.Index ?? 0);
    }
}
