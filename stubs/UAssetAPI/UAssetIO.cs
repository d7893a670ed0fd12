// This project's replacement for the UAssetAPI library: reading and writing the package files (summary, name map, tables, .uexp; FORMAT.md §1-§3, §8).
using System.Text;
using UAssetAPI.CustomVersions;
using UAssetAPI.ExportTypes;
using UAssetAPI.UnrealTypes;

namespace UAssetAPI
{
    public partial class UAsset
    {
        const uint PackageTag = 0x9E2A83C1;
        const int MaxCount = 1 << 20;

        int fileVersionLicenseeUE, namesReferencedFromExportDataCount;
        readonly List<FName> softPackageReferences = new();
        // Import and export counts of the package being read (PkgIndex range checks).
        int readImports, readExports;

        /// A count that must lie in 0..1,048,576.
        internal static int ReadCount(BinaryReader r, string what)
        {
            int n = r.ReadInt32();
            return n >= 0 && n <= MaxCount ? n : throw new InvalidDataException($"{what} count {n} at {r.BaseStream.Position - 4} is out of range");
        }

        /// A PkgIndex that must lie within -ImportCount..ExportCount of the package being read.
        internal FPackageIndex ReadCheckedIndex(BinaryReader r)
        {
            int v = r.ReadInt32();
            return v >= -readImports && v <= readExports ? new FPackageIndex(v)
                : throw new InvalidDataException($"package index {v} at {r.BaseStream.Position - 4} outside -{readImports}..{readExports}");
        }

        static bool ReadBool32(BinaryReader r)
        {
            int v = r.ReadInt32();
            return v == 0 || v == 1 ? v == 1 : throw new InvalidDataException($"bool32 {v} at {r.BaseStream.Position - 4}");
        }

        void Read(byte[] uasset, byte[] uexp)
        {
            try { ReadPackage(uasset, uexp); }
            catch (EndOfStreamException) { throw new InvalidDataException("package header is truncated or a table runs past TotalHeaderSize"); }
        }

        void ReadPackage(byte[] uasset, byte[] uexp)
        {
            if (uasset.Length < 4 || BitConverter.ToUInt32(uasset, 0) != PackageTag) throw new InvalidDataException("not a package: the .uasset does not start with the package tag");
            if (uexp.Length < 4 || BitConverter.ToUInt32(uexp, uexp.Length - 4) != PackageTag) throw new InvalidDataException("the .uexp does not end with the package tag");
            var r = new AssetBinaryReader(new MemoryStream(uasset, false), this);
            r.ReadUInt32();
            int legacy = r.ReadInt32();
            // This stub accepts only LegacyFileVersion -8 and throws on any other value, unlike
            // UAssetAPI, which also reads the older legacy versions of UE4 packages.
            if (legacy != -8) throw new InvalidDataException($"LegacyFileVersion {legacy} is not supported (-8)");
            r.ReadInt32();
            int ue4 = r.ReadInt32(), ue5 = r.ReadInt32();
            // Any nonzero UE4 or UE5 file version makes this stub throw, whereas UAssetAPI reads
            // versioned package headers and takes the object versions from them.
            if (ue4 != 0 || ue5 != 0) throw new InvalidDataException($"versioned package (UE4 {ue4}, UE5 {ue5}) is not supported: only unversioned cooked packages");
            fileVersionLicenseeUE = r.ReadInt32();
            CustomVersionContainer = new();
            for (int i = ReadCount(r, "custom version"); i > 0; i--) CustomVersionContainer.Add(new CustomVersion(new Guid(Bytes(r, 16)), r.ReadInt32()));
            int total = r.ReadInt32();
            if (total != uasset.Length) throw new InvalidDataException($"TotalHeaderSize {total} differs from the .uasset length {uasset.Length}");
            FolderName = r.ReadFString();
            PackageFlags = r.ReadUInt32();
            int nameCount = ReadCount(r, "name"), nameOffset = r.ReadInt32();
            int softPathCount = ReadCount(r, "soft object path"); r.ReadInt32();
            if (softPathCount != 0) throw new InvalidDataException($"package has {softPathCount} soft object paths; only packages without them are supported");
            int gatherCount = ReadCount(r, "gatherable text"); r.ReadInt32();
            if (gatherCount != 0) throw new InvalidDataException($"package has {gatherCount} gatherable text entries (not a cooked package)");
            int exportCount = ReadCount(r, "export"), exportOffset = r.ReadInt32();
            int importCount = ReadCount(r, "import"), importOffset = r.ReadInt32();
            int dependsOffset = r.ReadInt32();
            int softPackageCount = ReadCount(r, "soft package reference"), softPackageOffset = r.ReadInt32();
            r.ReadInt32(); r.ReadInt32();   // SearchableNamesOffset, ThumbnailTableOffset
            PackageGuid = new Guid(Bytes(r, 16));
            for (int i = ReadCount(r, "generation"); i > 0; i--) r.ReadInt64();
            for (int i = 0; i < 2; i++) { Bytes(r, 10); r.ReadFString(); }   // SavedBy / CompatibleWith engine versions
            r.ReadUInt32();   // CompressionFlags
            int chunks = r.ReadInt32();
            if (chunks != 0) throw new InvalidDataException($"compressed package ({chunks} chunks) is not supported");
            PackageSource = r.ReadUInt32();
            for (int i = ReadCount(r, "additional package"); i > 0; i--) r.ReadFString();
            int assetRegistryOffset = r.ReadInt32();
            long bulkDataStart = r.ReadInt64();
            r.ReadInt32();   // WorldTileInfoDataOffset
            for (int i = ReadCount(r, "chunk ID"); i > 0; i--) r.ReadInt32();
            int preloadCount = ReadCount(r, "preload dependency"), preloadOffset = r.ReadInt32();
            namesReferencedFromExportDataCount = r.ReadInt32();
            r.ReadInt64();   // PayloadTocOffset
            int dataResourceOffset = r.ReadInt32();
            long summaryEnd = r.BaseStream.Position;
            readImports = importCount; readExports = exportCount;

            void Seek(string what, int offset, long count, int size)
            {
                if (offset < summaryEnd || offset + count * size > total)
                    throw new InvalidDataException($"{what} at {offset} ({count} entries) lies outside the header ({summaryEnd}..{total})");
                r.BaseStream.Position = offset;
            }

            nameMap.Clear(); nameIndex.Clear(); namesAdded = false;
            Seek("name map", nameOffset, nameCount, 9);
            for (int i = 0; i < nameCount; i++)
            {
                var s = r.ReadFString();
                if (string.IsNullOrEmpty(s?.Value)) throw new InvalidDataException($"empty name {i} in the name map");
                r.ReadUInt32();   // hash, recomputed on write
                nameMap.Add(s);
                nameIndex.TryAdd(s.Value, i);
            }

            Imports = new();
            if (importCount > 0) Seek("import map", importOffset, importCount, 32);
            for (int i = 0; i < importCount; i++)
            {
                FName classPackage = r.ReadFName(), className = r.ReadFName();
                var outer = ReadCheckedIndex(r);
                Imports.Add(new Import(classPackage, className, outer, r.ReadFName(), ReadBool32(r)));
            }

            var headers = new List<Export>();
            var depCounts = new List<(int first, int a, int b, int c, int d)>();
            if (exportCount > 0) Seek("export map", exportOffset, exportCount, 96);
            for (int i = 0; i < exportCount; i++)
            {
                var e = new Export { Asset = this };
                e.ClassIndex = ReadCheckedIndex(r); e.SuperIndex = ReadCheckedIndex(r); e.TemplateIndex = ReadCheckedIndex(r); e.OuterIndex = ReadCheckedIndex(r);
                e.ObjectName = r.ReadFName();
                e.ObjectFlags = r.ReadUInt32();
                e.SerialSize = r.ReadInt64(); e.SerialOffset = r.ReadInt64();
                e.bForcedExport = ReadBool32(r); e.bNotForClient = ReadBool32(r); e.bNotForServer = ReadBool32(r); e.IsInheritedInstance = ReadBool32(r);
                e.PackageFlags = r.ReadUInt32();
                e.bNotAlwaysLoadedForEditorGame = ReadBool32(r); e.bIsAsset = ReadBool32(r); e.GeneratePublicHash = ReadBool32(r);
                depCounts.Add((r.ReadInt32(), ReadCount(r, "preload"), ReadCount(r, "preload"), ReadCount(r, "preload"), ReadCount(r, "preload")));
                headers.Add(e);
            }

            if (exportCount > 0) Seek("depends map", dependsOffset, exportCount, 4);
            // The depends lists are checked here and then discarded; UAssetAPI keeps them in its
            // DependsMap and writes them back.
            for (int i = 0; i < exportCount; i++)
                for (int n = ReadCount(r, "depends"); n > 0; n--) ReadCheckedIndex(r);

            softPackageReferences.Clear();
            if (softPackageCount > 0) Seek("soft package references", softPackageOffset, softPackageCount, 8);
            for (int i = 0; i < softPackageCount; i++) softPackageReferences.Add(r.ReadFName());

            // Only the offset is checked, and the asset registry bytes are not kept; UAssetAPI
            // stores them and writes them back.
            Seek("asset registry data", assetRegistryOffset, 0, 0);

            var preload = new FPackageIndex[preloadCount];
            if (preloadCount > 0) Seek("preload dependencies", preloadOffset, preloadCount, 4);
            for (int i = 0; i < preloadCount; i++) preload[i] = ReadCheckedIndex(r);
            for (int i = 0; i < exportCount; i++)
            {
                var (first, a, b, c, d) = depCounts[i];
                var e = headers[i];
                if (first == -1 && a + b + c + d == 0) continue;
                if (first < 0 || (long)first + a + b + c + d > preloadCount)
                    throw new InvalidDataException($"export {i + 1} preload dependencies ({first}, {a}+{b}+{c}+{d}) outside the {preloadCount} entries");
                e.SerializationBeforeSerializationDependencies = preload[first..(first += a)].ToList();
                e.CreateBeforeSerializationDependencies = preload[first..(first += b)].ToList();
                e.SerializationBeforeCreateDependencies = preload[first..(first += c)].ToList();
                e.CreateBeforeCreateDependencies = preload[first..(first += d)].ToList();
            }

            DataResources = new();
            if (dataResourceOffset != -1)
            {
                Seek("data resources", dataResourceOffset, 1, 8);
                uint version = r.ReadUInt32();
                if (version != 1 && version != 2) throw new InvalidDataException($"data-resource table version {version} is not supported (1 or 2)");
                int count = ReadCount(r, "data resource");
                for (int i = 0; i < count; i++)
                {
                    var d = new FObjectDataResource { Flags = r.ReadUInt32() };
                    if (version >= 2) d.CookedIndex = r.ReadByte();
                    d.SerialOffset = r.ReadInt64(); d.DuplicateSerialOffset = r.ReadInt64(); d.SerialSize = r.ReadInt64(); d.RawSize = r.ReadInt64();
                    d.OuterIndex = ReadCheckedIndex(r);
                    d.LegacyBulkDataFlags = r.ReadUInt32();
                    DataResources.Add(d);
                }
            }

            // .uexp: exports back to back from TotalHeaderSize, then the bulk tail, then the tag.
            long tagAt = total + (long)uexp.Length - 4;
            if (bulkDataStart < total || bulkDataStart > tagAt)
                throw new InvalidDataException($"BulkDataStartOffset {bulkDataStart} outside {total}..{tagAt}");
            long end = total;
            Exports = new(headers);   // entries replaced one by one; class exports resolve by name meanwhile
            for (int i = 0; i < exportCount; i++)
            {
                var h = headers[i];
                if (i == 0 && h.SerialOffset != total) throw new InvalidDataException($"first export SerialOffset {h.SerialOffset} differs from TotalHeaderSize {total}");
                if (h.SerialOffset < end || h.SerialSize < 0 || h.SerialOffset + h.SerialSize > bulkDataStart)
                    throw new InvalidDataException($"export {i + 1} at {h.SerialOffset} ({h.SerialSize} bytes) overlaps the previous export or passes BulkDataStartOffset {bulkDataStart}");
                if (uexp.AsSpan((int)(end - total), (int)(h.SerialOffset - end)).ContainsAnyExcept((byte)0))
                    throw new InvalidDataException($"non-zero bytes between exports before export {i + 1}");
                var data = uexp[(int)(h.SerialOffset - total)..(int)(h.SerialOffset + h.SerialSize - total)];
                end = h.SerialOffset + h.SerialSize;
                Exports[i] = ExportSerializer.Read(this, h, data);
            }
            BulkData = uexp[(int)(end - total)..^4];
        }

        static byte[] Bytes(BinaryReader r, int n)
        {
            var b = r.ReadBytes(n);
            return b.Length == n ? b : throw new EndOfStreamException();
        }

        /// Writes the package to path (.uasset) and the .uexp beside it; offsets, sizes and counts are recomputed.
        public void Write(string path)
        {
            var (header, body) = WritePackage();
            File.WriteAllBytes(path, header);
            File.WriteAllBytes(Path.ChangeExtension(path, ".uexp"), body);
        }

        (byte[], byte[]) WritePackage()
        {
            // Exports first: they may add names (FName.FromString, "None" of FField records).
            var payloads = new List<byte[]>();
            foreach (var e in Exports)
            {
                if (e == null) throw new InvalidDataException("null export in Exports");
                var ms = new MemoryStream();
                using (var ew = new AssetBinaryWriter(ms, this)) ExportSerializer.Write(this, e, ew);
                payloads.Add(ms.ToArray());
            }
            void Need(FName n, string what)
            {
                if (n?.Value?.Value == null) throw new InvalidDataException($"{what} has no name");
                AddNameReference(n.Value);
            }
            foreach (var i in Imports) { Need(i.ClassPackage, "import class package"); Need(i.ClassName, "import class"); Need(i.ObjectName, "import"); }
            foreach (var e in Exports) Need(e.ObjectName, "export");
            foreach (var n in softPackageReferences) Need(n, "soft package reference");

            var firstDep = new int[Exports.Count];
            var deps = new List<FPackageIndex>();
            for (int i = 0; i < Exports.Count; i++)
            {
                var e = Exports[i];
                int before = deps.Count;
                foreach (var list in new[] { e.SerializationBeforeSerializationDependencies, e.CreateBeforeSerializationDependencies,
                    e.SerializationBeforeCreateDependencies, e.CreateBeforeCreateDependencies })
                    if (list != null) deps.AddRange(list);
                firstDep[i] = deps.Count == before ? -1 : before;
            }

            var stream = new MemoryStream();
            var w = new AssetBinaryWriter(stream, this);
            int nameOffset = 0, importOffset = 0, exportOffset = 0, dependsOffset = 0, softPackageOffset = 0, assetRegistryOffset = 0,
                preloadOffset = 0, dataResourceOffset = -1, total = 0;
            long bulkDataStart = 0;
            int namesReferenced = namesAdded ? nameMap.Count : namesReferencedFromExportDataCount;

            void Summary()
            {
                w.Write(PackageTag); w.Write(-8); w.Write(0); w.Write(0); w.Write(0);
                w.Write(fileVersionLicenseeUE);
                w.Write(CustomVersionContainer.Count);
                foreach (var v in CustomVersionContainer) { w.Write(v.Key.ToByteArray()); w.Write(v.Version); }
                w.Write(total);
                w.Write(FolderName);
                w.Write(PackageFlags);
                w.Write(nameMap.Count); w.Write(nameOffset);
                w.Write(0); w.Write(importOffset);   // soft object paths: none, at the end of the name map
                w.Write(0); w.Write(0);               // gatherable text
                w.Write(Exports.Count); w.Write(exportOffset);
                w.Write(Imports.Count); w.Write(importOffset);
                w.Write(dependsOffset);
                w.Write(softPackageReferences.Count); w.Write(softPackageOffset);
                w.Write(0); w.Write(0);               // searchable names, thumbnails
                w.Write(PackageGuid.ToByteArray());
                // This stub always writes a single generation built from the current export and
                // name counts, dropping the generations it read; UAssetAPI writes back its stored
                // Generations list.
                w.Write(1); w.Write(Exports.Count); w.Write(nameMap.Count);
                // The saved-by and compatible-with engine versions are written as zeros with empty
                // branch strings, unlike UAssetAPI, which writes back the recorded engine versions
                // it read.
                for (int i = 0; i < 2; i++) { w.Write(new byte[10]); w.Write(0); }   // engine versions: zeros, empty branch
                w.Write(0u); w.Write(0);              // compression flags, compressed chunks
                w.Write(PackageSource);
                // The additional-packages-to-cook strings are skipped on read, so this stub always
                // writes a count of zero; UAssetAPI keeps that list and writes it back.
                w.Write(0);                           // additional packages to cook
                w.Write(assetRegistryOffset);
                w.Write(bulkDataStart);
                w.Write(0);                           // world tile info
                // Chunk IDs are skipped on read, so this stub always writes an empty list;
                // UAssetAPI keeps the ChunkIDs it read and writes them back.
                w.Write(0);                           // chunk IDs
                w.Write(deps.Count); w.Write(preloadOffset);
                w.Write(namesReferenced);
                w.Write(-1L);                         // payload TOC
                w.Write(dataResourceOffset);
            }

            void ExportMap()
            {
                for (int i = 0; i < Exports.Count; i++)
                {
                    var e = Exports[i];
                    w.Write(e.ClassIndex); w.Write(e.SuperIndex); w.Write(e.TemplateIndex); w.Write(e.OuterIndex);
                    w.Write(e.ObjectName);
                    w.Write(e.ObjectFlags);
                    w.Write(e.SerialSize); w.Write(e.SerialOffset);
                    foreach (bool b in new[] { e.bForcedExport, e.bNotForClient, e.bNotForServer, e.IsInheritedInstance }) w.Write(b ? 1 : 0);
                    w.Write(e.PackageFlags);
                    foreach (bool b in new[] { e.bNotAlwaysLoadedForEditorGame, e.bIsAsset, e.GeneratePublicHash }) w.Write(b ? 1 : 0);
                    w.Write(firstDep[i]);
                    w.Write(e.SerializationBeforeSerializationDependencies?.Count ?? 0);
                    w.Write(e.CreateBeforeSerializationDependencies?.Count ?? 0);
                    w.Write(e.SerializationBeforeCreateDependencies?.Count ?? 0);
                    w.Write(e.CreateBeforeCreateDependencies?.Count ?? 0);
                }
            }

            Summary();
            nameOffset = (int)stream.Position;
            foreach (var n in nameMap) { w.Write(n); w.Write(NameHash(n)); }
            importOffset = (int)stream.Position;
            foreach (var i in Imports)
            {
                w.Write(i.ClassPackage); w.Write(i.ClassName); w.Write(i.OuterIndex); w.Write(i.ObjectName); w.Write(i.bImportOptional ? 1 : 0);
            }
            exportOffset = (int)stream.Position;
            ExportMap();
            dependsOffset = (int)stream.Position;
            // Every export is given an empty depends list, whatever the read package held, unlike
            // UAssetAPI, which writes back each export's entries from DependsMap.
            foreach (var e in Exports) w.Write(0);
            if (softPackageReferences.Count > 0) softPackageOffset = (int)stream.Position;
            foreach (var n in softPackageReferences) w.Write(n);
            assetRegistryOffset = (int)stream.Position;
            // A single zero int32 is written as the asset registry data in place of the bytes that
            // were read; UAssetAPI writes back the data it stored.
            w.Write(0);
            preloadOffset = (int)stream.Position;
            foreach (var d in deps) w.Write(d);
            if (DataResources.Count > 0)
            {
                dataResourceOffset = (int)stream.Position;
                w.Write(1u); w.Write(DataResources.Count);
                foreach (var d in DataResources)
                {
                    w.Write(d.Flags); w.Write(d.SerialOffset); w.Write(d.DuplicateSerialOffset); w.Write(d.SerialSize); w.Write(d.RawSize);
                    w.Write(d.OuterIndex); w.Write(d.LegacyBulkDataFlags);
                }
            }
            total = (int)stream.Position;

            long offset = total;
            for (int i = 0; i < Exports.Count; i++)
            {
                Exports[i].SerialOffset = offset;
                Exports[i].SerialSize = payloads[i].Length;
                offset += payloads[i].Length;
            }
            bulkDataStart = offset;
            stream.Position = exportOffset;
            ExportMap();
            stream.Position = 0;
            Summary();
            if (stream.Position != nameOffset) throw new InvalidOperationException("package summary changed size between passes");
            w.Flush();

            var body = new MemoryStream();
            foreach (var p in payloads) body.Write(p);
            body.Write(BulkData ?? Array.Empty<byte>());
            body.Write(BitConverter.GetBytes(PackageTag));
            namesReferencedFromExportDataCount = namesReferenced;
            return (stream.ToArray(), body.ToArray());
        }

        static readonly uint[] CrcMsb = CrcTable(0x04C11DB7, false), CrcLsb = CrcTable(0xEDB88320, true);

        static uint[] CrcTable(uint poly, bool reflected)
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = reflected ? i : i << 24;
                for (int k = 0; k < 8; k++)
                    c = reflected ? ((c & 1) != 0 ? (c >> 1) ^ poly : c >> 1) : ((c & 0x80000000) != 0 ? (c << 1) ^ poly : c << 1);
                t[i] = c;
            }
            return t;
        }

        /// Name-map hash (FORMAT.md §2): low 16 bits non-case-preserving, high 16 bits case-preserving.
        internal static uint NameHash(FString name)
        {
            string s = name.Value;
            bool wide = !(s.All(c => c < 0x80) && name.Encoding != Encoding.Unicode);
            uint h = 0, c = 0xFFFFFFFF;
            foreach (char ch in s)
            {
                char u = ch >= 'a' && ch <= 'z' ? (char)(ch - 32) : ch;
                h = (h >> 8) ^ CrcMsb[(h ^ (byte)u) & 0xFF];
                if (wide) h = (h >> 8) ^ CrcMsb[(h ^ (byte)(u >> 8)) & 0xFF];
                c = (c >> 8) ^ CrcLsb[(c ^ (byte)ch) & 0xFF];
                c = (c >> 8) ^ CrcLsb[(c ^ (byte)(ch >> 8)) & 0xFF];
                c = (c >> 8) ^ CrcLsb[c & 0xFF];
                c = (c >> 8) ^ CrcLsb[c & 0xFF];
            }
            c ^= 0xFFFFFFFF;
            return (c & 0xFFFF) << 16 | (h & 0xFFFF);
        }
    }
}
