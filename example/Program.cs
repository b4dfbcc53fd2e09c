/*
 * Runs a scripted demo in the example world. It simulates one frame with the pickup key pressed
 * while the player faces the tamed wolf, then moves the player and drops the first item. After two
 * more frames it prints the inventory and every creature, with its level, tame state and position.
 */
using System;
using Calvezo.TamePickup;
using UnityEngine;

namespace Example
{
    /// <summary>Picks up a tamed wolf, walks on and drops it again, printing what the player sees.</summary>
    static class Program
    {
        static void Main()
        {
            var wolf = World.Create();
            var player = Player.m_localPlayer;
            Console.WriteLine($"The player looks at {Localization.instance.Localize(wolf.m_name)} and presses {TamePickupPlugin.PickupKey.Value}.");
            // Passing the configured key to World.Frame presses it for that frame. The pickup
            // tests use the same call.
            World.Frame(TamePickupPlugin.PickupKey.Value);
            PrintInventory(player);

            player.transform.position = new Vector3(40f, World.Ground, 12f);
            Console.WriteLine($"The player walks to {player.transform.position} and drops the item.");
            // Index 0 is the single item the pickup added. An empty inventory would make this
            // indexer throw.
            var item = player.GetInventory().GetAllItems()[0];
            player.DropItem(player.GetInventory(), item, 1);
            World.Frame();
            World.Frame();
            PrintInventory(player);
            foreach (var creature in World.Instances<Character>())
                Console.WriteLine($"{Localization.instance.Localize(creature.m_name)} (level {creature.GetLevel()}, tame: {creature.IsTamed()}) " +
                    $"stands at {creature.transform.position}, where the player dropped it.");
        }

        static void PrintInventory(Player player)
        {
            Console.WriteLine("Inventory:");
            foreach (var item in player.GetInventory().GetAllItems())
                Console.WriteLine($"  {item.m_shared.m_name} x{item.m_stack}: {item.m_shared.m_description}");
        }
    }
}
