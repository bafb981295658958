// Stand-in for PUN's PhotonView: a networked object's id, owner and RPC entry point, registered by view id.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        private int viewIdField;
        private bool removedFromLocalViewList;

        /// <summary>Setting a non-zero id registers the view under it, for Find and incoming RPCs.</summary>
        public int ViewID
        {
            get => viewIdField;
            set
            {
                Unregister();
                viewIdField = value;
                if (value == 0) return;
                Views[value] = this;
                removedFromLocalViewList = false;
            }
        }

        /// <summary>0 for room and scene objects, which the master client controls.</summary>
        public int OwnerActorNr { get; set; }

        public int CreatorActorNr => viewIdField / PhotonNetwork.MAX_VIEW_IDS;

        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);

        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        /// <summary>The view id of the root view of a network-instantiated object; 0 for scene views.</summary>
        public int InstantiationId { get; internal set; }

        public bool isRuntimeInstantiated { get; internal set; }

        public int Prefix { get; set; }

        public static PhotonView Find(int viewID) => Views.TryGetValue(viewID, out var view) && view != null ? view : null;

        internal static List<PhotonView> All => new List<PhotonView>(Views.Values);

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, target, null, false, parameters);

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.RPC(this, methodName, RpcTarget.Others, targetPlayer, false, parameters);

        internal void Unregister()
        {
            if (viewIdField != 0 && Views.TryGetValue(viewIdField, out var view) && ReferenceEquals(view, this)) Views.Remove(viewIdField);
            removedFromLocalViewList = true;
        }

        // A view destroyed by the engine rather than through PhotonNetwork.Destroy leaves the registry here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy()
        {
            if (!removedFromLocalViewList) Unregister();
        }
    }
}
