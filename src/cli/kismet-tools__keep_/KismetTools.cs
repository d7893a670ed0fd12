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
        ValidateRootSnapshot(set); var refs = new List<FPackageIndex>();
        var eventClass = I("/Script/mucha", "CPP_BtlSequencerEvent"); var jobClass = I("/Script/mucha", "CPP_BtlJob");
        var generated = Object("/Script/mucha", "BTL_GENERATED_SPRITESTUDIO_ACTOR_INSTANCE");
        var hit = Object("/Script/Engine", "HitResult"); var valid = Func("/Script/Engine", "KismetSystemLibrary", "IsValid");
        var validIndex = Func("/Script/Engine", "KismetArrayLibrary", "Array_IsValidIndex");
        var getter = Func("/Script/mucha", "CPP_BFL_Battle", AuraGetter);
        var getLocation = Func("/Script/Engine", "Actor", "K2_GetActorLocation");
        var getSs = Func("/Script/SpriteStudio6", "SsPlayerActor", "GetSsPlayer");
        var absolute = Func("/Script/Engine", "SceneComponent", "SetAbsolute"); var location = Func("/Script/Engine", "SceneComponent", "K2_SetWorldLocation");
        FProperty param = StageEventParameter(asset, fn);
        bool indexed = set.ContainsKey("NativeActorRootSnapshot_TargetIndex");
        bool hasHeight = set.ContainsKey("NativeActorRootSnapshot_HeightFraction");
        bool hasSortLayer = set.ContainsKey("NativeActorRootSnapshot_SortLayer");
        bool preservePlacement = set.Value<bool>("NativeActorRootSnapshot_PreservePlacement");
        if (addLocals) {
            var unused = new[] { (!indexed, "TargetIndex"), (!hasHeight, "HeightFraction"), (!hasHeight, "Height"), (!hasSortLayer, "SortLayer"), (!set.ContainsKey("NativeActorRootSnapshot_PreservePlacement"), "PreservePlacement") }
                .Where(p => p.Item1).Select(p => RootPrefix + p.Item2).ToHashSet();
            fn.LoadedProperties = fn.LoadedProperties.Where(p => !unused.Contains(p.Name.ToString())).ToArray();
        }
        Val("UnitId", new FGenericProperty(), "IntProperty", 4); Val("IsTarget", new FGenericProperty(), "IntProperty", 4);
        Val("Depth", new FGenericProperty(), "DoubleProperty", 8); Val("Index", new FGenericProperty(), "IntProperty", 4);
        if (indexed) Val("TargetIndex", new FGenericProperty(), "IntProperty", 4);
        if (hasHeight) { Val("HeightFraction", new FGenericProperty(), "DoubleProperty", 8); Val("Height", new FGenericProperty(), "DoubleProperty", 8); }
        if (hasSortLayer) Val("SortLayer", new FGenericProperty(), "IntProperty", 4);
        if (set.ContainsKey("NativeActorRootSnapshot_PreservePlacement")) Val("PreservePlacement", new FGenericProperty(), "IntProperty", 4);
        Val("Sweep", new FStructProperty { Struct = hit }, "StructProperty", 256);
        if (addLocals) fn.FunctionFlags |= EFunctionFlags.FUNC_HasDefaults;
        if (!fn.FunctionFlags.HasFlag(EFunctionFlags.FUNC_HasDefaults)) throw new InvalidDataException("NativeActorRootSnapshot requires initialized local storage");
        var code = new List<KismetExpression>();
        code.Add(V("UnitId", new EX_IntConst { Value = set.Value<int>("NativeActorRootSnapshot_UnitId") }));
        code.Add(V("IsTarget", new EX_IntConst { Value = set.Value<bool>("NativeActorRootSnapshot_IsTarget") ? 1 : 0 }));
        code.Add(V("Depth", new EX_DoubleConst { Value = set.Value<double>("NativeActorRootSnapshot_Depth") }));
        if (indexed) code.Add(V("TargetIndex", new EX_IntConst { Value = set.Value<int>("NativeActorRootSnapshot_TargetIndex") }));
        if (hasHeight) code.Add(V("HeightFraction", new EX_DoubleConst { Value = set.Value<double>("NativeActorRootSnapshot_HeightFraction") }));
        if (hasSortLayer) code.Add(V("SortLayer", new EX_IntConst { Value = set.Value<int>("NativeActorRootSnapshot_SortLayer") }));
        if (set.ContainsKey("NativeActorRootSnapshot_PreservePlacement")) code.Add(V("PreservePlacement", new EX_IntConst { Value = preservePlacement ? 1 : 0 }));
        var validFalse = new List<EX_JumpIfNot>();
        Falsy(Call(valid, Local(eventClass)), validFalse); Falsy(Call(valid, Local(jobClass)), validFalse);
        if (!indexed) {
            if (set.Value<bool>("NativeActorRootSnapshot_IsTarget")) Falsy(Call(validIndex, Local(asset.AddFName("Targets")), Local(asset.AddFName("TargetId"))), validFalse);
            Falsy(Call(valid, Local(asset.AddFName("Target"))), validFalse);
        }
        code.Add(V("Index", new EX_IntZero())); var loop = Offset();
        Falsy(Call(validIndex, Local(asset.AddFName("Actors")), Local(asset.AddFName("Index"))), validFalse);
        var nonmatching = new List<EX_JumpIfNot>();
        Falsy(Call(Func("/Script/Engine", "KismetMathLibrary", "EqualEqual_NameName"), Local(asset.AddFName("spriteStudioID")), new EX_NameConst { Value = FName.FromString(asset, set.Value<string>("NativeActorRootSnapshot_Id")) }), nonmatching);
        Falsy(Call(valid, Local(asset.AddFName("ssActor"))), validFalse); Falsy(Call(valid, Context(Local(asset.AddFName("ssActor")), getSs)), validFalse);
        var notTarget = new List<EX_JumpIfNot>();
        if (indexed) { Falsy(Call(validIndex, Local(asset.AddFName("Targets")), Local(asset.AddFName("TargetIndex"))), notTarget); Falsy(Call(valid, Local(asset.AddFName("Target"))), notTarget); }
        if (hasSortLayer) { var args = new[] { Local(asset.AddFName("UnitId")), new EX_False() }; var call = Call(getter, args);
            var component = Context(call, I("/Script/mucha", "CPP_Unit"), "m_pSsPlayerComponent");
            var materialised = new List<EX_JumpIfNot>(); Falsy(Call(valid, call), materialised);
            Falsy(Call(valid, component), materialised);
            code.Add(new EX_Context { ObjectExpression = Context(Local(asset.AddFName("ssActor")), getSs), ContextExpression = new EX_FinalFunction { StackNode = Func("/Script/Engine", "PrimitiveComponent", "SetTranslucentSortPriority"), Parameters = new KismetExpression[] { Call(Func("/Script/Engine", "KismetMathLibrary", "Add_IntInt"), Context(component, I("/Script/Engine", "PrimitiveComponent"), "TranslucencySortPriority"), Local(asset.AddFName("SortLayer"))) } } });
            foreach (var j in materialised) j.CodeOffset = Offset(); }
        if (hasHeight) {
            var bottom = Context(Local(asset.AddFName("Target")), I("/Script/mucha", "CPP_Unit"), "m_pSsPlayerComponent");
            var root = Context(Local(asset.AddFName("Target")), I("/Script/mucha", "CPP_Unit"), "m_pRootCapsuleComponent");
            code.Add(V("Height", new EX_DoubleConst { Value = 0.0 }));
            var hasRootCapsule = new List<EX_JumpIfNot>(); Falsy(Call(valid, root), hasRootCapsule);
            code.Add(V("Height", Call(KismetMath("Multiply_DoubleDouble"), new EX_DoubleConst { Value = 2.0 },
                Call(KismetMath("Conv_FloatToDouble"), Context(root, Func("/Script/Engine", "CapsuleComponent", "GetScaledCapsuleHalfHeight"))))));
            foreach (var j in hasRootCapsule) j.CodeOffset = Offset();
            var head = new EX_NameConst { Value = FName.FromString(asset, "NULL_Head") };
            var heightCandidates = new List<EX_JumpIfNot>(); Falsy(Call(valid, bottom), heightCandidates);
            Falsy(Context(bottom, Func("/Script/Engine", "SceneComponent", "DoesSocketExist"), head), heightCandidates);
            var headOffset = Call(Func("/Script/Engine", "KismetMathLibrary", "Subtract_VectorVector"), Context(bottom, Func("/Script/Engine", "SceneComponent", "GetSocketLocation"), head), Context(Local(asset.AddFName("Target")), getLocation));
            code.Add(V("Height", Call(KismetMath("FMax"), new EX_DoubleConst { Value = 0.0 }, Call(KismetMath("Dot_VectorVector"), headOffset, new EX_VectorConst { Value = new FVector(0, 0, 1) })))); foreach (var j in heightCandidates) j.CodeOffset = Offset();
        }
        if (!preservePlacement) {
            code.Add(new EX_Context { ObjectExpression = Context(Local(asset.AddFName("ssActor")), getSs), ContextExpression = new EX_FinalFunction { StackNode = absolute, Parameters = new KismetExpression[] { new EX_True(), new EX_False(), new EX_False() } } });
            code.Add(new EX_Context { ObjectExpression = Context(Local(asset.AddFName("ssActor")), getSs), ContextExpression = new EX_FinalFunction { StackNode = location, Parameters = new KismetExpression[] { Call(Func("/Script/Engine", "KismetMathLibrary", "Add_VectorVector"), Context(Local(asset.AddFName("Target")), getLocation), Call(Func("/Script/Engine", "KismetMathLibrary", "MakeVector"), Local(asset.AddFName("Depth")), new EX_DoubleConst { Value = 0.0 }, hasHeight ? Call(Func("/Script/Engine", "KismetMathLibrary", "Multiply_DoubleDouble"), Local(asset.AddFName("Height")), Local(asset.AddFName("HeightFraction"))) : new EX_DoubleConst { Value = 0.0 })), new EX_False(), Local(asset.AddFName("Sweep")), new EX_True() } } });
        }
        var done = new EX_Jump(); code.Add(done); EX_Jump foundDone = null;
        if (indexed) {
            var normalClear = Offset();
            foreach (var j in notTarget) j.CodeOffset = normalClear;
            code.Add(new EX_Context { ObjectExpression = Context(Local(asset.AddFName("ssActor")), getSs), ContextExpression = new EX_FinalFunction { StackNode = Func("/Script/Engine", "SceneComponent", "SetVisibility"), Parameters = new KismetExpression[] { new EX_False(), new EX_True() } } });
            code.Add(new EX_Context { ObjectExpression = Context(Local(asset.AddFName("ssActor")), getSs), ContextExpression = new EX_FinalFunction { StackNode = Func("/Script/Engine", "ActorComponent", "SetComponentTickEnabled"), Parameters = new KismetExpression[] { new EX_False() } } });
            foundDone = new EX_Jump(); code.Add(foundDone);
        }
        var next = Offset(); foreach (var j in nonmatching) j.CodeOffset = next;
        code.Add(V("Index", Call(Func("/Script/Engine", "KismetMathLibrary", "Add_IntInt"), Local(asset.AddFName("Index")), new EX_IntConst { Value = 1 })));
        code.Add(new EX_Jump { CodeOffset = loop });
        var finish = Offset(); done.CodeOffset = finish; if (foundDone != null) foundDone.CodeOffset = finish; foreach (var j in validFalse) j.CodeOffset = finish;
        code.Add(new EX_Return { ReturnExpression = new EX_Nothing() }); code.Add(new EX_EndOfScript());
        dependencies = refs;
        return code.ToArray();
    }
}
