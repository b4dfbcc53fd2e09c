/*
 * Stores a carried creature's identity in an item's string custom data and reads it back, and adds
 * small helpers used around pickup and release. WriteTo and ReadFrom use the same prefixed keys
 * and write numbers in the invariant culture, so values read back the same under any locale.
 * ReadFrom returns null when any required entry is missing or unparsable, but a missing token only
 * falls back to zero. A nonzero token ties an item to its creature's world object, and both match
 * checks reject zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Calvezo.TamePickup
{
    public sealed class CarriedData
    {
        public const string KeyPrefix = "calvezo.tamepickup.";
        /// <summary>
        /// Public and spelled out in full so a label can still be read directly when the full
        /// record fails to parse.
        /// </summary>
        public const string KeyLabel = "calvezo.tamepickup.label";
        public const int CurrentVersion = 1;

        private const string KeyVersion = KeyPrefix + "v";
        private const string KeyWorld = KeyPrefix + "world";
        private const string KeyZdoUser = KeyPrefix + "zdoUser";
        private const string KeyZdoId = KeyPrefix + "zdoId";
        private const string KeyPrefab = KeyPrefix + "prefab";
        private const string KeySnapshot = KeyPrefix + "snapshot";
        private const string KeyToken = KeyPrefix + "token";

        public int Version;
        public long WorldUid;
        public long ZdoUser;
        public uint ZdoId;
        public string Prefab;
        public string Snapshot;
        public string Label;
        public long Token;

        /// <summary>
        /// Only the version key decides. A dictionary with a version but broken other entries still
        /// counts as carried, and ReadFrom then returns null for it.
        /// </summary>
        public static bool IsCarried(IDictionary<string, string> customData)
        {
            return customData != null && customData.ContainsKey(KeyVersion);
        }

        /// <summary>
        /// The indexer adds or overwrites, so writing onto an item that already carries data
        /// replaces every field. A null Prefab, Snapshot or Label is stored as a null value, which
        /// ReadFrom rejects.
        /// </summary>
        public void WriteTo(IDictionary<string, string> customData)
        {
            var invariant = CultureInfo.InvariantCulture;
            customData[KeyVersion] = Version.ToString(invariant);
            customData[KeyWorld] = WorldUid.ToString(invariant);
            customData[KeyZdoUser] = ZdoUser.ToString(invariant);
            customData[KeyZdoId] = ZdoId.ToString(invariant);
            customData[KeyPrefab] = Prefab;
            customData[KeySnapshot] = Snapshot;
            customData[KeyLabel] = Label;
            customData[KeyToken] = Token.ToString(invariant);
        }

        public static CarriedData ReadFrom(IDictionary<string, string> customData)
        {
            if (!IsCarried(customData))
                return null;

            var invariant = CultureInfo.InvariantCulture;
            var data = new CarriedData();
            string raw;
            if (!customData.TryGetValue(KeyVersion, out raw) ||
                !int.TryParse(raw, NumberStyles.Integer, invariant, out data.Version))
                return null;
            if (!customData.TryGetValue(KeyWorld, out raw) ||
                !long.TryParse(raw, NumberStyles.Integer, invariant, out data.WorldUid))
                return null;
            if (!customData.TryGetValue(KeyZdoUser, out raw) ||
                !long.TryParse(raw, NumberStyles.Integer, invariant, out data.ZdoUser))
                return null;
            if (!customData.TryGetValue(KeyZdoId, out raw) ||
                !uint.TryParse(raw, NumberStyles.Integer, invariant, out data.ZdoId))
                return null;
            if (!customData.TryGetValue(KeyPrefab, out data.Prefab) || data.Prefab == null)
                return null;
            if (!customData.TryGetValue(KeySnapshot, out data.Snapshot) || data.Snapshot == null)
                return null;
            if (!customData.TryGetValue(KeyLabel, out data.Label) || data.Label == null)
                return null;
            // The token is optional. A missing or unreadable token gives 0, and no match check
            // accepts 0.
            if (!customData.TryGetValue(KeyToken, out raw) ||
                !long.TryParse(raw, NumberStyles.Integer, invariant, out data.Token))
                data.Token = 0L;
            return data;
        }

        /// <summary>
        /// Takes the first eight bytes of a fresh GUID and retries on zero, because zero means "no
        /// token" everywhere else.
        /// </summary>
        public static long NewToken()
        {
            long token;
            do
            {
                token = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0);
            } while (token == 0L);
            return token;
        }

        /// <summary>
        /// Both the token and the prefab hash must agree, so a matching token on a different
        /// creature type still fails.
        /// </summary>
        public static bool TokenMatches(
            long itemToken, int itemPrefabHash, long zdoToken, int zdoPrefabHash)
        {
            return itemToken != 0L && itemToken == zdoToken && itemPrefabHash == zdoPrefabHash;
        }

        public bool IsSameCreature(long worldUid, long zdoToken)
        {
            return Token != 0L && Token == zdoToken && WorldUid == worldUid;
        }

        /// <summary>
        /// Example: ("Wolf", 2, "Rex") gives "Wolf ★★ — Rex". Zero or negative stars add nothing,
        /// and a blank custom name adds nothing.
        /// </summary>
        public static string MakeLabel(string creatureName, int stars, string customName)
        {
            var label = creatureName;
            if (stars > 0)
                label += " " + new string('★', stars);
            if (!string.IsNullOrWhiteSpace(customName))
                label += " — " + customName;
            return label;
        }

        /// <summary>
        /// Returns null when release is allowed and a message otherwise. The checks run in the
        /// order disabled, damaged, other world, so a disabled mod is reported first even when the
        /// data is damaged.
        /// </summary>
        public static string ReleaseRefusal(bool enabled, CarriedData data, long currentWorldUid, string fallbackLabel)
        {
            var name = data != null ? data.Label : fallbackLabel;
            if (!enabled)
                return "Turn TamePickup on to release " + name;
            if (data == null)
                return name + " can't be released: its data is damaged";
            if (data.WorldUid != currentWorldUid)
                return name + " belongs to another world";
            return null;
        }

        public static bool TryDecodeSnapshot(string snapshot, out byte[] bytes, out int prefabHash)
        {
            bytes = null;
            prefabHash = 0;
            if (string.IsNullOrEmpty(snapshot))
                return false;
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(snapshot);
            }
            catch (FormatException)
            {
                return false;
            }
            // Fewer than six bytes cannot hold the hash read from bytes 2 to 5.
            if (decoded.Length < 6)
                return false;
            // The hash is read little-endian: bytes 2, 3, 4 and 5 fill bits 0–7, 8–15, 16–23 and
            // 24–31.
            prefabHash = decoded[2] | (decoded[3] << 8) | (decoded[4] << 16) | (decoded[5] << 24);
            bytes = decoded;
            return true;
        }

        public static (float x, float z) ParkOffset(double angle01, double dist01)
        {
            // dist01 in [0, 1] picks a ring 2-4 m out.
            var angle = angle01 * 2.0 * Math.PI;
            // Example: angle01 0.25 and dist01 0.5 give an angle of π/2 and a radius of 3, so the
            // offset is about (0, 3) in x and z.
            var radius = 2.0 + (2.0 * dist01);
            return ((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
        }
    }
}
