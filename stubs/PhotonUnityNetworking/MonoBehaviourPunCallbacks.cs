// Stand-in for PUN's MonoBehaviourPunCallbacks: a behaviour whose virtual callbacks the network layer calls.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        // Callbacks find their targets when they run, so enabling has nothing to register.
        public virtual void OnEnable()
        {
        }

        public virtual void OnConnectedToMaster()
        {
        }

        public virtual void OnCreatedRoom()
        {
        }

        public virtual void OnCreateRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnJoinedRoom()
        {
        }

        public virtual void OnJoinRoomFailed(short returnCode, string message)
        {
        }

        public virtual void OnLeftRoom()
        {
        }

        public virtual void OnPlayerEnteredRoom(Player newPlayer)
        {
        }

        public virtual void OnPlayerLeftRoom(Player otherPlayer)
        {
        }

        public virtual void OnMasterClientSwitched(Player newMasterClient)
        {
        }

        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
        {
        }

        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged)
        {
        }

        public virtual void OnRoomListUpdate(List<RoomInfo> roomList)
        {
        }

        // Every live, active and enabled callback component hears it, hidden ones too, as PUN's registered targets do.
        internal static void Each(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (var target in Resources.FindObjectsOfTypeAll<MonoBehaviourPunCallbacks>())
                if (target != null && target.isActiveAndEnabled) call(target);
        }
    }
}
