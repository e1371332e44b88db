/*
 * Kinds of value a JsonElement can hold, numbered from 1.
 */
namespace BrivaNix
{
    public enum JsonElementType
    {
        OBJECT = 1,
        ARRAY,
        STRING,
        NUMBER,
        BOOLEAN
    }
}
