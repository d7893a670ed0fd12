/*
 * Validates a single-export Atom cue sheet asset and returns its embedded ACB payload, rewrites
 * two event functions of a cloned talk sequence to call native director functions, and wraps
 * pre-serialized struct array elements so they can be written back byte for byte. AtomBankTools
 * checks the export, its data-resource metadata and the payload header against each other.
 * ChoiceSequence relies on Patch.ClonePackage producing args[2], edits that file, writes it and
 * rereads it to confirm the edits survived. CookedStruct.Of needs a writer whose output lands in
 * the scratch stream it is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using UAssetAPI;
using UAssetAPI.Unversioned;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;
using UAssetAPI.CustomVersions;

internal static class AtomBankTools
{
    public static ReadOnlySpan<byte> Validate(UAsset asset)
    {
        if (asset.Exports.Count != 1 || asset.Exports[0] is not NormalExport export ||
            !export.ClassIndex.IsImport() || export.ClassIndex.ToImport(asset).ObjectName.ToString() != "SoundAtomCueSheet")
            throw new InvalidDataException("Expected a single SoundAtomCueSheet export");
        // Extras must hold a leading zero int32 plus at least the 8-byte ACB header, hence the
        // 12-byte minimum.
        if (asset.DataResources.Count != 1 || export.Extras.Length < 12 ||
            System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(export.Extras) != 0)
            throw new InvalidDataException("Unsupported Atom bank data-resource layout");
        FObjectDataResource resource = asset.DataResources[0];
        // The bulk data is the extras minus the 4-byte prefix, sitting at the tail of the export's
        // serialized bytes: SerialSize 1000 with 200 bytes of extras gives offset 804 and size
        // 196.
        long offset = export.SerialSize - export.Extras.Length + 4;
        long size = export.Extras.Length - 4;
        if (resource.LegacyBulkDataFlags != 0x40000 || !resource.OuterIndex.IsNull() || resource.DuplicateSerialOffset != -1)
            throw new InvalidDataException("Unsupported Atom bank bulk-data storage");
        // The resource must point exactly at that tail, and its raw size must equal its stored
        // size.
        if (resource.SerialOffset != offset || resource.SerialSize != size || resource.RawSize != size)
            throw new InvalidDataException($"Atom bank bulk metadata mismatch: offset {resource.SerialOffset}/{offset}, " +
                $"size {resource.SerialSize}/{size}, raw {resource.RawSize}/{size}");
        var payload = export.Extras.AsSpan(4);
        // The big-endian size field counts the bytes after the 8-byte header, so a field of 188
        // matches a 196-byte payload.
        if (System.Text.Encoding.ASCII.GetString(payload[..4]) != "@UTF" ||
            (long)(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(payload[4..8]) + 8ul) != payload.Length)
            throw new InvalidDataException("Atom bank ACB header does not cover the embedded payload");
        // The span views export.Extras directly, so later changes to the extras show through it.
        return payload;
    }
}

internal static class ChoiceSequence
{
    public static int Build(List<string> args, Usmap mappings)
    {
        // args[1] is the source, args[2] the output file, args[3] the new package path whose file
        // name replaces the old sequence name, and args[4] the gameplay tag name.
        string tail = Path.GetFileName(args[3]);
        var replacements = new List<(string, string)> { ("SEQ_CcommonFreeTalk", tail) };
        Patch.ClonePackage(args[1], args[2], "/Game/Sequencer/Event/FreeTalk/SEQ_CcommonFreeTalk", args[3], replacements, mappings);
        var asset = new UAsset(args[2], EngineVersion.VER_UE4_27, mappings);
        // FindIndex gives -1 when the import is absent, which FromImport turns into the null
        // index, so IsImport fails and the throw fires.
        var director = FPackageIndex.FromImport(asset.Imports.FindIndex(i => i.ObjectName.ToString() == "CPP_TalkEventSequenceDirector"));
        if (!director.IsImport()) throw new InvalidDataException("Missing native talk director");
        // Reuses an import matching both name and outer before appending a new one, so repeated
        // lookups never add duplicates.
        FPackageIndex FindOrImport(string name, string kind, FPackageIndex outer)
        {
            int existing = asset.Imports.FindIndex(i => i.ObjectName.ToString() == name && i.OuterIndex == outer);
            if (existing >= 0) return FPackageIndex.FromImport(existing);
            asset.Imports.Add(new Import("/Script/CoreUObject", kind, outer, name, false, asset));
            return FPackageIndex.FromImport(asset.Imports.Count - 1);
        }
        var choice = FindOrImport("OpenChoiceDialog", "Function", director);
        var wait = FindOrImport("DialogWait", "Function", director);
        // The package import has a null outer, and GameplayTag is imported under it to serve as
        // the struct type of the tag constant.
        var tagPackage = FindOrImport("/Script/GameplayTags", "Package", new FPackageIndex(0));
        var tag = FindOrImport("GameplayTag", "Object", tagPackage);
        // Replaces the function's whole bytecode with one final call, a return and end of script;
        // size is stored by hand, and the dependencies make the target, and the tag when a
        // parameter is passed, load before the function.
        void RewriteEvent(string name, FPackageIndex target, int size, KismetExpression[] parameters)
        {
            var function = asset.Exports.OfType<FunctionExport>().Single(x => x.ObjectName.ToString() == name);
            function.ScriptBytecode = new KismetExpression[]
            {
                new EX_FinalFunction { StackNode = target, Parameters = parameters }, new EX_Return { ReturnExpression = new EX_Nothing() }, new EX_EndOfScript()
            };
            function.ScriptBytecodeSize = size;
            function.CreateBeforeSerializationDependencies.Add(target);
            if (parameters.Length != 0) function.CreateBeforeSerializationDependencies.Add(tag);
        }
        RewriteEvent("TalkPlay_Event", choice, 40, new KismetExpression[]
        {
            new EX_StructConst { Struct = tag, StructSize = 12, Value = new KismetExpression[] {
                new EX_NameConst { Value = FName.FromString(asset, args[4]) }}}
        });
        RewriteEvent("TalkWait_Event", wait, 13, Array.Empty<KismetExpression>());
        asset.Write(args[2]);
        // Reloading from disk checks that the hand-set sizes and the three-expression bodies round
        // trip; any mismatch throws instead of returning a nonzero code.
        var output = new UAsset(args[2], EngineVersion.VER_UE4_27, mappings);
        foreach (var (name, size) in new[] { ("TalkPlay_Event", 40), ("TalkWait_Event", 13) })
        {
            var function = output.Exports.OfType<FunctionExport>().Single(x => x.ObjectName.ToString() == name);
            if (function.ScriptBytecodeSize != size || function.ScriptBytecode.Length != 3 || function.ScriptBytecode[0] is not EX_FinalFunction)
                throw new InvalidDataException("Choice function did not round trip: " + name);
        }
        Console.WriteLine("Choice sequence written: " + args[2]);
        return 0;
    }
}

/// <summary>
/// Holds an array element's serialized bytes and replays them unchanged, reporting its own property
/// type name.
/// </summary>
internal sealed class CookedStruct : StructPropertyData
{
    private const bool ArrayHeader = false;
    private const PropertySerializationContext ArrayContext = PropertySerializationContext.Array;
    private byte[] bytes = Array.Empty<byte>();
    /// <summary>
    /// Every instance field of StructPropertyData and its bases, gathered once for copying element
    /// state.
    /// </summary>
    private static readonly System.Reflection.FieldInfo[] Fields = CollectFields();
    public CookedStruct() {}
    public CookedStruct(FName name) : base(name) {}
    public override FString PropertyType => CookedType;
    private static System.Reflection.FieldInfo[] CollectFields()
    {
        var result = new List<System.Reflection.FieldInfo>();
        for (Type type = typeof(StructPropertyData); type != null && type != typeof(object); type = type.BaseType!)
            result.AddRange(type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
        return result.ToArray();
    }
    public static CookedStruct Of(StructPropertyData element, MemoryStream scratch, AssetBinaryWriter writer)
    {
        // Clearing scratch first leaves it holding only this element's bytes after the write.
        scratch.SetLength(0);
        element.Write(writer, ArrayHeader, ArrayContext);
        var value = new CookedStruct();
        // The copy is shallow, so reference fields stay shared with the source element.
        foreach (var field in Fields) field.SetValue(value, field.GetValue(element));
        // Value is emptied because the struct's content now lives only in bytes.
        value.Value = NoChildren;
        value.bytes = scratch.ToArray();
        return value;
    }
    public int Length => bytes.Length;
    public override int Write(AssetBinaryWriter writer, bool includeHeader, PropertySerializationContext serializationContext = PropertySerializationContext.Normal)
    {
        // Only a headerless array-element write matches how the bytes were produced, so every
        // other call throws.
        if (includeHeader || serializationContext != ArrayContext)
            throw new InvalidOperationException($"cooked struct {StructType} written with includeHeader={includeHeader} context={serializationContext}; it was serialized as an array element");
        writer.Write(bytes);
        return bytes.Length;
    }
    private static readonly FString CookedType = new("CalvavioCookedStructProperty");
    private static readonly List<PropertyData> NoChildren = new();
}
