/*
 * Recognises a compiled function as a participant camera event, rebuilds its JSON description, and
 * validates focus-event JSON against fixed limits. ReadParticipantCamera first tries the focus and
 * framing readers. If neither matches, it looks for a midpoint pattern: one vector-times-0.5
 * multiply, one SeqBattleEvent call carrying a struct constant, and getters that all name the same
 * unit. It then regenerates the bytecode from the extracted values and accepts the function only
 * if the result matches the stored bytes and offsets exactly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

public static partial class KismetTools
{
    /// <summary>
    /// Returns null when the pattern is absent and throws InvalidDataException when it is only
    /// partly present or does not reproduce byte for byte.
    /// </summary>
    private static JObject ReadParticipantCamera(UAsset asset, Usmap m, FunctionExport fn)
    {
        JObject focus = ReadParticipantFocus(asset, m, fn);
        if (focus != null) return focus;
        JObject framing = ReadParticipantFraming(asset, m, fn);
        if (framing != null) return framing;
        // Walk flattens nested expressions, so the multiply and getters are found at any depth,
        // while the SeqBattleEvent search below looks only at top-level statements.
        var exprs = fn.ScriptBytecode.SelectMany(Walk).ToArray();
        var finals = exprs.OfType<EX_FinalFunction>().Where(c => IsCall(asset, c, "/Script/Engine", "KismetMathLibrary", "Multiply_VectorFloat")).ToArray();
        if (finals.Length == 0) return null;
        var locals = fn.ScriptBytecode.OfType<EX_LocalVirtualFunction>().Where(c => c.VirtualFunctionName.ToString() == "SeqBattleEvent").ToArray();
        var getters = exprs.OfType<EX_FinalFunction>().Where(c => IsAuraGetter(asset, c)).ToArray();
        if (getters.Length == 0 || locals.Length == 0) return null;
        // Each getter must take exactly (integer constant, false), and the SeqBattleEvent call's
        // second argument must be the parameter struct, whose fields are read by position.
        if (finals.Length != 1 || finals[0].Parameters.Length != 2 || !(finals[0].Parameters[1] is EX_DoubleConst midpoint) || midpoint.Value != 0.5
            || locals.Length != 1 || locals[0].Parameters.Length != 2 || !(locals[0].Parameters[1] is EX_StructConst set)
            || getters.Any(g => g.Parameters.Length != 2 || !(g.Parameters[0] is EX_IntConst) || !(g.Parameters[1] is EX_False)))
            throw new InvalidDataException("Malformed NativeParticipantCamera midpoint or native binding");
        int unitId = ((EX_IntConst)getters[0].Parameters[0]).Value;
        if (getters.Any(g => ((EX_IntConst)g.Parameters[0]).Value != unitId)) throw new InvalidDataException("Malformed NativeParticipantCamera selected vision");
        // The struct constant stores its values in schema field order, so the frame field's index
        // in BTL_SEQUENCE_PARAMETER locates its value.
        int frameIndex = SchemaProps(m, "BTL_SEQUENCE_PARAMETER").FindIndex(p => p.Name == "Camera_SetLookAtTarget_Frame");
        if (frameIndex < 0 || !(set.Value[frameIndex] is EX_IntConst frame)) throw new InvalidDataException("Malformed NativeParticipantCamera duration");
        JObject o = new JObject{["EventType"] = ParticipantCameraEvent, ["NativeParticipantCamera_UnitId"] = unitId, ["NativeParticipantCamera_Frame"] = frame.Value};
        ValidateParticipantCamera(o);
        // The import count is captured so that any import added while staging the regenerated code
        // causes rejection.
        int imports = asset.Imports.Count;
        var code = StageCameraCode(asset, m, fn, set, unitId, new FVector(0, 0, 0), out _, frame.Value, "EaseInOut", true);
        var old = AuraBytes(asset, fn.ScriptBytecode);
        var @new = AuraBytes(asset, code);
        // Rejects unless the regenerated code keeps the stored ScriptBytecodeSize and yields the
        // same bytes, so the JSON round-trips without changing VM offsets.
        if (asset.Imports.Count != imports || fn.ScriptBytecodeSize != @new.Item2 || old.Item2 != @new.Item2 || !old.Item1.SequenceEqual(@new.Item1)) throw new InvalidDataException("Malformed NativeParticipantCamera guards, midpoint coordinates, target binding or VM offsets");
        return o;
    }

    private static void ValidateParticipantFocus(JObject set)
    {
        bool destination = set.Value<string>("NativeParticipantCamera_Shot") == "destination";
        // A destination shot carries two extra keys, DestinationOffset and DestinationPart, so it
        // needs 10 keys instead of 8; UnitId must be between 1 and int.MaxValue and Frame between
        // 1 and 120.
        if (set.Count != (destination ? 10 : 8) || set.Value<string>("EventType") != ParticipantCameraEvent || set["NativeParticipantCamera_UnitId"]?.Type != JTokenType.Integer
            || set.Value<long>("NativeParticipantCamera_UnitId") <= 0 || set.Value<long>("NativeParticipantCamera_UnitId") > int.MaxValue || set["NativeParticipantCamera_Frame"]?.Type != JTokenType.Integer
            || set.Value<long>("NativeParticipantCamera_Frame") < 1 || set.Value<long>("NativeParticipantCamera_Frame") > 120 || set["NativeParticipantCamera_Shot"]?.Type != JTokenType.String
            || set.Value<string>("NativeParticipantCamera_Shot") is not ("caster" or "targets" or "participants" or "targets_zoom" or "destination" or "targets_fit" or "targets_pan" or "participants_pan" or "participants_zoom"))
            throw new InvalidDataException("NativeParticipantCamera focus requires a selected vision, caster/targets shot and native duration");
        foreach (string key in FocusNumbers)
        {
            var token = set["NativeParticipantCamera_" + key];
            // A missing or non-numeric token becomes NaN, which then fails the range test.
            double value = token?.Type is JTokenType.Integer or JTokenType.Float ? token.Value<double>() : double.NaN;
            var range = key == "HeightFraction" ? (0.1, 0.75) : key == "ZoomFactor" ? (0.5, 3.0) : (0.15, 0.85);
            if (token?.Type is not (JTokenType.Integer or JTokenType.Float) || !double.IsFinite(value) || value < range.Item1 || value > range.Item2)
                throw new InvalidDataException("NativeParticipantCamera invalid focus parameter " + key);
        }
        if (set.Value<string>("NativeParticipantCamera_Shot") == "destination")
        {
            var offset = set["NativeParticipantCamera_DestinationOffset"] as JObject;
            // The offset must have exactly x, y and z, each with magnitude at most 10000 and z
            // exactly 0; the part name must be 1 to 128 characters.
            if (offset == null || offset.Count != 3 || new[] {"x","y","z"}.Any(k => offset[k]?.Type is not (JTokenType.Integer or JTokenType.Float) || !double.IsFinite(offset.Value<double>(k)) || Math.Abs(offset.Value<double>(k)) > 10000) || offset.Value<double>("z") != 0
                || set.Value<string>("NativeParticipantCamera_DestinationPart") is not { Length: > 0 and <= 128 })
                throw new InvalidDataException("Destination focus requires a finite ground offset and target socket");
        }
        // Keeps the framed band within 0.05 to 0.95 of the viewport, so CenterY 0.5 with
        // HeightFraction 0.75 passes (0.375 ≤ 0.45). CenterY 0.2 with the same height fails,
        // because the half height of 0.375 exceeds min(0.15, 0.75).
        if (set.Value<double>("NativeParticipantCamera_HeightFraction") / 2 > Math.Min(set.Value<double>("NativeParticipantCamera_CenterY") - 0.05, 0.95 - set.Value<double>("NativeParticipantCamera_CenterY")))
            throw new InvalidDataException("NativeParticipantCamera requested height crosses the viewport safety edge");
    }
}
