// Stand-in for PUN's small types: the PunRPC attribute, RPC targets, message info and the server settings' RPC list.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public enum RpcTarget
    {
        All, Others, MasterClient, AllBuffered, OthersBuffered
    }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            SentServerTimestamp = timestamp;
            photonView = view;
        }

        public readonly Player Sender;
        public readonly int SentServerTimestamp;
        public readonly PhotonView photonView;
    }

    public class ServerSettings : ScriptableObject
    {
        // RPC names listed here travel as their index instead of their name.
        public List<string> RpcList = new List<string>();
    }
}
