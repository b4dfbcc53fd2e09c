/*
 * Entry point that the BepInEx loader starts. Awake binds the four settings into static fields and
 * applies every Harmony patch in the assembly. Update hands each frame to Pickup.UpdateInput.
 * Other classes and the tests read the static config entries directly, so those entries are null
 * until Awake has run.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Calvezo.TamePickup
{
    /// <summary>
    /// The plug-in that the mod loader starts: binds the settings, applies every patch and reads the
    /// pickup input each frame.
    /// </summary>
    [BepInPlugin(Guid, "TamePickup", "1.0.0")]
    public class TamePickupPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string serves as the BepInEx plug-in id and as the Harmony id that the patches
        /// are applied under.
        /// </summary>
        public const string Guid = "calvezo.tamepickup";

        public static ManualLogSource Log;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<KeyCode> PickupKey;
        public static ConfigEntry<string> PickupButton;
        public static ConfigEntry<float> MaxDistance;

        void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                "Picking up and releasing creatures; parked creatures stay hidden while it is on.");
            PickupKey = Config.Bind("Input", "PickupKey", KeyCode.P,
                "The key that picks up the tamed creature under the crosshair.");
            PickupButton = Config.Bind("Input", "PickupButton", Pickup.DefaultPickupButton,
                "The gamepad button that picks up the creature while AltKeys is held; empty for none.");
            MaxDistance = Config.Bind("General", "MaxDistance", 5f,
                "How far away, in metres, a creature may be picked up.");
            // PatchAll scans the whole assembly for Harmony patch classes, so a new patch class
            // needs no registration here.
            new Harmony(Guid).PatchAll(typeof(TamePickupPlugin).Assembly);
            Log.LogInfo("TamePickup loaded.");
        }

        void Update()
        {
            Pickup.UpdateInput();
        }
    }
}
