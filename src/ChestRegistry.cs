using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace prinerix.ChestCategories;

/// <summary>
/// The chests loaded in the world. The game creates and destroys them as the
/// player moves, so the set is fed by the Awake patch and pruned now and then.
/// </summary>
internal static class ChestRegistry
{
    private static readonly HashSet<Container> Chests = new HashSet<Container>();

    // Only built once GameAccess.Ready has said both members exist.
    private static readonly Func<Container, long, bool> CheckAccess =
        AccessTools.MethodDelegate<Func<Container, long, bool>>(GameAccess.CheckAccess);

    private static readonly AccessTools.FieldRef<Container, ZNetView> NetView =
        AccessTools.FieldRefAccess<Container, ZNetView>(GameAccess.NetView);

    internal static void Register(Container chest)
    {
        Chests.Add(chest);
    }

    internal static void SeedFromScene()
    {
        foreach (Container chest in UnityEngine.Object.FindObjectsOfType<Container>())
        {
            Register(chest);
        }
    }

    /// <summary>
    /// Forgets the chests the game has destroyed (unloaded or torn down).
    /// </summary>
    internal static void Prune()
    {
        Chests.RemoveWhere(chest => chest == null);
    }

    /// <summary>
    /// A chest somebody built: tombstones and other containers that are not
    /// pieces are never tagged or sorted.
    /// </summary>
    internal static bool IsStorage(Container chest)
    {
        if (chest == null || !Chests.Contains(chest))
        {
            return false;
        }

        ZNetView nview = NetViewOf(chest);
        return nview != null && nview.IsValid() && chest.GetComponent<Piece>() != null;
    }

    // The chest's own privacy check (private chests belong to their builder).
    internal static bool CanUse(Container chest, long playerId) => CheckAccess(chest, playerId);

    /// <summary>
    /// Fills the list with the storage chests within the radius that the
    /// player may use, nearest first.
    /// </summary>
    internal static void Find(Vector3 position, float radius, long playerId, List<Container> list)
    {
        list.Clear();
        foreach (Container chest in Chests)
        {
            if (IsStorage(chest) && Vector3.Distance(position, chest.transform.position) <= radius
                && CanUse(chest, playerId))
            {
                list.Add(chest);
            }
        }

        list.Sort((a, b) => Vector3.Distance(position, a.transform.position)
            .CompareTo(Vector3.Distance(position, b.transform.position)));
    }

    internal static ZNetView NetViewOf(Container chest) => NetView(chest);
}
