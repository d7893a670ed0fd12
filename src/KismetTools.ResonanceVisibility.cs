/*
 * Generates, installs and checks Kismet bytecode for a battle event that hides actors or shows
 * them again. ResonanceVisibilityCode writes the script. It first stores the settings in int
 * locals. In hide mode it walks the CPP_BtlUnit actors, tagging and hiding matching Niagara aura
 * components and non-target actors. In restore mode it finds those actors again by tag and unhides
 * them. SetResonanceVisibility replaces one chosen donor function's bytecode and merges the new
 * dependencies. ReadResonanceVisibility rebuilds the settings from the leading Let statements,
 * regenerates the code and requires the stored bytecode to match it byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;
using UAssetAPI.FieldTypes;

public static partial class KismetTools
{
    /// <summary>
    /// With addLocals true it adds the locals and sets FUNC_HasDefaults; with false it only
    /// reproduces the code, which ReadResonanceVisibility uses for comparison. The statement order
    /// is fixed: UnitId, Restore and then the optional HideAura Let come first, because the reader
    /// expects them at bytecode positions 0, 1 and 2.
    /// </summary>
    static KismetExpression[] ResonanceVisibilityCode(UAsset asset, FunctionExport fn, JObject set, bool addLocals, out List<FPackageIndex> dependencies)
    {
        var t = new NativeResonanceVisibility { asset = asset, fn = fn, addLocals = addLocals };
        // Validation runs before any value is read from the settings or any package reference is
        // created.
        ValidateResonanceVisibility(set);
        t.unitId = set.Value<int>("NativeResonanceVisibility_UnitId");
        bool restore = set.Value<bool>("NativeResonanceVisibility_Restore");
        // Whether the key is present, not its value, decides whether a HideAura local and Let
        // exist. Without the key, hideAura is still true, so the aura pass is emitted but no third
        // Let is stored.
        bool auraMode = set.ContainsKey("NativeResonanceVisibility_HideAura");
        // A missing choice keeps the historical default.
        bool hideAura = set.Value<bool?>("NativeResonanceVisibility_HideAura") ?? true;
        // Created ahead of every lookup; it is handed back as dependencies at the end.
        t.refs = new List<FPackageIndex>();
        t.actorClass = t.Cls("/Script/Engine", "Actor");
        t.componentClass = t.Cls("/Script/Engine", "ActorComponent");
        var sceneClass = t.Cls("/Script/Engine", "SceneComponent");
        var niagaraClass = t.Cls("/Script/Niagara", "NiagaraComponent");
        t.battleClass = t.Cls("/Script/mucha", "CPP_BtlUnit");
        t.eventClass = t.Cls("/Script/mucha", "CPP_BtlSequencerEvent");
        // Compiled Blueprint native structs are CoreUObject structs whose
        // StructPackage is the complete /Script/mucha package, not a nested
        // mucha path.
        t.entryStruct = t.I("/Script/CoreUObject", "SsNiagaraData", "ScriptStruct",
            t.Package("/Script/mucha"));
        var auraAssetClass = t.I("/Script/Niagara", AuraAssetName, "NiagaraSystem",
            t.Package(AuraAssetPackage));
        t.getter = t.Fn("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        var valid = t.Fn("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var allActorsClass = t.Fn("/Script/Engine", "GameplayStatics", "GetAllActorsOfClass");
        var allActorsTag = t.Fn("/Script/Engine", "GameplayStatics", "GetAllActorsWithTag");
        var getAuraAsset = t.Fn("/Script/Niagara", "NiagaraComponent", "GetAsset");
        var getOwner = t.Fn("/Script/Engine", "ActorComponent", "GetOwner");
        var getComponents = t.Fn("/Script/Engine", "Actor", "GetComponentsByTag");
        var setActorHidden = t.Fn("/Script/Engine", "Actor", "SetActorHiddenInGame");
        var setSceneHidden = t.Fn("/Script/Engine", "SceneComponent", "SetHiddenInGame");
        t.parameter = StageEventParameter(t.asset, t.fn);
        t.Local("UnitId", new FGenericProperty(), "IntProperty", 4);
        t.Local("Restore", new FGenericProperty(), "IntProperty", 4);
        t.Local("Index", new FGenericProperty(), "IntProperty", 4);
        // A settings object without an aura choice drops any earlier aura marker.
        if (t.addLocals && !auraMode)
            t.fn.LoadedProperties = t.fn.LoadedProperties
                .Where(p => p.Name.ToString() != "FFBE_ResonanceVisibility_HideAura").ToArray();
        if (auraMode)
            t.Local("HideAura", new FGenericProperty(), "IntProperty", 4);
        t.AddObjectArray("Actors", t.actorClass);
        t.AddObjectArray("Components", t.componentClass);
        // When only regenerating, nothing is added, so the function must already carry
        // FUNC_HasDefaults from an earlier install or the next line throws.
        if (t.addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
            throw new InvalidDataException("NativeResonanceVisibility requires initialized local storage");
        t.code = new List<KismetExpression> {
            t.Assign("UnitId", new EX_IntConst { Value = t.unitId }),
            t.Assign("Restore", new EX_IntConst { Value = restore ? 1 : 0 })
        };
        if (auraMode) t.code.Add(t.Assign("HideAura", new EX_IntConst { Value = hideAura ? 1 : 0 }));
        // Every exit collected here lands on the final return once patched. These exits are an
        // invalid argument, an invalid target, and the outer loop running out of actors.
        var notReady = new List<EX_JumpIfNot>();
        t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.Arg() }), notReady);
        if (!restore)
        {
            t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.Target() }), notReady);
            t.code.Add(Call(allActorsClass, new KismetExpression[] { t.Arg(),
                new EX_ObjectConst { Value = t.battleClass }, t.L("Actors") }));
            // Loop head: while Actors still has an index 0, the last element is processed and then
            // removed, so the array is used as a stack until it is empty.
            var restoreStart = t.Offset();
            t.AddJumpIfNot(Call(t.Arr("Array_IsValidIndex"), new KismetExpression[] {
                t.L("Actors"), new EX_IntZero() }), notReady);
            var actorReady = new List<EX_JumpIfNot>();
            t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.LastActor() }), actorReady);
            // Only components whose asset equals the aura NiagaraSystem import and which are still
            // visible get tagged. Because of this, restore never unhides a component that was
            // hidden before this event ran.
            if (hideAura)
            {
                // Hidden aura components and their owners are tagged so that
                // the restore pass finds them again by tag.
                t.code.Add(t.Assign("Index", new EX_IntZero()));
                // Despite its name, this offset is the head of the component loop; the jump after
                // the increment returns here.
                var auraEnd = t.Offset();
                var auraDone = new List<EX_JumpIfNot>();
                var hasAuraIndex = new List<EX_JumpIfNot>();
                t.AddJumpIfNot(Call(t.Arr("Array_IsValidIndex"), new KismetExpression[] {
                    t.Component(), t.L("Index") }), auraDone);
                t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.Niagara() }), hasAuraIndex);
                t.AddJumpIfNot(Call(t.Math("EqualEqual_ObjectObject"), new KismetExpression[] {
                    t.Fn(t.Niagara(), getAuraAsset), new EX_ObjectConst { Value = auraAssetClass } }), hasAuraIndex);
                t.AddJumpIfNot(Call(t.Math("Not_PreBool"), new KismetExpression[] {
                    t.Member(t.Niagara(), sceneClass, "bHiddenInGame") }), hasAuraIndex);
                t.AddJumpIfNot(Call(valid, new KismetExpression[] {
                    t.Fn(t.Niagara(), getOwner) }), hasAuraIndex);
                t.code.Add(Call(t.Arr("Array_AddUnique"), new KismetExpression[] {
                    t.ComponentTags(t.Niagara()), t.Name("Aura") }));
                t.code.Add(Call(t.Arr("Array_AddUnique"), new KismetExpression[] {
                    t.Tags(t.Fn(t.Niagara(), getOwner)), t.Name("AuraOwner") }));
                // SetHiddenInGame takes the new hidden state and whether to propagate to children;
                // here children are not propagated to.
                t.code.Add(t.Fn(t.Niagara(), setSceneHidden, new KismetExpression[] {
                    new EX_True(), new EX_False() }));
                // A failed check on the current component jumps past the tagging to the increment,
                // so the loop moves to the next index instead of leaving.
                t.PatchJumps(hasAuraIndex);
                t.code.Add(t.Assign("Index", Call(t.Math("Add_IntInt"), new KismetExpression[] {
                    t.L("Index"), new EX_IntConst { Value = 1 } })));
                t.code.Add(new EX_Jump { CodeOffset = auraEnd });
                // Once Index is out of range, the loop exits to the actor checks below.
                t.PatchJumps(auraDone);
            }
            // The target itself, any actor in the unit target list, and any actor that is already
            // hidden are all skipped. As a result, only actors this pass hid carry the Hidden tag
            // that restore looks for.
            t.AddJumpIfNot(Call(t.Math("NotEqual_ObjectObject"), new KismetExpression[] {
                t.LastActor(), t.Target() }), actorReady);
            t.AddJumpIfNot(Call(t.Math("Not_PreBool"), new KismetExpression[] {
                Call(t.Arr("Array_Contains"), new KismetExpression[] { t.UnitTargets(), t.LastActor() }) }), actorReady);
            t.AddJumpIfNot(Call(t.Math("Not_PreBool"), new KismetExpression[] {
                t.Member(t.LastActor(), t.actorClass, "bHidden") }), actorReady);
            t.code.Add(Call(t.Arr("Array_AddUnique"), new KismetExpression[] {
                t.Tags(t.LastActor()), t.Name("Hidden") }));
            t.code.Add(t.Fn(t.LastActor(), setActorHidden, new KismetExpression[] { new EX_True() }));
            t.PatchJumps(actorReady);
            // Removing the last element makes the array shrink on each pass, so the jump back to
            // restoreStart ends once Actors is empty.
            t.RemoveLast("Actors");
            t.code.Add(new EX_Jump { CodeOffset = restoreStart });
        }
        else
        {
            // Restore does not read HideAura: it unhides every Hidden-tagged actor and then every
            // Aura-tagged component, whatever the hide pass chose.
            t.code.Add(Call(allActorsTag, new KismetExpression[] { t.Arg(), t.Name("Hidden"), t.L("Actors") }));
            var restoreStart = t.Offset();
            var actorDone = new List<EX_JumpIfNot>();
            var actorReady = new List<EX_JumpIfNot>();
            t.AddJumpIfNot(Call(t.Arr("Array_IsValidIndex"), new KismetExpression[] {
                t.L("Actors"), new EX_IntZero() }), actorDone);
            t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.LastActor() }), actorReady);
            t.code.Add(t.Fn(t.LastActor(), setActorHidden, new KismetExpression[] { new EX_False() }));
            t.code.Add(Call(t.Arr("Array_RemoveItem"), new KismetExpression[] {
                t.Tags(t.LastActor()), t.Name("Hidden") }));
            t.PatchJumps(actorReady);
            t.RemoveLast("Actors");
            t.code.Add(new EX_Jump { CodeOffset = restoreStart });
            // When the Hidden list is empty, control falls through to the aura owner pass instead
            // of returning.
            t.PatchJumps(actorDone);
            t.code.Add(Call(allActorsTag, new KismetExpression[] { t.Arg(), t.Name("AuraOwner"), t.L("Actors") }));
            var auraStart = t.Offset();
            t.AddJumpIfNot(Call(t.Arr("Array_IsValidIndex"), new KismetExpression[] {
                t.L("Actors"), new EX_IntZero() }), notReady);
            var ownerReady = new List<EX_JumpIfNot>();
            t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.LastActor() }), ownerReady);
            // Components overwrites the array for each owner, keeping only Niagara components
            // tagged Aura.
            t.code.Add(t.Assign("Components", t.Fn(t.LastActor(), getComponents,
                new KismetExpression[] { new EX_ObjectConst { Value = niagaraClass }, t.Name("Aura") })));
            var compStart = t.Offset();
            var compDone = new List<EX_JumpIfNot>();
            var compReady = new List<EX_JumpIfNot>();
            t.AddJumpIfNot(Call(t.Arr("Array_IsValidIndex"), new KismetExpression[] {
                t.L("Components"), new EX_IntZero() }), compDone);
            t.AddJumpIfNot(Call(valid, new KismetExpression[] { t.LastComponent() }), compReady);
            t.code.Add(t.Fn(t.LastComponent(), setSceneHidden, new KismetExpression[] {
                new EX_False(), new EX_False() }));
            t.code.Add(Call(t.Arr("Array_RemoveItem"), new KismetExpression[] {
                t.ComponentTags(t.LastComponent()), t.Name("Aura") }));
            t.PatchJumps(compReady);
            t.RemoveLast("Components");
            t.code.Add(new EX_Jump { CodeOffset = compStart });
            t.PatchJumps(compDone);
            // This runs before RemoveLast so that LastActor still refers to the owner whose
            // components were just restored.
            t.code.Add(Call(t.Arr("Array_RemoveItem"), new KismetExpression[] {
                t.Tags(t.LastActor()), t.Name("AuraOwner") }));
            t.PatchJumps(ownerReady);
            t.RemoveLast("Actors");
            t.code.Add(new EX_Jump { CodeOffset = auraStart });
        }
        // This is the target of all early exits and of both outer loop ends.
        t.PatchJumps(notReady);
        t.code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
        t.code.Add(new EX_EndOfScript());
        dependencies = t.refs;
        return t.code.ToArray();
    }
    /// <summary>
    /// The export name is matched against each function's object name or its 1-based export index
    /// as text. For example, "5" selects the function at Exports[4]. An empty name or "*" matches
    /// nothing, so it always fails the single-match check.
    /// </summary>
    static int SetResonanceVisibility(UAsset asset, JObject op, JObject set)
    {
        ValidateResonanceVisibility(set);
        string selected = op.Value<string>("export");
        var matches = asset.Exports.OfType<FunctionExport>()
            .Where(f => !string.IsNullOrEmpty(selected) && selected != "*" &&
                (f.ObjectName.ToString() == selected ||
                    (asset.Exports.IndexOf(f) + 1).ToString() == selected)).ToArray();
        // The caller names the exact donor function.
        if (op["match"] != null || matches.Length != 1)
            throw new InvalidDataException("NativeResonanceVisibility requires one explicit donor function");
        var f = matches[0];
        // A donor must either carry the battle sequence parameter or already
        // hold this event's marker.
        if (!f.ScriptBytecode.SelectMany(Walk).OfType<EX_StructConst>()
                .Any(sc => StructName(asset, sc.Struct) == "BTL_SEQUENCE_PARAMETER") &&
            !f.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_ResonanceVisibility_UnitId"))
            throw new InvalidDataException("NativeResonanceVisibility requires a native battle-event donor");
        f.ScriptBytecode = ResonanceVisibilityCode(asset, f, set, true, out var refs);
        // The size is taken from the serialized bytes of the new code, not from the number of
        // expressions.
        f.ScriptBytecodeSize = AuraBytes(asset, f.ScriptBytecode).Item2;
        if (f.CreateBeforeSerializationDependencies == null)
            f.CreateBeforeSerializationDependencies = new List<FPackageIndex>();
        // References are merged by package index, so repeated installs do not add duplicate
        // dependencies.
        foreach (var r in refs)
            if (f.CreateBeforeSerializationDependencies.All(v => v.Index != r.Index))
                f.CreateBeforeSerializationDependencies.Add(r);
        return 1;
    }
    static JObject ReadResonanceVisibility(UAsset asset, FunctionExport fn)
    {
        // A function without the UnitId marker is not this event, and null is returned instead of
        // an error.
        if (!fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_ResonanceVisibility_UnitId")) return null;
        // Positions 0 and 1 must both be Lets holding int constants, and Restore must be exactly 0
        // or 1.
        var l = fn.ScriptBytecode.Take(2).OfType<EX_Let>().ToArray();
        if (l.Length != 2 || !(l[0].Expression is EX_IntConst unit) ||
            !(l[1].Expression is EX_IntConst mode) || mode.Value < 0 || mode.Value > 1)
            throw new InvalidDataException("Malformed NativeResonanceVisibility settings");
        var set = new JObject {
            ["EventType"] = ResonanceVisibilityEvent,
            ["NativeResonanceVisibility_UnitId"] = unit.Value,
            ["NativeResonanceVisibility_Restore"] = mode.Value == 1
        };
        if (fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_ResonanceVisibility_HideAura"))
        {
            // The HideAura marker implies a third Let at position 2 holding 0 or 1.
            if (!(fn.ScriptBytecode[2] is EX_Let auraLet) || !(auraLet.Expression is EX_IntConst aura) ||
                aura.Value < 0 || aura.Value > 1)
                throw new InvalidDataException("Malformed aura visibility choice");
            set["NativeResonanceVisibility_HideAura"] = aura.Value == 1;
        }
        // Regenerate from the read settings and require identical bytecode.
        int before = asset.Imports.Count;
        var expected = ResonanceVisibilityCode(asset, fn, set, false, out _);
        var current = AuraBytes(asset, fn.ScriptBytecode);
        var write = AuraBytes(asset, expected);
        // Serialized size, stored size and every byte must agree. This also catches changed jump
        // offsets, because these are part of the bytes.
        if (before != asset.Imports.Count || fn.ScriptBytecodeSize != write.Item2 ||
            current.Item2 != write.Item2 || !current.Item1.SequenceEqual(write.Item1))
            throw new InvalidDataException("Malformed NativeResonanceVisibility selection, state markers, aura identity or VM offsets");
        return set;
    }
}
