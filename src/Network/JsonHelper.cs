/*
 * Lets Unity's JsonUtility, which cannot handle a bare array at the top level, read and write
 * arrays by wrapping them in an object with a single items field.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    public static class JsonHelper
    {
        [System.Serializable]
        private class Wrapper<T>
        {
            public T[] items;
        }

        public static T[] FromJson<T>(string json)
        {
            // Input that does not start with '[' is read as one object and returned as a
            // one-element array.
            if (json.TrimStart().StartsWith("["))
            {
                string newJson = "{\"items\":" + json + "}";
                var wrapper = JsonUtility.FromJson<Wrapper<T>>(newJson);
                return wrapper.items;
            }
            else
            {
                T single = JsonUtility.FromJson<T>(json);
                return new T[] { single };
            }
        }

        public static string ToJson<T>(T[] array, bool prettyPrint = false)
        {
            Wrapper<T> wrapper = new Wrapper<T>();
            wrapper.items = array;
            string json = JsonUtility.ToJson(wrapper, prettyPrint);
            json = json.Substring(9, json.Length - 10);
            return json;
        }
    }
}
