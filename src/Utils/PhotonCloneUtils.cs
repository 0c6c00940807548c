/*
 * Clones a GameObject that carries PhotonViews on the local client and on every other client in
 * the room. Each client ends up with matching fresh ViewIDs on both the source and the clone.
 * CloneWithPhoton first does its checks. CloneLocalAndRpc then records the relative path of each
 * PhotonView in the source hierarchy, allocates one ID set for the source and one for the clone,
 * sends both to the others by RPC, and clones locally. Receivers find the source by its old ViewID
 * and run the same CloneLocal, so IDs are matched to objects by path and index on all sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Utils;

public class PhotonCloneUtils : MonoBehaviourPun
{
    private static PhotonCloneUtils instance;

    /// <summary>
    /// Lazily attaches this component to the GameUtils.instance GameObject, reusing one already
    /// there, so the RPC travels through that object's PhotonView. Returns null while
    /// GameUtils.instance does not exist.
    /// </summary>
    public static PhotonCloneUtils Instance
    {
        get
        {
            if (instance == null)
            {
                if (GameUtils.instance == null)
                {
                    Plugin.Logger.LogWarning("PhotonCloneUtils requires GameUtils.instance to exist");
                    return null;
                }

                GameObject host = GameUtils.instance.gameObject;
                instance = host.GetComponent<PhotonCloneUtils>();
                if (instance == null)
                {
                    instance = host.AddComponent<PhotonCloneUtils>();
                }
            }

            return instance;
        }
    }

    public static GameObject CloneWithPhoton(GameObject source, Transform parent)
    {
        if (source == null)
        {
            Plugin.Logger.LogWarning("CloneWithPhoton called with null source");
            return null;
        }

        if (Instance == null)
        {
            return null;
        }

        if (!Instance.EnsurePhotonViewValid())
        {
            Plugin.Logger.LogWarning("CloneWithPhoton requires a valid PhotonView on GameUtils (join a room first)");
            return null;
        }

        return Instance.CloneLocalAndRpc(source, parent);
    }

    private GameObject CloneLocalAndRpc(GameObject source, Transform parent)
    {
        PhotonView sourceView = source.GetComponent<PhotonView>();
        if (sourceView == null)
        {
            Plugin.Logger.LogWarning("CloneWithPhoton requires a PhotonView on the source object");
            return null;
        }

        // Captured before any IDs change, because receivers look the source up by this value.
        int sourceViewId = sourceView.ViewID;
        // Zero stands for no parent. It is used when parent is null or has no PhotonView, and
        // receivers then leave the clone unparented.
        int parentViewId = 0;
        if (parent != null)
        {
            PhotonView parentView = parent.GetComponent<PhotonView>();
            if (parentView != null)
            {
                parentViewId = parentView.ViewID;
            }
        }

        List<string> viewPaths = GetPhotonViewPaths(source.transform);
        if (viewPaths.Count == 0)
        {
            Plugin.Logger.LogWarning("CloneWithPhoton found no PhotonViews in source hierarchy");
        }

        // Entries pair with viewPaths by index. For example, with 3 views in the hierarchy each
        // array holds 3 IDs: the first array re-identifies the source's views and the second gives
        // the clone's views their IDs.
        int[] originalIds = AllocateViewIds(viewPaths.Count);
        int[] cloneIds = AllocateViewIds(viewPaths.Count);

        if (!EnsurePhotonViewValid())
        {
            Plugin.Logger.LogWarning("CloneWithPhoton requires a valid PhotonView on GameUtils (join a room first)");
            return null;
        }

        // Others get the source's pre-clone ViewID, the paths, both ID arrays and the sender's
        // pose, so they build the same clone and assign the same IDs.
        photonView.RPC("RpcCloneWithPhoton", RpcTarget.Others,
            sourceViewId,
            parentViewId,
            source.transform.position,
            source.transform.rotation,
            viewPaths.ToArray(),
            originalIds,
            cloneIds);

        return CloneLocal(source, parent, viewPaths, originalIds, cloneIds);
    }

    [PunRPC]
    private void RpcCloneWithPhoton(int sourceViewId, int parentViewId, Vector3 position, Quaternion rotation,
        string[] viewPaths, int[] originalIds, int[] cloneIds)
    {
        // If this client cannot find the source by its old ViewID, nothing is cloned here.
        PhotonView sourceView = PhotonView.Find(sourceViewId);
        if (sourceView == null)
        {
            Plugin.Logger.LogWarning($"RpcCloneWithPhoton: source PhotonView {sourceViewId} not found");
            return;
        }

        Transform parent = null;
        if (parentViewId != 0)
        {
            PhotonView parentView = PhotonView.Find(parentViewId);
            if (parentView != null)
            {
                parent = parentView.transform;
            }
        }

        CloneLocal(sourceView.gameObject, parent, new List<string>(viewPaths), originalIds, cloneIds, position,
            rotation);
    }

    private static GameObject CloneLocal(GameObject source, Transform parent, List<string> viewPaths, int[] originalIds,
        int[] cloneIds, Vector3? positionOverride = null, Quaternion? rotationOverride = null)
    {
        if (source == null)
        {
            return null;
        }

        // Zeroing the source's ViewIDs first means Instantiate copies PhotonViews with ID 0
        // instead of duplicates of the source's IDs.
        DisablePhotonViews(source.transform);

        // Receivers pass the sender's pose. The local caller passes none, so the source's own pose
        // is used.
        Vector3 position = positionOverride ?? source.transform.position;
        Quaternion rotation = rotationOverride ?? source.transform.rotation;
        var cloned = GameObject.Instantiate(source, position, rotation);

        if (parent != null)
        {
            cloned.transform.SetParent(parent, true);
        }

        // Paths are relative to each root and leave out the root's name. The same list therefore
        // finds matching objects in the source and in the clone, even though Instantiate renames
        // the clone's root.
        RecreatePhotonViewsWithIds(source.transform, viewPaths, originalIds);
        RecreatePhotonViewsWithIds(cloned.transform, viewPaths, cloneIds);
        return cloned;
    }

    private static void DisablePhotonViews(Transform root)
    {
        PhotonView rootView = root.GetComponent<PhotonView>();
        if (rootView != null)
        {
            Plugin.Logger.LogInfo(
                $"Disabling existing PhotonView on root '{root.gameObject.name}' with ViewID {rootView.ViewID}");
            rootView.ViewID = 0;
        }

        // Passing true also returns components on inactive objects, and GetComponentsInChildren
        // includes the root itself.
        foreach (PhotonView view in root.GetComponentsInChildren<PhotonView>(true))
        {
            Plugin.Logger.LogInfo(
                $"Disabling existing PhotonView on '{view.gameObject.name}' with ViewID {view.ViewID}");
            view.ViewID = 0;
        }
    }

    private static List<string> GetPhotonViewPaths(Transform root)
    {
        PhotonView[] views = root.GetComponentsInChildren<PhotonView>(true);
        var paths = new List<string>(views.Length);
        foreach (PhotonView view in views)
        {
            string path = GetRelativePath(root, view.transform);
            paths.Add(path);
        }

        return paths;
    }

    /// <summary>
    /// Walks up from target to build a slash-separated path. For root R and target R/Body/Hand, the
    /// loop collects Hand and then Body, which reversed gives "Body/Hand".
    /// </summary>
    private static string GetRelativePath(Transform root, Transform target)
    {
        if (root == target)
        {
            return string.Empty;
        }

        var parts = new List<string>();
        Transform current = target;
        while (current != null && current != root)
        {
            parts.Add(current.name);
            current = current.parent;
        }

        // The walk reached the top without meeting root, so target is not under it. The empty path
        // returned here is one that FindByRelativePath resolves to root.
        if (current != root)
        {
            return string.Empty;
        }

        parts.Reverse();
        return string.Join("/", parts);
    }

    private static Transform FindByRelativePath(Transform root, string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return root;
        }

        return root.Find(path);
    }

    private static void RecreatePhotonViewsWithIds(Transform root, List<string> viewPaths, int[] viewIds)
    {
        // Every view is zeroed first, so a view whose path or ID fails below keeps ID 0. On a
        // mismatched payload, all views under root stay at 0.
        DisablePhotonViews(root);
        if (viewIds == null || viewPaths.Count != viewIds.Length)
        {
            Plugin.Logger.LogWarning("RecreatePhotonViewsWithIds: invalid mapping payload");
            return;
        }

        for (int i = 0; i < viewPaths.Count; i++)
        {
            Transform target = FindByRelativePath(root, viewPaths[i]);
            if (target == null)
            {
                Plugin.Logger.LogWarning($"RecreatePhotonViewsWithIds: missing target transform for path '{viewPaths[i]}'");
                continue;
            }
            // A zero entry comes from a failed allocation or from allocating while not in a room.
            if (viewIds[i] == 0)
            {
                Plugin.Logger.LogWarning($"RecreatePhotonViewsWithIds: invalid ViewID for path '{viewPaths[i]}'");
                continue;
            }
            PhotonView view = target.gameObject.GetComponent<PhotonView>();
            view.ViewID = viewIds[i];
            Plugin.Logger.LogInfo(
                $"Recreated PhotonView on '{target.name}' with ViewID {viewIds[i]} at path '{viewPaths[i]}'");
        }
    }

    /// <summary>
    /// Returns count IDs, all 0 when not in a room. Each ID is obtained by allocating on a
    /// throwaway object's PhotonView, reading the assigned ViewID, then destroying that object
    /// immediately.
    /// </summary>
    private static int[] AllocateViewIds(int count)
    {
        var ids = new int[count];
        if (!PhotonNetwork.InRoom)
        {
            Plugin.Logger.LogWarning("AllocateViewIds requires PhotonNetwork.InRoom");
            return ids;
        }

        for (int i = 0; i < count; i++)
        {
            GameObject tempObject = new GameObject("PhotonViewIdAllocator");
            PhotonView tempView = tempObject.AddComponent<PhotonView>();
            bool allocated = PhotonNetwork.AllocateViewID(tempView);
            ids[i] = allocated ? tempView.ViewID : 0;
            GameObject.DestroyImmediate(tempObject);
        }

        return ids;
    }

    private bool EnsurePhotonViewValid()
    {
        if (photonView == null)
        {
            return false;
        }

        if (!PhotonNetwork.InRoom)
        {
            return false;
        }

        // The host view must also have a non-zero ViewID, since 0 is the value this class treats
        // as unassigned.
        return photonView.ViewID != 0;
    }
}
