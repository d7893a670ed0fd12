// This project's replacement for the UAssetAPI library: the FField records of a struct's
// child properties (function locals and parameters).
using UAssetAPI.UnrealTypes;

namespace UAssetAPI.FieldTypes
{
    public class FProperty
    {
        public FName SerializedType;
        public FName Name;
        /// <summary>
        /// Flags is a uint defaulting to 1 here; UAssetAPI declares it as EObjectFlags.
        /// </summary>
        public uint Flags = 1;
        public EArrayDim ArrayDim = EArrayDim.TArray;
        public int ElementSize;
        public EPropertyFlags PropertyFlags;
        public ushort RepIndex;
        public FName RepNotifyFunc;
        public byte BlueprintReplicationCondition;
    }

    /// A property with no extras of its own (Int, Float, Double, Name, Str, Text, …).
    public class FGenericProperty : FProperty { }

    public class FBoolProperty : FProperty
    {
        public byte FieldSize, ByteOffset, ByteMask, FieldMask;
        public bool NativeBool, Value;
    }

    public class FByteProperty : FProperty { public FPackageIndex Enum = new(); }

    public class FEnumProperty : FProperty
    {
        public FPackageIndex Enum = new();
        public FProperty UnderlyingProp;
    }

    public class FStructProperty : FProperty { public FPackageIndex Struct = new(); }

    /// Object, SoftObject, WeakObject, Interface and Delegate-like properties: one object reference.
    public class FObjectProperty : FProperty { public FPackageIndex PropertyClass = new(); }

    public class FClassProperty : FObjectProperty { public FPackageIndex MetaClass = new(); }

    /// Array, Set and Optional: one nested property.
    public class FArrayProperty : FProperty { public FProperty Inner; }

    public class FMapProperty : FProperty { public FProperty KeyProp, ValueProp; }
}
