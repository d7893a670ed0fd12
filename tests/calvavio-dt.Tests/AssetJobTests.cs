// make-texture, make-choice and extract-acb on the Ss6Fixtures donors.
#nullable enable
using System.Buffers.Binary;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
using Xunit;

using static CalvavioDt.Tests.Cli;

namespace CalvavioDt.Tests;

/// <summary>
/// Each test gets a fresh temp directory with a unique Guid suffix. The constructor fills it with
/// the Ss6 mappings and Dispose deletes the whole tree, so donors and outputs from one test never
/// reach another.
/// </summary>
public class AssetJobTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), "assetjobs-" + Guid.NewGuid().ToString("N"));
    readonly string usmap;

    /// <summary>
    /// Ss6Fixtures.Usmap gives a mappings path under dir. The same path feeds every Open and every
    /// --usmap argument, so the tool and the reader parse with identical schemas.
    /// </summary>
    public AssetJobTests() => usmap = Ss6Fixtures.Usmap(dir);

    public void Dispose() => Directory.Delete(dir, true);


    /// <summary>
    /// Re-reads a package the tool wrote, through the stub UAsset, which loads the .uexp beside the
    /// path. Every assertion after a run therefore checks what is actually on disk.
    /// </summary>
    UAsset Open(string path) => new(path, EngineVersion.VER_UE4_27, new Usmap(usmap));

    /// <summary>
    /// 64 bytes is exactly 4 x 4 pixels at 4 bytes each for PF_B8G8R8A8. 63 is one byte short and
    /// must be refused.
    /// </summary>
    [Theory]
    [InlineData(64, "4x4 payload=64B (was 16B) re-parse OK")]
    [InlineData(63, "PF_B8G8R8A8 4x4 needs a 64-byte payload, got 63")]
    public void MakeTextureWrapsAPayloadOfTheFormatsLength(int length, string expected)
    {
        string pixels = Path.Combine(dir, "pixels.bgra"), output = Path.Combine(dir, "out", "T_New.uasset");
        // The values i*3 make every byte distinct (0, 3, ..., 189 for 64 bytes), so a payload
        // copied at a shifted offset fails the slice comparison further down.
        var raw = Enumerable.Range(0, length).Select(i => (byte)(i * 3)).ToArray();
        File.WriteAllBytes(pixels, raw);
        // TA_Wrap drops AddressX, so the property block shrinks and the data resource offset is fixed after the re-open.
        var (code, stdout, stderr) = Run("make-texture", Ss6Fixtures.Texture(dir, usmap), pixels, "4", "4", output, "T_Donor", "T_New",
            "--pixel-format", "PF_B8G8R8A8", "--address-x", "Wrap", "--compression", "EditorIcon", "--usmap", usmap);
        // On refusal the tool must exit 1, name the expected and actual lengths on stderr, and
        // leave no output file. The return skips the re-open.
        if (length != 64) { Assert.Equal(1, code); Assert.Contains(expected, stderr); Assert.False(File.Exists(output)); return; }
        Assert.True(code == 0, stderr);
        Assert.Contains($"make-texture: {output} {expected}", stdout);
        Assert.Contains("data resource offset fixed", stdout);

        // Each check below follows a requested option: the new object name and folder, AddressX
        // gone after --address-x Wrap, and CompressionSettings set to TC_EditorIcon.
        var asset = Open(output);
        var export = (NormalExport)asset.Exports[0];
        Assert.Equal("/Game/Test/T_New", asset.FolderName.Value);
        Assert.Equal("T_New", export.ObjectName.ToString());
        Assert.DoesNotContain(export.Data, p => p.Name.ToString() == "AddressX");
        Assert.Equal("TC_EditorIcon", export.Data.OfType<UAssetAPI.PropertyTypes.Objects.EnumPropertyData>().Single(p => p.Name.ToString() == "CompressionSettings").Value.ToString());
        // The first property is a struct whose first member is the IntPoint, checked as {4, 4}.
        Assert.Equal(new[] { 4, 4 }, ((IntPointPropertyData)((StructPropertyData)export.Data[0]).Value[0]).Value);
        var extras = export.Extras;
        // The extras are checked at fixed offsets: 4 at 44 and at 48, and at 20 an int64 equal to
        // the extras length minus 28.
        Assert.Equal(4, BinaryPrimitives.ReadInt32LittleEndian(extras.AsSpan(44)));
        Assert.Equal(4, BinaryPrimitives.ReadInt32LittleEndian(extras.AsSpan(48)));
        Assert.Equal(extras.Length - 28, BinaryPrimitives.ReadInt64LittleEndian(extras.AsSpan(20)));
        var resource = asset.DataResources[0];
        Assert.Equal(64, resource.SerialSize);
        // SerialOffset counts from the export's first byte, and the extras follow the property
        // block, whose size is SerialSize minus the extras length. For example, with SerialSize
        // 300, 200 bytes of extras and SerialOffset 160, the payload starts at index 60 of extras.
        long start = resource.SerialOffset - (export.SerialSize - extras.Length);
        Assert.Equal(raw, extras[(int)start..(int)(start + 64)]);
        // The int right after the 64 payload bytes must also read 4.
        Assert.Equal(4, BinaryPrimitives.ReadInt32LittleEndian(extras.AsSpan((int)start + 64)));
    }

    [Fact]
    public void MakeChoiceOpensTheChoiceDialogWithTheTag()
    {
        string output = Path.Combine(dir, "SEQ_ChoiceTest.uasset"), package = "/Game/Sequencer/Event/FreeTalk/SEQ_ChoiceTest";
        var (code, stdout, stderr) = Run("make-choice", Ss6Fixtures.FreeTalk(dir, usmap), output, package, "Talk.Choice.Test", "--usmap", usmap);
        Assert.True(code == 0, stderr);
        Assert.Contains("Choice sequence written: " + output, stdout);

        var asset = Open(output);
        Assert.Equal(package, asset.FolderName.Value);
        Assert.DoesNotContain(asset.GetNameMapIndexList(), n => n.Value.Contains("SEQ_CcommonFreeTalk"));
        // Single fails if the function name is missing or repeated, and the cast fails unless the
        // function's first expression is a final-function call.
        EX_FinalFunction Call(string function) =>
            (EX_FinalFunction)asset.Exports.OfType<FunctionExport>().Single(f => f.ObjectName.ToString() == function).ScriptBytecode[0];
        var play = Call("TalkPlay_Event");
        // ToImport throws for an export or a null index, so this also asserts that the call target
        // is an import.
        var target = play.StackNode.ToImport(asset);
        Assert.Equal("OpenChoiceDialog", target.ObjectName.ToString());
        Assert.Equal("CPP_TalkEventSequenceDirector", target.OuterIndex.ToImport(asset).ObjectName.ToString());
        var tag = Assert.IsType<EX_StructConst>(Assert.Single(play.Parameters));
        Assert.Equal("GameplayTag", tag.Struct.ToImport(asset).ObjectName.ToString());
        Assert.Equal("Talk.Choice.Test", Assert.IsType<EX_NameConst>(Assert.Single(tag.Value)).Value.ToString());
        var wait = Call("TalkWait_Event");
        Assert.Equal("DialogWait", wait.StackNode.ToImport(asset).ObjectName.ToString());
        Assert.Empty(wait.Parameters);
    }

    /// <summary>
    /// A sizeSkew of 1 makes the cue sheet's recorded size disagree with its payload, reported as
    /// 33/32. extract-acb must then refuse and write no .acb.
    /// </summary>
    [Theory]
    [InlineData(0, null)]
    [InlineData(1, "Atom bank bulk metadata mismatch: offset ")]
    public void ExtractAcbWritesTheEmbeddedPayloadOfAConsistentCueSheet(int sizeSkew, string? error)
    {
        // CueSheet returns both the package path and the exact bytes that extraction should
        // produce.
        var (cueSheet, payload) = Ss6Fixtures.CueSheet(dir, usmap, sizeSkew);
        string output = Path.Combine(dir, "bank.acb");
        var (code, _, stderr) = Run("extract-acb", cueSheet, output, "--usmap", usmap);
        if (error != null) { Assert.Equal(1, code); Assert.Contains(error, stderr); Assert.Contains("size 33/32", stderr); Assert.False(File.Exists(output)); return; }
        Assert.True(code == 0, stderr);
        // The extracted file must match the embedded payload byte for byte.
        Assert.Equal(payload, File.ReadAllBytes(output));
    }
}
