using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
    static KismetExpression[] ScreenPlaneCode(
        UAsset asset, FunctionExport fn, JObject set, bool addLocals,
        out List<FPackageIndex> dependencies)
    {
        ValidateScreenPlane(set);
        if (addLocals)
        {
            var unused = new[]{
                "Cover", "VisionUnitId", "ViewportRise"
            }.Where(n => !set.ContainsKey("NativeScreenPlane_" + n))
                .Select(n => ScreenPrefix + n).ToHashSet();
            fn.LoadedProperties = [.. fn.LoadedProperties.Where(p
                => !unused.Contains(p.Name.ToString()))];
        }
        var refs = new List<FPackageIndex>();
        var actorClass = RefObject(asset, refs, "/Script/Engine", "Actor");
        var battleClass = RefObject(asset, refs, "/Script/mucha", "CPP_BtlUnit");
        var eventClass = RefObject(asset, refs, "/Script/mucha", "CPP_BtlSequencerEvent");
        var jobClass = RefObject(asset, refs, "/Script/mucha", "CPP_BtlJob");
        var generated = RefStruct(asset, refs, "/Script/mucha", "BTL_GENERATED_SPRITESTUDIO_ACTOR_INSTANCE");
        var playerClass = RefObject(asset, refs, "/Script/SpriteStudio6", "SsPlayerComponent");
        var managerClass = RefObject(asset, refs, "/Script/Engine", "PlayerCameraManager");
        var vectorStruct = RefStruct(asset, refs, "/Script/CoreUObject", "Vector");
        var vector2Struct = RefStruct(asset, refs, "/Script/CoreUObject", "Vector2D");
        var hitStruct = RefStruct(asset, refs, "/Script/Engine", "HitResult");
        var isValid = RefMath(asset, refs, "/Script/Engine", "KismetSystemLibrary", "IsValid");
        var isValidIndex = RefMath(asset, refs, "/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var lastIndex = RefMath(asset, refs, "/Script/Engine", "KismetArrayLibrary", "Array_LastIndex");
        var arrayRemove = RefMath(asset, refs, "/Script/Engine", "KismetArrayLibrary", "Array_Remove");
        var allActors = RefMath(asset, refs, "/Script/Engine", "GameplayStatics", "GetAllActorsOfClass");
        var bounds = RefMath(asset, refs, "/Script/Engine", "KismetSystemLibrary", "GetComponentBounds");
        var getCamera = RefMath(asset, refs, "/Script/Engine", "GameplayStatics", "GetPlayerCameraManager");
        var viewport = RefMath(asset, refs, "/Script/UMG", "WidgetLayoutLibrary", "GetViewportSize");
        var getSs = RefMath(asset, refs, "/Script/SpriteStudio6", "SsPlayerActor", "GetSsPlayer");
        var getFov = RefMath(asset, refs, "/Script/Engine", "PlayerCameraManager", "GetFOVAngle");
        var getCameraLocation = RefMath(asset, refs, "/Script/Engine", "PlayerCameraManager", "GetCameraLocation");
        var getCameraRotation = RefMath(asset, refs, "/Script/Engine", "PlayerCameraManager", "GetCameraRotation");
        var attach = RefMath(asset, refs, "/Script/Engine", "SceneComponent", "K2_AttachToComponent");
        var detach = RefMath(asset, refs, "/Script/Engine", "SceneComponent", "SetAbsolute");
        var setLocation = RefMath(asset, refs, "/Script/Engine", "SceneComponent", "K2_SetRelativeLocationAndRotation");
        var setScale = RefMath(asset, refs, "/Script/Engine", "SceneComponent", "SetRelativeScale3D");
        var parameter = StageEventParameter(asset, fn);
        foreach (var name in ScreenNumbers.Concat(["Depth", "IsRear"]))
        {
            AddLocal(name, new FGenericProperty(), "DoubleProperty", 8);
        }
        if (set.ContainsKey("NativeScreenPlane_Cover")) {
            AddLocal("Cover", new FGenericProperty(), "DoubleProperty", 8);
        }
        if (set.ContainsKey("NativeScreenPlane_VisionUnitId")) {
            AddLocal("VisionUnitId", new FGenericProperty(), "IntProperty", 4);
        }
        if (set.ContainsKey("NativeScreenPlane_ViewportRise")) {
            AddLocal("ViewportRise", new FGenericProperty(), "DoubleProperty", 8);
        }
        AddLocal("Index", new FGenericProperty(), "IntProperty", 4);
        AddLocal("Viewport", new FStructProperty {Struct = vector2Struct}, "StructProperty", 16);
        AddLocal("Origin", new FStructProperty {Struct = vectorStruct}, "StructProperty", 24);
        AddLocal("Extent", new FStructProperty {Struct = vectorStruct}, "StructProperty", 24);
        AddLocal("Radius", new FGenericProperty(), "FloatProperty", 4);
        AddLocal("Sweep", new FStructProperty {Struct = hitStruct}, "StructProperty", 256);
        var actors = new FArrayProperty { Inner = new FObjectProperty {
            Name = FName.FromString(asset, ScreenPrefix + "Actors"),
            SerializedType = FName.FromString(asset, "ObjectProperty"),
            ArrayDim = EArrayDim.TArray,
            ElementSize = 8,
            PropertyClass = actorClass,
            RepNotifyFunc = FName.FromString(asset, "None")
        } };
        AddLocal("Actors", actors, "ArrayProperty", 16);
        var actorList = (FArrayProperty)fn.LoadedProperties.Single(p => p.Name.ToString() ==
            ScreenPrefix + "Actors");
        if (actorList.Inner is not FObjectProperty actorItem
            || actorItem.PropertyClass.Index != actorClass.Index
            || actorItem.ElementSize != 8 || actorItem.ArrayDim != EArrayDim.TArray) {
            throw new InvalidDataException("Malformed NativeScreenPlane actor storage");
        }
        if (addLocals)
        {
            fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        }
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
        {
            throw new InvalidDataException("NativeScreenPlane requires initialized local storage");
        }
        var code = new List<KismetExpression>();
        var earlyExits = new List<EX_JumpIfNot>();
        foreach (var name in ScreenNumbers)
        {
            code.Add(Set(name, Double(set.Value<double>("NativeScreenPlane_" + name))));
        }
        var rear = set.Value<bool>("NativeScreenPlane_IsRear");
        code.Add(Set("IsRear", Double(rear ? 1 : 0)));
        if (set.ContainsKey("NativeScreenPlane_Cover")) {
            code.Add(Set("Cover", Double(set.Value<bool>("NativeScreenPlane_Cover") ? 1 : 0)));
        }
        if (set.ContainsKey("NativeScreenPlane_VisionUnitId")) {
            code.Add(Set("VisionUnitId", new EX_IntConst {
                Value = set.Value<int>("NativeScreenPlane_VisionUnitId")
            }));
        }
        if (set.ContainsKey("NativeScreenPlane_ViewportRise")) {
            code.Add(Set("ViewportRise", Double(set.Value<double>("NativeScreenPlane_ViewportRise"))));
        }
        Guard(M(isValid, Context()), earlyExits);
        Guard(M(isValid, ReadParameter()), earlyExits);
        Guard(M(isValid, CameraManager()), earlyExits);
        Guard(M(isValid, OwningAura()), earlyExits);
        code.Add(Set("Viewport", M(viewport, Context())));
        Guard(Greater(ViewportAxis("X"), Double(0)), earlyExits);
        Guard(Greater(ViewportAxis("Y"), Double(0)), earlyExits);
        Guard(Greater(CameraFov(), Double(0.01)), earlyExits);
        Guard(MM("Less_DoubleDouble", CameraFov(), Double(179)), earlyExits);
        code.Add(Set("Depth", Prop("FrontDepth")));
        if (rear)
        {
            code.Add(M(allActors, Context(), new EX_ObjectConst{Value = battleClass}, Prop("Actors")));
            var rearLoop = Offset();
            var rearExits = new List<EX_JumpIfNot>();
            var farWithout = new EX_JumpIfNot {
                BooleanExpression = M(isValidIndex, Prop("Actors"), new EX_IntZero())
            };
            code.Add(farWithout);
            Guard(M(isValid, EditorAura()), rearExits);
            Guard(M(isValid, TransformComponent()), rearExits);
            code.Add(M(bounds, TransformComponent(), Prop("Origin"), Prop("Extent"), Prop("Radius")));
            var extent = MM("Add_DoubleDouble",
                MM("Dot_VectorVector",
                    MM("Subtract_VectorVector", Prop("Origin"),
                        CallInContext(CameraManager(), getCameraLocation, [])),
                    ReferenceCameraAway()),
                MM("Dot_VectorVector",
                    MM("Vector_GetAbs", ReferenceCameraAway()),
                    Prop("Extent")));
            code.Add(Set("Depth", MM("FMax", Prop("Depth"),
                MM("Add_DoubleDouble", extent, Prop("RearMargin")))));
            var withoutReferences = Offset();
            foreach (var exit in rearExits)
            {
                exit.CodeOffset = withoutReferences;
            }
            code.Add(M(arrayRemove, Prop("Actors"), M(lastIndex, Prop("Actors"))));
            code.Add(new EX_Jump { CodeOffset = rearLoop });
            farWithout.CodeOffset = Offset();
        }
        code.Add(Set("Index", new EX_IntZero()));
        var loopNext = Offset();
        Guard(M(isValidIndex, ScreenActors(), Prop("Index")), earlyExits);
        var otherActor = new List<EX_JumpIfNot>();
        Guard(MM("EqualEqual_NameName", ActorField("spriteStudioID"), new EX_NameConst {
            Value = FName.FromString(asset, set.Value<string>("NativeScreenPlane_Id"))
        }), otherActor);
        Guard(M(isValid, ActorField("ssActor")), earlyExits);
        Guard(M(isValid, Owner()), earlyExits);
        if (set.ContainsKey("NativeScreenPlane_VisionUnitId")) {
            var source = M(RefMath(asset, refs, "/Script/mucha",
                "CPP_BFL_Battle", AuraGetter),
                Prop("VisionUnitId"), new EX_False());
            var aura = AccessObject(source, RefObject(asset, refs, "/Script/mucha", "CPP_Unit"),
                "m_pSsPlayerComponent");
            var auraTargets = new List<EX_JumpIfNot>();
            Guard(M(isValid, source), auraTargets);
            Guard(M(isValid, aura), auraTargets);
            code.Add(InContext(Owner(), new EX_FinalFunction {
                StackNode = RefMath(asset, refs, "/Script/Engine", "PrimitiveComponent",
                    "SetTranslucentSortPriority"),
                Parameters = [MM("Subtract_IntInt",
                    AccessObject(aura, RefObject(asset, refs, "/Script/Engine", "PrimitiveComponent"),
                        "TranslucencySortPriority"),
                    new EX_IntConst { Value = rear ? 2 : 1 })]
            }, null));
            foreach (var exit in auraTargets)
            {
                exit.CodeOffset = Offset();
            }
        }
        Guard(Greater(CameraDistance(), Double(0.0001)), earlyExits);
        Guard(CallInContext(Owner(), attach, [
            OwningAura(),
            new EX_NameConst { Value = FName.FromString(asset, "None") },
            new EX_ByteConst { Value = 2 },
            new EX_ByteConst { Value = 2 },
            new EX_ByteConst { Value = 2 },
            new EX_False()
        ]), earlyExits);
        code.Add(InContext(Owner(), new EX_FinalFunction {
            StackNode = detach,
            Parameters = [new EX_False(), new EX_False(), new EX_False()]
        }, null));
        code.Add(InContext(Owner(), new EX_FinalFunction {
            StackNode = setLocation,
            Parameters = [
                MM("MakeVector", Prop("Depth"), Double(0),
                    set.ContainsKey("NativeScreenPlane_ViewportRise")
                    ? Multiply(Prop("ViewportRise"),
                        Multiply(PlaneWidth(), Divide(ViewportAxis("Y"), ViewportAxis("X"))))
                    : Double(0)),
                new EX_RotationConst { Value = new FRotator(0f, 0f, 0f) },
                new EX_False(),
                Prop("Sweep"),
                new EX_True()
            ]
        }, null));
        code.Add(InContext(Owner(), new EX_FinalFunction {
            StackNode = setScale,
            Parameters = [MM("MakeVector", Double(1), PlaneScale("X"), PlaneScale("Y"))]
        }, null));
        var placed = new EX_Jump();
        code.Add(placed);
        var nextActor = Offset();
        foreach (var exit in otherActor)
        {
            exit.CodeOffset = nextActor;
        }
        code.Add(Set("Index", MM("Add_IntInt", Prop("Index"), new EX_IntConst { Value = 1 })));
        code.Add(new EX_Jump { CodeOffset = loopNext });
        var end = Offset();
        placed.CodeOffset = end;
        foreach (var exit in earlyExits)
        {
            exit.CodeOffset = end;
        }
        code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
        code.Add(new EX_EndOfScript());
        dependencies = refs;
        return code.ToArray();
    }
}
