/*
 * Generates the Kismet bytecode for a function that snapshots a SpriteStudio actor's root onto a
 * battle unit, using the JSON settings in the set. It imports the engine and game classes and
 * functions it calls, declares root locals, and stores the settings into those locals. It then
 * scans the generated actor array for the entry whose ID matches, and can adjust its sort priority
 * and compute a height. It places the actor relative to the target or, in indexed mode, hides it
 * when the target is missing. Conditional jumps are gathered in lists while code is emitted, and
 * their offsets are patched once each destination is known.
 */
using System;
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

public static partial class KismetTools {
    static KismetExpression[] RootSnapshotCode(UAsset asset, FunctionExport fn, JObject set, bool addLocals, out List<FPackageIndex> dependencies) {
        // Every import made through g records its package index in refs, which is handed back as
        // the dependency list at the end.
        ValidateRootSnapshot(set); var refs = new List<FPackageIndex>();
        var g = new RootSnapshotAccess { asset = asset, refs = refs, set = set, fn = fn, addLocals = addLocals }; var math = new MathLibrary { package = "/Script/Engine" };
        g.eventClass = g.ImportClass("/Script/mucha", "CPP_BtlSequencerEvent"); g.jobClass = g.ImportClass("/Script/mucha", "CPP_BtlJob");
        g.generated = g.ImportStruct("/Script/mucha", "BTL_GENERATED_SPRITESTUDIO_ACTOR_INSTANCE");
        var hit = g.ImportStruct("/Script/Engine", "HitResult"); var valid = g.ImportFunction("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var validIndex = g.ImportFunction("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var getter = g.getter = g.ImportFunction("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        var getLocation = g.ImportFunction("/Script/Engine", "Actor", "K2_GetActorLocation");
        g.getSs = g.ImportFunction("/Script/SpriteStudio6", "SsPlayerActor", "GetSsPlayer");
        var absolute = g.ImportFunction("/Script/Engine", "SceneComponent", "SetAbsolute"); var location = g.ImportFunction("/Script/Engine", "SceneComponent", "K2_SetWorldLocation");
        g.parameter = StageEventParameter(asset, fn);
        bool indexed = g.indexed = set.ContainsKey("NativeActorRootSnapshot_TargetIndex");
        bool hasHeight = set.ContainsKey("NativeActorRootSnapshot_HeightFraction");
        bool hasSortLayer = set.ContainsKey("NativeActorRootSnapshot_SortLayer");
        bool preservePlacement = set.Value<bool>("NativeActorRootSnapshot_PreservePlacement");
        if (addLocals) {
            // Optional root locals whose settings key is absent are removed from the function's
            // loaded properties, so only locals that are actually declared below remain. This is
            // done only when locals are being added.
            var unused = new[] { (!indexed, "TargetIndex"), (!hasHeight, "HeightFraction"), (!hasHeight, "Height"), (!hasSortLayer, "SortLayer"), (!set.ContainsKey("NativeActorRootSnapshot_PreservePlacement"), "PreservePlacement") }
                .Where(p => p.Item1).Select(p => RootPrefix + p.Item2).ToHashSet();
            fn.LoadedProperties = fn.LoadedProperties.Where(p => !unused.Contains(p.Name.ToString())).ToArray();
        }
        g.AddRootLocal("UnitId", new FGenericProperty(), "IntProperty", 4); g.AddRootLocal("IsTarget", new FGenericProperty(), "IntProperty", 4);
        g.AddRootLocal("Depth", new FGenericProperty(), "DoubleProperty", 8); g.AddRootLocal("Index", new FGenericProperty(), "IntProperty", 4);
        if (indexed) g.AddRootLocal("TargetIndex", new FGenericProperty(), "IntProperty", 4);
        if (hasHeight) { g.AddRootLocal("HeightFraction", new FGenericProperty(), "DoubleProperty", 8); g.AddRootLocal("Height", new FGenericProperty(), "DoubleProperty", 8); }
        if (hasSortLayer) g.AddRootLocal("SortLayer", new FGenericProperty(), "IntProperty", 4);
        if (set.ContainsKey("NativeActorRootSnapshot_PreservePlacement")) g.AddRootLocal("PreservePlacement", new FGenericProperty(), "IntProperty", 4);
        // Sweep is a 256-byte HitResult local that serves only as the hit-result output argument
        // of K2_SetWorldLocation.
        g.AddRootLocal("Sweep", new FStructProperty { Struct = hit }, "StructProperty", 256);
        if (addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        // The emitted code relies on the function having initialized local storage. Without locals
        // being added, a function that lacks FUNC_HasDefaults is rejected.
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults)) throw new InvalidDataException("NativeActorRootSnapshot requires initialized local storage");
        var code = g.code = new List<KismetExpression>();
        // Each setting is copied into its local once, before any guard, so the code that follows
        // reads locals rather than constants.
        code.Add(g.Let("UnitId", new EX_IntConst { Value = set.Value<int>("NativeActorRootSnapshot_UnitId") }));
        code.Add(g.Let("IsTarget", new EX_IntConst { Value = set.Value<bool>("NativeActorRootSnapshot_IsTarget") ? 1 : 0 }));
        code.Add(g.Let("Depth", new EX_DoubleConst { Value = set.Value<double>("NativeActorRootSnapshot_Depth") }));
        if (indexed) code.Add(g.Let("TargetIndex", new EX_IntConst { Value = set.Value<int>("NativeActorRootSnapshot_TargetIndex") }));
        if (hasHeight) code.Add(g.Let("HeightFraction", new EX_DoubleConst { Value = set.Value<double>("NativeActorRootSnapshot_HeightFraction") }));
        if (hasSortLayer) code.Add(g.Let("SortLayer", new EX_IntConst { Value = set.Value<int>("NativeActorRootSnapshot_SortLayer") }));
        if (set.ContainsKey("NativeActorRootSnapshot_PreservePlacement")) code.Add(g.Let("PreservePlacement", new EX_IntConst { Value = preservePlacement ? 1 : 0 }));
        var validFalse = new List<EX_JumpIfNot>();
        // Any validFalse guard jumps to finish, which skips all remaining work and returns.
        g.AddGuard(Call(valid, g.Parameter()), validFalse); g.AddGuard(Call(valid, g.Job()), validFalse);
        if (!indexed) {
            // In non-indexed mode the target is resolved up front. When IsTarget is set, the index
            // into the target units is checked before the target itself is read.
            if (set.Value<bool>("NativeActorRootSnapshot_IsTarget")) g.AddGuard(Call(validIndex, g.TargetUnits(), g.TargetIndex()), validFalse);
            g.AddGuard(Call(valid, g.Target()), validFalse);
        }
        // loop is the offset just after Index is zeroed, so each back jump re-enters at the bounds
        // check without resetting Index.
        code.Add(g.Let("Index", new EX_IntZero())); var loop = g.CodeSize();
        // The scan stops at finish once Index runs past the end of the generated data array, so no
        // matching entry means no placement.
        g.AddGuard(Call(validIndex, g.GeneratedDatas(), g.LocalVariable("Index")), validFalse);
        var nonmatching = new List<EX_JumpIfNot>();
        // An entry with a different spriteStudioID jumps to next, which increments Index and
        // continues the scan.
        g.AddGuard(Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "EqualEqual_NameName"), g.GeneratedMember("spriteStudioID"), new EX_NameConst { Value = FName.FromString(asset, set.Value<string>("NativeActorRootSnapshot_Id")) }), nonmatching);
        g.AddGuard(Call(valid, g.GeneratedMember("ssActor")), validFalse); g.AddGuard(Call(valid, g.SsActor()), validFalse);
        var notTarget = new List<EX_JumpIfNot>();
        // In indexed mode a missing or invalid target does not abort. It branches to the
        // hide-and-stop-ticking block instead.
        if (indexed) { g.AddGuard(Call(validIndex, g.TargetUnits(), g.TargetIndex()), notTarget); g.AddGuard(Call(valid, g.Target()), notTarget); }
        // The sort priority is set to the unit's SpriteStudio component priority plus SortLayer,
        // for example 3 + 2 = 5. Both guards skip only this step.
        if (hasSortLayer) { var args = new[] { g.LocalVariable("UnitId"), new EX_False() }; var call = Call(getter, args);
            var component = g.Member(call, g.ImportClass("/Script/mucha", "CPP_Unit"), "m_pSsPlayerComponent");
            var materialised = new List<EX_JumpIfNot>(); g.AddGuard(Call(valid, call), materialised);
            g.AddGuard(Call(valid, component), materialised);
            code.Add(g.Context(g.SsActor(), new EX_FinalFunction { StackNode = g.ImportFunction("/Script/Engine", "PrimitiveComponent", "SetTranslucentSortPriority"), Parameters = new KismetExpression[] { Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "Add_IntInt"), g.Member(component, g.ImportClass("/Script/Engine", "PrimitiveComponent"), "TranslucencySortPriority"), g.LocalVariable("SortLayer")) } }));
            foreach (var j in materialised) j.CodeOffset = g.CodeSize(); }
        if (hasHeight) {
            var bottom = g.Member(g.Target(), g.ImportClass("/Script/mucha", "CPP_Unit"), "m_pSsPlayerComponent");
            var root = g.Member(g.Target(), g.ImportClass("/Script/mucha", "CPP_Unit"), "m_pRootCapsuleComponent");
            // Height starts at 0 and can be overwritten twice. A root capsule gives twice its
            // scaled half height, for example 44 → 88. A NULL_Head socket on the sprite component
            // then replaces that value.
            code.Add(g.Let("Height", new EX_DoubleConst { Value = 0.0 }));
            var hasRootCapsule = new List<EX_JumpIfNot>(); g.AddGuard(Call(valid, root), hasRootCapsule);
            code.Add(g.Let("Height", Call(g.MathFunction("Multiply_DoubleDouble", ref math), new EX_DoubleConst { Value = 2.0 },
                Call(g.MathFunction("Conv_FloatToDouble", ref math), g.CallFinal(root, g.ImportFunction("/Script/Engine", "CapsuleComponent", "GetScaledCapsuleHalfHeight"))))));
            foreach (var j in hasRootCapsule) j.CodeOffset = g.CodeSize();
            var head = new EX_NameConst { Value = FName.FromString(asset, "NULL_Head") };
            var heightCandidates = new List<EX_JumpIfNot>(); g.AddGuard(Call(valid, bottom), heightCandidates);
            g.AddGuard(g.CallFinal(bottom, g.ImportFunction("/Script/Engine", "SceneComponent", "DoesSocketExist"), head), heightCandidates);
            var headOffset = Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "Subtract_VectorVector"), g.CallFinal(bottom, g.ImportFunction("/Script/Engine", "SceneComponent", "GetSocketLocation"), head), g.CallFinal(g.Target(), getLocation));
            // Height here is the socket's vertical offset above the target's location, clamped at
            // zero. For example, a head 120 units above the target gives 120, and one below it
            // gives 0.
            code.Add(g.Let("Height", Call(g.MathFunction("FMax", ref math), new EX_DoubleConst { Value = 0.0 }, Call(g.MathFunction("Dot_VectorVector", ref math), headOffset, new EX_VectorConst { Value = new FVector(0, 0, 1) })))); foreach (var j in heightCandidates) j.CodeOffset = g.CodeSize();
        }
        if (!preservePlacement) {
            // SetAbsolute(true, false, false) makes only the location absolute, so the world
            // location set next is not relative to a parent.
            code.Add(g.Context(g.SsActor(), new EX_FinalFunction { StackNode = absolute, Parameters = new KismetExpression[] { new EX_True(), new EX_False(), new EX_False() } }));
            // The new location is the target's location plus (Depth, 0, Height × HeightFraction).
            // For example, Depth 10, Height 120 and fraction 0.5 give an offset of (10, 0, 60).
            // The call does not sweep and teleports.
            code.Add(g.Context(g.SsActor(), new EX_FinalFunction { StackNode = location, Parameters = new KismetExpression[] { Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "Add_VectorVector"), g.CallFinal(g.Target(), getLocation), Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "MakeVector"), g.LocalVariable("Depth"), new EX_DoubleConst { Value = 0.0 }, hasHeight ? Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "Multiply_DoubleDouble"), g.LocalVariable("Height"), g.LocalVariable("HeightFraction")) : new EX_DoubleConst { Value = 0.0 })), new EX_False(), g.LocalVariable("Sweep"), new EX_True() } }));
        }
        // After a match is handled, done leaves the loop, so only the first matching entry is
        // processed.
        var done = new EX_Jump(); code.Add(done); EX_Jump foundDone = null;
        if (indexed) {
            var normalClear = g.CodeSize();
            foreach (var j in notTarget) j.CodeOffset = normalClear;
            // This block is reached only through the notTarget jumps. It hides the actor, with the
            // change propagating to its children, and disables ticking.
            code.Add(g.Context(g.SsActor(), new EX_FinalFunction { StackNode = g.ImportFunction("/Script/Engine", "SceneComponent", "SetVisibility"), Parameters = new KismetExpression[] { new EX_False(), new EX_True() } }));
            code.Add(g.Context(g.SsActor(), new EX_FinalFunction { StackNode = g.ImportFunction("/Script/Engine", "ActorComponent", "SetComponentTickEnabled"), Parameters = new KismetExpression[] { new EX_False() } }));
            foundDone = new EX_Jump(); code.Add(foundDone);
        }
        // next is where nonmatching entries resume.
        var next = g.CodeSize(); foreach (var j in nonmatching) j.CodeOffset = next;
        code.Add(g.Let("Index", Call(g.ImportFunction("/Script/Engine", "KismetMathLibrary", "Add_IntInt"), g.LocalVariable("Index"), new EX_IntConst { Value = 1 })));
        code.Add(new EX_Jump { CodeOffset = loop });
        // The done jump, the indexed-mode exit jump and every validFalse jump all converge on the
        // single return at finish.
        var finish = g.CodeSize(); done.CodeOffset = finish; if (foundDone != null) foundDone.CodeOffset = finish; foreach (var j in validFalse) j.CodeOffset = finish;
        code.Add(new EX_Return { ReturnExpression = new EX_Nothing() }); code.Add(new EX_EndOfScript());
        dependencies = refs;
        return code.ToArray();
    }
}
