using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Xunit;

// The stand-in is static: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calvezo.TamePickup.Tests
{
    /// <summary>What the tests need of the host beside the example's world.</summary>
    static class Host
    {
        /// <summary>From here on, what the player sees and the log say is kept here.</summary>
        public static StringWriter Watch()
        {
            var seen = new StringWriter();
            Console.SetOut(seen);
            return seen;
        }

        public static ZDO Zdo(UnityEngine.Component component) => component.GetComponent<ZNetView>().GetZDO();

        /// <summary>The player's data as the profile last saved it.</summary>
        public static string SavedProfile() =>
            Encoding.UTF8.GetString(Game.instance.m_playerProfile.m_playerData ?? Array.Empty<byte>());

        /// <summary>The scene's step for the lists given, as its frame calls it.</summary>
        public static void CreateObjects(List<ZDO> near, List<ZDO> distant) =>
            typeof(ZNetScene).GetMethod("CreateObjects", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(ZNetScene.instance, new object[] { near, distant });

        /// <summary>A fresh wolf trophy.</summary>
        public static ItemDrop.ItemData Plain() =>
            ObjectDB.instance.GetItemPrefab("TrophyWolf").GetComponent<ItemDrop>().m_itemData.Clone();

        /// <summary>A fresh wolf trophy that carries a record, not yet set up.</summary>
        public static ItemDrop.ItemData Carried(long token, string label)
        {
            var item = Plain();
            new CarriedData
            {
                Version = CarriedData.CurrentVersion, WorldUid = Example.World.WorldUid, Token = token, Prefab = "Wolf", Snapshot = "", Label = label,
            }.WriteTo(item.m_customData);
            return item;
        }
    }
}
