// Host stand-in: the networking library's property table (ExitGames.Client.Photon.Hashtable), a dictionary whose
// indexer gives null for a missing key. Plain code written for this plug-in's runs.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }
}
