// Test fixtures for the SS6, texture, choice-sequence and Atom-bank jobs: a small .usmap (the Ss6Project
// structs and enums, Texture2D, SoundAtomCueSheet) and donor packages written through stubs/UAssetAPI.
#nullable enable
using System.Buffers.Binary;
using System.Text;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
using U = CalvavioDt.Tests.UsmapFile;

namespace CalvavioDt.Tests;

/// <summary>
/// Builds the mapping file and the donor packages that the tests load. Each public builder makes a
/// new UAsset against the usmap, adds imports and one or more exports, attaches raw extras after
/// the property data where needed, and writes the package under the given directory.
/// </summary>
public static class Ss6Fixtures
{
    /// <summary>
    /// These paths become each donor's FolderName and its first name-map entry in NewAsset.
    /// </summary>
    public const string Ss6Package = "/Game/Effect/Ss6Donor", TexturePackage = "/Game/Test/T_Donor",
        FreeTalkPackage = "/Game/Sequencer/Event/FreeTalk/SEQ_CcommonFreeTalk", CueSheetPackage = "/Game/Sound/CueSheet_Test";
    /// The donor texture: 2x2 PF_B8G8R8A8; its extras are head (HeadSize bytes), payload, tail (w, h, depth, 28-byte terminator).
    const int HeadSize = 88;

    /// <summary>
    /// Enum types are byte-backed in this schema.
    /// </summary>
    static U.Ty E(string name) => U.Enum(U.Byte, name);
    static U.Ty Arr(string structName) => U.Array(U.Struct(structName));
    static readonly U.Ty Vec2 = U.Struct("Vector2f");

    /// Writes dir/ss6.usmap; returns its path.
    public static string Usmap(string dir)
    {
        Directory.CreateDirectory(dir);
        string path = Path.Combine(dir, "ss6.usmap");
        // Each Struct entry lists its members in order, with no super struct. The donor property
        // lists below follow the same order. Texture2D's members are the four properties the
        // texture export carries, and SoundAtomCueSheet has none because no properties are set on
        // the cue sheet export.
        new U()
            .Enum("SsAttributeKind", "Cell", "Posx", "Posy", "Posz", "Rotx", "Roty", "Rotz", "Sclx", "Scly", "Alpha", "Prio", "Hide",
                "PartsColor", "Uvtx", "Uvty", "Uvrz", "Uvsx", "Uvsy", "Imgfliph", "Imgflipv", "Deform", "Instance")
            .Enum("SsInterpolationType", "None", "Linear", "Hermite", "Bezier", "Acceleration", "Deceleration", "EaseIn", "EaseOut", "EaseInOut")
            .Enum("SsValueType", "Unkown", "StringType", "IntType", "FloatType", "BooleanType", "HashType", "ArrayType", "Point2Type", "ColorType")
            .Enum("SsPartType", "Null", "Normal", "Instance", "Mesh").Enum("SsBlendType", "Mix", "Mul", "Add", "Sub")
            .Enum("SsInheritType", "Parent", "Self").Enum("SsPartsSortMode", "Priority", "Z")
            .Enum("SsTexWrapMode", "Clamp", "Repeat", "Mirror").Enum("SsTexFilterMode", "Nearest", "Linear")
            .Enum("TextureAddress", "TA_Wrap", "TA_Clamp", "TA_Mirror").Enum("TextureCompressionSettings", "TC_Default", "TC_EditorIcon")
            .Struct("Ss6Project", null, ("Settings", U.Struct("SsProjectSetting")), ("CellmapNames", U.Array(U.Name)),
                ("AnimepackNames", U.Array(U.Name)), ("CellmapList", Arr("SsCellMap")), ("AnimeList", Arr("SsAnimePack")))
            .Struct("SsProjectSetting", null, ("WrapMode", E("SsTexWrapMode")), ("FilterMode", E("SsTexFilterMode")))
            .Struct("SsCellMap", null, ("CellMapName", U.Name), ("ImagePath", U.Str), ("Texture", U.Object), ("PixelSize", Vec2),
                ("OverrideTexSettings", U.Bool), ("WrapMode", E("SsTexWrapMode")), ("FilterMode", E("SsTexFilterMode")), ("Cells", Arr("SsCell")))
            .Struct("SsCell", null, ("CellName", U.Name), ("Pos", Vec2), ("Size", Vec2), ("Pivot", Vec2), ("Rotated", U.Bool),
                ("IsMesh", U.Bool), ("MeshPointList", U.Array(Vec2)), ("MeshTriList", Arr("SsTriangle")))
            .Struct("SsTriangle", null, ("IdxPo1", U.Int), ("IdxPo2", U.Int), ("IdxPo3", U.Int))
            .Struct("SsAnimePack", null, ("AnimePackName", U.Name), ("CellmapNames", U.Array(U.Name)), ("Model", U.Struct("SsModel")),
                ("AnimeList", Arr("SsAnimation")))
            .Struct("SsModel", null, ("PartList", Arr("SsPart")), ("MeshList", Arr("SsMeshBind")))
            .Struct("SsPart", null, ("PartName", U.Name), ("ArrayIndex", U.Int), ("ParentIndex", U.Int), ("Type", E("SsPartType")),
                ("AlphaBlendType", E("SsBlendType")), ("InheritType", E("SsInheritType")), ("RefAnimePack", U.Name), ("RefAnime", U.Name))
            .Struct("SsMeshBind", null, ("MeshName", U.Str), ("MeshVerticesBindArray", Arr("SsMeshBindInfo")))
            .Struct("SsMeshBindInfo", null, ("BindBoneNum", U.Int))
            .Struct("SsAnimation", null, ("AnimationName", U.Name), ("IsSetup", U.Bool), ("Settings", U.Struct("SsAnimationSettings")),
                ("Labels", Arr("SsLabel")), ("PartAnimes", Arr("SsPartAnime")))
            .Struct("SsAnimationSettings", null, ("Fps", U.Int), ("FrameCount", U.Int), ("StartFrame", U.Int), ("EndFrame", U.Int),
                ("SortMode", E("SsPartsSortMode")), ("CanvasSize", Vec2), ("Pivot", Vec2))
            .Struct("SsLabel", null, ("LabelName", U.Name), ("Time", U.Int))
            .Struct("SsPartAnime", null, ("PartName", U.Name), ("Attributes", Arr("SsAttribute")))
            .Struct("SsAttribute", null, ("Tag", E("SsAttributeKind")), ("Key", Arr("SsKeyframe")))
            .Struct("SsKeyframe", null, ("Time", U.Int), ("IpType", E("SsInterpolationType")), ("Curve", U.Struct("SsCurve")), ("Value", U.Struct("SsValue")))
            .Struct("SsCurve", null, ("StartTime", U.Float), ("StartValue", U.Float), ("EndTime", U.Float), ("EndValue", U.Float),
                ("StartKeyTime", U.Float), ("EndKeyTime", U.Float), ("SyncStartEnd", U.Bool))
            .Struct("SsValue", null, ("Type", E("SsValueType")), ("Int_temp", U.Int), ("Float_temp", U.Float), ("Bool_temp", U.Bool))
            .Struct("Texture2D", null, ("ImportedSize", U.Struct("IntPoint")), ("AddressX", E("TextureAddress")),
                ("AddressY", E("TextureAddress")), ("CompressionSettings", E("TextureCompressionSettings")))
            .Struct("SoundAtomCueSheet", null)
            .Save(path);
        return path;
    }

    static UAsset NewAsset(string usmap, string package)
    {
        // The Usmap passed in is the schema that properties are serialized against, and FolderName
        // carries the package path.
        var a = new UAsset(new Usmap(usmap), EngineVersion.VER_UE4_27) { FolderName = new FString(package) };
        // The package path enters the name map before anything else is added.
        a.AddNameReference(new FString(package));
        return a;
    }

    static FPackageIndex Import(UAsset a, string classPackage, string cls, FPackageIndex outer, string name)
    {
        // Imports are appended in call order, so an outer must exist before the import that names
        // it; Class ensures this by building the package import first.
        a.Imports.Add(new Import(classPackage, cls, outer, name, false, a));
        // FromImport turns the list position into a package index; the import just added is the
        // last one in the list.
        return FPackageIndex.FromImport(a.Imports.Count - 1);
    }

    /// A class import under a package import.
    static FPackageIndex Class(UAsset a, string package, string cls) =>
        Import(a, "/Script/CoreUObject", "Class", Import(a, "/Script/CoreUObject", "Package", new FPackageIndex(), package), cls);

    static NormalExport Asset(UAsset a, FPackageIndex cls, string name)
    {
        var e = new NormalExport { Asset = a, ClassIndex = cls, ObjectName = FName.FromString(a, name), ObjectFlags = 3, bIsAsset = true };
        a.Exports.Add(e);
        return e;
    }

    // ---- property trees (property names are written by index, never by name) ----
    static UAsset A = null!;
    /// <summary>
    /// Every helper resolves names against A, so each public builder assigns A before building its
    /// tree; a tree built while A holds another asset would use that other asset.
    /// </summary>
    static FName D(string s) => FName.DefineDummy(A, s);
    /// <summary>
    /// The property name is a dummy, following the rule of this section, but the name value goes
    /// through FromString against the asset.
    /// </summary>
    static PropertyData N(string p, string v) => new NamePropertyData(D(p)) { Value = FName.FromString(A, v) };
    static PropertyData I(string p, int v) => new IntPropertyData(D(p)) { Value = v };
    static PropertyData F(string p, float v) => new FloatPropertyData(D(p)) { Value = v };
    static PropertyData B(string p, bool v) => new BoolPropertyData(D(p)) { Value = v };
    static PropertyData En(string p, string type, string v) => new EnumPropertyData(D(p)) { EnumType = D(type), Value = D(v) };
    /// <summary>
    /// A Vector2f struct holds a single Vector2fPropertyData with the same property name, which
    /// carries the x and y pair.
    /// </summary>
    static PropertyData V2(string p, float x, float y) =>
        new StructPropertyData(D(p), D("Vector2f")) { Value = { new Vector2fPropertyData(D(p)) { Value = new(x, y) } } };
    /// <summary>
    /// Array elements are built with S or N under the dummy names "0", "1" and so on.
    /// </summary>
    static StructPropertyData S(string p, string type, params PropertyData[] v) => new(D(p), D(type)) { Value = v.ToList() };
    static PropertyData L(string p, params PropertyData[] v) => new ArrayPropertyData(D(p)) { Value = v };

    /// <summary>
    /// Every keyframe sits at time 0 with an all-zero curve; only the interpolation, the value type
    /// and the two temp fields differ, and the key payloads themselves go into the extras written
    /// by Ss6Project.
    /// </summary>
    static PropertyData Key(string ip, string type, int intTemp, bool boolTemp) => S("0", "SsKeyframe", I("Time", 0), En("IpType", "SsInterpolationType", ip),
        S("Curve", "SsCurve", F("StartTime", 0), F("StartValue", 0), F("EndTime", 0), F("EndValue", 0), F("StartKeyTime", 0), F("EndKeyTime", 0),
            B("SyncStartEnd", false)),
        S("Value", "SsValue", En("Type", "SsValueType", type), I("Int_temp", intTemp), F("Float_temp", 0), B("Bool_temp", boolTemp)));

    /// Writes the Ss6Project donor dir/Ss6Donor.uasset: one cellmap with cell c0, one pack with part root and one
    /// animation keying Cell (a hash key) and Posx (a float key, 1.5); returns its path.
    public static string Ss6Project(string dir, string usmap, byte[]? extraTail = null)
    {
        // A is set first because the tree below is built through the shared helpers.
        var a = A = NewAsset(usmap, Ss6Package);
        // The texture import hangs under its own package import, and the cellmap's Texture object
        // property points at it.
        var texture = Import(a, "/Script/Engine", "Texture2D", Import(a, "/Script/CoreUObject", "Package", new FPackageIndex(), "/Game/Effect/fx_donor"), "fx_donor");
        var e = Asset(a, Class(a, "/Script/SpriteStudio6", "Ss6Project"), "Ss6Donor");
        e.Data = new List<PropertyData>
        {
            S("Settings", "SsProjectSetting", En("WrapMode", "SsTexWrapMode", "Clamp"), En("FilterMode", "SsTexFilterMode", "Linear")),
            L("CellmapNames", N("0", "donor.ssce")),
            L("AnimepackNames", N("0", "donor.ssae")),
            L("CellmapList", S("0", "SsCellMap", N("CellMapName", "donor"), new StrPropertyData(D("ImagePath")) { Value = new("donor.png") },
                new ObjectPropertyData(D("Texture")) { Value = texture }, V2("PixelSize", 64, 64), B("OverrideTexSettings", true),
                En("WrapMode", "SsTexWrapMode", "Clamp"), En("FilterMode", "SsTexFilterMode", "Linear"),
                L("Cells", S("0", "SsCell", N("CellName", "c0"), V2("Pos", 0, 0), V2("Size", 16, 16), V2("Pivot", 0, 0),
                    B("Rotated", false), B("IsMesh", false), L("MeshPointList"), L("MeshTriList"))))),
            L("AnimeList", S("0", "SsAnimePack", N("AnimePackName", "donor"), L("CellmapNames", N("0", "donor.ssce")),
                S("Model", "SsModel", L("PartList", S("0", "SsPart", N("PartName", "root"), I("ArrayIndex", 0), I("ParentIndex", -1),
                    En("Type", "SsPartType", "Null"), En("AlphaBlendType", "SsBlendType", "Mix"), En("InheritType", "SsInheritType", "Self"),
                    new NamePropertyData(D("RefAnimePack")), new NamePropertyData(D("RefAnime")))), L("MeshList")),
                L("AnimeList", S("0", "SsAnimation", N("AnimationName", "anim"), B("IsSetup", false),
                    S("Settings", "SsAnimationSettings", I("Fps", 60), I("FrameCount", 10), I("StartFrame", 0), I("EndFrame", 9),
                        En("SortMode", "SsPartsSortMode", "Priority"), V2("CanvasSize", 64, 64), V2("Pivot", 0, 0)),
                    L("Labels"),
                    L("PartAnimes", S("0", "SsPartAnime", N("PartName", "root"), L("Attributes",
                        S("0", "SsAttribute", En("Tag", "SsAttributeKind", "Cell"), L("Key", Key("None", "HashType", 0, false))),
                        S("1", "SsAttribute", En("Tag", "SsAttributeKind", "Posx"), L("Key", Key("Linear", "FloatType", 1, true)))))))))),
        };
        // The key payloads in key order: the Cell hash {mapId: 0, name: "c0"}, then the float 1.5.
        var tail = new BinaryWriter(new MemoryStream());
        tail.Write(2);
        // AddNameReference returns the name-map index, written as an Int32 followed by an Int32 0;
        // both names are added here, before a.Write serializes the name map.
        tail.Write(a.AddNameReference(new FString("mapId"))); tail.Write(0);
        tail.Write(new byte[] { 0x80, 0x09, 0x0E, 2 }); tail.Write(0);
        tail.Write(a.AddNameReference(new FString("name"))); tail.Write(0);
        // The string's length prefix is 3, counting its two characters and the NUL written after
        // them.
        tail.Write(new byte[] { 0x80, 0x09, 0x0E, 1 }); tail.Write(3); tail.Write(Encoding.ASCII.GetBytes("c0\0"));
        // A 4-byte float holding the Posx key value.
        tail.Write(1.5f);
        // Tests can append bytes after the key payloads through extraTail; null appends nothing.
        tail.Write(extraTail ?? Array.Empty<byte>());
        // The writer's stream is a MemoryStream, so its bytes become the export's extras.
        e.Extras = ((MemoryStream)tail.BaseStream).ToArray();
        string path = Path.Combine(dir, "Ss6Donor.uasset");
        a.Write(path);
        return path;
    }

    /// Writes the single-mip Texture2D donor dir/T_Donor.uasset (2x2 PF_B8G8R8A8, AddressX/Y TA_Clamp); returns its path.
    public static string Texture(string dir, string usmap)
    {
        var a = A = NewAsset(usmap, TexturePackage);
        var e = Asset(a, Class(a, "/Script/Engine", "Texture2D"), "T_Donor");
        e.Data = new List<PropertyData>
        {
            new StructPropertyData(D("ImportedSize"), D("IntPoint")) { Value = { new IntPointPropertyData(D("ImportedSize")) { Value = [2, 2] } } },
            En("AddressX", "TextureAddress", "TA_Clamp"), En("AddressY", "TextureAddress", "TA_Clamp"),
            En("CompressionSettings", "TextureCompressionSettings", "TC_Default"),
        };
        const string format = "PF_B8G8R8A8";
        var head = new byte[HeadSize];
        // The extras total 88 + 16 + 12 + 28 = 144 bytes: the head, a 16-byte payload (2 x 2
        // pixels at 4 bytes each for B8G8R8A8), the tail's three Int32s, and a 28-byte terminator
        // left as zeros.
        var extras = new byte[HeadSize + 16 + 12 + 28];
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(8), 1);                                        // cooked
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(12), a.AddNameReference(new FString(format)));  // pixel format FName
        // With 144 bytes of extras, this stores 144 - 28 = 116, where the terminator begins.
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(20), extras.Length - 28);                      // skip offset
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(44), 2);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(48), 2);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(52), 1);                                       // one slice, no optional data
        // The inline format string has a length prefix of 12, its 11 characters plus a NUL; the
        // NUL at byte 71 is already zero from the array allocation.
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(56), format.Length + 1);
        Encoding.ASCII.GetBytes(format).CopyTo(head, 60);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(76), 1);                                       // one mip, cooked
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(80), 1);
        head.CopyTo(extras, 0);
        // The payload bytes run 0, 16, ..., 240, so each one is distinct and fits in a byte
        // without wrapping.
        for (int i = 0; i < 16; i++) extras[HeadSize + i] = (byte)(i * 16);
        // Writes 2, 2 and 1 right after the payload, at offsets 104, 108 and 112 of the extras.
        foreach (var (at, v) in new[] { (0, 2), (4, 2), (8, 1) }) BinaryPrimitives.WriteInt32LittleEndian(extras.AsSpan(HeadSize + 16 + at), v);
        e.Extras = extras;
        // The sizes match the 16-byte payload, and the resource belongs to the first export;
        // SerialOffset stays unset until WriteWithResource sets it.
        a.DataResources.Add(new FObjectDataResource { Flags = 1, DuplicateSerialOffset = -1, SerialSize = 16, RawSize = 16, OuterIndex = FPackageIndex.FromExport(0) });
        // The payload starts at HeadSize within the extras.
        return WriteWithResource(a, e, Path.Combine(dir, "T_Donor.uasset"), HeadSize);
    }

    /// Writes, then sets the data resource's export-relative SerialOffset to where `at` in the extras lands and writes again.
    static string WriteWithResource(UAsset a, NormalExport e, string path, int at)
    {
        // The first write fills in the export's SerialSize, which the offset below needs.
        a.Write(path);
        var r = a.DataResources[0];
        // The extras are the last bytes of the export, so they start at SerialSize -
        // Extras.Length; for example, a 300-byte export with 144 bytes of extras puts the texture
        // payload (at = 88) at 156 + 88 = 244.
        r.SerialOffset = e.SerialSize - e.Extras.Length + at;
        // The changed entry is stored back into the list before the second write.
        a.DataResources[0] = r;
        a.Write(path);
        return path;
    }

    /// Writes the FreeTalk sequence dir/SEQ_CcommonFreeTalk.uasset (functions TalkPlay_Event, TalkWait_Event); returns its path.
    public static string FreeTalk(string dir, string usmap)
    {
        var a = A = NewAsset(usmap, FreeTalkPackage);
        // Both functions take their class index from this Function class import.
        var function = Class(a, "/Script/CoreUObject", "Function");
        Class(a, "/Script/CalvavioGame", "CPP_TalkEventSequenceDirector");
        // Each function body is only a return of nothing followed by end of script, and each
        // function is flagged as a blueprint event.
        foreach (var name in new[] { "TalkPlay_Event", "TalkWait_Event" })
            a.Exports.Add(new FunctionExport
            {
                Asset = a, ClassIndex = function, ObjectName = FName.FromString(a, name), FunctionFlags = EFunctionFlags.FUNC_BlueprintEvent,
                ScriptBytecode = new KismetExpression[] { new EX_Return { ReturnExpression = new EX_Nothing() }, new EX_EndOfScript() },
            });
        string path = Path.Combine(dir, "SEQ_CcommonFreeTalk.uasset");
        a.Write(path);
        return path;
    }

    /// Writes the cue sheet dir/CueSheet_Test.uasset: extras i32 0 + an @UTF payload, one data resource over the payload
    /// (its SerialSize off by sizeSkew); returns its path and the payload.
    public static (string Path, byte[] Payload) CueSheet(string dir, string usmap, int sizeSkew = 0)
    {
        var a = A = NewAsset(usmap, CueSheetPackage);
        var e = Asset(a, Class(a, "/Script/CriWareRuntime", "SoundAtomCueSheet"), "CueSheet_Test");
        var payload = new byte[32];
        // The payload holds "@UTF" at 0, the big-endian UInt32 24 (32 - 8) at 4, and then bytes 8
        // to 31, each holding its own index.
        Encoding.ASCII.GetBytes("@UTF").CopyTo(payload, 0);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(4), (uint)payload.Length - 8);
        for (int i = 8; i < payload.Length; i++) payload[i] = (byte)i;
        // The extras are four zero bytes followed by the 32-byte payload, which is why the
        // resource offset is taken at 4 below.
        e.Extras = [0, 0, 0, 0, .. payload];
        // RawSize always equals the payload length, while SerialSize adds sizeSkew, so a nonzero
        // skew makes the two disagree; OuterIndex here is the null package index, unlike the
        // texture's.
        a.DataResources.Add(new FObjectDataResource { DuplicateSerialOffset = -1, SerialSize = payload.Length + sizeSkew,
            RawSize = payload.Length, OuterIndex = new FPackageIndex(), LegacyBulkDataFlags = 0x40000 });
        return (WriteWithResource(a, e, Path.Combine(dir, "CueSheet_Test.uasset"), 4), payload);
    }
}
