/*
 * Converts one game DataEntryValue into a type byte and a plain value, and back, reading and
 * writing the value through reflection on a public field named value or Value. The attached
 * converter writes the pair as an object with lowercase type and value properties. When reading,
 * it turns the value into int, bool, float or Color according to the type byte, and keeps strings
 * as raw JSON tokens for SetValue to convert.
 */
using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Data transfer object for DataEntryValue that implements proper serialization
    /// Stores both the type byte and the actual value to enable complete round-trip conversion
    /// </summary>
    [System.Serializable]
    [JsonConverter(typeof(DataEntryValueDTOConverter))]
    public class DataEntryValueDTO
    {
        /// <summary>
        /// The byte type identifier from DataEntryValue
        /// 1 = int, 2 = int (alt), 3 = bool, 4 = float, 5 = bool (alt), 6 = string, 7 = Color
        /// </summary>
        public byte Type { get; set; }
        
        /// <summary>
        /// The actual value as a generic object
        /// When serialized, this will be properly typed based on the Type field
        /// </summary>
        public object Value { get; set; }
        
        public DataEntryValueDTO() { }
        
        public DataEntryValueDTO(byte type, object value)
        {
            Type = type;
            Value = value;
        }
        
        /// <summary>
        /// Convert from game's DataEntryValue to DTO
        /// </summary>
        public static DataEntryValueDTO FromDataEntryValue(DataEntryValue dataEntryValue)
        {
            // Null in gives null out; ItemInstanceDataWrapper.ToGameData maps such a null back to
            // a null entry value.
            if (dataEntryValue == null)
                return null;
            
            // The byte comes from the game's mapping of the runtime subclass, not of the declared
            // base type.
            byte type = DataEntryValue.GetTypeValue(dataEntryValue.GetType());
            // Value is null when the subclass has no public field named value or Value.
            object value = ExtractValue(dataEntryValue);
            
            return new DataEntryValueDTO(type, value);
        }
        
        /// <summary>
        /// Convert from DTO back to game's DataEntryValue
        /// </summary>
        public DataEntryValue ToDataEntryValue()
        {
            // A new entry of the subclass matching Type is created and then filled; with a null
            // Value it keeps its default contents.
            DataEntryValue entry = DataEntryValue.GetNewFromValue(Type);
            SetValue(entry, Value);
            return entry;
        }
        
        /// <summary>
        /// Extract the actual typed value from a DataEntryValue using reflection
        /// Each subclass stores its value in a field named "value" or "Value"
        /// </summary>
        private static object ExtractValue(DataEntryValue dataEntryValue)
        {
            var type = dataEntryValue.GetType();
            // GetField without binding flags finds only public fields, so a non-public value field
            // is not found and the result is null.
            var fieldInfo = type.GetField("value") ?? type.GetField("Value");
            
            if (fieldInfo == null)
                return null;
            
            return fieldInfo.GetValue(dataEntryValue);
        }
        
        /// <summary>
        /// Set value on a DataEntryValue using reflection
        /// </summary>
        private static void SetValue(DataEntryValue dataEntryValue, object value)
        {
            // A null value leaves the new entry's default in place.
            if (value == null)
                return;
            
            var type = dataEntryValue.GetType();
            var fieldInfo = type.GetField("value") ?? type.GetField("Value");
            
            // A JToken, as strings arrive from the converter, is converted with ToObject to the
            // field's declared type. Any other mismatched type goes through Convert.ChangeType;
            // for example, a boxed int 3 for a float field becomes 3f. ChangeType throws for
            // targets that are not IConvertible, but a Color read by the converter already matches
            // a Color field.
            if (fieldInfo != null)
            {
                // Handle JToken values (from deserialization)
                if (value is Newtonsoft.Json.Linq.JToken jToken)
                {
                    // Convert JToken to the proper type based on the field type
                    value = jToken.ToObject(fieldInfo.FieldType);
                }
                else if (fieldInfo.FieldType != value.GetType())
                {
                    // Convert to the expected field type
                    value = Convert.ChangeType(value, fieldInfo.FieldType);
                }
                
                fieldInfo.SetValue(dataEntryValue, value);
            }
        }
    }
    
    /// <summary>
    /// Custom JSON converter for DataEntryValueDTO
    /// Handles proper serialization of the dynamically-typed Value field
    /// </summary>
    public class DataEntryValueDTOConverter : JsonConverter<DataEntryValueDTO>
    {
        /// <summary>
        /// Writes {"type": n, "value": ...} with the lowercase names ReadJson expects; the value
        /// passes through the outer serializer, so its settings apply.
        /// </summary>
        public override void WriteJson(JsonWriter writer, DataEntryValueDTO value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            
            writer.WriteStartObject();
            
            // Write type field
            writer.WritePropertyName("type");
            writer.WriteValue(value.Type);
            
            // Write value with proper type handling
            writer.WritePropertyName("value");
            serializer.Serialize(writer, value.Value);
            
            writer.WriteEndObject();
        }
        
        public override DataEntryValueDTO ReadJson(JsonReader reader, Type objectType, DataEntryValueDTO existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null gives a null DTO, mirroring WriteJson.
            if (reader.TokenType == JsonToken.Null)
                return null;
            
            // JObject.Load consumes the whole object and moves the reader past it.
            var jObject = JObject.Load(reader);
            
            // The type property must be present, or reading it throws.
            byte type = jObject["type"].Value<byte>();
            var valueToken = jObject["value"];
            
            // A type byte not listed below leaves value null, so the DTO keeps its type with no
            // value, and ToDataEntryValue then yields an entry with default contents.
            object value = null;
            
            // Deserialize value based on type
            switch (type)
            {
                // For example, {"type":2,"value":5} gives Type 2 and Value 5 as a boxed int.
                case 1: case 2: // int
                    value = valueToken.ToObject<int>();
                    break;
                case 3: case 5: // bool
                    value = valueToken.ToObject<bool>();
                    break;
                case 4: // float
                    value = valueToken.ToObject<float>();
                    break;
                case 7: // Color
                    value = valueToken.ToObject<Color>();
                    break;
                // Strings stay as JToken here; SetValue later converts them with ToObject against
                // the field's declared type.
                case 6: // string - keep as JToken
                    value = valueToken; // Keep as JToken
                    break;
            }
            
            return new DataEntryValueDTO(type, value);
        }
    }
}
