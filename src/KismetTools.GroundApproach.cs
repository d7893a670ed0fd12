/*
 * Rewrites and reads back the native ground-approach and participant-camera events inside one
 * chosen Blueprint function export. Each Set method validates a JSON settings object, picks
 * exactly one donor function, requires its SeqBattleEvent call and reuses that call's
 * BTL_SEQUENCE_PARAMETER struct constant. The Set methods then regenerate the whole bytecode,
 * recompute the stored script size and merge the new package dependencies. ReadGroundApproach goes
 * the other way: it pulls the settings out of existing bytecode, rebuilds from them and requires a
 * byte-identical result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static partial class KismetTools
{
    /// <summary>
    /// Returns 1 as the count of functions changed; every failure throws InvalidDataException
    /// instead.
    /// </summary>
    static int SetGroundApproach(UAsset asset, Usmap m, JObject op, JObject set)
    {
        ValidateGroundApproach(set);
        var selected = op.Value<string>("export");
        // The donor is chosen by object name or by 1-based export position, so "3" selects
        // Exports[2]. When op has a "match" key, or export is empty or "*", nothing matches and
        // the length check below throws.
        var fns = asset.Exports.OfType<FunctionExport>().Where(f => op["match"] == null
            && !string.IsNullOrEmpty(selected) && selected != "*"
            && (f.ObjectName.ToString() == selected || (asset.Exports.IndexOf(f) + 1).ToString() == selected)).ToArray();
        if (fns.Length != 1) throw new InvalidDataException("NativeGroundApproach requires one explicit donor function");
        var fn = fns[0];
        // SingleOrDefault throws if the function holds more than one top-level SeqBattleEvent
        // call, so only a function with exactly one such binding can be used.
        if (!(fn.ScriptBytecode?.OfType<EX_LocalVirtualFunction>().SingleOrDefault(c => c.VirtualFunctionName.ToString() == "SeqBattleEvent") is EX_LocalVirtualFunction bind) ||
            bind.Parameters.Length != 2 || !(bind.Parameters[0] is EX_LocalVariable) || !(bind.Parameters[1] is EX_StructConst parameter))
            throw new InvalidDataException("NativeGroundApproach requires the native battle-event binding");
        // Only x and y are read; the offset's z is always written as 0.
        var offset = (JObject)set["NativeGroundApproach_Offset"];
        fn.ScriptBytecode = GroundApproachCode(asset, m, fn, parameter,
            set.Value<int>("NativeGroundApproach_UnitId"), set.Value<int>("NativeGroundApproach_Frame"),
            set.Value<string>("NativeGroundApproach_PartName"),
            new FVector(offset.Value<double>("x"), offset.Value<double>("y"), 0), out var dependencies);
        // Item2 of AuraBytes is taken as the serialized length, so the stored size follows the
        // regenerated code.
        fn.ScriptBytecodeSize = AuraBytes(asset, fn.ScriptBytecode).Item2;
        fn.CreateBeforeSerializationDependencies ??= new List<FPackageIndex>();
        // Dependencies are compared by package index, so one already listed, for example -5, is
        // not added twice.
        foreach (var dependency in dependencies)
            if (fn.CreateBeforeSerializationDependencies.All(d => d.Index != dependency.Index))
                fn.CreateBeforeSerializationDependencies.Add(dependency);
        return 1;
    }

    static JObject ReadGroundApproach(UAsset asset, Usmap m, FunctionExport fn)
    {
        // Walk flattens nested expressions, so calls buried inside arguments are found too. The
        // SeqBattleEvent search below uses only the top-level statements.
        var all = fn.ScriptBytecode.SelectMany(Walk).ToArray();
        var getters = all.OfType<EX_FinalFunction>().Where(c => IsCall(asset, c, "/Script/Engine",
            "SceneComponent", "GetSocketLocation")).ToArray();
        var auras = all.OfType<EX_FinalFunction>().Where(c => IsAuraGetter(asset, c)).ToArray();
        var binds = fn.ScriptBytecode.OfType<EX_LocalVirtualFunction>().Where(c => c.VirtualFunctionName.ToString() == "SeqBattleEvent").ToArray();
        // Returning null means the function is not a ground-approach event at all, whereas a
        // partial or malformed match throws below.
        if (getters.Length == 0 || auras.Length == 0 || binds.Length == 0) return null;
        if (getters.Length != 1 || getters[0].Parameters.Length != 1 || !(getters[0].Parameters[0] is EX_NameConst part)
            || binds.Length != 1 || binds[0].Parameters.Length != 2 || !(binds[0].Parameters[1] is EX_StructConst parameter)
            || auras.Any(g => g.Parameters.Length != 2 || !(g.Parameters[0] is EX_IntConst)
                || !(g.Parameters[1] is EX_False)))
            throw new InvalidDataException("Malformed NativeGroundApproach target socket or binding");
        // Every aura getter must carry the same unit id, and the first one's id is taken as the
        // event's unit.
        var unitId = ((EX_IntConst)auras[0].Parameters[0]).Value;
        var adds = all.OfType<EX_FinalFunction>().Where(c => IsCall(asset, c, "/Script/Engine",
            "KismetMathLibrary", "Add_VectorVector")).ToArray();
        if (auras.Any(g => ((EX_IntConst)g.Parameters[0]).Value != unitId) || adds.Length != 1 || adds[0].Parameters.Length != 2
            || !(adds[0].Parameters[0] is EX_VectorConst fixedOffset))
            throw new InvalidDataException("Malformed NativeGroundApproach selected vision or offset");
        // The duration is located by the schema position of Unit_MoveToTarget_Frame within the
        // struct constant's values.
        var parameters = SchemaProps(m, "BTL_SEQUENCE_PARAMETER");
        var dur = parameter.Value[parameters.FindIndex(
            p => p.Name == "Unit_MoveToTarget_Frame")] as EX_IntConst;
        if (dur == null)
            throw new InvalidDataException("Malformed NativeGroundApproach duration");
        var result = new JObject { ["EventType"] = GroundApproachEvent,
            ["NativeGroundApproach_UnitId"] = unitId,
            ["NativeGroundApproach_Frame"] = dur.Value,
            ["NativeGroundApproach_PartName"] = part.Value.ToString() };
        result["NativeGroundApproach_Offset"] = new JObject { ["x"] = fixedOffset.Value.X,
            ["y"] = fixedOffset.Value.Y, ["z"] = fixedOffset.Value.Z };
        // The extracted settings must pass the same rules that SetGroundApproach enforces.
        ValidateGroundApproach(result);
        // Validation must stay observational on the donor's constant pool.
        int imports = asset.Imports.Count;
        // Rebuilding from the extracted values must reproduce the existing bytecode byte for byte,
        // with the same size and no new imports. Any hand-edited guard or offset that the
        // generator would not emit therefore fails the read.
        var rebuilt = GroundApproachCode(asset, m, fn, parameter, unitId,
            dur.Value, part.Value.ToString(), fixedOffset.Value, out var dependencies);
        var before = AuraBytes(asset, fn.ScriptBytecode);
        var after = AuraBytes(asset, rebuilt);
        if (asset.Imports.Count != imports || fn.ScriptBytecodeSize != after.Item2 || before.Item2 != after.Item2
            || !before.Item1.SequenceEqual(after.Item1))
            throw new InvalidDataException("Malformed NativeGroundApproach guards, height compensation, target binding or VM offsets");
        return result;
    }

    static void ValidateParticipantCamera(JObject set)
    {
        // Focus (zoom) and framing (shot) settings have their own validators. Only the legacy form
        // is checked here.
        if (set["NativeParticipantCamera_ZoomFactor"] != null) { ValidateParticipantFocus(set); return; }
        if (set["NativeParticipantCamera_Shot"] != null) { ValidateParticipantFraming(set); return; }
        // Exactly three keys are allowed: EventType, a unit id from 1 to int.MaxValue, and a frame
        // count from 1 to 120. Any extra key makes Count differ from 3.
        if (set.Count != 3 || set.Value<string>("EventType") != ParticipantCameraEvent
            || !(set["NativeParticipantCamera_UnitId"] is JToken unit) || unit.Type != JTokenType.Integer
            || unit.Value<long>() <= 0 || unit.Value<long>() > int.MaxValue
            || !(set["NativeParticipantCamera_Frame"] is JToken seconds) || seconds.Type != JTokenType.Integer
            || seconds.Value<long>() is < 1 or > 120)
            throw new InvalidDataException("NativeParticipantCamera requires one positive vision ID and 1-120 native pan frames");
    }

    static int SetParticipantCamera(UAsset asset, Usmap m, JObject op, JObject set)
    {
        ValidateParticipantCamera(set);
        if (op["match"] != null) throw new InvalidDataException("NativeParticipantCamera requires one explicit donor function");
        var selected = op.Value<string>("export");
        var fns = asset.Exports.OfType<FunctionExport>().Where(f => !string.IsNullOrEmpty(selected) && selected != "*"
            && (f.ObjectName.ToString() == selected || (asset.Exports.IndexOf(f) + 1).ToString() == selected)).ToArray();
        if (fns.Length != 1) throw new InvalidDataException("NativeParticipantCamera requires one explicit donor function");
        var fn = fns[0];
        // A null result means the function has no bytecode, which fails the binding check below.
        var existing = fn.ScriptBytecode?.OfType<EX_LocalVirtualFunction>().Where(
            c => c.VirtualFunctionName.ToString() == "SeqBattleEvent").ToArray();
        // Two bindings are accepted only when they already read back as a valid participant
        // camera. Otherwise the first of one or two calls is reused as the donor.
        if (existing != null && existing.Length == 2 && ReadParticipantCamera(asset, m, fn) == null)
            throw new InvalidDataException("NativeParticipantCamera requires a validated existing camera binding");
        var bind = existing is { Length: 1 or 2 } ? existing[0] : null;
        if (bind == null || bind.Parameters.Length != 2 || !(bind.Parameters[0] is EX_LocalVariable)
            || !(bind.Parameters[1] is EX_StructConst parameter) || StructName(asset, parameter.Struct) != "BTL_SEQUENCE_PARAMETER")
            throw new InvalidDataException("NativeParticipantCamera requires the native SeqBattleEvent donor binding");
        List<FPackageIndex> dependencies;
        // The generator is chosen in order: zoom factor, then shot, then the legacy midpoint pan
        // with a zero offset and EaseInOut over the given frames.
        fn.ScriptBytecode = set["NativeParticipantCamera_ZoomFactor"] != null
            ? ParticipantFocusCode(asset, m, fn, parameter, set, true, out dependencies)
            : set["NativeParticipantCamera_Shot"] != null
                ? ParticipantFramingCode(asset, m, fn, parameter, set, true, out dependencies)
                : StageCameraCode(asset, m, fn, parameter, set.Value<int>("NativeParticipantCamera_UnitId"),
            new FVector(), out dependencies, set.Value<int>("NativeParticipantCamera_Frame"), "EaseInOut", true);
        fn.ScriptBytecodeSize = AuraBytes(asset, fn.ScriptBytecode).Item2;
        fn.CreateBeforeSerializationDependencies ??= new List<FPackageIndex>();
        foreach (var dependency in dependencies)
            if (fn.CreateBeforeSerializationDependencies.All(d => d.Index != dependency.Index))
                fn.CreateBeforeSerializationDependencies.Add(dependency);
        // The log shows the shot name, or "legacy midpoint" when the settings have no shot key.
        Console.WriteLine($"  ~ native participant camera {fn.ObjectName}: {set.Value<string>("NativeParticipantCamera_Shot") ?? "legacy midpoint"}");
        return 1;
    }
}
