using System.Collections.Generic;
using Calvezo.TamePickup;
using UnityEngine;

namespace Example
{
    /// <summary>
    /// The host's part: a small world in the stand-in, and the plug-in loaded as the mod loader loads
    /// it.
    /// </summary>
    public static class World
    {
        public const long WorldUid = 7001;
        public const float Ground = 30f;
        public static readonly Vector3 SpawnPoint = new Vector3(0f, Ground, 0f);

        static GameObject _pluginHost;

        /// <summary>A new world: the player stands at the spawn with a tamed wolf before it.</summary>
        public static Character Create()
        {
            if (_pluginHost == null)
            {
                // As BepInEx loads a plug-in: a GameObject gets the component, which wakes at once.
                _pluginHost = new GameObject("BepInEx_Manager");
                _pluginHost.AddComponent<TamePickupPlugin>();
            }
            TamePickupPlugin.Enabled.Value = true;
            ZInput.m_gamepadActive = false;
            ZInput.m_buttonsHeld.Clear();

            ZNet.instance = new ZNet { m_worldUid = WorldUid, m_netTime = 1000.0 };
            ZDOMan.instance = new ZDOMan();
            ZoneSystem.instance = new ZoneSystem { m_groundHeight = Ground };
            ZoneSystem.instance.m_locationIcons["StartTemple"] = SpawnPoint;
            ZoneSystem.instance.m_loadedZones.Add(ZoneSystem.GetZone(SpawnPoint));
            Game.instance = new Game();
            Game.instance.m_playerProfile.m_playerID = 55;
            Localization.instance.m_translations["enemy_wolf"] = "Wolf";

            ObjectDB.instance = new ObjectDB();
            ZNetScene.instance = new ZNetScene();
            var wolfTrophy = Trophy("TrophyWolf", "Wolf trophy");
            Trophy("TrophyDeer", "Deer trophy");
            var wolf = Prefab("Wolf");
            wolf.AddComponent<Character>().m_name = "$enemy_wolf";
            wolf.AddComponent<Tameable>();
            wolf.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = wolfTrophy });

            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer.transform.position = new Vector3(5f, Ground, 5f);
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(7f, Ground, 5f), "Wolf".GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZDOVars.s_tamed, true);
            zdo.Set(ZDOVars.s_level, 2);
            zdo.Set(ZDOVars.s_tamedName, "Rex");
            ZNetScene.instance.Update();
            var creature = ZNetScene.instance.FindInstance(zdo).GetComponent<Character>();
            Player.m_localPlayer.m_hoverCreature = creature;
            return creature;
        }

        /// <summary>A prefab that the scene makes objects of.</summary>
        public static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        static GameObject Trophy(string name, string itemName)
        {
            var prefab = Prefab(name);
            var item = prefab.AddComponent<ItemDrop>().m_itemData;
            item.m_shared = new ItemDrop.ItemData.SharedData
            {
                m_name = itemName, m_maxStackSize = 20, m_itemType = ItemDrop.ItemData.ItemType.Trophy,
            };
            item.m_dropPrefab = prefab;
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        /// <summary>The component T of every object that the scene has made.</summary>
        public static List<T> Instances<T>() where T : Component
        {
            var found = new List<T>();
            foreach (var view in ZNetScene.instance.m_instances.Values)
                if (view.GetComponent<T>() is T component)
                    found.Add(component);
            return found;
        }

        /// <summary>One frame: the keys pressed in it, the plug-in's Update, the scene and the network.</summary>
        public static void Frame(params KeyCode[] keys)
        {
            ZInput.m_keysDown.UnionWith(keys);
            _pluginHost.SendMessage("Update");
            ZInput.m_keysDown.Clear();
            ZInput.m_buttonsDown.Clear();
            ZNetScene.instance.Update();
            MonoBehaviour.StepCoroutines();
            ZDOMan.instance.SendZDOs();
        }
    }
}
