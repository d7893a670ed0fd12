/*
 * Rewrites one chosen Kismet function in a UAsset so that it makes a single guarded SeqBattleEvent
 * camera look-at call, and reads such functions back into JSON. SetStageCamera checks a JSON op,
 * finds exactly one donor function that already passes a BTL_SEQUENCE_PARAMETER struct constant to
 * SeqBattleEvent, and gives that constant to StageCameraCode. StageCameraCode builds the bytecode
 * and reports the imports it referenced. ReadStageCamera works in reverse: it pulls out the unit
 * ID, offset, frames and easing, then rebuilds the code with StageCameraCode. It accepts the
 * function only if the rebuilt bytes match and no import had to be added. Writer and reader both
 * measure code with AuraBytes, so they share one encoding.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
    private static KismetExpression[] StageCameraCode(
        UAsset asset,
        Usmap m,
        FunctionExport fn,
        EX_StructConst template,
        int unitId,
        FVector offset,
        out List<FPackageIndex> dependencies,
        int frames = 0,
        string easing = "Linear",
        bool participants = false)
    {
        // The same list object is handed to the CameraAccess builder and later returned as
        // dependencies, so whatever the builder records there becomes the function's serialization
        // dependencies.
        var refs = new List<FPackageIndex>();
        var b = new CameraAccess { asset = asset, refs = refs, unitId = unitId };
        var getter = b.getter = b.MemberImport("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        var valid = b.MemberImport("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var validIndex = b.MemberImport("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var location = b.location = b.MemberImport("/Script/Engine", "Actor", "K2_GetActorLocation");
        var add = b.MemberImport("/Script/Engine", "KismetMathLibrary", "Add_VectorVector");
        var subtract = b.MemberImport("/Script/Engine", "KismetMathLibrary", "Subtract_VectorVector");
        var eventClass = b.eventClass = b.ClassImport("/Script/mucha", "CPP_BtlSequencerEvent");
        var parameter = b.parameter = StageEventParameter(asset, fn);
        // props is used for the length check below and by FieldIndex to locate fields by position
        // in the struct constant.
        var props = b.props = SchemaProps(m, "BTL_SEQUENCE_PARAMETER");
        /// Bind only the exact schema present in this donor.
        if (StructName(asset, template.Struct) != "BTL_SEQUENCE_PARAMETER" ||
            template.Value.Length != props.Count)
            throw new InvalidDataException("NativeStageCamera requires complete native battle-event schema");
        var addIndex = b.addIndex = b.FieldIndex("Camera_SetLookAtTarget_AddLocation");
        // Only the struct type and size come from the template; every field value goes through
        // ZeroField, so donor values do not carry over except the fields set next.
        var carrier = new EX_StructConst
        {
            Struct = template.Struct,
            StructSize = template.StructSize,
            Value = template.Value.Select(b.ZeroField).ToArray()
        };
        SetPath(asset, m, carrier, "EventType", "CameraSetLookAtTarget");
        SetPath(asset, m, carrier, "Camera_SetLookAtTarget_Id", -1);
        // With frames at 0 the pan fields stay zeroed; the reader treats frame 0 as Linear with no
        // pan keys.
        if (frames > 0)
        {
            SetPath(asset, m, carrier, "Camera_SetLookAtTarget_Frame", frames);
            SetPath(asset, m, carrier, "Camera_SetLookAtTarget_EasingType", easing);
            SetPath(asset, m, carrier, "Camera_SetLookAtTarget_EasingBlendExp", 2.0);
            SetPath(asset, m, carrier, "Camera_SetLookAtTarget_EasingSteps", 1);
        }
        // Participants form: (unit − first target) × 0.5. Default form: (unit + offset) − first
        // target. For example, a unit at (100,0,0), a target at the origin and an offset of
        // (0,0,50) give (100,0,50). SetStageCamera never passes participants, so only the default
        // form is written from there.
        carrier.Value[addIndex] = participants
            ? fc(b.MemberImport("/Script/Engine", "KismetMathLibrary", "Multiply_VectorFloat"),
                fc(subtract, b.Location(b.Unit()), b.Location(b.FirstTarget())), new EX_DoubleConst { Value = 0.5 })
            : fc(subtract, fc(add, b.Location(b.Unit()), new EX_VectorConst { Value = offset }), b.Location(b.FirstTarget()));
        // Each of the five guards jumps to the same target when its check is false, which skips
        // the SeqBattleEvent call and returns.
        KismetExpression[] code =
        [
            new EX_JumpIfNot { BooleanExpression = fc(valid, b.Parameter()) },
            new EX_JumpIfNot { BooleanExpression = fc(valid, b.Unit()) },
            new EX_JumpIfNot { BooleanExpression = fc(validIndex, b.TargetUnitList(), new EX_IntZero()) },
            new EX_JumpIfNot { BooleanExpression = fc(valid, b.FirstTarget()) },
            new EX_JumpIfNot { BooleanExpression = fc(valid, b.EventMember("m_pCamera")) },
            new EX_LocalVirtualFunction
            {
                VirtualFunctionName = FName.FromString(asset, "SeqBattleEvent"),
                Parameters = [b.Parameter(), carrier]
            },
            new EX_Return { ReturnExpression = new EX_Nothing() },
            new EX_EndOfScript()
        ];
        /// Bytecode jumps are byte offsets, not token indexes. This offset is absolute.
        var targetOffset = checked((uint)AuraBytes(asset, code.Take(6)).Item2);
        foreach (var jump in code.OfType<EX_JumpIfNot>())
            jump.CodeOffset = targetOffset;
        dependencies = refs;
        return code;
    }

    private static int SetStageCamera(UAsset asset, Usmap m,
        JObject op, JObject set)
    {
        var point = set["NativeStageCamera_AddLocation"] as JObject;
        // A pan is requested when either pan key is present. The set must then hold five keys
        // instead of three, and the op must not carry a match filter.
        var pan = set["NativeStageCamera_Frame"] != null ||
            set["NativeStageCamera_EasingType"] != null;
        if (op["match"] != null || set.Count != (pan ? 5 : 3) ||
            set["NativeStageCamera_UnitId"]?.Type != JTokenType.Integer ||
            set.Value<long>("NativeStageCamera_UnitId") is <= 0 or > int.MaxValue ||
            point == null || point.Count != 3 ||
            new[] { "x", "y", "z" }.Any(k => point[k]?.Type is not
                (JTokenType.Float or JTokenType.Integer) ||
                !double.IsFinite(point.Value<double>(k!))))
            throw new InvalidDataException(
                "NativeStageCamera requires a positive unit ID and finite {x,y,z} offset only");
        // A non-integer frame becomes -1 so the range check below rejects it. For example, 30
        // frames with EaseIn passes, while 0 or 3601 throws.
        long frames = pan ? (set["NativeStageCamera_Frame"]?.Type == JTokenType.Integer ? set.Value<long>("NativeStageCamera_Frame") : -1) : 0;
        string easing = pan ? set.Value<string>("NativeStageCamera_EasingType") ?? "" : "Linear";
        if (pan && (set["NativeStageCamera_Frame"]?.Type != JTokenType.Integer ||
            frames < 1 || frames > 3600 || easing is not
            ("Linear" or "EaseInOut" or "EaseOut" or "EaseIn")))
            throw new InvalidDataException(
                "NativeStageCamera pan requires 1-3600 frames and a supported easing type");
        /// Empty and wildcard are not a selection happening to match one thing,
        /// so name the donor.
        string selected = op.Value<string>("export");
        // The selection matches either an export name or its 1-based position as text; for
        // example, "7" picks the seventh export if it is a function. Null, empty and "*" match
        // nothing and so fail the single-function check.
        FunctionExport[] functions = asset.Exports.OfType<FunctionExport>()
            .Where(f => !string.IsNullOrEmpty(selected) && selected != "*" &&
                (f.ObjectName.ToString() == selected ||
                 (asset.Exports.IndexOf(f) + 1).ToString() == selected))
            .ToArray();
        if (functions.Length != 1)
            throw new InvalidDataException(
                "NativeStageCamera requires one explicit donor function");
        FunctionExport fn = functions[0];
        // Only top-level expressions are searched. SingleOrDefault throws if more than one
        // top-level SeqBattleEvent call exists.
        EX_LocalVirtualFunction? donor = fn.ScriptBytecode?
            .OfType<EX_LocalVirtualFunction>().SingleOrDefault(c =>
                c.VirtualFunctionName.ToString() == "SeqBattleEvent");
        // A missing donor makes the null-propagated length compare unequal to 2, so it is rejected
        // here.
        if (donor?.Parameters.Length != 2 || donor.Parameters[0] is not EX_LocalVariable ||
            donor.Parameters[1] is not EX_StructConst template ||
            StructName(asset, template.Struct) != "BTL_SEQUENCE_PARAMETER")
            throw new InvalidDataException(
                "NativeStageCamera requires the native SeqBattleEvent donor binding");
        fn.ScriptBytecode = StageCameraCode(asset, m, fn, template,
            set.Value<int>("NativeStageCamera_UnitId"),
            new FVector(point.Value<double>("x"), point.Value<double>("y"),
                point.Value<double>("z")), out var dependencies, (int)frames, easing);
        // The stored size must be recomputed from the new expressions because jump targets and the
        // serialized size are byte-based.
        fn.ScriptBytecodeSize = AuraBytes(asset, fn.ScriptBytecode).Item2;
        // Dependencies are merged by index, so existing entries are kept and no index is added
        // twice.
        fn.CreateBeforeSerializationDependencies ??= [];
        foreach (var dependency in dependencies)
            if (fn.CreateBeforeSerializationDependencies.All(d =>
                d.Index != dependency.Index))
                fn.CreateBeforeSerializationDependencies.Add(dependency);
        Console.WriteLine($"  ~ native stage camera {fn.ObjectName}: " +
            $"vision={set["NativeStageCamera_UnitId"]}, offset={point}");
        return 1;
    }

    /// <summary>
    /// Returns null when the function lacks an aura getter call or a SeqBattleEvent call anywhere
    /// in its expression tree. A function that has both but does not match the written shape throws
    /// instead.
    /// </summary>
    private static JObject? ReadStageCamera(UAsset asset, Usmap m,
        FunctionExport fn)
    {
        KismetExpression[] all = fn.ScriptBytecode!
            .SelectMany(Walk).ToArray();
        var auraGetters = all.OfType<EX_FinalFunction>().Where(c => IsAuraGetter(asset, c));
        bool hasEvent = all.OfType<EX_LocalVirtualFunction>().Any(c =>
            c.VirtualFunctionName.ToString() == "SeqBattleEvent");
        if (!auraGetters.Any() || !hasEvent)
            return null;
        // Only top-level calls count here, while the presence test above walked nested expressions
        // too.
        var roots = fn.ScriptBytecode!.OfType<EX_LocalVirtualFunction>().ToArray();
        if (roots.Length != 1 || roots[0].Parameters.Length != 2 ||
            roots[0].Parameters[1] is not EX_StructConst carrier ||
            auraGetters.Any(g => g.Parameters.Length != 2 ||
                g.Parameters[0] is not EX_IntConst ||
                g.Parameters[1] is not EX_False))
            throw new InvalidDataException("Malformed NativeStageCamera body");
        // The unit ID comes from the first getter, and the next check requires every getter to use
        // that same ID.
        int unitId = ((EX_IntConst)auraGetters.First().Parameters[0]).Value;
        // The offset is the constant second operand of the only Add_VectorVector call. The
        // participants form contains no such call, so it is rejected here.
        var cameraFunctions = all.OfType<EX_FinalFunction>()
            .Where(c => IsCall(asset, c, "/Script/Engine", "KismetMathLibrary",
                "Add_VectorVector")).ToArray();
        if (unitId <= 0 || auraGetters.Any(g =>
            ((EX_IntConst)g.Parameters[0]).Value != unitId) ||
            cameraFunctions.Length != 1 ||
            cameraFunctions[0].Parameters.Length != 2 ||
            cameraFunctions[0].Parameters[1] is not EX_VectorConst point ||
            !double.IsFinite(point.Value.X) || !double.IsFinite(point.Value.Y) ||
            !double.IsFinite(point.Value.Z))
            throw new InvalidDataException("Malformed NativeStageCamera unit or offset");
        /// Use the same parser and byte comparison as the writer before
        /// accepting the shape.
        var props = SchemaProps(m, "BTL_SEQUENCE_PARAMETER");
        int frameIndex = props.FindIndex(p =>
            p.Name == "Camera_SetLookAtTarget_Frame");
        int easingIndex = props.FindIndex(p =>
            p.Name == "Camera_SetLookAtTarget_EasingType");
        // Frame 0 means no pan; values above 3600 cannot have come from SetStageCamera.
        if (carrier.Value[frameIndex] is not EX_IntConst { Value: >= 0 and <= 3600 } frameConst)
            throw new InvalidDataException("Malformed NativeStageCamera pan duration");
        int frames = frameConst.Value;
        string easing = frames <= 0 ? "Linear" :
            ExprToJson(asset, m, carrier.Value[easingIndex],
                props[easingIndex].PropertyData, false)?.Value<string>() ?? "";
        if (easing is not ("Linear" or "EaseInOut" or "EaseOut" or "EaseIn"))
            throw new InvalidDataException("Malformed NativeStageCamera pan easing");
        // StageCameraCode may add imports while rebuilding. A growing import count means the
        // original code did not reference the same imports, so the shape is refused.
        int before = asset.Imports.Count;
        // Passing the read carrier as template is enough, because the writer zeroes every field
        // and sets only the camera ones. The byte comparison therefore also requires all other
        // fields to be zero.
        var expected = StageCameraCode(asset, m, fn, carrier, unitId,
            point.Value, out _, frames, easing);
        var actual = AuraBytes(asset, fn.ScriptBytecode);
        var rebuilt = AuraBytes(asset, expected);
        // The stored ScriptBytecodeSize must agree as well, not only the serialized bytes.
        if (before != asset.Imports.Count ||
            fn.ScriptBytecodeSize != rebuilt.Item2 || actual.Item2 != rebuilt.Item2 ||
            !actual.Item1.SequenceEqual(rebuilt.Item1))
            throw new InvalidDataException("Malformed NativeStageCamera guards, target binding, native camera fields or VM offsets");
        // The result has three keys, or five with a pan, matching the key counts SetStageCamera
        // requires, so it can be fed back in.
        var set = new JObject
        {
            ["EventType"] = StageCameraEvent,
            ["NativeStageCamera_UnitId"] = unitId,
            ["NativeStageCamera_AddLocation"] = new JObject
            {
                ["x"] = point.Value.X,
                ["y"] = point.Value.Y,
                ["z"] = point.Value.Z
            }
        };
        if (frames > 0)
        {
            set["NativeStageCamera_Frame"] = frames;
            set["NativeStageCamera_EasingType"] = easing;
        }
        return set;
    }
}
