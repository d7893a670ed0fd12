/*
 * Rewrites the script of one chosen function export in a UAssetAPI asset with generated
 * screen-plane bytecode, and reads that bytecode back into settings. SetScreenPlane swaps in
 * ScreenPlaneCode output, recomputes the stored size with AuraBytes and merges the import
 * dependencies the generator reports. ReadScreenPlane recovers the settings from the leading
 * EX_Let statements and the name comparison. It then regenerates the body from those settings and
 * accepts it only on a byte-for-byte match. AuraCode builds a separate guarded Niagara
 * SetVisibility snippet, and IsCall recognises calls purely by their import names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
	/// <summary>
	/// "export" must pick exactly one function export, either by object name or by its 1-based
	/// position in Exports. An empty value or "*" selects nothing, and any "match" key is rejected,
	/// so both throw. Returns 1 after that single export is rewritten.
	/// </summary>
	private static int SetScreenPlane(UAsset asset, JObject op, JObject set)
	{
		ValidateScreenPlane(set);
		var selected = op.Value<string>("export");
		var targets = asset.Exports.OfType<FunctionExport>().Where(f =>
			!string.IsNullOrEmpty(selected) && selected != "*" &&
			(f.ObjectName.ToString() == selected || (asset.Exports.IndexOf(f) + 1).ToString() == selected)
		).ToArray();
		if (op["match"] != null || targets.Length != 1)
			throw new InvalidDataException("NativeScreenPlane requires one explicit donor function");
		var fn = targets[0];
		// The donor must either hold a BTL_SEQUENCE_PARAMETER struct constant somewhere in its
		// walked expression tree or already carry FFBE_Screen_SourceWidth, the property
		// ReadScreenPlane uses as its marker.
		var names = fn.ScriptBytecode.SelectMany(Walk).OfType<EX_StructConst>()
			.Where(sc => StructName(asset, sc.Struct) == "BTL_SEQUENCE_PARAMETER");
		if (!names.Any() && !fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Screen_SourceWidth"))
			throw new InvalidDataException("NativeScreenPlane requires a native battle-event donor");
		// Passes true, whereas ReadScreenPlane passes false when rebuilding for comparison; the
		// out list receives package indexes the new code depends on.
		List<FPackageIndex> dependencies; fn.ScriptBytecode = ScreenPlaneCode(asset,fn,set,true,out dependencies);
		// ScriptBytecodeSize is stored apart from the expressions, so it must be recomputed;
		// ReadScreenPlane rejects a body whose recorded size differs from its regenerated size.
		fn.ScriptBytecodeSize = AuraBytes(asset,fn.ScriptBytecode).Size;
		fn.CreateBeforeSerializationDependencies ??= new List<FPackageIndex>();
		// Deduplicates by Index, so repeated writes to the same function add no duplicate
		// dependencies.
		foreach (var d in dependencies)
			if (fn.CreateBeforeSerializationDependencies.All(v => v.Index != d.Index)) fn.CreateBeforeSerializationDependencies.Add(d);
		return 1;
	}
	private static JObject ReadScreenPlane(UAsset asset, FunctionExport fn)
	{
		// Null means the function is not a screen plane, which is different from a malformed one.
		if (!fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Screen_SourceWidth")) return null;
		var j = new JObject { ["EventType"] = ScreenPlaneEvent };
		// If any of the first eight statements is not an EX_Let, fewer than eight remain and the
		// body is rejected.
		var code = fn.ScriptBytecode.Take(8).OfType<EX_Let>().ToArray();
		if (code.Length != 8) throw new InvalidDataException("Malformed NativeScreenPlane projection settings");
		// Slots 0 to 6 take their keys from ScreenNumbers, and slot 7 is the rear flag, stored as
		// a double that must be exactly 0 or 1.
		for (int i = 0; i < 8; i++) { var k = i < 7 ? ScreenNumbers[i] : "IsRear";
			if (!(code[i].Expression is EX_DoubleConst c)) throw new InvalidDataException("Malformed NativeScreenPlane numeric setting");
			if (i < 7) j["NativeScreenPlane_" + k] = c.Value; else {
				if (c.Value != 0 && c.Value != 1) throw new InvalidDataException("Malformed NativeScreenPlane rear flag");
				j["NativeScreenPlane_IsRear"] = c.Value == 1.0;
			}
		}
		if (fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Screen_Cover"))
		{
			var set = fn.ScriptBytecode.ElementAtOrDefault(8) as EX_Let;
			if (set == null || !(set.Expression is EX_DoubleConst c) || (c.Value != 0 && c.Value != 1))
				throw new InvalidDataException("Malformed NativeScreenPlane cover flag");
			j["NativeScreenPlane_Cover"] = c.Value == 1.0;
		}
		if (fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Screen_VisionUnitId"))
		{
			// The optional slots follow index 8 in a fixed order: cover, then vision ID, then
			// viewport rise, each present only when its property exists. For example, with both
			// cover and vision ID present, viewport rise is read from index 10.
			var i = 8 + (j.ContainsKey("NativeScreenPlane_Cover") ? 1 : 0);
			var set = fn.ScriptBytecode.ElementAtOrDefault(i) as EX_Let;
			if (set == null || !(set.Expression is EX_IntConst c)) throw new InvalidDataException("Malformed NativeScreenPlane vision ID");
			j["NativeScreenPlane_VisionUnitId"] = c.Value;
		}
		if (fn.LoadedProperties.Any(p => p.Name.ToString() == "FFBE_Screen_ViewportRise"))
		{
			var i = 8 + (j.ContainsKey("NativeScreenPlane_Cover") ? 1 : 0) +
				(j.ContainsKey("NativeScreenPlane_VisionUnitId") ? 1 : 0);
			var set = fn.ScriptBytecode.ElementAtOrDefault(i) as EX_Let;
			if (set == null || !(set.Expression is EX_DoubleConst c))
				throw new InvalidDataException("Malformed NativeScreenPlane viewport rise");
			j["NativeScreenPlane_ViewportRise"] = c.Value;
		}
		// There must be exactly one EqualEqual_NameName call, and its second argument must be a
		// name constant, which becomes the sprite Id.
		var compare = fn.ScriptBytecode.SelectMany(Walk).OfType<EX_FinalFunction>()
			.Where(c => IsCall(asset,c,"/Script/Engine","KismetMathLibrary","EqualEqual_NameName")).ToArray();
		if (compare.Length != 1 || compare[0].Parameters.Length != 2 || !(compare[0].Parameters[1] is EX_NameConst name))
			throw new InvalidDataException("Malformed NativeScreenPlane sprite identity");
		j["NativeScreenPlane_Id"] = name.Value.ToString();
		// Regenerating must not add imports; a changed import count, a size mismatch or any byte
		// difference all count as malformed.
		var before = asset.Imports.Count;
		List<FPackageIndex> dependencies;
		var expected = ScreenPlaneCode(asset,fn,j,false,out dependencies);
		var actual = AuraBytes(asset,fn.ScriptBytecode);
		var generated = AuraBytes(asset,expected);
		if (before != asset.Imports.Count || fn.ScriptBytecodeSize != generated.Size ||
			actual.Size != generated.Size || !actual.Bytes.SequenceEqual(generated.Bytes))
			throw new InvalidDataException("Malformed NativeScreenPlane guards, camera projection, actor bounds, component attachment or VM offsets");
		return j;
	}
	/// <summary>
	/// Matches by names alone: the target must be an import called name, whose outer is an import
	/// called owner, whose own outer is an import called package. Calls to exports never match.
	/// </summary>
	private static bool IsCall(UAsset asset,EX_FinalFunction call,string package,string owner,string name)
	{
		if (!call.StackNode.IsImport()) return false;
		var i = call.StackNode.ToImport(asset);
		if (i.ObjectName.ToString() != name || !i.OuterIndex.IsImport()) return false;
		var o = i.OuterIndex.ToImport(asset);
		return o.ObjectName.ToString() == owner && o.OuterIndex.IsImport() &&
			o.OuterIndex.ToImport(asset).ObjectName.ToString() == package;
	}
	private static bool IsAuraGetter(UAsset asset,EX_FinalFunction call)
	{
		return IsCall(asset,call,"/Script/mucha","CPP_BFL_Battle",AuraGetter);
	}
	private static bool IsLegacyAura(UAsset asset,EX_FinalFunction call)
	{
		return IsCall(asset,call,"/Script/mucha","CPP_DBG_BFL_Battle","DBG_SetVisibilityUnitAuraEffect");
	}
	/// <summary>
	/// Size is the sum of WriteExpression results, the unit used here for ScriptBytecodeSize and
	/// jump offsets. Bytes is the written stream, used only for equality checks.
	/// </summary>
	private static (byte[] Bytes,int Size) AuraBytes(UAsset asset,IEnumerable<KismetExpression> code)
	{
		using var raw = new MemoryStream();
		using var writer = new AssetBinaryWriter(raw,System.Text.Encoding.UTF8,true,asset);
		int size = code.Sum(e => ExpressionSerializer.WriteExpression(e,writer)); writer.Flush();
		return (raw.ToArray(),size);
	}
	/// <summary>
	/// The generated body checks four guards in order: a valid unit, a valid index 0, a valid
	/// component, and an asset equal to the aura system. Only then does it call
	/// SetVisibility(visible, true).
	/// </summary>
	private static KismetExpression[] AuraCode(UAsset asset,int unitId,bool visible,out List<FPackageIndex> dependencies)
	{
		var b = new NiagaraAccess { asset=asset, unitId=unitId, refs=new List<FPackageIndex>() };
		b.getter = b.MemberImport("/Script/mucha","CPP_BFL_Battle",AuraGetter);
		var valid = b.MemberImport("/Script/Engine","KismetSystemLibrary","IsValid");
		var index = b.MemberImport("/Script/Engine","KismetArrayLibrary","Array_IsValidIndex");
		var equal = b.MemberImport("/Script/Engine","KismetMathLibrary","EqualEqual_ObjectObject");
		var getAsset = b.MemberImport("/Script/Niagara","NiagaraComponent","GetAsset");
		var setVisibility = b.MemberImport("/Script/Engine","SceneComponent","SetVisibility");
		b.unitClass = b.ClassImport("/Script/mucha","CPP_BtlUnit");
		b.entryStruct = b.FindOrAddImport("/Script/CoreUObject","SsNiagaraData","ScriptStruct",b.PackageImport("/Script/mucha"));
		var system = b.FindOrAddImport("/Script/Niagara",AuraAssetName,"NiagaraSystem",b.PackageImport(AuraAssetPackage));
		var h = new KismetExpression[] {
			new EX_JumpIfNot { BooleanExpression = Call(valid,b.Unit()) },
			new EX_JumpIfNot { BooleanExpression = Call(index,b.NiagaraDatas(),new EX_IntZero()) },
			new EX_JumpIfNot { BooleanExpression = Call(valid,b.NiagaraComponent()) },
			new EX_JumpIfNot { BooleanExpression = Call(equal,b.Context(b.NiagaraComponent(),new EX_FinalFunction { StackNode=getAsset, Parameters=Array.Empty<KismetExpression>() },b.Pointer(getAsset,new[]{"ReturnValue"})),new EX_ObjectConst { Value=system }) },
			b.Context(b.NiagaraComponent(),new EX_FinalFunction { StackNode=setVisibility, Parameters=new KismetExpression[]{ visible ? new EX_True() : (KismetExpression)new EX_False(), new EX_True() }},null),
			new EX_Return { ReturnExpression=new EX_Nothing() },
			new EX_EndOfScript()
		};
		// The return sits right after the first five statements, so every failed guard jumps to
		// the same offset and skips the SetVisibility call; checked throws if a negative size
		// cannot convert.
		uint size = checked((uint)AuraBytes(b.asset,h.Take(5)).Size);
		foreach (var jump in h.OfType<EX_JumpIfNot>()) jump.CodeOffset = size;
		dependencies = b.refs; return h;
	}
}
