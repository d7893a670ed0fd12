using System;
using System.Collections.Generic;
using UAssetAPI;
using UAssetAPI.UnrealTypes;
using UAssetAPI.Unversioned;

/// Package-level edits shared by the builders: object imports by path, and renamed copies of a package.
static class Patch
{
    // The object import of `path` ("/Game/X/Pkg.Obj" or "/Game/X/Obj") with its package import,
    // both added when absent.
    public static FPackageIndex FindOrAddImport(UAsset asset, string path, string className)
    {
        // The dot is searched for only after the last slash, so dots in folder names never split
        // the path. "/Game/X/Pkg.Obj" gives package "/Game/X/Pkg" and object "Obj"; "/Game/X/Obj"
        // gives package "/Game/X/Obj" and object "Obj".
        var dot = path.IndexOf('.', path.LastIndexOf('/') + 1);
        var pkgName = dot >= 0 ? path[..dot] : path;
        var objName = dot >= 0 ? path[(dot + 1)..] : path[(path.LastIndexOf('/') + 1)..];
        var package = Find(asset, "/Script/CoreUObject", "Package", new FPackageIndex(0), pkgName);
        // The class package is copied from any import of the same class already in the package.
        // Only when none exists does it fall back to /Script/Niagara for NiagaraSystem and
        // /Script/Engine otherwise.
        var classPackage = asset.Imports.Find(i => i.ClassName.ToString() == className)?.ClassPackage.ToString()
            ?? (className == "NiagaraSystem" ? "/Script/Niagara" : "/Script/Engine");
        return Find(asset, classPackage, className, package, objName);
    }

    static FPackageIndex Find(UAsset asset, string classPackage, string className, FPackageIndex outer, string name)
    {
        // Imports are matched by name and outer only, so an existing import of another class is
        // returned as is.
        int existing = asset.Imports.FindIndex(i => i.ObjectName.ToString() == name && i.OuterIndex.Index == outer.Index);
        if (existing >= 0) return FPackageIndex.FromImport(existing);
        asset.Imports.Add(new Import(classPackage, className, outer, name, false, asset));
        return FPackageIndex.FromImport(asset.Imports.Count - 1);
    }

    // Copies `source` to `target` under the new package name (name map and folder renamed).
    public static void ClonePackage(string source, string target, string oldPackage, string newPackage,
        List<(string, string)> renames, Usmap mappings)
    {
        // The rename runs on the parsed package before it is written, so the name map and folder
        // are written already renamed.
        var asset = new UAsset(source, EngineVersion.VER_UE4_27, mappings);
        Ss6Builder.Rename(asset, oldPackage, newPackage, renames);
        asset.Write(target);
    }
}
