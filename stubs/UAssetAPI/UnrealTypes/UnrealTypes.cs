// This project's replacement for the UAssetAPI library: the small value types of a cooked
// package (names, strings, package indices, vectors, field paths, data resources, flags).
using System.Text;

namespace UAssetAPI.UnrealTypes
{
    public enum EngineVersion { UNKNOWN = 0, VER_UE4_27 = 37, VER_UE5_2 = 43 }

    [Flags]
    public enum EFunctionFlags : uint
    {
        FUNC_None = 0, FUNC_Net = 0x40, FUNC_HasOutParms = 0x400000, FUNC_HasDefaults = 0x800000,
        FUNC_BlueprintEvent = 0x8000000,
    }

    [Flags]
    public enum EPropertyFlags : ulong { CPF_None = 0 }

    public enum EArrayDim { NotAnArray = 0, TArray = 1 }

    /// A string of the package: ASCII (8-bit) or UTF-16 when any char is past 0x7F.
    public class FString
    {
        public string Value;
        public Encoding Encoding;
        public FString(string value, Encoding encoding = null)
        {
            Value = value;
            Encoding = encoding ?? (value != null && value.Any(c => c >= 0x80) ? Encoding.Unicode : Encoding.ASCII);
        }
        public override string ToString() => Value;
        public override bool Equals(object obj) => obj is FString s && s.Value == Value;
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    /// A name: an entry of the package's name map and a Number (0 = no suffix, N = "_{N-1}").
    public class FName
    {
        public FString Value;
        public int Number;
        public readonly UAsset Asset;
        public readonly bool IsDummy;

        public FName(UAsset asset, string value, int number = 0, bool dummy = false)
        {
            Asset = asset; Value = new FString(value); Number = number; IsDummy = dummy;
        }

        /// A name that shares the name map's entry, so renaming the entry renames it too.
        public FName(UAsset asset, FString entry, int number) { Asset = asset; Value = entry; Number = number; }

        /// Splits "Name_N" into ("Name", N+1) as the engine does and adds the name to the map.
        public static FName FromString(UAsset asset, string text)
        {
            if (text == null) return null;
            var (value, number) = Split(text);
            return asset == null ? new FName(null, value, number)
                : new FName(asset, asset.GetNameReference(asset.AddNameReference(new FString(value))), number);
        }

        /// A name written by its string, without an entry of its own in the name map.
        public static FName DefineDummy(UAsset asset, string text) => new FName(asset, text, 0, true);

        internal static (string, int) Split(string text)
        {
            int u = text.LastIndexOf('_');
            if (u < 0 || u == text.Length - 1) return (text, 0);
            var digits = text[(u + 1)..];
            if (!digits.All(char.IsAsciiDigit) || digits.Length > 9 || (digits.Length > 1 && digits[0] == '0')) return (text, 0);
            return (text[..u], int.Parse(digits) + 1);
        }

        public override string ToString() => Number == 0 ? Value.Value : $"{Value.Value}_{Number - 1}";
        public override bool Equals(object obj) => obj is FName n && n.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    /// 0 null, &gt;0 export (v-1), &lt;0 import (-v-1).
    public class FPackageIndex
    {
        public int Index;
        public FPackageIndex(int index = 0) { Index = index; }
        public static FPackageIndex FromImport(int import) => new(-import - 1);
        public static FPackageIndex FromExport(int export) => new(export + 1);
        public bool IsImport() => Index < 0;
        public bool IsExport() => Index > 0;
        public bool IsNull() => Index == 0;
        public Import ToImport(UAsset asset) => IsImport() ? asset.Imports[-Index - 1] : throw new InvalidOperationException($"package index {Index} is not an import");
        public ExportTypes.Export ToExport(UAsset asset) => IsExport() ? asset.Exports[Index - 1] : throw new InvalidOperationException($"package index {Index} is not an export");
        public override bool Equals(object obj) => obj is FPackageIndex p && p.Index == Index;
        public override int GetHashCode() => Index;
        public static bool operator ==(FPackageIndex a, FPackageIndex b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(FPackageIndex a, FPackageIndex b) => !(a == b);
        public override string ToString() => Index.ToString();
    }

    public struct FVector
    {
        public double X, Y, Z;
        public FVector(double x, double y, double z) { X = x; Y = y; Z = z; }
    }

    public struct FVector2f
    {
        public float X, Y;
        public FVector2f(float x, float y) { X = x; Y = y; }
    }

    public struct FRotator
    {
        public double Pitch, Yaw, Roll;
        public FRotator(double pitch, double yaw, double roll) { Pitch = pitch; Yaw = yaw; Roll = roll; }
    }

    /// A property path (usually one name) and the class, struct or function that declares it.
    public class FFieldPath
    {
        public FName[] Path = Array.Empty<FName>();
        public FPackageIndex ResolvedOwner = new(0);
        public FFieldPath() { }
        public FFieldPath(FName[] path, FPackageIndex owner) { Path = path; ResolvedOwner = owner; }
    }

    /// One entry of the data-resource table; SerialOffset counts from its export's first byte.
    public struct FObjectDataResource
    {
        public uint Flags;
        public byte CookedIndex;
        public long SerialOffset, DuplicateSerialOffset, SerialSize, RawSize;
        public FPackageIndex OuterIndex;
        public uint LegacyBulkDataFlags;
    }
}
