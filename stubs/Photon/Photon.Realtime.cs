// Host stand-in: the networking library's room and player records (Photon.Realtime.Player, Room). There is no
// cloud here: PhotonNetwork keeps one offline room holding the local player. Plain code written for this plug-in's runs.
using System.Collections.Generic;
using System.Linq;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Realtime
{
    public class Player
    {
        protected internal Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        public string NickName { get; set; }
        public int ActorNumber { get; private set; }
        public string UserId { get; internal set; }
        public bool IsLocal { get; }
        public bool IsMasterClient => Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        internal Room(string name) { Name = name; }

        public string Name { get; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player GetPlayer(int actorNumber) => Players.TryGetValue(actorNumber, out var p) ? p : null;
        internal Player[] SortedPlayers => Players.Values.OrderBy(p => p.ActorNumber).ToArray();
    }
}
