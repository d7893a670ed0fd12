/*
 * Builds Unreal Kismet bytecode that measures how much room participant units take up along the
 * right, up and forward axes, and appends it to a function export's expression list. A nested
 * helper holds the asset, the target function, the growing code list and every import it touches.
 * Ref registers or reuses imports so expressions can point at engine classes and functions. Local
 * declares or checks the prefixed locals the code reads and writes, and Constant builds a struct
 * constant from a template. Participants emits a guarded block that widens running Min/Max bounds
 * per axis and bumps Count, then points its own skip jumps past the block.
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
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;
public static partial class KismetTools
{
	private sealed class NativeParticipantCamera
	{
		public UAsset asset;
		public List<FPackageIndex> refs;
		public (FPackageIndex, string) parameter;
		public FPackageIndex getCine, getter, eventClass, unitClass, valid, socketLocation, socketExists, capsuleRadius, capsuleHeight, actorLocation;
		public bool targetsShot, measureCaster, destinationShot;
		public string prefix = FramingPrefix;
		public FunctionExport fn;
		public bool addLocals;
		public List<KismetExpression> code;
		public List<EX_JumpIfNot> exits;
		public List<UsmapProperty> props;
		public EX_StructConst template;
		public Usmap m;
		public JObject set;
		/// <summary>
		/// Matches an existing import by object name and outer index only, so a match is reused
		/// even if its package or kind differ; otherwise a new import is appended. The index is
		/// then recorded in refs at most once.
		/// </summary>
		public FPackageIndex Ref(string package, string name, string kind, FPackageIndex outer)
		{
			int i = asset.Imports.FindIndex(v => v.ObjectName.ToString() == name && v.OuterIndex.Index == outer.Index);
			if (i < 0) { asset.Imports.Add(new Import(package, kind, outer, name, false, asset)); i = asset.Imports.Count - 1; }
			FPackageIndex r = FPackageIndex.FromImport(i);
			if (refs.All(v => v.Index != r.Index)) refs.Add(r);
			return r;
		}
		/// <summary>
		/// Chained: M("Add_DoubleDouble") resolves a Function under the KismetMathLibrary class,
		/// under the /Script/Engine package, whose outer is the null index 0.
		/// </summary>
		public FPackageIndex LP(string n) => Ref("/Script/CoreUObject", n, "Package", new FPackageIndex(0));
		public FPackageIndex Cls(string p, string n) => Ref("/Script/CoreUObject", n, "Class", LP(p));
		public FPackageIndex LS(string p, string n) => Ref("/Script/CoreUObject", n, "ScriptStruct", LP(p));
		public FPackageIndex LC(string p, string c, string n) => Ref("/Script/CoreUObject", n, "Function", Cls(p, c));
		public FPackageIndex M(string n) => LC("/Script/Engine", "KismetMathLibrary", n);
		public KismetPropertyPointer Ptr(FPackageIndex owner, params string[] path) => new(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });
		/// <summary>
		/// Adds prefix so these names line up with the locals declared through Local.
		/// </summary>
		public KismetPropertyPointer P(string n) => Ptr(parameter.Item1, prefix + n);
		public KismetExpression L(string n) => new EX_LocalVariable { Variable = P(n) };
		/// <summary>
		/// Offset is the second item AuraBytes returns for rhs; the checked cast throws rather than
		/// wrapping if that value does not fit a uint. Without a result pointer, the RValue points
		/// at the null owner.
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
		public KismetExpression Struct(KismetExpression value, FPackageIndex type, string name) => new EX_StructMemberContext { StructExpression = value, StructMemberExpression = Ptr(type, name) };
		public KismetExpression Parameter() => new EX_LocalVariable { Variable = Ptr(parameter.Item1, parameter.Item2) };
		public KismetExpression Camera() => Member(Parameter(), eventClass, "m_pCamera");
		public KismetExpression Cine() => Fn(Camera(), getCine);
		public KismetExpression Targets() => Member(Parameter(), eventClass, "m_TargetUnitList");
		/// <summary>
		/// In a targets shot the unit is the entry at local Index of the event's target list;
		/// otherwise it is fetched through getter with local UnitId.
		/// </summary>
		public KismetExpression Unit() => targetsShot
			? (KismetExpression)new EX_ArrayGetByRef { ArrayVariable = Targets(), ArrayIndex = L("Index") }
			: KismetTools.Call(getter, L("UnitId"), new EX_False());
		public KismetExpression Caster() => KismetTools.Call(getter, L("UnitId"), new EX_False());
		public KismetExpression Player() => Member(Unit(), unitClass, "m_pSsPlayerComponent");
		public KismetExpression Call(string name, params KismetExpression[] args) => KismetTools.Call(M(name), args);
		public KismetExpression Add(KismetExpression a, KismetExpression b) => Call("Add_DoubleDouble", a, b);
		public KismetExpression Sub(KismetExpression a, KismetExpression b) => Call("Subtract_DoubleDouble", a, b);
		public KismetExpression Mul(KismetExpression a, KismetExpression b) => Call("Multiply_DoubleDouble", a, b);
		public KismetExpression Div(KismetExpression a, KismetExpression b) => Call("Divide_DoubleDouble", a, b);
		public KismetExpression Dot(KismetExpression a, KismetExpression b) => Call("Dot_VectorVector", a, b);
		/// <summary>
		/// Writes to the prefixed local, both as the property pointer and as the variable
		/// expression.
		/// </summary>
		public KismetExpression Assign(string n, KismetExpression rhs) => new EX_Let { Value = P(n), Variable = L(n), Expression = rhs };
		/// <summary>
		/// When the local is missing and addLocals is set, it is appended. An existing one must
		/// match exactly: same class, serialized type, element size, TArray dim, zero flags and,
		/// for structs, the same struct index. Any other case, including missing without addLocals,
		/// throws.
		/// </summary>
		public void Local(string n, UAssetAPI.FieldTypes.FProperty property, string type, int size)
		{
			property.Name = FName.FromString(asset, prefix + n);
			property.SerializedType = FName.FromString(asset, type);
			property.ArrayDim = EArrayDim.TArray;
			property.ElementSize = size;
			property.RepNotifyFunc = FName.FromString(asset, "None");
			var existing = fn.LoadedProperties.SingleOrDefault(p => p.Name.ToString() == prefix + n);
			if (existing == null && addLocals) { fn.LoadedProperties = fn.LoadedProperties.Append(property).ToArray(); return; }
			if (existing != null && existing.GetType() == property.GetType() && existing.SerializedType.ToString() == type && existing.ElementSize == size && existing.ArrayDim == EArrayDim.TArray && existing.PropertyFlags == 0 && !(existing is FStructProperty existingStruct && existingStruct.Struct.Index != ((FStructProperty)property).Struct.Index)) return;
			throw new InvalidDataException("Malformed NativeParticipantCamera framing local " + n);
		}
		public void When(KismetExpression condition, List<EX_JumpIfNot> destinations)
		{
			// The jump has no target yet; whoever owns the destinations list sets CodeOffset
			// later.
			EX_JumpIfNot jump = new() { BooleanExpression = condition };
			destinations.Add(jump);
			code.Add(jump);
		}
		/// <summary>
		/// Execution continues only when the value exceeds 0.0001; otherwise it jumps to an exit
		/// patched by the caller, so zero or negative sizes never reach a later divide.
		/// </summary>
		public void Guard(KismetExpression expression) => When(Call("Greater_DoubleDouble", expression, ew(0.0001)), exits);
		/// <summary>
		/// Current byte length of code, used as the target for forward jumps.
		/// </summary>
		public uint Len() => checked((uint)AuraBytes(asset, code).Item2);
		public int Idx(string name) => props.FindIndex(p => p.Name == name) is int i && i >= 0 ? i : throw new InvalidDataException("Missing framing schema " + name);
		public EX_StructConst Constant(string type, string prefix)
		{
			// Location vectors and the zoom value are zeroed explicitly; every other template
			// element goes through ZeroStageConstant.
			EX_StructConst c = new EX_StructConst { Struct = template.Struct, StructSize = template.StructSize, Value = template.Value.Select((e, i) => i == Idx("Camera_SetViewLocation_Location") || i == Idx("Camera_SetLookAtTarget_AddLocation") ? (KismetExpression)new EX_VectorConst { Value = new FVector(0, 0, 0) } : i == Idx("Camera_SetZoomInOut_Value") ? new EX_FloatConst { Value = 0 } : ZeroStageConstant(asset, e)).ToArray() };
			SetPath(asset, m, c, "EventType", type);
			SetPath(asset, m, c, prefix + "_Frame", set.Value<int>("NativeParticipantCamera_Frame"));
			SetPath(asset, m, c, prefix + "_EasingType", "EaseInOut");
			SetPath(asset, m, c, prefix + "_EasingBlendExp", 2.0);
			SetPath(asset, m, c, prefix + "_EasingSteps", 1);
			return c;
		}
		public void Participants()
		{
			// Shadows the outer Unit: measuring the caster, or any non-target shot, always uses
			// the caster.
			KismetExpression Unit() => measureCaster || !targetsShot ? Caster() : new EX_ArrayGetByRef { ArrayVariable = Targets(), ArrayIndex = L("Index") };
			KismetExpression Capsule() => Member(Unit(), unitClass, "m_pRootCapsuleComponent");
			var skip = new List<EX_JumpIfNot>();
			// A failed check jumps past the whole block, so Count and the bounds stay unchanged
			// for that unit.
			When(KismetTools.Call(valid, Unit()), skip);
			When(KismetTools.Call(valid, Capsule()), skip);
			code.Add(Assign("Origin", Fn(Unit(), actorLocation)));
			if (destinationShot)
			{
				// Always reads target entry 0, not entry Index.
				KismetExpression Part() => Member(new EX_ArrayGetByRef { ArrayVariable = Targets(), ArrayIndex = new EX_IntZero() }, unitClass, "m_pSsPlayerComponent");
				When(KismetTools.Call(valid, Part()), skip);
				When(Fn(Part(), socketExists, L("DestinationPart")), skip);
				KismetExpression S() => Fn(Part(), socketLocation, L("DestinationPart"));
				// Multiplying by (0,0,1) keeps only the vertical gap. Example: origin (10,20,100),
				// socket (5,5,80), offset zero gives (5,5,80)+(0,0,20) = (5,5,100): socket
				// position, actor height.
				code.Add(Assign("Origin", Call("Add_VectorVector", Call("Add_VectorVector", S(), L("DestinationOffset")),
					Call("Multiply_VectorVector", Call("Subtract_VectorVector", L("Origin"), S()), new EX_VectorConst { Value = new FVector(0, 0, 1) }))));
			}
			code.Add(Assign("Radius", Call("Conv_FloatToDouble", Fn(Capsule(), capsuleRadius))));
			code.Add(Assign("Height", Call("Conv_FloatToDouble", Fn(Capsule(), capsuleHeight))));
			// Feet and Head sit Height below and above Origin on Z.
			code.Add(Assign("Feet", Call("Subtract_VectorVector", L("Origin"), Call("MakeVector", ew(0), ew(0), L("Height")))));
			code.Add(Assign("Head", Call("Add_VectorVector", L("Origin"), Call("MakeVector", ew(0), ew(0), L("Height")))));
			// Feet and Head are projected on each axis, and the wider of the two is padded by
			// Radius times the axis's horizontal length. Example: Radius 30, Right (1,0,0), both
			// projections 10: the block yields -20 and 40, merged into MinR/MaxR. An Up axis of
			// (0,0,1) gets no padding.
			foreach (var (n, axis) in new[] { ("R", "Right"), ("U", "Up"), ("F", "Forward") })
			{
				code.Add(Assign(n, Dot(L("Feet"), L(axis))));
				KismetExpression Pad() => Mul(L("Radius"), Call("VSizeXY", L(axis)));
				// Min and Max locals are read back, so bounds accumulate across every run of this
				// block.
				code.Add(Assign("Min" + n, Call("FMin", L("Min" + n), Sub(Call("FMin", L(n), Dot(L("Head"), L(axis))), Pad()))));
				code.Add(Assign("Max" + n, Call("FMax", L("Max" + n), Add(Call("FMax", L(n), Dot(L("Head"), L(axis))), Pad()))));
			}
			code.Add(Assign("Count", Call("Add_IntInt", L("Count"), new EX_IntConst { Value = 1 })));
			// Must run after the last append so the skips land just past the Count increment.
			foreach (var j in skip) j.CodeOffset = Len();
		}
	}
}
