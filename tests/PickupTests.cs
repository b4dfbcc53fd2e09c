/*
 * Drives the pickup input through World.Frame. Pressing the configured key at the tamed wolf
 * should add one carried item, leave the wolf's ZDO without an instance and park it near the spawn
 * point. Each failed precondition should print its own message and change nothing. The gamepad
 * path also needs JoyAltKeys held.
 */
using System;
using Example;
using UnityEngine;
using Xunit;

namespace Calvezo.TamePickup.Tests
{
    public class PickupTests
    {
        [Fact]
        public void TheKeyPicksUpTheWolfAndParksItNearTheSpawn()
        {
            var wolf = World.Create();
            var zdo = Host.Zdo(wolf);
            var seen = Host.Watch();

            World.Frame(TamePickupPlugin.PickupKey.Value);

            var item = Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems());
            Assert.Equal("Wolf ★ — Rex", item.m_shared.m_name);
            Assert.Contains("Wolf ★ — Rex picked up", seen.ToString());
            Assert.Null(ZNetScene.instance.FindInstance(zdo));
            Assert.True(Parking.IsParked(zdo));
            // The same token is stored both in the item's record and on the parked ZDO.
            Assert.Equal(CarriedData.ReadFrom(item.m_customData).Token, zdo.GetLong(Parking.TokenHash, 0L));
            // The original is parked 2 to 4 metres from World.SpawnPoint, not where it was picked
            // up.
            Assert.InRange(Vector3.Distance(zdo.GetPosition(), World.SpawnPoint), 2f, 4f);
        }

        [Fact]
        public void EachRefusalIsShownAndAddsNoItem()
        {
            AssertRefused("TamePickup is disabled", wolf => TamePickupPlugin.Enabled.Value = false);
            AssertRefused("Look at a tamed creature to pick it up", wolf => Player.m_localPlayer.m_hoverCreature = null);
            AssertRefused("Wolf isn't tame", wolf => Host.Zdo(wolf).Set(ZDOVars.s_tamed, false));
            AssertRefused("Wolf is dead", wolf => wolf.m_dead = true);
            AssertRefused("Someone is riding Wolf", wolf => wolf.gameObject.AddComponent<Sadle>().m_user = 9L);
            AssertRefused("Wolf is too far away",
                wolf => Player.m_localPlayer.transform.position = new Vector3(20f, World.Ground, 5f));
            // Giving the wolf token 77 and holding an item with token 77 makes the wolf count as
            // already carried.
            AssertRefused("You're already carrying Wolf ★ — Rex", wolf =>
            {
                Host.Zdo(wolf).Set(Parking.TokenHash, 77L);
                Player.m_localPlayer.GetInventory().AddItem(Host.Carried(77L, "Wolf ★ — Rex"));
            });
            AssertRefused("No room in your inventory", wolf =>
            {
                // The filler items have token 0, which matches nothing (see TokenMatches in
                // RulesTests), so only the full inventory causes the refusal.
                while (Player.m_localPlayer.GetInventory().HaveEmptySlot())
                    Player.m_localPlayer.GetInventory().AddItem(Host.Carried(0L, "Wolf"));
            });
        }

        /// <summary>
        /// Builds a fresh world, applies one spoiling change and presses the key. It then expects
        /// the message, an unchanged item count and the wolf still unparked.
        /// </summary>
        static void AssertRefused(string message, Action<Character> setUp)
        {
            var wolf = World.Create();
            setUp(wolf);
            var items = Player.m_localPlayer.GetInventory().GetAllItems().Count;
            var seen = Host.Watch();

            World.Frame(TamePickupPlugin.PickupKey.Value);

            Assert.Contains(message, seen.ToString());
            Assert.Equal(items, Player.m_localPlayer.GetInventory().GetAllItems().Count);
            Assert.False(Parking.IsParked(Host.Zdo(wolf)));
        }

        [Fact]
        public void TheGamepadButtonPicksUpOnlyWhileAltKeysIsHeld()
        {
            World.Create();
            ZInput.m_gamepadActive = true;
            // The first press comes without JoyAltKeys held and must add nothing; the press is
            // queued again for the second frame.
            ZInput.m_buttonsDown.Add(Pickup.DefaultPickupButton);
            World.Frame();
            Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());

            ZInput.m_buttonsHeld.Add("JoyAltKeys");
            ZInput.m_buttonsDown.Add(Pickup.DefaultPickupButton);
            World.Frame();
            Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems());
        }
    }
}
