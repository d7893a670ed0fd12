// This project's replacement for the UAssetAPI library: the .usmap mappings types (enums, schemas, property types).
namespace UAssetAPI.Unversioned;

// Property type codes of the .usmap type tree (FORMAT.md §6).
public enum EPropertyType : byte
{
    ByteProperty, BoolProperty, IntProperty, FloatProperty, ObjectProperty, NameProperty, DelegateProperty,
    DoubleProperty, ArrayProperty, StructProperty, StrProperty, TextProperty, InterfaceProperty,
    MulticastDelegateProperty, WeakObjectProperty, LazyObjectProperty, AssetObjectProperty, SoftObjectProperty,
    UInt64Property, UInt32Property, UInt16Property, Int64Property, Int16Property, Int8Property, MapProperty,
    SetProperty, EnumProperty, FieldPathProperty, OptionalProperty, Utf8StrProperty, AnsiStrProperty,
    Unknown = 255,
}

public class UsmapEnum
{
    public string Name;
    public Dictionary<long, string> Values = new();   // value -> entry name
    public UsmapEnum(string name) { Name = name; }
}

public class UsmapSchema
{
    public string Name;
    public string SuperType;                          // null when none
    public ushort PropCount;
    public Dictionary<int, UsmapProperty> Properties = new();   // keyed by schema index
    public UsmapSchema(string name, string superType, ushort propCount)
    {
        Name = name; SuperType = superType; PropCount = propCount;
    }
}

public class UsmapProperty
{
    public string Name;
    public int SchemaIndex;
    public int ArraySize;
    public int ArrayIndex;
    public UsmapPropertyData PropertyData;
    public UsmapProperty(string name, int schemaIndex, int arraySize, int arrayIndex, UsmapPropertyData data)
    {
        Name = name; SchemaIndex = schemaIndex; ArraySize = arraySize; ArrayIndex = arrayIndex; PropertyData = data;
    }
}

public class UsmapPropertyData
{
    public EPropertyType Type;
    public UsmapPropertyData(EPropertyType type) { Type = type; }
    public override string ToString() => Type.ToString();
}

public class UsmapEnumData : UsmapPropertyData
{
    public UsmapPropertyData InnerType;
    public string Name;
    public UsmapEnumData(UsmapPropertyData innerType, string name) : base(EPropertyType.EnumProperty)
    {
        InnerType = innerType; Name = name;
    }
}

public class UsmapStructData : UsmapPropertyData
{
    public string StructType;
    public UsmapStructData(string structType) : base(EPropertyType.StructProperty) { StructType = structType; }
}

// Array, Set and Optional: Type says which.
public class UsmapArrayData : UsmapPropertyData
{
    public UsmapPropertyData InnerType;
    public UsmapArrayData(UsmapPropertyData innerType, EPropertyType type = EPropertyType.ArrayProperty) : base(type)
    {
        InnerType = innerType;
    }
}

public class UsmapMapData : UsmapPropertyData
{
    public UsmapPropertyData InnerType;
    public UsmapPropertyData ValueType;
    public UsmapMapData(UsmapPropertyData innerType, UsmapPropertyData valueType) : base(EPropertyType.MapProperty)
    {
        InnerType = innerType; ValueType = valueType;
    }
}
