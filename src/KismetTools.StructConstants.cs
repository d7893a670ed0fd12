/*
 * Edits constant struct literals inside Kismet bytecode in place, by dotted field paths and JSON
 * values. SetPath resolves one path segment against the struct's field list from the mappings, and
 * either recurses into a nested struct or array element or hands the final value to Replace.
 * Replace changes each constant's expression kind and returns how much its serialized size
 * changed, using MemSize on the old and new expressions. Struct values given as JSON objects call
 * back into SetPath for each key, so the size deltas add up along the whole recursion. Enum fields
 * accept either a number or a short enum name, which is resolved through EnumValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

public static partial class KismetTools
{
    /// <summary>
    /// Returns the total change in serialized bytes caused by the edit. For example,
    /// "Items[2].Color" splits into head "Items", index 2 and the rest "Color". The substring runs
    /// from just after '[' to just before the last character, so "Items[2]" gives start 6, length
    /// 8-1-6 = 1, and the text "2".
    /// </summary>
    static int SetPath(UAsset asset, Usmap m, EX_StructConst sc, string path, JToken value)
    {
        string[] parts = path.Split(new char[1] { '.' }, 2);
        string head = parts[0];
        int? index = null;
        int bracket = head.IndexOf('[');
        if (bracket >= 0)
        {
            int start = bracket + 1;
            index = int.Parse(head.Substring(start, head.Length - 1 - start));
            head = head.Substring(0, bracket);
        }
        // A field's position in the schema list is taken as its position in sc.Value, so the two
        // must be in the same order.
        List<UsmapProperty> fields = SchemaProps(m, StructName(asset, sc.Struct));
        int field = fields.FindIndex((UsmapProperty p) => p.Name == head);
        // The field is also rejected when the schema has more fields than the literal holds
        // values; the message lists at most 40 field names.
        if (field < 0 || field >= sc.Value.Length)
        {
            throw new Exception($"field '{head}' not found in {StructName(asset, sc.Struct)} (have: {string.Join(", ", fields.Select((UsmapProperty p) => p.Name).Take(40))} ...)");
        }
        UsmapPropertyData data = fields[field].PropertyData;
        if (index.HasValue)
        {
            EX_ArrayConst arr = (sc.Value[field] as EX_ArrayConst) ?? throw new Exception("'" + head + "' is not an array constant");
            if (index.Value >= arr.Elements.Length)
            {
                throw new Exception($"'{head}[{index}]' out of range ({arr.Elements.Length})");
            }
            // Elements are replaced using the array's inner type, so enum names inside arrays
            // resolve against the element enum.
            UsmapPropertyData inner = (data is UsmapArrayData uad) ? uad.InnerType : null;
            // When more path remains, the element must itself be a struct literal and the rest of
            // the path is applied inside it.
            if (parts.Length == 2)
            {
                EX_StructConst element = (arr.Elements[index.Value] as EX_StructConst) ?? throw new Exception($"'{head}[{index}]' is not a struct");
                return SetPath(asset, m, element, parts[1], value);
            }
            (KismetExpression replaced, int delta) = Replace(asset, m, arr.Elements[index.Value], inner, value);
            arr.Elements[index.Value] = replaced;
            return delta;
        }
        if (parts.Length == 2)
        {
            EX_StructConst nested = (sc.Value[field] as EX_StructConst) ?? throw new Exception("'" + head + "' is not a struct constant");
            return SetPath(asset, m, nested, parts[1], value);
        }
        (KismetExpression result, int change) = Replace(asset, m, sc.Value[field], data, value);
        sc.Value[field] = result;
        return change;
    }

    /// <summary>
    /// Gives the byte size of a constant expression, counting one opcode byte plus its payload. For
    /// example, an ASCII string "abc" is 1 + (3 + 1) = 5, and the same text as a wide string is 1 +
    /// 2 * 4 = 9. A null string counts as empty. Any kind not listed throws, which also stops
    /// Replace from producing a size delta for that kind.
    /// </summary>
    static int MemSize(KismetExpression e)
    {
        int result;
        switch (e)
        {
            case EX_StringConst str:
                result = 1 + ((str.Value?.Length ?? 0) + 1);
                break;
            case EX_UnicodeStringConst ustr:
                result = 1 + 2 * ((ustr.Value?.Length ?? 0) + 1);
                break;
            case EX_ObjectConst _:
                result = 9;
                break;
            case EX_NoObject _:
            case EX_True _:
            case EX_False _:
            case EX_Nothing _:
                result = 1;
                break;
            case EX_FloatConst _:
            case EX_IntConst _:
                result = 5;
                break;
            case EX_ByteConst _:
            case EX_IntConstByte _:
                result = 2;
                break;
            case EX_DoubleConst _:
                result = 9;
                break;
            default:
                throw new Exception("cannot size " + e.GetType().Name);
        }
        return result;
    }

    /// <summary>
    /// Numeric, name and vector constants are changed in place and report a delta of 0. Strings,
    /// objects and booleans are swapped for new expressions.
    /// </summary>
    static (KismetExpression, int) Replace(UAsset asset, Usmap m, KismetExpression cur, UsmapPropertyData pd, JToken v)
    {
        switch (cur)
        {
            case EX_FloatConst f:
                f.Value = (float)v;
                return (f, 0);
            case EX_DoubleConst d:
                d.Value = (double)v;
                return (d, 0);
            case EX_IntConst i:
                i.Value = (int)v;
                return (i, 0);
            case EX_ByteConst b:
                // A JSON string is taken as an enum name and looked up through the field's enum;
                // any other token is cast to int and then truncated to a byte.
                b.Value = (byte)((v.Type == JTokenType.String) ? EnumValue(m, pd, (string)v) : ((int)v));
                return (b, 0);
            case EX_IntConstByte ib:
                ib.Value = (byte)((v.Type == JTokenType.String) ? EnumValue(m, pd, (string)v) : ((int)v));
                return (ib, 0);
            case EX_StringConst:
            case EX_UnicodeStringConst:
                {
                    string text = v.Value<string>() ?? "";
                    // Text that is entirely ASCII becomes a narrow string; any character of 128 or
                    // above makes it a wide string. The opcode can therefore change in either
                    // direction, and the delta reflects that.
                    KismetExpression<string> str = text.All(c => c < 128)
                        ? new EX_StringConst { Value = text }
                        : new EX_UnicodeStringConst { Value = text };
                    return (str, MemSize(str) - MemSize(cur));
                }
            case EX_SoftObjectConst so:
                {
                    if (v.Type != JTokenType.String || (so.Value is not EX_StringConst && so.Value is not EX_UnicodeStringConst))
                    {
                        throw new Exception("soft object field requires a path string");
                    }
                    string path = (string)v;
                    // A "soft:" prefix is stripped. The remaining path replaces the inner string
                    // through the string case, with no property data, so its size delta passes up.
                    if (path.StartsWith("soft:", StringComparison.Ordinal))
                    {
                        path = path.Substring(5);
                    }
                    (KismetExpression inner, int delta) = Replace(asset, m, so.Value, null, new JValue(path));
                    so.Value = inner;
                    return (so, delta);
                }
            case EX_NameConst n:
                n.Value = FName.FromString(asset, (string)v);
                return (n, 0);
            case EX_VectorConst vc:
                {
                    JObject o = (v as JObject) ?? throw new Exception("vector field needs {x,y,z}");
                    // Components missing from the JSON object keep their current values, so {"z":
                    // 10} only moves Z.
                    vc.Value = new FVector(o.Value<double?>("x") ?? vc.Value.X, o.Value<double?>("y") ?? vc.Value.Y, o.Value<double?>("z") ?? vc.Value.Z);
                    return (vc, 0);
                }
            case EX_True:
            case EX_False:
                {
                    // No size change is reported because both boolean opcodes size to 1.
                    KismetExpression flag = v.Value<bool>() ? new EX_True() : new EX_False();
                    return (flag, 0);
                }
            case EX_ObjectConst:
            case EX_NoObject:
                {
                    // JSON null clears the reference. Replacing an object constant this way gives
                    // 1 - 9 = -8 bytes.
                    if (v.Type == JTokenType.Null)
                    {
                        EX_NoObject no = new EX_NoObject();
                        return (no, MemSize(no) - MemSize(cur));
                    }
                    string objectPath;
                    string className = null;
                    if (v is JObject spec)
                    {
                        objectPath = spec.Value<string>("path");
                        className = spec.Value<string>("class");
                    }
                    else
                    {
                        objectPath = (string)v;
                    }
                    // The import's class is chosen from an explicit "class" key first, then from
                    // the existing import's class. Only when neither is available does it fall
                    // back to "NiagaraSystem".
                    if (className == null && cur is EX_ObjectConst existing && existing.Value.IsImport())
                    {
                        className = existing.Value.ToImport(asset).ClassName.ToString();
                    }
                    FPackageIndex import = Patch.FindOrAddImport(asset, objectPath, className ?? "NiagaraSystem");
                    EX_ObjectConst replacement = new EX_ObjectConst { Value = import };
                    return (replacement, MemSize(replacement) - MemSize(cur));
                }
            case EX_StructConst sc:
                {
                    // Each key may itself be a dotted or indexed path, and the deltas from every
                    // edit are summed.
                    if (v is not JObject incoming)
                    {
                        throw new Exception("struct field needs an object");
                    }
                    int total = 0;
                    foreach (KeyValuePair<string, JToken> entry in incoming)
                    {
                        total += SetPath(asset, m, sc, entry.Key, entry.Value);
                    }
                    return (sc, total);
                }
            default:
                throw new Exception("cannot set a " + cur.GetType().Name);
        }
    }

    static readonly string[] FocusNumbers  = { "CenterX", "CenterY", "HeightFraction", "ZoomFactor" };
    static readonly string[] FramingNumbers = { "CenterX", "CenterY", "HeightFraction", "MaxFocalLength" };
    static readonly string[] ScreenNumbers  = { "SourceWidth", "SourceHeight", "RuntimeScale", "OverscanX",
                                               "OverscanY", "FrontDepth", "RearMargin" };

    /// <summary>
    /// Each of these builders wraps a function reference and its argument expressions in a math
    /// call expression. The number builders wrap a value in a double constant.
    /// </summary>
    internal static EX_CallMath es(FPackageIndex f, params KismetExpression[] args)
        => new() { StackNode = f, Parameters = args };

    internal static EX_CallMath ev(FPackageIndex f, params KismetExpression[] args)
        => new() { StackNode = f, Parameters = args };
    internal static KismetExpression ew(double n) => new EX_DoubleConst { Value = n };
    internal static EX_CallMath ez(FPackageIndex f, params KismetExpression[] args)
        => new() { StackNode = f, Parameters = args };
    internal static KismetExpression fa(double n) => new EX_DoubleConst { Value = n };

    internal static EX_CallMath fc(FPackageIndex f, params KismetExpression[] args)
        => new() { StackNode = f, Parameters = args };

    static EX_CallMath Call(FPackageIndex f, params KismetExpression[] args)
        => new() { StackNode = f, Parameters = args };

    /// <summary>
    /// Field lists are read from the loaded mappings by struct name.
    /// </summary>
    static List<UsmapProperty> SchemaProps(Usmap m, string structName) => Ss6Reader.Schema(m, structName);

    /// <summary>
    /// Returns null when the index is neither an import nor an export. That name then finds no
    /// schema in SetPath.
    /// </summary>
    static string StructName(UAsset asset, FPackageIndex index)
        => index.IsImport() ? index.ToImport(asset).ObjectName.ToString() : index.IsExport() ? index.ToExport(asset).ObjectName.ToString() : null;

    // Enum entries by their short name (the part after "::" when the mappings store "E::V").
    static string EnumName(Usmap m, UsmapPropertyData pd, long v)
        => pd is UsmapEnumData e && m.EnumMap.TryGetValue(e.Name, out var en) && en.Values.TryGetValue(v, out var name)
            ? name[(name.LastIndexOf("::") is var c and >= 0 ? c + 2 : 0)..] : null;

    /// <summary>
    /// Scans the enum's entries in order and returns the numeric key of the first entry whose short
    /// name matches exactly, which is case-sensitive. It throws when no entry matches, when the
    /// field is not an enum, or when the enum is absent from the mappings.
    /// </summary>
    static int EnumValue(Usmap m, UsmapPropertyData pd, string name)
    {
        if (pd is UsmapEnumData e && m.EnumMap.TryGetValue(e.Name, out var en))
            foreach (var kv in en.Values)
                if (EnumName(m, pd, kv.Key) == name) return (int)kv.Key;
        throw new Exception($"'{name}' is not a value of {(pd as UsmapEnumData)?.Name ?? "this field"}");
    }
}
