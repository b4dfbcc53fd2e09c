/*
 * Saves the local player's profile right away after a named event, only on a client. It leaves the
 * game's save timer where it was and logs the time taken, or logs any failure instead of throwing.
 */
using System;
using System.Diagnostics;

namespace Calvezo.TamePickup
{
    static class CharacterSave
    {
        internal static void Save(string after)
        {
            try
            {
                var game = Game.instance;
                // Returns on a server, or when the game or the network isn't up.
                if (game == null || ZNet.instance == null || ZNet.instance.IsServer())
                    return;

                // Put the timer back as it is.
                var saveTimer = game.m_saveTimer;
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    game.SavePlayerProfile(false, false);
                }
                finally
                {
                    // The finally block restores the timer even when the save throws, so the next
                    // timed save keeps its schedule.
                    game.m_saveTimer = saveTimer;
                }
                TamePickupPlugin.Log.LogInfo(
                    $"Saved the character after {after} ({stopwatch.Elapsed.TotalMilliseconds:F0} ms).");
            }
            catch (Exception ex)
            {
                TamePickupPlugin.Log.LogError(
                    $"Failed to save the character after {after}: {ex}");
            }
        }
    }
}
