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
    static KismetExpression[] ResonanceVisibilityCode(UAsset asset, FunctionExport fn, JObject set, bool addLocals, out List<FPackageIndex> dependencies)
    {
        var t = new T { asset = asset, fn = fn, addLocals = addLocals };
        ValidateResonanceVisibility(set);
        t.unitId = set.Value<int>("NativeResonanceVisibility_UnitId");
        bool restore = set.Value<bool>("NativeResonanceVisibility_Restore");
        bool auraMode = set.ContainsKey("NativeResonanceVisibility_HideAura");
        // Missing and null choice both keep the historical default.
        bool hideAura = set.Value<bool?>("NativeResonanceVisibility_HideAura") ?? true;
        t.refs = new List<FPackageIndex>();
        t.actorClass = t.nm("/Script/Engine", "Actor");
        t.componentClass = t.nm("/Script/Engine", "ActorComponent");
        var sceneClass = t.nm("/Script/Engine", "SceneComponent");
        var niagaraClass = t.nm("/Script/Niagara", "NiagaraComponent");
        t.battleClass = t.nm("/Script/mucha", "CPP_BtlUnit");
        t.eventClass = t.nm("/Script/mucha", "CPP_BtlSequencerEvent");
        // Compiled Blueprint native structs are CoreUObject structs whose
        // StructPackage is the complete /Script/mucha package, not a nested
        // mucha path.
        t.entryStruct = t.nk("/Script/CoreUObject", "SsNiagaraData", "ScriptStruct",
            t.nl("/Script/mucha"));
        var auraAssetClass = t.nk("/Script/Niagara", AuraAssetName, "NiagaraSystem",
            t.nl(AuraAssetPackage));
        t.getter = t.nn("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        var valid = t.nn("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var allActorsClass = t.nn("/Script/Engine", "GameplayStatics", "GetAllActorsOfClass");
        var allActorsTag = t.nn("/Script/Engine", "GameplayStatics", "GetAllActorsWithTag");
        var getAuraAsset = t.nn("/Script/Niagara", "NiagaraComponent", "GetAsset");
        var getOwner = t.nn("/Script/Engine", "ActorComponent", "GetOwner");
        var getComponents = t.nn("/Script/Engine", "Actor", "GetComponentsByTag");
        var setActorHidden = t.nn("/Script/Engine", "Actor", "SetActorHiddenInGame");
        var setSceneHidden = t.nn("/Script/Engine", "SceneComponent", "SetHiddenInGame");
        t.parameter = StageEventParameter(t.asset, t.fn);
        t.oi("UnitId", new FGenericProperty(), "IntProperty", 4);
        t.oi("Restore", new FGenericProperty(), "IntProperty", 4);
        t.oi("Index", new FGenericProperty(), "IntProperty", 4);
        // A settings object without an aura choice drops any earlier aura marker.
        if (t.addLocals && !auraMode)
            ((StructExport)t.fn).LoadedProperties = ((StructExport)t.fn).LoadedProperties
                .Where(p => p.Name.ToString() != "FFBE_ResonanceVisibility_HideAura").ToArray();
        if (auraMode)
            t.oi("HideAura", new FGenericProperty(), "IntProperty", 4);
        t.oj("Actors", t.actorClass);
        t.oj("Components", t.componentClass);
        if (t.addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults))
            throw new InvalidDataException("NativeResonanceVisibility requires initialized local storage");
        t.code = new List<KismetExpression> {
            t.oh("UnitId", new EX_IntConst { Value = t.unitId }),
            t.oh("Restore", new EX_IntConst { Value = restore ? 1 : 0 })
        };
        if (auraMode) t.code.Add(t.oh("HideAura", new EX_IntConst { Value = hideAura ? 1 : 0 }));
        var notReady = new List<EX_JumpIfNot>();
        t.ol(Call(valid, new KismetExpression[] { t.nx() }), notReady);
        if (!restore)
        {
            t.ol(Call(valid, new KismetExpression[] { t.ny() }), notReady);
            t.code.Add(Call(allActorsClass, new KismetExpression[] { t.nx(),
                new EX_ObjectConst { Value = t.battleClass }, t.nt("Actors") }));
            var restoreStart = t.ok();
            t.ol(Call(t.no("Array_IsValidIndex"), new KismetExpression[] {
                t.nt("Actors"), new EX_IntZero() }), notReady);
            var actorReady = new List<EX_JumpIfNot>();
            t.ol(Call(valid, new KismetExpression[] { t.oa() }), actorReady);
            if (hideAura)
            {
                // Hidden aura components and their owners are tagged so that
                // the restore pass finds them again by tag.
                t.code.Add(t.oh("Index", new EX_IntZero()));
                var auraEnd = t.ok();
                var auraDone = new List<EX_JumpIfNot>();
                var hasAuraIndex = new List<EX_JumpIfNot>();
                t.ol(Call(t.no("Array_IsValidIndex"), new KismetExpression[] {
                    t.ob(), t.nt("Index") }), auraDone);
                t.ol(Call(valid, new KismetExpression[] { t.oc() }), hasAuraIndex);
                t.ol(Call(t.np("EqualEqual_ObjectObject"), new KismetExpression[] {
                    t.nv(t.oc(), getAuraAsset), new EX_ObjectConst { Value = auraAssetClass } }), hasAuraIndex);
                t.ol(Call(t.np("Not_PreBool"), new KismetExpression[] {
                    t.nw(t.oc(), sceneClass, "bHiddenInGame") }), hasAuraIndex);
                t.ol(Call(valid, new KismetExpression[] {
                    t.nv(t.oc(), getOwner) }), hasAuraIndex);
                t.code.Add(Call(t.no("Array_AddUnique"), new KismetExpression[] {
                    t.of(t.oc()), t.og("Aura") }));
                t.code.Add(Call(t.no("Array_AddUnique"), new KismetExpression[] {
                    t.oe(t.nv(t.oc(), getOwner)), t.og("AuraOwner") }));
                t.code.Add(t.nv(t.oc(), setSceneHidden, new KismetExpression[] {
                    new EX_True(), new EX_False() }));
                t.om(hasAuraIndex);
                t.code.Add(t.oh("Index", Call(t.np("Add_IntInt"), new KismetExpression[] {
                    t.nt("Index"), new EX_IntConst { Value = 1 } })));
                t.code.Add(new EX_Jump { CodeOffset = auraEnd });
                t.om(auraDone);
            }
            t.ol(Call(t.np("NotEqual_ObjectObject"), new KismetExpression[] {
                t.oa(), t.ny() }), actorReady);
            t.ol(Call(t.np("Not_PreBool"), new KismetExpression[] {
                Call(t.no("Array_Contains"), new KismetExpression[] { t.nz(), t.oa() }) }), actorReady);
            t.ol(Call(t.np("Not_PreBool"), new KismetExpression[] {
                t.nw(t.oa(), t.actorClass, "bHidden") }), actorReady);
            t.code.Add(Call(t.no("Array_AddUnique"), new KismetExpression[] {
                t.oe(t.oa()), t.og("Hidden") }));
            t.code.Add(t.nv(t.oa(), setActorHidden, new KismetExpression[] { new EX_True() }));
            t.om(actorReady);
            t.oo("Actors");
            t.code.Add(new EX_Jump { CodeOffset = restoreStart });
        }
        else
        {
            t.code.Add(Call(allActorsTag, new KismetExpression[] { t.nx(), t.og("Hidden"), t.nt("Actors") }));
            var restoreStart = t.ok();
            var actorDone = new List<EX_JumpIfNot>();
            var actorReady = new List<EX_JumpIfNot>();
            t.ol(Call(t.no("Array_IsValidIndex"), new KismetExpression[] {
                t.nt("Actors"), new EX_IntZero() }), actorDone);
            t.ol(Call(valid, new KismetExpression[] { t.oa() }), actorReady);
            t.code.Add(t.nv(t.oa(), setActorHidden, new KismetExpression[] { new EX_False() }));
            t.code.Add(Call(t.no("Array_RemoveItem"), new KismetExpression[] {
                t.oe(t.oa()), t.og("Hidden") }));
            t.om(actorReady);
            t.oo("Actors");
            t.code.Add(new EX_Jump { CodeOffset = restoreStart });
            t.om(actorDone);
            t.code.Add(Call(allActorsTag, new KismetExpression[] { t.nx(), t.og("AuraOwner"), t.nt("Actors") }));
            var auraStart = t.ok();
            t.ol(Call(t.no("Array_IsValidIndex"), new KismetExpression[] {
                t.nt("Actors"), new EX_IntZero() }), notReady);
            var ownerReady = new List<EX_JumpIfNot>();
            t.ol(Call(valid, new KismetExpression[] { t.oa() }), ownerReady);
            t.code.Add(t.oh("Components", t.nv(t.oa(), getComponents,
                new KismetExpression[] { new EX_ObjectConst { Value = niagaraClass }, t.og("Aura") })));
            var compStart = t.ok();
            var compDone = new List<EX_JumpIfNot>();
            var compReady = new List<EX_JumpIfNot>();
            t.ol(Call(t.no("Array_IsValidIndex"), new KismetExpression[] {
                t.nt("Components"), new EX_IntZero() }), compDone);
            t.ol(Call(valid, new KismetExpression[] { t.od() }), compReady);
            t.code.Add(t.nv(t.od(), setSceneHidden, new KismetExpression[] {
                new EX_False(), new EX_False() }));
            t.code.Add(Call(t.no("Array_RemoveItem"), new KismetExpression[] {
                t.of(t.od()), t.og("Aura") }));
            t.om(compReady);
            t.oo("Components");
            t.code.Add(new EX_Jump { CodeOffset = compStart });
            t.om(compDone);
            t.code.Add(Call(t.no("Array_RemoveItem"), new KismetExpression[] {
                t.oe(t.oa()), t.og("AuraOwner") }));
            t.om(ownerReady);
            t.oo("Actors");
            t.code.Add(new EX_Jump { CodeOffset = auraStart });
        }
        t.om(notReady);
        t.code.Add(new EX_Return { ReturnExpression = new EX_Nothing() });
        t.code.Add(new EX_EndOfScript());
        dependencies = t.refs;
        return t.code.ToArray();
    }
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
        f.ScriptBytecodeSize = AuraBytes(asset, f.ScriptBytecode).Item2;
        if (f.CreateBeforeSerializationDependencies == null)
            f.CreateBeforeSerializationDependencies = new List<FPackageIndex>();
        foreach (var r in refs)
            if (f.CreateBeforeSerializationDependencies.All(v => v.Index != r.Index))
                f.CreateBeforeSerializationDependencies.Add(r);
        return 1;
    }
    static JObject ReadResonanceVisibility(UAsset asset, FunctionExport fn)
    {
        if (!fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_ResonanceVisibility_UnitId")) return null;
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
        if (before != asset.Imports.Count || fn.ScriptBytecodeSize != write.Item2 ||
            current.Item2 != write.Item2 || !current.Item1.SequenceEqual(write.Item1))
            throw new InvalidDataException("Malformed NativeResonanceVisibility selection, state markers, aura identity or VM offsets");
        return set;
    }
}
