/*
 * Covers the drop of a wolf carried to DropSpot. The creature returns at the player's position
 * with its tame state, level and name. A pending-delete entry appears in the player's custom data
 * and saved profile. The parked original is deleted only after the replacement has been sent and
 * the next update runs. Refused releases keep the item, and a rolled-back world discards later
 * entries.
 */
using System;
using System.Collections.Generic;
using Example;
using UnityEngine;
using Xunit;

namespace Calvezo.TamePickup.Tests
{
    public class ReleaseTests
    {
        static readonly Vector3 DropSpot = new Vector3(40f, World.Ground, 12f);

        /// <summary>The wolf picked up and carried to the drop spot; its parked original's ZDO.</summary>
        static ZDO PickUpAndWalk(out ItemDrop.ItemData item)
        {
            // World.Create returns the wolf; its ZDO is taken before the pickup frame parks it.
            var original = Host.Zdo(World.Create());
            World.Frame(TamePickupPlugin.PickupKey.Value);
            item = Player.m_localPlayer.GetInventory().GetAllItems()[0];
            Player.m_localPlayer.transform.position = DropSpot;
            return original;
        }

        /// <summary>
        /// DropItem returns false when the release is refused.
        /// </summary>
        static bool Drop(ItemDrop.ItemData item) =>
            Player.m_localPlayer.DropItem(Player.m_localPlayer.GetInventory(), item, 1);

        [Fact]
        public void DroppingTheItemReleasesTheWolfWhereThePlayerStands()
        {
            var original = PickUpAndWalk(out var item);
            var token = CarriedData.ReadFrom(item.m_customData).Token;
            var seen = Host.Watch();

            Assert.True(Drop(item));
            World.Frame();

            Assert.Contains("Wolf ★ — Rex released", seen.ToString());
            Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
            var wolf = Assert.Single(World.Instances<Character>());
            Assert.Equal((DropSpot, true, 2, "Rex"),
                (wolf.transform.position, wolf.IsTamed(), wolf.GetLevel(), Host.Zdo(wolf).GetString(ZDOVars.s_tamedName, "")));
            // The returned creature has no ItemDrop component, so it is not the dropped item
            // itself.
            Assert.Null(wolf.GetComponent<ItemDrop>());
            var entry = Assert.Single(PendingDeletes.Read(Player.m_localPlayer.m_customData));
            // The entry holds the token, the original's prefab, the world and 1000.0, and its text
            // must also reach the saved profile.
            Assert.Equal(new PendingDeletes.Entry(token, original.GetPrefab(), World.WorldUid, 1000.0), entry);
            Assert.Contains(entry.ToString(), Host.SavedProfile());
        }

        [Fact]
        public void ARefusedReleaseKeepsTheItem()
        {
            AssertKept("Turn TamePickup on to release Wolf ★ — Rex", item => TamePickupPlugin.Enabled.Value = false);
            // A missing zdoId entry and a replaced snapshot both give the damaged-data message.
            AssertKept("Wolf ★ — Rex can't be released: its data is damaged",
                item => item.m_customData.Remove(CarriedData.KeyPrefix + "zdoId"));
            AssertKept("Wolf ★ — Rex can't be released: its data is damaged", item => Rewrite(item, data => data.Snapshot = "AAEC"));
            AssertKept("Wolf ★ — Rex belongs to another world", item => Rewrite(item, data => data.WorldUid = 1L));
        }

        /// <summary>
        /// Round-trips the record through ReadFrom and WriteTo, so one field changes while the rest
        /// stays valid.
        /// </summary>
        static void Rewrite(ItemDrop.ItemData item, Action<CarriedData> change)
        {
            var data = CarriedData.ReadFrom(item.m_customData);
            change(data);
            data.WriteTo(item.m_customData);
        }

        static void AssertKept(string message, Action<ItemDrop.ItemData> setUp)
        {
            PickUpAndWalk(out var item);
            setUp(item);
            var seen = Host.Watch();

            Assert.False(Drop(item));
            World.Frame();

            Assert.Contains(message, seen.ToString());
            Assert.Same(item, Assert.Single(Player.m_localPlayer.GetInventory().GetAllItems()));
            // No creature may appear at the drop spot.
            Assert.DoesNotContain(World.Instances<Character>(), creature => creature.transform.position.Equals(DropSpot));
        }

        [Fact]
        public void TheParkedOriginalGoesOnlyOnceTheServerHasItsReplacement()
        {
            var original = PickUpAndWalk(out var item);
            Drop(item);

            // On a client the replacement counts only once it was sent.
            ZNetScene.instance.Update();
            Assert.NotNull(ZDOMan.instance.GetZDO(original.m_uid));
            ZDOMan.instance.SendZDOs();
            // Sent but not seen in the lists yet.
            Host.CreateObjects(new List<ZDO> { original }, new List<ZDO>());
            Assert.NotNull(ZDOMan.instance.GetZDO(original.m_uid));

            // Once the replacement has been sent and this update runs, the original ZDO is gone
            // and the pending entry is cleared, in the saved profile too.
            ZNetScene.instance.Update();

            Assert.Null(ZDOMan.instance.GetZDO(original.m_uid));
            Assert.Empty(PendingDeletes.Read(Player.m_localPlayer.m_customData));
            Assert.DoesNotContain(PendingDeletes.Key, Host.SavedProfile());
        }

        [Fact]
        public void ARolledBackWorldDiscardsLaterEntriesOnce()
        {
            World.Create();
            var data = Player.m_localPlayer.m_customData;
            // Same prefab and world; the two entries differ only in their last value, 2000.0
            // against 500.0.
            PendingDeletes.Add(data, 11L, 5, World.WorldUid, 2000.0);
            PendingDeletes.Add(data, 12L, 5, World.WorldUid, 500.0);
            // The world restarts from a save made before the first release.
            ZDOMan.instance = new ZDOMan();
            var seen = Host.Watch();

            // Two updates run but only one warning is expected, so the discard happens once.
            ZNetScene.instance.Update();
            ZNetScene.instance.Update();

            var log = seen.ToString();
            Assert.Equal(1, log.Split("[Warning: TamePickup]").Length - 1);
            Assert.Contains("release of token 11;", log);
            Assert.Equal(new[] { 12L }, PendingDeletes.Read(data).ConvertAll(entry => entry.Token));
            // "11:5:" starts token 11's encoded entry, so the saved profile no longer holds it.
            Assert.DoesNotContain("11:5:", Host.SavedProfile());
        }
    }
}
