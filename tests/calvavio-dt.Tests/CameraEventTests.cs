// The camera events (NativeStageCamera, NativeParticipantCamera midpoint/framing/focus, NativeGroundApproach)
// run through edit-kismet and read back through dump-kismet.
#nullable enable
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
using Xunit;

using static CalvavioDt.Tests.Cli;

namespace CalvavioDt.Tests;

/// <summary>
/// Each test builds a fresh BlueprintFixture in a unique temp directory. The test sends one JSON
/// "set" through edit-kismet, usually into Event_A, and then expects the package to be refused or
/// to dump back to that same JSON.
/// </summary>
public class CameraEventTests : IDisposable
{
    /// <summary>
    /// These pieces are left open for concatenation. Stage lacks its closing brace, Participant
    /// ends in ", ", Numbers begins with a space, and Focus ends at the Shot key. Focus +
    /// "\"wide\"}" therefore forms one complete object.
    /// </summary>
    const string Stage = """{"EventType": "NativeStageCamera", "NativeStageCamera_UnitId": 3, "NativeStageCamera_AddLocation": {"x": 12.5, "y": -4.5, "z": 60.0}""";
    const string Participant = """{"EventType": "NativeParticipantCamera", "NativeParticipantCamera_UnitId": 6, "NativeParticipantCamera_Frame": 60, """;
    const string Numbers = """ "NativeParticipantCamera_CenterX": 0.45, "NativeParticipantCamera_CenterY": 0.55, "NativeParticipantCamera_HeightFraction": 0.5""";
    const string Focus = Participant + Numbers + """, "NativeParticipantCamera_ZoomFactor": 1.25, "NativeParticipantCamera_Shot": """;

    readonly string dir = Path.Combine(Path.GetTempPath(), "camera-events-" + Guid.NewGuid().ToString("N"));
    readonly string usmap, bp;

    public CameraEventTests() => (usmap, bp) = BlueprintFixture.Write(dir);
    public void Dispose() => Directory.Delete(dir, true);


    /// edit-kismet with one op on Event_A; returns the written package.
    string Edit(string set, string export = "Event_A")
    {
        string ops = Path.Combine(dir, "ops.json"), output = Path.Combine(dir, "out.uasset");
        // In a $$ raw string, single braces are literal and {{...}} interpolates. The set text is
        // inserted verbatim as the JSON value of "set".
        File.WriteAllText(ops, $$"""{"export": "{{export}}", "set": {{set}}}""");
        var (code, _, err) = Run("edit-kismet", bp, ops, output, "--usmap", usmap);
        Assert.True(code == 0, err);
        return output;
    }

    /// dump-kismet of the package must show exactly the settings that were set.
    void AssertDump(string package, string set)
    {
        string json = Path.Combine(dir, "dump.json");
        var (code, _, err) = Run("dump-kismet", package, json, "--usmap", usmap);
        Assert.True(code == 0, err);
        var expected = JObject.Parse(set);
        // The dump is keyed by export index and name. DeepEquals ignores whitespace and key order,
        // but any extra, missing or changed field fails.
        var actual = JObject.Parse(File.ReadAllText(json))["1:Event_A"];
        Assert.True(JToken.DeepEquals(expected, actual), $"expected {expected}\nactual {actual}");
    }

    void RoundTrip(string set) => AssertDump(Edit(set), set);

    [Theory]
    [InlineData(Stage + "}")]
    [InlineData(Stage + """, "NativeStageCamera_Frame": 30, "NativeStageCamera_EasingType": "EaseOut"}""")]
    public void StageCameraRoundTrips(string set) => RoundTrip(set);

    [Fact]
    public void ParticipantMidpointRoundTrips() =>
        RoundTrip("""{"EventType": "NativeParticipantCamera", "NativeParticipantCamera_UnitId": 4, "NativeParticipantCamera_Frame": 24}""");

    [Theory]
    [InlineData("caster")]
    [InlineData("targets")]
    public void ParticipantFramingRoundTripsWithPanAndZoomEvents(string shot)
    {
        // The framing shots must also add events to the bytecode, so this test checks the call
        // list as well as the round trip.
        string set = Participant + Numbers + $$""", "NativeParticipantCamera_MaxFocalLength": 35.5, "NativeParticipantCamera_Shot": "{{shot}}"}""";
        string output = Edit(set);
        AssertDump(output, set);
        var asset = new UAsset(output, EngineVersion.VER_UE4_27, new Usmap(usmap));
        // Parameters[1] is the BTL_SEQUENCE_PARAMETER constant and Value[0] is EventType, its
        // first field. That byte is mapped back to a name through EventTypes.
        var types = ((FunctionExport)asset.Exports[0]).ScriptBytecode.OfType<EX_LocalVirtualFunction>()
            .Select(c => BlueprintFixture.EventTypes[((EX_ByteConst)((EX_StructConst)c.Parameters[1]).Value[0]).Value]);
        Assert.Equal(new[] { "CameraSetViewLocation", "CameraSetZoomInOut" }, types);
    }

    [Theory]
    [InlineData("caster")]
    [InlineData("targets")]
    [InlineData("participants")]
    [InlineData("destination")]
    [InlineData("targets_fit")]
    [InlineData("targets_pan")]
    [InlineData("targets_zoom")]
    [InlineData("participants_pan")]
    [InlineData("participants_zoom")]
    public void ParticipantFocusRoundTripsEveryShot(string shot)
    {
        // Only the destination shot carries an offset and a part. In the interpolated string, the
        // final "}}" produces the single brace that closes the object.
        string destination = shot == "destination"
            ? """, "NativeParticipantCamera_DestinationOffset": {"x": 25.5, "y": -10.0, "z": 0.0}, "NativeParticipantCamera_DestinationPart": "NULL_Head" """
            : "";
        RoundTrip(Focus + $"\"{shot}\"{destination}}}");
    }

    [Fact]
    public void GroundApproachRoundTrips() =>
        RoundTrip("""{"EventType": "NativeGroundApproach", "NativeGroundApproach_UnitId": 8, "NativeGroundApproach_Frame": 90, """ +
            """ "NativeGroundApproach_PartName": "NULL_Head", "NativeGroundApproach_Offset": {"x": -30.5, "y": 15.0, "z": 0.0}}""");

    /// <summary>
    /// Each bad setting must exit 1, give exactly this stderr line, and leave no output. The "*"
    /// case checks that NativeStageCamera is refused unless it names one function.
    /// </summary>
    [Theory]
    [InlineData("Event_A", """{"EventType": "NativeStageCamera", "NativeStageCamera_UnitId": 0, "NativeStageCamera_AddLocation": {"x": 1.0, "y": 2.0, "z": 3.0}}""",
        "NativeStageCamera requires a positive unit ID and finite {x,y,z} offset only")]
    [InlineData("Event_A", Stage + """, "NativeStageCamera_Frame": 0, "NativeStageCamera_EasingType": "EaseOut"}""",
        "NativeStageCamera pan requires 1-3600 frames and a supported easing type")]
    [InlineData("Event_A", Focus + "\"wide\"}",
        "NativeParticipantCamera focus requires a selected vision, caster/targets shot and native duration")]
    [InlineData("Event_A", Focus + """ "destination", "NativeParticipantCamera_DestinationOffset": {"x": 1.0, "y": 2.0, "z": 3.0}, "NativeParticipantCamera_DestinationPart": "NULL_Head"}""",
        "Destination focus requires a finite ground offset and target socket")]
    [InlineData("*", Stage + "}", "NativeStageCamera requires one explicit donor function")]
    public void RefusedSettingsWriteNothing(string export, string set, string message)
    {
        string ops = Path.Combine(dir, "ops.json"), output = Path.Combine(dir, "out.uasset");
        File.WriteAllText(ops, $$"""{"export": "{{export}}", "set": {{set}}}""");
        var (code, _, err) = Run("edit-kismet", bp, ops, output, "--usmap", usmap);
        Assert.Equal(1, code);
        Assert.Equal(message, err.Trim());
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void ReaderRefusesJumpMovedByOne()
    {
        // First throws unless the edited bytecode has an EX_JumpIfNot. Moving its CodeOffset by
        // one and writing the package through the stub must make dump-kismet refuse it.
        string output = Edit(Stage + "}"), moved = Path.Combine(dir, "moved.uasset");
        var asset = new UAsset(output, EngineVersion.VER_UE4_27, new Usmap(usmap));
        ((FunctionExport)asset.Exports[0]).ScriptBytecode.OfType<EX_JumpIfNot>().First().CodeOffset += 1;
        asset.Write(moved);
        // With no JSON path given, only the exit code and the error text are checked.
        var (code, _, err) = Run("dump-kismet", moved, "--usmap", usmap);
        Assert.Equal(1, code);
        Assert.Equal("Malformed NativeStageCamera guards, target binding, native camera fields or VM offsets", err.Trim());
    }
}
