/*
 * Decides which containers count as player-built chests that get labels, and normalizes instance
 * names for settings lookup.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ChestTag
{
    internal static class ChestRules
    {
        private static readonly HashSet<string> Buildable = new HashSet<string>();
        private static bool _buildableReady;

        internal static string PrefabName(GameObject go)
        {
            // 'Chest(Clone)' becomes 'Chest', so instance names compare with prefab names.
            return go.name.Replace("(Clone)", string.Empty).Trim();
        }

        internal static bool IsPlayerChest(Container container)
        {
            // Rejects non-pieces, tombstones and containers on wagons or ships; types with their
            // own settings pass at once.
            if (container == null || container.GetComponent<Piece>() == null) return false;
            if (container.GetComponent<TombStone>() != null) return false;
            if (container.m_wagon != null || container.GetComponentInParent<Ship>() != null) return false;
            string name = PrefabName(container.gameObject);
            if (ChestTagPlugin.GetTypeSettings(name) != ChestTagPlugin.OtherSettings) return true;
            // Otherwise accept only pieces that a build tool can place.
            EnsureBuildable();
            return Buildable.Contains(name);
        }

        private static void EnsureBuildable()
        {
            // Filled once from every build tool's piece table after the item database has items;
            // until then unknown types are rejected.
            if (_buildableReady || ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
                return;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop != null ? drop.m_itemData.m_shared.m_buildPieces : null;
                if (table == null) continue;
                foreach (GameObject piece in table.m_pieces)
                    if (piece != null) Buildable.Add(piece.name);
            }
            _buildableReady = true;
        }
    }
}
