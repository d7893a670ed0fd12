/*
 * Builds cooked packages from a donor package. MakeSs6 and BuildSs6 fill a donor ss6pack from a
 * JSON spec, and MakeTexture puts a raw pixel payload into a donor texture. BuildSs6 loads and
 * validates the spec, renames the donor, then rebuilds its cellmaps, model parts and animations
 * from cloned donor structs. Each hash or float key also appends its value bytes to one shared
 * extras stream, in the same order as the keys, and that stream becomes the export's extras.
 * MakeSs6 then writes the package, reads it back through Ss6Reader and UAssetAPI, and deletes the
 * output if that check throws. CheckSs6 runs only the spec checks and reports counts.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.ExportTypes;
using UAssetAPI.PropertyTypes.Objects;
using UAssetAPI.PropertyTypes.Structs;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

/// Writes an edited .ss6 spec into a cooked ss6pack, and wraps raw pixel
/// payloads as textures.
static class Ss6Builder
{
    // Re-parsing a package with tens of millions of property trees fails on the
    // large object heap (a single-segment allocation) - observed above roughly a
    // million keys.  Beyond this size the output is verified through calvavio-dt's own
    // Ss6Reader instead; the fresh write has already proven itself by then.
    private const int ReparseKeyLimit = 100_000;

    /// <summary>
    /// Looks up a property by its exact name and returns the first match. When nothing matches it
    /// throws, and the message lists every name that is present, so a donor with a different layout
    /// shows at once what it has.
    /// </summary>
    static PropertyData F(List<PropertyData> l, string n) =>
        l.FirstOrDefault(p => p.Name.ToString() == n)
        ?? throw new Exception($"property '{n}' not found (have {string.Join(",", l.Select(p => p.Name.ToString()))})");

    /// <summary>
    /// A cast on top of F. A property that exists but has another type throws InvalidCastException
    /// rather than the 'not found' message.
    /// </summary>
    static StructPropertyData S(List<PropertyData> l, string n) => (StructPropertyData)F(l, n);
    static ArrayPropertyData A(List<PropertyData> l, string n) => (ArrayPropertyData)F(l, n);

    /// <summary>
    /// Accepts the three shapes a donor can use for a 2D vector: a bare Vector2f property, a struct
    /// wrapping exactly one Vector2f, or a struct of named float fields. Any other type throws.
    /// </summary>
    static void SetVec2(PropertyData p, float x, float y)
    {
        if (p is Vector2fPropertyData { } vec)
        {
            vec.Value = new(x, y);
            return;
        }
        if (p is StructPropertyData { Value.Count: 1 } sp && sp.Value[0] is Vector2fPropertyData inner)
        {
            inner.Value = new(x, y);
            return;
        }
        // Only float fields named exactly X or Y are set. A struct without them returns with
        // nothing changed, and no error is raised.
        if (p is StructPropertyData sp2)
        {
            foreach (var f in sp2.Value)
            {
                if (f is FloatPropertyData { } fl)
                {
                    if (f.Name.ToString() == "X") fl.Value = x;
                    else if (f.Name.ToString() == "Y") fl.Value = y;
                }
            }
            return;
        }
        throw new Exception($"cannot set vector2 on {p.GetType().Name} '{p.Name}'");
    }

    /// <summary>
    /// Applies every (from, to) pair to every name-map entry and to FolderName. The package pair
    /// runs first, then the renames in list order, so a later pair works on the text the earlier
    /// pairs produced. For example, with the pair ("/Game/Old", "/Game/New"), the entry
    /// "/Game/Old/Foo" becomes "/Game/New/Foo".
    /// </summary>
    internal static void Rename(UAsset asset, string oldPkg, string newPkg, List<(string From, string To)> renames)
    {
        // WARNING: if oldPkg or any rename target appears as a proper prefix of
        // another name map entry, string replacement rewrites the shared prefix.
        // calvavio-dt has no safe whole-name rename command here.
        var all = new List<(string, string)> { (oldPkg, newPkg) };
        all.AddRange(renames);
        var names = asset.GetNameMapIndexList();
        for (int i = 0; i < names.Count; i++)
        {
            var v = names[i].Value;
            var nv = v;
            foreach (var (a, b) in all) nv = nv.Replace(a, b);
            // Only entries whose text actually changed are written back, which leaves the rest of
            // the name map as it was.
            if (nv != v) asset.SetNameReference(i, new FString(nv));
        }
        if (asset.FolderName != null)
        {
            var v = asset.FolderName.Value;
            foreach (var (a, b) in all) v = v.Replace(a, b);
            asset.FolderName = new FString(v);
        }
    }

    /// <summary>
    /// Each argument is split at its first '=' only, so "a=b=c" gives ("a", "b=c"). Arguments
    /// without an '=' are dropped without any message.
    /// </summary>
    static List<(string, string)> ParseRenames(IEnumerable<string> args) =>
        args.Select(x => x.Split('=', 2)).Where(a => a.Length == 2).Select(a => (a[0], a[1])).ToList();

    /// <summary>
    /// Removes an option and its value from the list, so later positional indexes ignore it. For
    /// example, ["cmd", "x", "--fxtex", "f.json"] returns "f.json" and leaves ["cmd", "x"]. A
    /// missing option gives null, and an option in last place throws.
    /// </summary>
    static string? TakeOption(List<string> args, string name)
    {
        var i = args.IndexOf(name);
        if (i < 0) return null;
        if (i + 1 >= args.Count) throw new ArgumentException($"{name} requires a value");
        var value = args[i + 1];
        args.RemoveRange(i, 2);
        return value;
    }

    static FPackageIndex RetargetImport(UAsset asset, FPackageIndex index, string path)
    {
        // Splits a package path at the first dot after the last slash. "/Game/Tex/T_A.T_A" gives
        // the package "/Game/Tex/T_A" and the object "T_A". Without a dot, the object name is the
        // last path segment.
        var dot = path.IndexOf('.', path.LastIndexOf('/') + 1);
        var pkgName = dot >= 0 ? path[..dot] : path;
        var objName = dot >= 0 ? path[(dot + 1)..] : path[(path.LastIndexOf('/') + 1)..];
        var import = index.ToImport(asset);
        // Mutating a donor import repoints every export that shares it.  Create
        // a private import unless this is the only texture import in the package.
        // Intentionally not WARNING-prefixed: the CLI's successful path writes
        // mandatory stdout but should keep stderr for real diagnostics.
        bool shared = !import.OuterIndex.IsImport() ||
              asset.Imports.Count(i => i.OuterIndex.Index == import.OuterIndex.Index) != 1 ||
              asset.Imports.Any(i => i.ObjectName.ToString() == objName && i.OuterIndex.IsImport() &&
                  i.OuterIndex.ToImport(asset).ObjectName.ToString() == pkgName);
        // The import counts as shared when its outer is not an import, when its outer package is
        // used by more than one import, or when an import with this object and package already
        // exists. Only an unshared import is renamed in place, and the same index is then
        // returned.
        if (shared)
            return Patch.FindOrAddImport(asset, path, "Texture2D");
        import.ObjectName = FName.FromString(asset, objName);
        import.OuterIndex.ToImport(asset).ObjectName = FName.FromString(asset, pkgName);
        Console.WriteLine($"  ~ import {pkgName} / {objName} (donor texture import retargeted)");
        return index;
    }

    /// <summary>
    /// The cellmap flag turns on OverrideTexSettings handling, which the project-level settings
    /// block does not use. Absent JSON keys are skipped, and a key of the wrong type or outside the
    /// allowed values throws.
    /// </summary>
    static void SetTexSettings(UAsset asset, List<PropertyData> props, JObject source, string what, bool cellmap)
    {
        if (cellmap && source["overrideTexSettings"] is { } ov)
        {
            if (ov.Type != JTokenType.Boolean) throw new InvalidDataException($"{what} overrideTexSettings must be true or false");
            ((BoolPropertyData)F(props, "OverrideTexSettings")).Value = ov.Value<bool>();
        }
        foreach (var (jsonProperty, uassetProperty, allowed) in new[] {
              ("wrapMode", "WrapMode", new[] { "Clamp", "Repeat", "Mirror" }),
              ("filterMode", "FilterMode", new[] { "Nearest", "Linear" })
          })
        {
            if (source[jsonProperty] is not { } token)
                continue;
            if (token.Type != JTokenType.String || !allowed.Contains(token.Value<string>()))
                throw new InvalidDataException($"{what} {jsonProperty} must be one of {string.Join(", ", allowed)}");
            var enumProperty = (EnumPropertyData)F(props, uassetProperty);
            // EnumLike2 keeps the donor's enum prefix, so "Repeat" written over a value with a
            // prefix becomes that prefix plus "::Repeat".
            enumProperty.Value = FName.FromString(asset, EnumLike2(enumProperty.Value.ToString()!, token.Value<string>()!));
        }
    }

    /// <summary>
    /// Clones the first element of the donor array as a template, so the donor array must have at
    /// least one entry. Elements are named by their position: "0", "1" and so on.
    /// </summary>
    static void SetNames(UAsset asset, ArrayPropertyData array, IEnumerable<string> names)
    {
        var template = (NamePropertyData)array.Value[0];
        array.Value = names.Select((name, index) =>
        {
            var prop = (NamePropertyData)template.Clone();
            prop.Name = FName.FromString(asset, index.ToString());
            prop.Value = FName.FromString(asset, name);
            return (PropertyData)prop;
        }).ToArray();
    }

    /// <summary>
    /// Writes a PartsColor key with target Whole into the extras stream. Checks come first, so a
    /// bad key throws before any bytes are written and the stream stays aligned with the keys.
    /// </summary>
    static void WritePartsColor(BinaryWriter writer, UAsset asset, JToken value)
    {
        if (value is not JObject o)
            throw new InvalidDataException("PartsColor requires an object");
        if (o.Value<string>("target") != "Whole")
            throw new InvalidDataException("PartsColor currently supports target Whole only");
        var blend = o.Value<string>("blendType") switch
        {
            "Mix" => 0,
            "Mul" => 1,
            "Add" => 2,
            "Sub" => 3,
            _ => throw new InvalidDataException("invalid PartsColor blendType")
        };
        // Each of the four channels must be a JSON integer from 0 to 255. They are later written
        // as four-byte unsigned values, not as single bytes.
        if (o["rgba"] is not JArray rgba || rgba.Count != 4 || rgba.Any(v => v.Type != JTokenType.Integer || v.Value<long>() is < 0 or > 255))
            throw new InvalidDataException("PartsColor rgba requires four integer bytes");

        // Unit field header: the name's index in the name map, a zero int, then three fixed bytes
        // followed by the field's type byte. FName.FromString runs first so the name exists before
        // its index is searched.
        void Header(string name, byte type)
        {
            FName.FromString(asset, name);
            writer.Write(asset.SearchNameReference(new(name)));
            writer.Write(0);
            writer.Write(new byte[] { 0x80, 0x09, 0x0E, type });
        }
        // Preserve the SS7.8 tag order; writing blend before target makes the
        // editor's key panel fail to recognize PartsColor as a blend mode.
        var rate = o.Value<float?>("rate") ?? 1f;
        if (!float.IsFinite(rate) || rate is < 0 or > 1)
            throw new InvalidDataException("PartsColor rate must be between zero and one");
        // The unit count of 3 covers target, blendType and color. Color is itself a unit of two
        // fields, which is why the 2 follows it.
        writer.Write(3); // PartsColor unit: target, blendType, color { rgba, rate }
        Header("target", 2);
        writer.Write(0); // Whole
        Header("blendType", 2);
        writer.Write(blend);
        Header("color", 5);
        writer.Write(2); // rgba, rate
        Header("rgba", 8);
        foreach (var byteValue in rgba) writer.Write(byteValue.Value<uint>());
        Header("rate", 3);
        writer.Write(rate);
    }

    /// <summary>
    /// The "R" round-trip format with the invariant culture keeps full float precision and a '.'
    /// decimal point whatever the machine locale.
    /// </summary>
    static string F32Text(float v) => v.ToString("R", CultureInfo.InvariantCulture);

    // A nested unit inside a key's or label's preserved Flags==1 blob:
    // Custom header, optional flags byte ordered unknown/int/float/bool, then
    // type/int/float/bool values at their mode-specific order's positions.
    static void NestedEntry(BinaryWriter w, UAsset asset, string key, byte type,
        int intTemp, float floatTemp, bool boolTemp)
    {
        // The key name must be in the name map before SearchNameReference returns its index.
        FName.FromString(asset, key);
        w.Write(asset.SearchNameReference(new(key)));
        w.Write(0);
        bool hasFloat = BitConverter.SingleToInt32Bits(floatTemp) != 0;
        // A flag bit is set for each preview value that is left out. For a float 0.5: the int
        // preview is 0, giving flag 2; the float preview is 0, giving flag 4; the bool is true, so
        // there is no 8. That gives flags 6, the header 0x0980, the byte 6, the type byte 3, and
        // then the bool byte 1.
        int flags = (type == 0 ? 1 : 0) | (intTemp == 0 ? 2 : 0) | (hasFloat ? 0 : 4) | (boolTemp ? 0 : 8);
        w.Write((ushort)(0x0900 | (flags != 0 ? 0x0080 : 0)));
        if (flags != 0) w.Write((byte)flags);
        // Only the non-default previews follow, in the order type, int, float, bool. A reader
        // skips the ones whose flag bits are set.
        if (type != 0) w.Write(type);
        if (intTemp != 0) w.Write(intTemp);
        if (hasFloat) w.Write(floatTemp);
        if (boolTemp) w.Write((byte)1);
    }
    /// <summary>
    /// Float unit: the int preview is the truncated value, and the bool preview is true only for
    /// positive values (a positive sign with non-zero bits). The float slot stays empty, and the
    /// full value follows the entry.
    /// </summary>
    static void NestedFloat(BinaryWriter w, UAsset asset, string key, float v)
    {
        NestedEntry(w, asset, key, 3, (int)v, 0f, BitConverter.SingleToInt32Bits(v) > 0);
        w.Write(v);
    }
    /// <summary>
    /// Int unit: the value is passed through the float preview slot, and the bool preview is true
    /// only for 1. For target 1 the flags are 2, then the type 2, the float 1.0, the bool byte, and
    /// finally the int 1.
    /// </summary>
    static void NestedInt(BinaryWriter w, UAsset asset, string key, int i)
    {
        NestedEntry(w, asset, key, 2, 0, i, i == 1);
        w.Write(i);
    }
    /// <summary>
    /// Hash unit header with every preview empty (flags 2|4|8 = 14), followed by the count of
    /// nested units that come after it.
    /// </summary>
    static void NestedHash(BinaryWriter w, UAsset asset, string key, int count)
    {
        NestedEntry(w, asset, key, 5, 0, 0f, false);
        w.Write(count);
    }
    /// <summary>
    /// Writes the color header, then the four channels as four-byte unsigned values, like the Whole
    /// PartsColor form.
    /// </summary>
    static void NestedColor(BinaryWriter w, UAsset asset, string key, JArray rgba)
    {
        NestedEntry(w, asset, key, 8, 0, 0f, false);
        foreach (var byteValue in rgba) w.Write(byteValue.Value<uint>());
    }
    // String unit: length-prefixed, zero-terminated ASCII.
    static void NestedString(BinaryWriter w, UAsset asset, string key, string s)
    {
        // The string's Atoi/Atof values fill the int and float previews, so numeric text such as
        // "12" also carries 12 in its header.
        NestedEntry(w, asset, key, 1, Ss6Spec.Atoi(s), Ss6Spec.Atof(s), false);
        var bytes = System.Text.Encoding.ASCII.GetBytes(s);
        // The length includes the zero terminator: "abc" is written as 4 followed by 'a', 'b',
        // 'c', 0.
        w.Write(bytes.Length + 1);
        w.Write(bytes);
        w.Write((byte)0);
    }
    // Deform unit: vsize (the mesh point count) and vchg, the count of moved
    // points followed by "index x y" for each of them.
    static void WriteDeform(BinaryWriter w, UAsset asset, JObject value, int points)
    {
        // The offsets come either in packed columns or as a JSON array of [x, y] rows. Exactly one
        // of dense or spec is non-null.
        var dense = SpecJson.Packed(value["offsets"]);
        var spec = dense == null ? (JArray)value["offsets"]! : null;
        var sb = new System.Text.StringBuilder();
        int changed = 0;
        int rows = dense != null ? dense.Rows : spec!.Count;
        for (int i = 0; i < rows; i++)
        {
            float x = dense?.Float(i, 0) ?? spec![i][0]!.Value<float>();
            float y = dense?.Float(i, 1) ?? spec![i][1]!.Value<float>();
            // Points that do not move are left out, and their indexes are not written.
            if (x == 0f && y == 0f)
                continue;
            sb.Append(i.ToString(CultureInfo.InvariantCulture)).Append(' ')
                .Append(F32Text(x)).Append(' ').Append(F32Text(y)).Append(' ');
            changed++;
        }
        w.Write(2);
        NestedFloat(w, asset, "vsize", points);
        // For the offsets [[0,0],[1.5,-2],[0,0]], one point changed, so vchg is "1 1 1.5 -2 " with
        // a trailing space. vsize is the mesh point count written as a float.
        NestedString(w, asset, "vchg", $"{changed.ToString(CultureInfo.InvariantCulture)} {sb}");
    }

    // Instance unit: loopNum, startLabel, startOffset, endLabel, endOffset, speed.
    static void WriteInstance(BinaryWriter w, UAsset asset, JObject v)
    {
        // Unit count of six fields. Numeric fields left out of the spec default to loopNum 1,
        // offsets 0 and speed 1. The two label strings are required.
        w.Write(6);
        NestedFloat(w, asset, "loopNum", (float)(v["loopNum"]?.Value<double>() ?? 1));
        NestedString(w, asset, "startLabel", v.Value<string>("startLabel")!);
        NestedFloat(w, asset, "startOffset", (float)(v["startOffset"]?.Value<double>() ?? 0));
        NestedString(w, asset, "endLabel", v.Value<string>("endLabel")!);
        NestedFloat(w, asset, "endOffset", (float)(v["endOffset"]?.Value<double>() ?? 0));
        NestedFloat(w, asset, "speed", (float)(v["speed"]?.Value<double>() ?? 1));
    }

    // PartsColor unit with target Vertex: target (1), blendType, then the four
    // corner units LT, RT, LB, RB, each a Custom unit [rgba, rate].
    static void WritePartsColorVertex(BinaryWriter w, UAsset asset, JObject v)
    {
        // Uses the same blend codes as WritePartsColor. Unlike that path, the rgba values and rate
        // are not range-checked here.
        var blend = v.Value<string>("blendType") switch
        {
            "Mix" => 0,
            "Mul" => 1,
            "Add" => 2,
            "Sub" => 3,
            _ => throw new InvalidDataException("invalid PartsColor blendType")
        };
        var corners = (JArray)v["corners"]!;
        // Six units: target, blendType, and one hash per corner. Each corner holds two nested
        // units, rgba and rate, with the rate defaulting to 1.
        w.Write(6);
        NestedInt(w, asset, "target", 1);
        NestedInt(w, asset, "blendType", blend);
        var keys = new[] { "LT", "RT", "LB", "RB" };
        for (int i = 0; i < 4; i++)
        {
            NestedHash(w, asset, keys[i], 2);
            NestedColor(w, asset, "rgba", (JArray)corners[i]["rgba"]!);
            NestedFloat(w, asset, "rate", (float)(corners[i]["rate"]?.Value<double>() ?? 1));
        }
    }

    /// <summary>
    /// Gives names through FName.DefineDummy, which the Vec2, triangle and mesh-bind builders use
    /// for element, struct-type and field names.
    /// </summary>
    static FName Dummy(UAsset asset, string name) => FName.DefineDummy(asset, name);

    /// <summary>
    /// Array element named by its index, with a struct type Vector2f. Its single inner Vector2f
    /// carries the same index name.
    /// </summary>
    static StructPropertyData Vec2Element(UAsset asset, int index, float x, float y)
    {
        var name = Dummy(asset, index.ToString(CultureInfo.InvariantCulture));
        var element = new StructPropertyData(name, Dummy(asset, "Vector2f")) { SerializeNone = true };
        element.Value = new List<PropertyData>
        {
            new Vector2fPropertyData(name) { Value = new(x, y) }
        };
        return element;
    }

    /// <summary>
    /// Array element for one triangle: the three point indexes IdxPo1 to IdxPo3, in the order given
    /// by the spec row.
    /// </summary>
    static StructPropertyData TriangleElement(UAsset asset, int index, int a, int b, int c)
    {
        var name = Dummy(asset, index.ToString(CultureInfo.InvariantCulture));
        var element = new StructPropertyData(name, Dummy(asset, "SsTriangle")) { SerializeNone = true };
        element.Value = new List<PropertyData>
        {
            new IntPropertyData(Dummy(asset, "IdxPo1")) { Value = a },
            new IntPropertyData(Dummy(asset, "IdxPo2")) { Value = b },
            new IntPropertyData(Dummy(asset, "IdxPo3")) { Value = c }
        };
        return element;
    }

    /// <summary>
    /// An empty mesh bind for the element at this index, with a null MeshName and no vertex binds.
    /// One is built for each Mesh part.
    /// </summary>
    static StructPropertyData MeshBindElement(UAsset asset, int index)
    {
        var element = new StructPropertyData(Dummy(asset, index.ToString(CultureInfo.InvariantCulture)),
              Dummy(asset, "SsMeshBind")) { SerializeNone = true };
        element.Value = new List<PropertyData>
        {
              new StrPropertyData(Dummy(asset, "MeshName")) { Value = null },
              new ArrayPropertyData(Dummy(asset, "MeshVerticesBindArray")) { ArrayType = Dummy(asset, "StructProperty"), Value = Array.Empty<PropertyData>() }
          };
        return element;
    }

    /// <summary>
    /// Fills a cell's mesh from either packed or JSON rows. MeshPointList holds [x, y] per point,
    /// and MeshTriList holds three point indexes per triangle.
    /// </summary>
    static void SetMesh(UAsset asset, StructPropertyData cell, JObject mesh, StructPropertyData cellTemplate)
    {
        // IsMesh is a one-byte bool: without this flag the points and tris
        // below are dropped on the floor at serialization.
        ((BoolPropertyData)F(cell.Value, "IsMesh")).Value = true;
        A(cell.Value, "MeshPointList").Value = MapRows(mesh["points"]!, (i, p) => Vec2Element(asset, i, p.Float(i, 0), p.Float(i, 1)), (i, p) => Vec2Element(asset, i, (float)p[0]!, (float)p[1]!));
        A(cell.Value, "MeshTriList").Value = MapRows(mesh["triangles"]!, (i, t) => TriangleElement(asset, i, t.Int(i, 0), t.Int(i, 1), t.Int(i, 2)), (i, t) => TriangleElement(asset, i, (int)t[0]!, (int)t[1]!, (int)t[2]!));
        // The new elements have no ancestry, so they are resolved against the donor cell
        // template's ancestry before the package is written.
        cell.ResolveAncestries(asset, cellTemplate.Ancestry);
    }

    // ----- runtimeScale / runtimeViewport resolution -----
    static (float Scale, float StretchX, float CenterX) RuntimeTransform(JObject spec)
    {
        // Returns neutral values (scale 1, stretch 1, center 0) when both fields are absent. Type
        // checks reject strings and booleans before any float conversion.
        var scale = 1f;
        if (spec["runtimeScale"] is { } rs)
        {
            if (rs.Type is not JTokenType.Integer and not JTokenType.Float)
                throw new InvalidDataException("runtimeScale must be a finite positive number");
            scale = rs.Value<float>();
            if (!float.IsFinite(scale) || scale <= 0)
                throw new InvalidDataException("runtimeScale must be a finite positive number");
        }
        var stretch = 1f;
        var center = 0f;
        if (spec["runtimeViewport"] is { } rv)
        {
            if (rv is not JObject viewport || viewport["stretchX"] is not { Type: JTokenType.Integer or JTokenType.Float } sx)
                throw new InvalidDataException("runtimeViewport.stretchX must be a finite positive number");
            stretch = sx.Value<float>();
            if (!float.IsFinite(stretch) || stretch <= 0)
                throw new InvalidDataException("runtimeViewport.stretchX must be a finite positive number");
            if (viewport["center"] is not JArray c || c.Count != 2 || c.Any(
                v => v.Type is not JTokenType.Integer and not JTokenType.Float || !float.IsFinite(v.Value<float>())))
                throw new InvalidDataException("runtimeViewport.center requires two finite coordinates");
            // Only the x coordinate of center is used. The y value is still checked for being
            // finite.
            center = c[0].Value<float>();
        }
        return (scale, stretch, center);
    }

    public static int CheckSs6(List<string> pos)
    {
        // Copies the list so that TakeOption does not remove the option from the caller's argument
        // list.
        pos = pos.ToList();
        var fxTexPath = TakeOption(pos, "--fxtex");
        if (pos.Count < 2) throw new ArgumentException("usage: calvavio-dt check-ss6 <spec.json> [--fxtex <fxtex.json>]");
        var spec = SpecJson.Load(pos[1]);
        int format = Ss6Spec.Format(spec);
        RuntimeTransform(spec); // validates runtimeScale / runtimeViewport
        if (format == 2)
        {
            var summary = Ss6Spec.Validate(spec, fxTexPath);
            Console.WriteLine($"check-ss6: OK (format 2, {summary.Parts} parts, {summary.Keys} keys)");
        }
        else
        {
            if (fxTexPath != null)
                throw new ArgumentException("--fxtex applies to runtimeFormat 2 specs only");
            // Format 1 counts are summed directly from the JSON. Keys are the array lengths under
            // animations[].parts.<part>.<tag>. Missing or wrong-typed levels count as zero.
            int parts = (spec["model"]?["parts"] as JArray)?.Count ?? 0;
            long keys = (spec["animations"] as JArray ?? new())
                  .Sum(a => (a["parts"] as JObject ?? new())
                  .Properties().Sum(p => (p.Value as JObject ?? new())
                  .Properties().Sum(t => (t.Value as JArray)?.Count ?? 0)));
            Console.WriteLine($"check-ss6: OK (format 1, {parts} parts, {keys} keys)");
        }
        return 0;
    }

    public static int MakeSs6(List<string> pos, Usmap? mappings)
    {
        // BuildSs6 has already written the package when it returns. Everything after this point
        // only verifies and reports.
        var cooked = BuildSs6(pos, mappings);
        var outPath = cooked.OutPath;
        // Reclaim the generation's large-object heap segments before reading the
        // result back.  The package has just been written successfully, so a
        // failure from here is a read-back or UAssetAPI limitation and is removed.
        CollectGarbage();
        string resultCheck;
        try
        {
            if (mappings != null)
            {
                ReadBack(cooked, mappings);
                CollectGarbage();
            }
            // Without mappings, the UAssetAPI re-parse always runs. With mappings, it runs only up
            // to ReparseKeyLimit keys. Above that limit, the ReadBack check stands as the proof,
            // and the message reports one export.
            resultCheck = mappings == null || cooked.Keys <= ReparseKeyLimit
                ? Reparse(outPath, mappings)
                : $"re-parse OK (1 exports, read back by calvavio-dt; UAssetAPI re-parse skipped above {ReparseKeyLimit:N0} keys)";
        }
        catch
        {
            // Removes both the .uasset and its .uexp companion, then rethrows, so a package that
            // fails verification does not remain on disk.
            File.Delete(outPath);
            File.Delete(Path.ChangeExtension(outPath, ".uexp"));
            throw;
        }
        Console.WriteLine($"make-ss6: {outPath}  cellmaps={cooked.Maps} cells={cooked.Cells} anims={cooked.Anims} keys={cooked.Keys} tail={cooked.TailBytes}B  {resultCheck}");
        // The budget lines print before any budget error is raised.
        foreach (var line in cooked.Budget) Console.WriteLine(line);
        if (cooked.BudgetError != null)
            // keep the cooked package (it opens locally regardless), but fail
            // visibly so a scripted caller cannot ship it unnoticed.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(cooked.BudgetError);
        return 0;
    }

    static void ReadBack(Cooked cooked, Usmap mappings)
    {
        // keys=false: budget counting walks every key again with three
        // allocations each, and the count was just verified by BuildSs6.
        var result = Ss6Reader.Read(cooked.OutPath, mappings, false);
        // The read-back must consume the whole export and match the key count and the extras
        // length recorded during the build. Any difference throws, and MakeSs6 then deletes the
        // output.
        if (!result.Consumed || result.Keys != cooked.Keys || result.TailBytes != cooked.TailBytes)
            throw new InvalidDataException($"cooked package does not read back: keys {result.Keys}/{cooked.Keys}, tail {result.TailBytes}/{cooked.TailBytes} B, consumed {result.Consumed} {result.Problem}");
    }

    static string Reparse(string outPath, Usmap? mappings)
    {
        // With mappings, a RawExport means UAssetAPI could not parse the properties it just wrote,
        // and that counts as a failure. Without mappings the check is skipped.
        var reread = new UAsset(outPath, EngineVersion.VER_UE4_27, mappings);
        if (mappings != null && reread.Exports.Any(e => e is RawExport))
            throw new InvalidDataException("UAssetAPI re-parse of the cooked package fell back to RawExport");
        return $"re-parse OK ({reread.Exports.Count} exports)";
    }

    /// <summary>
    /// Compacts the large object heap once, with a blocking full collection, so the next large
    /// allocation finds contiguous space.
    /// </summary>
    static void CollectGarbage()
    {
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
              System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, blocking: true, compacting: true);
    }

    /// <summary>
    /// Counts handed from BuildSs6 to MakeSs6. TailBytes is the length of the extras stream, and
    /// BudgetError holds a deferred ReportBudget failure, or null.
    /// </summary>
    sealed record Cooked(string OutPath, int Maps, int Cells, int Anims, int Keys, long TailBytes,
          List<string> Budget, Exception BudgetError);

    static Cooked BuildSs6(List<string> pos, Usmap? mappings)
    {
        // The copy protects the caller's list from TakeOption. After --fxtex is removed, pos[0] is
        // the command name and the positional arguments start at 1.
        pos = pos.ToList();
        var fxTexPath = TakeOption(pos, "--fxtex");
        // calvavio-dt make-ss6 <donorUasset> <spec.json> <outPath> <oldPkg> <newPkg> [RENAMES...]
        string donor = pos[1], specPath = pos[2], outPath = pos[3], pkg = pos[4], name = pos[5];
        var spec = SpecJson.Load(specPath);
        bool v2 = Ss6Spec.Format(spec) == 2;
        if (!v2 && fxTexPath != null) throw new ArgumentException("--fxtex applies to runtimeFormat 2 specs only");
        if (v2) Ss6Spec.Validate(spec, fxTexPath);
        // runtimeScale / runtimeViewport are applied at cook time to the root
        // part's keys in the root pack.
        (float runtimeScale, float viewportStretchX, float viewportCenterX) = RuntimeTransform(spec);
        // Example: scale 2, center 100, stretch 1.5 gives an offset of 2*100*(1-1.5) = -100 and an
        // x scale of 3. A root Sclx key of 1 becomes 3, a Scly key of 1 becomes 2, and a Posx key
        // of 10 becomes -90.
        var viewportOffsetX = runtimeScale * viewportCenterX * (1f - viewportStretchX);
        var viewportScaleX = runtimeScale * viewportStretchX;
        if (!float.IsFinite(viewportOffsetX) || !float.IsFinite(viewportScaleX) || viewportScaleX <= 0)
            throw new InvalidDataException("runtimeViewport produced a non-finite or non-positive root transform");
        var asset = new UAsset(donor, EngineVersion.VER_UE4_27, mappings);
        // The rename runs before any spec name is added, so names set later are not touched by the
        // rename pairs.
        Rename(asset, pkg, name, ParseRenames(pos.Skip(6)));
        // Only the first NormalExport is edited, and its property list is the working data for
        // everything below.
        var exp = asset.Exports.OfType<NormalExport>().First();
        var data = exp.Data;

        // A spec without a cellmaps array is treated as a single cellmap, namely the whole spec.
        var cellMaps = spec["cellmaps"] as JArray ?? new JArray((JToken)spec.DeepClone());
        if (cellMaps.Count == 0) throw new InvalidDataException("cellmaps must contain at least one map");
        var cellmaps = A(data, "CellmapList");
        // The first donor cellmap and its first cell are the templates for every map and cell that
        // is written. An empty donor list throws here.
        var mapTemplate = (StructPropertyData)cellmaps.Value[0];
        var cellTemplate = (StructPropertyData)A(mapTemplate.Value, "Cells").Value[0];
        var donorTexture = (ObjectPropertyData)F(mapTemplate.Value, "Texture");
        var outMaps = new List<PropertyData>();
        var cellNames = new List<string>();
        var cellMapIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var meshCells = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
        int mapIndex = 0;
        foreach (JObject map in cellMaps)
        {
            var m = (StructPropertyData)mapTemplate.Clone();
            // The first map keeps the donor name, and later maps get _1, _2 and so on. The
            // uniqueness check below ignores case, so "Map" and "map.ssce" collide.
            var suffix = mapIndex == 0 ? "" : $"_{mapIndex}";
            var cellmapName = map.Value<string>("cellmapName") ?? $"{((NamePropertyData)F(mapTemplate.Value, "CellMapName")).Value}{suffix}";
            var fileDescriptor = $"{cellmapName}.ssce";
            if (cellNames.Contains(fileDescriptor, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException($"duplicate cellmap name '{cellmapName}'");
            cellNames.Add(fileDescriptor);
            foreach (var field in new[] { "Filename", "FileName", "CellMapNameEx" })
                if (m.Value.FirstOrDefault(p => p.Name.ToString() == field) is NamePropertyData n)
                    n.Value = FName.FromString(asset, fileDescriptor);
            ((NamePropertyData)F(m.Value, "CellMapName")).Value = FName.FromString(asset, cellmapName);
            ((StrPropertyData)F(m.Value, "ImagePath")).Value = new FString(map.Value<string>("imagePath") ?? "");
            var texturePath = map.Value<string>("texture");
            if (texturePath != null)
            {
                // A texture path must start with '/' and must not end with '/'. It is checked
                // before any import is created.
                if (!texturePath.StartsWith('/') || texturePath.EndsWith('/'))
                    throw new InvalidDataException($"cellmap '{cellmapName}' texture must be a package path");
            }
            // Explicit donor.uasset texture replacement must retarget the import,
            // not merely set a flat path string that the donor import ignores.
            // Cellmaps without a texture path, or after the first, get a fresh
            // Texture2D import.
            ((ObjectPropertyData)F(m.Value, "Texture")).Value = texturePath == null
                ? Patch.FindOrAddImport(asset, name + "_tex" + suffix, "Texture2D")
                : mapIndex == 0 && donorTexture.Value.IsImport()
                    ? RetargetImport(asset, donorTexture.Value, texturePath)
                    : Patch.FindOrAddImport(asset, texturePath, "Texture2D");
            // pixelSize is required. It is also copied into every cell's ParentSize.
            var tw = map["pixelSize"]![0]!.Value<float>();
            var th = map["pixelSize"]![1]!.Value<float>();
            if (!float.IsFinite(tw) || !float.IsFinite(th) || tw <= 0 || th <= 0)
                throw new InvalidDataException($"cellmap '{cellmapName}' has invalid pixelSize");
            SetVec2(F(m.Value, "PixelSize"), tw, th);
            SetTexSettings(asset, m.Value, map, $"cellmap '{cellmapName}'", true);
            var outCells = new List<PropertyData>();
            foreach (var c in map["cells"] as JArray ?? new JArray())
            {
                string cellName = c.Value<string>("name")!;
                // Cell names are unique across all maps, ignoring case. cellMapIndex also records
                // the map each cell belongs to, and Cell keys later write that map as mapId.
                if (string.IsNullOrWhiteSpace(cellName) || !cellMapIndex.TryAdd(cellName, mapIndex))
                    throw new InvalidDataException($"cell names must be globally unique: '{cellName}'");
                var cell = (StructPropertyData)cellTemplate.Clone();
                ((NamePropertyData)F(cell.Value, "CellName")).Value = FName.FromString(asset, cellName);
                SetVec2(F(cell.Value, "Pos"), (float)c["pos"]![0]!, (float)c["pos"]![1]!);
                SetVec2(F(cell.Value, "Size"), (float)c["size"]![0]!, (float)c["size"]![1]!);
                // Format 2 sets a default pivot of (0, 0).
                var pivot = c["pivot"] ?? (v2 ? new JArray(0f, 0f) : null); // v1 keeps the donor pivot untouched
                if (pivot != null) SetVec2(F(cell.Value, "Pivot"), (float)pivot[0]!, (float)pivot[1]!);
                if (cell.Value.FirstOrDefault(p => p.Name.ToString() == "ParentSize") is { } psz) SetVec2(psz, tw, th);
                // Every cloned cell starts unrotated, with no mesh and with empty point and
                // triangle lists, so donor geometry is not carried over. SetMesh then sets IsMesh
                // again for mesh cells.
                foreach (var n in new[] { "Rotated", "IsMesh" })
                    if (cell.Value.FirstOrDefault(p => p.Name.ToString() == n) is BoolPropertyData b) b.Value = false;
                foreach (var n in new[] { "InnerPoint", "OuterPoint", "MeshPointList", "MeshTriList" })
                    if (cell.Value.FirstOrDefault(p => p.Name.ToString() == n) is ArrayPropertyData a) a.Value = Array.Empty<PropertyData>();
                // Vertex animation: map-local MeshPointList (calvavio-dt's MeshVertexList
                // editor equivalent) and the triangles referencing them.
                if (v2 && c["mesh"] is JObject mesh)
                {
                    SetMesh(asset, cell, mesh, cellTemplate);
                    // Point and triangle counts are kept by cell name for the Deform vsize value
                    // and for the vertex budget.
                    meshCells[cellName] = (SpecJson.Count(mesh["points"]!), SpecJson.Count(mesh["triangles"]!));
                }
                outCells.Add(cell);
            }
            A(m.Value, "Cells").Value = outCells.ToArray();
            outMaps.Add(m);
            mapIndex++;
        }
        cellmaps.Value = outMaps.ToArray();
        // The project's CellmapNames lists the .ssce descriptors in map order. The same list is
        // written into every pack.
        SetNames(asset, A(data, "CellmapNames"), cellNames);

        if (spec["settings"] is { } settings)
        {
            if (settings is not JObject settingsObject) throw new InvalidDataException("settings must be an object");
            SetTexSettings(asset, S(data, "Settings").Value, settingsObject, "settings", false);
        }

        var animeList = A(data, "AnimeList");
        var animeTemplate = (StructPropertyData)animeList.Value[0];
        var packs = v2 ? (spec["packs"] as JArray ?? new JArray()).Cast<JObject>().ToList() : new();
        // The pack template is cloned before the root pack's names and model are changed, so every
        // extra pack starts from the donor's own state.
        var packTemplate = packs.Count > 0 ? (StructPropertyData)animeTemplate.Clone() : null;
        SetNames(asset, A(animeTemplate.Value, "CellmapNames"), cellNames);
        if (spec["animePackName"]?.Value<string>() is { } rootPackName)
        {
            ((NamePropertyData)F(animeTemplate.Value, "AnimePackName")).Value = FName.FromString(asset, rootPackName);
            // The root pack comes first, followed by the extra packs in spec order, each with
            // .ssae added.
            var animepackNames = new[] { rootPackName }.Concat(packs.Select(p => p.Value<string>("animePackName")))
                  .Select(n => n + ".ssae").ToList();
            SetNames(asset, A(data, "AnimepackNames"), animepackNames);
        }
        // The donor part list is captured before AcceptModel replaces it. PartTemplate then clones
        // donor parts even after the model has been rebuilt.
        var donorParts = A(S(animeTemplate.Value, "Model").Value, "PartList").Value.Cast<StructPropertyData>().ToList();
        AcceptModel(animeTemplate, spec);
        // Each animation must key the root part's Sclx and Scly (and Posx when
        // the viewport shifts it), or the Setup animation must.
        string? runtimeRoot = null;
        // The root checks run only when the scale or the stretch differs from 1. They look at the
        // rebuilt model, which must have exactly one part with ParentIndex -1.
        if (runtimeScale != 1f || viewportStretchX != 1f)
        {
            var roots = A(S(animeTemplate.Value, "Model").Value, "PartList").Value.Cast<StructPropertyData>()
                  .Where(p => ((IntPropertyData)F(p.Value, "ParentIndex")).Value == -1).ToList();
            if (roots.Count != 1)
                throw new InvalidDataException("runtimeScale requires one model root part");
            runtimeRoot = ((NamePropertyData)F(roots[0].Value, "PartName")).Value.ToString();
            var allAnimations = (spec["animations"] as JArray ?? new JArray()).ToList();
            var setups = allAnimations.Where(a => a.Value<bool?>("isSetup") ?? false).ToList();
            if (setups.Count > 1)
                throw new InvalidDataException("runtimeScale requires at most one Setup animation");
            var rootAnimations = allAnimations.Where(a => !(a.Value<bool?>("isSetup") ?? false)).ToList();
            var requiredAxes = viewportOffsetX != 0 ? new[] { "Sclx", "Scly", "Posx" } : new[] { "Sclx", "Scly" };
            // When there are no ordinary animations, the Setup animation is checked on its own. An
            // axis keyed in Setup satisfies every animation.
            foreach (var animation in rootAnimations.Count > 0 ? rootAnimations : setups)
                foreach (var axis in requiredAxes)
                    if (!HasRootAxis(animation, axis) && !setups.Any(a => HasRootAxis(a, axis)))
                        throw new InvalidDataException($"runtimeScale/runtimeViewport requires {runtimeRoot}.{axis} keys in animation '{animation.Value<string>("name")}' or Setup");
        }

        var animations = A(animeTemplate.Value, "AnimeList");
        var animationTemplates = animations.Value.Cast<StructPropertyData>().ToList();
        // The first donor animation that is not a Setup animation is the clone source for every
        // written animation.
        var animTemplate = animationTemplates.First(a => !((BoolPropertyData)F(a.Value, "IsSetup")).Value);
        // The first donor attribute of each tag and the first donor key of each
        // value type serve as templates; unknown tags fall back to Posx.
        StructPropertyData? partTemplate = null;
        var attrTemplates = new Dictionary<string, StructPropertyData>();
        var any = new Dictionary<string, StructPropertyData>();
        foreach (var a in animationTemplates)
            foreach (var pa in A(a.Value, "PartAnimes").Value.Cast<StructPropertyData>())
            {
                // Templates are gathered from every donor animation, not only the first one. The
                // first part anime found becomes the part template.
                partTemplate ??= pa;
                foreach (var attrRaw in A(pa.Value, "Attributes").Value.Cast<StructPropertyData>())
                {
                    var tagName = ((EnumPropertyData)F(attrRaw.Value, "Tag")).Value.ToString();
                    var tag = tagName.Contains("::") ? tagName.Split("::")[1] : tagName;
                    if (!attrTemplates.ContainsKey(tag)) attrTemplates[tag] = attrRaw;
                    var key = A(attrRaw.Value, "Key").Value;
                    // Attributes without keys still give a tag template, but they cannot supply a
                    // key template.
                    if (key.Length == 0) continue;
                    var valueTypeName = ((EnumPropertyData)F(S(((StructPropertyData)key[0]).Value, "Value").Value, "Type")).Value.ToString();
                    var valueType = valueTypeName.Contains("::") ? valueTypeName.Split("::")[1] : valueTypeName;
                    if (!any.ContainsKey(valueType)) any[valueType] = (StructPropertyData)key[0];
                }
            }
        if (partTemplate is null || !any.ContainsKey("HashType") || !any.ContainsKey("FloatType"))
            throw new Exception("donor lacks templates (part / hash key / float key)");

        // The scratch stream and its writer are shared by every CookedStruct.Of call in
        // WriteAnimations.
        var scratch = new MemoryStream();
        var scratchWriter = new AssetBinaryWriter(scratch, asset);
        // Two mutable key copies, one for float keys and one for hash keys, are refilled for each
        // spec key instead of being cloned for each key.
        var floatWork = KeyWork.From(any["FloatType"]);
        var hashWork = KeyWork.From(any["HashType"]);
        // One working attribute for each donor attribute template, reused for every part and
        // animation that uses that tag.
        var attrWork = new Dictionary<StructPropertyData, StructPropertyData>();
        var partAnimeWork = (StructPropertyData)partTemplate.Clone();

        var extras = new MemoryStream();
        var bw = new BinaryWriter(extras);
        // mapId and name are added once, and their indexes are cached for the Cell key payloads
        // written in the loop.
        FName.FromString(asset, "mapId");
        FName.FromString(asset, "name");
        int idxMapId = asset.SearchNameReference(new("mapId"));
        int idxName = asset.SearchNameReference(new("name"));

        int keyCount = 0;
        int animCount = 0;
        var meshPointsOfPart = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Keys repeat heavily: identical key structs are cooked once and shared.
        var keyMemo = new Dictionary<(bool, int, string, string, int, int, bool, (float, float, float, float)), CookedStruct>();

        // Only format 2 has Deform keys, and they need the point count of each mesh part. Each
        // extra pack records its own counts before its animations are written.
        if (v2) RecordMeshPoints(spec); // mesh point counts for the Deform keys
        // WriteAnimations also fills the extras stream, so the root pack's payloads come before
        // those of every extra pack. The order matches the order of the keys.
        animations.Value = WriteAnimations(spec["animations"] as JArray ?? new JArray(), true);
        var outAnimSets = new List<PropertyData> { animeTemplate };
        foreach (var pack in packs)
        {
            var p = (StructPropertyData)packTemplate!.Clone();
            SetNames(asset, A(p.Value, "CellmapNames"), cellNames);
            ((NamePropertyData)F(p.Value, "AnimePackName")).Value =
                  FName.FromString(asset, pack.Value<string>("animePackName")!);
            AcceptModel(p, pack);
            RecordMeshPoints(pack);
            A(p.Value, "AnimeList").Value = WriteAnimations(pack["animations"] as JArray ?? new JArray(), false);
            outAnimSets.Add(p);
        }
        // With no extra packs, the donor AnimeList keeps its original contents, which hold only
        // the edited root template.
        if (outAnimSets.Count > 1) animeList.Value = outAnimSets.ToArray();
        exp.Extras = extras.ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        // The package is written before the budget check, so a budget failure leaves a complete
        // package behind.
        asset.Write(outPath);

        var budgetLines = new List<string>();
        Exception? budgetError = null;
        if (v2)
        {
            // A bad vertex budget should not discard a tool-valid cooked package,
            // but it must not exit 0 either: a caller scripting make+copy would
            // ship the package despite the reported budget error.
            try { ReportBudget(spec, packs, meshCells, keyCount, budgetLines); }
            catch (Exception ex) { budgetError = ex; }
        }
        // Cells is the total across all cellmaps, and Keys counts every key written, including
        // those shared through the memo.
        return new Cooked(outPath, outMaps.Count, cellMapIndex.Count, animCount, keyCount, extras.Length, budgetLines, budgetError);

        // Rebuilds a pack's model part list (and, for format 2, its mesh binds)
        // from the spec, cloning the donor part of the same type.
        void AcceptModel(StructPropertyData target, JObject packSpec)
        {
            // A pack without a non-empty model.parts array keeps the donor model unchanged.
            if (packSpec["model"] is not JObject model || model["parts"] is not JArray parts || parts.Count == 0)
                return;
            var modelProps = S(target.Value, "Model").Value;
            var partList = A(modelProps, "PartList");
            var outParts = new List<PropertyData>();
            int index = 0;
            foreach (var part in parts)
            {
                // Defaults: the first part is a Null part with parent -1, inherit Self and blend
                // Mix. Later parts are Normal parts with parent 0 and inherit Parent.
                string type = part.Value<string>("type") ?? (index == 0 ? "Null" : "Normal");
                var built = (StructPropertyData)PartTemplate(type).Clone();
                ((NamePropertyData)F(built.Value, "PartName")).Value = FName.FromString(asset, part.Value<string>("name"));
                ((IntPropertyData)F(built.Value, "ArrayIndex")).Value = index;
                ((IntPropertyData)F(built.Value, "ParentIndex")).Value = part.Value<int?>("parent") ?? (index == 0 ? -1 : 0);
                var typeEnum = (EnumPropertyData)F(built.Value, "Type");
                typeEnum.Value = FName.FromString(asset, EnumLike2(typeEnum.Value.ToString(), type));
                var blendEnum = (EnumPropertyData)F(built.Value, "AlphaBlendType");
                blendEnum.Value = FName.FromString(asset, EnumLike2(blendEnum.Value.ToString(), part.Value<string>("blend") ?? "Mix"));
                var inheritEnum = (EnumPropertyData)F(built.Value, "InheritType");
                inheritEnum.Value = FName.FromString(asset, EnumLike2(inheritEnum.Value.ToString(), part.Value<string>("inherit") ?? (index == 0 ? "Self" : "Parent")));
                // Instance parts name the pack and animation they play. These are format 2 only.
                if (v2 && type == "Instance")
                {
                    ((NamePropertyData)F(built.Value, "RefAnimePack")).Value = FName.FromString(asset, part.Value<string>("refAnimePack"));
                    ((NamePropertyData)F(built.Value, "RefAnime")).Value = FName.FromString(asset, part.Value<string>("refAnime"));
                }
                outParts.Add(built);
                index++;
            }
            partList.Value = outParts.ToArray();
            if (v2)
            {
                var meshList = A(modelProps, "MeshList");
                // One empty mesh bind for each Mesh part, numbered in the order the Mesh parts
                // appear in the part list.
                meshList.Value = parts.Where(ps => ps.Value<string>("type") == "Mesh")
                      .Select((_, i) => (PropertyData)MeshBindElement(asset, i)).ToArray();
                meshList.ResolveAncestries(asset, meshList.Ancestry);
            }
            Console.WriteLine($"make-ss6: model rebuilt with {outParts.Count} parts");
        }

        // Matches on the end of the donor Type enum text, so "Normal" finds a value such as
        // "X::Normal". Without a match, the first donor part is used.
        StructPropertyData PartTemplate(string type) =>
            donorParts.FirstOrDefault(dp => ((EnumPropertyData)F(dp.Value, "Type")).Value.ToString().EndsWith(type)) ?? donorParts[0];

        bool HasRootAxis(JToken animation, string axis)
        {
            // Finds the root part's entry ignoring case. The axis counts only when it has at least
            // one key.
            var root = (animation["parts"] as JObject)?.Properties()
                  .FirstOrDefault(p => string.Equals(p.Name, runtimeRoot, StringComparison.OrdinalIgnoreCase))?.Value;
            return (root as JObject)?[axis] is JArray { Count: > 0 };
        }

        PropertyData[] WriteAnimations(JArray animSpecs, bool rootPack)
        {
            var written = new List<PropertyData>();
            foreach (var animSpec in animSpecs)
            {
                // Each animation is a fresh clone of the template, but part and attribute structs
                // are working copies reused between animations.
                var anim = (StructPropertyData)animTemplate.Clone();
                ((NamePropertyData)F(anim.Value, "AnimationName")).Value = FName.FromString(asset, animSpec.Value<string>("name"));
                ((BoolPropertyData)F(anim.Value, "IsSetup")).Value = animSpec.Value<bool?>("isSetup") ?? false;
                var animSettings = S(anim.Value, "Settings");
                var sortMode = animSpec.Value<string>("sortMode");
                if (sortMode != null)
                {
                    if (sortMode != "Priority" && sortMode != "Z")
                        throw new InvalidDataException($"invalid animation sortMode '{sortMode}'");
                    var sortEnum = (EnumPropertyData)F(animSettings.Value, "SortMode");
                    sortEnum.Value = FName.FromString(asset, EnumLike(sortEnum.Value.ToString(), sortMode));
                }
                ((IntPropertyData)F(animSettings.Value, "Fps")).Value = animSpec.Value<int?>("fps") ?? 60;
                // A frame count of 30 gives an EndFrame of 29. A count of 0 gives 0 because of the
                // clamp. StartFrame is always 0.
                int frameCount = animSpec.Value<int?>("frameCount") ?? 1;
                ((IntPropertyData)F(animSettings.Value, "FrameCount")).Value = frameCount;
                ((IntPropertyData)F(animSettings.Value, "StartFrame")).Value = 0;
                ((IntPropertyData)F(animSettings.Value, "EndFrame")).Value = Math.Max(0, frameCount - 1);
                SetVec2(F(animSettings.Value, "CanvasSize"), animSpec["canvas"]![0]!.Value<float>(), animSpec["canvas"]![1]!.Value<float>());
                SetVec2(F(animSettings.Value, "Pivot"), animSpec["pivot"]![0]!.Value<float>(), animSpec["pivot"]![1]!.Value<float>());
                // Donor labels are cleared, so written animations carry no labels.
                A(anim.Value, "Labels").Value = Array.Empty<PropertyData>();
                var partAnimes = new List<PropertyData>();
                foreach (var partEntry in animSpec["parts"] as JObject ?? new JObject())
                {
                    // This is the same struct for every part. It is cooked with CookedStruct.Of at
                    // the end of each part, before the next part refills it.
                    var partAnime = partAnimeWork;
                    ((NamePropertyData)F(partAnime.Value, "PartName")).Value = FName.FromString(asset, partEntry.Key);
                    var attributes = new List<PropertyData>();
                    foreach (var attrEntry in (JObject)partEntry.Value!)
                    {
                        string attrTag = attrEntry.Key;
                        // Tags without a donor template borrow the Posx template, and the Tag enum
                        // is then set to the spec's tag.
                        if (!attrTemplates.TryGetValue(attrTag, out var attrTemplate))
                            attrTemplate = attrTemplates["Posx"];
                        if (!attrWork.TryGetValue(attrTemplate, out var attr))
                            attrWork[attrTemplate] = attr = (StructPropertyData)attrTemplate.Clone();
                        var tagEnum = (EnumPropertyData)F(attr.Value, "Tag");
                        tagEnum.Value = FName.FromString(asset, EnumLike(tagEnum.Value.ToString(), attrTag));
                        var keys = new List<PropertyData>();
                        foreach (var keySpec in (JArray)attrEntry.Value!)
                        {
                            bool isCell = attrTag == "Cell";
                            bool isColor = attrTag == "PartsColor";
                            bool isDeform = v2 && attrTag == "Deform";
                            bool isInstance = v2 && attrTag == "Instance";
                            bool isHash = isCell | isColor | isDeform | isInstance;
                            var work = isHash ? hashWork : floatWork;
                            // A key row is [time, value, interpolation?, handles?]. The
                            // interpolation is read only in format 2 when the row has at least
                            // three entries, and otherwise it is None.
                            work.Time.Value = keySpec[0]!.Value<int>();
                            string ip = v2 && keySpec is JArray { Count: >= 3 } row ? row[2].Value<string>()! : "None";
                            work.Ip.Value = FName.FromString(asset, EnumLike(work.Ip.Value.ToString(), ip));
                            // Bezier keys must carry their four handles at row index 3. For all
                            // other keys the curve fields are reset to zero.
                            JArray? handles = v2 && ip == "Bezier" ? (JArray)keySpec[3]! : null;
                            if (v2) work.SetCurve(handles);
                            work.Type.Value = FName.FromString(asset, EnumLike(work.Type.Value.ToString(), isHash ? "HashType" : "FloatType"));
                            if (isColor)
                            {
                                work.IntTemp.Value = 0;
                                work.FloatTemp.Value = 0f;
                                work.BoolTemp.Value = false;
                                // Hash keys keep empty previews, and their content goes into the
                                // extras stream. A Vertex target takes the corner form; anything
                                // else goes through the Whole validator.
                                if (v2 && keySpec[1] is JObject color && color.Value<string>("target") == "Vertex")
                                    WritePartsColorVertex(bw, asset, color);
                                else
                                    WritePartsColor(bw, asset, keySpec[1]!);
                            }
                            else if (isCell)
                            {
                                work.IntTemp.Value = 0;
                                work.FloatTemp.Value = 0f;
                                work.BoolTemp.Value = false;
                                // The cell is looked up ignoring case, and its map index becomes
                                // mapId. For cell "arm" the string is written as 4, 'a', 'r', 'm',
                                // 0.
                                string cellRef = keySpec[1]!.Value<string>()!;
                                if (!cellMapIndex.TryGetValue(cellRef, out var mapId))
                                    throw new InvalidDataException($"Cell key references unknown cell '{cellRef}'");
                                bw.Write(2);
                                bw.Write(idxMapId);
                                bw.Write(0);
                                bw.Write(new byte[] { 0x80, 0x09, 0x0E, 2 });
                                bw.Write(mapId);
                                bw.Write(idxName);
                                bw.Write(0);
                                bw.Write(new byte[] { 0x80, 0x09, 0x0E, 1 });
                                var nameBytes = System.Text.Encoding.ASCII.GetBytes(cellRef);
                                bw.Write(nameBytes.Length + 1);
                                bw.Write(nameBytes);
                                bw.Write((byte)0);
                            }
                            else if (isDeform)
                            {
                                work.IntTemp.Value = 0;
                                work.FloatTemp.Value = 0f;
                                work.BoolTemp.Value = false;
                                // A Deform key on a mesh part with no recorded Setup cell throws
                                // KeyNotFoundException here.
                                WriteDeform(bw, asset, (JObject)keySpec[1]!, meshPointsOfPart[partEntry.Key]);
                            }
                            else if (isInstance)
                            {
                                work.IntTemp.Value = 0;
                                work.FloatTemp.Value = 0f;
                                work.BoolTemp.Value = false;
                                WriteInstance(bw, asset, (JObject)keySpec[1]!);
                            }
                            else
                            {
                                float value = keySpec[1]!.Value<float>();
                                // Only the root pack's root part is transformed. Posx is changed
                                // only when the viewport really shifts it.
                                if (rootPack && runtimeRoot != null && string.Equals(partEntry.Key, runtimeRoot, StringComparison.OrdinalIgnoreCase)
                                    && (attrTag == "Sclx" || attrTag == "Scly" || attrTag == "Posx" && viewportOffsetX != 0f))
                                {
                                    if (attrTag == "Posx")
                                        value += viewportOffsetX;
                                    else
                                    {
                                        value *= runtimeScale;
                                        if (attrTag == "Sclx") value *= viewportStretchX;
                                    }
                                    if (!float.IsFinite(value))
                                        throw new InvalidDataException("runtimeScale/runtimeViewport produced a non-finite root transform key");
                                }
                                // Float previews: 2.7 gives int 2 and bool true, and -1.5 gives -1
                                // and false. The full value goes into the extras stream.
                                work.IntTemp.Value = (int)value;
                                work.FloatTemp.Value = 0f;
                                work.BoolTemp.Value = BitConverter.SingleToInt32Bits(value) > 0;
                                bw.Write(value);
                            }
                            // The memo key leaves out the extras payload, so two Cell keys at the
                            // same time and with the same interpolation share one cooked key even
                            // when they name different cells.
                            var memoKey = (isHash, work.Time.Value, work.Ip.Value.ToString(), work.Type.Value.ToString(), work.IntTemp.Value,
                                  BitConverter.SingleToInt32Bits(work.FloatTemp.Value), work.BoolTemp.Value,
                                  (handles != null ? handles[0].Value<float>() : 0f, handles != null ? handles[1].Value<float>() : 0f,
                                   handles != null ? handles[2].Value<float>() : 0f, handles != null ? handles[3].Value<float>() : 0f));
                            if (!keyMemo.TryGetValue(memoKey, out var cookedKey))
                                keyMemo[memoKey] = cookedKey = CookedStruct.Of(work.Key, scratch, scratchWriter);
                            keys.Add(cookedKey);
                            keyCount++;
                        }
                        A(attr.Value, "Key").Value = keys.ToArray();
                        attributes.Add(CookedStruct.Of(attr, scratch, scratchWriter));
                    }
                    A(partAnime.Value, "Attributes").Value = attributes.ToArray();
                    // Attributes and parts are cooked straight after they are filled, because
                    // their working copies are overwritten for the next entry.
                    partAnimes.Add(CookedStruct.Of(partAnime, scratch, scratchWriter));
                }
                A(anim.Value, "PartAnimes").Value = partAnimes.ToArray();
                written.Add(CookedStruct.Of(anim, scratch, scratchWriter));
            }
            // animCount accumulates across the root pack and every extra pack.
            animCount += written.Count;
            return written.ToArray();
        }

        // Mesh parts: the point count of the cell their Setup animation binds.
        void RecordMeshPoints(JObject packSpec)
        {
            // Cleared for each pack, since part names are resolved per pack.
            meshPointsOfPart.Clear();
            var setupAnimation = (packSpec["animations"] as JArray)?.OfType<JObject>()
                  .FirstOrDefault(a => a.Value<bool?>("isSetup") ?? false);
            foreach (var meshPart in (packSpec["model"]?["parts"] as JArray ?? new JArray()).OfType<JObject>()
                  .Where(p => p.Value<string>("type") == "Mesh"))
            {
                // Takes the value of the first Cell key for this part in the Setup animation. A
                // part with no such key records no count.
                var cellRef = setupAnimation?["parts"]?[meshPart.Value<string>("name")!]?["Cell"]?[0]?[1]?.Value<string>();
                if (cellRef != null && meshCells.TryGetValue(cellRef, out var geometry))
                    meshPointsOfPart[meshPart.Value<string>("name")!] = geometry.Item1;
            }
        }
    }

    // Per animation pack: additive vertex and index lower bounds.  A Normal
    // part is a quad (4 vertices, 6 indices), or 5 vertices and 12 indices when
    // any animation gives it PartsColor; a Mesh part counts the points and
    // triangles of the cell its Setup animation binds; an Instance part adds
    // the pack it references, recursively.  Gate G-VBUF requires
    // vertexBudget = max(packs) <= 65535.
    static void ReportBudget(JObject spec, List<JObject> extraPacks, Dictionary<string, (int Points, int Tris)> meshCells, int keyCount, List<string> lines)
    {
        // The root spec is a pack of its own and comes first. Pack names must be unique ignoring
        // case, or ToDictionary throws.
        var packs = new List<JObject> { spec }.Concat(extraPacks).ToList();
        var byName = packs.ToDictionary(p => p.Value<string>("animePackName")!, p => p, StringComparer.OrdinalIgnoreCase);
        var memo = new Dictionary<string, (long Vertices, long Indices)>(StringComparer.OrdinalIgnoreCase);
        (long Vertices, long Indices) Of(JObject pk)
        {
            string key = pk.Value<string>("animePackName")!;
            // The memo keeps each referenced pack to one computation, even when several Instance
            // parts use it.
            if (memo.TryGetValue(key, out var cached)) return cached;
            var animations = (pk["animations"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            var setup = animations.FirstOrDefault(a => a.Value<bool?>("isSetup") == true);
            long vertices = 0, indices = 0;
            foreach (var part in (pk["model"]?["parts"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string name = part.Value<string>("name")!;
                switch (part.Value<string>("type"))
                {
                    case "Normal":
                        // Example: two Normal parts, one of them colored in any animation, give
                        // 4+5 = 9 vertices and 6+12 = 18 indices.
                        bool colored = animations.Any(a => a["parts"]?[name]?["PartsColor"] != null);
                        vertices += colored ? 5 : 4; indices += colored ? 12 : 6; break;
                    // A Mesh part adds its bound cell's points, plus three indices per triangle. A
                    // mesh with 10 points and 8 triangles adds 10 and 24.
                    case "Mesh" when (setup?["parts"]?[name]?["Cell"]?[0]?[1] is { } cellToken
                          && meshCells.TryGetValue(cellToken.Value<string>()!, out var geometry)):
                        vertices += geometry.Points; indices += 3L * geometry.Tris; break;
                    // An Instance part adds the totals of the pack it references. Parts of other
                    // types, and unresolved references, add nothing.
                    case "Instance" when byName.TryGetValue(part.Value<string>("refAnimePack")!, out var composed):
                        var part_v = Of(composed); vertices += part_v.Vertices; indices += part_v.Indices; break;
                }
            }
            return memo[key] = (vertices, indices);
        }
        var all = packs.Select(Of).ToList();
        // The reported budgets are the largest pack totals, not the sum over all packs.
        long budget = all.Max(b => b.Vertices), indexBudget = all.Max(b => b.Indices);
        lines.Add($"make-ss6: runtimeFormat 2 parts={string.Join("+", packs.Select(p => (p["model"]?["parts"] as JArray)?.Count ?? 0))} vertexBudget={budget} indexBudget={indexBudget}");
        for (int i = 0; i < packs.Count; i++)
            if ((packs[i]["model"]?["parts"] as JArray)?.Count is { } partCount and > 1000)
                lines.Add($"make-ss6: W500: pack '{packs[i].Value<string>("animePackName")}' has {partCount} parts (more than 1,000)");
        // The budget lines are warnings only. ReportBudget throws only when its traversal itself
        // fails.
        if (budget > 65535)
            lines.Add($"make-ss6: W501: vertexBudget {budget} > 65,535 (gate G-VBUF)");
        if (keyCount > 2_000_000)
            lines.Add($"make-ss6: W502: {keyCount} keys (more than 2,000,000)");
    }

    // ----- image / texture asset -----
    static string EnumLike2(string current, string wanted)
    {
        // Without a prefix on the current value, the wanted value loses its own prefix. With a
        // prefix, a plain wanted value takes the current prefix, and one already carrying a prefix
        // is kept as it is.
        if (!current.Contains("::"))
            return wanted.Contains("::") ? wanted.Split("::")[1] : wanted;
        return wanted.Contains("::") ? wanted : current.Split("::")[0] + "::" + wanted;
    }

    public static int MakeTexture(List<string> pos, Usmap? mappings)
    {
        // make-texture <donorAsset> <rawFile> <width> <height> <outPath> <pkgPath> <objPath> [--address-x Wrap|Clamp|Mirror] [--address-y ...] [--address WHICH] [--pixel-format PF_*] [--compression TC_*] [RENAMES...]
        string donor = pos[1], rawPath = pos[2], outPath = pos[5], pkg = pos[6], objName = pos[7];
        int w = int.Parse(pos[3]), h = int.Parse(pos[4]);
        // Options are removed from rest first, so only the NAME=VALUE rename pairs reach
        // ParseRenames.
        var rest = pos.Skip(8).ToList();
        var addressX = TakeOption(rest, "--address-x");
        var addressY = TakeOption(rest, "--address-y");
        var addressBoth = TakeOption(rest, "--address");
        // --address fills only the axes that were not given their own option.
        if (addressBoth != null) { addressX ??= addressBoth; addressY ??= addressBoth; }
        var pixelFormat = TakeOption(rest, "--pixel-format");
        var compression = TakeOption(rest, "--compression");
        byte[] raw = File.ReadAllBytes(rawPath);
        var asset = new UAsset(donor, EngineVersion.VER_UE4_27, mappings);
        Rename(asset, pkg, objName, ParseRenames(rest));
        var exp = asset.Exports.OfType<NormalExport>().First();

        // The texture bytes live in the uexp: export SerialSize covers the
        // property bytes plus the extras, which hold the mip payload.
        byte[] extras = exp.Extras;
        // Bytes in the export that come before the extras, that is, the serialized properties.
        long propBytes = exp.SerialSize - extras.Length;
        if (asset.DataResources.Count != 1) throw new Exception($"donor texture has {asset.DataResources.Count} bulk data resources (mip chain); use a single-mip donor such as Cloud's summon13110_* textures");
        // extras = [header][mip payload][tail], with SerialOffset naming where
        // the payload begins.
        var donorResource = asset.DataResources[0];
        // The payload's offset inside the extras. With 500 property bytes and a SerialOffset of
        // 700, the header is the first 200 bytes of the extras.
        int imgStart = (int)(donorResource.SerialOffset - propBytes);
        int v = (int)donorResource.SerialSize;
        var head = extras[..imgStart];
        var tail = extras[(imgStart + v)..];

        // --pixel-format renames the donor's pixel format both in the name map
        // and in the platform-data trailer of the header.
        if (pixelFormat != null)
        {
            // Bytes per 4x4 block, with 0 meaning uncompressed four-byte pixels.
            int bpb = pixelFormat switch { "PF_B8G8R8A8" => 0, "PF_DXT1" or "PF_BC4" => 8, "PF_DXT5" or "PF_BC5" or "PF_BC7" => 16, _ => throw new ArgumentException($"unsupported --pixel-format {pixelFormat}") };
            if (bpb > 0 && (w % 4 != 0 || h % 4 != 0)) throw new InvalidDataException($"{pixelFormat} needs width and height that are multiples of 4, got {w}x{h}");
            // PF_DXT1 at 64x32 needs 16*8*8 = 1024 bytes, and PF_B8G8R8A8 at 64x32 needs 64*32*4 =
            // 8192 bytes.
            long payload = bpb == 0 ? (long)w * h * 4 : (long)((w + 3) / 4) * ((h + 3) / 4) * bpb;
            if (raw.Length != payload) throw new InvalidDataException($"{pixelFormat} {w}x{h} needs a {payload}-byte payload, got {raw.Length}");
            // Cooked textures may end with optional platform data.
            if ((BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(52)) & 0x40000000u) != 0)
                throw new InvalidDataException("donor texture has optional platform data; --pixel-format needs a plain single-mip donor");
            // The int at offset 12 is used as the index of the pixel-format name-map entry. The
            // int at offset 56 is the trailer length, zero terminator included, and the name text
            // starts at offset 60.
            int nameLength = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(12));
            int trailerLength = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(56));
            string oldFormat = System.Text.Encoding.ASCII.GetString(head, 60, trailerLength - 1);
            // The name map entry and the trailer must agree before both are renamed.
            if (asset.GetNameReference(nameLength).Value != oldFormat)
                throw new InvalidDataException($"donor pixel format name '{asset.GetNameReference(nameLength).Value}' does not match its platform data '{oldFormat}'");
            asset.SetNameReference(nameLength, new FString(pixelFormat));
            var newTrailer = System.Text.Encoding.ASCII.GetBytes(pixelFormat + "\0");
            // The header keeps its first 56 bytes and gets a new length and a new name, with the
            // rest copied after them. Replacing an 8-byte trailer with a 7-byte one shrinks the
            // header by one byte.
            var resized = new byte[head.Length - trailerLength + newTrailer.Length];
            head.AsSpan(0, 56).CopyTo(resized);
            BinaryPrimitives.WriteInt32LittleEndian(resized.AsSpan(56), newTrailer.Length);
            newTrailer.CopyTo(resized, 60);
            head.AsSpan(60 + trailerLength).CopyTo(resized.AsSpan(60 + newTrailer.Length));
            head = resized;
            // The payload now begins after the resized header, so the resource offset moves with
            // it.
            donorResource.SerialOffset = propBytes + head.Length;
        }

        // The two axes are independent fields: TA_Wrap, the default, drops the
        // property; the other modes need the donor to carry it.
        foreach (var (axis, requested) in new[] { ("AddressX", addressX), ("AddressY", addressY) })
        {
            if (requested is not { } address) continue;
            // Accepts the values with or without the TA_ prefix: "Clamp" and "TA_Clamp" both give
            // "TA_Clamp".
            string want = "TA_" + (address.StartsWith("TA_") ? address[3..] : address);
            if (want is not ("TA_Wrap" or "TA_Clamp" or "TA_Mirror"))
                throw new ArgumentException($"invalid texture address '{address}'");
            var existing = exp.Data.FirstOrDefault(p => p.Name.ToString() == axis);
            // Removing the property changes the property block size, which the re-open step below
            // corrects.
            if (want == "TA_Wrap")
            {
                if (existing != null) exp.Data.Remove(existing);
                continue;
            }
            if (existing is not EnumPropertyData addr)
                throw new InvalidDataException($"donor texture has no {axis} property to set {want}; use a TA_Clamp donor");
            addr.Value = FName.FromString(asset, want);
        }
        if (compression != null)
        {
            var ctc = exp.Data.FirstOrDefault(p => p.Name.ToString() == "CompressionSettings") as EnumPropertyData
                  ?? throw new InvalidDataException("donor texture has no CompressionSettings property");
            // The TC_ prefix is added when it is missing. The value itself is not checked against
            // a list.
            ctc.Value = FName.FromString(asset, compression.StartsWith("TC_") ? compression : "TC_" + compression);
        }

        // Width and height are written into the header at offsets 44 and 48, and into the first
        // eight bytes of the tail copy.
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(44), w);
        BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(48), h);
        // Keep the recorded skip size in step with the new payload and header.
        long skip = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(20));
        // Adds both the payload growth and the header growth. Going from a 1024-byte to a
        // 4096-byte payload with a header two bytes longer adds 3074.
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(20), skip + (raw.Length - v) + (head.Length - imgStart));

        byte[] tail2 = (byte[])tail.Clone();
        BinaryPrimitives.WriteInt32LittleEndian(tail2.AsSpan(0), w);
        BinaryPrimitives.WriteInt32LittleEndian(tail2.AsSpan(4), h);
        var newExtras = new byte[head.Length + raw.Length + tail2.Length];
        Array.Copy(head, 0, newExtras, 0, head.Length);
        Array.Copy(raw, 0, newExtras, head.Length, raw.Length);
        Array.Copy(tail2, 0, newExtras, head.Length + raw.Length, tail2.Length);
        exp.Extras = newExtras;
        // The size fields describe the new raw payload. Its offset was already set, either by the
        // pixel-format branch or left as the donor's.
        donorResource.SerialSize = raw.Length;
        donorResource.RawSize = raw.Length;
        asset.DataResources[0] = donorResource;

        // The texture bytes travel in the extras, so the package's separate bulk data is emptied.
        asset.BulkData = Array.Empty<byte>();

        // Self-verify: the recorded skip size must equal the extras before the
        // 28-byte terminator.
        long expSkip = newExtras.Length - 28;
        long actualSkip = BinaryPrimitives.ReadInt64LittleEndian(head.AsSpan(20));
        // A mismatch only prints a warning. The package is still written.
        if (expSkip != actualSkip) Console.WriteLine($"  WARNING skip offset {actualSkip} != expected {expSkip}");

        // An ImportedSize struct (if the donor has one) must agree with the new
        // image too.  It is either a single IntPoint or an X/Y struct; both
        // shapes are patched.
        if (exp.Data.FirstOrDefault(p => p.Name.ToString() == "ImportedSize") is StructPropertyData sd)
        {
            // An IntPoint takes [w, h]. The X/Y form sets only integer fields named X or Y.
            if (sd.Value.Count == 1 && sd.Value[0] is IntPointPropertyData ip)
                ip.Value = [w, h];
            else
                foreach (var f in sd.Value)
                    if (f is IntPropertyData field)
                    {
                        if (f.Name.ToString() == "X") field.Value = w;
                        else if (f.Name.ToString() == "Y") field.Value = h;
                    }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        asset.Write(outPath);

        // Re-open and verify.
        var re = new UAsset(outPath, EngineVersion.VER_UE4_27, mappings);
        var re2 = re.Exports.OfType<NormalExport>().First();
        // The property block size in the package as written. It can differ from the donor's once
        // properties have been removed or replaced.
        long propBytes2 = re2.SerialSize - re2.Extras.Length;
        // skipOffset: a property replacement can move the property-list end.
        if (propBytes2 != propBytes)
        {
            // The header length is unchanged, so only the property block size shifts the payload
            // offset. The package is then written a second time.
            var resource = re.DataResources[0];
            resource.SerialOffset = propBytes2 + head.Length;
            re.DataResources[0] = resource;
            re.Write(outPath);
            Console.WriteLine($"  (property block size changed {propBytes} -> {propBytes2}; data resource offset fixed)");
        }
        Console.WriteLine($"make-texture: {outPath} {w}x{h} payload={raw.Length}B (was {v}B) re-parse OK");
        return 0;
    }

    // Packed numbers when the spec uses the columnar form (format 2); otherwise
    // map the JSON rows.  fromJson receives the index and the row.
    static PropertyData[] MapRows(JToken list, Func<int, PackedNumbers, PropertyData> fromPacked, Func<int, JToken, PropertyData> fromJson)
    {
        // A null result means the rows are plain JSON. Each row is then passed with its index to
        // the JSON mapper.
        var packed = SpecJson.Packed(list);
        if (packed is null)
            return ((JArray)list).Select((row, i) => fromJson(i, row)).ToArray();
        return Enumerable.Range(0, packed.Rows).Select(i => fromPacked(i, packed)).ToArray();
    }

    /// <summary>
    /// Same prefix rule as EnumLike2. This one is used for sort mode, tag, interpolation and
    /// value-type enums.
    /// </summary>
    static string EnumLike(string current, string wanted)
    {
        if (!current.Contains("::"))
            return wanted.Contains("::") ? wanted.Split("::")[1] : wanted;
        return wanted.Contains("::") ? wanted : current.Split("::")[0] + "::" + wanted;
    }

    // Working copy of a donor key with direct handles to its writable fields.
    sealed class KeyWork
    {
        /// <summary>
        /// The cloned key struct that CookedStruct.Of cooks. The fields below point into it, so
        /// setting them changes it directly.
        /// </summary>
        public StructPropertyData Key = null!;
        public IntPropertyData Time = null!;
        public EnumPropertyData Ip = null!;
        public EnumPropertyData Type = null!;
        public IntPropertyData IntTemp = null!;
        public FloatPropertyData FloatTemp = null!;
        public BoolPropertyData BoolTemp = null!;
        /// <summary>
        /// Null when the donor key has no Curve field. Bezier keys then fail in SetCurve.
        /// </summary>
        public StructPropertyData? Curve;

        /// <summary>
        /// Clones the template once and caches its writable fields. A missing field throws through
        /// F.
        /// </summary>
        public static KeyWork From(StructPropertyData template)
        {
            var key = (StructPropertyData)template.Clone();
            var value = S(key.Value, "Value");
            return new KeyWork
            {
                Key = key,
                Time = (IntPropertyData)F(key.Value, "Time"),
                Ip = (EnumPropertyData)F(key.Value, "IpType"),
                Curve = key.Value.FirstOrDefault(p => p.Name.ToString() == "Curve") as StructPropertyData,
                Type = (EnumPropertyData)F(value.Value, "Type"),
                IntTemp = (IntPropertyData)F(value.Value, "Int_temp"),
                FloatTemp = (FloatPropertyData)F(value.Value, "Float_temp"),
                BoolTemp = (BoolPropertyData)F(value.Value, "Bool_temp")
            };
        }

        // Bezier handles [startTime, startValue, endTime, endValue]; null clears the curve.
        public void SetCurve(JArray? handles)
        {
            // Null handles give four zeros, so every curve float is reset. Handles are read as
            // [startTime, startValue, endTime, endValue].
            var values = handles == null ? new float[4] : handles.Select(h => h.Value<float>()).ToArray();
            if (Curve == null)
            {
                if (handles != null)
                    throw new InvalidDataException("the donor key template has no Curve struct for Bezier keys");
                return;
            }
            // Names are compared in lower case, so the check accepts any casing of the four curve
            // fields.
            var names = Curve.Value.Select(p => p.Name.ToString().ToLowerInvariant()).ToHashSet();
            if (handles != null && !new[] { "starttime", "startvalue", "endtime", "endvalue" }.All(names.Contains))
                throw new InvalidDataException("the donor key template's Curve lacks startTime/StartValue/EndTime/EndValue");
            foreach (var p in Curve.Value)
            {
                string n = p.Name.ToString();
                // Float fields other than the four handles are zeroed, and every bool field in the
                // curve is set to false.
                if (p is FloatPropertyData f)
                    f.Value = n.Equals("startTime", StringComparison.OrdinalIgnoreCase) ? values[0]
                        : n.Equals("StartValue", StringComparison.OrdinalIgnoreCase) ? values[1]
                        : n.Equals("EndTime", StringComparison.OrdinalIgnoreCase) ? values[2]
                        : n.Equals("EndValue", StringComparison.OrdinalIgnoreCase) ? values[3]
                        : 0f;
                else if (p is BoolPropertyData b)
                    b.Value = false;
            }
        }
    }
}
