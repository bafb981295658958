// Stand-in harness for Photon: the relay address clients connect to, and the prefabs PhotonNetwork.Instantiate builds.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Photon.StandIn
{
    public static class Server
    {
        /// <summary>The relay PhotonNetwork.ConnectUsingSettings connects to, as "host:port".</summary>
        public static string Address = "127.0.0.1:5055";
    }

    public static class Prefabs
    {
        private static readonly Dictionary<string, Func<GameObject>> Makers = new Dictionary<string, Func<GameObject>>();

        /// <summary>Registers how to build the network prefab of that name (its PhotonViews get their ids afterwards).</summary>
        public static void Register(string name, Func<GameObject> make) => Makers[name] = make;

        internal static GameObject Make(string name)
        {
            if (Makers.TryGetValue(name, out var make)) return make();
            Debug.LogError("Photon: no prefab registered as '" + name + "'.");
            return null;
        }
    }
}
