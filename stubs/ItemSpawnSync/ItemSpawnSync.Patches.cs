// Host stand-in: the item-spawn-sync plug-in's spawner patch. It patches nothing here (there is no game to patch); the
// host raises OnItemsSpawned with RaiseItemsSpawned when its stand-in spawner has spawned items.
// Needs Photon.Pun.PhotonView from the Photon stand-ins.
using System;
using System.Collections.Generic;
using Photon.Pun;

namespace ItemSpawnSync.Patches
{
    public static class SpawnerSpawnItemsPatch
    {
        public static event Action<List<PhotonView>> OnItemsSpawned;
        public static void RaiseItemsSpawned(List<PhotonView> views) => OnItemsSpawned?.Invoke(views);
    }
}
