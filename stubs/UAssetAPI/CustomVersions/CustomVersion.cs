// This project's replacement for the UAssetAPI library: a custom-version entry of the package summary.
namespace UAssetAPI.CustomVersions
{
    /// <summary>
    /// A struct with only Key and Version here; UAssetAPI's CustomVersion is a class with further
    /// members.
    /// </summary>
    public struct CustomVersion
    {
        public Guid Key;
        public int Version;
        public CustomVersion(Guid key, int version) { Key = key; Version = version; }
    }
}
