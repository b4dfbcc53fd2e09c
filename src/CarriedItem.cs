/*
 * Turns items carrying CarriedData into opaque single-item cargo and keeps that cargo away from
 * game features that would store, consume or destroy it. Apply gives each carried item its own
 * copy of the shared item data, with a new name, description and limits. Harmony patches on
 * inventory adds, inventory loads and ground item loads send every arrival through SafeApply.
 * Other patches refuse carried items at item stands, armor stands, catapults and the known-item
 * list, and keep them when an inventory is cleared of unequipped items. The incinerator patches
 * refuse a whole burn whenever a carried item is inside, using a private response code that the
 * response patch turns into a message for the local player.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace Calvezo.TamePickup
{
    static class CarriedItem
    {
        public const string FallbackItemPrefab = "TrophyDeer";
        const string FallbackName = "Carried creature";
        public const string Description = "A carried creature. Drop it to release it here.";

        // The table holds no strong references to the shared data.
        static readonly object Marker = new object();
        /// <summary>
        /// Every value is Marker, so only the presence of a key matters: it tells Apply whether a
        /// shared data object is one of its own copies or the prefab's.
        /// </summary>
        static readonly ConditionalWeakTable<ItemDrop.ItemData.SharedData, object> Copies =
            new ConditionalWeakTable<ItemDrop.ItemData.SharedData, object>();
        // Private member clone: bypasses the prefab's shared data, and can see
        // the private fields a public copy constructor keeps out.
        static readonly System.Reflection.MethodInfo MemberwiseCloneMethod = typeof(object)
            .GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance |
                                           System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// These flags keep the error logs of the armor stand and known-item patches to one each.
        /// They are set once and never cleared.
        /// </summary>
        static bool _armorStandFailureLogged;
        static bool _knownItemFailureLogged;

        // Incinerator refuses carried cargo instead of destroying it.
        // A code the game never sends.
        const int IncineratorRefusedCarried = 100;
        const string IncineratorRefusal = "Carried creatures can't be obliterated. Take them out first.";

        public static bool IsCarried(ItemDrop.ItemData item)
        {
            return item?.m_customData != null && CarriedData.IsCarried(item.m_customData);
        }

        public static void Apply(ItemDrop.ItemData item)
        {
            if (!IsCarried(item))
                return;
            if (item.m_shared == null)
                return;
            // The item already holds its own copy, so repeated calls from several patches change
            // nothing.
            if (Copies.TryGetValue(item.m_shared, out _))
                return;

            // Everything below changes only the copy, so the prefab and other items of the same
            // type keep their name and stats.
            var shared = (ItemDrop.ItemData.SharedData)MemberwiseCloneMethod.Invoke(item.m_shared, null);
            shared.m_name = LabelOf(item);
            // A stack size of 1 keeps two carried creatures from merging into one stack.
            shared.m_maxStackSize = 1;
            shared.m_description = Description;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_value = 0;
            Copies.Add(shared, Marker);
            item.m_shared = shared;
        }

        // Builds a fresh item from the prefab's own item data.
        public static ItemDrop.ItemData Create(GameObject itemPrefab, CarriedData data)
        {
            // Every missing or invalid input throws instead of returning null.
            if (itemPrefab == null)
                throw new ArgumentException("No item prefab.", nameof(itemPrefab));
            if (data == null)
                throw new ArgumentException("No carried data.", nameof(data));
            if (data.Prefab == null || data.Snapshot == null || data.Label == null)
                throw new ArgumentException("Carried data needs Prefab, Snapshot and Label.", nameof(data));

            var itemDrop = itemPrefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
                throw new ArgumentException(itemPrefab.name + " is not an item.", nameof(itemPrefab));
            // The prefab must be the exact object ObjectDB holds under its name; the prefabs
            // returned by ItemPrefabFor come from those lookups.
            if (ObjectDB.instance == null ||
                ObjectDB.instance.GetItemPrefab(itemPrefab.name) != itemPrefab)
                throw new ArgumentException(itemPrefab.name + " is not an ObjectDB item prefab.", nameof(itemPrefab));

            // WriteTo must run before Apply, because Apply returns at once for an item that
            // doesn't carry the data yet.
            var item = itemDrop.m_itemData.Clone();
            item.m_stack = 1;
            item.m_dropPrefab = itemPrefab;
            item.m_worldLevel = (byte)Game.m_worldLevel;
            data.WriteTo(item.m_customData);
            Apply(item);
            return item;
        }

        // The creature's own trophy prefab (most drop one), else the deer's.
        // Null means none to use - the caller must release, not lose, it.
        public static GameObject ItemPrefabFor(Character creature)
        {
            var db = ObjectDB.instance;
            if (db == null)
                return null;

            var drops = creature != null ? creature.GetComponent<CharacterDrop>() : null;
            if (drops != null && drops.m_drops != null)
            {
                foreach (var drop in drops.m_drops)
                {
                    if (drop == null || drop.m_prefab == null)
                        continue;
                    // Looking up by name returns the registered ObjectDB prefab. The first drop
                    // that is a trophy wins, in drop-list order.
                    var candidate = db.GetItemPrefab(drop.m_prefab.name);
                    if (IsItemOfType(candidate, ItemDrop.ItemData.ItemType.Trophy))
                        return candidate;
                }
            }

            var fallback = db.GetItemPrefab(FallbackItemPrefab);
            return fallback != null && fallback.GetComponent<ItemDrop>() != null
                ? fallback
                : null;
        }

        static bool IsItemOfType(GameObject prefab, ItemDrop.ItemData.ItemType type)
        {
            if (prefab == null)
                return false;
            var item = prefab.GetComponent<ItemDrop>();
            // False when the prefab has no ItemDrop or no shared data.
            return item != null && item.m_itemData?.m_shared != null
                ? item.m_itemData.m_shared.m_itemType == type
                : false;
        }

        static string LabelOf(ItemDrop.ItemData item)
        {
            // ReadFrom needs every field. If it fails, the raw label entry alone is tried, and a
            // blank result falls back to the generic name.
            var label = CarriedData.ReadFrom(item.m_customData)?.Label;
            if (string.IsNullOrWhiteSpace(label))
                item.m_customData.TryGetValue(CarriedData.KeyLabel, out label);
            return !string.IsNullOrWhiteSpace(label) ? label : FallbackName;
        }

        // Every attach path goes through here: an exception may not propagate
        // into input, load or network code. A missed path leaves an opaque
        // item, never a crash.
        static void SafeApply(ItemDrop.ItemData item)
        {
            try
            {
                Apply(item);
            }
            catch (Exception ex)
            {
                TamePickupPlugin.Log.LogError($"Failed to set up carried item: {ex}");
            }
        }

        /// <summary>
        /// True if any item in the incinerator's container is carried. An incinerator without a
        /// container counts as holding none.
        /// </summary>
        static bool HoldsCarried(Incinerator incinerator)
        {
            return incinerator.m_container != null &&
                incinerator.m_container.GetInventory() is Inventory inventory &&
                inventory.m_inventory.Exists(IsCarried);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
        static class AddItemPatch
        {
            // A prefix, so the item is converted before the inventory stores or stacks it.
            static void Prefix(ItemDrop.ItemData item)
            {
                SafeApply(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        static class AddItemAtPatch
        {
            static void Prefix(ItemDrop.ItemData item)
            {
                SafeApply(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
            new[]
            {
                typeof(ItemDrop.ItemData),
                typeof(int),
                typeof(int),
                typeof(int),
                typeof(bool),
            })]
        static class AddItemAmountAtPatch
        {
            static void Prefix(ItemDrop.ItemData item)
            {
                SafeApply(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) })]
        static class LoadPatch
        {
            // A postfix: after an inventory is rebuilt from a package, each item goes through
            // Apply again and becomes cargo from its custom data.
            static void Postfix(Inventory __instance)
            {
                foreach (var item in __instance.m_inventory)
                    SafeApply(item);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Load))]
        static class GroundLoadPatch
        {
            /// <summary>
            /// Does the same for an item lying on the ground when its object loads.
            /// </summary>
            static void Postfix(ItemDrop __instance)
            {
                SafeApply(__instance.m_itemData);
            }
        }

        [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.LoadFromExternalZDO))]
        static class GroundLoadExternalPatch
        {
            static void Postfix(ItemDrop __instance)
            {
                SafeApply(__instance.m_itemData);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.RemoveUnequipped))]
        static class RemoveUnequippedPatch
        {
            /// <summary>
            /// Replaces the game's method. It removes items that are neither quest items, equipped
            /// nor carried, signals the change, and returns false so the original is skipped.
            /// </summary>
            static bool Prefix(Inventory __instance)
            {
                __instance.m_inventory.RemoveAll(x =>
                    !x.m_shared.m_questItem && !x.m_equipped && !IsCarried(x));
                __instance.Changed();
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.CanAttach))]
        static class ItemStandCanAttachPatch
        {
            static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                // Items that aren't carried go on to the game's own check.
                if (!IsCarried(item))
                    return true;
                // Don't store cargo outside the inventory.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.CanAttach),
            new[] { typeof(ArmorStand.ArmorStandSlot), typeof(ItemDrop.ItemData) })]
        static class ArmorStandCanAttachPatch
        {
            static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                // If the carry check itself throws, control falls through and the item is refused,
                // so an unreadable item is never attached.
                try { if (!IsCarried(item)) return true; }
                catch (Exception ex)
                {
                    if (!_armorStandFailureLogged)
                    {
                        _armorStandFailureLogged = true;
                        TamePickupPlugin.Log.LogError($"Checking an item for an armor stand failed (logged once); it isn't attached: {ex}");
                    }
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownItem))]
        static class AddKnownItemPatch
        {
            static bool Prefix(ItemDrop.ItemData item)
            {
                // Returning false skips marking a carried item as known. On an exception the
                // game's method runs as usual.
                try { return !IsCarried(item); }
                catch (Exception ex)
                {
                    if (!_knownItemFailureLogged)
                    {
                        _knownItemFailureLogged = true;
                        TamePickupPlugin.Log.LogError($"Checking an item before marking it known failed (logged once): {ex}");
                    }
                    return true;
                }
            }
        }

        [HarmonyPatch(typeof(Catapult), nameof(Catapult.CanItemBeLoaded))]
        static class CatapultCanItemBeLoadedPatch
        {
            static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                // A carried item can never be loaded into the catapult.
                if (!IsCarried(item))
                    return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Incinerator), "RPC_RequestIncinerate")]
        static class IncineratorRequestPatch
        {
            static bool Prefix(Incinerator __instance, long uid)
            {
                // Only the owner of the incinerator's object answers. Other peers, or an
                // incinerator without cargo, leave the request to the game.
                if (!__instance.m_nview.IsOwner() || !HoldsCarried(__instance))
                    return true;
                // Sends the refusal code back to the requesting peer and skips the burn.
                __instance.m_nview.InvokeRPC(uid, "RPC_IncinerateRespons", IncineratorRefusedCarried);
                return false;
            }
        }

        // The cargo is re-checked the moment the coroutine would destroy it: a
        // carry could land while the lid is still rising.
        [HarmonyPatch]
        static class IncinerateCoroutinePatch
        {
            static System.Reflection.MethodBase TargetMethod()
            {
                return AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Incinerator), "Incinerate"));
            }

            /// <summary>
            /// Acts only when the enumerator's state is 1; every other step runs as usual.
            /// </summary>
            static bool Prefix(object __instance, ref bool __result)
            {
                var machine = Traverse.Create(__instance);
                if (machine.Field<int>("<>1__state").Value != 1)
                    return true;
                var incinerator = machine.Field<Incinerator>("<>4__this").Value;
                // A missing incinerator, an invalid network view or no cargo lets the burn go on.
                if (incinerator == null || !incinerator.m_nview.IsValid() ||
                    !HoldsCarried(incinerator))
                    return true;
                // Undoes a burn already under way: the lever animation returns for everyone and
                // the incinerator is free again before the requester hears the refusal.
                incinerator.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_AnimateLeverReturn");
                incinerator.isInUse = false;
                incinerator.m_nview.InvokeRPC(
                    machine.Field<long>("uid").Value,
                    "RPC_IncinerateRespons", IncineratorRefusedCarried);
                // State -1 together with a false result ends the coroutine, so the destroying step
                // never runs.
                machine.Field<int>("<>1__state").Value = -1;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Incinerator), "RPC_IncinerateRespons")]
        static class IncineratorResponsePatch
        {
            static bool Prefix(int r)
            {
                // Any other code goes to the game's handler. This code is shown as a centered
                // message, and the game's handler is skipped.
                if (r != IncineratorRefusedCarried)
                    return true;
                var player = Player.m_localPlayer;
                if (player != null)
                    player.Message(MessageHud.MessageType.Center, IncineratorRefusal);
                return false;
            }
        }
    }
}
