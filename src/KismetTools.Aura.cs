/*
 * Rewrites and reads back a native vision aura in Kismet function bytecode, driven by JSON
 * operation objects. SetAuraVisibility checks a JSON setting and picks one donor function export.
 * It replaces that function's bytecode with AuraCode output and merges the new dependencies.
 * ReadAura works in the other direction: it pulls the unit ID and visibility flag out of a body,
 * rebuilds that body with AuraCode and accepts it only if the two serialize byte for byte the
 * same. ZeroStageConstant and StageEventParameter support stage camera handling with zeroed
 * constants and event parameter lookup.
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
    private static int SetAuraVisibility(UAsset asset, JObject op, JObject set)
    { JToken visible=set["NativeAura_IsVisible"], unit=set["NativeAura_UnitId"];
      // The set must hold exactly three keys, the two read here plus one other, and an op that
      // carries "match" is refused.
      bool invalid=op["match"]!=null||set.Count!=3||visible==null||visible.Type!=JTokenType.Boolean||unit==null||unit.Type!=JTokenType.Integer;
      // The ID must fit a positive int, so both 0 and 2147483648 are rejected.
      if(!invalid){ long id=set.Value<long>("NativeAura_UnitId"); invalid=id<=0||id>int.MaxValue; }
      if(invalid)throw new InvalidDataException("NativeAuraVisibility requires a boolean and one positive NativeAura_UnitId");
      string selected=op.Value<string>("export"); if(string.IsNullOrEmpty(selected)||selected=="*")throw new InvalidDataException("NativeAuraVisibility requires one explicit donor function");
      // The selector matches either an export name or a 1-based position, so "3" selects
      // Exports[2]; only function exports count.
      var matches=asset.Exports.Select((e,i)=>(Export:e,Index:i)).Where(x=>x.Export is FunctionExport&&(x.Export.ObjectName.ToString()==selected||(x.Index+1).ToString()==selected)).ToList();
      if(matches.Count!=1)throw new InvalidDataException("NativeAuraVisibility donor function is not unique");
      FunctionExport fn=(FunctionExport)matches[0].Export; KismetExpression[] body=fn.ScriptBytecode?.SelectMany(x=>Walk(x)).ToArray()??Array.Empty<KismetExpression>();
      // The donor must already look like a battle event, with a BTL_SEQUENCE_PARAMETER struct
      // constant or a legacy or getter aura call, before its body is overwritten.
      if(!body.OfType<EX_StructConst>().Any(sc=>StructName(asset,sc.Struct)=="BTL_SEQUENCE_PARAMETER")&&!body.OfType<EX_FinalFunction>().Any(c=>IsLegacyAura(asset,c)||IsAuraGetter(asset,c)))throw new InvalidDataException("NativeAuraVisibility requires a battle-event donor body");
      // The size comes from serializing the new bytecode, so the stored size matches what
      // AuraBytes writes.
      fn.ScriptBytecode=AuraCode(asset,set.Value<int>("NativeAura_UnitId"),set.Value<bool>("NativeAura_IsVisible"),out List<FPackageIndex> dependencies); fn.ScriptBytecodeSize=AuraBytes(asset,fn.ScriptBytecode).Item2;
      if(fn.CreateBeforeSerializationDependencies==null)fn.CreateBeforeSerializationDependencies=new List<FPackageIndex>();
      // New dependencies are added only when no existing entry has the same Index, so repeated
      // runs do not grow the list.
      foreach(FPackageIndex dependency in dependencies) if(fn.CreateBeforeSerializationDependencies.All(d=>d.Index!=dependency.Index)) fn.CreateBeforeSerializationDependencies.Add(dependency);
      Console.WriteLine($"  ~ native vision aura {fn.ObjectName}: unit={set["NativeAura_UnitId"]}, visible={set["NativeAura_IsVisible"]}"); return 1; }
    private static JObject ReadAura(UAsset asset, FunctionExport fn)
    { KismetExpression[] body=fn.ScriptBytecode.SelectMany(x=>Walk(x)).ToArray();
      // A function with no aura getter or no SetVisibility call is not an aura, and null tells the
      // caller so without an error.
      EX_FinalFunction[] getters=body.OfType<EX_FinalFunction>().Where(c=>IsAuraGetter(asset,c)).ToArray(); if(getters.Length==0)return null;
      EX_FinalFunction[] setters=body.OfType<EX_FinalFunction>().Where(c=>IsCall(asset,c,"/Script/Engine","SceneComponent","SetVisibility")).ToArray(); if(setters.Length==0)return null;
      // Every getter needs (int, false), and exactly one setter needs (bool, true), with its first
      // argument giving visibility.
      if(getters.Any(g=>g.Parameters.Length!=2||!(g.Parameters[0] is EX_IntConst)||!(g.Parameters[1] is EX_False))||setters.Length!=1||setters[0].Parameters.Length!=2||!(setters[0].Parameters[0] is EX_True||setters[0].Parameters[0] is EX_False)||!(setters[0].Parameters[1] is EX_True))throw new InvalidDataException("Malformed native vision aura function body");
      int unitId=((EX_IntConst)getters[0].Parameters[0]).Value; if(unitId<=0||getters.Any(g=>((EX_IntConst)g.Parameters[0]).Value!=unitId))throw new InvalidDataException("Native vision aura has inconsistent unit IDs");
      bool visible=setters[0].Parameters[0] is EX_True; int imports=asset.Imports.Count;
      // The import count is taken before AuraCode runs; if rebuilding needs new imports, the asset
      // did not already hold them and the check below rejects it.
      KismetExpression[] expected=AuraCode(asset,unitId,visible,out List<FPackageIndex> _);
      (byte[],int) actualBytes=AuraBytes(asset,fn.ScriptBytecode), expectedBytes=AuraBytes(asset,expected);
      // Structural checks alone miss guards, paths and offsets, so the stored size, the serialized
      // size and every byte must match the rebuilt body.
      if(imports!=asset.Imports.Count||fn.ScriptBytecodeSize!=expectedBytes.Item2||actualBytes.Item2!=expectedBytes.Item2||!actualBytes.Item1.SequenceEqual(expectedBytes.Item1))
        throw new InvalidDataException($"Malformed native vision aura guards, field paths, offsets or asset identity (imports {imports}/{asset.Imports.Count}, VM {fn.ScriptBytecodeSize}/{actualBytes.Item2}/{expectedBytes.Item2}, bytes {actualBytes.Item1.Length}/{expectedBytes.Item1.Length}, first difference {Enumerable.Range(0,Math.Min(actualBytes.Item1.Length,expectedBytes.Item1.Length)).FirstOrDefault(i=>actualBytes.Item1[i]!=expectedBytes.Item1[i],-1)})");
      return new JObject{["EventType"]=AuraEvent,["NativeAura_UnitId"]=unitId,["NativeAura_IsVisible"]=visible}; }
    /// <summary>
    /// Builds a zeroed copy of a constant expression, going into struct fields and leaving the
    /// input unchanged.
    /// </summary>
    private static KismetExpression ZeroStageConstant(UAsset asset, KismetExpression e)
    { switch(e) {
        case EX_IntConst: return new EX_IntConst{Value=0};
        case EX_ByteConst: return new EX_ByteConst{Value=0};
        case EX_IntConstByte: return new EX_IntConstByte{Value=0};
        case EX_FloatConst: return new EX_FloatConst{Value=0f};
        case EX_DoubleConst: return new EX_DoubleConst{Value=0d};
        // Both boolean constants become false.
        case EX_True: case EX_False: return new EX_False();
        case EX_VectorConst: return new EX_VectorConst{Value=new FVector(0f,0f,0f)};
        case EX_RotationConst: return new EX_RotationConst{Value=new FRotator(0f,0f,0f)};
        case EX_NameConst: return new EX_NameConst{Value=FName.FromString(asset,"None")};
        // Unicode strings come back as plain EX_StringConst.
        case EX_StringConst: case EX_UnicodeStringConst: return new EX_StringConst{Value=""};
        case EX_NoObject: case EX_ObjectConst: return new EX_NoObject();
        case EX_SoftObjectConst: return new EX_SoftObjectConst{Value=new EX_StringConst{Value="None"}};
        // Arrays keep their inner property but lose all elements.
        case EX_ArrayConst array: return new EX_ArrayConst{InnerProperty=array.InnerProperty,Elements=Array.Empty<KismetExpression>()};
        case EX_StructConst structConst: return new EX_StructConst{Struct=structConst.Struct,StructSize=structConst.StructSize,Value=structConst.Value.Select(v=>ZeroStageConstant(asset,v)).ToArray()};
        default: throw new InvalidDataException("NativeStageCamera unexpected parameter expression "+e.GetType().Name);
      } }
    /// <summary>
    /// Finds the function's single object property whose class is the imported
    /// CPP_BtlSequencerEvent and throws on none or several.
    /// </summary>
    private static (FPackageIndex, string) StageEventParameter(UAsset asset, FunctionExport fn)
    { FObjectProperty[] events=fn.LoadedProperties?.OfType<FObjectProperty>().Where(p=>p.PropertyClass.IsImport()&&p.PropertyClass.ToImport(asset).ObjectName.ToString()=="CPP_BtlSequencerEvent").ToArray();
      if(events==null||events.Length!=1)throw new InvalidDataException("NativeStageCamera requires one bound CPP_BtlSequencerEvent parameter");
      // Returns the function's own package index with that parameter's name.
      return (FPackageIndex.FromExport(asset.Exports.IndexOf(fn)),events[0].Name.ToString()); }
}
