/*
 * Builds Kismet bytecode expression trees that start at the event parameter and reach data on its
 * first target unit. Member reads and final-function calls both pass through Context, so each
 * becomes a fail-silent context expression. Its result pointer names either the member or the
 * function's ReturnValue. TargetPlayerComponent chains four steps: the parameter, its
 * m_TargetUnitList, element zero of that list, and that element's m_pSsPlayerComponent. FieldIndex
 * and ZeroField work on the movement schema's property list.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UAssetAPI;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
    private sealed partial class GroundApproachAccess
    {
        internal KismetExpression Unit()
        {
            return es(getter, new KismetExpression[] { new EX_IntConst { Value = unitId }, new EX_False() });
        }

        internal EX_Context_FailSilent Context(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result)
        {
            // Offset comes from the second item that AuraBytes returns for rhs alone. The checked
            // cast throws OverflowException when that value is negative or above the uint range.
            return new EX_Context_FailSilent
            {
                ObjectExpression = obj,
                ContextExpression = rhs,
                RValuePointer = result,
                PropertyType = 0,
                Offset = checked((uint)AuraBytes(asset, new KismetExpression[] { rhs }).Item2)
            };
        }

        internal KismetExpression Member(KismetExpression obj, FPackageIndex cls, string n)
        {
            return Context(obj, new EX_InstanceVariable { Variable = Pointer(cls, n) }, Pointer(cls, n));
        }
        internal KismetExpression TargetUnitList()
        {
            return Member(Parameter(), eventClass, "m_TargetUnitList");
        }
        internal KismetExpression FirstTarget()
        {
            // Element zero is read by reference, and no length check is made here.
            return new EX_ArrayGetByRef
            {
                ArrayVariable = TargetUnitList(),
                ArrayIndex = new EX_IntZero()
            };
        }

        internal KismetExpression TargetPlayerComponent()
        {
            return Member(FirstTarget(), unitClass, "m_pSsPlayerComponent");
        }

        internal KismetExpression CallFinal(KismetExpression obj, FPackageIndex f, params KismetExpression[] args)
        {
            return Context(obj, new EX_FinalFunction
            {
                StackNode = f,
                Parameters = args
            }, Pointer(f, "ReturnValue"));
        }

        internal KismetExpression PartName()
        {
            return new EX_NameConst { Value = FName.FromString(asset, part) };
        }

        internal int FieldIndex(string n)
        {
            // Returns the first property whose name matches exactly, so a later duplicate is never
            // chosen.
            int num = props.FindIndex((UsmapProperty p) => p.Name == n);
            if (num < 0)
            {
                throw new InvalidDataException("Missing movement schema field " + n);
            }
            return num;
        }

        internal KismetExpression ZeroField(KismetExpression e, int i)
        {
            // The field at offsetIndex gets an explicit zero vector, and every other field is
            // zeroed through ZeroStageConstant.
            if (i != offsetIndex)
            {
                return ZeroStageConstant(asset, e);
            }
            return new EX_VectorConst
            {
                Value = new FVector(0f, 0f, 0f)
            };
        }
    }
    private struct MathLibrary
    {
        public string package;
    }
}
