/*
 * Validates effect-animation spec JSON and parses numbers the way C's atoi and atof do. Format
 * decides which grammar applies. It accepts runtimeFormat 1 only when no runtimeFormat 2 construct
 * appears, and it returns 2 for specs that declare it, which Validate then checks in passes:
 * project-wide cellmaps and cells, each pack's model and animations, each timeline key, and
 * finally the Hide and PartsColor rules across Setup and action animations. Nearly every rule
 * failure throws InvalidDataException with an RF code, so validation stops at the first problem.
 * An optional texture manifest read by LoadFxtex cross-checks shared texture packages against
 * their declared size and address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// The runtimeFormat 2 ("SS6 native") half of the spec grammar.
///
/// A project is one or more anime packs that share project-wide cellmaps; each pack has its
/// own model and animations, and every part's timeline is a list of keys per attribute.
static class Ss6Spec
{
    /// The largest number of parts one pack may carry.
    public const int MaxPartsPerPack = 20000;

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write "throw Fail(...)" and can
    /// also use it after "??". The message is the code, a colon and the text, for example "RF206:
    /// duplicate cellmap name 'fx'".
    /// </summary>
    static InvalidDataException Fail(string code, string message)
        => new InvalidDataException(code + ": " + message);

    // ------------------------------------------------------------------ json grammar

    static bool IsNum(JToken t) => t != null &&
        (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) && double.IsFinite(t.Value<double>());
    /// <summary>
    /// Accepts only tokens Json.NET parsed as integers, so 2.0 fails here even though IsIntegral
    /// accepts it.
    /// </summary>
    static bool IsInt(JToken t) => t != null && t.Type == JTokenType.Integer;
    /// <summary>
    /// IsNum runs first and rejects NaN and infinities, so Math.Floor only sees finite values: 3.0
    /// passes and 3.5 fails.
    /// </summary>
    static bool IsIntegral(JToken t) => IsInt(t) || (IsNum(t) && Math.Floor(t.Value<double>()) == t.Value<double>());
    /// <summary>
    /// Reads NameRx when called, so the later field declaration is initialised by then. Non-string
    /// tokens fail before the regex runs.
    /// </summary>
    static bool IsName(JToken t) => t != null && t.Type == JTokenType.String && NameRx.IsMatch(t.Value<string>());
    /// <summary>
    /// Names are 1 to 64 ASCII letters, digits, underscores or hyphens, with no dots or spaces.
    /// </summary>
    static readonly Regex NameRx = new Regex("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled);
    /// <summary>
    /// Shared texture packages must sit under this fixed path, with 16 lowercase hex digits and a
    /// one-letter suffix. Validate reads the suffix as the last character of the string.
    /// </summary>
    static readonly Regex TextureRx = new Regex("^/Game/Chara/effect/fxtex/T_FX_[0-9a-f]{16}_[CWM]$", RegexOptions.Compiled);
    /// <summary>
    /// Renders a token as compact JSON for error messages, or "(missing)" when the token is null.
    /// </summary>
    static string Show(JToken t) => t?.ToString(Formatting.None) ?? "(missing)";

    /// <summary>
    /// Rejects non-objects and any field not listed. Listed fields may still be absent; presence
    /// checks happen elsewhere. The name match uses the default string equality, so it is
    /// case-sensitive.
    /// </summary>
    static void Closed(JToken o, string[] allowed, string what)
    {
        // A null token also fails this test, so a missing model or cellmap gets RF102 here.
        if (!(o is JObject obj))
            throw Fail("RF102", what + " must be an object");
        // Every property is checked, so the first unknown field in document order is the one
        // reported.
        foreach (var p in obj.Properties())
            if (!allowed.Contains(p.Name))
                throw Fail("RF102", what + ": unknown field '" + p.Name + "'");
    }

    /// <summary>
    /// True only for an array of exactly two finite numbers; integers and floats both count.
    /// </summary>
    static bool Vec2(JToken t, out double x, out double y)
    {
        // The out values are set before any early return, so callers get 0, 0 on failure.
        x = y = 0;
        // The length is checked before indexing, so a[0] and a[1] are never read out of range.
        if (!(t is JArray a) || a.Count != 2 || !IsNum(a[0]) || !IsNum(a[1]))
            return false;
        x = a[0].Value<double>();
        y = a[1].Value<double>();
        return true;
    }

    // ------------------------------------------------------- spec format declaration

    /// The spec's runtimeFormat: 2 when it declares so; otherwise 1, and then no runtimeFormat 2
    /// field may appear in it.
    public static int Format(JObject spec)
    {
        // A local helper that always throws, so each call below ends the method with RF101 naming
        // the offending field.
        void V2(string where) => throw Fail("RF101", where + " is a runtimeFormat 2 field; add \"runtimeFormat\": 2 to use it");
        // When runtimeFormat is absent, control falls through to the format 1 checks.
        if (spec["runtimeFormat"] is JToken rf)
        {
            // Only an integer token counts, so 2.0, "2" and 3 all fail with RF100.
            if (rf.Type != JTokenType.Integer || (rf.Value<long>() != 1 && rf.Value<long>() != 2))
                throw Fail("RF100", "runtimeFormat must be the integer 1 or 2, got " + Show(rf));
            // For 2 the scan below is skipped, because those fields are legal in runtimeFormat 2.
            if (rf.Value<long>() == 2)
                return 2;                                  // the v2 path validates its own grammar
        }
        // The rest of the method looks for runtimeFormat 2 constructs in a spec that did not
        // declare format 2.
        if (spec["packs"] != null)
            V2("top-level 'packs'");
        // A format 1 spec may describe one texture on the top level instead of a cellmaps array.
        var maps = spec["cellmaps"] as JArray;
        // When 'cellmaps' is not an array, the spec object itself is scanned as the only cellmap.
        var texSpecs = maps == null ? (IEnumerable<JObject>)new[] { spec } : maps.OfType<JObject>();
        foreach (var m in texSpecs)
        {
            if (m["textureAddress"] != null)
                V2("cellmap '" + m.Value<string>("cellmapName") + "' textureAddress");
            // A missing or non-array 'cells' is treated as empty, and only object cells are looked
            // at.
            foreach (var c in ((m["cells"] as JArray) ?? new JArray()).OfType<JObject>())
                if (c["mesh"] != null)
                    V2("cell '" + c.Value<string>("name") + "' mesh");
        }
        // The null-conditional chain means a missing model or parts list gives nothing to scan
        // instead of an exception.
        foreach (var q in (((spec["model"] as JObject)?["parts"]) as JArray ?? new JArray()).OfType<JObject>())
        {
            var t = q.Value<string>("type");
            if (t == "Mesh" || t == "Instance")
                V2("part '" + q.Value<string>("name") + "' type " + t);
            if (q["refAnimePack"] != null || q["refAnime"] != null)
                V2("part '" + q.Value<string>("name") + "' refAnimePack/refAnime");
        }
        // The walk goes through animations, then parts, then attribute tracks, and each missing
        // level is treated as empty.
        foreach (var anim in ((spec["animations"] as JArray) ?? new JArray()).OfType<JObject>())
            foreach (var part in ((anim["parts"] as JObject) ?? new JObject()).Properties())
                foreach (var attr in ((part.Value as JObject) ?? new JObject()).Properties())
                {
                    if (attr.Name == "Deform" || attr.Name == "Instance")
                        V2($"animation '{anim.Value<string>("name")}' part '{part.Name}' attribute {attr.Name}");
                    foreach (var key in (attr.Value as JArray) ?? new JArray())
                    {
                        // A key with more than two elements carries an interpolation, so [0, 1.5,
                        // "Linear"] needs runtimeFormat 2 while [0, 1.5] does not.
                        if (key is JArray ka && ka.Count > 2)
                            V2($"animation '{anim.Value<string>("name")}' part '{part.Name}' {attr.Name} key {Show(key)} (more than two elements)");
                        // Vertex-targeted PartsColor is runtimeFormat 2 only; its value sits in
                        // the key's second element.
                        if (attr.Name == "PartsColor" && key is JArray k3 && k3.Count > 1 && k3[1] is JObject ai && ai.Value<string>("target") == "Vertex")
                            V2($"animation '{anim.Value<string>("name")}' part '{part.Name}' PartsColor target Vertex");
                    }
                }
        // Reaching here means no runtimeFormat 2 construct was found. The method does not check
        // the rest of the format 1 grammar.
        return 1;
    }

    // --------------------------------------------------------- the runtime 2 grammar

    public sealed class Summary
    {
        /// <summary>
        /// Validate always sets this to 2.
        /// </summary>
        public int Format;
        /// <summary>
        /// Parts is summed over all packs, Keys counts every accepted timeline key in every pack,
        /// and Packs counts pack 0 plus the 'packs' entries.
        /// </summary>
        public int Parts, Keys, Packs;
        /// <summary>
        /// Holds one part count per pack, in the same order as pack 0 and then the 'packs' array.
        /// </summary>
        public List<int> PartsPerPack = new List<int>();
    }

    /// <summary>
    /// Points is set only for mesh cells. MapIndex is the cellmap's position in 'cellmaps', and Map
    /// is its name.
    /// </summary>
    sealed class CellInfo { public int MapIndex; public bool Mesh; public int Points; public string Map = ""; }
    /// <summary>
    /// RefPack and RefAnime are filled only for Instance parts and stay null otherwise.
    /// </summary>
    sealed class PartInfo { public string Name = "", Type = "", Blend = "", RefPack, RefAnime; }
    /// <summary>
    /// Per-pack state shared between Validate's passes. Parts and ByName are filled in the model
    /// pass, and Anims only after an animation passes its checks.
    /// </summary>
    sealed class PackInfo
    {
        /// <summary>
        /// Holds the animePackName exactly as written; lookups elsewhere compare pack names
        /// case-insensitively.
        /// </summary>
        public string Name = "";
        public JObject Obj = new JObject();
        public List<PartInfo> Parts = new List<PartInfo>();
        /// <summary>
        /// Case-insensitive, so "Body" and "body" collide as duplicate part names (RF302), and
        /// animation part keys resolve without regard to case.
        /// </summary>
        public Dictionary<string, PartInfo> ByName = new Dictionary<string, PartInfo>(StringComparer.OrdinalIgnoreCase);
        public List<JObject> Anims = new List<JObject>();
    }

    /// <summary>
    /// Pack 0 lives on the top level, so these include the pack fields next to the project-wide
    /// ones.
    /// </summary>
    static readonly string[] TopFields = "runtimeFormat animePackName cellmaps model animations packs settings runtimeScale runtimeViewport conversionAudit meta".Split(' ');
    /// <summary>
    /// Format 1's single-texture fields; their presence gives a specific RF103 instead of a generic
    /// unknown-field error.
    /// </summary>
    static readonly string[] LegacyTop = "pixelSize cells cellmapName imagePath textureFile".Split(' ');
    static readonly string[] CellmapFields = "cellmapName pixelSize texture textureFile textureAddress overrideTexSettings wrapMode filterMode imagePath cells meta".Split(' ');
    static readonly string[] CellFields = "name pos size pivot mesh meta".Split(' ');
    static readonly string[] MeshFields = "points triangles".Split(' ');
    static readonly string[] PackFields = "animePackName model animations meta".Split(' ');
    static readonly string[] ModelFields = "parts".Split(' ');
    static readonly string[] PartFields = "name parent type blend inherit refAnimePack refAnime meta".Split(' ');
    static readonly string[] AnimFields = "name isSetup sortMode fps frameCount canvas pivot parts meta".Split(' ');
    /// <summary>
    /// The first six are the usable fields named in the RF409 message; the last four are reserved
    /// and must be absent or false.
    /// </summary>
    static readonly string[] InstanceFields = "startLabel startOffset endLabel endOffset speed loopNum infinity reverse pingpong independent".Split(' ');
    static readonly string[] FloatIp = "None Linear Acceleration Deceleration Bezier".Split(' ');
    /// <summary>
    /// For each attribute, the part types that may key it and the interpolations its keys may use.
    /// For example, Alpha cannot be keyed on an Instance part, and Deform only on Mesh parts and
    /// never with Bezier.
    /// </summary>
    static readonly Dictionary<string, (string[] universe, string[] ip)> Attributes =
        new Dictionary<string, (string[], string[])>
        {
            ["Cell"] = (new[] { "Normal", "Mesh" }, new[] { "None" }),
            ["Posx"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Posy"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Posz"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Rotx"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Roty"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Rotz"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Sclx"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Scly"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, FloatIp),
            ["Alpha"] = (new[] { "Null", "Normal", "Mesh" }, FloatIp),
            ["Hide"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, new[] { "None" }),
            ["Prio"] = (new[] { "Null", "Normal", "Mesh", "Instance" }, new[] { "None" }),
            ["Uvtx"] = (new[] { "Normal", "Mesh" }, FloatIp),
            ["Uvty"] = (new[] { "Normal", "Mesh" }, FloatIp),
            ["Uvrz"] = (new[] { "Normal", "Mesh" }, FloatIp),
            ["Uvsx"] = (new[] { "Normal", "Mesh" }, FloatIp),
            ["Uvsy"] = (new[] { "Normal", "Mesh" }, FloatIp),
            ["Imgfliph"] = (new[] { "Normal", "Mesh" }, new[] { "None" }),
            ["Imgflipv"] = (new[] { "Normal", "Mesh" }, new[] { "None" }),
            ["PartsColor"] = (new[] { "Normal", "Mesh" }, new[] { "None", "Linear" }),
            ["Deform"] = (new[] { "Mesh" }, new[] { "None", "Linear", "Acceleration", "Deceleration" }),
            ["Instance"] = (new[] { "Instance" }, new[] { "None" }),
        };
    /// <summary>
    /// An interpolation must be in this set and also in its attribute's list, so a name such as
    /// EaseIn fails with RF404 for every attribute.
    /// </summary>
    static readonly HashSet<string> KnownIp =
        new HashSet<string>("None Linear Acceleration Deceleration Bezier Hermite EaseIn EaseOut EaseInOut".Split(' '));

    /// <summary>
    /// The pack-name set is passed by ref and compares names case-insensitively, so "FX" after "fx"
    /// is a duplicate. Each accepted name appends a PackInfo, which keeps the packs list in
    /// declaration order.
    /// </summary>
    static void RegisterName(JToken nameTok, JObject obj, string what, List<PackInfo> packs, ref HashSet<string> packNames)
    {
        if (!IsName(nameTok))
            throw Fail("RF306", what + " animePackName " + Show(nameTok) + " must match ^[A-Za-z0-9_-]{1,64}$");
        var name = nameTok.Value<string>();
        if (!packNames.Add(name))
            throw Fail("RF306", "duplicate pack name '" + name + "'");
        packs.Add(new PackInfo { Name = name, Obj = obj });
    }

    /// <summary>
    /// Expects a spec for which Format returned 2. A null fxtexPath skips the manifest
    /// cross-checks. The passes run in order because later ones rely on earlier results: the cell
    /// table, pack names and part tables must be complete before keys are checked.
    /// </summary>
    public static Summary Validate(JObject spec, string fxtexPath)
    {
        // Parts and Keys accumulate below; Packs is set only at the end.
        var result = new Summary { Format = 2 };
        // Binds maps for the cellmap loop; runtimeFormat 2 needs at least one cellmap.
        if (!(spec["cellmaps"] is JArray maps) || maps.Count == 0)
            throw Fail("RF103", "a runtimeFormat 2 spec needs a non-empty 'cellmaps' array");
        // Runs before Closed so that a leftover format 1 field gets the RF103 hint instead of
        // RF102 "unknown field".
        foreach (var legacy in LegacyTop)
            if (spec[legacy] != null)
                throw Fail("RF103", "runtimeFormat 2 has no top-level '" + legacy + "'; describe every texture in 'cellmaps'");
        // Every top-level field is now either known or rejected.
        Closed(spec, TopFields, "spec");
        var ss = spec["settings"];
        if (ss != null)
        {
            // Project-wide settings are optional and may hold only these two fields, each checked
            // against a fixed set of strings.
            Closed(ss, new[] { "wrapMode", "filterMode" }, "settings");
            var w = ss["wrapMode"];
            if (w != null && (w.Type != JTokenType.String || !new[] { "Clamp", "Repeat", "Mirror" }.Contains(w.Value<string>())))
                throw Fail("RF203", "settings wrapMode " + Show(w));
            var fm = ss["filterMode"];
            if (fm != null && (fm.Type != JTokenType.String || !new[] { "Nearest", "Linear" }.Contains(fm.Value<string>())))
                throw Fail("RF203", "settings filterMode " + Show(fm));
        }
        // Both fields are optional, but when present they must be objects; their contents are not
        // inspected.
        if (spec["conversionAudit"] is JToken ca && !(ca is JObject))
            throw Fail("RF102", "conversionAudit must be an object");
        if (spec["meta"] is JToken mt && !(mt is JObject))
            throw Fail("RF102", "meta must be an object");

        // --- manifest of the real texture pages (optional, but the declarations must be
        // honest about the pixels: package, pixelSize and the suffix address agree).
        var manifest = fxtexPath == null ? null : LoadFxtex(fxtexPath);

        // --- cellmaps
        var usedCellmaps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Shared by all cellmaps and case-insensitive, so a cell name can appear only once in the
        // whole project.
        var cellByName = new Dictionary<string, CellInfo>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < maps.Count; i++)
        {
            var m = maps[i];
            Closed(m, CellmapFields, $"cellmap {i}");
            // The cast is safe because Closed threw for anything that is not an object.
            var cm = (JObject)m;
            if (!IsName(cm["cellmapName"]))
                throw Fail("RF104", $"cellmap {i} name {Show(cm["cellmapName"])} must match ^[A-Za-z0-9_-]{{1,64}}$");
            var cmName = cm.Value<string>("cellmapName");
            var cmWhere = "cellmap '" + cmName + "'";
            var sharedTexture = cm["texture"] != null;
            var localFile = cm["textureFile"] != null;
            // Having both fields or neither fails, so each cellmap has exactly one texture source.
            if (sharedTexture == localFile)
                throw Fail("RF200", cmWhere + " needs exactly one of 'texture' (shared package) and 'textureFile' (local page)");
            string shared = null;
            char suffix = ' ';
            if (sharedTexture)
            {
                if (cm["texture"].Type != JTokenType.String || !TextureRx.IsMatch(cm.Value<string>("texture")))
                    throw Fail("RF201", cmWhere + " texture " + Show(cm["texture"]) +
                        " must be /Game/Chara/effect/fxtex/T_FX_<hash16>_<C|W|M>");
                shared = cm.Value<string>("texture");
                // One of C, W or M, as guaranteed by TextureRx.
                suffix = shared[shared.Length - 1];
            }
            var taJ = cm["textureAddress"];
            // A non-string textureAddress becomes null and fails the next check; local-file
            // cellmaps need one too.
            var ta = taJ != null && taJ.Type == JTokenType.String ? taJ.Value<string>() : null;
            if (ta != "Clamp" && ta != "Wrap" && ta != "Mirror")
                throw Fail("RF202", cmWhere + " textureAddress " + Show(taJ) + " must be Clamp, Wrap or Mirror");
            // The address's first letter must equal the package suffix. For example, T_FX_..._W
            // passes with Wrap, while the same package with Clamp fails.
            if (sharedTexture && ta[0] != suffix)
                throw Fail("RF202", $"{cmWhere} textureAddress {ta} differs from its package's '_{suffix}' suffix");
            var ot = cm["overrideTexSettings"];
            if (ot == null || ot.Type != JTokenType.Boolean || !ot.Value<bool>())
                throw Fail("RF203", cmWhere + " overrideTexSettings must be true");
            // Maps the address to the wrap mode spelling: Clamp to Clamp, Wrap to Repeat, Mirror
            // to Mirror.
            var expectedWrap = ta == "Clamp" ? "Clamp" : (ta == "Wrap" ? "Repeat" : "Mirror");
            var wJ = cm["wrapMode"];
            if (wJ == null || wJ.Type != JTokenType.String || cm.Value<string>("wrapMode") != expectedWrap)
                throw Fail("RF203", $"{cmWhere} wrapMode {Show(cm["wrapMode"])} must be {expectedWrap} for textureAddress {ta}");
            var fJ = cm["filterMode"];
            if (fJ == null || fJ.Type != JTokenType.String || cm.Value<string>("filterMode") != "Linear")
                throw Fail("RF203", cmWhere + " filterMode " + Show(cm["filterMode"]) + " must be Linear");
            var ps = cm["pixelSize"] as JArray;
            // Both sides must be JSON integers from 1 to 8192; a float such as 256.0 is rejected.
            if (ps == null || ps.Count != 2 || !IsInt(ps[0]) || !IsInt(ps[1]) ||
                ps[0].Value<long>() < 1 || ps[1].Value<long>() < 1 ||
                ps[0].Value<long>() > 8192 || ps[1].Value<long>() > 8192)
                throw Fail("RF204", cmWhere + " pixelSize " + Show(cm["pixelSize"]) + " must be two integers 1..8192");
            // Value<int> cannot overflow here because the range was checked above.
            var pw = ps[0].Value<int>();
            var ph = ps[1].Value<int>();
            // Only shared packages are cross-checked; local .bgra pages have no manifest entry to
            // compare with.
            if (manifest != null && shared != null)
            {
                if (!manifest.TryGetValue(shared, out var real))
                    throw Fail("RF204", cmWhere + " texture " + shared + " is not in the fxtex manifest");
                // Size and address must both match the manifest exactly, and the address
                // comparison is case-sensitive.
                if (real.w != pw || real.h != ph || real.address != ta)
                    throw Fail("RF204", $"{cmWhere} pixelSize {pw}x{ph} / {ta} differs from the manifest's {real.w}x{real.h} / {real.address}");
            }
            if (localFile)
            {
                // A non-string file becomes "", which fails the length test.
                var f = cm["textureFile"].Type == JTokenType.String ? cm.Value<string>("textureFile") : "";
                // "fx.bgra" passes. "dir/fx.bgra" and "a\\b.bgra" fail as paths, and ".bgra" alone
                // fails the length test. The extension is matched case-sensitively.
                if (f.Length == 0 || f != Path.GetFileName(f) || f.Contains('/') || f.Contains('\\') ||
                    !f.EndsWith(".bgra", StringComparison.Ordinal) || f.Length <= ".bgra".Length)
                    throw Fail("RF205", cmWhere + " textureFile " + Show(cm["textureFile"]) + " must be a bare file name ending in .bgra");
            }

            // This runs after the per-map checks, so a malformed duplicate reports its own fault
            // first. The comparison is case-insensitive.
            if (!usedCellmaps.Add(cmName))
                throw Fail("RF206", "duplicate cellmap name '" + cmName + "'");
            if (cm["imagePath"] != null && cm["imagePath"].Type != JTokenType.String)
                throw Fail("RF102", cmWhere + " imagePath must be a string");
            // "?? throw" works because Fail returns the exception.
            var cells = cm["cells"] as JArray ?? throw Fail("RF102", cmWhere + " needs a 'cells' array");
            // The bounds check below applies only to Clamp pages; cells on Wrap or Mirror pages
            // may reach past the texture.
            var clamp = ta == "Clamp";
            foreach (var cj in cells)
            {
                Closed(cj, CellFields, cmWhere + " cell");
                var cObj = (JObject)cj;
                if (!IsName(cObj["name"]))
                    throw Fail("RF104", cmWhere + " cell name " + Show(cObj["name"]) + " must match ^[A-Za-z0-9_-]{1,64}$");
                var cn = cObj.Value<string>("name");
                var cWhere = cmWhere + " cell '" + cn + "'";
                // Cells are checked across all cellmaps seen so far, not only the current one.
                if (cellByName.ContainsKey(cn))
                    throw Fail("RF210", "duplicate cell name '" + cn + "' (cell names are project-wide and case-insensitive)");
                // The pivot is optional but, when present, must be a pair of finite numbers. Size
                // must be positive on both axes, while pos may be any finite pair.
                if (!Vec2(cObj["pos"], out var px, out var py) || !Vec2(cObj["size"], out var sw, out var sh) ||
                    sw <= 0 || sh <= 0 || (cObj["pivot"] != null && !Vec2(cObj["pivot"], out var _, out var _)))
                    throw Fail("RF211", cWhere + ": pos, size and pivot must be two finite numbers and size > 0");
                // With pixelSize [256, 256], pos [200, 0] and size [64, 64] give 200 + 64 = 264 >
                // 256 and fail.
                if (clamp && (px < 0 || py < 0 || px + sw > pw || py + sh > ph))
                    throw Fail("RF212", cWhere + ": outside [0, pixelSize] on a Clamp axis");
                var cell = new CellInfo { Map = cmName, MapIndex = i };
                var mj = cObj["mesh"];
                if (mj != null)
                {
                    Closed(mj, MeshFields, cWhere + " mesh");
                    // When Packed returns a table, the points or triangles are read through its
                    // Rows and Value; otherwise the plain JSON arrays are used.
                    var points = SpecJson.Packed(mj["points"]);
                    var tris = SpecJson.Packed(mj["triangles"]);
                    // The point count comes from whichever form is present and decides the valid
                    // triangle index range.
                    var pointCount = points != null ? points.Rows :
                        (mj["points"] is JArray pl ? pl.Count : 0);
                    // Both forms need 3 to 65,535 points, and in the plain form every point must
                    // be a finite [x, y] pair.
                    if (points != null
                        ? pointCount < 3 || pointCount > 65535
                        : !(mj["points"] is JArray ptsA) || ptsA.Count < 3 || ptsA.Count > 65535
                            || ptsA.Any(q => !Vec2(q, out var _, out var _)))
                        throw Fail("RF220", cWhere + ": mesh needs 3..65,535 finite [x, y] points");
                    // Only the plain form is checked for a missing or empty triangle list here.
                    if (tris == null)
                    {
                        var triA = mj["triangles"] as JArray;
                        if (triA == null || triA.Count == 0)
                            throw Fail("RF220", cWhere + ": mesh needs at least one triangle");
                    }
                    // The loop bound comes from the packed row count or the plain array length,
                    // matching the form read inside.
                    for (var t = 0; t < (tris != null ? tris.Rows : ((JArray)mj["triangles"]).Count); t++)
                    {
                        long[] corners;
                        // Packed triangles supply their three corner values directly; plain
                        // triangles must be arrays of three JSON integers.
                        if (tris != null)
                            corners = new[] { (long)tris.Value(t, 0), (long)tris.Value(t, 1), (long)tris.Value(t, 2) };
                        else
                        {
                            var tri = ((JArray)mj["triangles"])[t] as JArray;
                            if (tri == null || tri.Count != 3 || tri.Any(v => !IsInt(v)))
                                throw Fail("RF220", cWhere + ": triangle " + Show(((JArray)mj["triangles"])[t]) + " must be three indices");
                            corners = tri.Select(v => v.Value<long>()).ToArray();
                        }
                        // Corners must be distinct and below pointCount. With 4 points, [0, 1, 4]
                        // fails on range and [0, 0, 2] fails on distinctness.
                        if (corners.Any(v => v < 0 || v >= pointCount) || corners.Distinct().Count() != 3)
                            throw Fail("RF220", $"{cWhere}: triangle {(tris != null ? tris.RowText(t) : Show(((JArray)mj["triangles"])[t]))} needs three distinct indices below {pointCount}");
                    }
                    // A mesh cell's pivot may be absent or [0, 0], and nothing else.
                    if (cObj["pivot"] != null && (!Vec2(cObj["pivot"], out var piX, out var piY) || piX != 0 || piY != 0))
                        throw Fail("RF221", cWhere + ": a mesh cell's pivot must be [0, 0]");
                    // Later passes read Mesh and Points to tie Mesh parts and Deform offsets to
                    // this cell.
                    cell.Mesh = true;
                    cell.Points = pointCount;
                }
                cellByName[cn] = cell;
            }
        }

        // --- packs
        var packsJ = spec["packs"];
        // When 'packs' is present, it must be an array whose entries are all objects.
        if (packsJ != null && (!(packsJ is JArray packsA) || packsA.Any(x => !(x is JObject))))
            throw Fail("RF306", "'packs' must be an array of pack objects");
        var packs = new List<PackInfo>();
        var packNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Pack 0 is the spec object itself, so its name, model and animations are the top-level
        // fields.
        RegisterName(spec["animePackName"], spec, "pack 0", packs, ref packNames);
        var packIndex = 1;
        // The Cast cannot fail because the check above rejected non-object entries.
        foreach (var extra in ((spec["packs"] as JArray) ?? new JArray()).Cast<JObject>())
            RegisterName(extra["animePackName"], extra, "pack " + packIndex++, packs, ref packNames);
        // Built before any pack is validated, so an Instance part can reference a pack declared
        // after its own. The data is read from raw JSON: a missing name becomes "", and isSetup
        // counts only when it is boolean true.
        var byPackName = packs.ToDictionary(p => p.Name, p => (p.Obj["animations"] as JArray ?? new JArray()).OfType<JObject>().Select(a => (name: a.Value<string>("name") ?? "", isSetup: a["isSetup"]?.Type == JTokenType.Boolean && a.Value<bool>("isSetup"))).ToList(), StringComparer.OrdinalIgnoreCase);
        // Records which packs contain Instance parts, so references into such packs can be
        // refused.
        var hasInstancePart = packs.ToDictionary(p => p.Name, p => ((p.Obj["model"] as JObject)?["parts"] as JArray ?? new JArray()).OfType<JObject>().Any(q => q.Value<string>("type") == "Instance"), StringComparer.OrdinalIgnoreCase);

        foreach (var pack in packs)
        {
            var where = "pack '" + pack.Name + "'";
            // Pack 0 was already closed against TopFields.
            if (pack != packs[0])
                Closed(pack.Obj, PackFields, where);
            // Closed throws for a missing or non-object model, so the indexing on the next line is
            // safe.
            Closed(pack.Obj["model"], ModelFields, where + " model");
            var parts = pack.Obj["model"]["parts"] as JArray;
            if (parts == null || parts.Count == 0)
                throw Fail("RF300", where + " has an empty part list");
            // All parts are shape- and name-checked first, so the loops below can read
            // p.Value<string>("name") as a valid name.
            foreach (var pj in parts)
            {
                Closed(pj, PartFields, where + " part");
                if (!IsName(pj["name"]))
                    throw Fail("RF104", where + " part name " + Show(pj["name"]) + " must match ^[A-Za-z0-9_-]{1,64}$");
            }
            for (var i = 0; i < parts.Count; i++)
            {
                var p = (JObject)parts[i];
                var name = p.Value<string>("name");
                // A part is a root only when parent is the integer -1.
                var rootParent = p["parent"] is JToken pp && IsInt(pp) && pp.Value<long>() == -1;
                // Exactly one root is allowed: part 0 must be a Null with inherit Self.
                if (i == 0)
                {
                    if (!rootParent || p.Value<string>("type") != "Null" || p.Value<string>("inherit") != "Self")
                        throw Fail("RF300", where + " part 0 '" + name + "' must be a Null with parent -1 and inherit Self");
                }
                else if (rootParent)
                    throw Fail("RF300", where + " part '" + name + "': only part 0 has parent -1");
            }
            // The size limit is checked after the root rules, so a huge pack with a bad root
            // reports RF300.
            if (parts.Count > MaxPartsPerPack)
                throw Fail("RF500", $"{where} has {parts.Count} parts (more than {MaxPartsPerPack:N0})");
            for (var i = 0; i < parts.Count; i++)
            {
                var p = (JObject)parts[i];
                var name = p.Value<string>("name");
                var pWhere = where + " part '" + name + "'";
                if (i > 0)
                {
                    var pa = p["parent"];
                    // The parent must be an earlier index, which makes the hierarchy a tree with
                    // parents listed before children. For example, part 3 may only name parent 0,
                    // 1 or 2.
                    if (pa == null || !IsInt(pa) || pa.Value<long>() < 0 || pa.Value<long>() >= i)
                        throw Fail("RF301", pWhere + ": parent " + Show(p["parent"]) + " must be an earlier part");
                }
                if (pack.ByName.ContainsKey(name))
                    throw Fail("RF302", where + ": duplicate part name '" + name + "'");
                // A non-string type, blend or inherit becomes "", which then fails the checks that
                // follow.
                var type = p["type"] is JToken tt && tt.Type == JTokenType.String ? p.Value<string>("type") : "";
                var blend = p["blend"] is JToken bb && bb.Type == JTokenType.String ? p.Value<string>("blend") : "";
                var inherit = p["inherit"] is JToken ih && ih.Type == JTokenType.String ? p.Value<string>("inherit") : "";
                if (!new[] { "Null", "Normal", "Mesh", "Instance" }.Contains(type))
                    throw Fail("RF303", pWhere + ": type " + Show(p["type"]) + " must be Null, Normal, Mesh or Instance");
                if (blend != "Mix" && blend != "Add")
                    throw Fail("RF303", pWhere + ": blend " + Show(p["blend"]) + " must be Mix or Add");
                // Null and Instance parts draw nothing themselves, and here their blend must be
                // Mix.
                if ((type == "Null" || type == "Instance") && blend != "Mix")
                    throw Fail("RF303", pWhere + ": a " + type + " part's blend must be Mix");
                // Every part after part 0 must inherit from its parent.
                if (i > 0 && inherit != "Parent")
                    throw Fail("RF303", pWhere + ": inherit " + Show(p["inherit"]) + " must be Parent");
                var info = new PartInfo { Name = name, Type = type, Blend = blend };
                if (type == "Instance")
                {
                    if (!IsName(p["refAnimePack"]) || !IsName(p["refAnime"]))
                        throw Fail("RF304", pWhere + ": an Instance part needs refAnimePack and refAnime");
                    var refPack = p.Value<string>("refAnimePack");
                    var refAnime = p.Value<string>("refAnime");
                    // A pack may not reference itself; the comparison ignores case.
                    if (string.Equals(refPack, pack.Name, StringComparison.OrdinalIgnoreCase))
                        throw Fail("RF304", pWhere + ": refAnimePack names its own pack");
                    if (!byPackName.TryGetValue(refPack, out var animations))
                        throw Fail("RF304", pWhere + ": refAnimePack '" + refPack + "' is not a pack of this spec");
                    // Matches by name ignoring case, and refuses the reference if no animation
                    // matches or any match is the Setup animation.
                    var match = animations.Where(a => string.Equals(a.name, refAnime, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (match.Count == 0 || match.Any(a => a.isSetup))
                        throw Fail("RF304", $"{pWhere}: refAnime '{refAnime}' is not an action animation of pack '{refPack}'");
                    // A referenced pack may not itself contain Instance parts, which limits
                    // nesting to one level.
                    if (hasInstancePart[refPack])
                        throw Fail("RF304", pWhere + ": the referenced pack '" + refPack + "' has Instance parts");
                    info.RefPack = refPack;
                    info.RefAnime = refAnime;
                }
                else if (p["refAnimePack"] != null || p["refAnime"] != null)
                    throw Fail("RF305", pWhere + ": refAnimePack/refAnime are for Instance parts only");
                // Registered only after all checks pass, so ByName holds only valid parts.
                pack.Parts.Add(info);
                pack.ByName[name] = info;
            }
            result.PartsPerPack.Add(parts.Count);
            result.Parts += parts.Count;

            // Pack 0's animations come from the top level, and extra packs' from their own
            // objects.
            var anims = pack.Obj["animations"] as JArray ?? throw Fail("RF307", where + " needs an 'animations' array");
            // A non-boolean isSetup counts as an action here; the per-animation check below
            // rejects it with RF309.
            var setups = anims.OfType<JObject>().Where(a => a["isSetup"]?.Type == JTokenType.Boolean && a.Value<bool>("isSetup")).ToList();
            var actions = anims.OfType<JObject>().Where(a => a["isSetup"]?.Type != JTokenType.Boolean || !a.Value<bool>("isSetup")).ToList();
            // There must be exactly one Setup animation, its frameCount must be the integer 1, and
            // at least one action animation must exist.
            if (setups.Count != 1 || !IsInt(setups[0]["frameCount"]) || setups[0].Value<long>("frameCount") != 1 || actions.Count == 0)
                throw Fail("RF307", where + " needs exactly one Setup animation with frameCount 1 and at least one action animation");
            // Only pack 0 needs an action named exactly "effect"; the comparison is
            // case-sensitive.
            if (pack == packs[0] && !actions.Any(a => a["name"]?.Type == JTokenType.String && a.Value<string>("name") == "effect"))
                throw Fail("RF307", where + " needs an action animation named 'effect'");
            // Duplicate names are caught case-insensitively before per-animation checks;
            // non-string names are skipped here and rejected by the IsName check below.
            var pnames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in anims)
                if (a["name"]?.Type == JTokenType.String && !pnames.Add(a.Value<string>("name")))
                    throw Fail("RF308", where + ": duplicate animation name '" + a.Value<string>("name") + "'");
            foreach (var aj in anims)
            {
                Closed(aj, AnimFields, where + " animation");
                var anim = (JObject)aj;
                if (!IsName(anim["name"]))
                    throw Fail("RF104", where + " animation name " + Show(anim["name"]) + " must match ^[A-Za-z0-9_-]{1,64}$");
                var aWhere = where + " animation '" + anim.Value<string>("name") + "'";
                if (anim["isSetup"]?.Type != JTokenType.Boolean)
                    throw Fail("RF309", aWhere + ": isSetup must be a boolean");
                if (anim["sortMode"]?.Type != JTokenType.String || anim.Value<string>("sortMode") != "Priority")
                    throw Fail("RF309", aWhere + ": sortMode must be Priority");
                // Every animation, Setup included, must run at exactly 60 fps.
                if (!IsInt(anim["fps"]) || anim.Value<long>("fps") != 60)
                    throw Fail("RF309", aWhere + ": fps must be 60");
                // frameCount sets the valid key time range of 0 to frameCount - 1 in the timeline
                // pass.
                if (!IsInt(anim["frameCount"]) || anim.Value<long>("frameCount") < 1 || anim.Value<long>("frameCount") > 100000)
                    throw Fail("RF309", aWhere + ": frameCount must be 1..100,000");
                if (!Vec2(anim["canvas"], out var cw, out var ch) || cw < 0 || ch < 0)
                    throw Fail("RF309", aWhere + ": canvas must be two finite numbers >= 0");
                if (!Vec2(anim["pivot"], out var piX, out var piY) || piX != 0 || piY != 0)
                    throw Fail("RF309", aWhere + ": pivot must be [0, 0]");
                if (!(anim["parts"] is JObject ap))
                    throw Fail("RF309", aWhere + ": parts must be an object");
                // Every part keyed by an animation must exist in its pack's model; ByName makes
                // this case-insensitive.
                foreach (var prop in ap.Properties())
                    if (!pack.ByName.ContainsKey(prop.Name))
                        throw Fail("RF310", aWhere + " keys part '" + prop.Name + "', which the pack's model does not have");
                // Only animations that passed are collected, and the timeline passes iterate this
                // list.
                pack.Anims.Add(anim);
            }
        }

        // --- timeline contents
        foreach (var pack in packs)
        {
            // The timeline pass runs only after every pack's model and animations passed, since
            // Instance keys and Cell keys read other packs and the project-wide cell table.
            var aWhere = "pack '" + pack.Name + "'";
            // Exactly one Setup exists per pack, as enforced by RF307.
            var setup = pack.Anims.First(a => a.Value<bool>("isSetup"));
            // the setup cell of a mesh part fixes its mesh
            var meshCell = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each Mesh part's first Setup Cell key fixes its mesh cell; later Cell keys and
            // Deform offsets are checked against it.
            foreach (var mesh in pack.Parts.Where(q => q.Type == "Mesh"))
            {
                var frame = (setup["parts"]?[mesh.Name] as JObject)?["Cell"] as JArray;
                var key = (frame?.FirstOrDefault()) as JArray;
                // The key must be at least [t, "name"]; its time and shape are checked again when
                // the Setup track is walked below.
                if (key == null || key.Count < 2 || key[1].Type != JTokenType.String)
                    throw Fail("RF406", aWhere + " Mesh part '" + mesh.Name + "' has no Cell key in Setup");
                var setupCell = key[1].Value<string>();
                if (!cellByName.TryGetValue(setupCell, out var c) || !c.Mesh)
                    throw Fail("RF406", $"{aWhere} Mesh part '{mesh.Name}' Setup Cell '{setupCell}' is not a mesh cell");
                meshCell[mesh.Name] = setupCell;
            }
            foreach (var anim in pack.Anims)
            {
                var aname = aWhere + " animation '" + anim.Value<string>("name") + "'";
                var isSetup = anim.Value<bool>("isSetup");
                var frameCount = anim.Value<long>("frameCount");
                // The cast is safe because 'parts' was confirmed to be an object in the animation
                // pass.
                foreach (var part in ((JObject)anim["parts"]).Properties())
                {
                    // The lookup cannot miss, because RF310 rejected unknown part names.
                    var pi = pack.ByName[part.Name];
                    var pWhere = aname + " part '" + part.Name + "'";
                    if (!(part.Value is JObject attrsObj))
                        throw Fail("RF401", pWhere + ": keys must be an object of attribute tracks");
                    (string tgt, string blend)? sharedColour = null;     // one PartsColor target and blendType per part
                    foreach (var attr in attrsObj.Properties())
                    {
                        var name = attr.Name;
                        var aw = pWhere + " " + name;
                        // An unknown attribute, or one not allowed for the part's type, fails
                        // here; for example, Alpha on an Instance part.
                        if (!Attributes.TryGetValue(name, out var allowed) || !allowed.universe.Contains(pi.Type))
                            throw Fail("RF400", aw + ": attribute not allowed on a " + pi.Type + " part in runtimeFormat 2");
                        if (!(attr.Value is JArray keys) || keys.Count == 0)
                            throw Fail("RF401", aw + ": a track must be a non-empty list of keys");
                        // Starting at -1 lets the first key sit at frame 0 while requiring each
                        // later key to be strictly later.
                        long last = -1;
                        for (var k = 0; k < keys.Count; k++)
                        {
                            var key = keys[k];
                            var kw = aw + " key " + Show(key);
                            // A key holds two to four elements and its time must be a JSON
                            // integer.
                            if (!(key is JArray ka) || ka.Count < 2 || ka.Count > 4 || !IsInt(ka[0]))
                                throw Fail("RF401", kw + ": a key is [t, v], [t, v, ip] or [t, v, \"Bezier\", [4]]");
                            string ip = "None";
                            if (ka.Count >= 3)
                            {
                                if (ka[2].Type != JTokenType.String)
                                    throw Fail("RF401", kw + ": the interpolation must be a string");
                                ip = ka[2].Value<string>();
                                // Bezier needs exactly four elements with an array fourth; any
                                // other interpolation needs exactly three. [0, 1, "Bezier"] fails,
                                // and so does [0, 1, "Linear", []].
                                if (ip == "Bezier" ? !(ka.Count == 4 && ka[3] is JArray) : ka.Count != 3)
                                    throw Fail("RF401", kw + ": a key is [t, v], [t, v, ip] or [t, v, \"Bezier\", [4]]");
                            }
                            var t = ka[0].Value<long>();
                            // With frameCount 30, times 0, 10, 29 pass, while 30 or a repeated 10
                            // fail. In Setup every key must be at 0, so each Setup track holds one
                            // key.
                            if (t <= last || t < 0 || t >= frameCount || (isSetup && t != 0))
                                throw Fail("RF402", kw + ": key times must increase strictly within 0.." + (frameCount - 1) + (isSetup ? " and be 0 in Setup" : ""));
                            last = t;
                            var v = ka[1];
                            if (name == "Cell" && !(v.Type == JTokenType.String))
                                throw Fail("RF403", kw + ": a Cell value is a cell name");
                            // The scalar attributes need finite numbers. Cell, PartsColor, Deform
                            // and Instance are validated by their own blocks.
                            if (name != "Cell" && name != "PartsColor" && name != "Deform" && name != "Instance")
                            {
                                if (!IsNum(v))
                                    throw Fail("RF403", kw + ": the value must be a finite number");
                                var d = v.Value<double>();
                                // Alpha is a fraction from 0 to 1.
                                if (name == "Alpha" && (d < 0 || d > 1))
                                    throw Fail("RF403", kw + ": Alpha must be 0..1");
                                // These flags accept only 0 or 1; 1.0 parsed as a float also
                                // passes.
                                if ((name == "Hide" || name == "Imgfliph" || name == "Imgflipv") && d != 0 && d != 1)
                                    throw Fail("RF403", kw + ": " + name + " must be 0 or 1");
                                // Prio may be written 2 or 2.0, but not 2.5.
                                if (name == "Prio" && !IsIntegral(v))
                                    throw Fail("RF403", kw + ": Prio must be an integer");
                            }
                            // Interpolation must be known and allowed for this attribute. Without
                            // a third element the interpolation is "None", which every attribute
                            // accepts.
                            if (!KnownIp.Contains(ip) || !allowed.ip.Contains(ip))
                                throw Fail("RF404", $"{kw}: interpolation {ip} is not allowed for {name}");
                            if (ip == "Bezier")
                            {
                                // The cast is safe because the shape check above required an array
                                // here for Bezier.
                                var e = (JArray)ka[3];
                                if (e.Count != 4 || e.Any(q => !IsNum(q)))
                                    throw Fail("RF405", kw + ": Bezier handles must be four finite numbers");
                                // each side bends only within its own segment, so control x stays inside it
                                if (k + 1 < keys.Count && keys[k + 1] is JArray nk && nk.Count >= 2 && IsInt(nk[0]))
                                {
                                    // seg is the gap to the next key. With keys at 10 and 25, seg
                                    // is 15, so startTime must lie in 0..15 and endTime in -15..0.
                                    // On the last key only the count and finiteness of the handles
                                    // are checked.
                                    var seg = nk[0].Value<long>() - t;
                                    var cx1 = e[0].Value<double>();
                                    var cx2 = e[2].Value<double>();
                                    if (cx1 < 0 || cx1 > seg || cx2 < -seg || cx2 > 0)
                                        throw Fail("RF405", $"{kw}: handles need 0 <= startTime <= {seg} and -{seg} <= endTime <= 0");
                                }
                            }
                            // Cell values must name a cell somewhere in the project, matched
                            // case-insensitively.
                            if (name == "Cell")
                            {
                                var cell = v.Value<string>();
                                if (!cellByName.TryGetValue(cell, out var c))
                                    throw Fail("RF406", kw + ": unknown cell '" + cell + "'");
                                // Normal parts draw plain cells only.
                                if (pi.Type == "Normal" && c.Mesh)
                                    throw Fail("RF406", kw + ": a Normal part cannot draw the mesh cell '" + cell + "'");
                                // A Mesh part may only repeat the mesh cell fixed by its Setup
                                // key; the name comparison ignores case.
                                if (pi.Type == "Mesh" && (!c.Mesh || !meshCell.TryGetValue(pi.Name, out var fixedCell) ||
                                    !string.Equals(fixedCell, cell, StringComparison.OrdinalIgnoreCase)))
                                    throw Fail("RF406", kw + ": a Mesh part keeps its Setup mesh cell");
                            }
                            if (name == "PartsColor")
                            {
                                // One part's PartsColor keys in one animation share the SS6 target and blendType.
                                var colour = PartsColor(v, pi, kw);
                                // The first PartsColor key sets the shared pair, and each later
                                // key must match it.
                                if (sharedColour != null && (sharedColour.Value.tgt != colour.target || sharedColour.Value.blend != colour.blendType))
                                    throw Fail("RF407", kw + ": all PartsColor keys of one part in one animation share target and blendType");
                                sharedColour = colour;
                            }
                            if (name == "Deform")
                            {
                                // For a Mesh part this is the point count of its Setup mesh cell;
                                // Deform is allowed only on Mesh parts, each of which has an entry
                                // by now.
                                var points = meshCell.TryGetValue(pi.Name, out var mc) ? cellByName[mc].Points : -1;
                                // The value must be an object holding only 'offsets', with one
                                // finite pair per mesh point. A 4-point mesh needs exactly 4
                                // offsets.
                                if (!(v is JObject deform) || deform.Properties().Any(q => q.Name != "offsets") ||
                                    (SpecJson.Packed(deform["offsets"]) is PackedNumbers packedOffsets
                                        ? packedOffsets.Rows != points
                                        : !(deform["offsets"] is JArray oo) || oo.Count != points || oo.Any(o => !Vec2(o, out var _, out var _))))
                                    throw Fail("RF408", $"{kw}: Deform needs {{\"offsets\": [...]}} with one finite [dx, dy] per point of its mesh cell ({points})");
                            }
                            // Instance reads the referenced animation's frameCount to check that
                            // the playback range is not empty.
                            if (name == "Instance")
                                Instance(v, pi, kw, packs);
                            // Counted only after every check on the key has passed.
                            result.Keys++;
                        }
                    }
                }
            }
        }
        // Every part carries a Hide key in Setup, and every part an action animation keys
        // starts its Hide track at frame 0.
        foreach (var pack in packs)
        {
            // This final pass runs only after every key in every pack was accepted, so tracks can
            // be indexed without further shape checks.
            var aWhere = "pack '" + pack.Name + "'";
            var setup = pack.Anims.First(a => a.Value<bool>("isSetup"));
            foreach (var part in pack.Parts)
            {
                // Every model part needs a non-empty Setup Hide track, even parts no action
                // animation keys.
                var track = (((setup["parts"]?[part.Name]) as JObject)?["Hide"]) as JArray;
                if (track == null || track.Count == 0)
                    throw Fail("RF410", aWhere + " part '" + part.Name + "' has no Hide key in Setup");
                // An Add part needs its neutral Whole Mul PartsColor key in Setup so that its
                // effect material stays AddMul.
                if ((part.Type == "Normal" || part.Type == "Mesh") && part.Blend == "Add" &&
                    !(((setup["parts"]?[part.Name]) as JObject)?["PartsColor"] is JArray))
                    throw Fail("RF411", aWhere + " Add part '" + part.Name + "' needs a PartsColor key in Setup (the neutral Whole Mul white key) so that CALVAVIO keeps its AddMul material");
            }
            // Only action animations are checked here; Setup was covered above.
            foreach (var anim in pack.Anims.Where(a => !a.Value<bool>("isSetup")))
            {
                var animWhere = aWhere + " animation '" + anim.Value<string>("name") + "'";
                // Only parts this animation keys are checked; unkeyed parts have no requirement
                // here.
                foreach (var part in ((JObject)anim["parts"]).Properties())
                {
                    var track = (part.Value["Hide"]) as JArray;
                    // The first Hide key must be at frame 0.
                    if (track == null || (track[0] as JArray) == null || track[0][0].Value<long>() != 0)
                        throw Fail("RF410", $"{animWhere} part '{part.Name}' is keyed but its Hide track is missing or starts after frame 0");
                }
                // An Instance part may not be shown before its first Instance key.  Without a
                // Hide track in this animation, it is shown from frame 0 when Setup shows it.
                foreach (var inst in pack.Parts.Where(q => q.Type == "Instance"))
                {
                    // Any of these lookups may be null when the animation does not key the part.
                    var instKeys = anim["parts"]?[inst.Name] as JObject;
                    var track = instKeys?["Hide"] as JArray;
                    var keyed = instKeys?["Instance"] as JArray;
                    // With no Instance key, long.MaxValue makes any shown frame count as too
                    // early.
                    var firstInstance = keyed is { Count: > 0 } ? keyed[0][0].Value<long>() : long.MaxValue;
                    // Shown frames are those whose Hide value is 0. Without a Hide track, Setup's
                    // single Hide key decides whether the part shows from frame 0. For example,
                    // Hide keys [[0, 1], [5, 0]] with the first Instance key at 5 pass, but a
                    // first Instance key at 6 fails.
                    var shownFrames = track == null
                        ? (setup["parts"]?[inst.Name]?["Hide"]?[0]?[1]?.Value<double>() == 0 ? new List<long> { 0 } : new List<long>())
                        : track.Where(k => k[1].Value<double>() == 0).Select(k => k[0].Value<long>()).ToList();
                    // The message depends on whether the part has no Instance key at all or has
                    // one that comes too late.
                    if (shownFrames.Any(t => t < firstInstance))
                        throw Fail("RF412", keyed == null || keyed.Count == 0
                            ? $"{animWhere} Instance part '{inst.Name}' is shown without an Instance key"
                            : $"{animWhere} Instance part '{inst.Name}' is shown before its first Instance key at {firstInstance}");
                }
            }
        }
        // Reached only when every pack passed every pass.
        result.Packs = packs.Count;
        return result;
    }

    /// A PartsColor value: Whole colours the whole part (rgba with alpha byte 255, rate 0..1);
    /// Vertex is a Normal part's four Mul corners.  Returns its target and blendType.
    static (string target, string blendType) PartsColor(JToken v, PartInfo part, string kw)
    {
        // Returns target and blendType so the caller can require all of one part's keys in one
        // animation to agree.
        if (!(v is JObject o))
            throw Fail("RF407", kw + ": PartsColor must be an object");
        // A non-string target or blendType becomes null and fails the checks that follow.
        var target = o["target"] is JToken tg && tg.Type == JTokenType.String ? o.Value<string>("target") : null;
        var blend = o["blendType"] is JToken bg && bg.Type == JTokenType.String ? o.Value<string>("blendType") : null;
        if (target != "Whole" && target != "Vertex")
            throw Fail("RF407", kw + ": PartsColor target must be Whole or Vertex");
        if (blend != "Mix" && blend != "Mul" && blend != "Add" && blend != "Sub")
            throw Fail("RF407", kw + ": PartsColor blendType must be Mix, Mul, Add or Sub");
        if (target == "Whole")
        {
            // A Whole value may carry only these four fields.
            if (o.Properties().Any(q => !new[] { "target", "blendType", "rgba", "rate" }.Contains(q.Name)))
                throw Fail("RF407", kw + ": a Whole PartsColor has target, blendType, rgba and rate only");
            // rate may be absent, since RateOk accepts null; rgba is required.
            if (!RgbaOk(o["rgba"]) || !RateOk(o["rate"]))
                throw Fail("RF407", kw + ": PartsColor rgba must be four integers 0..255 and rate 0..1");
            // The alpha byte stays 255, so transparency is keyed through the Alpha attribute
            // instead.
            if (o["rgba"][3].Value<long>() != 255)
                throw Fail("RF407", kw + ": a Whole PartsColor keeps rgba[3] = 255 (put alpha in Alpha)");
            // On a Mesh part, rate must be absent or exactly 1.
            if (part.Type == "Mesh" && o["rate"] != null && o.Value<double>("rate") != 1)
                throw Fail("RF407", kw + ": a Mesh part's PartsColor rate must be 1");
        }
        else
        {
            // A Vertex value carries only target, blendType and corners.
            if (o.Properties().Any(q => !new[] { "target", "blendType", "corners" }.Contains(q.Name)))
                throw Fail("RF407", kw + ": a Vertex PartsColor has target, blendType and corners only");
            // Vertex colour applies only to Normal parts, and only with Mul blending.
            if (part.Type != "Normal")
                throw Fail("RF407", kw + ": Vertex PartsColor is for Normal parts only");
            if (blend != "Mul")
                throw Fail("RF407", kw + ": Vertex PartsColor uses blendType Mul");
            // The message names the corner order LT, RT, LB, RB; each corner is validated the same
            // way below.
            var corners = o["corners"] as JArray ?? throw Fail("RF407", kw + ": Vertex PartsColor needs exactly 4 corners (LT, RT, LB, RB)");
            if (corners.Count != 4)
                throw Fail("RF407", kw + ": Vertex PartsColor needs exactly 4 corners (LT, RT, LB, RB)");
            foreach (var corner in corners)
            {
                // Each corner is an object holding rgba and an optional rate, with the same ranges
                // as a Whole colour.
                if (!(corner is JObject co) || co.Properties().Any(q => !new[] { "rgba", "rate" }.Contains(q.Name)) ||
                    !RgbaOk(co["rgba"]) || !RateOk(co["rate"]))
                    throw Fail("RF407", kw + ": each corner is {\"rgba\": [4 bytes], \"rate\": 0..1}");
            }
        }
        return (target, blend);
    }

    /// <summary>
    /// Requires exactly four JSON integers from 0 to 255; 255.0 parsed as a float fails.
    /// </summary>
    internal static bool RgbaOk(JToken t) => t is JArray a && a.Count == 4 &&
        a.All(c => IsInt(c) && c.Value<long>() >= 0 && c.Value<long>() <= 255);
    /// <summary>
    /// An absent rate passes; a present one must be a finite number from 0 to 1.
    /// </summary>
    internal static bool RateOk(JToken t) => t == null ||
        (IsNum(t) && t.Value<double>() >= 0 && t.Value<double>() <= 1);

    /// An Instance attribute value: {"startLabel": "_start"|"_end", "startOffset": int,
    /// "endLabel": "_start"|"_end", "endOffset": int, optional speed/loopNum}.  The range it
    /// plays of the referenced animation must not be empty.
    static void Instance(JToken v, PartInfo part, string kw, List<PackInfo> packs)
    {
        // Any field outside InstanceFields is rejected, though the message lists only the six
        // usable ones.
        if (!(v is JObject o) || o.Properties().Any(q => !InstanceFields.Contains(q.Name)))
            throw Fail("RF409", kw + ": an Instance value has " + string.Join(", ", InstanceFields.Take(6)) + " only");
        // Both labels are required, and each must be "_start" or "_end".
        foreach (var key in new[] { "startLabel", "endLabel" })
            if (o[key] == null || o[key].Type != JTokenType.String || o.Value<string>(key) != "_start" && o.Value<string>(key) != "_end")
                throw Fail("RF409", kw + ": " + key + " must be _start or _end");
        // Offsets are optional and must be whole numbers, so 3.0 is accepted.
        foreach (var key in new[] { "startOffset", "endOffset" })
            if (o[key] != null && !IsIntegral(o[key]))
                throw Fail("RF409", kw + ": " + key + " must be an integer");
        // speed is optional; when present it must be finite and positive.
        if (o["speed"] != null && (!IsNum(o["speed"]) || o.Value<double>("speed") <= 0))
            throw Fail("RF409", kw + ": speed must be finite and > 0");
        // loopNum is optional; when present it must be a whole number of at least 1.
        if (o["loopNum"] != null && (!IsIntegral(o["loopNum"]) || o.Value<double>("loopNum") < 1))
            throw Fail("RF409", kw + ": loopNum must be an integer >= 1");
        // These four flags must be absent or false.
        foreach (var key in new[] { "infinity", "reverse", "pingpong", "independent" })
            if (o[key] != null && (o[key].Type != JTokenType.Boolean || o.Value<bool>(key)))
                throw Fail("RF409", kw + ": " + key + " is reserved and must be absent or false");
        // the last frame of the referenced animation
        var target = packs.First(p => string.Equals(p.Name, part.RefPack, StringComparison.OrdinalIgnoreCase));
        // The part's reference was checked in the model pass, so First finds an animation; names
        // compare ignoring case.
        var anim = (target.Obj["animations"] as JArray).OfType<JObject>().First(a => string.Equals(a.Value<string>("name"), part.RefAnime, StringComparison.OrdinalIgnoreCase));
        // The index of the referenced animation's last frame.
        var last = anim.Value<long>("frameCount") - 1;
        // "_start" maps to frame 0 and "_end" to the last frame.
        long Label(string l) => l == "_start" ? 0 : last;
        // Offsets are converted through double and truncated to long. With frameCount 30, _start+5
        // to _end-10 gives 5..19 and passes, while _start+20 to _end-15 gives 20..14 and fails.
        // Only the order of the two ends is checked.
        var start = Label(o.Value<string>("startLabel")) + (long)(o["startOffset"]?.Value<double>() ?? 0);
        var end = Label(o.Value<string>("endLabel")) + (long)(o["endOffset"]?.Value<double>() ?? 0);
        if (end < start)
            throw Fail("RF409", $"{kw}: the playback range {start}..{end} of '{part.RefAnime}' is empty");
    }

    // ------------------------------------------------ CALVAVIO-side number grammar

    /// C-style integer parsing: leading white space and an optional sign, then digits up to the
    /// first non-digit; a value outside int range saturates, and no digits give 0.
    public static int Atoi(string s)
    {
        // Mirrors C atoi: skips leading white space and reads an optional sign.
        var i = 0;
        while (i < s.Length && char.IsWhiteSpace(s[i]))
            i++;
        var sign = 1;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            if (s[i] == '-')
                sign = -1;
            i++;
        }
        long v = 0;
        // Only ASCII 0-9 count, so other Unicode digits end the number.
        while (i < s.Length && char.IsAsciiDigit(s[i]))
        {
            v = v * 10 + (s[i] - '0');
            // Stops once the magnitude exceeds int.MaxValue, so the long never overflows however
            // many digits follow.
            if (v > (long)int.MaxValue)
                break;
            i++;
        }
        // "  -42abc" gives -42 and "abc" gives 0. "99999999999" clamps to int.MaxValue, and
        // "-2147483648" reaches 2147483648 and clamps exactly to int.MinValue.
        return (int)Math.Clamp(sign * v, int.MinValue, int.MaxValue);
    }

    /// C-style float parsing: the longest leading number, or 0 when there is none.
    public static float Atof(string s)
    {
        // Matches the longest leading decimal with an optional exponent. "3.5e2x" gives 350, ".5"
        // gives 0.5 and "5." gives 5. In "1e" the exponent needs digits, so only "1" is read.
        var m = Regex.Match(s, @"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
        // Trim drops the matched leading white space, and the invariant culture makes '.' the
        // decimal point whatever the machine's locale.
        return m.Success && double.TryParse(m.Value.Trim(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? (float)d : 0f;
    }

    /// The manifest's texture table: package name -> declared pixel size and address.
    static Dictionary<string, (int w, int h, string address)> LoadFxtex(string path)
    {
        // Reads and parses the whole file; read and JSON errors propagate to the caller.
        var text = JObject.Parse(File.ReadAllText(path));
        // The format tag must match exactly.
        if (text.Value<string>("format") != "calvavio-fxtex/1")
            throw new InvalidDataException(path + ": not an calvavio-fxtex/1 manifest");
        // Keys are case-sensitive, unlike cell and pack names, so a texture must match its
        // manifest entry letter for letter.
        var result = new Dictionary<string, (int, int, string)>(StringComparer.Ordinal);
        // A repeated package entry overwrites the earlier one, and a missing 'textures' array
        // yields an empty table.
        foreach (var t in (text["textures"] as JArray ?? new JArray()))
            result[t.Value<string>("package")] = (t.Value<int>("width"), t.Value<int>("height"), t.Value<string>("address"));
        return result;
    }
}
