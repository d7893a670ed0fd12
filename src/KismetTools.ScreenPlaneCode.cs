/*
 * Builds a Kismet bytecode body that places a SpriteStudio actor on a plane in front of the battle
 * camera, driven by a JSON settings object. It imports engine and game types and functions,
 * declares the locals the body needs, then emits checks, an optional scan for the deepest rear
 * battle unit, a search of the generated actor list for a matching id, and the attach, offset and
 * scale calls. Forward jumps are recorded in lists and given their target offsets once those
 * points have been emitted. The emitted expressions are returned together with the import
 * references gathered while building them.
 */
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
    /// <summary>
    /// Returns the finished expression list, ending with EX_Return and EX_EndOfScript; dependencies
    /// receives the same list that the builder was given as refs. When addLocals is false, the
    /// function must already hold the Actors local and the FUNC_HasDefaults flag, or
    /// InvalidDataException is thrown.
    /// </summary>
    static KismetExpression[] ScreenPlaneCode(
        UAsset asset, FunctionExport fn, JObject set, bool addLocals,
        out List<FPackageIndex> dependencies)
    {
        ValidateScreenPlane(set);
        if (addLocals)
        {
            // Optional settings whose keys are missing have their locals removed, so rebuilding
            // with fewer keys drops stale locals. For example, a set without
            // NativeScreenPlane_Cover removes the local named ScreenPrefix + "Cover".
            var unused = new[]{
                "Cover", "VisionUnitId", "ViewportRise"
            }.Where(n => !set.ContainsKey("NativeScreenPlane_" + n))
                .Select(n => ScreenPrefix + n).ToHashSet();
            fn.LoadedProperties = [.. fn.LoadedProperties.Where(p
                => !unused.Contains(p.Name.ToString()))];
        }
        var refs = new List<FPackageIndex>();
        // The builder shares refs, the function and the settings with every helper call below; the
        // imports that follow are the types and functions the emitted calls refer to.
        var b = new ScreenPlaneAccess { @set = set, asset = asset, refs = refs, fn = fn, addLocals = addLocals };
        var actorClass = b.ImportClass("/Script/Engine", "Actor");
        var battleClass = b.battleClass = b.ImportClass("/Script/mucha", "CPP_BtlUnit");
        b.eventClass = b.ImportClass("/Script/mucha", "CPP_BtlSequencerEvent");
        b.jobClass = b.ImportClass("/Script/mucha", "CPP_BtlJob");
        b.generated = b.ImportStruct("/Script/mucha", "BTL_GENERATED_SPRITESTUDIO_ACTOR_INSTANCE");
        b.playerClass = b.ImportClass("/Script/SpriteStudio6", "SsPlayerComponent");
        b.managerClass = b.ImportClass("/Script/Engine", "PlayerCameraManager");
        var vectorStruct = b.ImportStruct("/Script/CoreUObject", "Vector");
        var vector2Struct = b.vector2 = b.ImportStruct("/Script/CoreUObject", "Vector2D");
        var hitStruct = b.ImportStruct("/Script/Engine", "HitResult");
        var isValid = b.ImportFunction("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var isValidIndex = b.ImportFunction("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var lastIndex = b.lastIndex = b.ImportFunction("/Script/Engine", "KismetArrayLibrary", "Array_LastIndex");
        var arrayRemove = b.ImportFunction("/Script/Engine", "KismetArrayLibrary", "Array_Remove");
        var allActors = b.ImportFunction("/Script/Engine", "GameplayStatics", "GetAllActorsOfClass");
        var bounds = b.ImportFunction("/Script/Engine", "KismetSystemLibrary", "GetComponentBounds");
        b.getCamera = b.ImportFunction("/Script/Engine", "GameplayStatics", "GetPlayerCameraManager");
        var viewport = b.ImportFunction("/Script/UMG", "WidgetLayoutLibrary", "GetViewportSize");
        b.getSs = b.ImportFunction("/Script/SpriteStudio6", "SsPlayerActor", "GetSsPlayer");
        b.getFov = b.ImportFunction("/Script/Engine", "PlayerCameraManager", "GetFOVAngle");
        var getCameraLocation = b.ImportFunction("/Script/Engine", "PlayerCameraManager", "GetCameraLocation");
        b.getCameraRotation = b.ImportFunction("/Script/Engine", "PlayerCameraManager", "GetCameraRotation");
        var attach = b.ImportFunction("/Script/Engine", "SceneComponent", "K2_AttachToComponent");
        var detach = b.ImportFunction("/Script/Engine", "SceneComponent", "SetAbsolute");
        var setLocation = b.ImportFunction("/Script/Engine", "SceneComponent", "K2_SetRelativeLocationAndRotation");
        var setScale = b.ImportFunction("/Script/Engine", "SceneComponent", "SetRelativeScale3D");
        b.parameter = StageEventParameter(asset, fn);
        // Every ScreenNumbers entry plus Depth and IsRear is stored as an 8-byte double local, so
        // flags such as IsRear are later assigned as 1 or 0.
        foreach (var name in ScreenNumbers.Concat(["Depth", "IsRear"]))
        {
            b.AddLocal(name, new FGenericProperty(), "DoubleProperty", 8);
        }
        if (set.ContainsKey("NativeScreenPlane_Cover")) {
            b.AddLocal("Cover", new FGenericProperty(), "DoubleProperty", 8);
        }
        if (set.ContainsKey("NativeScreenPlane_VisionUnitId")) {
            b.AddLocal("VisionUnitId", new FGenericProperty(), "IntProperty", 4);
        }
        if (set.ContainsKey("NativeScreenPlane_ViewportRise")) {
            b.AddLocal("ViewportRise", new FGenericProperty(), "DoubleProperty", 8);
        }
        b.AddLocal("Index", new FGenericProperty(), "IntProperty", 4);
        b.AddLocal("Viewport", new FStructProperty {Struct = vector2Struct}, "StructProperty", 16);
        b.AddLocal("Origin", new FStructProperty {Struct = vectorStruct}, "StructProperty", 24);
        b.AddLocal("Extent", new FStructProperty {Struct = vectorStruct}, "StructProperty", 24);
        b.AddLocal("Radius", new FGenericProperty(), "FloatProperty", 4);
        b.AddLocal("Sweep", new FStructProperty {Struct = hitStruct}, "StructProperty", 256);
        // The Actors array holds 8-byte object references typed as Actor; it is filled by
        // GetAllActorsOfClass only when the rear scan runs.
        var actors = new FArrayProperty { Inner = new FObjectProperty {
            Name = FName.FromString(asset, ScreenPrefix + "Actors"),
            SerializedType = FName.FromString(asset, "ObjectProperty"),
            ArrayDim = EArrayDim.TArray,
            ElementSize = 8,
            PropertyClass = actorClass,
            RepNotifyFunc = FName.FromString(asset, "None")
        } };
        b.AddLocal("Actors", actors, "ArrayProperty", 16);
        // Single throws if the Actors local is missing or appears twice. The checks below reject
        // an existing local whose element type, class or size differs from what the rear scan
        // writes into it.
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
        // Without addLocals the flag must already be present, so an unprepared function is refused
        // rather than patched.
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
        {
            throw new InvalidDataException("NativeScreenPlane requires initialized local storage");
        }
        var code = b.code = new List<KismetExpression>();
        // Every guard that abandons placement adds its jump here, and all of them are pointed at
        // the final return.
        var earlyExits = new List<EX_JumpIfNot>();
        foreach (var name in ScreenNumbers)
        {
            // Each number is copied from the key NativeScreenPlane_ plus its name into the
            // matching local at run time.
            code.Add(b.Let(name, fa(set.Value<double>("NativeScreenPlane_" + name))));
        }
        var rear = set.Value<bool>("NativeScreenPlane_IsRear");
        code.Add(b.Let("IsRear", fa(rear ? 1 : 0)));
        if (set.ContainsKey("NativeScreenPlane_Cover")) {
            code.Add(b.Let("Cover", fa(set.Value<bool>("NativeScreenPlane_Cover") ? 1 : 0)));
        }
        if (set.ContainsKey("NativeScreenPlane_VisionUnitId")) {
            code.Add(b.Let("VisionUnitId", new EX_IntConst {
                Value = set.Value<int>("NativeScreenPlane_VisionUnitId")
            }));
        }
        if (set.ContainsKey("NativeScreenPlane_ViewportRise")) {
            code.Add(b.Let("ViewportRise", fa(set.Value<double>("NativeScreenPlane_ViewportRise"))));
        }
        // These guards end the script before any placement if the parameter, job, camera or
        // transform component is invalid.
        b.AddJumpIfNot(Call(isValid, b.Parameter()), earlyExits);
        b.AddJumpIfNot(Call(isValid, b.Job()), earlyExits);
        b.AddJumpIfNot(Call(isValid, b.Camera()), earlyExits);
        b.AddJumpIfNot(Call(isValid, b.TransformComponent()), earlyExits);
        code.Add(b.Let("Viewport", Call(viewport, b.Parameter())));
        // A zero viewport size would make the later Y / X ratio divide by zero, and the field of
        // view must fall between 0.01 and 179 degrees.
        b.AddJumpIfNot(b.Greater(b.Viewport("X"), fa(0)), earlyExits);
        b.AddJumpIfNot(b.Greater(b.Viewport("Y"), fa(0)), earlyExits);
        b.AddJumpIfNot(b.Greater(b.Fov(), fa(0.01)), earlyExits);
        b.AddJumpIfNot(Call(b.MathFunction("Less_DoubleDouble"), b.Fov(), fa(179)), earlyExits);
        // Depth starts at the FrontDepth local and is only pushed further back by the rear scan.
        code.Add(b.Let("Depth", b.LocalVariable("FrontDepth")));
        if (rear)
        {
            // The loop takes the last element of Actors, folds its depth into Depth and removes
            // it, repeating until index 0 is no longer valid; farWithout then leaves the loop.
            code.Add(Call(allActors, b.Parameter(), new EX_ObjectConst{Value = battleClass}, b.LocalVariable("Actors")));
            var rearLoop = b.Offset();
            var rearExits = new List<EX_JumpIfNot>();
            var farWithout = new EX_JumpIfNot {
                BooleanExpression = Call(isValidIndex, b.LocalVariable("Actors"), new EX_IntZero())
            };
            code.Add(farWithout);
            // Invalid actors or player components jump to the removal step, so a bad element is
            // skipped without stopping the scan.
            b.AddJumpIfNot(Call(isValid, b.LastActor()), rearExits);
            b.AddJumpIfNot(Call(isValid, b.PlayerComponent()), rearExits);
            code.Add(Call(bounds, b.PlayerComponent(), b.LocalVariable("Origin"), b.LocalVariable("Extent"), b.LocalVariable("Radius")));
            // This is the far edge of the bounds along the camera forward: the distance of the
            // centre plus the extent projected on that axis. With forward (1,0,0), an origin 100
            // units ahead and extent (20,5,5), the value is 100 + 20 = 120.
            var extent = Call(b.MathFunction("Add_DoubleDouble"),
                Call(b.MathFunction("Dot_VectorVector"),
                    Call(b.MathFunction("Subtract_VectorVector"), b.LocalVariable("Origin"),
                        b.CallFinal(b.Camera(), getCameraLocation, [])),
                    b.CameraForward()),
                Call(b.MathFunction("Dot_VectorVector"),
                    Call(b.MathFunction("Vector_GetAbs"), b.CameraForward()),
                    b.LocalVariable("Extent")));
            // Depth becomes the larger of itself and the far edge plus RearMargin; a margin of 10
            // on the example above gives max(Depth, 130).
            code.Add(b.Let("Depth", Call(b.MathFunction("FMax"), b.LocalVariable("Depth"),
                Call(b.MathFunction("Add_DoubleDouble"), extent, b.LocalVariable("RearMargin")))));
            // The offset of the removal step is only known once the code before it is emitted, so
            // the skip jumps are patched here.
            var withoutReferences = b.Offset();
            foreach (var exit in rearExits)
            {
                exit.CodeOffset = withoutReferences;
            }
            code.Add(Call(arrayRemove, b.LocalVariable("Actors"), Call(lastIndex, b.LocalVariable("Actors"))));
            code.Add(new EX_Jump { CodeOffset = rearLoop });
            farWithout.CodeOffset = b.Offset();
        }
        // Walks the generated entries by Index; running off the end counts as an early exit, so
        // nothing is placed when no id matches.
        code.Add(b.Let("Index", new EX_IntZero()));
        var loopNext = b.Offset();
        b.AddJumpIfNot(Call(isValidIndex, b.GeneratedDatas(), b.LocalVariable("Index")), earlyExits);
        var otherActor = new List<EX_JumpIfNot>();
        // A non-matching spriteStudioID goes to the increment; a matching entry whose ssActor is
        // invalid ends the script instead of trying later entries.
        b.AddJumpIfNot(Call(b.MathFunction("EqualEqual_NameName"), b.GeneratedMember("spriteStudioID"), new EX_NameConst {
            Value = FName.FromString(asset, set.Value<string>("NativeScreenPlane_Id"))
        }), otherActor);
        b.AddJumpIfNot(Call(isValid, b.GeneratedMember("ssActor")), earlyExits);
        b.AddJumpIfNot(Call(isValid, b.SsActor()), earlyExits);
        // When a vision unit is set, the sprite is sorted just behind that unit's player
        // component: its priority minus 2 for a rear plane, or minus 1 otherwise. If the unit or
        // its component is invalid, sorting is skipped but placement continues.
        if (set.ContainsKey("NativeScreenPlane_VisionUnitId")) {
            var source = Call(b.ImportFunction("/Script/mucha",
                "CPP_BFL_Battle", AuraGetter),
                b.LocalVariable("VisionUnitId"), new EX_False());
            var aura = b.Member(source, b.ImportClass("/Script/mucha", "CPP_Unit"),
                "m_pSsPlayerComponent");
            var auraTargets = new List<EX_JumpIfNot>();
            b.AddJumpIfNot(Call(isValid, source), auraTargets);
            b.AddJumpIfNot(Call(isValid, aura), auraTargets);
            code.Add(b.Context(b.SsActor(), new EX_FinalFunction {
                StackNode = b.ImportFunction("/Script/Engine", "PrimitiveComponent",
                    "SetTranslucentSortPriority"),
                Parameters = [Call(b.MathFunction("Subtract_IntInt"),
                    b.Member(aura, b.ImportClass("/Script/Engine", "PrimitiveComponent"),
                        "TranslucencySortPriority"),
                    new EX_IntConst { Value = rear ? 2 : 1 })]
            }, null));
            foreach (var exit in auraTargets)
            {
                exit.CodeOffset = b.Offset();
            }
        }
        // UnitsPerPixel must be positive; the attach call's boolean result also acts as a guard,
        // so a failed attach ends the script.
        b.AddJumpIfNot(b.Greater(b.UnitsPerPixel(), fa(0.0001)), earlyExits);
        // The three bytes of 2 select SnapToTarget for location, rotation and scale, and the final
        // false leaves simulated bodies unwelded.
        b.AddJumpIfNot(b.CallFinal(b.SsActor(), attach, [
            b.TransformComponent(),
            new EX_NameConst { Value = FName.FromString(asset, "None") },
            new EX_ByteConst { Value = 2 },
            new EX_ByteConst { Value = 2 },
            new EX_ByteConst { Value = 2 },
            new EX_False()
        ]), earlyExits);
        // Clearing the absolute flags for location, rotation and scale makes the following
        // relative transform follow the transform component.
        code.Add(b.Context(b.SsActor(), new EX_FinalFunction {
            StackNode = detach,
            Parameters = [new EX_False(), new EX_False(), new EX_False()]
        }, null));
        // The sprite goes Depth units forward with no rotation and no sweep, teleporting. Its
        // height is ViewportRise × PlaneWidth × Y / X; with ViewportRise 0.1, PlaneWidth 200 and a
        // 1920 × 1080 viewport this gives 0.1 × 200 × 0.5625 = 11.25.
        code.Add(b.Context(b.SsActor(), new EX_FinalFunction {
            StackNode = setLocation,
            Parameters = [
                Call(b.MathFunction("MakeVector"), b.LocalVariable("Depth"), fa(0),
                    set.ContainsKey("NativeScreenPlane_ViewportRise")
                    ? b.Multiply(b.LocalVariable("ViewportRise"),
                        b.Multiply(b.PlaneWidth(), b.Divide(b.Viewport("Y"), b.Viewport("X"))))
                    : fa(0)),
                new EX_RotationConst { Value = new FRotator(0f, 0f, 0f) },
                new EX_False(),
                b.LocalVariable("Sweep"),
                new EX_True()
            ]
        }, null));
        // Scale keeps 1 on the depth axis and takes the computed per-axis factors for width and
        // height.
        code.Add(b.Context(b.SsActor(), new EX_FinalFunction {
            StackNode = setScale,
            Parameters = [Call(b.MathFunction("MakeVector"), fa(1), b.AxisScale("X"), b.AxisScale("Y"))]
        }, null));
        // Only the first matching entry is placed; this jump skips the rest of the loop and goes
        // to the end.
        var placed = new EX_Jump();
        code.Add(placed);
        var nextActor = b.Offset();
        foreach (var exit in otherActor)
        {
            exit.CodeOffset = nextActor;
        }
        // Non-matching entries arrive here, advance Index by one and go back to the bounds check.
        code.Add(b.Let("Index", Call(b.MathFunction("Add_IntInt"), b.LocalVariable("Index"), new EX_IntConst { Value = 1 })));
        code.Add(new EX_Jump { CodeOffset = loopNext });
        // The end offset is shared by the placement jump and every early exit, so all paths finish
        // at the same return.
        var end = b.Offset();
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
