/*
 * Decodes a participant-camera focus event from a compiled Kismet function into a JSON settings
 * object, and checks a JSON framing settings object against fixed ranges. Reading matches constant
 * assignments at fixed bytecode positions, then rebuilds the bytecode from the decoded settings
 * through ParticipantFocusCode and demands a byte-identical result. A function is accepted only
 * when it has exactly the shape that regeneration from its own decoded settings reproduces.
 */
using UAssetAPI;
using UAssetAPI.CustomVersions;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static partial class KismetTools
{
    /// <summary>
    /// Returns null, not an error, when the function has no FFBE_Focus_Shot property; every other
    /// mismatch throws InvalidDataException.
    /// </summary>
    private static JObject ReadParticipantFocus(UAsset asset, Usmap m, FunctionExport fn)
    {
        if (!fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Focus_Shot"))
            return null;
        // Only the first seven statements are examined; if any of them is not an EX_Let, the array
        // is shorter than seven and the null checks below throw.
        var lets = fn.ScriptBytecode.Take(7).OfType<EX_Let>().ToArray();
        var unitId = lets.Length == 7 ? lets[0].Expression as EX_IntConst : null;
        var frame = lets.Length == 7 ? lets[1].Expression as EX_IntConst : null;
        var shot = lets.Length == 7 ? lets[2].Expression as EX_IntConst : null;
        // Shot codes run from 0 to 8, so the switch's default arm is reached only for 8 and yields
        // "participants_zoom".
        if (unitId == null || frame == null || shot == null || shot.Value < 0 || shot.Value > 8)
            throw new System.IO.InvalidDataException("Malformed NativeParticipantCamera focus settings");
        var set = new JObject { ["EventType"] = ParticipantCameraEvent, ["NativeParticipantCamera_UnitId"] = unitId.Value,
            ["NativeParticipantCamera_Frame"] = frame.Value, ["NativeParticipantCamera_Shot"] = shot.Value switch {
                0 => "caster",
                1 => "targets",
                2 => "participants",
                3 => "destination",
                4 => "targets_fit",
                5 => "targets_pan",
                6 => "targets_zoom",
                7 => "participants_pan",
                _ => "participants_zoom"
            } };
        // Entry i of FocusNumbers is read from let i+3, the statements that follow unit id, frame
        // and shot.
        for (var i = 0; i < FocusNumbers.Length; i++)
        {
            var value = lets[i + 3].Expression as EX_DoubleConst;
            if (value == null) throw new System.IO.InvalidDataException("Malformed NativeParticipantCamera focus number");
            set["NativeParticipantCamera_" + FocusNumbers[i]] = value.Value;
        }
        // Shot 3 (destination) carries two extra lets right after the first seven: an offset
        // vector at statement 7 and a part name at statement 8.
        if (shot.Value == 3)
        {
            if (fn.ScriptBytecode[7] is not EX_Let offsetLet || offsetLet.Expression is not EX_VectorConst offset ||
                fn.ScriptBytecode[8] is not EX_Let partLet || partLet.Expression is not EX_NameConst part)
                throw new System.IO.InvalidDataException("Malformed destination focus");
            set["NativeParticipantCamera_DestinationOffset"] = new JObject { ["x"] = offset.Value.X, ["y"] = offset.Value.Y, ["z"] = offset.Value.Z };
            set["NativeParticipantCamera_DestinationPart"] = part.Value.ToString();
        }
        var calls = fn.ScriptBytecode.OfType<EX_LocalVirtualFunction>().Where(c => c.VirtualFunctionName.ToString() == "SeqBattleEvent").ToArray();
        // Pan and zoom shots (5 to 8) expect one SeqBattleEvent call and all other shots expect
        // two; the payload struct is taken from the first call's second argument.
        if (calls.Length != ((shot.Value >= 5 && shot.Value <= 8) ? 1 : 2) || calls[0].Parameters.Length != 2 || calls[0].Parameters[1] is not EX_StructConst eventPayload)
            throw new System.IO.InvalidDataException("Malformed NativeParticipantCamera pan/zoom binding");
        // The import count must not change while the bytecode is regenerated. The regenerated
        // bytes must equal the stored bytes, and their size must equal ScriptBytecodeSize.
        // Together these checks make any function that differs from generated output fail whole
        // instead of being partly decoded.
        int countBefore = asset.Imports.Count;
        var projected = ParticipantFocusCode(asset, m, fn, eventPayload, set, false, out _);
        var before = AuraBytes(asset, fn.ScriptBytecode);
        var after = AuraBytes(asset, projected);
        if (asset.Imports.Count != countBefore || fn.ScriptBytecodeSize != after.Size || before.Size != after.Size || !before.Bytes.SequenceEqual(after.Bytes))
            throw new System.IO.InvalidDataException("Malformed NativeParticipantCamera focus guards, target union, projection, native camera binding or VM offsets");
        return set;
    }

    /// <summary>
    /// Throws on the first violation and returns nothing on success.
    /// </summary>
    private static void ValidateParticipantFraming(JObject set)
    {
        // Exactly eight keys are allowed. UnitId must be a positive int and Frame must run from 1
        // to 120. Only the caster and targets shots can be framed.
        if (set.Count != 8 || set.Value<string>("EventType") != ParticipantCameraEvent ||
            set["NativeParticipantCamera_UnitId"]?.Type != JTokenType.Integer ||
            set.Value<long>("NativeParticipantCamera_UnitId") is <= 0 or > int.MaxValue ||
            set["NativeParticipantCamera_Frame"]?.Type != JTokenType.Integer ||
            set.Value<long>("NativeParticipantCamera_Frame") is < 1 or > 120 ||
            set["NativeParticipantCamera_Shot"]?.Type != JTokenType.String ||
            set.Value<string>("NativeParticipantCamera_Shot") is not ("caster" or "targets"))
            throw new System.IO.InvalidDataException("NativeParticipantCamera framing requires a selected vision, caster/targets shot and native duration");
        foreach (var field in FramingNumbers)
        {
            var token = set["NativeParticipantCamera_" + field];
            // Absent or non-numeric tokens become NaN, so the range test below rejects them.
            var value = token?.Type is JTokenType.Integer or JTokenType.Float ? token.Value<double>() : double.NaN;
            // HeightFraction allows 0.1 to 0.75 and MaxFocalLength allows 8 to 80; every other
            // field allows 0.15 to 0.85.
            var (min, max) = field == "HeightFraction" ? (0.1, 0.75) : field == "MaxFocalLength" ? (8d, 80d) : (0.15, 0.85);
            if (token == null || token.Type is not (JTokenType.Integer or JTokenType.Float) || !double.IsFinite(value) || value < min || value > max)
                throw new System.IO.InvalidDataException("NativeParticipantCamera invalid framing parameter " + field);
        }
        var center = set.Value<double>("NativeParticipantCamera_CenterY");
        // Half the height must fit between the center and both 0.05 margins. A center of 0.3 with
        // a height of 0.6 gives 0.3 > min(0.25, 0.65), so it throws. A center of 0.5 with a height
        // of 0.75 gives 0.375 ≤ 0.45, so it passes.
        if (set.Value<double>("NativeParticipantCamera_HeightFraction") / 2 > System.Math.Min(center - 0.05, 0.95 - center))
            throw new System.IO.InvalidDataException("NativeParticipantCamera requested height crosses the viewport safety edge");
    }
}
