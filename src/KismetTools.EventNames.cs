/*
 * Holds the event type names, name prefixes and aura asset identifiers for KismetTools, and checks
 * that a parsed JSON object is a well-formed root snapshot event. Every rule sits in one boolean
 * expression. If any rule fails, the method throws an InvalidDataException with a single fixed
 * message.
 */
using Newtonsoft.Json.Linq;

public static partial class KismetTools
{
    /// <summary>
    /// Each Native name is an event type string. RootSnapshotEvent is the one that
    /// ValidateRootSnapshot compares exactly against the EventType value.
    /// </summary>
    private const string RootSnapshotEvent = "NativeActorRootSnapshot";
    private const string RootPrefix = "FFBE_Root_";
    private const string GroundApproachEvent = "NativeGroundApproach";
    private const string ParticipantCameraEvent = "NativeParticipantCamera";
    private const string FocusPrefix = "FFBE_Focus_";
    private const string FramingPrefix = "FFBE_Framing_";
    private const string ResonanceVisibilityEvent = "NativeResonanceVisibility";
    private const string ResonanceVisibilityPrefix = "FFBE_ResonanceVisibility_";
    private const string ScreenPlaneEvent = "NativeScreenPlane";
    private const string ScreenPrefix = "FFBE_Screen_";
    private const string AuraEvent = "NativeAuraVisibility";
    private const string AuraGetter = "GetBattleUnitByUnitIdWithVision";
    /// <summary>
    /// The package path ends with AuraAssetName, so keep the two in step if either changes.
    /// </summary>
    private const string AuraAssetPackage = "/Game/Effect/04_BTL/VisionAura/NS_EF_BTL_VisionAura_AuraOnly";
    private const string AuraAssetName = "NS_EF_BTL_VisionAura_AuraOnly";
    private const string StageCameraEvent = "NativeStageCamera";
    private const string StageVisibilityEvent = "NativeStageVisibility";
    private const string StageActorsLocal = "FFBE_StageActors";
    private const string StageHiddenTagPrefix = "FFBE_StageHidden_";

    /// <summary>
    /// Accepts the object only if its keys are the five required ones plus any of four optional
    /// ones. Any missing, extra or wrongly typed entry throws.
    /// </summary>
    private static void ValidateRootSnapshot(JObject set)
    {
        // The key count works together with the per-key checks: with SortLayer and
        // PreservePlacement present, 5 + 2 = 7 keys are needed, so an unknown eighth key fails.
        // PreservePlacement must be a boolean, needs SortLayer and excludes HeightFraction.
        // HeightFraction is a finite number from 0 to 1. SortLayer is the integer -2 or -1.
        // TargetIndex is an integer from 0 to 15 and needs IsTarget true. Id must have 1 to 128
        // ASCII letters, digits or underscores. UnitId must be from 1 to int.MaxValue. Depth must
        // be finite with a magnitude of at most 1000.
        if (set.Count != 5 + (set.ContainsKey("NativeActorRootSnapshot_TargetIndex") ? 1 : 0)
            + (set.ContainsKey("NativeActorRootSnapshot_HeightFraction") ? 1 : 0)
            + (set.ContainsKey("NativeActorRootSnapshot_SortLayer") ? 1 : 0)
            + (set.ContainsKey("NativeActorRootSnapshot_PreservePlacement") ? 1 : 0) ||
            (set.ContainsKey("NativeActorRootSnapshot_PreservePlacement")
                && (set["NativeActorRootSnapshot_PreservePlacement"]?.Type != JTokenType.Boolean
                    || !set.ContainsKey("NativeActorRootSnapshot_SortLayer")
                    || set.ContainsKey("NativeActorRootSnapshot_HeightFraction"))) ||
            (set.ContainsKey("NativeActorRootSnapshot_HeightFraction")
                && (set["NativeActorRootSnapshot_HeightFraction"]?.Type is not (JTokenType.Float or JTokenType.Integer)
                    || !double.IsFinite(set.Value<double>("NativeActorRootSnapshot_HeightFraction"))
                    || set.Value<double>("NativeActorRootSnapshot_HeightFraction") is < 0 or > 1)) ||
            (set.ContainsKey("NativeActorRootSnapshot_SortLayer")
                && (set["NativeActorRootSnapshot_SortLayer"]?.Type != JTokenType.Integer
                    || set.Value<long>("NativeActorRootSnapshot_SortLayer") is not (-2 or -1))) ||
            (set.ContainsKey("NativeActorRootSnapshot_TargetIndex")
                && (set["NativeActorRootSnapshot_TargetIndex"]?.Type != JTokenType.Integer
                    || set.Value<long>("NativeActorRootSnapshot_TargetIndex") is < 0 or > 15
                    || !set.Value<bool>("NativeActorRootSnapshot_IsTarget"))) ||
            set.Value<string>("EventType") != RootSnapshotEvent ||
            set["NativeActorRootSnapshot_Id"]?.Type != JTokenType.String ||
            set.Value<string>("NativeActorRootSnapshot_Id") is not { } rowId ||
            rowId.Length is <= 0 or > 128 ||
            rowId.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_') ||
            set["NativeActorRootSnapshot_UnitId"]?.Type != JTokenType.Integer ||
            set.Value<long>("NativeActorRootSnapshot_UnitId") is <= 0 or > int.MaxValue ||
            set["NativeActorRootSnapshot_IsTarget"]?.Type != JTokenType.Boolean ||
            set["NativeActorRootSnapshot_Depth"]?.Type is not (JTokenType.Float or JTokenType.Integer) ||
            !double.IsFinite(set.Value<double>("NativeActorRootSnapshot_Depth")) ||
            Math.Abs(set.Value<double>("NativeActorRootSnapshot_Depth")) > 1000)
        {
            // The same message covers every failed rule, so it does not say which key was wrong.
            throw new InvalidDataException("NativeActorRootSnapshot requires one sprite ID, host vision ID, target flag and finite layer depth");
        }
    }
}
