// Stand-in for PUN's PhotonHandler: a hidden behaviour that sends and dispatches network messages each frame on the main thread.
using UnityEngine;

namespace Photon.Pun
{
    internal sealed class PhotonHandler : MonoBehaviour
    {
        private static PhotonHandler _instance;

        internal static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("PhotonMono") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<PhotonHandler>();
        }

        private void Update() => PhotonNetwork.NetworkingClient.Service();
    }
}
