// Stand-in for Photon networking: players, views and RPCs with no network. A view keeps each RPC
// sent through it so the host can show who was sent what.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;
        public int ActorNumber;

        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static Player LocalPlayer;
    }

    public class PhotonView : MonoBehaviour
    {
        private static int _lastViewID;

        public int ViewID = ++_lastViewID;
        public Player Owner;
        public readonly List<(string method, Player target)> sent = new List<(string method, Player target)>();

        public bool IsMine => Owner != null && Owner == PhotonNetwork.LocalPlayer;

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            sent.Add((methodName, targetPlayer));
    }
}
