/*
 * Builds Unreal Kismet bytecode expressions and registers the imports they need in a UAsset that
 * is being patched. Each access class holds the asset, a caller-supplied refs list of import
 * indices, and identifiers that the caller fills in before use, such as the unit getter function,
 * the unit id and the event class. FindOrAddImport is the single point where imports are found or
 * appended. PackageImport, ClassImport and MemberImport chain through it, so a function's outer
 * class and that class's package always exist before the function itself. The expression helpers
 * wrap member reads and calls in EX_Context_FailSilent nodes, and each node's Offset is measured
 * with AuraBytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.FieldTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
    sealed partial class RootSnapshotAccess
    {
        /// <summary>
        /// Renames and retypes the passed property in place so it becomes a local called RootPrefix
        /// plus n, with ArrayDim TArray and the given element size. If no local of that name exists
        /// and addLocals is set, the property is appended. An existing local is accepted only when
        /// its runtime type, serialized type, element size, ArrayDim and empty flags all match.
        /// Every other case throws, including a missing local when addLocals is false.
        /// </summary>
        internal void AddRootLocal(string n, FProperty property, string type, int size)
        {
            property.Name = FName.FromString(asset, RootPrefix + n);
            property.SerializedType = FName.FromString(asset, type);
            property.ArrayDim = EArrayDim.TArray;
            property.ElementSize = size;
            property.RepNotifyFunc = FName.FromString(asset, "None");
            // SingleOrDefault throws if two locals share the prefixed name, so a duplicate fails
            // here instead of one of them being picked.
            FProperty existing = fn.LoadedProperties.SingleOrDefault(p => p.Name.ToString() == RootPrefix + n);
            if (existing == null && addLocals)
            {
                // Append and ToArray build a new array, so the property list is replaced rather
                // than grown in place.
                fn.LoadedProperties = fn.LoadedProperties.Append(property).ToArray();
                return;
            }
            if (existing != null && existing.GetType() == property.GetType() && existing.SerializedType.ToString() == type && existing.ElementSize == size && existing.ArrayDim == EArrayDim.TArray && existing.PropertyFlags == EPropertyFlags.CPF_None)
            {
                FStructProperty existingStruct = existing as FStructProperty;
                // The cast cannot fail, because the runtime types were compared above. A
                // non-struct match sees a null existingStruct and is accepted, while a struct
                // match also needs the same struct index.
                if (existingStruct == null || existingStruct.Struct.Index == ((FStructProperty)property).Struct.Index)
                    return;
            }
            throw new InvalidDataException("Malformed NativeActorRootSnapshot local " + n);
        }

        /// <summary>
        /// Builds a conditional jump with no target set yet and keeps it in guards, so its target
        /// can be filled in once it is known. It is also appended to code, so guards appear in the
        /// stream in call order.
        /// </summary>
        internal void AddGuard(KismetExpression condition, List<EX_JumpIfNot> guards)
        {
            EX_JumpIfNot jump = new EX_JumpIfNot { BooleanExpression = condition };
            guards.Add(jump);
            code.Add(jump);
        }

        /// <summary>
        /// Returns the second item AuraBytes yields for the whole current code list. The checked
        /// cast throws OverflowException if that value is negative.
        /// </summary>
        internal uint CodeSize()
        {
            return checked((uint)KismetTools.AuraBytes(asset, code).Item2);
        }

        /// <summary>
        /// math is passed by reference, but only its package is read, and the owner class is fixed
        /// to KismetMathLibrary.
        /// </summary>
        internal FPackageIndex MathFunction(string name, ref MathLibrary math)
        {
            return ImportFunction(math.package, "KismetMathLibrary", name);
        }
    }

    /// <summary>
    /// Reads NiagaraComponent from element 0 of the m_SsNiagaraDatas array on the unit returned by
    /// getter, called with unitId and false. asset, refs, unitClass, getter, unitId and entryStruct
    /// must be set before any method runs.
    /// </summary>
    sealed class NiagaraAccess
    {
        public UAsset asset;
        public List<FPackageIndex> refs;
        public FPackageIndex unitClass;
        public FPackageIndex getter;
        public int unitId;
        public FPackageIndex entryStruct;

        internal FPackageIndex FindOrAddImport(string package, string name, string kind, FPackageIndex outer)
        {
            // Matches an existing import by object name and outer index only, so an import with
            // the same name and outer but a different kind or class package is reused.
            int position = asset.Imports.FindIndex(i => i.ObjectName.ToString() == name && i.OuterIndex.Index == outer.Index);
            if (position < 0)
            {
                // New imports go at the end, so indices handed out earlier stay valid. FromImport
                // turns the zero-based position into Unreal's negative import index, so position 0
                // becomes -1.
                asset.Imports.Add(new Import(package, kind, outer, name, false, asset));
                position = asset.Imports.Count - 1;
            }
            FPackageIndex index = FPackageIndex.FromImport(position);
            // Each index is recorded in refs at most once, even when the import already existed.
            if (refs.All(r => r.Index != index.Index))
                refs.Add(index);
            return index;
        }

        internal FPackageIndex PackageImport(string name)
        {
            // An outer index of 0 means no outer, which makes this a top-level package import.
            return FindOrAddImport("/Script/CoreUObject", name, "Package", new FPackageIndex(0));
        }

        internal FPackageIndex ClassImport(string package, string name)
        {
            // The package import is found or created first, so the class import can use it as its
            // outer.
            return FindOrAddImport("/Script/CoreUObject", name, "Class", PackageImport(package));
        }

        internal FPackageIndex MemberImport(string package, string owner, string name)
        {
            return FindOrAddImport("/Script/CoreUObject", name, "Function", ClassImport(package, owner));
        }

        internal KismetPropertyPointer Pointer(FPackageIndex owner, params string[] path)
        {
            // Each path segment is added to or looked up in the asset's name map. The owner tells
            // the pointer which class or struct declares the first segment.
            return new KismetPropertyPointer(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });
        }

        internal KismetPropertyPointer NiagaraDatasPointer()
        {
            return Pointer(unitClass, "m_SsNiagaraDatas");
        }

        internal KismetExpression Unit()
        {
            // The getter receives unitId and a false constant as its two arguments.
            return Call(getter, new KismetExpression[] { new EX_IntConst { Value = unitId }, new EX_False() });
        }

        internal EX_Context_FailSilent Context(KismetExpression obj, KismetExpression expression, KismetPropertyPointer result = null)
        {
            EX_Context_FailSilent context = new EX_Context_FailSilent();
            context.ObjectExpression = obj;
            context.ContextExpression = expression;
            // The Offset comes from the second item AuraBytes returns for the inner expression
            // alone, not for the object expression.
            context.Offset = checked((uint)KismetTools.AuraBytes(asset, new KismetExpression[] { expression }).Item2);
            // Without a result pointer, an empty path owned by index 0 is used.
            context.RValuePointer = result ?? Pointer(new FPackageIndex(0));
            context.PropertyType = 0;
            return context;
        }

        internal KismetExpression NiagaraDatas()
        {
            KismetExpression unit = Unit();
            EX_InstanceVariable datas = new EX_InstanceVariable { Variable = NiagaraDatasPointer() };
            // The same property path serves both as the member read inside the context and as the
            // context's result pointer.
            return Context(unit, datas, NiagaraDatasPointer());
        }

        internal KismetExpression NiagaraComponent()
        {
            EX_StructMemberContext member = new EX_StructMemberContext();
            member.StructMemberExpression = Pointer(entryStruct, "NiagaraComponent");
            // The index is a literal zero, so the expression always reads the first entry of the
            // array.
            member.StructExpression = new EX_ArrayGetByRef { ArrayVariable = NiagaraDatas(), ArrayIndex = new EX_IntZero() };
            return member;
        }
    }

    /// <summary>
    /// Builds expressions on the event parameter, such as its first target unit and that target's
    /// location, and maps camera schema field names to positions in props. ZeroField yields a zero
    /// vector for the field at addIndex.
    /// </summary>
    sealed class CameraAccess
    {
        public UAsset asset;
        public List<FPackageIndex> refs;
        public (FPackageIndex, string) parameter;
        public FPackageIndex getter;
        public int unitId;
        public FPackageIndex eventClass;
        public FPackageIndex location;
        public List<UsmapProperty> props;
        public int addIndex;

        internal FPackageIndex FindOrAddImport(string package, string name, string kind, FPackageIndex outer)
        {
            int position = asset.Imports.FindIndex(i => i.ObjectName.ToString() == name && i.OuterIndex.Index == outer.Index);
            if (position < 0)
            {
                asset.Imports.Add(new Import(package, kind, outer, name, false, asset));
                position = asset.Imports.Count - 1;
            }
            FPackageIndex index = FPackageIndex.FromImport(position);
            if (refs.All(r => r.Index != index.Index))
                refs.Add(index);
            return index;
        }

        internal FPackageIndex PackageImport(string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Package", new FPackageIndex(0));
        }

        internal FPackageIndex ClassImport(string p, string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Class", PackageImport(p));
        }

        internal FPackageIndex MemberImport(string p, string c, string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Function", ClassImport(p, c));
        }

        internal KismetPropertyPointer Pointer(FPackageIndex owner, params string[] path)
        {
            return new KismetPropertyPointer(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });
        }

        internal KismetExpression Parameter()
        {
            // Reads the local named by parameter.Item2, resolved against the owner in
            // parameter.Item1.
            return new EX_LocalVariable { Variable = Pointer(parameter.Item1, parameter.Item2) };
        }

        internal KismetExpression Unit()
        {
            return KismetTools.fc(getter, new KismetExpression[] { new EX_IntConst { Value = unitId }, new EX_False() });
        }

        internal EX_Context_FailSilent Context(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result)
        {
            EX_Context_FailSilent context = new EX_Context_FailSilent();
            context.ObjectExpression = obj;
            context.ContextExpression = rhs;
            // Unlike the other Context helpers there is no default here, so a null result leaves
            // RValuePointer null.
            context.RValuePointer = result;
            context.PropertyType = 0;
            context.Offset = checked((uint)KismetTools.AuraBytes(asset, new KismetExpression[] { rhs }).Item2);
            return context;
        }

        /// <summary>
        /// Builds a fresh parameter read for each call, then reads the named member of eventClass
        /// from it.
        /// </summary>
        internal KismetExpression EventMember(string name)
        {
            KismetExpression owner = Parameter();
            EX_InstanceVariable member = new EX_InstanceVariable { Variable = Pointer(eventClass, name) };
            return Context(owner, member, Pointer(eventClass, name));
        }

        internal KismetExpression TargetUnitList()
        {
            return EventMember("m_TargetUnitList");
        }

        internal KismetExpression FirstTarget()
        {
            // The target list is rebuilt by EventMember on each call and indexed at zero.
            return new EX_ArrayGetByRef { ArrayVariable = TargetUnitList(), ArrayIndex = new EX_IntZero() };
        }

        internal KismetExpression Location(KismetExpression obj)
        {
            // Calls the location function with no arguments on obj and reads its ReturnValue as
            // the context result.
            return Context(obj, new EX_FinalFunction { StackNode = location, Parameters = Array.Empty<KismetExpression>() }, Pointer(location, "ReturnValue"));
        }

        internal int FieldIndex(string name)
        {
            // Searches props linearly by exact name and returns the first match. A name that is
            // absent throws instead of returning -1.
            int index = props.FindIndex(p => p.Name == name);
            if (index < 0)
                throw new InvalidDataException("Missing camera schema field " + name);
            return index;
        }

        internal KismetExpression ZeroField(KismetExpression e, int i)
        {
            // For example, with addIndex 2, ZeroField(e, 2) returns (0, 0, 0) whatever e is, while
            // any other index goes to ZeroStageConstant.
            if (i != addIndex)
                return KismetTools.ZeroStageConstant(asset, e);
            return new EX_VectorConst { Value = new FVector(0f, 0f, 0f) };
        }
    }

    /// <summary>
    /// Reaches the last actor in the StageActorsLocal local array and builds reads of its Tags,
    /// calls on it, and a hidden-tag name for the unit. Each call to these helpers appends one
    /// guard to code through AddGuard, so the caller controls order.
    /// </summary>
    sealed class StageActorAccess
    {
        public UAsset asset;
        public List<FPackageIndex> refs;
        public (FPackageIndex, string) parameter;
        public FPackageIndex eventClass;
        public FPackageIndex getter;
        public int unitId;
        public FPackageIndex lastIndex;
        public FPackageIndex actorClass;
        public List<KismetExpression> code;

        internal FPackageIndex FindOrAddImport(string package, string name, string kind, FPackageIndex outer)
        {
            // This uses the same import lookup as the other access classes: a name and outer match
            // is reused, otherwise an import is appended and recorded once in refs.
            int position = asset.Imports.FindIndex(v => v.ObjectName.ToString() == name && v.OuterIndex.Index == outer.Index);
            if (position < 0)
            {
                asset.Imports.Add(new Import(package, kind, outer, name, false, asset));
                position = asset.Imports.Count - 1;
            }
            FPackageIndex result = FPackageIndex.FromImport(position);
            if (refs.All(v => v.Index != result.Index))
                refs.Add(result);
            return result;
        }

        internal FPackageIndex PackageImport(string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Package", new FPackageIndex(0));
        }

        internal FPackageIndex ClassImport(string p, string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Class", PackageImport(p));
        }

        internal FPackageIndex MemberImport(string p, string c, string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Function", ClassImport(p, c));
        }

        internal KismetPropertyPointer Pointer(FPackageIndex owner, params string[] path)
        {
            return new KismetPropertyPointer(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });
        }

        internal EX_Context_FailSilent Context(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result = null)
        {
            EX_Context_FailSilent context = new EX_Context_FailSilent();
            context.ObjectExpression = obj;
            context.ContextExpression = rhs;
            // When result is null, the empty pointer with owner 0 is used, as CallOnActor relies
            // on.
            context.RValuePointer = result ?? Pointer(new FPackageIndex(0));
            context.PropertyType = 0;
            context.Offset = checked((uint)KismetTools.AuraBytes(asset, new KismetExpression[] { rhs }).Item2);
            return context;
        }

        internal KismetExpression Parameter()
        {
            return new EX_LocalVariable { Variable = Pointer(parameter.Item1, parameter.Item2) };
        }

        internal KismetExpression EventMember(string n)
        {
            KismetExpression owner = Parameter();
            EX_InstanceVariable member = new EX_InstanceVariable { Variable = Pointer(eventClass, n) };
            return Context(owner, member, Pointer(eventClass, n));
        }

        internal KismetExpression Unit()
        {
            return Call(getter, new KismetExpression[] { new EX_IntConst { Value = unitId }, new EX_False() });
        }

        internal KismetExpression StageActors()
        {
            // The array local is resolved against the same owner as the event parameter, not
            // against its own declaring owner.
            return new EX_LocalVariable { Variable = Pointer(parameter.Item1, StageActorsLocal) };
        }

        internal KismetExpression LastStageActor()
        {
            EX_ArrayGetByRef element = new EX_ArrayGetByRef();
            element.ArrayVariable = StageActors();
            // StageActors is called twice, so the array and the index argument are separate
            // expression nodes. The index comes from calling lastIndex on that array.
            element.ArrayIndex = Call(lastIndex, new KismetExpression[] { StageActors() });
            return element;
        }

        internal KismetExpression FirstTarget()
        {
            // Reads element zero of the event's m_TargetUnitList, rebuilt on each call.
            return new EX_ArrayGetByRef { ArrayVariable = EventMember("m_TargetUnitList"), ArrayIndex = new EX_IntZero() };
        }

        internal KismetExpression ActorTags()
        {
            KismetExpression actor = LastStageActor();
            EX_InstanceVariable tags = new EX_InstanceVariable { Variable = Pointer(actorClass, "Tags") };
            // The Tags path on actorClass serves both as the member read and as the result
            // pointer.
            return Context(actor, tags, Pointer(actorClass, "Tags"));
        }

        internal KismetExpression HiddenTag()
        {
            // The name is StageHiddenTagPrefix followed by the decimal unit id, so unitId 7 gives
            // the prefix followed by "7".
            return new EX_NameConst { Value = FName.FromString(asset, StageHiddenTagPrefix + unitId.ToString()) };
        }

        internal KismetExpression CallOnActor(FPackageIndex f, params KismetExpression[] args)
        {
            // Wraps a final-function call on the last stage actor and passes no result pointer, so
            // Context falls back to the empty pointer.
            return Context(LastStageActor(), new EX_FinalFunction { StackNode = f, Parameters = args });
        }

        internal void AddGuard(KismetExpression condition, List<EX_JumpIfNot> guards)
        {
            // Appends the guard both to guards and to code, in the same way as
            // RootSnapshotAccess.AddGuard.
            EX_JumpIfNot jump = new EX_JumpIfNot { BooleanExpression = condition };
            guards.Add(jump);
            code.Add(jump);
        }
    }

    sealed partial class GroundApproachAccess
    {
        public UAsset asset;
        public List<FPackageIndex> refs;
        public (FPackageIndex, string) parameter;
        public FPackageIndex getter;
        public int unitId;
        public FPackageIndex eventClass;
        public FPackageIndex unitClass;
        public string part;
        public List<UsmapProperty> props;
        public int offsetIndex;

        internal FPackageIndex FindOrAddImport(string package, string name, string kind, FPackageIndex outer)
        {
            // Reuses an import only when both its name and its outer index match. Otherwise it
            // appends one, then records the index once in refs.
            int position = asset.Imports.FindIndex(i => i.ObjectName.ToString() == name && i.OuterIndex.Index == outer.Index);
            if (position < 0)
            {
                asset.Imports.Add(new Import(package, kind, outer, name, false, asset));
                position = asset.Imports.Count - 1;
            }
            FPackageIndex index = FPackageIndex.FromImport(position);
            if (refs.All(r => r.Index != index.Index))
                refs.Add(index);
            return index;
        }

        internal FPackageIndex PackageImport(string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Package", new FPackageIndex(0));
        }

        internal FPackageIndex ClassImport(string p, string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Class", PackageImport(p));
        }

        internal FPackageIndex MemberImport(string p, string c, string n)
        {
            return FindOrAddImport("/Script/CoreUObject", n, "Function", ClassImport(p, c));
        }

        internal KismetPropertyPointer Pointer(FPackageIndex owner, params string[] path)
        {
            return new KismetPropertyPointer(new FFieldPath { Path = path.Select(n => FName.FromString(asset, n)).ToArray(), ResolvedOwner = owner });
        }

        internal KismetExpression Parameter()
        {
            // Builds a new local-variable read of the event parameter on each call, owned by
            // parameter.Item1.
            return new EX_LocalVariable { Variable = Pointer(parameter.Item1, parameter.Item2) };
        }
    }
}
