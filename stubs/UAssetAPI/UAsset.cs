// This project's replacement for the UAssetAPI library: a cooked, unversioned UE 5.2 package
// (.uasset + .uexp): summary, name map, imports, exports, depends, preload dependencies and
// data resources, read from disk and written back with offsets and sizes recomputed.
using UAssetAPI.CustomVersions;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

namespace UAssetAPI
{
    [Flags]
    public enum CustomSerializationFlags { None = 0, SkipParsingExports = 1 }

    public class Import
    {
        public FName ClassPackage, ClassName, ObjectName;
        public FPackageIndex OuterIndex;
        public bool bImportOptional;

        public Import(FName classPackage, FName className, FPackageIndex outerIndex, FName objectName, bool importOptional)
        {
            ClassPackage = classPackage; ClassName = className; OuterIndex = outerIndex; ObjectName = objectName; bImportOptional = importOptional;
        }

        public Import(string classPackage, string className, FPackageIndex outerIndex, string objectName, bool importOptional, UAsset asset)
            : this(FName.FromString(asset, classPackage), FName.FromString(asset, className), outerIndex, FName.FromString(asset, objectName), importOptional) { }
    }

    public partial class UAsset
    {
        public Usmap Mappings;
        public EngineVersion EngineVersion;
        public CustomSerializationFlags CustomSerializationFlags;
        public string FilePath;

        public List<Import> Imports = new();
        public List<Export> Exports = new();
        public List<FObjectDataResource> DataResources = new();
        public List<CustomVersion> CustomVersionContainer = new();
        /// The bytes after the last export up to (not including) the trailing tag.
        public byte[] BulkData = Array.Empty<byte>();
        public FString FolderName;
        public uint PackageFlags = 0x80002200;
        public Guid PackageGuid;
        public uint PackageSource;

        /// An empty package for these mappings: no names, imports or exports yet.
        public UAsset(Usmap mappings, EngineVersion engineVersion = EngineVersion.VER_UE4_27)
        {
            Mappings = mappings; EngineVersion = engineVersion;
        }

        public UAsset(string path, EngineVersion engineVersion, Usmap mappings)
            : this(path, engineVersion, mappings, CustomSerializationFlags.None) { }

        public UAsset(string path, EngineVersion engineVersion, Usmap mappings, CustomSerializationFlags flags)
        {
            FilePath = path; EngineVersion = engineVersion; Mappings = mappings; CustomSerializationFlags = flags;
            Read(File.ReadAllBytes(path), File.ReadAllBytes(Path.ChangeExtension(path, ".uexp")));
        }

        // ---- name map ----
        private readonly List<FString> nameMap = new();
        private readonly Dictionary<string, int> nameIndex = new(StringComparer.Ordinal);

        public IReadOnlyList<FString> GetNameMapIndexList() => nameMap;
        public FString GetNameReference(int index) => nameMap[index];

        public void SetNameReference(int index, FString value)
        {
            if (nameIndex.TryGetValue(nameMap[index].Value, out var i) && i == index) nameIndex.Remove(nameMap[index].Value);
            nameMap[index].Value = value.Value;         // in place: the FNames that share the entry follow it
            nameMap[index].Encoding = value.Encoding;
            nameIndex.TryAdd(value.Value, index);
        }

        public int SearchNameReference(FString value) =>
            value?.Value != null && nameIndex.TryGetValue(value.Value, out var i) ? i
            : throw new KeyNotFoundException($"name '{value?.Value}' is not in the name map");

        public bool ContainsNameReference(FString value) => value?.Value != null && nameIndex.ContainsKey(value.Value);

        /// Adds the name when absent; returns its index.
        public int AddNameReference(FString value)
        {
            if (string.IsNullOrEmpty(value?.Value)) throw new ArgumentException("empty names are invalid");
            if (nameIndex.TryGetValue(value.Value, out var i)) return i;
            nameMap.Add(value);
            nameIndex[value.Value] = nameMap.Count - 1;
            namesAdded = true;
            return nameMap.Count - 1;
        }

        private bool namesAdded;
    }
}
