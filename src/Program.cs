/*
 * Runs the command-line tool: it strips an optional --usmap pair from the arguments, loads those
 * mappings, then dispatches on the first remaining argument, handing the shortened list and the
 * mappings to the matching helper. Each command reads its arguments by position in that list, so
 * index 0 is the command name. Any exception is caught and reported by its message alone, with
 * exit code 1.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UAssetAPI;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

/// The start: takes --usmap out of the arguments, loads the mappings and runs the named command.
static class Program
{
    /// <summary>
    /// The same text is the message for every argument error: a missing --usmap value, an unknown
    /// or absent command, or too few arguments.
    /// </summary>
    const string Usage = "usage: calvavio-dt <command> <args…> [--usmap <mappings.usmap>]\n" +
        "  check-ss6 <spec.json> [--fxtex <fxtex.json>]\n" +
        "  make-ss6 <donor.uasset> <spec.json> <out.uasset> <oldPkg> <newPkg> [FROM=TO…] [--fxtex f] --usmap m\n" +
        "  dump-ss6 <pack.uasset> <out.json> --usmap m\n" +
        "  make-texture <donor.uasset> <pixels> <width> <height> <out.uasset> <old> <new> [--address-x/-y/--address M] [--pixel-format PF_…] [--compression TC_…] [FROM=TO…]\n" +
        "  dump-kismet <blueprint.uasset> [<out.json>] --usmap m\n" +
        "  edit-kismet <blueprint.uasset> <ops.json> <out.uasset> --usmap m\n" +
        "  make-choice <SEQ_CcommonFreeTalk.uasset> <out.uasset> <newPackagePath> <GameplayTag> --usmap m\n" +
        "  extract-acb <cuesheet.uasset> <out.acb> [--usmap m]";

    public static int Main(string[] args)
    {
        try
        {
            var list = args.ToList();
            Usmap usmap = null;
            // Only the first --usmap pair is removed, so it may sit anywhere; for example
            // [make-ss6, --usmap, m, a, b] becomes [make-ss6, a, b] before the positional checks.
            int u = list.IndexOf("--usmap");
            if (u >= 0)
            {
                if (u + 1 >= list.Count) throw new ArgumentException("--usmap requires a value\n" + Usage);
                usmap = new Usmap(list[u + 1]);
                list.RemoveRange(u, 2);
            }
            // Need(n) requires more than n entries, that is n arguments after the command, so
            // Need(5) needs six; its zero result is discarded and it serves only to throw.
            int Need(int count) => list.Count > count ? 0 : throw new ArgumentException(Usage);
            switch (list.FirstOrDefault())
            {
                case "check-ss6": Need(1); return Ss6Builder.CheckSs6(list);
                case "make-ss6": Need(5); return Ss6Builder.MakeSs6(list, usmap);
                case "dump-ss6": Need(2); return Ss6Reader.Dump(list, usmap);
                case "make-texture": Need(7); return Ss6Builder.MakeTexture(list, usmap);
                case "dump-kismet":
                {
                    Need(1);
                    var dump = KismetTools.Dump(new UAsset(list[1], EngineVersion.VER_UE4_27, usmap), usmap).ToString(Formatting.Indented);
                    if (list.Count > 2) File.WriteAllText(list[2], dump);
                    else Console.WriteLine(dump);
                    return 0;
                }
                case "edit-kismet":
                {
                    Need(3);
                    var asset = new UAsset(list[1], EngineVersion.VER_UE4_27, usmap);
                    var ops = JToken.Parse(File.ReadAllText(list[2]));
                    int changed = 0;
                    // The ops file holds one object or an array of them; a lone object is wrapped
                    // so both go through this loop, and an array element that is not an object
                    // fails the cast.
                    foreach (JObject op in ops is JArray array ? array : new JArray(ops))
                        changed += KismetTools.Edit(asset, usmap, op);
                    // The asset is written once, after every edit has succeeded, so a failing op
                    // writes nothing.
                    asset.Write(list[3]);
                    Console.WriteLine($"edit-kismet: {list[3]} ({changed} changed)");
                    return 0;
                }
                case "make-choice": Need(4); return ChoiceSequence.Build(list, usmap);
                case "extract-acb":
                    Need(2);
                    File.WriteAllBytes(list[2], AtomBankTools.Validate(new UAsset(list[1], EngineVersion.VER_UE4_27, usmap)).ToArray());
                    return 0;
                default: throw new ArgumentException(Usage);
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
