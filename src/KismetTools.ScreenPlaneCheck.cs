/*
 * Validates the JSON object for a native screen plane event and throws InvalidDataException if the
 * key count, the event type, the ID, the flags or any numeric projection parameter breaks its
 * rule.
 */
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.Unversioned;

public static partial class KismetTools
{
    private static void ValidateScreenPlane(JObject set)
    {
        // The exact count allows no unknown keys: ten required ones plus one for each optional key
        // present, so a set with Cover and ViewportRise must have exactly 12 keys. VisionUnitId is
        // read as long so that values above int.MaxValue are rejected.
        if (set.Count != 10 + (set.ContainsKey("NativeScreenPlane_Cover") ? 1 : 0) + (set.ContainsKey("NativeScreenPlane_VisionUnitId") ? 1 : 0) + (set.ContainsKey("NativeScreenPlane_ViewportRise") ? 1 : 0)
            || (set.ContainsKey("NativeScreenPlane_ViewportRise") && (set["NativeScreenPlane_ViewportRise"]?.Type is not (JTokenType.Float or JTokenType.Integer)
                || !double.IsFinite(set.Value<double>("NativeScreenPlane_ViewportRise")) || set.Value<double>("NativeScreenPlane_ViewportRise") is < -0.5 or > 0.5))
            || (set.ContainsKey("NativeScreenPlane_VisionUnitId") && (set["NativeScreenPlane_VisionUnitId"]?.Type != JTokenType.Integer
                || set.Value<long>("NativeScreenPlane_VisionUnitId") is <= 0 or > int.MaxValue))
            || (set.ContainsKey("NativeScreenPlane_Cover") && set["NativeScreenPlane_Cover"]?.Type != JTokenType.Boolean)
            || set.Value<string>("EventType") != ScreenPlaneEvent
            || set["NativeScreenPlane_Id"]?.Type != JTokenType.String
            || set.Value<string>("NativeScreenPlane_Id") is not { Length: > 0 and <= 128 } id
            || id.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')
            || set["NativeScreenPlane_IsRear"]?.Type != JTokenType.Boolean) throw new InvalidDataException("NativeScreenPlane requires one sprite ID, rear flag and seven projection parameters");
        foreach (string number in ScreenNumbers)
        {
            JToken? token = set["NativeScreenPlane_" + number];
            // Non-numeric or missing tokens become NaN and are rejected below.
            double value = token?.Type is JTokenType.Float or JTokenType.Integer ? token.Value<double>() : double.NaN;
            // Bounds are inclusive, so a RuntimeScale of 0.01 passes and 0.009 fails. Names not
            // matched here fall back to 1 to 10000.
            var (minimum, maximum) = number switch
            {
                "SourceWidth" or "SourceHeight" => (1d, 8192d),
                "RuntimeScale" => (0.01, 100d),
                "OverscanX" or "OverscanY" => (1d, 2d),
                _ => (1d, 10000d)
            };
            if (token?.Type is not (JTokenType.Float or JTokenType.Integer) || !double.IsFinite(value) || value < minimum || value > maximum) throw new InvalidDataException($"NativeScreenPlane invalid projection parameter {number}");
        }
    }
}
