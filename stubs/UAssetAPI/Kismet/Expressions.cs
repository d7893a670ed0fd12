// This project's replacement for the UAssetAPI library: the Kismet bytecode expression classes (EX_*) this project uses.
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.Kismet.Bytecode.Expressions
{
    // ---- no operand ----
    public class EX_Nothing : KismetExpression { }
    public class EX_EndOfScript : KismetExpression { }
    public class EX_IntZero : KismetExpression { }
    public class EX_True : KismetExpression { }
    public class EX_False : KismetExpression { }
    public class EX_NoObject : KismetExpression { }

    // ---- constants ----
    public class EX_IntConst : KismetExpression<int> { }
    public class EX_FloatConst : KismetExpression<float> { }
    public class EX_DoubleConst : KismetExpression<double> { }
    public class EX_Int64Const : KismetExpression<long> { }
    public class EX_UInt64Const : KismetExpression<ulong> { }
    public class EX_ByteConst : KismetExpression<byte> { }
    public class EX_IntConstByte : KismetExpression<byte> { }
    public class EX_StringConst : KismetExpression<string> { }
    public class EX_UnicodeStringConst : KismetExpression<string> { }
    public class EX_NameConst : KismetExpression<FName> { }
    public class EX_ObjectConst : KismetExpression<FPackageIndex> { }
    public class EX_VectorConst : KismetExpression<FVector> { }
    public class EX_RotationConst : KismetExpression<FRotator> { }
    /// Value: the path expression (a string constant).
    public class EX_SoftObjectConst : KismetExpression<KismetExpression> { }

    /// Value: the member expressions in the struct's property order.
    public class EX_StructConst : KismetExpression<KismetExpression[]>
    {
        public FPackageIndex Struct;
        public int StructSize;
    }

    public class EX_ArrayConst : KismetExpression
    {
        public KismetPropertyPointer InnerProperty;
        public KismetExpression[] Elements = Array.Empty<KismetExpression>();
    }

    /// Kind 0 Empty; 1 Localized (SourceString, KeyString, Namespace); 2 Invariant / 3 Literal (SourceString);
    /// 4 StringTable (StringTableAsset, TableIdString, KeyString).
    public class EX_TextConst : KismetExpression
    {
        /// <summary>
        /// UAssetAPI keeps the literal kind and its parts in an FScriptText value, whereas here
        /// they are separate fields of the expression, with the kind as a raw byte.
        /// </summary>
        public byte TextLiteralType;
        public KismetExpression SourceString, KeyString, Namespace, TableIdString;
        public FPackageIndex StringTableAsset;
    }

    // ---- variables ----
    public class EX_LocalVariable : KismetExpression { public KismetPropertyPointer Variable; }
    public class EX_InstanceVariable : KismetExpression { public KismetPropertyPointer Variable; }

    public class EX_Let : KismetExpression
    {
        public KismetPropertyPointer Value;
        public KismetExpression Variable, Expression;
    }

    public class EX_StructMemberContext : KismetExpression
    {
        public KismetPropertyPointer StructMemberExpression;
        public KismetExpression StructExpression;
    }

    public class EX_ArrayGetByRef : KismetExpression
    {
        public KismetExpression ArrayVariable, ArrayIndex;
    }

    // ---- flow ----
    public class EX_Jump : KismetExpression { public uint CodeOffset; }

    public class EX_JumpIfNot : KismetExpression
    {
        public uint CodeOffset;
        public KismetExpression BooleanExpression;
    }

    public class EX_Return : KismetExpression { public KismetExpression ReturnExpression; }

    // ---- calls and contexts ----
    public class EX_FinalFunction : KismetExpression
    {
        public FPackageIndex StackNode;
        public KismetExpression[] Parameters = Array.Empty<KismetExpression>();
    }

    public class EX_CallMath : EX_FinalFunction { }

    public class EX_LocalVirtualFunction : KismetExpression
    {
        public FName VirtualFunctionName;
        public KismetExpression[] Parameters = Array.Empty<KismetExpression>();
    }

    /// Offset: the skip, the VM size of ContextExpression (written as stored). PropertyType is never written (ObjectVersion 522).
    public class EX_Context : KismetExpression
    {
        public KismetExpression ObjectExpression;
        public uint Offset;
        public KismetPropertyPointer RValuePointer;
        public KismetExpression ContextExpression;
        public byte PropertyType;
    }

    public class EX_Context_FailSilent : EX_Context { }
}
