/*
 * Builds Unreal Kismet bytecode expressions and function-local property declarations inside a
 * UAssetAPI asset. It does this for three effect helpers: resonance visibility, screen-plane
 * scaling and root snapshots. Each helper holds the asset, a shared import-reference list, the
 * target function export and a growing code list. FindOrImport deduplicates imports by name and
 * outer, and Context chains walk from the event parameter through its job to generated sprite
 * data. Jumps are appended with no target and later patched to the byte length of the code at the
 * intended landing point. Locals are declared once, then checked against the existing declaration
 * on later runs.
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
public static partial class KismetTools
{
    private sealed partial class NativeResonanceVisibility
    {
        /// <summary>
        /// Declares a TArray local of object references to class cls, named with
        /// ResonanceVisibilityPrefix, then re-reads the stored declaration so a mismatching
        /// existing one is rejected.
        /// </summary>
        internal void AddObjectArray(string n, FPackageIndex cls)
        {
            var array = new FArrayProperty();
            var inner = new FObjectProperty();
            inner.Name = FName.FromString(asset, ResonanceVisibilityPrefix + n);
            inner.SerializedType = FName.FromString(asset, "ObjectProperty");
            inner.ArrayDim = EArrayDim.TArray;
            inner.ElementSize = 8;
            inner.PropertyClass = cls;
            inner.RepNotifyFunc = FName.FromString(asset, "None");
            array.Inner = inner;
            Local(n, array, "ArrayProperty", 16);
            // Single throws when the prefixed name matches no property or several, and the cast
            // throws when the match is not an array property.
            var existing = ((FArrayProperty)fn.LoadedProperties.Single(p => p.Name.ToString() == ResonanceVisibilityPrefix + n)).Inner as FObjectProperty;
            // The check runs on whichever declaration is stored, so a reused older property must
            // also have the same class index, 8-byte elements, TArray dimension and no flags.
            if (existing == null || existing.PropertyClass.Index != cls.Index || existing.ElementSize != 8 || existing.ArrayDim != EArrayDim.TArray || existing.PropertyFlags != EPropertyFlags.CPF_None)
                throw new InvalidDataException("Malformed NativeResonanceVisibility array " + n);
        }

        /// <summary>
        /// Offset is the second item of AuraBytes for the whole code list, used as the current byte
        /// position; the checked cast throws OverflowException if it is negative or exceeds uint.
        /// </summary>
        internal uint Offset() => checked((uint)AuraBytes(asset, code).Item2);

        /// <summary>
        /// The jump's CodeOffset is left unset here; the caller must append the code to skip and
        /// then call PatchJumps, or the jump keeps its default target.
        /// </summary>
        internal void AddJumpIfNot(KismetExpression condition, List<EX_JumpIfNot> jumps)
        {
            var jump = new EX_JumpIfNot { BooleanExpression = condition };
            jumps.Add(jump);
            code.Add(jump);
        }

        internal void PatchJumps(List<EX_JumpIfNot> jumps)
        {
            // Computed once, so every jump in the list lands on the same byte, just after
            // everything appended so far.
            var offset = Offset();
            foreach (var jump in jumps)
                jump.CodeOffset = offset;
        }

        /// <summary>
        /// Appends a call that removes the element at the array's last index from local n.
        /// </summary>
        internal void RemoveLast(string n) =>
            code.Add(Call(Arr("Array_Remove"), new KismetExpression[] { L(n), Call(Arr("Array_LastIndex"), new KismetExpression[] { L(n) }) }));
    }

    /// <summary>
    /// Carries the fields that the caller fills before any builder runs; expressions for projecting
    /// a sprite onto a plane in front of the camera are built from them.
    /// </summary>
    private sealed class ScreenPlaneAccess
    {
        /// <summary>
        /// JSON settings; only NativeScreenPlane_Cover is read here.
        /// </summary>
        public JObject @set;
        public UAsset asset;
        /// <summary>
        /// Every import returned by FindOrImport is recorded here once.
        /// </summary>
        public List<FPackageIndex> refs;
        /// <summary>
        /// Item1 owns both the event parameter and every ScreenPrefix local; Item2 is the
        /// parameter's name.
        /// </summary>
        public (FPackageIndex, string) parameter;
        public FPackageIndex eventClass;
        public FPackageIndex jobClass;
        public FPackageIndex generated;
        public FPackageIndex getSs;
        public FPackageIndex getCamera;
        public FPackageIndex managerClass;
        public FunctionExport fn;
        /// <summary>
        /// When false, a missing local is an error instead of being appended.
        /// </summary>
        public bool addLocals;
        public FPackageIndex vector2;
        public FPackageIndex playerClass;
        public FPackageIndex getFov;
        public List<KismetExpression> code;
        public FPackageIndex lastIndex;
        public FPackageIndex battleClass;
        public FPackageIndex getCameraRotation;

        /// <summary>
        /// Lookup matches only object name and outer index, so an existing import with that pair is
        /// reused whatever its class. A new import is appended and takes the last list position,
        /// which FromImport turns into a package index.
        /// </summary>
        internal FPackageIndex FindOrImport(string package, string name, string kind, FPackageIndex outer)
        {
            var index = asset.Imports.FindIndex(v => v.ObjectName.ToString() == name && v.OuterIndex.Index == outer.Index);
            if (index < 0)
            {
                asset.Imports.Add(new Import(package, kind, outer, name, false, asset));
                index = asset.Imports.Count - 1;
            }
            var result = FPackageIndex.FromImport(index);
            if (refs.All(v => v.Index != result.Index))
                refs.Add(result);
            return result;
        }

        /// <summary>
        /// Outer index 0 makes the package a top-level import.
        /// </summary>
        internal FPackageIndex ImportPackage(string n) => FindOrImport("/Script/CoreUObject", n, "Package", new FPackageIndex(0));

        internal FPackageIndex ImportClass(string p, string n) => FindOrImport("/Script/CoreUObject", n, "Class", ImportPackage(p));

        internal FPackageIndex ImportStruct(string p, string n) => FindOrImport("/Script/CoreUObject", n, "ScriptStruct", ImportPackage(p));

        /// <summary>
        /// Resolves the whole chain package, class, function, so MathFunction("DegTan") finds or
        /// creates /Script/Engine, then KismetMathLibrary under it, then DegTan under that.
        /// </summary>
        internal FPackageIndex ImportFunction(string p, string c, string n) => FindOrImport("/Script/CoreUObject", n, "Function", ImportClass(p, c));

        internal FPackageIndex MathFunction(string n) => ImportFunction("/Script/Engine", "KismetMathLibrary", n);

        /// <summary>
        /// Each path segment becomes an FName in the asset's name map, resolved against owner.
        /// </summary>
        internal KismetPropertyPointer PropertyPointer(FPackageIndex owner, params string[] path) =>
            new KismetPropertyPointer(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });

        internal KismetPropertyPointer LocalPointer(string n) => PropertyPointer(parameter.Item1, ScreenPrefix + n);

        internal KismetExpression LocalVariable(string n) => new EX_LocalVariable { Variable = LocalPointer(n) };

        /// <summary>
        /// Wraps rhs so it runs on obj. Offset is the serialized byte size of rhs alone, and a
        /// missing result pointer defaults to an empty path with owner 0.
        /// </summary>
        internal EX_Context_FailSilent Context(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result = null) => new EX_Context_FailSilent
        {
            ObjectExpression = obj,
            ContextExpression = rhs,
            RValuePointer = result ?? PropertyPointer(new FPackageIndex(0)),
            PropertyType = 0,
            Offset = checked((uint)AuraBytes(asset, new KismetExpression[] { rhs }).Item2),
        };

        /// <summary>
        /// The r-value is the called function's ReturnValue property.
        /// </summary>
        internal KismetExpression CallFinal(KismetExpression obj, FPackageIndex f, params KismetExpression[] args) =>
            Context(obj, new EX_FinalFunction { StackNode = f, Parameters = args }, PropertyPointer(f, "ReturnValue"));

        /// <summary>
        /// The same property pointer serves as both the instance variable read and the context's
        /// r-value.
        /// </summary>
        internal KismetExpression Member(KismetExpression obj, FPackageIndex cls, string n) =>
            Context(obj, new EX_InstanceVariable { Variable = PropertyPointer(cls, n) }, PropertyPointer(cls, n));

        internal KismetExpression Parameter() => new EX_LocalVariable { Variable = PropertyPointer(parameter.Item1, parameter.Item2) };

        /// <summary>
        /// Parameter, m_pJob, m_GeneratedSpriteStudioDatas and element Index form one chain. Each
        /// call builds a fresh tree with its own recomputed offsets.
        /// </summary>
        internal KismetExpression Job() => Member(Parameter(), eventClass, "m_pJob");

        internal KismetExpression GeneratedDatas() => Member(Job(), jobClass, "m_GeneratedSpriteStudioDatas");

        internal KismetExpression GeneratedData() => new EX_ArrayGetByRef { ArrayVariable = GeneratedDatas(), ArrayIndex = LocalVariable("Index") };

        internal KismetExpression GeneratedMember(string n) => new EX_StructMemberContext { StructExpression = GeneratedData(), StructMemberExpression = PropertyPointer(generated, n) };

        internal KismetExpression SsActor() => CallFinal(GeneratedMember("ssActor"), getSs);

        internal KismetExpression Camera() => ez(getCamera, new KismetExpression[] { Parameter(), new EX_IntZero() });

        /// <summary>
        /// Reads TransformComponent from the camera expression as a member of managerClass.
        /// </summary>
        internal KismetExpression TransformComponent() => Member(Camera(), managerClass, "TransformComponent");

        internal KismetExpression Multiply(KismetExpression a, KismetExpression b) => ez(MathFunction("Multiply_DoubleDouble"), new KismetExpression[] { a, b });

        internal KismetExpression Divide(KismetExpression a, KismetExpression b) => ez(MathFunction("Divide_DoubleDouble"), new KismetExpression[] { a, b });

        internal KismetExpression Greater(KismetExpression a, KismetExpression b) => ez(MathFunction("Greater_DoubleDouble"), new KismetExpression[] { a, b });

        /// <summary>
        /// Assigns rhs to local n, which serves both as the destination pointer and as the variable
        /// expression.
        /// </summary>
        internal KismetExpression Let(string n, KismetExpression rhs) => new EX_Let { Value = LocalPointer(n), Variable = LocalVariable(n), Expression = rhs };

        /// <summary>
        /// The passed property is renamed and typed first in every case. It is appended only when
        /// the local is absent and addLocals is set, and it is discarded when a matching local
        /// exists.
        /// </summary>
        internal void AddLocal(string n, FProperty property, string type, int size)
        {
            property.Name = FName.FromString(asset, ScreenPrefix + n);
            property.SerializedType = FName.FromString(asset, type);
            property.ArrayDim = EArrayDim.TArray;
            property.ElementSize = size;
            property.RepNotifyFunc = FName.FromString(asset, "None");
            // SingleOrDefault throws if two properties share the prefixed name.
            var existing = fn.LoadedProperties.SingleOrDefault(p => p.Name.ToString() == ScreenPrefix + n);
            if (existing == null && addLocals)
            {
                fn.LoadedProperties = fn.LoadedProperties.Append(property).ToArray();
                return;
            }
            // A match needs the same runtime type, serialized type, element size, TArray dimension
            // and no flags, plus the same struct index for struct locals. The cast to
            // FStructProperty cannot fail because the types already matched.
            if (existing != null && existing.GetType() == property.GetType() && existing.SerializedType.ToString() == type && existing.ElementSize == size && existing.ArrayDim == EArrayDim.TArray && existing.PropertyFlags == EPropertyFlags.CPF_None
                && (existing is not FStructProperty structProperty || structProperty.Struct.Index == ((FStructProperty)property).Struct.Index))
                return;
            // Reached when the local is absent while addLocals is false, or when the stored
            // declaration differs.
            throw new InvalidDataException("Malformed NativeScreenPlane local " + n);
        }

        internal KismetExpression Viewport(string axis) => new EX_StructMemberContext { StructExpression = LocalVariable("Viewport"), StructMemberExpression = PropertyPointer(vector2, axis) };

        internal KismetExpression UnitsPerPixel() => ez(MathFunction("Conv_FloatToDouble"), new KismetExpression[] { Member(SsActor(), playerClass, "UUPerPixel") });

        internal KismetExpression Fov() => ez(MathFunction("Conv_FloatToDouble"), new KismetExpression[] { CallFinal(Camera(), getFov) });

        /// <summary>
        /// Width of the view frustum at Depth is 2·Depth·tan(Fov/2) in degrees, e.g. Fov 90 and
        /// Depth 100 give 200.
        /// </summary>
        internal KismetExpression PlaneWidth() =>
            Multiply(Multiply(fa(2d), LocalVariable("Depth")), ez(MathFunction("DegTan"), new KismetExpression[] { Divide(Fov(), fa(2d)) }));

        /// <summary>
        /// X is PlaneWidth·OverscanX / (SourceWidth·UUPerPixel·RuntimeScale), e.g. 200·1/(100·1·1)
        /// = 2. Y first scales the width by ViewportY/ViewportX; with a 1920×1080 viewport, width
        /// 200 becomes 112.5, and a source height of 50 gives 2.25.
        /// </summary>
        internal KismetExpression Scale(string axis) =>
            Divide(Multiply(axis == "X" ? PlaneWidth() : Multiply(PlaneWidth(), Divide(Viewport("Y"), Viewport("X"))), LocalVariable("Overscan" + axis)),
                Multiply(Multiply(LocalVariable(axis == "X" ? "SourceWidth" : "SourceHeight"), UnitsPerPixel()), LocalVariable("RuntimeScale")));

        /// <summary>
        /// As in the resonance helper, the jump's CodeOffset stays unset until the caller assigns
        /// it once the landing point is known.
        /// </summary>
        internal void AddJumpIfNot(KismetExpression condition, List<EX_JumpIfNot> targets)
        {
            var jump = new EX_JumpIfNot { BooleanExpression = condition };
            targets.Add(jump);
            code.Add(jump);
        }

        internal uint Offset() => checked((uint)AuraBytes(asset, code).Item2);

        /// <summary>
        /// Reads the Actors local at the index that lastIndex produces from the same array.
        /// </summary>
        internal KismetExpression LastActor() => new EX_ArrayGetByRef
        {
            ArrayVariable = LocalVariable("Actors"),
            ArrayIndex = ez(lastIndex, new KismetExpression[] { LocalVariable("Actors") }),
        };

        /// <summary>
        /// Reads m_pSsPlayerComponent from the last actor as a member of battleClass.
        /// </summary>
        internal KismetExpression PlayerComponent() => Member(LastActor(), battleClass, "m_pSsPlayerComponent");

        /// <summary>
        /// Forward vector of the rotation returned by getCameraRotation on the camera.
        /// </summary>
        internal KismetExpression CameraForward() => ez(MathFunction("GetForwardVector"), new KismetExpression[] { CallFinal(Camera(), getCameraRotation) });

        /// <summary>
        /// With Cover set, both axes take the larger of the X and Y scales, so the sprite fills the
        /// plane on both axes, e.g. max(2, 2.25) = 2.25. Otherwise each axis keeps its own scale
        /// and the aspect may stretch.
        /// </summary>
        internal KismetExpression AxisScale(string axis)
        {
            if (!@set.Value<bool>("NativeScreenPlane_Cover"))
                return Scale(axis);
            return ez(MathFunction("FMax"), new KismetExpression[] { Scale("X"), Scale("Y") });
        }
    }

    private sealed partial class RootSnapshotAccess
    {
        public UAsset asset;
        public List<FPackageIndex> refs;
        public (FPackageIndex, string) parameter;
        public FPackageIndex eventClass;
        public FPackageIndex jobClass;
        /// <summary>
        /// When false, TargetIndex is constant zero, so the first entry of m_TargetUnitList is
        /// used.
        /// </summary>
        public bool indexed;
        public JObject @set;
        public FPackageIndex getter;
        public FPackageIndex generated;
        public FPackageIndex getSs;
        public FunctionExport fn;
        public bool addLocals;
        public List<KismetExpression> code;

        /// <summary>
        /// As in ScreenPlaneAccess, reuse is by name and outer only, and each result is recorded
        /// once in refs.
        /// </summary>
        internal FPackageIndex FindOrImport(string package, string name, string kind, FPackageIndex outer)
        {
            var index = asset.Imports.FindIndex(v => v.ObjectName.ToString() == name && v.OuterIndex.Index == outer.Index);
            if (index < 0)
            {
                asset.Imports.Add(new Import(package, kind, outer, name, false, asset));
                index = asset.Imports.Count - 1;
            }
            var result = FPackageIndex.FromImport(index);
            if (refs.All(v => v.Index != result.Index))
                refs.Add(result);
            return result;
        }

        internal FPackageIndex ImportPackage(string n) => FindOrImport("/Script/CoreUObject", n, "Package", new FPackageIndex(0));

        internal FPackageIndex ImportClass(string p, string n) => FindOrImport("/Script/CoreUObject", n, "Class", ImportPackage(p));

        internal FPackageIndex ImportStruct(string p, string n) => FindOrImport("/Script/CoreUObject", n, "ScriptStruct", ImportPackage(p));

        internal FPackageIndex ImportFunction(string p, string c, string n) => FindOrImport("/Script/CoreUObject", n, "Function", ImportClass(p, c));

        internal KismetPropertyPointer PropertyPointer(FPackageIndex owner, params string[] path) =>
            new KismetPropertyPointer(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });

        /// <summary>
        /// Root locals share the parameter's owner but use RootPrefix, so their names differ from
        /// those of the screen-plane locals.
        /// </summary>
        internal KismetPropertyPointer LocalPointer(string n) => PropertyPointer(parameter.Item1, RootPrefix + n);

        internal KismetExpression LocalVariable(string n) => new EX_LocalVariable { Variable = LocalPointer(n) };

        /// <summary>
        /// Offset is the serialized byte size of rhs, and a missing result pointer defaults to an
        /// empty path with owner 0.
        /// </summary>
        internal EX_Context_FailSilent Context(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result = null) => new EX_Context_FailSilent
        {
            ObjectExpression = obj,
            ContextExpression = rhs,
            RValuePointer = result ?? PropertyPointer(new FPackageIndex(0)),
            PropertyType = 0,
            Offset = checked((uint)AuraBytes(asset, new KismetExpression[] { rhs }).Item2),
        };

        internal KismetExpression CallFinal(KismetExpression obj, FPackageIndex f, params KismetExpression[] args) =>
            Context(obj, new EX_FinalFunction { StackNode = f, Parameters = args }, PropertyPointer(f, "ReturnValue"));

        internal KismetExpression Member(KismetExpression obj, FPackageIndex cls, string n) =>
            Context(obj, new EX_InstanceVariable { Variable = PropertyPointer(cls, n) }, PropertyPointer(cls, n));

        internal KismetExpression Parameter() => new EX_LocalVariable { Variable = PropertyPointer(parameter.Item1, parameter.Item2) };

        internal KismetExpression Job() => Member(Parameter(), eventClass, "m_pJob");

        internal KismetExpression GeneratedDatas() => Member(Job(), jobClass, "m_GeneratedSpriteStudioDatas");

        internal KismetExpression TargetUnits() => Member(Parameter(), eventClass, "m_TargetUnitList");

        internal KismetExpression TargetIndex()
        {
            if (!indexed)
                return new EX_IntZero();
            return LocalVariable("TargetIndex");
        }

        internal KismetExpression TargetUnit() => new EX_ArrayGetByRef { ArrayVariable = TargetUnits(), ArrayIndex = TargetIndex() };

        /// <summary>
        /// With NativeActorRootSnapshot_IsTarget false, the unit comes from getter called with the
        /// UnitId local and false; otherwise it is taken from the event's target unit list.
        /// </summary>
        internal KismetExpression Target()
        {
            if (!@set.Value<bool>("NativeActorRootSnapshot_IsTarget"))
                return Call(getter, new KismetExpression[] { LocalVariable("UnitId"), new EX_False() });
            return TargetUnit();
        }

        /// <summary>
        /// Element Index of the job's generated sprite data array; each call builds a fresh tree.
        /// </summary>
        internal KismetExpression GeneratedData() => new EX_ArrayGetByRef { ArrayVariable = GeneratedDatas(), ArrayIndex = LocalVariable("Index") };

        internal KismetExpression GeneratedMember(string n) => new EX_StructMemberContext { StructExpression = GeneratedData(), StructMemberExpression = PropertyPointer(generated, n) };

        internal KismetExpression SsActor() => CallFinal(GeneratedMember("ssActor"), getSs);

        internal KismetExpression Let(string n, KismetExpression rhs) => new EX_Let { Value = LocalPointer(n), Variable = LocalVariable(n), Expression = rhs };
    }
}
