// dump-kismet and edit-kismet on the donor's struct constants, and the NativeScreenPlane and
// NativeActorRootSnapshot events written by edit-kismet and read back by dump-kismet.
#nullable enable
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
using Xunit;

using static CalvavioDt.Tests.Cli;

namespace CalvavioDt.Tests;

/// <summary>
/// Tests the edit-kismet and dump-kismet commands end to end through Cli.Run against a donor
/// blueprint from BlueprintFixture; xUnit builds a new instance for each test, so every test gets
/// its own temporary directory and its own out.uasset path.
/// </summary>
public class KismetEditTests
{
    /// <summary>
    /// Shared NativeScreenPlane prefix, left open after its trailing comma so Rear and Front can
    /// close the object with their own fields; Rear adds IsRear true and three more settings, while
    /// Front adds only IsRear false.
    /// </summary>
    const string Screen = """{"EventType": "NativeScreenPlane", "NativeScreenPlane_Id": "Plane_01", "NativeScreenPlane_SourceWidth": 512.0, "NativeScreenPlane_SourceHeight": 256.0, "NativeScreenPlane_RuntimeScale": 1.5, "NativeScreenPlane_OverscanY": 1.0, "NativeScreenPlane_FrontDepth": 300.0, "NativeScreenPlane_RearMargin": 20.0, "NativeScreenPlane_OverscanX": 1.25, """;
    const string Rear = Screen + """ "NativeScreenPlane_IsRear": true, "NativeScreenPlane_Cover": true, "NativeScreenPlane_VisionUnitId": 5, "NativeScreenPlane_ViewportRise": 0.25}""";
    const string Front = Screen + """ "NativeScreenPlane_IsRear": false}""";
    /// <summary>
    /// Shared NativeActorRootSnapshot prefix, closed three ways: Indexed as a target with an index
    /// and height fraction, Sorted as a non-target with a sort layer and placement flag, and Bare
    /// as a non-target with nothing more.
    /// </summary>
    const string Root = """{"EventType": "NativeActorRootSnapshot", "NativeActorRootSnapshot_Id": "Sprite_1", "NativeActorRootSnapshot_UnitId": 3, "NativeActorRootSnapshot_Depth": -12.5, """;
    const string Indexed = Root + """ "NativeActorRootSnapshot_IsTarget": true, "NativeActorRootSnapshot_TargetIndex": 2, "NativeActorRootSnapshot_HeightFraction": 0.5}""";
    const string Sorted = Root + """ "NativeActorRootSnapshot_IsTarget": false, "NativeActorRootSnapshot_SortLayer": -1, "NativeActorRootSnapshot_PreservePlacement": true}""";
    const string Bare = Root + """ "NativeActorRootSnapshot_IsTarget": false}""";

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, so test instances do not share a
    /// directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "kismet-edit-" + Guid.NewGuid().ToString("N"));
    readonly string usmap, bp, output;

    public KismetEditTests()
    {
        (usmap, bp) = BlueprintFixture.Write(dir);
        output = Path.Combine(dir, "out.uasset");
    }


    (int Code, string Out, string Err) Edit(string ops, string? from = null, string? to = null)
    {
        string path = Path.Combine(dir, "ops.json");
        File.WriteAllText(path, ops);
        // The arguments go in this order: command, input package, ops file, output package, then
        // the mappings; from and to default to the donor and out.uasset, and
        // SecondEditReplacesTheGeneratedEvent passes the first output back in as input.
        return Run("edit-kismet", from ?? bp, path, to ?? output, "--usmap", usmap);
    }

    JObject Dump(string package)
    {
        // Without an output path, dump-kismet prints its JSON to standard output, which is parsed
        // here; on a failing exit the captured error text becomes the assertion message.
        var (code, json, err) = Run("dump-kismet", package, "--usmap", usmap);
        Assert.True(code == 0, err);
        return JObject.Parse(json);
    }

    static void AssertJson(string expected, JToken? actual) =>
        Assert.True(JToken.DeepEquals(JObject.Parse(expected), actual), $"expected {expected}\nactual {actual}");

    /// The VM size of a function as written (the writer counts it from the bytecode).
    int Size(string package, string function) =>
        new UAsset(package, EngineVersion.VER_UE4_27, new Usmap(usmap)).Exports.OfType<FunctionExport>().Single(f => f.ObjectName.ToString() == function).ScriptBytecodeSize;

    /// The size changes edit-kismet printed for a function; they must add up to its VM size change.
    void AssertPrintedSizes(string stdout, string function)
    {
        // Sums every signed delta printed after the function's name and "(#n):", and [^\n]* keeps
        // each match on one printed line; for example, lines ending "(size +22)" and "(size -4)"
        // give 18.
        int printed = Regex.Matches(stdout, function + @" \(#\d+\):[^\n]*\(size ([-+]\d+)\)").Sum(m => int.Parse(m.Groups[1].Value));
        // A zero total also means nothing was printed, so the edit under test must show up in the
        // output.
        Assert.NotEqual(0, printed);
        Assert.Equal(Size(output, function) - Size(bp, function), printed);
    }

    [Fact]
    public void DumpKismetWritesConstantsWithEnumNamesAndNoDefaults()
    {
        string json = Path.Combine(dir, "dump.json");
        var (code, _, err) = Run("dump-kismet", bp, json, "--usmap", usmap);
        Assert.True(code == 0, err);
        var dump = JObject.Parse(File.ReadAllText(json));
        // Dump keys are "index:function name", in export order.
        Assert.Equal(new[] { "1:Event_A", "2:Event_B", "3:Event_C" }, dump.Properties().Select(p => p.Name));
        // Enum values come back as their names, and the struct type is named under "$struct".
        AssertJson("""{"$struct": "BTL_SEQUENCE_PARAMETER", "EventType": "CameraSetZoomInOut", "Camera_SetLookAtTarget_EasingType": "Linear", "Camera_SetViewLocation_EasingType": "Linear", "Camera_SetZoomInOut": true, "Camera_SetZoomInOut_Value": 1.5, "Camera_SetZoomInOut_RelativeValue": true, "Camera_SetZoomInOut_Frame": 20, "Camera_SetZoomInOut_EasingType": "EaseOut", "Unit_MoveToTarget_EasingType": "Linear", "Comment": "zoom"}""", dump["2:Event_B"]);
    }

    [Fact]
    public void EditKismetChangesOnlyMatchingConstantsAndKeepsTheVmSize()
    {
        // The first op selects every export whose constant has EventType CameraSetZoomInOut, which
        // in the donor is Event_B alone, and it rewrites EventType itself in the same op; the
        // second op addresses Event_C by name with no match.
        var (code, stdout, err) = Edit("""
            [{"export": "*", "match": {"EventType": "CameraSetZoomInOut"}, "set": {"Camera_SetZoomInOut_Frame": 5, "EventType": "CameraSetLookAtTarget"}},
             {"export": "Event_C", "set": {"Comment": "a much longer comment than before"}}]
            """);
        Assert.True(code == 0, err);
        Assert.Contains("Event_B", stdout);
        Assert.DoesNotContain("Event_A", stdout);
        var before = Dump(bp);
        var after = Dump(output);
        // Event_A was not selected, so its whole dump must be unchanged.
        Assert.Equal(before["1:Event_A"], after["1:Event_A"]);
        Assert.Equal("CameraSetLookAtTarget", (string?)after["2:Event_B"]!["EventType"]);
        Assert.Equal(5, (int)after["2:Event_B"]!["Camera_SetZoomInOut_Frame"]!);
        Assert.Equal("a much longer comment than before", (string?)after["3:Event_C"]!["Comment"]);
        AssertPrintedSizes(stdout, "Event_C");
    }

    [Fact]
    public void EditKismetRefusesAFieldTheSchemaLacksAndWritesNothing()
    {
        // The first op is valid on its own, yet the refusal of the second still stops the whole
        // run, so nothing is written.
        var (code, _, err) = Edit("""[{"export": "Event_A", "set": {"Comment": "fine"}}, {"export": "Event_B", "set": {"Camera_Roll": 1}}]""");
        Assert.Equal(1, code);
        Assert.Contains("field 'Camera_Roll' not found in BTL_SEQUENCE_PARAMETER", err);
        Assert.False(File.Exists(output));
    }

    // A match value equals the dumped value or, for text, its text after the last '/' or '.', or ends the dumped text
    // after a '/', '.' or ':'; a number never matches another number that merely ends with it.
    [Theory]
    [InlineData("""{"Comment": "look"}""", "Event_A")]
    [InlineData("""{"Comment": "/Game/Notes/x.look"}""", "Event_A")]
    [InlineData("""{"Unit_MoveToTarget_PartName": "Skeleton/NULL_Head"}""", "Event_C")]
    [InlineData("""{"Camera_SetLookAtTarget_AddLocation.z": 30}""", "Event_A")]
    [InlineData("""{"Comment": "looks"}""", "")]
    [InlineData("""{"Comment": "ook"}""", "")]
    [InlineData("""{"Camera_SetLookAtTarget_Frame": 0}""", "Event_B,Event_C")]
    [InlineData("""{"Unit_MoveToTarget_EasingBlendExp": 2.5}""", "")]
    [InlineData("""{"Camera_Roll": 0}""", "")]
    public void MatchSelectsConstantsByValueOrSuffix(string match, string expected)
    {
        // In the $$$ raw string, {{{match}}} is the interpolation and single braces stay literal
        // JSON; every matching export gets Camera_SetLookAtTarget_Id 9. For example,
        // "/Game/Notes/x.look" reduces to "look" and selects Event_A, while "ook" ends "look" with
        // no separator before it and selects nothing.
        var (code, stdout, err) = Edit($$$"""{"export": "*", "match": {{{match}}}, "set": {"Camera_SetLookAtTarget_Id": 9}}""");
        // Even the Camera_Roll case exits 0: in a match, an unknown field selects nothing, whereas
        // the same field under set is refused.
        Assert.True(code == 0, err);
        // The edited functions are read from which fixture function names appear in stdout, joined
        // in fixture order, so "Event_B,Event_C" means both and "" means none.
        var edited = string.Join(",", BlueprintFixture.Functions.Select(f => f.Name).Where(n => stdout.Contains(n)));
        Assert.Equal(expected, edited);
    }

    // A string edit changes ScriptBytecodeSize by its VM size delta: Unicode text 2 bytes a char, a shrink negative.
    [Theory]
    [InlineData("注視カメラ")]
    [InlineData("")]
    public void StringEditsChangeTheVmSizeByTheirDelta(string comment)
    {
        var (code, stdout, err) = Edit($$$"""{"export": "Event_A", "set": {"Comment": "{{{comment}}}"}}""");
        Assert.True(code == 0, err);
        // A missing or null Comment casts to null and is compared as "".
        Assert.Equal(comment, (string?)Dump(output)["1:Event_A"]!["Comment"] ?? "");
        AssertPrintedSizes(stdout, "Event_A");
    }

    // A path with an array index sets one element's member; the other elements stay.
    [Theory]
    [InlineData("Points[1].Y", """[{"$struct": "BTL_POINT", "X": 1, "Y": 2}, {"$struct": "BTL_POINT", "X": 3, "Y": 7}]""")]
    [InlineData("Points[2].Y", "'Points[2]' out of range (2)")]
    [InlineData("Comment[0]", "'Comment' is not an array constant")]
    public void ArrayIndexPathsSetOneElement(string path, string expected)
    {
        // The path is used as a set key with the value 7: Points[1].Y changes only the second
        // element's Y, Points[2] is past the end of the two-element array, and Comment is not an
        // array.
        var (code, _, err) = Edit($$$"""{"export": "Event_A", "set": {"{{{path}}}": 7}}""");
        if (code == 0) Assert.True(JToken.DeepEquals(JArray.Parse(expected), Dump(output)["1:Event_A"]!["Points"]));
        else Assert.Equal(expected, err.Trim());
    }

    [Theory]
    [InlineData(Rear)]
    [InlineData(Front)]
    [InlineData(Indexed)]
    [InlineData(Sorted)]
    [InlineData(Bare)]
    public void NativeEventRoundTrips(string set)
    {
        // The whole settings object is applied as one set, and dump-kismet must return exactly
        // those keys for Event_A.
        var (code, _, err) = Edit($$"""{"export": "Event_A", "set": {{set}}}""");
        Assert.True(code == 0, err);
        var dump = Dump(output);
        AssertJson(set, dump["1:Event_A"]);
        Assert.Equal("CameraSetZoomInOut", (string?)dump["2:Event_B"]!["EventType"]);
    }

    // A second edit replaces the generated event; locals of settings it lacks go with it.
    [Theory]
    [InlineData(Rear, Front)]
    [InlineData(Indexed, Sorted)]
    public void SecondEditReplacesTheGeneratedEvent(string first, string second)
    {
        // The first edit writes out.uasset; the second edit reads it back as input and addresses
        // the export by its dump index "1" instead of by name.
        Assert.Equal(0, Edit($$"""{"export": "Event_A", "set": {{first}}}""").Code);
        string again = Path.Combine(dir, "again.uasset");
        var (code, _, err) = Edit($$"""{"export": "1", "set": {{second}}}""", output, again);
        Assert.True(code == 0, err);
        // Because equality is exact, settings that only the first event had, such as Rear's Cover,
        // VisionUnitId and ViewportRise, or Indexed's TargetIndex, must be gone after the second
        // edit.
        AssertJson(second, Dump(again)["1:Event_A"]);
    }

    [Theory]
    [InlineData(Front, "Plane_01", "Plane-01", "NativeScreenPlane requires one sprite ID, rear flag and seven projection parameters")]
    [InlineData(Front, "OverscanX\": 1.25", "OverscanX\": 3", "NativeScreenPlane invalid projection parameter OverscanX")]
    [InlineData(Sorted, "\"NativeActorRootSnapshot_SortLayer\": -1,", "", "NativeActorRootSnapshot requires one sprite ID, host vision ID, target flag and finite layer depth")]
    [InlineData(Indexed, "IsTarget\": true", "IsTarget\": false", "NativeActorRootSnapshot requires one sprite ID, host vision ID, target flag and finite layer depth")]
    public void NativeEventRefusesBadSettingsAndWritesNothing(string set, string from, string to, string message)
    {
        // Each case breaks one valid set by text replacement: Plane_01 becomes Plane-01, OverscanX
        // becomes 3, Sorted loses its SortLayer entry, and Indexed becomes a non-target that still
        // carries TargetIndex and HeightFraction.
        var (code, _, err) = Edit($$"""{"export": "Event_A", "set": {{set.Replace(from, to)}}}""");
        Assert.Equal(1, code);
        Assert.Equal(message, err.Trim());
        Assert.False(File.Exists(output));
    }
}
