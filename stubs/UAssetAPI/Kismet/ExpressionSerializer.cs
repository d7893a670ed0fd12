// This project's replacement for the UAssetAPI library: reading and writing Kismet bytecode (disk bytes, VM sizes).
using System.Text;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.Kismet.Bytecode
{
    public static class ExpressionSerializer
    {
        const int Limit = 1 << 20;

        /// Reads the statements of a function body; they must fill exactly serializedSize bytes and end with EX_EndOfScript.
        internal static KismetExpression[] ReadBytecode(AssetBinaryReader reader, int serializedSize)
        {
            long start = reader.BaseStream.Position, end = start + serializedSize;
            if (serializedSize < 0 || end > reader.BaseStream.Length)
                throw new InvalidDataException($"bytecode of {serializedSize} bytes at {start} past the end of the data");
            var code = new List<KismetExpression>();
            try
            {
                while (reader.BaseStream.Position < end) code.Add(ReadExpression(reader));
            }
            catch (EndOfStreamException) { throw new InvalidDataException($"bytecode at {start} runs past the end of the data"); }
            if (reader.BaseStream.Position != end)
                throw new InvalidDataException($"bytecode at {start} ends at {reader.BaseStream.Position}, not at {end} (serialized size {serializedSize})");
            if (code.Count == 0 || code[^1] is not EX_EndOfScript)
                throw new InvalidDataException($"bytecode at {start} does not end with EX_EndOfScript");
            return code.ToArray();
        }

        public static KismetExpression ReadExpression(AssetBinaryReader reader)
        {
            long at = reader.BaseStream.Position;
            byte t = reader.ReadByte();
            switch ((EExprToken)t)
            {
                case EExprToken.EX_LocalVariable: return new EX_LocalVariable { Variable = ReadPointer(reader) };
                case EExprToken.EX_InstanceVariable: return new EX_InstanceVariable { Variable = ReadPointer(reader) };
                case EExprToken.EX_Return: return new EX_Return { ReturnExpression = ReadExpression(reader) };
                case EExprToken.EX_Jump: return new EX_Jump { CodeOffset = reader.ReadUInt32() };
                case EExprToken.EX_JumpIfNot: return new EX_JumpIfNot { CodeOffset = reader.ReadUInt32(), BooleanExpression = ReadExpression(reader) };
                case EExprToken.EX_Nothing: return new EX_Nothing();
                case EExprToken.EX_EndOfScript: return new EX_EndOfScript();
                case EExprToken.EX_IntZero: return new EX_IntZero();
                case EExprToken.EX_True: return new EX_True();
                case EExprToken.EX_False: return new EX_False();
                case EExprToken.EX_NoObject: return new EX_NoObject();
                case EExprToken.EX_Let: return new EX_Let { Value = ReadPointer(reader), Variable = ReadExpression(reader), Expression = ReadExpression(reader) };
                case EExprToken.EX_Context: return ReadContext(reader, new EX_Context());
                case EExprToken.EX_Context_FailSilent: return ReadContext(reader, new EX_Context_FailSilent());
                case EExprToken.EX_FinalFunction: return new EX_FinalFunction { StackNode = reader.ReadPackageIndex(), Parameters = ReadUntil(reader, EExprToken.EX_EndFunctionParms) };
                case EExprToken.EX_CallMath: return new EX_CallMath { StackNode = reader.ReadPackageIndex(), Parameters = ReadUntil(reader, EExprToken.EX_EndFunctionParms) };
                case EExprToken.EX_LocalVirtualFunction: return new EX_LocalVirtualFunction { VirtualFunctionName = reader.ReadFName(), Parameters = ReadUntil(reader, EExprToken.EX_EndFunctionParms) };
                case EExprToken.EX_IntConst: return new EX_IntConst { Value = reader.ReadInt32() };
                case EExprToken.EX_FloatConst: return new EX_FloatConst { Value = reader.ReadSingle() };
                case EExprToken.EX_DoubleConst: return new EX_DoubleConst { Value = reader.ReadDouble() };
                case EExprToken.EX_Int64Const: return new EX_Int64Const { Value = reader.ReadInt64() };
                case EExprToken.EX_UInt64Const: return new EX_UInt64Const { Value = reader.ReadUInt64() };
                case EExprToken.EX_ByteConst: return new EX_ByteConst { Value = reader.ReadByte() };
                case EExprToken.EX_IntConstByte: return new EX_IntConstByte { Value = reader.ReadByte() };
                case EExprToken.EX_StringConst:
                    {
                        var b = new List<byte>();
                        for (byte c; (c = reader.ReadByte()) != 0;)
                            if (b.Count < Limit) b.Add(c); else throw new InvalidDataException($"string constant at {at} too long");
                        return new EX_StringConst { Value = Encoding.Latin1.GetString(b.ToArray()) };
                    }
                case EExprToken.EX_UnicodeStringConst:
                    {
                        var s = new StringBuilder();
                        for (ushort c; (c = reader.ReadUInt16()) != 0;)
                            if (s.Length < Limit) s.Append((char)c); else throw new InvalidDataException($"string constant at {at} too long");
                        return new EX_UnicodeStringConst { Value = s.ToString() };
                    }
                case EExprToken.EX_ObjectConst: return new EX_ObjectConst { Value = reader.ReadPackageIndex() };
                case EExprToken.EX_NameConst: return new EX_NameConst { Value = reader.ReadFName() };
                // This stub always reads vector constants as three doubles; UAssetAPI reads three
                // floats when the asset's UE5 object version comes before large world coordinates.
                case EExprToken.EX_VectorConst: return new EX_VectorConst { Value = new FVector(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) };
                case EExprToken.EX_RotationConst: return new EX_RotationConst { Value = new FRotator(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()) };
                case EExprToken.EX_SoftObjectConst: return new EX_SoftObjectConst { Value = ReadExpression(reader) };
                case EExprToken.EX_StructConst:
                    return new EX_StructConst { Struct = reader.ReadPackageIndex(), StructSize = reader.ReadInt32(), Value = ReadUntil(reader, EExprToken.EX_EndStructConst) };
                case EExprToken.EX_ArrayConst:
                    {
                        var inner = ReadPointer(reader);
                        int n = reader.ReadInt32();
                        if (n < 0 || n > Limit) throw new InvalidDataException($"array constant at {at} has {n} elements");
                        var elements = ReadUntil(reader, EExprToken.EX_EndArrayConst);
                        if (elements.Length != n) throw new InvalidDataException($"array constant at {at} declares {n} elements but holds {elements.Length}");
                        return new EX_ArrayConst { InnerProperty = inner, Elements = elements };
                    }
                case EExprToken.EX_StructMemberContext: return new EX_StructMemberContext { StructMemberExpression = ReadPointer(reader), StructExpression = ReadExpression(reader) };
                case EExprToken.EX_ArrayGetByRef: return new EX_ArrayGetByRef { ArrayVariable = ReadExpression(reader), ArrayIndex = ReadExpression(reader) };
                case EExprToken.EX_TextConst:
                    {
                        var e = new EX_TextConst { TextLiteralType = reader.ReadByte() };
                        switch (e.TextLiteralType)
                        {
                            case 0: break;
                            case 1: e.SourceString = ReadExpression(reader); e.KeyString = ReadExpression(reader); e.Namespace = ReadExpression(reader); break;
                            case 2: case 3: e.SourceString = ReadExpression(reader); break;
                            case 4: e.StringTableAsset = reader.ReadPackageIndex(); e.TableIdString = ReadExpression(reader); e.KeyString = ReadExpression(reader); break;
                            default: throw new InvalidDataException($"text constant at {at} has unknown kind {e.TextLiteralType}");
                        }
                        return e;
                    }
                default:
                    // Any token outside this switch throws in this stub, while UAssetAPI's
                    // serializer also reads tokens such as EX_Self, EX_VirtualFunction, EX_LetObj
                    // and EX_Skip.
                    throw new InvalidDataException($"unsupported Kismet token 0x{t:X2} ({(Enum.IsDefined((EExprToken)t) ? ((EExprToken)t).ToString() : "unknown")}) at {at}");
            }
        }

        /// Writes the expression's disk bytes; returns its VM (in-memory) size.
        public static int WriteExpression(KismetExpression expr, AssetBinaryWriter writer)
        {
            switch (expr)
            {
                case null: throw new InvalidOperationException("cannot write a null Kismet expression");
                case EX_LocalVariable e: Token(writer, EExprToken.EX_LocalVariable); return 1 + WritePointer(e.Variable, writer);
                case EX_InstanceVariable e: Token(writer, EExprToken.EX_InstanceVariable); return 1 + WritePointer(e.Variable, writer);
                case EX_Return e: Token(writer, EExprToken.EX_Return); return 1 + Child(e.ReturnExpression, writer, e);
                case EX_Jump e: Token(writer, EExprToken.EX_Jump); writer.Write(e.CodeOffset); return 5;
                case EX_JumpIfNot e: Token(writer, EExprToken.EX_JumpIfNot); writer.Write(e.CodeOffset); return 5 + Child(e.BooleanExpression, writer, e);
                case EX_Nothing: Token(writer, EExprToken.EX_Nothing); return 1;
                case EX_EndOfScript: Token(writer, EExprToken.EX_EndOfScript); return 1;
                case EX_IntZero: Token(writer, EExprToken.EX_IntZero); return 1;
                case EX_True: Token(writer, EExprToken.EX_True); return 1;
                case EX_False: Token(writer, EExprToken.EX_False); return 1;
                case EX_NoObject: Token(writer, EExprToken.EX_NoObject); return 1;
                case EX_Let e:
                    Token(writer, EExprToken.EX_Let);
                    return 1 + WritePointer(e.Value, writer) + Child(e.Variable, writer, e) + Child(e.Expression, writer, e);
                case EX_Context e:
                    {
                        Token(writer, e is EX_Context_FailSilent ? EExprToken.EX_Context_FailSilent : EExprToken.EX_Context);
                        int size = 1 + Child(e.ObjectExpression, writer, e);
                        writer.Write(e.Offset);
                        return size + 4 + WritePointer(e.RValuePointer, writer) + Child(e.ContextExpression, writer, e);
                    }
                case EX_FinalFunction e:
                    Token(writer, e is EX_CallMath ? EExprToken.EX_CallMath : EExprToken.EX_FinalFunction);
                    writer.Write(e.StackNode);
                    return 1 + 8 + WriteList(e.Parameters, writer, EExprToken.EX_EndFunctionParms, e);
                case EX_LocalVirtualFunction e:
                    Token(writer, EExprToken.EX_LocalVirtualFunction);
                    writer.Write(e.VirtualFunctionName ?? throw new InvalidOperationException("EX_LocalVirtualFunction without a VirtualFunctionName"));
                    return 1 + 12 + WriteList(e.Parameters, writer, EExprToken.EX_EndFunctionParms, e);
                case EX_IntConst e: Token(writer, EExprToken.EX_IntConst); writer.Write(e.Value); return 5;
                case EX_FloatConst e: Token(writer, EExprToken.EX_FloatConst); writer.Write(e.Value); return 5;
                case EX_DoubleConst e: Token(writer, EExprToken.EX_DoubleConst); writer.Write(e.Value); return 9;
                case EX_Int64Const e: Token(writer, EExprToken.EX_Int64Const); writer.Write(e.Value); return 9;
                case EX_UInt64Const e: Token(writer, EExprToken.EX_UInt64Const); writer.Write(e.Value); return 9;
                case EX_ByteConst e: Token(writer, EExprToken.EX_ByteConst); writer.Write(e.Value); return 2;
                case EX_IntConstByte e: Token(writer, EExprToken.EX_IntConstByte); writer.Write(e.Value); return 2;
                case EX_StringConst e:
                    {
                        string s = e.Value ?? "";
                        if (s.Any(c => c > 0xFF || c == 0)) throw new InvalidOperationException($"EX_StringConst \"{s}\" needs EX_UnicodeStringConst");
                        Token(writer, EExprToken.EX_StringConst);
                        writer.Write(Encoding.Latin1.GetBytes(s));
                        writer.Write((byte)0);
                        return 1 + s.Length + 1;
                    }
                case EX_UnicodeStringConst e:
                    {
                        string s = e.Value ?? "";
                        if (s.Contains('\0')) throw new InvalidOperationException("EX_UnicodeStringConst with a NUL character");
                        Token(writer, EExprToken.EX_UnicodeStringConst);
                        writer.Write(Encoding.Unicode.GetBytes(s));
                        writer.Write((ushort)0);
                        return 1 + 2 * (s.Length + 1);
                    }
                case EX_ObjectConst e: Token(writer, EExprToken.EX_ObjectConst); writer.Write(e.Value); return 9;
                case EX_NameConst e:
                    Token(writer, EExprToken.EX_NameConst);
                    writer.Write(e.Value ?? throw new InvalidOperationException("EX_NameConst without a Value"));
                    return 13;
                case EX_VectorConst e: Token(writer, EExprToken.EX_VectorConst); writer.Write(e.Value.X); writer.Write(e.Value.Y); writer.Write(e.Value.Z); return 25;
                case EX_RotationConst e: Token(writer, EExprToken.EX_RotationConst); writer.Write(e.Value.Pitch); writer.Write(e.Value.Yaw); writer.Write(e.Value.Roll); return 25;
                case EX_SoftObjectConst e: Token(writer, EExprToken.EX_SoftObjectConst); return 1 + Child(e.Value, writer, e);
                case EX_StructConst e:
                    Token(writer, EExprToken.EX_StructConst);
                    writer.Write(e.Struct);
                    writer.Write(e.StructSize);
                    return 1 + 8 + 4 + WriteList(e.Value, writer, EExprToken.EX_EndStructConst, e);
                case EX_ArrayConst e:
                    {
                        Token(writer, EExprToken.EX_ArrayConst);
                        int size = 1 + WritePointer(e.InnerProperty, writer);
                        writer.Write(e.Elements?.Length ?? 0);
                        return size + 4 + WriteList(e.Elements, writer, EExprToken.EX_EndArrayConst, e);
                    }
                case EX_StructMemberContext e:
                    Token(writer, EExprToken.EX_StructMemberContext);
                    return 1 + WritePointer(e.StructMemberExpression, writer) + Child(e.StructExpression, writer, e);
                case EX_ArrayGetByRef e:
                    Token(writer, EExprToken.EX_ArrayGetByRef);
                    return 1 + Child(e.ArrayVariable, writer, e) + Child(e.ArrayIndex, writer, e);
                case EX_TextConst e:
                    {
                        Token(writer, EExprToken.EX_TextConst);
                        writer.Write(e.TextLiteralType);
                        switch (e.TextLiteralType)
                        {
                            case 0: return 2;
                            case 1: return 2 + Child(e.SourceString, writer, e) + Child(e.KeyString, writer, e) + Child(e.Namespace, writer, e);
                            case 2: case 3: return 2 + Child(e.SourceString, writer, e);
                            case 4: writer.Write(e.StringTableAsset); return 2 + 8 + Child(e.TableIdString, writer, e) + Child(e.KeyString, writer, e);
                            default: throw new InvalidOperationException($"EX_TextConst with unknown kind {e.TextLiteralType}");
                        }
                    }
                default: throw new InvalidOperationException($"cannot write Kismet expression {expr.GetType().Name}");
            }
        }

        static void Token(AssetBinaryWriter writer, EExprToken t) => writer.Write((byte)t);

        static int Child(KismetExpression child, AssetBinaryWriter writer, KismetExpression parent) =>
            child != null ? WriteExpression(child, writer) : throw new InvalidOperationException($"{parent.GetType().Name} has a null child expression");

        /// Writes the expressions and the closing token; returns their VM size including the closing token.
        static int WriteList(KismetExpression[] list, AssetBinaryWriter writer, EExprToken end, KismetExpression parent)
        {
            int size = 0;
            foreach (var e in list ?? Array.Empty<KismetExpression>()) size += Child(e, writer, parent);
            Token(writer, end);
            return size + 1;
        }

        static KismetExpression[] ReadUntil(AssetBinaryReader reader, EExprToken end)
        {
            var list = new List<KismetExpression>();
            while (true)
            {
                long at = reader.BaseStream.Position;
                if (reader.ReadByte() == (byte)end) return list.ToArray();
                if (list.Count >= Limit) throw new InvalidDataException($"expression list at {at} too long");
                reader.BaseStream.Position = at;
                list.Add(ReadExpression(reader));
            }
        }

        static EX_Context ReadContext(AssetBinaryReader reader, EX_Context e)
        {
            e.ObjectExpression = ReadExpression(reader);
            e.Offset = reader.ReadUInt32();
            e.RValuePointer = ReadPointer(reader);
            e.ContextExpression = ReadExpression(reader);
            return e;
        }

        /// Disk: i32 n, n FNames, i32 owner; VM 8. A null pointer or path is written as "no property".
        static int WritePointer(KismetPropertyPointer p, AssetBinaryWriter writer)
        {
            // This stub always writes the field path; UAssetAPI writes the pointer's Old package
            // index instead for object versions from before pointers were serialized as field
            // paths.
            var names = p?.New?.Path ?? Array.Empty<FName>();
            writer.Write(names.Length);
            foreach (var n in names) writer.Write(n ?? throw new InvalidOperationException("property pointer with a null name"));
            writer.Write(p?.New?.ResolvedOwner);
            return 8;
        }

        static KismetPropertyPointer ReadPointer(AssetBinaryReader reader)
        {
            long at = reader.BaseStream.Position;
            int n = reader.ReadInt32();
            if (n < 0 || n > Limit) throw new InvalidDataException($"property pointer at {at} has {n} names");
            var names = new FName[n];
            for (int i = 0; i < n; i++) names[i] = reader.ReadFName();
            return new KismetPropertyPointer(new FFieldPath(names, reader.ReadPackageIndex()));
        }
    }
}
