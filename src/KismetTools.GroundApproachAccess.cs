using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using UAssetAPI;
using UAssetAPI.Kismet;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.Unversioned;
using UAssetAPI.UnrealTypes;

public static partial class KismetTools
{
    private sealed partial class co
    {
        internal KismetExpression vp()
        {
            FPackageIndex obj = getter;
            KismetExpression[] array = new KismetExpression[2];
            array[0] = new EX_IntConst { Value = unitId };
            array[1] = new EX_False();
            return es(obj, array);
        }

        internal EX_Context_FailSilent vq(KismetExpression obj, KismetExpression rhs, KismetPropertyPointer result)
        {
            return new EX_Context_FailSilent
            {
                ObjectExpression = obj,
                ContextExpression = rhs,
                RValuePointer = result,
                PropertyType = 0,
                Offset = checked((uint)AuraBytes(asset, new KismetExpression[] { rhs }).Item2)
            };
        }

        internal KismetExpression vr(KismetExpression obj, FPackageIndex cls, string n)
        {
            KismetExpression c = obj;
            EX_InstanceVariable eX_InstanceVariable = new EX_InstanceVariable();
            eX_InstanceVariable.Variable = Pointer(cls, n);
            return vq(c, eX_InstanceVariable, Pointer(cls, n));
        }
        internal KismetExpression vs()
        {
            return vr(Parameter(), eventClass, "m_TargetUnitList");
        }
        internal KismetExpression vt()
        {
            return new EX_ArrayGetByRef
            {
                ArrayVariable = vs(),
                ArrayIndex = new EX_IntZero()
            };
        }

        internal KismetExpression vu()
        {
            return vr(vt(), unitClass, "m_pSsPlayerComponent");
        }

        internal KismetExpression vv(KismetExpression obj, FPackageIndex f, params KismetExpression[] args)
        {
            return vq(obj, new EX_FinalFunction
            {
                StackNode = f,
                Parameters = args
            }, Pointer(f, "ReturnValue"));
        }

        internal KismetExpression vw()
        {
            EX_NameConst eX_NameConst = new EX_NameConst();
            eX_NameConst.Value = FName.FromString(asset, part);
            return eX_NameConst;
        }

        internal int vx(string n)
        {
            int num = props.FindIndex((UsmapProperty p) => p.Name == n);
            if (num < 0)
            {
                throw new InvalidDataException("Missing movement schema field " + n);
            }
            return num;
        }

        internal KismetExpression vy(KismetExpression e, int i)
        {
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
    [StructLayout(LayoutKind.Auto)]
    private struct bk
    {
        public string mathClass;
    }
}
