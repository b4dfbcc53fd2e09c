/*
 * Handles the pickup key or gamepad combo for the tamed creature under the crosshair and turns it
 * into a carried inventory item. UpdateInput checks the player's input state, the key press, the
 * Enabled setting and then CheckTarget, whose non-null result is shown to the player as the reason
 * for refusing. PickUp snapshots the creature's ZDO into a CarriedData, stamps a new token on the
 * ZDO and adds the item. Only after the item is confirmed in the inventory does it remove the
 * creature from the scene and hand its ZDO to Parking.Park. Exceptions in input handling and in
 * the inventory scan are logged, not rethrown.
 */
using System;
using UnityEngine;

namespace Calvezo.TamePickup;

/// <summary>Input handling for picking up the tamed creature under the crosshair.</summary>
internal static class Pickup
{
    /// <summary>Default gamepad button for the pickup combo.</summary>
    public const string DefaultPickupButton = "JoyRStick";

    internal static void UpdateInput()
    {
        try
        {
            Player player = Player.m_localPlayer;
            // Returns silently when there is no local player, the player isn't taking input, or
            // the radial or piece-selection HUD is open, so those key presses are never treated as
            // pickups.
            if (player == null || !player.TakeInput() || Hud.InRadial() || Hud.IsPieceSelectionVisible())
            {
                return;
            }

            if (!ZInput.GetKeyDown(TamePickupPlugin.PickupKey.Value) && !GamepadComboDown())
            {
                return;
            }

            // This comes after the key check, so the disabled message appears only when the player
            // actually presses the pickup input.
            if (!TamePickupPlugin.Enabled.Value)
            {
                player.Message(MessageHud.MessageType.TopLeft, "TamePickup is disabled");
                return;
            }

            Character target = player.GetHoverCreature();
            string problem = CheckTarget(player, target);
            if (problem != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, problem);
                return;
            }

            PickUp(player, target);
        }
        catch (Exception e)
        {
            // Any failure is logged here so it doesn't escape the per-frame input update.
            TamePickupPlugin.Log.LogError($"Pickup input failed: {e}");
        }
    }

    private const string AltButton = "JoyAltKeys";

    /// <summary>
    /// The gamepad combo: the pickup button pressed while AltKeys is held, with a gamepad active.
    /// </summary>
    internal static bool GamepadComboDown()
    {
        string button = TamePickupPlugin.PickupButton.Value;
        // A blank button setting turns the combo off. AltKeys only has to be held, while the
        // pickup button must go down this frame. Trim allows a configured name with surrounding
        // spaces.
        return !string.IsNullOrWhiteSpace(button)
            && ZInput.IsGamepadActive()
            && ZInput.GetButton(AltButton)
            && ZInput.GetButtonDown(button.Trim());
    }

    /// <summary>Why the hovered creature can't be picked up right now, or null when it can.</summary>
    internal static string CheckTarget(Player player, Character target)
    {
        if (player == null || target == null || target.IsPlayer())
        {
            return "Look at a tamed creature to pick it up";
        }

        string name = NameOf(target);
        if (!target.IsTamed())
        {
            return $"{name} isn't tame";
        }
        if (target.IsDead())
        {
            return $"{name} is dead";
        }

        Sadle saddle = target.GetComponentInChildren<Sadle>();
        Tameable tameable = target.GetComponent<Tameable>();
        // Both the saddle's user and the Tameable's rider are checked, and either one blocks the
        // pickup.
        if ((saddle != null && saddle.HaveValidUser()) || (tameable != null && tameable.HaveRider()))
        {
            return $"Someone is riding {name}";
        }

        ZNetView view = target.GetComponent<ZNetView>();
        // A missing or invalid view, or a non-persistent ZDO, is refused, because PickUp
        // serializes and parks that ZDO.
        if (view == null || !view.IsValid() || !view.GetZDO().Persistent)
        {
            return $"{name} can't be picked up";
        }

        if (Vector3.Distance(player.transform.position, target.transform.position) > TamePickupPlugin.MaxDistance.Value)
        {
            return $"{name} is too far away";
        }

        // The ZDO's stored token is compared with the items already carried, so the same creature
        // can't be carried twice. A token of 0 skips the scan in CarriedLabelFor.
        string carried = CarriedLabelFor(player.GetInventory(), view.GetZDO().GetLong(Parking.TokenHash, 0L));
        if (carried != null)
        {
            return $"You're already carrying {carried}";
        }

        // This is only a pre-check. PickUp confirms the item actually landed in the inventory
        // after AddItem.
        if (!player.GetInventory().HaveEmptySlot())
        {
            return "No room in your inventory";
        }

        return null;
    }

    /// <summary>
    /// The label of an item this inventory already carries for the same creature (world uid
    /// plus token), or null. Errors are logged and count as no match.
    /// </summary>
    private static string CarriedLabelFor(Inventory inventory, long zdoToken)
    {
        try
        {
            if (zdoToken == 0 || inventory == null || ZNet.instance == null)
            {
                return null;
            }

            // Matching uses the current world uid together with the token, so a carried item from
            // another world never blocks this pickup.
            long worldUid = ZNet.instance.GetWorldUID();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (CarriedItem.IsCarried(item))
                {
                    CarriedData data = CarriedData.ReadFrom(item.m_customData);
                    if (data != null && data.IsSameCreature(worldUid, zdoToken))
                    {
                        return data.Label;
                    }
                }
            }
        }
        catch (Exception e)
        {
            TamePickupPlugin.Log.LogError($"Checking the inventory for an item of the same creature failed: {e}");
        }
        return null;
    }

    private static void PickUp(Player player, Character creature)
    {
        string name = NameOf(creature);
        ZNetView view = creature.GetComponent<ZNetView>();

        GameObject itemPrefab = CarriedItem.ItemPrefabFor(creature);
        if (itemPrefab == null)
        {
            TamePickupPlugin.Log.LogWarning(
                $"No item prefab for {Utils.GetPrefabName(creature.gameObject)} "
                + "(fallback TrophyDeer missing).");
            player.Message(MessageHud.MessageType.TopLeft, $"{name} can't be picked up");
            return;
        }

        view.ClaimOwnership();
        ZDO zdo = view.GetZDO();
        ZPackage snapshot = new ZPackage();
        // The snapshot is taken before the token is set on the ZDO at the later Set call, so it
        // holds the token the creature had before this pickup.
        zdo.Serialize(snapshot);

        // The level is passed minus one, so a level-1 creature gives 0 and a level-3 creature
        // gives 2.
        CarriedData data = new CarriedData
        {
            Version = CarriedData.CurrentVersion,
            WorldUid = ZNet.instance.GetWorldUID(),
            ZdoUser = zdo.m_uid.UserID,
            ZdoId = zdo.m_uid.ID,
            Token = CarriedData.NewToken(),
            Prefab = Utils.GetPrefabName(creature.gameObject),
            Snapshot = Convert.ToBase64String(snapshot.GetArray()),
            Label = CarriedData.MakeLabel(name, creature.GetLevel() - 1,
                zdo.GetString(ZDOVars.s_tamedName, ""))
        };

        Inventory inventory = player.GetInventory();
        ItemDrop.ItemData item = CarriedItem.Create(itemPrefab, data);
        // Kept so the ZDO can be put back unchanged if the item doesn't end up in the inventory.
        long previousToken = zdo.GetLong(Parking.TokenHash, 0L);
        zdo.Set(Parking.TokenHash, data.Token);
        try
        {
            inventory.AddItem(item);
        }
        catch (Exception e)
        {
            TamePickupPlugin.Log.LogError($"Adding the carried item for {data.Label} threw: {e}");
        }
        // Success is judged by membership, because AddItem may throw or add nothing. On failure
        // the token is restored and the creature is left untouched.
        if (!inventory.m_inventory.Contains(item))
        {
            zdo.Set(Parking.TokenHash, previousToken);
            player.Message(MessageHud.MessageType.TopLeft, "No room in your inventory");
            return;
        }

        try
        {
            (float x, float z) = CarriedData.ParkOffset(UnityEngine.Random.value, UnityEngine.Random.value);
            Vector3 spot = Parking.SpawnAreaPoint(new Vector3(x, 0f, z));
            long playerId = Game.instance.GetPlayerProfile().GetPlayerID();

            // The ZDO is detached from the scene's instance map and from the view before the
            // GameObject is destroyed, so the same ZDO object is still at hand for parking.
            ZNetScene.instance.m_instances.Remove(zdo);
            view.ResetZDO();
            UnityEngine.Object.Destroy(creature.gameObject);
            Parking.Park(zdo, spot, playerId, data.Token);

            // Send the parked ZDO right away.
            ZDOMan.instance.ForceSendZDO(zdo.m_uid);
        }
        catch (Exception e)
        {
            // The item is already in the inventory at this point, so it stays there and the player
            // is told to drop it.
            TamePickupPlugin.Log.LogError($"Picked up {data.Label} but failed to park it; the item stays in the inventory: {e}");
            player.Message(MessageHud.MessageType.TopLeft,
                $"Couldn't pick up {name} properly; drop its item to release it");
            return;
        }

        player.Message(MessageHud.MessageType.Center, $"{data.Label} picked up");
        TamePickupPlugin.Log.LogInfo(
            $"Picked up {data.Prefab} {zdo.m_uid} (token {data.Token}) as \"{data.Label}\".");
    }

    private static string NameOf(Character creature)
    {
        return Localization.instance.Localize(creature.m_name);
    }
}
