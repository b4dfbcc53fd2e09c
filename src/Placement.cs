using System;
using System.Collections.Generic;
using HarmonyLib;

namespace Calvezo.TamePickup
{
    /// <summary>
    /// Releases a carried creature where its item is dropped, and deletes the parked original once
    /// the server has its replacement.
    /// </summary>
    static class Placement
    {
        /// <summary>
        /// The replacements seen this session; a new session is noticed here as well.
        /// </summary>
        static readonly PendingDeletes.Sightings Sightings = new PendingDeletes.Sightings();

        /// <summary>
        /// Once a session, entries dated after the world's time are discarded: the world was rolled
        /// back past their release, so their parked originals are the only copies and stay.
        /// </summary>
        internal static void CheckPendingDeletesForRollback()
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || ZDOMan.instance == null ||
                !Sightings.ForSession(ZDOMan.GetSessionID()))
                return;

            var discarded = PendingDeletes.DiscardRolledBack(
                player.m_customData, ZNet.instance.GetWorldUID(), ZNet.instance.GetTimeSeconds());
            foreach (var entry in discarded)
                TamePickupPlugin.Log.LogWarning(
                    $"The world is older than the release of token {entry.Token}; its parked original is kept.");
            if (discarded.Count > 0)
                CharacterSave.Save("discarding rolled-back deletes");
        }

        /// <summary>
        /// Records the replacements in the lists that the server has, then deletes each parked
        /// original of this world's pending entries whose replacement was seen.
        /// </summary>
        internal static void ResolvePendingDeletes(List<ZDO> near, List<ZDO> distant)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null)
                return;
            var entries = PendingDeletes.ForWorld(
                PendingDeletes.Read(player.m_customData), ZNet.instance.GetWorldUID());
            if (entries.Count == 0)
                return;

            RecordSightings(near);
            RecordSightings(distant);
            var deleted = DeleteOriginals(near, entries, player.m_customData);
            deleted |= DeleteOriginals(distant, entries, player.m_customData);
            if (deleted)
                CharacterSave.Save("deleting a parked original");
        }

        static void RecordSightings(List<ZDO> zdos)
        {
            var isServer = ZNet.instance.IsServer();
            var session = ZDOMan.GetSessionID();
            foreach (var zdo in zdos)
            {
                var replaced = zdo.GetLong(Parking.ReplacesHash, 0L);
                if (replaced != 0L && PendingDeletes.ServerHasReplacement(
                        isServer, zdo.m_uid.UserID, session, () => ZDOMan.instance.IsSent(zdo.m_uid)))
                    Sightings.Add(replaced, zdo.GetPrefab());
            }
        }

        static bool DeleteOriginals(
            List<ZDO> zdos, List<PendingDeletes.Entry> entries, IDictionary<string, string> customData)
        {
            var deleted = false;
            for (var i = zdos.Count - 1; i >= 0; i--)
            {
                var zdo = zdos[i];
                var prefab = zdo.GetPrefab();
                if (!Parking.IsParked(zdo) || !PendingDeletes.HasPrefab(entries, prefab) ||
                    !PendingDeletes.TryFind(entries, zdo.GetLong(Parking.TokenHash, 0L), prefab, out var entry) ||
                    !Sightings.Seen(entry.Token, entry.PrefabHash))
                    continue;

                zdos.RemoveAt(i);
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                PendingDeletes.Remove(customData, entry.Token, entry.PrefabHash);
                TamePickupPlugin.Log.LogInfo($"Deleted the parked original {zdo.m_uid} of token {entry.Token}.");
                deleted = true;
            }
            return deleted;
        }

        /// <summary>
        /// Makes the creature anew from the item's snapshot where the player stands. A refusal is shown
        /// to the player and the item stays.
        /// </summary>
        static bool Release(Player player, Inventory inventory, ItemDrop.ItemData item)
        {
            var data = CarriedData.ReadFrom(item.m_customData);
            byte[] snapshot = null;
            var prefabHash = 0;
            if (data != null && !CarriedData.TryDecodeSnapshot(data.Snapshot, out snapshot, out prefabHash))
                data = null;
            var refusal = CarriedData.ReleaseRefusal(
                TamePickupPlugin.Enabled.Value, data, ZNet.instance.GetWorldUID(), item.m_shared.m_name);
            if (refusal != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, refusal);
                return false;
            }

            var position = player.transform.position;
            var zdo = ZDOMan.instance.CreateNewZDO(position, prefabHash);
            zdo.Deserialize(new ZPackage(snapshot));
            zdo.SetPosition(position);
            zdo.Set(Parking.ReplacesHash, data.Token);
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);

            inventory.RemoveItem(item);
            PendingDeletes.Add(player.m_customData, data.Token, prefabHash, data.WorldUid,
                ZNet.instance.GetTimeSeconds());
            CharacterSave.Save("releasing " + data.Label);
            player.Message(MessageHud.MessageType.Center, data.Label + " released");
            TamePickupPlugin.Log.LogInfo($"Released {data.Prefab} {zdo.m_uid} (token {data.Token}) at {position}.");
            return true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        static class ReleasePatch
        {
            /// <summary>
            /// A player's carried item is never dropped as an item: the creature is released, or the
            /// item stays.
            /// </summary>
            static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
            {
                if (!(__instance is Player player) || !CarriedItem.IsCarried(item))
                    return true;
                __result = false;
                try
                {
                    __result = Release(player, inventory, item);
                }
                catch (Exception ex)
                {
                    TamePickupPlugin.Log.LogError($"Releasing {item.m_shared.m_name} failed; the item stays: {ex}");
                }
                return false;
            }
        }
    }
}
