// Stand-in for ExitGames.Client.Photon.Hashtable: a dictionary whose indexer gives null for a missing key.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable()
        {
        }

        internal Hashtable(IDictionary<object, object> copy) : base(copy)
        {
        }

        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}
