// Test fixture: a small .usmap (BTL_SEQUENCE_PARAMETER and its enums) and a donor blueprint whose functions
// each hold one SeqBattleEvent call with a BTL_SEQUENCE_PARAMETER constant, written through stubs/UAssetAPI.
#nullable enable
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
using U = CalvavioDt.Tests.UsmapFile;

namespace CalvavioDt.Tests;

/// <summary>
/// The tests here use the shared camera fixture: one mappings file and one donor package, built
/// fresh in the caller's directory by Write.
/// </summary>
public static class BlueprintFixture
{
    public const string Package = "/Game/Test/BP_Donor", Parameter = "SequencerEvent";
    /// <summary>
    /// The position in these arrays is the enum's byte value. Constant converts names to bytes with
    /// IndexOf, and CameraEventTests reads bytes back by indexing EventTypes: "CameraSetZoomInOut"
    /// is 3 and "EaseOut" is 2.
    /// </summary>
    public static readonly string[] EventTypes = { "None", "CameraSetLookAtTarget", "CameraSetViewLocation", "CameraSetZoomInOut", "UnitMoveToTarget" };
    public static readonly string[] Easings = { "Linear", "EaseInOut", "EaseOut" };
    /// <summary>
    /// The Name of EventEnum is what Constant compares to decide which of the two tables an enum
    /// field uses.
    /// </summary>
    static readonly U.Ty EventEnum = U.Enum(U.Byte, "EBtlSequenceEventType"), Easing = U.Enum(U.Byte, "EBtlEasingType"), Vector = U.Struct("Vector");

    /// BTL_SEQUENCE_PARAMETER in schema order (no super struct).
    public static readonly (string Name, U.Ty Type)[] Fields = BuildFields();

    /// <summary>
    /// The order of this list fixes three things: the usmap schema order, the order of the values
    /// in each EX_StructConst, and the running offsets in StructSize.
    /// </summary>
    static (string, U.Ty)[] BuildFields()
    {
        var f = new List<(string, U.Ty)> { ("EventType", EventEnum), ("Camera_SetLookAtTarget_Id", U.Int), ("Camera_SetLookAtTarget_AddLocation", Vector) };
        // Timing("Camera_SetLookAtTarget") appends Camera_SetLookAtTarget_Frame, _EasingType,
        // _EasingBlendExp and _EasingSteps, in that order.
        void Timing(string g) => f.AddRange(new[] { (g + "_Frame", U.Int), (g + "_EasingType", Easing), (g + "_EasingBlendExp", U.Float), (g + "_EasingSteps", U.Int) });
        Timing("Camera_SetLookAtTarget");
        f.AddRange(new[] { ("Camera_SetViewLocation", U.Bool), ("Camera_SetViewLocation_Location", Vector), ("Camera_SetViewLocation_RelativeLocation", U.Bool) });
        Timing("Camera_SetViewLocation");
        f.AddRange(new[] { ("Camera_SetZoomInOut", U.Bool), ("Camera_SetZoomInOut_Value", U.Float), ("Camera_SetZoomInOut_RelativeValue", U.Bool) });
        Timing("Camera_SetZoomInOut");
        f.AddRange(new[] { ("Unit_MoveToTarget_AddLocation", Vector), ("Unit_MoveToTarget_Frame", U.Int), ("Unit_MoveToTarget_PartName", U.Name),
            ("Unit_MoveToTarget_EasingType", Easing), ("Unit_MoveToTarget_EasingBlendExp", U.Float), ("Unit_MoveToTarget_EasingSteps", U.Int),
            ("Unit_MoveToTarget_IsDisableOffset", U.Bool), ("Unit_MoveToTarget_IsVisionUnit", U.Bool), ("Comment", U.Str),
            ("Points", U.Array(U.Struct("BTL_POINT"))) });
        return f.ToArray();
    }

    /// The donor functions (exports 1..3) and their non-default constant values; every other field is 0/false/None/"".
    public static readonly (string Name, Dictionary<string, object> Values)[] Functions =
    {
        ("Event_A", new() { ["EventType"] = "CameraSetLookAtTarget", ["Camera_SetLookAtTarget_Id"] = 7,
            ["Camera_SetLookAtTarget_AddLocation"] = new FVector(10, 20, 30), ["Camera_SetLookAtTarget_Frame"] = 30,
            ["Camera_SetLookAtTarget_EasingType"] = "EaseInOut", ["Camera_SetLookAtTarget_EasingBlendExp"] = 2f,
            ["Camera_SetLookAtTarget_EasingSteps"] = 1, ["Comment"] = "look", ["Points"] = new[] { (1, 2), (3, 4) } }),
        ("Event_B", new() { ["EventType"] = "CameraSetZoomInOut", ["Camera_SetZoomInOut"] = true, ["Camera_SetZoomInOut_Value"] = 1.5f,
            ["Camera_SetZoomInOut_RelativeValue"] = true, ["Camera_SetZoomInOut_Frame"] = 20, ["Camera_SetZoomInOut_EasingType"] = "EaseOut",
            ["Comment"] = "zoom" }),
        ("Event_C", new() { ["EventType"] = "UnitMoveToTarget", ["Unit_MoveToTarget_AddLocation"] = new FVector(0, 0, 50),
            ["Unit_MoveToTarget_Frame"] = 45, ["Unit_MoveToTarget_PartName"] = "NULL_Head", ["Unit_MoveToTarget_EasingType"] = "EaseOut",
            ["Unit_MoveToTarget_EasingBlendExp"] = 1.5f, ["Unit_MoveToTarget_EasingSteps"] = 2, ["Unit_MoveToTarget_IsVisionUnit"] = true,
            ["Comment"] = "move" }),
    };

    /// Writes dir/fixture.usmap and dir/BP_Donor.uasset (+ .uexp); returns their paths.
    public static (string Usmap, string Blueprint) Write(string dir)
    {
        Directory.CreateDirectory(dir);
        string usmap = Path.Combine(dir, "fixture.usmap"), bp = Path.Combine(dir, "BP_Donor.uasset");
        // Enum and Struct calls chain on one UsmapFile. BTL_POINT is declared with two ints
        // because Constant builds each Points element as an 8-byte struct of two EX_IntConst.
        new U().Enum(EventEnum.Name!, EventTypes).Enum(Easing.Name!, Easings).Struct("BTL_SEQUENCE_PARAMETER", null, Fields)
            .Struct("BTL_POINT", null, ("X", U.Int), ("Y", U.Int)).Save(usmap);
        // FolderName holds the package path that the written package carries.
        var a = new UAsset(new Usmap(usmap), EngineVersion.VER_UE4_27) { FolderName = new FString(Package) };
        // Each call appends one import and returns its negative index: the first is -1, the second
        // -2. Every import here uses /Script/CoreUObject as its ClassPackage.
        FPackageIndex Import(string cls, FPackageIndex outer, string name)
        {
            a.Imports.Add(new Import("/Script/CoreUObject", cls, outer, name, false, a));
            return FPackageIndex.FromImport(a.Imports.Count - 1);
        }
        // The calls run in a fixed order, so core is -1, mucha -2, function -3, parameters -4,
        // eventClass -5 and point -6. The two packages have a null outer, index 0.
        var core = Import("Package", new FPackageIndex(), "/Script/CoreUObject");
        var mucha = Import("Package", new FPackageIndex(), "/Script/mucha");
        var function = Import("Class", core, "Function");
        var parameters = Import("ScriptStruct", mucha, "BTL_SEQUENCE_PARAMETER");
        var eventClass = Import("Class", mucha, "CPP_BtlSequencerEvent");
        var point = Import("ScriptStruct", mucha, "BTL_POINT");
        foreach (var (name, values) in Functions)
        {
            // This is taken before the Add, so the first function gets export index 1, the second
            // 2 and the third 3. The parameter's field path is owned by the function that declares
            // it.
            var self = FPackageIndex.FromExport(a.Exports.Count);
            // Fields.Select emits one constant per schema field. Fields absent from the values
            // dictionary get null, which Constant turns into 0, false, None or an empty string.
            var call = new EX_LocalVirtualFunction
            {
                VirtualFunctionName = FName.FromString(a, "SeqBattleEvent"),
                Parameters = new KismetExpression[]
                {
                    new EX_LocalVariable { Variable = new KismetPropertyPointer(new FFieldPath(new[] { FName.FromString(a, Parameter) }, self)) },
                    new EX_StructConst { Struct = parameters, StructSize = StructSize(),
                        Value = Fields.Select(f => Constant(a, f.Type, values.GetValueOrDefault(f.Name), point)).ToArray() },
                },
            };
            // After the call, the bytecode closes with a return of nothing and the end-of-script
            // marker.
            var code = new KismetExpression[] { call, new EX_Return { ReturnExpression = new EX_Nothing() }, new EX_EndOfScript() };
            // The writer goes into a scratch stream that only serves to measure the bytecode.
            // ScriptBytecodeSize is the sum of what WriteExpression returns for each expression,
            // and a new writer is made for each function.
            var w = new AssetBinaryWriter(new MemoryStream(), a);
            a.Exports.Add(new FunctionExport
            {
                Asset = a, ClassIndex = function, ObjectName = FName.FromString(a, name), ObjectFlags = 1,
                FunctionFlags = (EFunctionFlags)0x0C020800,   // Public | BlueprintCallable | BlueprintEvent | Event
                LoadedProperties = new FProperty[]
                {
                    new FObjectProperty { SerializedType = FName.FromString(a, "ObjectProperty"), Name = FName.FromString(a, Parameter),
                        ElementSize = 8, PropertyFlags = (EPropertyFlags)0x80, PropertyClass = eventClass },   // CPF_Parm
                },
                ScriptBytecode = code,
                ScriptBytecodeSize = code.Sum(x => ExpressionSerializer.WriteExpression(x, w)),
            });
        }
        a.Write(bp);
        return (usmap, bp);
    }

    /// <summary>
    /// The unboxing casts need the exact stored type: Int fields hold int, Float fields float (2f,
    /// not 2), and Vector fields FVector. A null Points value becomes an empty array. An unknown or
    /// null enum name gives IndexOf -1, which Max turns into 0. Any code not listed, including Str,
    /// becomes a string constant.
    /// </summary>
    static KismetExpression Constant(UAsset a, U.Ty t, object? v, FPackageIndex point) => t.Code switch
    {
        8 => new EX_ArrayConst { InnerProperty = new KismetPropertyPointer(new FFieldPath(new[] { FName.FromString(a, "Points") }, point)),
            Elements = ((v as (int X, int Y)[]) ?? []).Select(p => (KismetExpression)new EX_StructConst { Struct = point, StructSize = 8,
                Value = new KismetExpression[] { new EX_IntConst { Value = p.X }, new EX_IntConst { Value = p.Y } } }).ToArray() },
        26 => new EX_ByteConst { Value = (byte)Math.Max(0, Array.IndexOf(t.Name == EventEnum.Name ? EventTypes : Easings, v)) },
        2 => new EX_IntConst { Value = (int)(v ?? 0) },
        3 => new EX_FloatConst { Value = (float)(v ?? 0f) },
        1 => v is true ? new EX_True() : new EX_False(),
        9 => new EX_VectorConst { Value = (FVector)(v ?? new FVector()) },
        5 => new EX_NameConst { Value = FName.FromString(a, (string?)v ?? "None") },
        _ => new EX_StringConst { Value = (string?)v ?? "" },
    };

    // The struct's native size: Byte/Bool 1, Int/Float 4, Name 8 (align 4), Vector 24, Str and Array 16 (align 8).
    static int StructSize()
    {
        // The size is a running offset: each field first rounds up to its alignment, then adds its
        // size. EventType 1, Id (1+3)/4*4+4 = 8, AddLocation 8+24 = 32, Frame 36, EasingType 37,
        // BlendExp 40+4 = 44, Steps 48, and so on.
        int size = 0;
        foreach (var (_, t) in Fields)
        {
            var (s, align) = t.Code switch { 2 or 3 => (4, 4), 5 => (8, 4), 9 => (24, 8), 8 or 10 => (16, 8), _ => (1, 1) };
            size = (size + align - 1) / align * align + s;
        }
        // The total is rounded up to 8, the largest alignment among the fields.
        return (size + 7) / 8 * 8;
    }
}
