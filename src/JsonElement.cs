using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BrivaNix
{
    /*
     * JsonElement class
     * one JSON value: an object (keys kept in the order first set), an array, or a string, number
     * or boolean
     */
    public class JsonElement
    {
        private JsonElementType type;
        /// <summary>
        /// The text of a string, or the bare JSON text of a number or boolean.
        /// </summary>
        private String value;
        private OrderedDictionary<String, JsonElement> members = new OrderedDictionary<String, JsonElement>();
        private List<JsonElement> items = new List<JsonElement>();

        public JsonElement(JsonElementType type)
        {
            this.type = type;
        }

        public JsonElement(String value)
        {
            type = JsonElementType.STRING;
            this.value = value;
        }

        /// <summary>
        /// Setting a key that is already there replaces its value in its place.
        /// </summary>
        public JsonElement this[String key]
        {
            set { members[key] = value; }
        }

        public void setString(String key, String value)
        {
            this[key] = new JsonElement(value);
        }

        public void setNumber(String key, int value)
        {
            this[key] = new JsonElement(JsonElementType.NUMBER) { value = value.ToString() };
        }

        public void setBool(String key, bool value)
        {
            this[key] = new JsonElement(JsonElementType.BOOLEAN) { value = value ? "true" : "false" };
        }

        public void add(JsonElement value)
        {
            items.Add(value);
        }

        public override String ToString()
        {
            switch (type)
            {
                case JsonElementType.OBJECT:
                    return "{" + String.Join(",", members.Select(m => quote(m.Key) + ":" + m.Value)) + "}";

                case JsonElementType.ARRAY:
                    return "[" + String.Join(",", items) + "]";

                case JsonElementType.STRING:
                    return quote(value);
            }
            return value;
        }

        // Escapes quotes, backslashes and control characters, leaving other text as it is.
        private static String quote(String text)
        {
            return "\"" + JsonEncodedText.Encode(text, JavaScriptEncoder.UnsafeRelaxedJsonEscaping) + "\"";
        }
    }
}
