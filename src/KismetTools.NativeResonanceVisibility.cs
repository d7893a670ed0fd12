using System.Collections.Generic;
using System.IO;
using System.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;
public static partial class KismetTools
{
	private sealed partial class NativeResonanceVisibility
	{
		/// <summary>
		/// Emits bytecode for resonance visibility with the same import and local conventions as
		/// the camera builder.
		/// </summary>
		public UAsset asset;
		public List<FPackageIndex> refs;
		public (FPackageIndex, string) parameter;
		public FPackageIndex getter, eventClass, battleClass, entryStruct, actorClass, componentClass;
		public int unitId;
		public FunctionExport fn;
		public bool addLocals;
		public List<KismetExpression> code;

		/// <summary>
		/// Matches imports by name and outer only and records each index in refs at most once.
		/// </summary>
		public FPackageIndex I(string package, string name, string kind, FPackageIndex outer)
		{
			int i = asset.Imports.FindIndex(v => v.ObjectName.ToString() == name && v.OuterIndex.Index == outer.Index);
			if (i < 0) { asset.Imports.Add(new Import(package, kind, outer, name, false, asset)); i = asset.Imports.Count - 1; }
			FPackageIndex r = FPackageIndex.FromImport(i);
			if (refs.All(v => v.Index != r.Index)) refs.Add(r);
			return r;
		}
		public FPackageIndex Package(string n) => I("/Script/CoreUObject", n, "Package", new FPackageIndex(0));
		public FPackageIndex Cls(string p, string n) => I("/Script/CoreUObject", n, "Class", Package(p));
		public FPackageIndex Fn(string p, string c, string n) => I("/Script/CoreUObject", n, "Function", Cls(p, c));
		public FPackageIndex Arr(string n) => Fn("/Script/Engine", "KismetArrayLibrary", n);
		public FPackageIndex Math(string n) => Fn("/Script/Engine", "KismetMathLibrary", n);
		public KismetPropertyPointer Ptr(FPackageIndex owner, params string[] path) => new(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });
		public KismetPropertyPointer P(string n) => Ptr(parameter.Item1, ResonanceVisibilityPrefix + n);
		public KismetExpression L(string n) => new EX_LocalVariable { Variable = P(n) };
		/// <summary>
		/// Offset is rhs's serialized size, which the VM skips when the object is null.
		/// </summary>
		public EX_Context_FailSilent Ctx(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result = null) => new()
		{
			ObjectExpression = obj,
			ContextExpression = rhs,
			RValuePointer = result ?? Ptr(new FPackageIndex(0)),
			PropertyType = default,
			Offset = checked((uint)AuraBytes(asset, new[] { rhs }).Item2)
		};
		public KismetExpression Fn(KismetExpression obj, FPackageIndex f, params KismetExpression[] args) => Ctx(obj, new EX_FinalFunction { StackNode = f, Parameters = args }, Ptr(f, "ReturnValue"));
		public KismetExpression Member(KismetExpression obj, FPackageIndex cls, string n) => Ctx(obj, new EX_InstanceVariable { Variable = Ptr(cls, n) }, Ptr(cls, n));
		public KismetExpression Arg() => new EX_LocalVariable { Variable = Ptr(parameter.Item1, parameter.Item2) };
		public KismetExpression Target() => Call(getter, L("UnitId"), new EX_False());
		public KismetExpression UnitTargets() => Member(Arg(), eventClass, "m_TargetUnitList");
		/// <summary>
		/// Always reads the most recently added entry of the Actors local.
		/// </summary>
		public KismetExpression LastActor() => new EX_ArrayGetByRef { ArrayVariable = L("Actors"), ArrayIndex = Call(Arr("Array_LastIndex"), L("Actors")) };
		public KismetExpression Component() => Member(LastActor(), battleClass, "m_SsNiagaraDatas");
		/// <summary>
		/// Reads NiagaraComponent from the Index-th Niagara data entry of that last actor.
		/// </summary>
		public KismetExpression Niagara() => new EX_StructMemberContext { StructExpression = new EX_ArrayGetByRef { ArrayVariable = Component(), ArrayIndex = L("Index") }, StructMemberExpression = Ptr(entryStruct, "NiagaraComponent") };
		public KismetExpression LastComponent() => new EX_ArrayGetByRef { ArrayVariable = L("Components"), ArrayIndex = Call(Arr("Array_LastIndex"), L("Components")) };
		public KismetExpression Tags(KismetExpression obj) => Member(obj, actorClass, "Tags");
		public KismetExpression ComponentTags(KismetExpression obj) => Member(obj, componentClass, "ComponentTags");
		/// <summary>
		/// The name ends in the unit id, so purpose "X" with unitId 7 gives "FFBE_ResonanceX_7".
		/// </summary>
		public KismetExpression Name(string purpose) => new EX_NameConst { Value = FName.FromString(asset, "FFBE_Resonance" + purpose + "_" + unitId.ToString()) };
		public KismetExpression Assign(string n, KismetExpression rhs) => new EX_Let { Value = P(n), Variable = L(n), Expression = rhs };
		/// <summary>
		/// A missing local without addLocals throws. An existing one must match class, serialized
		/// type, size, TArray dim and zero flags.
		/// </summary>
		public void Local(string n, UAssetAPI.FieldTypes.FProperty property, string type, int size)
		{
			property.Name = FName.FromString(asset, ResonanceVisibilityPrefix + n);
			property.SerializedType = FName.FromString(asset, type);
			property.ArrayDim = EArrayDim.TArray;
			property.ElementSize = size;
			property.RepNotifyFunc = FName.FromString(asset, "None");
			var existing = fn.LoadedProperties.SingleOrDefault(p => p.Name.ToString() == ResonanceVisibilityPrefix + n);
			if (existing == null && addLocals) { fn.LoadedProperties = fn.LoadedProperties.Append(property).ToArray(); return; }
			if (existing == null || existing.GetType() != property.GetType() || existing.SerializedType.ToString() != type || existing.ElementSize != size || existing.ArrayDim != EArrayDim.TArray || existing.PropertyFlags != 0)
				throw new InvalidDataException("Malformed NativeResonanceVisibility local " + n);
		}
	}
}
