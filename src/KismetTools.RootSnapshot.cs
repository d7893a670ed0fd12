/*
 * Writes and reads back a root-snapshot settings event in one chosen function export of a UAsset,
 * and builds bytecode for a ground-approach event. SetRootSnapshot checks the settings, picks a
 * single donor function, replaces its bytecode through RootSnapshotCode and records the references
 * it returns as serialization dependencies. ReadRootSnapshot recovers the settings from the
 * function's leading assignments. It then regenerates the code from them and requires
 * byte-for-byte equality, so hand-edited or foreign bytecode is rejected. ValidateGroundApproach
 * checks a JSON settings object, and GroundApproachCode builds a guarded call whose failed guards
 * all jump to the return.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

public static partial class KismetTools
{
    /// <summary>
    /// Returns 1 after rewriting the single selected function; every rejected case throws instead
    /// of returning.
    /// </summary>
    private static int SetRootSnapshot(UAsset asset, JObject op, JObject set)
    {
        ValidateRootSnapshot(set);
        // The export selector matches either the export's object name or its 1-based position in
        // asset.Exports, so "5" picks asset.Exports[4]. A null, empty or "*" selector matches
        // nothing.
        var selected = op.Value<string>("export");
        var fn = asset.Exports.OfType<FunctionExport>().Where(f =>
            !string.IsNullOrEmpty(selected) && selected != "*" &&
            (f.ObjectName.ToString() == selected ||
             (asset.Exports.IndexOf(f) + 1).ToString() == selected)).ToArray();
        // A "match" filter is refused, and so is any selection that finds zero functions or
        // several of the same name.
        if(op["match"] != null || fn.Length != 1) throw new InvalidDataException(
            "NativeActorRootSnapshot requires one explicit donor function");
        var f = fn[0];
        // The donor must already contain a BTL_SEQUENCE_PARAMETER struct constant somewhere in its
        // expression tree, or carry a FFBE_Root_UnitId property from an earlier rewrite.
        if(!f.ScriptBytecode.SelectMany(Walk).OfType<EX_StructConst>().Any(sc => StructName(asset,sc.Struct) ==
               "BTL_SEQUENCE_PARAMETER") &&
           !f.LoadedProperties.Any(p=>p.Name.ToString()=="FFBE_Root_UnitId"))
            throw new InvalidDataException(
                "NativeActorRootSnapshot requires a native battle-event donor");
        f.ScriptBytecode = RootSnapshotCode(asset,f,set,true,out var refs);
        // The stored bytecode size is recomputed from the serialized length of the new code, which
        // is Item2 of AuraBytes.
        f.ScriptBytecodeSize = AuraBytes(asset,f.ScriptBytecode).Item2;
        f.CreateBeforeSerializationDependencies ??= new List<FPackageIndex>();
        // References are added only when no existing dependency has the same Index, so repeated
        // rewrites do not duplicate entries.
        foreach(var r in refs)
            if(f.CreateBeforeSerializationDependencies.All(v=>v.Index!=r.Index))
                f.CreateBeforeSerializationDependencies.Add(r);
        return 1;
    }

    /// <summary>
    /// Returns null when the function has no FFBE_Root_UnitId property, meaning it was never
    /// rewritten this way.
    /// </summary>
    private static JObject ReadRootSnapshot(UAsset asset, FunctionExport fn)
    {
        if(!fn.LoadedProperties.Any(p=>p.Name.ToString()=="FFBE_Root_UnitId"))
            return null;
        // The first three statements must all be assignments. If any is not, OfType drops it, the
        // count falls below 3 and the method throws. They hold the unit id, a 0/1 target flag and
        // a double depth, in that order.
        var loads=fn.ScriptBytecode.Take(3).OfType<EX_Let>().ToArray();
        if(loads.Length!=3 || !(loads[0].Expression is EX_IntConst unit) ||
           !(loads[1].Expression is EX_IntConst target) ||
           (target.Value!=0 && target.Value!=1) ||
           !(loads[2].Expression is EX_DoubleConst depth))
            throw new InvalidDataException("Malformed NativeActorRootSnapshot settings");
        // Exactly one name-equality call may exist; its second argument is the sprite identity
        // stored as the Id.
        var sprite=fn.ScriptBytecode.SelectMany(Walk)
            .OfType<EX_FinalFunction>().Where(c=>IsCall(asset,c,"/Script/Engine",
                "KismetMathLibrary","EqualEqual_NameName")).ToArray();
        if(sprite.Length!=1 || sprite[0].Parameters.Length!=2 ||
           !(sprite[0].Parameters[1] is EX_NameConst sid))
            throw new InvalidDataException("Malformed NativeActorRootSnapshot sprite identity");
        var set=new JObject{
            ["EventType"]=RootSnapshotEvent,
            ["NativeActorRootSnapshot_UnitId"]=unit.Value,
            ["NativeActorRootSnapshot_IsTarget"]=target.Value==1,
            ["NativeActorRootSnapshot_Depth"]=depth.Value,
            ["NativeActorRootSnapshot_Id"]=sid.Value.ToString()};
        // The optional target index, when its property exists, is always the fourth statement.
        if(fn.LoadedProperties.Any(p=>p.Name.ToString()=="FFBE_Root_TargetIndex")){
            var load=fn.ScriptBytecode.ElementAtOrDefault(3) as EX_Let;
            if(!(load?.Expression is EX_IntConst receiver))
                throw new InvalidDataException("Malformed NativeActorRootSnapshot target index");
            set["NativeActorRootSnapshot_TargetIndex"]=receiver.Value;
        }
        // Each optional field that has a property takes the next statement in the fixed order
        // HeightFraction, SortLayer, PreservePlacement. For example, with a target index and only
        // SortLayer present, SortLayer is read from statement 4.
        int next=set.ContainsKey("NativeActorRootSnapshot_TargetIndex")?4:3;
        foreach(var name in new[]{"HeightFraction","SortLayer","PreservePlacement"}){
            if(!fn.LoadedProperties.Any(p=>p.Name.ToString()==RootPrefix+name))
                continue;
            if(!(fn.ScriptBytecode.ElementAtOrDefault(next++) is EX_Let load))
                throw new InvalidDataException("Malformed NativeActorRootSnapshot "+name);
            if(name=="HeightFraction" && load.Expression is EX_DoubleConst height)
                set["NativeActorRootSnapshot_"+name]=height.Value;
            else if(name=="SortLayer" && load.Expression is EX_IntConst layer)
                set["NativeActorRootSnapshot_"+name]=layer.Value;
            else if(name=="PreservePlacement" && load.Expression is EX_IntConst hold &&
                    (hold.Value==0 || hold.Value==1))
                set["NativeActorRootSnapshot_"+name]=hold.Value==1;
            else throw new InvalidDataException("Malformed NativeActorRootSnapshot "+name);
        }
        // The code is rebuilt from the recovered settings and compared with the stored bytes, the
        // stored size and the import count. Any extra guard, changed actor lookup or shifted jump
        // offset therefore fails, and a well-formed function must need no new imports.
        var imports=asset.Imports.Count;
        var expected=RootSnapshotCode(asset,fn,set,false,out var _);
        var old=AuraBytes(asset,fn.ScriptBytecode);
        var neu=AuraBytes(asset,expected);
        if(imports!=asset.Imports.Count || fn.ScriptBytecodeSize!=neu.Item2 ||
           old.Item2!=neu.Item2 || !old.Item1.SequenceEqual(neu.Item1))
            throw new InvalidDataException(
                "Malformed NativeActorRootSnapshot guards, selected actor, frozen placement or VM offsets");
        return set;
    }

    /// <summary>
    /// Exactly five keys are allowed: EventType, UnitId, Frame, PartName and Offset. UnitId must be
    /// 1..int.MaxValue, Frame 1..3600, and PartName non-blank and at most 128 characters. Offset
    /// needs exactly x, y and z as finite numbers, with z equal to 0.
    /// </summary>
    private static void ValidateGroundApproach(JObject set)
    {
        var offset=set["NativeGroundApproach_Offset"] as JObject;
        if(set.Count!=5 || set.Value<string>("EventType")!=GroundApproachEvent ||
           !(set["NativeGroundApproach_UnitId"]?.Type==JTokenType.Integer) ||
           set.Value<long>("NativeGroundApproach_UnitId")<=0 ||
           set.Value<long>("NativeGroundApproach_UnitId")>int.MaxValue ||
           !(set["NativeGroundApproach_Frame"]?.Type==JTokenType.Integer) ||
           set.Value<long>("NativeGroundApproach_Frame")<1 ||
           set.Value<long>("NativeGroundApproach_Frame")>3600 ||
           !(set["NativeGroundApproach_PartName"]?.Type==JTokenType.String) ||
           string.IsNullOrWhiteSpace(set.Value<string>("NativeGroundApproach_PartName")) ||
           set.Value<string>("NativeGroundApproach_PartName").Length>128 ||
           offset==null || offset.Count!=3 ||
           new[]{"x","y","z"}.Any(k=>!(offset[k]?.Type==JTokenType.Float ||
               offset[k]?.Type==JTokenType.Integer) ||
               !double.IsFinite(offset.Value<double>(k))) ||
           offset.Value<double>("z")!=0)
            throw new InvalidDataException(
                "NativeGroundApproach requires one positive vision ID, 1-3600 frames, target part and finite horizontal-only offset");
    }

    private static KismetExpression[] GroundApproachCode(
        UAsset asset,Usmap m,FunctionExport fn,EX_StructConst template,int unitId,
        int frames,string part,FVector offset,out List<FPackageIndex> dependencies)
    {
        // The access helper collects every import it resolves into refs, which become the returned
        // dependencies.
        var b=new GroundApproachAccess(); b.asset=asset; b.unitId=unitId; b.part=part;
        b.refs=new List<FPackageIndex>();
        b.getter=b.MemberImport("/Script/mucha","CPP_BFL_Battle",AuraGetter);
        var valid=b.MemberImport("/Script/Engine","KismetSystemLibrary","IsValid");
        var validIndex=b.MemberImport("/Script/Engine","KismetArrayLibrary","Array_IsValidIndex");
        var location=b.MemberImport("/Script/Engine","Actor","K2_GetActorLocation");
        var socketLocation=b.MemberImport("/Script/Engine","SceneComponent","GetSocketLocation");
        var hasSocket=b.MemberImport("/Script/Engine","SceneComponent","DoesSocketExist");
        var add=b.MemberImport("/Script/Engine","KismetMathLibrary","Add_VectorVector");
        var sub=b.MemberImport("/Script/Engine","KismetMathLibrary","Subtract_VectorVector");
        var mul=b.MemberImport("/Script/Engine","KismetMathLibrary","Multiply_VectorVector");
        b.eventClass=b.ClassImport("/Script/mucha","CPP_BtlSequencerEvent");
        b.unitClass=b.ClassImport("/Script/mucha","CPP_Unit");
        b.parameter=StageEventParameter(b.asset,fn);
        b.props=SchemaProps(m,"BTL_SEQUENCE_PARAMETER");
        // The template must be the battle-event struct with one value per schema property, so
        // field indexes from the schema line up with template.Value.
        if(StructName(b.asset,template.Struct)!="BTL_SEQUENCE_PARAMETER" ||
           template.Value.Length!=b.props.Count)
            throw new InvalidDataException(
                "NativeGroundApproach requires complete native battle-event schema");
        b.offsetIndex=b.FieldIndex("Unit_MoveToTarget_AddLocation");
        // The event starts as a copy of the template's struct with every field zeroed, and only
        // the named move fields are then set.
        var ev=new EX_StructConst{Struct=template.Struct,StructSize=template.StructSize,
            Value=template.Value.Select(b.ZeroField).ToArray()};
        SetPath(b.asset,m,ev,"EventType",JToken.FromObject("UnitMoveToTarget"));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_Frame",JToken.FromObject(frames));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_PartName",JToken.FromObject(b.part));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_EasingType",JToken.FromObject("EaseOut"));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_EasingBlendExp",JToken.FromObject(1.5));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_EasingSteps",JToken.FromObject(2));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_IsDisableOffset",JToken.FromObject(true));
        SetPath(b.asset,m,ev,"Unit_MoveToTarget_IsVisionUnit",JToken.FromObject(true));
        // The added location is offset plus (unit location minus socket location) multiplied by
        // (0,0,1), which keeps only the vertical gap. With offset (100,50,0), unit z 30 and socket
        // z 80, it yields (100,50,-50).
        ev.Value[b.offsetIndex]=es(add,new KismetExpression[]{
            new EX_VectorConst{Value=offset},
            es(mul,new KismetExpression[]{es(sub,new KismetExpression[]{
                b.CallFinal(b.Unit(),location),
                b.CallFinal(b.TargetPlayerComponent(),socketLocation,b.PartName())}),
                new EX_VectorConst{Value=new FVector(0,0,1)}})});
        // Six guards check the parameter, the unit, index 0 of the target list, the first target,
        // its player component and the socket. Only when all pass is SeqBattleEvent called.
        var code=new KismetExpression[]{
            new EX_JumpIfNot{BooleanExpression=es(valid,new KismetExpression[]{b.Parameter()})},
            new EX_JumpIfNot{BooleanExpression=es(valid,new KismetExpression[]{b.Unit()})},
            new EX_JumpIfNot{BooleanExpression=es(validIndex,new KismetExpression[]{
                b.TargetUnitList(),new EX_IntZero()})},
            new EX_JumpIfNot{BooleanExpression=es(valid,new KismetExpression[]{b.FirstTarget()})},
            new EX_JumpIfNot{BooleanExpression=es(valid,new KismetExpression[]{b.TargetPlayerComponent()})},
            new EX_JumpIfNot{BooleanExpression=b.CallFinal(b.TargetPlayerComponent(),hasSocket,b.PartName())},
            new EX_LocalVirtualFunction{VirtualFunctionName=FName.FromString(b.asset,
                "SeqBattleEvent"),Parameters=new KismetExpression[]{b.Parameter(),ev}},
            new EX_Return{ReturnExpression=new EX_Nothing()},
            new EX_EndOfScript()};
        // The skip target is the byte length of the six guards plus the event call, which is the
        // offset of EX_Return. Writing the uint offsets afterwards leaves the sizes unchanged, so
        // the measurement stays valid.
        uint skip=checked((uint)AuraBytes(b.asset,code.Take(7)).Item2);
        foreach(var skipTarget in code.OfType<EX_JumpIfNot>())
            skipTarget.CodeOffset=skip;
        dependencies=b.refs;
        return code;
    }
}
