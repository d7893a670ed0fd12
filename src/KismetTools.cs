/*
 * Reads and rewrites constant data inside the Kismet bytecode of function exports, using a usmap
 * schema to name struct fields. Children and Walk find sub-expressions by reflection and feed both
 * Dump and Edit. Dump tries a fixed list of specialised readers per function and otherwise turns
 * each outermost struct constant into JSON. Edit sends ops with certain EventType values to
 * dedicated setters. Otherwise it picks outermost struct constants, filters them by comparing
 * their JSON (built by the same StructToJson as Dump) against "match", then applies "set" through
 * SetPath.
 */
using System.Reflection;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.Kismet.Bytecode;
using UAssetAPI.Kismet.Bytecode.Expressions;
using UAssetAPI.Unversioned;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// Kismet bytecode editing for ScriptBytecode blueprints.
///
/// Struct constants (EX_StructConst) are read as JSON and edited in place; the function's
/// ScriptBytecodeSize is adjusted by the size change of each edit.
public static partial class KismetTools
{
    /// <summary>
    /// Uses reflection over public fields and properties to yield every non-null direct
    /// sub-expression. A member counts only if its type is KismetExpression or a subtype, or
    /// exactly KismetExpression[].
    /// </summary>
    static IEnumerable<KismetExpression> Children(KismetExpression e)
    {
        foreach (var f in e!.GetType().GetFields())
            if (typeof(KismetExpression).IsAssignableFrom(f.FieldType))
            {
                if (f.GetValue(e) is KismetExpression k) yield return k;
            }
            else if (f.FieldType == typeof(KismetExpression[]))
            {
                if (f.GetValue(e) is KismetExpression[] ks) foreach (var k in ks) if (k != null) yield return k;
            }
        foreach (var p in e.GetType().GetProperties())
        {
            // Indexers are skipped because GetValue on them would need index arguments.
            if (p.GetIndexParameters().Length != 0) continue;
            if (typeof(KismetExpression).IsAssignableFrom(p.PropertyType))
            {
                if (p.GetValue(e) is KismetExpression k) yield return k;
            }
            else if (p.PropertyType == typeof(KismetExpression[]))
            {
                if (p.GetValue(e) is KismetExpression[] ks) foreach (var k in ks) if (k != null) yield return k;
            }
        }
    }

    /// <summary>
    /// Lazy pre-order depth-first traversal: a node comes first, then each child subtree in the
    /// order Children gives.
    /// </summary>
    static IEnumerable<KismetExpression> Walk(KismetExpression e)
    {
        yield return e;
        foreach (var c in Children(e))
            foreach (var x in Walk(c)) yield return x;
    }

    /// <summary>
    /// Keys are "index:name" with a 1-based export index. For example, export 4 named Foo becomes
    /// "5:Foo", and Edit's "export" filter accepts that same number.
    /// </summary>
    public static JObject Dump(UAsset asset, Usmap m, bool skipDefaults = true)
    {
        var result = new JObject();
        for (int i = 0; i < asset.Exports.Count; i++)
        {
            if (asset.Exports[i] is not FunctionExport ex || ex.ScriptBytecode == null) continue;
            // The specialised readers are tried in this order, and the first non-null result
            // stands for the whole function, so its struct constants are never dumped generically.
            var screenPlane = ReadScreenPlane(asset, ex);
            if (screenPlane != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = screenPlane;
                continue;
            }
            var rootSnapshot = ReadRootSnapshot(asset, ex);
            if (rootSnapshot != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = rootSnapshot;
                continue;
            }
            var resonanceVisibility = ReadResonanceVisibility(asset, ex);
            if (resonanceVisibility != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = resonanceVisibility;
                continue;
            }
            var stageVisibility = ReadStageVisibility(asset, ex);
            if (stageVisibility != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = stageVisibility;
                continue;
            }
            var participantCamera = ReadParticipantCamera(asset, m, ex);
            if (participantCamera != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = participantCamera;
                continue;
            }
            var groundApproach = ReadGroundApproach(asset, m, ex);
            if (groundApproach != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = groundApproach;
                continue;
            }
            var stageCamera = ReadStageCamera(asset, m, ex);
            if (stageCamera != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = stageCamera;
                continue;
            }
            var aura = ReadAura(asset, ex);
            if (aura != null)
            {
                result[$"{i + 1}:{ex.ObjectName}"] = aura;
                continue;
            }
            // Only constants whose struct type resolves to an import or export are kept, because
            // StructName needs a real reference.
            var structs = ex.ScriptBytecode!.SelectMany(Walk).OfType<EX_StructConst>()
                                           .Where(sc => sc.Struct.IsImport() || sc.Struct.IsExport()).ToList();
            // structs nested inside another recorded struct are already in the parent's object
            var nested = new HashSet<KismetExpression>(structs.SelectMany(c => Children(c).SelectMany(Walk)));
            // If struct A contains struct B, B is in the nested set and only A is emitted, with B
            // inside it.
            var top = structs.Where(c => !nested.Contains(c)).ToList();
            // Functions without any such struct get no key at all.
            if (top.Count == 0) continue;
            var arr = new JArray();
            foreach (var sc in top) arr.Add(StructToJson(asset, m, sc, skipDefaults));
            // A single struct is stored as a bare object rather than an array of one.
            result[$"{i + 1}:{ex.ObjectName}"] = arr.Count == 1 ? arr[0] : arr;
        }
        return result;
    }

    /// <summary>
    /// Values are paired with schema properties by position. Extra values beyond the schema are
    /// named "#0", "#1" and so on, and a count mismatch is recorded under "$warning". A null
    /// conversion result is never written, even when skipDefaults is false. EventType is always
    /// kept so the event stays identifiable.
    /// </summary>
    static JToken StructToJson(UAsset asset, Usmap m, EX_StructConst sc, bool skipDefaults)
    {
        var name = StructName(asset, sc.Struct);
        var props = SchemaProps(m, name);
        var o = new JObject { ["$struct"] = name };
        if (props.Count != sc.Value.Length)
            o["$warning"] = $"schema has {props.Count} fields, constant has {sc.Value.Length} values";
        for (int i = 0; i < sc.Value.Length; i++)
        {
            var pn = i < props.Count ? props[i].Name : $"#{i}";
            var pd = i < props.Count ? props[i].PropertyData : null;
            var v = ExprToJson(asset, m, sc.Value[i], pd, skipDefaults);
            if (v != null && (!skipDefaults || !(IsDefault(v) && pn != "EventType"))) o[pn] = v;
        }
        return o;
    }

    /// <summary>
    /// An object is default when every property except "$struct" is default, checked recursively.
    /// For example, {"$struct":"V","x":0,"y":0.0} counts as default, so skipDefaults drops it.
    /// </summary>
    static bool IsDefault(JToken v) => v.Type switch
    {
        JTokenType.Integer => (long)v == 0,
        JTokenType.Float => (double)v == 0,
        JTokenType.Boolean => !(bool)v,
        JTokenType.String => (string)v == "" || (string)v == "None",
        JTokenType.Null => true,
        JTokenType.Array => ((JArray)v).Count == 0,
        JTokenType.Object => ((JObject)v).Properties().All(p => p.Name == "$struct" || IsDefault(p.Value)),
        _ => false,
    };

    /// <summary>
    /// Byte-sized constants are shown as enum names when EnumName resolves one from the property
    /// schema, and as numbers otherwise. Types without a case become a "&lt;TypeName&gt;"
    /// placeholder string.
    /// </summary>
    static JToken? ExprToJson(UAsset asset, Usmap m, KismetExpression e, UsmapPropertyData? pd, bool skipDefaults)
    {
        switch (e)
        {
            case EX_StructConst sc: return StructToJson(asset, m, sc, skipDefaults);
            case EX_FloatConst c: return c.Value;
            case EX_DoubleConst c: return c.Value;
            case EX_IntConst c: return c.Value;
            case EX_Int64Const c: return c.Value;
            case EX_UInt64Const c: return c.Value;
            case EX_ByteConst c: { var n = EnumName(m, pd, c.Value); return n != null ? (JToken)n : c.Value; }
            case EX_IntConstByte c: { var n = EnumName(m, pd, c.Value); return n != null ? (JToken)n : c.Value; }
            case EX_True: return true;
            case EX_False: return false;
            case EX_StringConst c: return c.Value;
            case EX_UnicodeStringConst c: return c.Value;
            case EX_NameConst c: return c.Value?.ToString() ?? "None";
            case EX_ObjectConst c:
                // The "import:"/"export:" prefixes here, and "soft:" below, are what Strip in Edit
                // removes when matching.
                if (c.Value.IsImport()) { var im = c.Value.ToImport(asset); return "import:" + im.ObjectName; }
                if (c.Value.IsExport()) { var ex = c.Value.ToExport(asset); return "export:" + ex.ObjectName; }
                return null;
            case EX_NoObject: return null;
            case EX_Nothing: return null;
            case EX_VectorConst c: return new JObject { ["x"] = c.Value.X, ["y"] = c.Value.Y, ["z"] = c.Value.Z };
            case EX_RotationConst c: return new JObject { ["pitch"] = c.Value.Pitch, ["yaw"] = c.Value.Yaw, ["roll"] = c.Value.Roll };
            case EX_ArrayConst c:
                // Elements use the array's inner schema type, so enum bytes inside arrays still
                // get names.
                var inner = (pd as UsmapArrayData)?.InnerType;
                var arr = new JArray();
                // Null elements become JSON null so element positions stay intact.
                foreach (var el in c.Elements) arr.Add(ExprToJson(asset, m, el, inner, skipDefaults) ?? JValue.CreateNull());
                return arr;
            case EX_TextConst: return "<text>";
            case EX_SoftObjectConst c: return c.Value is EX_StringConst s ? "soft:" + s.Value : "<soft>";
            default: return "<" + e!.GetType().Name + ">";
        }
    }

    /// <summary>
    /// Op fields are "export" (object name, 1-based index, or "*" for all), "match" (SelectToken
    /// path to expected value) and "set" (path to new value). The return value is how many struct
    /// constants were changed. A recognised "set.EventType" hands the whole op to a dedicated
    /// setter and skips the generic path below.
    /// </summary>
    public static int Edit(UAsset asset, Usmap m, JObject op)
    {
        var exportName = op.Value<string>("export") ?? "*";
        var match = op["match"] as JObject;
        var set = op["set"] as JObject ?? new JObject();
        if (set.Value<string>("EventType") == StageCameraEvent)
            return SetStageCamera(asset, m, op, set);
        if (set.Value<string>("EventType") == ParticipantCameraEvent)
            return SetParticipantCamera(asset, m, op, set);
        if (set.Value<string>("EventType") == GroundApproachEvent)
            return SetGroundApproach(asset, m, op, set);
        if (set.Value<string>("EventType") == ScreenPlaneEvent)
            return SetScreenPlane(asset, op, set);
        if (set.Value<string>("EventType") == RootSnapshotEvent)
            return SetRootSnapshot(asset, op, set);
        if (set.Value<string>("EventType") == ResonanceVisibilityEvent)
            return SetResonanceVisibility(asset, op, set);
        if (set.Value<string>("EventType") == AuraEvent)
            return SetAuraVisibility(asset, op, set);
        if (set.Value<string>("EventType") == StageVisibilityEvent)
            return SetStageVisibility(asset, op, set);
        int changed = 0;
        for (int i = 0; i < asset.Exports.Count; i++)
        {
            if (asset.Exports[i] is not FunctionExport ex || ex.ScriptBytecode == null) continue;
            if (exportName != "*" && ex.ObjectName.ToString() != exportName && (i + 1).ToString() != exportName) continue;
            // Unlike Dump, this does not filter on import/export struct references, so every
            // outermost struct constant is a candidate.
            var structs = ex.ScriptBytecode.SelectMany(Walk).OfType<EX_StructConst>().ToList();
            var nested = new HashSet<KismetExpression>(structs.SelectMany(c => Children(c).SelectMany(Walk)));
            foreach (var sc in structs.Where(c => !nested.Contains(c)))
            {
                if (match != null)
                {
                    // Defaults are kept here so that matching against zero, false or "None" still
                    // finds the field.
                    var j = (JObject)StructToJson(asset, m, sc, false)!;
                    var ok = true;
                    foreach (var kv in match)
                    {
                        var actual = j.SelectToken(kv.Key);
                        if (actual == null) { ok = false; break; }
                        if (!JToken.DeepEquals(actual, kv.Value))
                        {
                            var as_ = actual.ToString(); var es = kv.Value!.ToString();
                            // Non-string values must match exactly by text. A string also matches
                            // when both sides agree after Strip, or when the actual value ends
                            // with the expected one right after '/', '.' or ':'. For example,
                            // "import:/Game/A/B.C" matches "C", "B.C" and "/Game/A/B.C".
                            if (as_ != es && (actual.Type != JTokenType.String || Strip(as_) != Strip(es) && !(as_.EndsWith(es) && "/.:".Contains(as_[^(es.Length + 1)])))) { ok = false; break; }
                        }
                    }
                    if (!ok) continue;
                }
                // Each SetPath returns the byte-size change of its edit. Every matched struct in a
                // function adds its own total to that function's ScriptBytecodeSize.
                int delta = 0;
                foreach (var kv in set)
                    delta += SetPath(asset, m, sc, kv.Key, kv.Value);
                ex.ScriptBytecodeSize += delta;
                changed++;
                // The "+#;-#;0" format prints an explicit sign, such as "+4" or "-4".
                Console.WriteLine($"  ~ bytecode {ex.ObjectName} (#{i + 1}): {string.Join(", ", set.Properties().Select(p => p.Name))}{(delta != 0 ? $" (size {delta:+#;-#;0})" : "")}");
            }
        }
        return changed;
        // Drops a short prefix up to the first colon (only when the colon is within the first 8
        // characters, such as "import:" or "soft:"), then keeps the text after the last '/' or
        // '.'. For example, "import:/Game/A/B.C" gives "C".
        static string Strip(string @as)
        {
            var colon = @as.IndexOf(':');
            @as = colon >= 0 && colon < 8 ? @as[(colon + 1)..] : @as;
            var cut = Math.Max(@as.LastIndexOf('/'), @as.LastIndexOf('.'));
            return cut < 0 ? @as : @as[(cut + 1)..];
        }
    }
}
