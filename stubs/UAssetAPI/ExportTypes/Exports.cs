// This project's replacement for the UAssetAPI library: the exports of a package
// (plain objects with unversioned properties, structs and functions with bytecode, raw bytes).
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.ExportTypes
{
    public class Export
    {
        public UAsset Asset;
        public FPackageIndex ClassIndex = new(), SuperIndex = new(), TemplateIndex = new(), OuterIndex = new();
        public FName ObjectName;
        /// <summary>
        /// A plain uint here, where UAssetAPI declares ObjectFlags as EObjectFlags.
        /// </summary>
        public uint ObjectFlags;
        /// Size and offset of the export as read (recomputed on write).
        public long SerialSize, SerialOffset;
        public bool bForcedExport, bNotForClient, bNotForServer, IsInheritedInstance, bNotAlwaysLoadedForEditorGame = true, bIsAsset, GeneratePublicHash;
        public uint PackageFlags;
        public List<FPackageIndex> SerializationBeforeSerializationDependencies = new();
        public List<FPackageIndex> CreateBeforeSerializationDependencies = new();
        public List<FPackageIndex> SerializationBeforeCreateDependencies = new();
        public List<FPackageIndex> CreateBeforeCreateDependencies = new();
        /// Bytes after what the export type parses, up to its SerialSize.
        public byte[] Extras = Array.Empty<byte>();

        /// Copies the export-map entry (not the payload) of another export.
        internal void CopyHeaderFrom(Export h)
        {
            Asset = h.Asset; ClassIndex = h.ClassIndex; SuperIndex = h.SuperIndex; TemplateIndex = h.TemplateIndex; OuterIndex = h.OuterIndex;
            ObjectName = h.ObjectName; ObjectFlags = h.ObjectFlags; SerialSize = h.SerialSize; SerialOffset = h.SerialOffset;
            bForcedExport = h.bForcedExport; bNotForClient = h.bNotForClient; bNotForServer = h.bNotForServer; IsInheritedInstance = h.IsInheritedInstance;
            bNotAlwaysLoadedForEditorGame = h.bNotAlwaysLoadedForEditorGame; bIsAsset = h.bIsAsset; GeneratePublicHash = h.GeneratePublicHash;
            PackageFlags = h.PackageFlags;
            SerializationBeforeSerializationDependencies = h.SerializationBeforeSerializationDependencies;
            CreateBeforeSerializationDependencies = h.CreateBeforeSerializationDependencies;
            SerializationBeforeCreateDependencies = h.SerializationBeforeCreateDependencies;
            CreateBeforeCreateDependencies = h.CreateBeforeCreateDependencies;
        }
    }

    /// An export left unparsed: all its serial bytes.
    public class RawExport : Export
    {
        public byte[] Data = Array.Empty<byte>();
    }

    /// An object: its unversioned property block, the object-GUID flag, then Extras.
    public class NormalExport : Export
    {
        public List<PropertyData> Data = new();
        public Guid? ObjectGuid;
    }

    public class StructExport : NormalExport
    {
        public FPackageIndex SuperStruct = new();
        public FPackageIndex[] Children = Array.Empty<FPackageIndex>();
        public FProperty[] LoadedProperties = Array.Empty<FProperty>();
        public KismetExpression[] ScriptBytecode = Array.Empty<KismetExpression>();
        /// In-memory (VM) size of the bytecode.
        public int ScriptBytecodeSize;
    }

    /// A UFunction; Extras defaults to the 8 zero bytes every sample function ends with (FORMAT.md §4b.7).
    public class FunctionExport : StructExport
    {
        public EFunctionFlags FunctionFlags;
        public FunctionExport() { Extras = new byte[8]; }
    }
}
