/*
 * Emits and reads back a fixed Kismet bytecode routine that frames battle participants with a cine
 * camera. ParticipantFramingCode declares prefixed locals on the function and stores the JSON
 * settings as leading let statements. It then computes the participants' bounds in camera space,
 * derives a focal length and camera position, and issues a pan event and a zoom event; each failed
 * check jumps to one shared return. ReadParticipantFraming recovers the settings from those
 * leading lets and accepts them only if regenerating the routine reproduces the function's
 * bytecode byte for byte without adding imports. ValidateResonanceVisibility checks the key set of
 * a different event's JSON.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

public static partial class KismetTools
{
    // Participant framing is a pinned native VM sequence. It fits the bounds of the caster or the
    // targets into the live cine camera frame and binds pan and zoom as two complete
    // BTL_SEQUENCE_PARAMETER events.
    private static KismetExpression[] ParticipantFramingCode(UAsset asset, Usmap m, FunctionExport fn, EX_StructConst template, JObject set, bool addLocals, out List<FPackageIndex> dependencies)
    {
        ValidateParticipantFraming(set);
        // Every import resolved through ImportRef is recorded here, repeats included, and handed
        // back through dependencies.
        var refs = new List<FPackageIndex>();
        var code = new List<KismetExpression>();
        // Assigns an expression to the prefixed local of that name; the destination pointer and
        // the variable both refer to that same local.
        EX_Let my(string name, KismetExpression expression)
        {
            return new EX_Let { Value = LocalPointer(name), Variable = Fr(name), Expression = expression };
        }
        // Import chains are built package first: a class or script struct sits under its package
        // import, and a function sits under its owning class.
        FPackageIndex classRef(string package, string name)
        {
            return ImportRef("Class", ImportRef("Package", new FPackageIndex(0), package), name);
        }
        FPackageIndex valueRef(string package, string name)
        {
            return ImportRef("ScriptStruct", ImportRef("Package", new FPackageIndex(0), package), name);
        }
        FPackageIndex funcRef(string package, string owner, string name)
        {
            return ImportRef("Function", classRef(package, owner), name);
        }

        var eventClass = classRef("/Script/mucha", "CPP_BtlSequencerEvent");
        var unitClass = classRef("/Script/mucha", "CPP_Unit");
        var cameraClass = classRef("/Script/CinematicCamera", "CineCameraComponent");
        var filmbackType = valueRef("/Script/CinematicCamera", "CameraFilmbackSettings");
        var lensType = valueRef("/Script/CinematicCamera", "CameraLensSettings");
        var vectorType = valueRef("/Script/CoreUObject", "Vector");
        var vector2Type = valueRef("/Script/CoreUObject", "Vector2D");
        var rotatorType = valueRef("/Script/CoreUObject", "Rotator");
        var valid = funcRef("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var validIndex = funcRef("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var getter = funcRef("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        var getBounds = funcRef("/Script/Engine", "KismetSystemLibrary", "GetComponentBounds");
        var getCine = funcRef("/Script/CinematicCamera", "CineCameraActor", "GetCineCameraComponent");
        var viewport = funcRef("/Script/UMG", "WidgetLayoutLibrary", "GetViewportSize");
        var getLoc = funcRef("/Script/Engine", "SceneComponent", "K2_GetComponentLocation");
        var getRot = funcRef("/Script/Engine", "SceneComponent", "K2_GetComponentRotation");
        var getActorLoc = funcRef("/Script/Engine", "Actor", "K2_GetActorLocation");

        var parameter = StageEventParameter(asset, fn);
        // Any shot value other than "targets" frames the caster and stores Shot as 0.
        bool targetsShot = set.Value<string>("NativeParticipantCamera_Shot") == "targets";
        // Locals are declared only when addLocals is set, and only if not already present, so
        // repeated runs do not duplicate them.
        foreach (string n in new[] { "UnitId", "Frame", "Shot", "Index", "Count" })
            GLocal(n, new FGenericProperty(), "IntProperty", 4);
        foreach (string n in FramingNumbers.Concat(new[] { "Aspect", "Sensor", "MinLens", "MaxLens", "Lens", "Depth", "Width", "CenterDepth", "R", "U", "F", "MinR", "MaxR", "MinU", "MaxU", "MinF", "MaxF" }))
            GLocal(n, new FGenericProperty(), "DoubleProperty", 8);
        foreach (string n in new[] { "Origin", "Extent", "CameraLocation", "Forward", "Right", "Up" })
            GLocal(n, new FStructProperty { Struct = vectorType }, "StructProperty", 24);
        GLocal("CameraRotation", new FStructProperty { Struct = rotatorType }, "StructProperty", 24);
        GLocal("Viewport", new FStructProperty { Struct = vector2Type }, "StructProperty", 16);
        GLocal("Radius", new FGenericProperty(), "FloatProperty", 4);
        // When locals are not being added, the function must already carry FUNC_HasDefaults,
        // otherwise generation fails.
        if (addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults)) throw new InvalidDataException(ParticipantCameraEvent + " requires initialized framing locals");
        // The settings lead the bytecode as UnitId, Frame, Shot and then FramingNumbers in order,
        // and ReadParticipantFraming depends on this exact layout.
        code.Add(my("UnitId", new EX_IntConst { Value = set.Value<int>("NativeParticipantCamera_UnitId") }));
        code.Add(my("Frame", new EX_IntConst { Value = set.Value<int>("NativeParticipantCamera_Frame") }));
        code.Add(my("Shot", new EX_IntConst { Value = targetsShot ? 1 : 0 }));
        foreach (string n in FramingNumbers) code.Add(my(n, ew(set.Value<double>("NativeParticipantCamera_" + n))));

        // Every jump in exits is patched at the end to the shared return, so any failed guard ends
        // the routine without emitting events.
        var exits = new List<EX_JumpIfNot>();
        void Guard(KismetExpression cond)
        {
            var jump = new EX_JumpIfNot { BooleanExpression = cond };
            exits.Add(jump);
            code.Add(jump);
        }
        Guard(ev(valid, EventLocal()));
        Guard(ev(valid, CameraActor()));
        Guard(ev(valid, Cine()));
        code.Add(my("Viewport", ev(viewport, EventLocal())));
        // Both viewport sides must be positive, since Y is the divisor of the aspect ratio.
        Positive(Fl(Fr("Viewport"), vector2Type, "X"));
        Positive(Fl(Fr("Viewport"), vector2Type, "Y"));
        code.Add(my("Aspect", Div(Fl(Fr("Viewport"), vector2Type, "X"), Fl(Fr("Viewport"), vector2Type, "Y"))));
        // Sensor width is widened to double for the math below and must be positive because later
        // steps divide by it.
        code.Add(my("Sensor", Call("Conv_FloatToDouble", Fl(Member(Cine(), cameraClass, "Filmback"), filmbackType, "SensorWidth"))));
        Positive(Fr("Sensor"));
        // The usable lens range is the camera's own range narrowed to at least 8 and at most the
        // MaxFocalLength local; an empty range exits.
        code.Add(my("MinLens", Call("FMax", ew(8), Call("Conv_FloatToDouble", Fl(Member(Cine(), cameraClass, "LensSettings"), lensType, "MinFocalLength")))));
        code.Add(my("MaxLens", Call("FMin", Fr("MaxFocalLength"), Call("Conv_FloatToDouble", Fl(Member(Cine(), cameraClass, "LensSettings"), lensType, "MaxFocalLength")))));
        Guard(Call("GreaterEqual_DoubleDouble", Fr("MaxLens"), Fr("MinLens")));
        code.Add(my("CameraLocation", Invoke(Cine(), getLoc)));
        code.Add(my("CameraRotation", Invoke(Cine(), getRot)));
        // Basis vectors of the camera rotation; bounds are projected onto them, which gives
        // camera-space coordinates R, U and F.
        foreach (string axis in new[] { "Forward", "Right", "Up" }) code.Add(my(axis, Call("Get" + axis + "Vector", Fr("CameraRotation"))));
        // Sentinels of plus and minus 1e12 let the first merged participant's bounds replace them
        // through FMin and FMax.
        foreach (string n in new[] { "R", "U", "F" }) { code.Add(my("Min" + n, ew(1e12))); code.Add(my("Max" + n, ew(-1e12))); }
        code.Add(my("Index", new EX_IntZero()));
        code.Add(my("Count", new EX_IntZero()));
        // Byte offset of the loop head; for a targets shot, control jumps back here after each
        // array element.
        uint loopIndex = Offset();
        EX_JumpIfNot selected = null;
        // For a targets shot, the loop ends once Index is no longer valid for m_TargetUnitList; a
        // caster shot runs the body once with no loop.
        if (targetsShot)
        {
            selected = new EX_JumpIfNot { BooleanExpression = ev(validIndex, Targets(), Fr("Index")) };
            code.Add(selected);
        }
        // These guards skip only the current participant, not the whole routine, so an invalid
        // unit or mesh is left out of the union.
        var skipBounds = new List<EX_JumpIfNot>();
        void BoundsGuard(KismetExpression cond)
        {
            var jump = new EX_JumpIfNot { BooleanExpression = cond };
            skipBounds.Add(jump);
            code.Add(jump);
        }
        BoundsGuard(ev(valid, Participant()));
        BoundsGuard(ev(valid, ParticipantMesh()));
        code.Add(ev(getBounds, ParticipantMesh(), Fr("Origin"), Fr("Extent"), Fr("Radius")));
        // Each axis projects the box: its centre coordinate is Origin dot axis, and its half-span
        // is Extent dot the absolute axis. Example: Extent (50,50,100) with Right (0.6,0.8,0)
        // gives a half-span of 70.
        foreach ((string n, string axis) in new[] { ("R", "Right"), ("U", "Up"), ("F", "Forward") })
        {
            KismetExpression value = Dot(Fr("Origin"), Fr(axis));
            KismetExpression extent = Dot(Fr("Extent"), Call("Vector_GetAbs", Fr(axis)));
            code.Add(my("Min" + n, Call("FMin", Fr("Min" + n), Sub(value, extent))));
            code.Add(my("Max" + n, Call("FMax", Fr("Max" + n), Add(value, extent))));
        }
        // Count tallies the participants whose bounds were merged; a later guard needs at least
        // one.
        code.Add(my("Count", Call("Add_IntInt", Fr("Count"), new EX_IntConst { Value = 1 })));
        // Skipped participants land here, after the Count increment, so they add neither bounds
        // nor count.
        foreach (EX_JumpIfNot skip in skipBounds) skip.CodeOffset = Offset();
        if (targetsShot)
        {
            // Index advances and control returns to the loop head; the loop-exit jump is then
            // patched to land just after this back jump.
            code.Add(my("Index", Call("Add_IntInt", Fr("Index"), new EX_IntConst { Value = 1 })));
            code.Add(new EX_Jump { CodeOffset = loopIndex });
            selected.CodeOffset = Offset();
        }
        Guard(Call("Greater_IntInt", Fr("Count"), new EX_IntZero()));
        // The vertical span must be positive because the frame width is derived from it.
        Positive(Sub(Fr("MaxU"), Fr("MinU")));
        // This is the frame fraction usable by the union while keeping a 5% margin on each side.
        // Example: CenterX 0.5 gives 0.9, and CenterX 0.3 gives 2 × 0.25 = 0.5.
        var minimumWidth = Mul(ew(2), Call("FMin", Sub(Fr("CenterX"), ew(0.05)), Sub(ew(0.95), Fr("CenterX"))));
        // Width is the world-space frame width needed: the larger of the horizontal span over that
        // fraction and the vertical span scaled by Aspect over HeightFraction. Example: spans 180
        // and 200, fraction 0.9, Aspect 1.6 and HeightFraction 0.5 give max(200, 640) = 640.
        code.Add(my("Width", Call("FMax",
            Div(Sub(Fr("MaxR"), Fr("MinR")), minimumWidth),
            Div(Mul(Sub(Fr("MaxU"), Fr("MinU")), Fr("Aspect")), Fr("HeightFraction")))));
        Positive(Fr("Width"));
        // Initial depth is the distance along Forward from the camera to the nearest face of the
        // union, never below 100.
        code.Add(my("Depth", Call("FMax", ew(100), Sub(Fr("MinF"), Dot(Fr("CameraLocation"), Fr("Forward"))))));
        // Pinhole relation: a frame of width Width at distance Depth needs a focal length of
        // Sensor times Depth over Width, clamped to the lens range. Example: Sensor 36, Depth 800
        // and Width 640 give 45.
        code.Add(my("Lens", Call("FMax", Fr("MinLens"), Call("FMin", Fr("MaxLens"), Div(Mul(Fr("Sensor"), Fr("Depth")), Fr("Width"))))));
        // When Lens was raised to MinLens, the frame at the old depth is narrower than Width, so
        // the camera backs off until Width fits; in every other case Depth stays unchanged.
        code.Add(my("Depth", Call("FMax", Fr("Depth"), Div(Mul(Fr("Width"), Fr("Lens")), Fr("Sensor")))));
        // Width is recomputed at the middle of the union's depth span, where the screen-position
        // offsets are applied.
        code.Add(my("CenterDepth", Add(Fr("Depth"), Mul(Sub(Fr("MaxF"), Fr("MinF")), ew(0.5)))));
        code.Add(my("Width", Div(Mul(Fr("Sensor"), Fr("CenterDepth")), Fr("Lens"))));
        // R centres the horizontal span, then shifts so the subject centre appears at CenterX.
        // Example: CenterX 0.6 with Width 640 moves the camera 64 units toward minus Right.
        code.Add(my("R", Sub(Mul(Add(Fr("MinR"), Fr("MaxR")), ew(0.5)), Mul(Sub(Fr("CenterX"), ew(0.5)), Fr("Width")))));
        // U does the same vertically using frame height Width over Aspect, with the offset taken
        // as 0.5 minus CenterY.
        code.Add(my("U", Sub(Mul(Add(Fr("MinU"), Fr("MaxU")), ew(0.5)), Mul(Sub(ew(0.5), Fr("CenterY")), Div(Fr("Width"), Fr("Aspect"))))));
        // F places the camera Depth units before the union's nearest face.
        code.Add(my("F", Sub(Fr("MinF"), Fr("Depth"))));
        // R, U and F are recombined with the basis vectors into a world location for the cine
        // component.
        KismetExpression desired = Call("Add_VectorVector",
            Call("Add_VectorVector", Call("Multiply_VectorFloat", Fr("Right"), Fr("R")), Call("Multiply_VectorFloat", Fr("Up"), Fr("U"))),
            Call("Multiply_VectorFloat", Fr("Forward"), Fr("F")));
        // The component's offset from its actor is added so the pan target is an actor location
        // rather than a component location.
        desired = Call("Add_VectorVector", desired, Call("Subtract_VectorVector", Invoke(CameraActor(), getActorLoc), Fr("CameraLocation")));
        var props = SchemaProps(m, "BTL_SEQUENCE_PARAMETER");
        // The template must be the native struct with one value per schema property, because event
        // fields are addressed by schema index through N.
        if (StructName(asset, template.Struct) != "BTL_SEQUENCE_PARAMETER" || template.Value.Length != props.Count) throw new InvalidDataException(ParticipantCameraEvent + " requires the complete native battle-event schema");
        var panEvent = Event("CameraSetViewLocation", "Camera_SetViewLocation");
        panEvent.Value[N("Camera_SetViewLocation_Location")] = desired;
        // Both events are flagged as absolute rather than relative values.
        SetPath(asset, m, panEvent, "Camera_SetViewLocation_RelativeLocation", false);
        var zoomEvent = Event("CameraSetZoomInOut", "Camera_SetZoomInOut");
        zoomEvent.Value[N("Camera_SetZoomInOut_Value")] = Call("Conv_DoubleToFloat", Fr("Lens"));
        SetPath(asset, m, zoomEvent, "Camera_SetZoomInOut_RelativeValue", false);
        // Pan is dispatched before zoom, each through SeqBattleEvent with the event object as the
        // first argument.
        foreach (var e in new[] { panEvent, zoomEvent })
            code.Add(new EX_LocalVirtualFunction { VirtualFunctionName = FName.FromString(asset, "SeqBattleEvent"), Parameters = new KismetExpression[] { EventLocal(), e } });

        var cleanup = Offset();
        foreach (var j in exits) j.CodeOffset = cleanup;
        code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
        code.Add(new EX_EndOfScript());
        dependencies = refs;
        return code.ToArray();

        // Reuses an import with the same name, class and outer, or else appends a new one; either
        // way the reference is added to dependencies.
        FPackageIndex ImportRef(string className, FPackageIndex outer, string name)
        {
            int i = asset.Imports.FindIndex(x => x.ObjectName.ToString() == name && x.ClassName.ToString() == className && x.OuterIndex.Index == outer.Index);
            if (i < 0)
            {
                asset.Imports.Add(new Import(FName.FromString(asset, "/Script/CoreUObject"), FName.FromString(asset, className), outer, FName.FromString(asset, name), false));
                i = asset.Imports.Count - 1;
            }
            var p = FPackageIndex.FromImport(i); refs.Add(p); return p;
        }
        void GLocal(string name, FProperty property, string type, int size)
        {
            if (!addLocals || fn.LoadedProperties.Any(p => p.Name.ToString() == FramingPrefix + name)) return;
            property.Name = FName.FromString(asset, FramingPrefix + name);
            property.SerializedType = FName.FromString(asset, type);
            property.ElementSize = size;
            fn.LoadedProperties = fn.LoadedProperties.Append(property).ToArray();
        }
        KismetPropertyPointer Pointer(FPackageIndex owner, string name) => new KismetPropertyPointer(new FFieldPath(new[] { FName.FromString(asset, name) }, owner));
        KismetPropertyPointer LocalPointer(string name) => Pointer(FPackageIndex.FromExport(asset.Exports.IndexOf(fn)), FramingPrefix + name);
        KismetExpression Fr(string name) => new EX_LocalVariable { Variable = LocalPointer(name) };
        KismetExpression Member(KismetExpression target, FPackageIndex owner, string name) =>
            Ctx(target, new EX_InstanceVariable { Variable = Pointer(owner, name) }, Pointer(owner, name));
        KismetExpression Fl(KismetExpression value, FPackageIndex structType, string name) =>
            new EX_StructMemberContext { StructMemberExpression = Pointer(structType, name), StructExpression = value };
        KismetExpression Call(string name, params KismetExpression[] parameters) =>
            new EX_CallMath { StackNode = funcRef("/Script/Engine", "KismetMathLibrary", name), Parameters = parameters };
        KismetExpression Invoke(KismetExpression target, FPackageIndex function, params KismetExpression[] parameters) =>
            Ctx(target, new EX_FinalFunction { StackNode = function, Parameters = parameters }, Pointer(function, "ReturnValue"));
        // The context offset is the serialized byte size of the right-hand expression, which the
        // VM skips when the object is null.
        EX_Context_FailSilent Ctx(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result) =>
            new EX_Context_FailSilent { ObjectExpression = obj, ContextExpression = rhs, RValuePointer = result, PropertyType = default, Offset = checked((uint)AuraBytes(asset, new[] { rhs }).Item2) };
        KismetExpression Add(KismetExpression x, KismetExpression y) => Call("Add_DoubleDouble", x, y);
        KismetExpression Sub(KismetExpression x, KismetExpression y) => Call("Subtract_DoubleDouble", x, y);
        KismetExpression Mul(KismetExpression x, KismetExpression y) => Call("Multiply_DoubleDouble", x, y);
        KismetExpression Div(KismetExpression x, KismetExpression y) => Call("Divide_DoubleDouble", x, y);
        KismetExpression Dot(KismetExpression x, KismetExpression y) => Call("Dot_VectorVector", x, y);
        // A non-positive value fails this guard and exits the whole routine.
        void Positive(KismetExpression value) => Guard(Call("Greater_DoubleDouble", value, ew(0)));
        // The current offset is the serialized size of everything emitted so far, so it must be
        // read before adding the instruction meant to land there.
        uint Offset() => (uint)AuraBytes(asset, code.ToArray()).Item2;
        int N(string name) => props.FindIndex(p => p.Name == name);
        KismetExpression EventLocal() => new EX_LocalVariable { Variable = Pointer(parameter.Item1, parameter.Item2) };
        KismetExpression CameraActor() => Member(EventLocal(), eventClass, "m_pCamera");
        KismetExpression Cine() => Invoke(CameraActor(), getCine);
        KismetExpression Targets() => Member(EventLocal(), eventClass, "m_TargetUnitList");
        // A targets shot reads the array element at Index; a caster shot fetches the unit for
        // UnitId through the battle library getter, passing false.
        KismetExpression Participant() => targetsShot ? new EX_ArrayGetByRef { ArrayVariable = Targets(), ArrayIndex = Fr("Index") } : ev(getter, Fr("UnitId"), new EX_False());
        KismetExpression ParticipantMesh() => Member(Participant(), unitClass, "m_pSsPlayerComponent");
        EX_StructConst Event(string type, string group)
        {
            // Each event starts from the template values passed through ZeroStageConstant, with
            // the pan location and zoom value slots set to zero constants; then its EventType and
            // group flag are set.
            var e = new EX_StructConst { Struct = template.Struct, StructSize = template.StructSize, Value = template.Value.Select((x, i) => i == N("Camera_SetViewLocation_Location") ? (KismetExpression)new EX_VectorConst { Value = new FVector(0, 0, 0) } : i == N("Camera_SetZoomInOut_Value") ? new EX_FloatConst { Value = 0 } : ZeroStageConstant(asset, x)).ToArray() };
            SetPath(asset, m, e, "EventType", type);
            SetPath(asset, m, e, group, true);
            return e;
        }
    }

    private static JObject ReadParticipantFraming(UAsset asset, Usmap m, FunctionExport fn)
    {
        // Only functions carrying the framing Shot local are treated as framing routines; any
        // other function yields null.
        if (!fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Framing_Shot")) return null;
        // The first seven statements must be lets holding the unit, the frame, a shot of 0 or 1,
        // and the framing numbers as double constants.
        var le = fn.ScriptBytecode.Take(7).OfType<EX_Let>().ToArray();
        if (le.Length != 7 || !(le[0].Expression is EX_IntConst unit) || !(le[1].Expression is EX_IntConst frame) || !(le[2].Expression is EX_IntConst shot) || shot.Value is not (0 or 1))
            throw new InvalidDataException("Malformed NativeParticipantCamera framing settings");
        var j = new JObject { ["EventType"] = ParticipantCameraEvent, ["NativeParticipantCamera_UnitId"] = unit.Value, ["NativeParticipantCamera_Frame"] = frame.Value, ["NativeParticipantCamera_Shot"] = shot.Value == 0 ? "caster" : "targets" };
        for (int i = 0; i < FramingNumbers.Length; i++) {
            if (!(le[3 + i].Expression is EX_DoubleConst c)) throw new InvalidDataException("Malformed NativeParticipantCamera framing number");
            j["NativeParticipantCamera_" + FramingNumbers[i]] = c.Value;
        }
        // The first of exactly two SeqBattleEvent calls supplies the struct template for
        // regeneration.
        var calls = fn.ScriptBytecode.OfType<EX_LocalVirtualFunction>().Where(c => c.VirtualFunctionName.ToString() == "SeqBattleEvent").ToArray();
        var template = calls.Length == 2 && calls[0].Parameters!.Length == 2 ? calls[0].Parameters[1] as EX_StructConst : null;
        if (template == null) throw new InvalidDataException("Malformed NativeParticipantCamera pan/zoom binding");
        // Regenerating without adding locals must leave the import table unchanged and reproduce
        // identical bytes and size; any difference rejects the function.
        int baseCount = asset.Imports.Count;
        var expected = ParticipantFramingCode(asset, m, fn, template, j, false, out _);
        var before = AuraBytes(asset, fn.ScriptBytecode);
        var after = AuraBytes(asset, expected);
        if (asset.Imports.Count != baseCount || fn.ScriptBytecodeSize != after.Item2 || before.Item2 != after.Item2 || !before.Item1.SequenceEqual(after.Item1))
            throw new InvalidDataException("Malformed NativeParticipantCamera framing guards, target union, projection, native camera binding or VM offsets");
        return j;
    }

    private static void ValidateResonanceVisibility(JObject set)
    {
        // Only EventType, UnitId and Restore are allowed, plus HideAura, which must be boolean
        // when present. Example: EventType, UnitId 5 and Restore true pass; an extra unknown key
        // or a UnitId of 0 fails.
        if (set.Count != 3 + (set.ContainsKey("NativeResonanceVisibility_HideAura") ? 1 : 0)
            || set.ContainsKey("NativeResonanceVisibility_HideAura") && set["NativeResonanceVisibility_HideAura"]?.Type != JTokenType.Boolean
            || set.Value<string>("EventType") != ResonanceVisibilityEvent
            || !(set["NativeResonanceVisibility_UnitId"]?.Type == JTokenType.Integer)
            || set.Value<long>("NativeResonanceVisibility_UnitId") is <= 0 or > int.MaxValue
            || !(set["NativeResonanceVisibility_Restore"]?.Type == JTokenType.Boolean))
            throw new InvalidDataException("NativeResonanceVisibility requires a positive host vision ID and boolean Restore");
    }
}
