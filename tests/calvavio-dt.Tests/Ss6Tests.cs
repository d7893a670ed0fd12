// check-ss6, make-ss6 and dump-ss6 on the Ss6Fixtures donor, and the spec rules they rest on.
#nullable enable
using Newtonsoft.Json.Linq;
using Xunit;

using static CalvavioDt.Tests.Cli;

namespace CalvavioDt.Tests;

/// <summary>
/// Exercises the check-ss6, make-ss6 and dump-ss6 commands against three inline specs. xUnit
/// creates a new instance for each test, so the constructor gives every test its own temp directory
/// holding a usmap and a donor project, and Dispose deletes it. A test passes a base spec and
/// path/value edits to Spec, which writes spec.json. It then runs a command through Run and asserts
/// on the exit code and the output text. Cooking tests also pass the written package to Dump and
/// read values back through Payload's JSONPath. Spec and Dump reuse fixed file names, so each call
/// overwrites the previous file.
/// </summary>
public class Ss6Tests : IDisposable
{
    /// <summary>
    /// These fragments have no braces and are spliced into the specs below. Map carries fields that
    /// only runtimeFormat 2 accepts; textureAddress is one of them, which is why the runtimeFormat
    /// 1 row expects RF101.
    /// </summary>
    const string Map = "cellmapName: 'fx', textureFile: 'fx.bgra', textureAddress: 'Clamp', overrideTexSettings: true, wrapMode: 'Clamp', filterMode: 'Linear', pixelSize: [64, 64]";
    /// <summary>
    /// Unlike the other fragments, Root is a whole part object with parent -1, so it is spliced
    /// directly as the first element of a parts array.
    /// </summary>
    const string Root = "{name: 'root', parent: -1, type: 'Null', blend: 'Mix', inherit: 'Self'}";
    const string Setup = "name: 'Setup', isSetup: true, sortMode: 'Priority', fps: 60, frameCount: 1, canvas: [64, 64], pivot: [0, 0]";
    /// <summary>
    /// Action has no name field, so each use writes "name: ..." first; the check rows expect RF307
    /// when the action is not named 'effect'.
    /// </summary>
    const string Action = "isSetup: false, sortMode: 'Priority', fps: 60, frameCount: 20, canvas: [64, 64], pivot: [0, 0]";

    /// Format 2: a quad cell and a mesh cell; a Mesh part with a Bezier Posx track and Deform keys (rows, then columns); 8 keys.
    const string Spec2 = "{runtimeFormat: 2, animePackName: 'fx', cellmaps: [{" + Map + ", cells: [{name: 'quad', pos: [0, 0], size: [32, 32]}, " +
        "{name: 'sheet', pos: [32, 0], size: [32, 32], mesh: {points: [[0, 0], [32, 0], [0, 32], [32, 32]], triangles: [[0, 1, 2], [1, 3, 2]]}}]}], " +
        "model: {parts: [" + Root + ", {name: 'cloth', parent: 0, type: 'Mesh', blend: 'Mix', inherit: 'Parent'}]}, animations: [" +
        "{" + Setup + ", parts: {root: {Hide: [[0, 0]]}, cloth: {Hide: [[0, 0]], Cell: [[0, 'sheet']]}}}, " +
        "{name: 'effect', " + Action + ", parts: {cloth: {Hide: [[0, 0]], Posx: [[0, 0, 'Bezier', [2, 0, -2, 5]], [10, 5]], " +
        "Deform: [[0, {offsets: [[0, 0], [1, 2], [0, 0], [0, 0]]}, 'Linear'], [10, {offsets: {columns: [[0, 0, 3, 0], [0, 0, 4, 0]]}}]]}}}]}";

    /// Format 1 (legacy top-level cellmap, no validation beyond Format): 2 parts, 4 keys.
    const string Spec1 = "{cellmapName: 'fx', pixelSize: [64, 64], cells: [{name: 'a', pos: [0, 0], size: [8, 8]}], " +
        "model: {parts: [{name: 'root'}, {name: 'a', parent: 0}]}, animations: [{name: 'effect', frameCount: 10, canvas: [64, 64], pivot: [0, 0], " +
        "parts: {a: {Posx: [[0, 1], [5, 2]], Cell: [[0, 'a']], PartsColor: [[0, {target: 'Whole', blendType: 'Mul', rgba: [255, 255, 255, 255]}]]}}}]}";

    /// Two packs: an Add part with Whole and Vertex PartsColor keys, an Instance part playing pack 'sub'; 5 parts, 16 keys.
    const string Packs = "{runtimeFormat: 2, animePackName: 'fx', cellmaps: [{" + Map + ", cells: [{name: 'quad', pos: [0, 0], size: [32, 32]}]}], " +
        "model: {parts: [" + Root + ", {name: 'glow', parent: 0, type: 'Normal', blend: 'Add', inherit: 'Parent'}, " +
        "{name: 'inst', parent: 0, type: 'Instance', blend: 'Mix', inherit: 'Parent', refAnimePack: 'sub', refAnime: 'loop'}]}, animations: [" +
        "{" + Setup + ", parts: {root: {Hide: [[0, 0]]}, glow: {Hide: [[0, 0]], Cell: [[0, 'quad']], " +
        "PartsColor: [[0, {target: 'Whole', blendType: 'Mul', rgba: [255, 255, 255, 255], rate: 1}]]}, inst: {Hide: [[0, 1]]}}}, " +
        "{name: 'effect', " + Action + ", parts: {glow: {Hide: [[0, 0]], PartsColor: [[0, {target: 'Vertex', blendType: 'Mul', corners: " +
        "[{rgba: [255, 0, 0, 255]}, {rgba: [0, 255, 0, 255]}, {rgba: [0, 0, 255, 255], rate: 0.5}, {rgba: [255, 255, 255, 255]}]}]]}, " +
        "inst: {Hide: [[0, 1], [5, 0]], Instance: [[5, {startLabel: '_start', endLabel: '_end', speed: 2}]]}}}], " +
        "packs: [{animePackName: 'sub', model: {parts: [" + Root + ", {name: 'dot', parent: 0, type: 'Normal', blend: 'Mix', inherit: 'Parent'}]}, " +
        "animations: [{" + Setup + ", parts: {root: {Hide: [[0, 0]]}, dot: {Hide: [[0, 0]], Cell: [[0, 'quad']]}}}, " +
        "{name: 'loop', " + Action + ", parts: {dot: {Hide: [[0, 0]], Posy: [[0, 0, 'Linear'], [9, 4]]}}}]}]}";

    /// <summary>
    /// The GUID suffix keeps parallel or repeated tests from sharing a directory.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "ss6-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// output is where make-ss6 writes the package; refusal tests assert that this file does not
    /// exist afterwards.
    /// </summary>
    readonly string usmap, donor, output;

    public Ss6Tests()
    {
        // The usmap has to exist first because Ss6Project is given its path to build the donor.
        usmap = Ss6Fixtures.Usmap(dir);
        donor = Ss6Fixtures.Ss6Project(dir, usmap);
        output = Path.Combine(dir, "out", "Fx.uasset");
    }

    /// <summary>
    /// The delete is recursive, so it removes spec.json, dump.json and the out folder together.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);


    /// Writes the spec with edits (path, JSON value; "-" removes; a missing last member is added); returns its path.
    string Spec(string json, params string?[] edits)
    {
        // Newtonsoft's parser accepts the unquoted member names and single-quoted strings used in
        // the consts, and it also accepts them in edit values.
        var spec = JObject.Parse(json);
        // Edits are read in pairs, and the loop stops while i + 1 < Length, so an unpaired last
        // element is ignored. A theory row that passes (null, null) skips the pair at the next
        // line, which leaves the base spec unchanged.
        for (int i = 0; i + 1 < edits.Length; i += 2)
        {
            if (edits[i] is not { } path) continue;
            // SelectToken returns null for a path that does not exist, and that null selects the
            // add branch below.
            var token = spec.SelectToken(path);
            // A "-" on an object member removes the enclosing JProperty, so the key disappears
            // along with its value; an array element is removed directly. If the path is missing,
            // token! throws. An existing token is replaced by the parsed value. Otherwise the text
            // before the last dot is used as the parent path and the text after it as the new
            // member name. For example, "animations[0].parts.root.Posx" adds Posx under root,
            // while "extra" has no dot and is added at the top level.
            if (edits[i + 1] == "-") (token!.Parent is JProperty p ? p : token).Remove();
            else if (token != null) token.Replace(JToken.Parse(edits[i + 1]!));
            else ((JObject)(path.Contains('.') ? spec.SelectToken(path[..path.LastIndexOf('.')])! : spec))[path[(path.LastIndexOf('.') + 1)..]] = JToken.Parse(edits[i + 1]!);
        }
        // spec.ToString() writes standard double-quoted JSON, so the command never sees the
        // lenient syntax.
        string file = Path.Combine(dir, "spec.json");
        File.WriteAllText(file, spec.ToString());
        return file;
    }

    (int Code, string Out, string Err) Make(string spec) =>
        Run("make-ss6", donor, spec, output, Ss6Fixtures.Ss6Package, "/Game/Effect/Fx", "Ss6Donor=Fx", "--usmap", usmap);

    JObject Dump(string package, int expectedCode = 0)
    {
        string json = Path.Combine(dir, "dump.json");
        // The command's stderr is passed as the assert message, so a failing exit code shows why.
        var (code, _, err) = Run("dump-ss6", package, json, "--usmap", usmap);
        Assert.True(code == expectedCode, err);
        // The file is parsed whatever expectedCode is, so callers expecting failure still rely on
        // the command having written dump.json.
        return JObject.Parse(File.ReadAllText(json));
    }

    /// The payload of key k of a part's attribute in animation a of pack 0.
    static JToken Payload(JObject dump, int a, string part, string tag, int k = 0) =>
        dump.SelectToken($"tree.AnimeList[0].AnimeList[{a}].PartAnimes[?(@.PartName == '{part}')].Attributes[?(@.Tag == '{tag}')].Key[{k}]")![4]!;

    /// <summary>
    /// A row whose expected text starts with "check-ss6" is a success and must exit 0; any other
    /// row must exit 1. Spec2 counts 8 keys: 3 in Setup and 5 in effect (Hide 1, Posx 2, Deform 2).
    /// Spec1 counts 4 keys. The third row gives the mesh in columnar form, where points columns
    /// x=[0,32,0,32], y=[0,0,32,32] and triangles columns [[0,1],[1,3],[2,2]] rebuild the same rows
    /// [0,1,2],[1,3,2]. The last row shows that 'QUAD' collides with 'quad'.
    /// </summary>
    [Theory]
    [InlineData(Spec1, null, null, "check-ss6: OK (format 1, 2 parts, 4 keys)")]
    [InlineData(Spec2, null, null, "check-ss6: OK (format 2, 2 parts, 8 keys)")]
    [InlineData(Spec2, "cellmaps[0].cells[1].mesh", "{points: {columns: [[0, 32, 0, 32], [0, 0, 32, 32]]}, triangles: {columns: [[0, 1], [1, 3], [2, 2]]}}",
        "check-ss6: OK (format 2, 2 parts, 8 keys)")]
    [InlineData(Spec2, "cellmaps[0].cells[1].name", "'QUAD'", "RF210: duplicate cell name 'QUAD'")]
    public void CheckSs6AcceptsFormat1And2AndRefusesADuplicateCell(string json, string? path, string? value, string expected)
    {
        var (code, stdout, stderr) = Run("check-ss6", Spec(json, path, value));
        Assert.Equal(expected.StartsWith("check-ss6") ? 0 : 1, code);
        // Success text and error text can come out on different streams, so both streams are
        // searched.
        Assert.Contains(expected, stdout + stderr);
    }

    /// <summary>
    /// Each row makes one edit to Spec2, which must exit 1 and name the error in stderr. The
    /// columnar row gives columns of 4 and 3 values. The Hide row adds an interpolation to a Hide
    /// key. Deform[1][0] = 0 moves the second Deform key onto frame 0, and Hide[0][0] = 5 moves the
    /// only Hide key to frame 5. The runtimeScale and runtimeViewport rows add members that Spec2
    /// lacks, through Spec's add branch.
    /// </summary>
    [Theory]
    [InlineData("runtimeFormat", "3", "RF100")]
    [InlineData("runtimeFormat", "1", "RF101: cellmap 'fx' textureAddress is a runtimeFormat 2 field")]
    [InlineData("extra", "1", "RF102: spec: unknown field 'extra'")]
    [InlineData("cellmaps[0].texture", "'/Game/Chara/effect/fxtex/T_FX_0123456789abcdef_C'", "RF200")]
    [InlineData("cellmaps[0].wrapMode", "'Repeat'", "RF203")]
    [InlineData("cellmaps[0].pixelSize", "[0, 64]", "RF204")]
    [InlineData("cellmaps[0].textureFile", "'fx.png'", "RF205")]
    [InlineData("cellmaps[0].cells[0].pos", "[40, 0]", "RF212")]
    [InlineData("cellmaps[0].cells[1].mesh.triangles[1]", "[1, 1, 2]", "RF220")]
    [InlineData("cellmaps[0].cells[1].mesh.points", "{columns: [[0, 32, 0, 32], [0, 0, 32]]}", "columnar numbers: column 1 has 3 values, column 0 has 4")]
    [InlineData("cellmaps[0].cells[1].pivot", "[1, 0]", "RF221")]
    [InlineData("model.parts[1].parent", "1", "RF301")]
    [InlineData("model.parts[1].blend", "'Mul'", "RF303")]
    [InlineData("animations[1].name", "'main'", "RF307: pack 'fx' needs an action animation named 'effect'")]
    [InlineData("animations[1].fps", "30", "RF309")]
    [InlineData("animations[1].parts.ghost", "{}", "RF310")]
    [InlineData("animations[1].parts.cloth.Deform[1][0]", "0", "RF402")]
    [InlineData("animations[1].parts.cloth.Hide", "[[0, 0, 'Linear']]", "RF404")]
    [InlineData("animations[1].parts.cloth.Posx[0][3]", "[12, 0, -2, 5]", "RF405")]
    [InlineData("animations[1].parts.cloth.Cell", "[[0, 'quad']]", "RF406: pack 'fx' animation 'effect' part 'cloth' Cell key [0,\"quad\"]: a Mesh part keeps its Setup mesh cell")]
    [InlineData("animations[1].parts.cloth.Deform[0][1].offsets", "[[0, 0]]", "RF408")]
    [InlineData("animations[1].parts.cloth.Hide[0][0]", "5", "RF410")]
    [InlineData("runtimeScale", "0", "runtimeScale must be a finite positive number")]
    [InlineData("runtimeViewport", "{stretchX: 1.5}", "runtimeViewport.center requires two finite coordinates")]
    [InlineData("runtimeViewport", "{center: [0, 0]}", "runtimeViewport.stretchX must be a finite positive number")]
    public void CheckSs6RefusesGrammarErrors(string path, string value, string expected)
    {
        var (code, _, stderr) = Run("check-ss6", Spec(Spec2, path, value));
        Assert.Equal(1, code);
        Assert.Contains(expected, stderr);
    }

    /// <summary>
    /// These rows edit Packs. Since 'loop' has frameCount 20, its frames are 0..19, and startOffset
    /// 20 leaves the range 20..19. Hide[1][0] = 3 moves the unhide of inst from frame 5 to frame 3,
    /// which is before its Instance key at frame 5. The "-" row removes glow's Setup PartsColor key
    /// list altogether. The reverse row adds a member that the key did not have.
    /// </summary>
    [Theory]
    [InlineData("animations[1].parts.glow.PartsColor[0][1].blendType", "'Add'", "RF407: pack 'fx' animation 'effect' part 'glow' PartsColor key")]
    [InlineData("animations[1].parts.glow.PartsColor[0][1].corners", "[]", "Vertex PartsColor needs exactly 4 corners")]
    [InlineData("animations[0].parts.glow.PartsColor[0][1].rgba[3]", "128", "a Whole PartsColor keeps rgba[3] = 255")]
    [InlineData("animations[0].parts.glow.PartsColor", "-", "RF411")]
    [InlineData("animations[1].parts.inst.Instance[0][1].speed", "0", "RF409")]
    [InlineData("animations[1].parts.inst.Instance[0][1].reverse", "true", "reverse is reserved")]
    [InlineData("animations[1].parts.inst.Instance[0][1].startOffset", "20", "the playback range 20..19 of 'loop' is empty")]
    [InlineData("animations[1].parts.inst.Hide[1][0]", "3", "RF412")]
    [InlineData("model.parts[2].refAnime", "'Setup'", "RF304")]
    public void CheckSs6RefusesPartsColorAndInstanceErrors(string path, string value, string expected)
    {
        var (code, _, stderr) = Run("check-ss6", Spec(Packs, path, value));
        Assert.Equal(1, code);
        Assert.Contains(expected, stderr);
    }

    [Fact]
    public void MakeSs6CooksAFormat2SpecThatDumpSs6ReadsBack()
    {
        var (code, stdout, stderr) = Make(Spec(Spec2));
        Assert.True(code == 0, stderr);
        // The mesh cell 'sheet' has 4 points and 2 triangles, which matches vertexBudget=4 and
        // indexBudget=6 (2 × 3 indices).
        Assert.Contains("make-ss6: model rebuilt with 2 parts", stdout);
        Assert.Contains($"make-ss6: {output}  cellmaps=1 cells=2 anims=2 keys=8 tail=", stdout);
        Assert.Contains("re-parse OK (1 exports)", stdout);
        Assert.Contains("make-ss6: runtimeFormat 2 parts=2 vertexBudget=4 indexBudget=6", stdout);

        var dump = Dump(output);
        Assert.True((bool)dump["consumed"]!);
        Assert.Equal(8, (int)dump["keys"]!);
        // The texture import takes its name and path from the package path /Game/Effect/Fx plus a
        // _tex suffix, not from textureFile.
        Assert.Contains(dump["imports"]!, i => (string?)i[1] == "Fx_tex" && (string?)i[2] == "/Game/Effect/Fx_tex");
        // PartAnimes[0] is cloth, the only part in 'effect', and Attributes[1] is its Posx. The
        // first four numbers are the Bezier array [2, 0, -2, 5] from the spec.
        Assert.Equal("[2.0,0.0,-2.0,5.0,0.0,0.0,false]", dump.SelectToken("tree.AnimeList[0].AnimeList[1].PartAnimes[0].Attributes[1].Key[0][2]")!.ToString(Newtonsoft.Json.Formatting.None));
        // Here vsize matches the mesh's 4 points.
        Assert.Equal(4.0, (double)Payload(dump, 1, "cloth", "Deform")["vsize"]!["value"]!);
        Assert.Equal("1 1 1 2 ", (string?)Payload(dump, 1, "cloth", "Deform")["vchg"]!["value"]);
        // The second key's columnar offsets [[0,0,3,0],[0,0,4,0]] are the rows
        // [0,0],[0,0],[3,4],[0,0]. The vchg strings are compared verbatim, including the trailing
        // space.
        Assert.Equal("1 2 3 4 ", (string?)Payload(dump, 1, "cloth", "Deform", 1)["vchg"]!["value"]);
    }

    /// <summary>
    /// For format 1, check-ss6 validates only the format, so these key errors surface only at make
    /// time.
    /// </summary>
    [Theory]
    [InlineData("animations[0].parts.a.Cell[0][1]", "'nope'", "Cell key references unknown cell 'nope'")]
    [InlineData("animations[0].parts.a.PartsColor[0][1].rate", "2", "PartsColor rate must be between zero and one")]
    [InlineData("animations[0].parts.a.PartsColor[0][1].target", "'Part'", "PartsColor currently supports target Whole only")]
    public void MakeSs6RefusesABadFormat1KeyAndWritesNothing(string path, string value, string expected)
    {
        var (code, _, stderr) = Make(Spec(Spec1, path, value));
        Assert.Equal(1, code);
        Assert.Contains(expected, stderr);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void MakeSs6AppliesRuntimeScaleAndViewportToTheRootKeys()
    {
        // runtimeScale 2 and stretchX 1.5 apply to Setup root Sclx/Scly keys of 1. Because Spec2's
        // Setup root has only a Hide key, these edits go through the add branch.
        string[] edits = { "runtimeScale", "2", "runtimeViewport", "{stretchX: 1.5, center: [10, 0]}",
            "animations[0].parts.root.Sclx", "[[0, 1]]", "animations[0].parts.root.Scly", "[[0, 1]]" };
        var (code, _, stderr) = Make(Spec(Spec2, edits));
        Assert.Equal(1, code);
        Assert.Contains("runtimeScale/runtimeViewport requires root.Posx keys in animation 'effect' or Setup", stderr);

        (code, _, stderr) = Make(Spec(Spec2, [.. edits, "animations[0].parts.root.Posx", "[[0, 4]]"]));
        Assert.True(code == 0, stderr);
        var dump = Dump(output);
        // The Sclx of 1 is expected back as 3 (2 × 1.5) and the Scly of 1 as 2, so stretchX
        // applies only to X.
        Assert.Equal(3.0, (double)Payload(dump, 0, "root", "Sclx"));
        Assert.Equal(2.0, (double)Payload(dump, 0, "root", "Scly"));
        // A root Posx key of 4, with center [10, 0] in effect, is expected back as -6.
        Assert.Equal(-6.0, (double)Payload(dump, 0, "root", "Posx"));
    }

    [Fact]
    public void MakeSs6CooksPartsColorAndInstanceKeysThatReadBack()
    {
        var (code, stdout, stderr) = Make(Spec(Packs));
        Assert.True(code == 0, stderr);
        // The 16 keys are 5 in fx Setup, 5 in effect (glow Hide and PartsColor, inst Hide ×2 and
        // Instance), 3 in sub Setup and 3 in loop. anims=4 counts two animations in each pack.
        Assert.Contains("cellmaps=1 cells=1 anims=4 keys=16", stdout);
        // The parts=3+2 figure counts the 3 parts of pack fx and the 2 of pack sub.
        Assert.Contains("make-ss6: runtimeFormat 2 parts=3+2 vertexBudget=9 indexBudget=18", stdout);
        var dump = Dump(output);
        Assert.True((bool)dump["consumed"]!);
        var colour = Payload(dump, 1, "glow", "PartsColor");
        // Target 'Vertex' reads back as 1.
        Assert.Equal(1, (int)colour["target"]!["value"]!);
        // LB holds the third corner in the spec's list, the one with rgba [0,0,255,255] and rate
        // 0.5.
        Assert.Equal("[0,0,255,255]", colour["LB"]!["value"]!["rgba"]!["value"]!.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(0.5, (double)colour["LB"]!["value"]!["rate"]!["value"]!);
        var instance = Payload(dump, 1, "inst", "Instance");
        Assert.Equal("_end", (string?)instance["endLabel"]!["value"]);
        Assert.Equal(2.0, (double)instance["speed"]!["value"]!);
        // The referenced pack is stored as a second AnimeList entry after the main pack.
        Assert.Equal("sub", (string?)dump.SelectToken("tree.AnimeList[1].AnimePackName"));
    }

    [Fact]
    public void DumpSs6FailsWhenTailBytesStayUnread()
    {
        // The donor is built with four extra bytes after its key payloads, and dump-ss6 must
        // report them and exit 1.
        var (code, stdout, _) = Run("dump-ss6", Ss6Fixtures.Ss6Project(dir, usmap, new byte[4]), Path.Combine(dir, "dump.json"), "--usmap", usmap);
        Assert.Equal(1, code);
        Assert.Contains("keys=2", stdout);
        Assert.Contains("consumed=False (4 unread bytes after the key payloads)", stdout);
    }
}
