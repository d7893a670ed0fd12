/*
 * Builds, installs and reads back the bytecode of an event that hides stage actors or shows them
 * again. The generated code fills the function's actor-array local: with every Actor when hiding,
 * or with the actors carrying the unit's hidden tag when restoring. It then repeatedly takes the
 * array's last element, changes its tag and hidden state, and removes that element until the array
 * is empty. SetStageVisibility writes this code into one chosen donor function and merges its
 * dependencies. ReadStageVisibility recovers the settings from the tag and the hide call, then
 * regenerates the code and requires the same bytes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
    static KismetExpression[] StageVisibilityCode(UAsset asset, FunctionExport fn, JObject set, bool addLocals, out List<FPackageIndex> dependencies)
    {
        ValidateStageVisibility(set);
        bool restore = set.Value<bool>("NativeStageVisibility_Restore");
        // The unit id is held by the accessor for the tag. Reading back expects the tag name to be
        // StageHiddenTagPrefix followed by this id.
        var s = new StageActorAccess { asset = asset, refs = new List<FPackageIndex>(), code = new List<KismetExpression>(), unitId = set.Value<int>("NativeStageVisibility_UnitId") };
        s.actorClass = s.ClassImport("/Script/Engine", "Actor");
        s.eventClass = s.ClassImport("/Script/mucha", "CPP_BtlSequencerEvent");
        s.getter = s.MemberImport("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        s.lastIndex = s.MemberImport("/Script/Engine", "KismetArrayLibrary", "Array_LastIndex");
        // Every function is imported in both modes, so hide and restore share one import set.
        var valid = s.MemberImport("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var validIndex = s.MemberImport("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var allActorsClass = s.MemberImport("/Script/Engine", "GameplayStatics", "GetAllActorsOfClass");
        var allActorsTag = s.MemberImport("/Script/Engine", "GameplayStatics", "GetAllActorsWithTag");
        var notEqual = s.MemberImport("/Script/Engine", "KismetMathLibrary", "NotEqual_ObjectObject");
        var not = s.MemberImport("/Script/Engine", "KismetMathLibrary", "Not_PreBool");
        var addUnique = s.MemberImport("/Script/Engine", "KismetArrayLibrary", "Array_AddUnique");
        var removeItem = s.MemberImport("/Script/Engine", "KismetArrayLibrary", "Array_RemoveItem");
        var remove = s.MemberImport("/Script/Engine", "KismetArrayLibrary", "Array_Remove");
        var setHidden = s.MemberImport("/Script/Engine", "Actor", "SetActorHiddenInGame");
        s.parameter = StageEventParameter(asset, fn);
        // The actor list as ScreenPlane's Actors local: an array (16) of Actor objects (8), both under the local's name.
        var actors = new FArrayProperty { Name = FName.FromString(asset, StageActorsLocal), SerializedType = FName.FromString(asset, "ArrayProperty"),
            ArrayDim = EArrayDim.TArray, ElementSize = 16, RepNotifyFunc = FName.FromString(asset, "None"),
            Inner = new FObjectProperty { Name = FName.FromString(asset, StageActorsLocal), SerializedType = FName.FromString(asset, "ObjectProperty"),
                ArrayDim = EArrayDim.TArray, ElementSize = 8, PropertyClass = s.actorClass, RepNotifyFunc = FName.FromString(asset, "None") } };
        // SingleOrDefault throws if two properties share the local's name.
        var existing = fn.LoadedProperties.SingleOrDefault(p => p.Name.ToString() == StageActorsLocal);
        // The local is added only when it is absent and addLocals allows it. An absent local
        // without addLocals fails the type test below and throws, and an existing one must match
        // every field exactly.
        if (existing == null && addLocals)
            fn.LoadedProperties = fn.LoadedProperties.Append(actors).ToArray();
        else if (!(existing is FArrayProperty list) || list.SerializedType.ToString() != "ArrayProperty" || list.ElementSize != 16 ||
            list.ArrayDim != EArrayDim.TArray || list.PropertyFlags != EPropertyFlags.CPF_None || !(list.Inner is FObjectProperty item) ||
            item.PropertyClass.Index != s.actorClass.Index || item.ElementSize != 8 || item.ArrayDim != EArrayDim.TArray || item.PropertyFlags != EPropertyFlags.CPF_None)
            throw new InvalidDataException("Malformed NativeStageVisibility actor storage");
        // The actor-array local needs initialized storage, so a function that is not marked
        // FUNC_HasDefaults, and may not be marked here, is rejected.
        if (addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
            throw new InvalidDataException("NativeStageVisibility requires initialized local storage");
        // Jumps in end go to the return, and jumps in next skip to the step that pops the current
        // actor.
        var end = new List<EX_JumpIfNot>();
        var next = new List<EX_JumpIfNot>();
        s.AddGuard(Call(valid, s.Parameter()), end);
        if (!restore)
        {
            s.AddGuard(Call(valid, s.Unit()), end);
            // Hiding needs a valid unit and a non-empty target list whose first entry is valid.
            s.AddGuard(Call(validIndex, s.EventMember("m_TargetUnitList"), new EX_IntZero()), end);
            s.AddGuard(Call(valid, s.FirstTarget()), end);
            s.code.Add(Call(allActorsClass, s.Parameter(), new EX_ObjectConst { Value = s.actorClass }, s.StageActors()));
        }
        else
            s.code.Add(Call(allActorsTag, s.Parameter(), s.HiddenTag(), s.StageActors()));
        // The loop head is the byte size of the code so far. The checked cast throws rather than
        // wrapping.
        var loop = checked((uint)AuraBytes(asset, s.code).Size);
        // The loop ends once index 0 is invalid, that is when the array is empty.
        s.AddGuard(Call(validIndex, s.StageActors(), new EX_IntZero()), end);
        s.AddGuard(Call(valid, s.LastStageActor()), next);
        if (!restore)
        {
            // Actors hidden by others stay theirs: only visible actors get the tag.
            s.AddGuard(Call(notEqual, s.LastStageActor(), s.Unit()), next);
            s.AddGuard(Call(notEqual, s.LastStageActor(), s.FirstTarget()), next);
            s.AddGuard(Call(not, s.Context(s.LastStageActor(), new EX_InstanceVariable { Variable = s.Pointer(s.actorClass, "bHidden") },
                s.Pointer(s.actorClass, "bHidden"))), next);
            s.code.Add(Call(addUnique, s.ActorTags(), s.HiddenTag()));
            s.code.Add(s.CallOnActor(setHidden, new EX_True()));
        }
        else
        {
            s.code.Add(s.CallOnActor(setHidden, new EX_False()));
            s.code.Add(Call(removeItem, s.ActorTags(), s.HiddenTag()));
        }
        // Skipped actors land on the pop, so every pass removes exactly one element.
        foreach (var jump in next) jump.CodeOffset = checked((uint)AuraBytes(asset, s.code).Size);
        // Removing at the last index shrinks the array from the back until the loop test fails.
        s.code.Add(Call(remove, s.StageActors(), Call(s.lastIndex, s.StageActors())));
        s.code.Add(new EX_Jump { CodeOffset = loop });
        foreach (var jump in end) jump.CodeOffset = checked((uint)AuraBytes(asset, s.code).Size);
        s.code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
        s.code.Add(new EX_EndOfScript());
        dependencies = s.refs;
        return s.code.ToArray();
    }
    static void ValidateStageVisibility(JObject set)
    {
        // The set must have exactly three keys: EventType, an integer UnitId between 1 and
        // int.MaxValue, and a boolean Restore. A UnitId of 0 or 2147483648 is rejected.
        if (set.Count != 3 || set.Value<string>("EventType") != StageVisibilityEvent
            || set["NativeStageVisibility_UnitId"]?.Type != JTokenType.Integer
            || set.Value<long>("NativeStageVisibility_UnitId") is <= 0 or > int.MaxValue
            || set["NativeStageVisibility_Restore"]?.Type != JTokenType.Boolean)
            throw new InvalidDataException("NativeStageVisibility requires a positive host vision ID and boolean Restore");
    }
    static int SetStageVisibility(UAsset asset, JObject op, JObject set)
    {
        ValidateStageVisibility(set);
        string selected = op.Value<string>("export");
        // The export is chosen by ObjectName or by its 1-based export position. Empty values and
        // "*" match nothing. If a name and a position both match, two functions match and the call
        // throws.
        var matches = asset.Exports.OfType<FunctionExport>()
            .Where(f => !string.IsNullOrEmpty(selected) && selected != "*" &&
                (f.ObjectName.ToString() == selected ||
                    (asset.Exports.IndexOf(f) + 1).ToString() == selected)).ToArray();
        if (op["match"] != null || matches.Length != 1)
            throw new InvalidDataException("NativeStageVisibility requires one explicit donor function");
        var fn = matches[0];
        // The donor must hold a BTL_SEQUENCE_PARAMETER constant or already have the actor local
        // from an earlier conversion.
        if (!fn.ScriptBytecode.SelectMany(Walk).OfType<EX_StructConst>()
                .Any(sc => StructName(asset, sc.Struct) == "BTL_SEQUENCE_PARAMETER") &&
            !fn.LoadedProperties.Any(p => p.Name.ToString() == StageActorsLocal))
            throw new InvalidDataException("NativeStageVisibility requires a native battle-event donor");
        fn.ScriptBytecode = StageVisibilityCode(asset, fn, set, true, out var refs);
        // The stored size is recomputed from the new code.
        fn.ScriptBytecodeSize = AuraBytes(asset, fn.ScriptBytecode).Size;
        // New imports are added as dependencies once each, compared by package index.
        fn.CreateBeforeSerializationDependencies ??= new List<FPackageIndex>();
        foreach (var r in refs)
            if (fn.CreateBeforeSerializationDependencies.All(v => v.Index != r.Index))
                fn.CreateBeforeSerializationDependencies.Add(r);
        // The count is always 1.
        return 1;
    }
    static JObject ReadStageVisibility(UAsset asset, FunctionExport fn)
    {
        // A function without the actor local yields null.
        if (!fn.LoadedProperties.Any(p => p.Name.ToString() == StageActorsLocal)) return null;
        var body = fn.ScriptBytecode.SelectMany(Walk).ToArray();
        var tags = body.OfType<EX_NameConst>().Select(n => n.Value.ToString())
            .Where(n => n.StartsWith(StageHiddenTagPrefix)).Distinct().ToArray();
        var hidden = body.OfType<EX_FinalFunction>()
            .Where(c => IsCall(asset, c, "/Script/Engine", "Actor", "SetActorHiddenInGame")).ToArray();
        // Exactly one distinct tag with the prefix and a positive numeric suffix is required, and
        // exactly one SetActorHiddenInGame call whose argument is a bool constant. True means
        // hiding, so Restore is false.
        if (tags.Length != 1 || !int.TryParse(tags[0].Substring(StageHiddenTagPrefix.Length), out int unitId) || unitId <= 0 ||
            hidden.Length != 1 || hidden[0].Parameters.Length != 1 || !(hidden[0].Parameters[0] is EX_True || hidden[0].Parameters[0] is EX_False))
            throw new InvalidDataException("Malformed NativeStageVisibility hidden tag or actor visibility");
        var set = new JObject {
            ["EventType"] = StageVisibilityEvent,
            ["NativeStageVisibility_UnitId"] = unitId,
            ["NativeStageVisibility_Restore"] = hidden[0].Parameters[0] is EX_False
        };
        // Regenerate from the read settings and require identical bytecode.
        int before = asset.Imports.Count;
        // Regeneration runs with addLocals off. It must not change the import count, and it must
        // reproduce the recorded size and the exact bytes.
        var expected = StageVisibilityCode(asset, fn, set, false, out _);
        var current = AuraBytes(asset, fn.ScriptBytecode);
        var write = AuraBytes(asset, expected);
        if (before != asset.Imports.Count || fn.ScriptBytecodeSize != write.Size ||
            current.Size != write.Size || !current.Bytes.SequenceEqual(write.Bytes))
            throw new InvalidDataException("Malformed NativeStageVisibility guards, stage actor selection, hidden tag or VM offsets");
        return set;
    }
}
