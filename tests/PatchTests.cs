/*
 * Checks the game-side effects of the Harmony patches in the example world. Carried items get
 * their own shared data however they reach an inventory or the ground. They survive
 * RemoveUnequipped and are refused by item stands, armour stands, the catapult, the known-item
 * list and the incinerator. Parked creature ZDOs get no instance and do not hold back area
 * readiness. Every test starts from World.Create and builds its items with Host.Plain and
 * Host.Carried.
 */
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Calvezo.TamePickup.Tests
{
    /// <summary>What the patches of CarriedItem and Parking change in the game.</summary>
    public class PatchTests
    {
        /// <summary>
        /// Drops the item as a ZDO at the player and lets ZNetScene.Update spawn it. The item data
        /// returned is therefore what was loaded back from that ZDO.
        /// </summary>
        static ItemDrop GroundItem(ItemDrop.ItemData item)
        {
            var zdo = ItemDrop.DropItem(item, Player.m_localPlayer.transform.position);
            ZNetScene.instance.Update();
            return ZNetScene.instance.FindInstance(zdo).GetComponent<ItemDrop>();
        }

        [Fact]
        public void CarriedItemsGetTheirOwnSharedDataWhereverTheyArrive()
        {
            World.Create();
            // Each item below enters through a different AddItem overload, so every entry path
            // gets the renaming.
            var inventory = new Inventory(4, 2);
            var plain = Host.Plain();
            inventory.AddItem(plain);
            var carried = Host.Carried(1L, "Wolf ★ — Rex");
            inventory.AddItem(carried);
            var damaged = Host.Carried(2L, "Stored");
            // Without its world entry the record no longer reads (see RulesTests), yet the item is
            // still expected to be named Stored.
            damaged.m_customData.Remove(CarriedData.KeyPrefix + "world");
            inventory.AddItem(damaged, new Vector2i(3, 0));
            // A whitespace-only label falls back to the generic name Carried creature.
            var blank = Host.Carried(3L, " ");
            inventory.AddItem(blank, 1, 3, 1, true);

            // The plain trophy keeps its own name, so only carried items receive new shared data.
            Assert.Equal("Wolf trophy", plain.m_shared.m_name);
            // A stack limit of 1 keeps two carried creatures from merging into one stack.
            Assert.Equal(("Wolf ★ — Rex", 1, CarriedItem.Description),
                (carried.m_shared.m_name, carried.m_shared.m_maxStackSize, carried.m_shared.m_description));
            Assert.Equal("Stored", damaged.m_shared.m_name);
            Assert.Equal("Carried creature", blank.m_shared.m_name);

            // Round trip through Save and Load. Load replaces the four items already there, and
            // the loaded carried item must be renamed as well.
            var saved = new ZPackage();
            new Inventory(1, 1) { m_inventory = { Host.Carried(4L, "Saved") } }.Save(saved);
            inventory.Load(new ZPackage(saved.GetArray()));
            Assert.Equal("Saved", Assert.Single(inventory.m_inventory).m_shared.m_name);

            Assert.Equal("Ground", GroundItem(Host.Carried(5L, "Ground")).m_itemData.m_shared.m_name);
            var external = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            ItemDrop.SaveToZDO(Host.Carried(6L, "External"), external);
            var drop = GroundItem(Host.Plain());
            drop.LoadFromExternalZDO(external);
            Assert.Equal("External", drop.m_itemData.m_shared.m_name);
        }

        [Fact]
        public void DeathKeepsCarriedEquippedAndQuestItems()
        {
            World.Create();
            var carried = Host.Carried(1L, "Wolf");
            var equipped = Host.Plain();
            equipped.m_equipped = true;
            var quest = Host.Plain();
            quest.m_shared = new ItemDrop.ItemData.SharedData { m_name = "Key", m_questItem = true };
            var inventory = new Inventory(4, 1);
            foreach (var item in new[] { carried, equipped, quest, Host.Plain() })
                inventory.AddItem(item);

            // Only the fourth item, the plain unequipped trophy, may go; the survivors keep their
            // order.
            inventory.RemoveUnequipped();

            Assert.Equal(new[] { carried, equipped, quest }, inventory.m_inventory);
        }

        [Fact]
        public void StandsCatapultAndKnownItemsRefuseCarriedItems()
        {
            World.Create();
            var carried = Host.Carried(1L, "Wolf");
            var plain = Host.Plain();
            // Both the stand and the slot accept trophies, so the plain trophy passes and a
            // refusal of the carried one has nothing to do with its item type.
            var stand = new ItemStand { m_supportedTypes = { ItemType.Trophy } };
            var slot = new ArmorStand.ArmorStandSlot { m_supportedTypes = { ItemType.Trophy } };
            var catapult = new Catapult();
            var player = Player.m_localPlayer;
            player.GetInventory().AddItem(carried);
            player.AddKnownItem(carried);
            player.AddKnownItem(plain);

            Assert.Equal((false, true), (stand.CanAttach(carried), stand.CanAttach(plain)));
            Assert.Equal((false, true), (new ArmorStand().CanAttach(slot, carried), new ArmorStand().CanAttach(slot, plain)));
            Assert.Equal((false, true), (catapult.CanItemBeLoaded(carried), catapult.CanItemBeLoaded(plain)));
            // Only the plain trophy's name may end up in m_knownMaterial.
            Assert.Equal(new[] { "Wolf trophy" }, player.m_knownMaterial);
        }

        [Fact]
        public void TheIncineratorBurnsNoCarriedItem()
        {
            const string refusal = "Carried creatures can't be obliterated. Take them out first.";
            World.Create();
            // The incinerator prefab is assembled from a Container and an Incinerator. It is then
            // spawned from a ZDO carrying the stable hash of the prefab name, so that
            // ZNetScene.Update creates the instance.
            var prefab = World.Prefab("incinerator");
            prefab.AddComponent<Container>();
            prefab.AddComponent<Incinerator>();
            ZDOMan.instance.CreateNewZDO(Player.m_localPlayer.transform.position, "incinerator".GetStableHashCode());
            ZNetScene.instance.Update();
            var incinerator = World.Instances<Incinerator>()[0];
            var items = incinerator.m_container.GetInventory();

            // A carried item inside: the owner refuses at once.
            items.AddItem(Host.Carried(1L, "Wolf"));
            // Host.Watch collects output from this point on, so each check sees only what followed
            // it.
            var seen = Host.Watch();
            Assert.True(incinerator.Interact(Player.m_localPlayer, false, false));
            Assert.Contains(refusal, seen.ToString());
            Assert.False(incinerator.isInUse);

            // One that lands after the lever was pulled: the burn stops, the lever comes back.
            items.m_inventory.Clear();
            items.AddItem(Host.Plain());
            incinerator.Interact(Player.m_localPlayer, false, false);
            // This carried item arrives after Interact started the burn, so the refusal has to
            // come during the next frame rather than at Interact.
            items.AddItem(Host.Carried(2L, "Deer"));
            seen = Host.Watch();
            World.Frame();
            Assert.Contains(refusal, seen.ToString());
            Assert.Equal(2, items.m_inventory.Count);
            Assert.Equal((false, false), (incinerator.isInUse, incinerator.m_leverDown));

            // None: the items burn.
            items.m_inventory.RemoveAt(1);
            incinerator.Interact(Player.m_localPlayer, false, false);
            World.Frame();
            Assert.Empty(items.m_inventory);
        }

        [Fact]
        public void ParkedCreaturesStayHiddenAndDontHoldTheAreaBack()
        {
            World.Create();
            var near = ZDOMan.instance.CreateNewZDO(new Vector3(3f, World.Ground, 3f), "Wolf".GetStableHashCode());
            // The second wolf is over 130 metres along x, far from the first.
            var distant = ZDOMan.instance.CreateNewZDO(new Vector3(133f, World.Ground, 5f), "Wolf".GetStableHashCode());
            Parking.Park(near, near.GetPosition(), 55L, 1L);
            Parking.Park(distant, distant.GetPosition(), 55L, 2L);

            ZNetScene.instance.Update();

            Assert.Equal((null, null), (ZNetScene.instance.FindInstance(near), ZNetScene.instance.FindInstance(distant)));
            // The parked wolves do not count against readiness. An unparked wolf nearby makes the
            // area not ready, which shows the check still runs.
            Assert.True(ZNetScene.instance.IsAreaReady(World.SpawnPoint));
            ZDOMan.instance.CreateNewZDO(new Vector3(4f, World.Ground, 4f), "Wolf".GetStableHashCode());
            Assert.False(ZNetScene.instance.IsAreaReady(World.SpawnPoint));
        }

        [Fact]
        public void AParkedCreatureShownWhileOffStaysReleased()
        {
            World.Create();
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(3f, World.Ground, 3f), "Wolf".GetStableHashCode());
            Parking.Park(zdo, zdo.GetPosition(), 55L, 1L);

            // One update while switched off shows the parked wolf. It must then stay released
            // after switching back on, with the parked-by field set to 0 rather than removed,
            // since the read default is -1.
            TamePickupPlugin.Enabled.Value = false;
            ZNetScene.instance.Update();
            TamePickupPlugin.Enabled.Value = true;
            ZNetScene.instance.Update();

            Assert.NotNull(ZNetScene.instance.FindInstance(zdo));
            Assert.False(Parking.IsParked(zdo));
            Assert.Equal(0L, zdo.GetLong(Parking.ParkedByKey.GetStableHashCode(), -1L));
        }
    }
}
