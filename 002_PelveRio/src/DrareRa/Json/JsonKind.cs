// JsonKind.cs - the six kinds of JSON value.
namespace DrareRa.Json
{
    public enum JsonKind
    {
        Null,
        Bool,
        Number,
        String,
        Array,
        Object
    }
}
