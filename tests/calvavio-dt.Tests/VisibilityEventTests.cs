// NativeResonanceVisibility, NativeAuraVisibility and NativeStageVisibility through edit-kismet and dump-kismet.
using Newtonsoft.Json.Linq;
using Xunit;

using static CalvavioDt.Tests.Cli;

namespace CalvavioDt.Tests;

/// <summary>
/// Runs edit-kismet on the Event_A export of a blueprint fixture with native visibility settings,
/// and dump-kismet then checks what was written. Every test builds its own fixture in a new temp
/// directory. Accepted settings are applied as one run per settings object, each run reading the
/// previous output. Refused settings go in one ops array, which must fail with the exact message
/// and write no file.
/// </summary>
public class VisibilityEventTests
{
    /// <summary>
    /// Each prefix ends just after a boolean key, so rows append that value and any later fields.
    /// Aura's fields use the NativeAura_ prefix, not NativeAuraVisibility_.
    /// </summary>
    const string Resonance = "EventType:'NativeResonanceVisibility',NativeResonanceVisibility_UnitId:5,NativeResonanceVisibility_Restore:";
    const string Aura = "EventType:'NativeAuraVisibility',NativeAura_UnitId:4,NativeAura_IsVisible:";
    const string Stage = "EventType:'NativeStageVisibility',NativeStageVisibility_UnitId:3,NativeStageVisibility_Restore:";


    static (string Dir, string Usmap, string Blueprint) Fixture()
    {
        var dir = Path.Combine(Path.GetTempPath(), "visibility-" + Guid.NewGuid().ToString("N"));
        var (usmap, bp) = BlueprintFixture.Write(dir);
        return (dir, usmap, bp);
    }

    // Each settings object is one edit-kismet run on Event_A over the previous run's output
    // (a later run rewrites an already generated event); dump-kismet then shows exactly the last settings.
    [Theory]
    [InlineData("{" + Resonance + "false,NativeResonanceVisibility_HideAura:true}")]
    [InlineData("{" + Resonance + "false,NativeResonanceVisibility_HideAura:true}", "{" + Resonance + "false}")]
    [InlineData("{" + Resonance + "false,NativeResonanceVisibility_HideAura:false}", "{" + Resonance + "true}")]
    [InlineData("{" + Aura + "true}")]
    [InlineData("{" + Aura + "false}")]
    [InlineData("{" + Stage + "false}")]
    [InlineData("{" + Stage + "false}", "{" + Stage + "true}")]
    public void EditThenDumpShowsTheSettings(params string[] sets)
    {
        var (dir, usmap, bp) = Fixture();
        for (int i = 0; i < sets.Length; i++)
        {
            var ops = Path.Combine(dir, $"ops{i}.json");
            // Each run's ops file holds a single op object, whereas the refusal test passes an
            // array.
            File.WriteAllText(ops, new JObject { ["export"] = "Event_A", ["set"] = JObject.Parse(sets[i]) }.ToString());
            var output = Path.Combine(dir, $"out{i}.uasset");
            var edit = Run("edit-kismet", bp, ops, output, "--usmap", usmap);
            Assert.True(edit.Code == 0, edit.Err);
            // The next run reads this output, so the final dump reflects every run.
            bp = output;
        }
        var json = Path.Combine(dir, "dump.json");
        var dump = Run("dump-kismet", bp, json, "--usmap", usmap);
        Assert.True(dump.Code == 0, dump.Err);
        var functions = JObject.Parse(File.ReadAllText(json));
        // DeepEquals ignores member order but not extra members. In the second row, HideAura from
        // the first run must be absent after a run that leaves it out.
        Assert.True(JToken.DeepEquals(JObject.Parse(sets[^1]), functions["1:Event_A"]), functions["1:Event_A"]?.ToString());
    }

    // A refused setting fails with its validator's message and writes nothing.
    [Theory]
    [InlineData("{" + Stage + "'true'}", "NativeStageVisibility requires a positive host vision ID and boolean Restore")]
    [InlineData("{EventType:'NativeAuraVisibility',NativeAura_UnitId:2147483648,NativeAura_IsVisible:true}",
        "NativeAuraVisibility requires a boolean and one positive NativeAura_UnitId")]
    // Event_A no longer holds a BTL_SEQUENCE_PARAMETER constant once the aura event replaced its body.
    [InlineData("{" + Aura + "true}|{" + Resonance + "true}", "NativeResonanceVisibility requires a native battle-event donor")]
    public void RefusedSettingsWriteNothing(string sets, string message)
    {
        var (dir, usmap, bp) = Fixture();
        var ops = Path.Combine(dir, "ops.json");
        // Splitting on '|' gives several ops in one ops array and one run, so the second op sees
        // the body that the first one wrote.
        File.WriteAllText(ops, new JArray(sets.Split('|').Select(s => new JObject { ["export"] = "Event_A", ["set"] = JObject.Parse(s) })).ToString());
        var output = Path.Combine(dir, "out.uasset");
        var edit = Run("edit-kismet", bp, ops, output, "--usmap", usmap);
        Assert.Equal(1, edit.Code);
        // The whole trimmed stderr must equal the message, so any extra output also fails the
        // test.
        Assert.Equal(message, edit.Err.Trim());
        Assert.False(File.Exists(output));
    }
}
