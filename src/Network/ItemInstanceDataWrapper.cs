/*
 * Converts item instance data between the game's dictionary of DataEntryKey to DataEntryValue and
 * a form with int keys and DTO values that a JSON serializer can handle. FromGameData casts each
 * key to int and converts each value. ToGameData reverses both steps, and ToItemInstanceData
 * copies that result into a new ItemInstanceData. A null source yields an empty result in both
 * directions.
 */
using System.Collections.Generic;
using System.Linq;

namespace FFSPeak.Network
{
    /// <summary>
    /// Converter that translates ItemInstanceData between in-game format and network DTO format
    /// Handles the complexity of converting between DataEntryKey/DataEntryValue and DTOs
    /// </summary>
    [System.Serializable]
    public class ItemInstanceDataWrapper
    {
        /// <summary>
        /// Store as int keys (enum values) and DTO values (serializable)
        /// </summary>
        public Dictionary<int, DataEntryValueDTO> Data;
        
        /// <summary>
        /// Starts with an empty dictionary so a freshly created wrapper never has null Data.
        /// </summary>
        public ItemInstanceDataWrapper()
        {
            Data = new Dictionary<int, DataEntryValueDTO>();
        }

        public ItemInstanceDataWrapper(Dictionary<int, DataEntryValueDTO> data)
        {
            // A null argument is replaced with an empty dictionary instead of being stored.
            Data = data ?? new Dictionary<int, DataEntryValueDTO>();
        }
        
        /// <summary>
        /// Convert from in-game ItemInstanceData to DTOs
        /// </summary>
        public static ItemInstanceDataWrapper FromGameData(Dictionary<DataEntryKey, DataEntryValue> gameData)
        {
            // A null game dictionary gives an empty wrapper; a null value inside it becomes a null
            // DTO through FromDataEntryValue.
            if (gameData == null)
                return new ItemInstanceDataWrapper();
            
            // Convert each key-value pair to DTO-compatible format
            var dataDict = gameData.ToDictionary(
                kvp => (int)kvp.Key,
                kvp => DataEntryValueDTO.FromDataEntryValue(kvp.Value)
            );
            
            return new ItemInstanceDataWrapper(dataDict);
        }
        
        /// <summary>
        /// Convert DTOs back to in-game ItemInstanceData
        /// </summary>
        public Dictionary<DataEntryKey, DataEntryValue> ToGameData()
        {
            // Data can still be null here because its setter is public, for example after a
            // deserializer assigns null.
            if (Data == null)
                return new Dictionary<DataEntryKey, DataEntryValue>();
            
            // Casting int to an enum succeeds for any number, so keys with no matching
            // DataEntryKey member pass through unchanged. A null DTO value becomes a null entry
            // value through ?.
            return Data.ToDictionary(
                kvp => (DataEntryKey)kvp.Key,
                kvp => kvp.Value?.ToDataEntryValue()
            );
        }

        /// <summary>
        /// Convert directly to ItemInstanceData
        /// </summary>
        public ItemInstanceData ToItemInstanceData()
        {
            var gameData = ToGameData();
            var itemInstanceData = new ItemInstanceData();
            foreach (var kvp in gameData)
            {
                // Indexer assignment overwrites any entry the new ItemInstanceData already holds
                // for that key.
                itemInstanceData.data[kvp.Key] = kvp.Value;
            }
            return itemInstanceData;
        }
    }
}
