using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Calvezo.TamePickup;

/// <summary>
/// Helpers for the list of pending deletes kept in a ZDO custom-data field.
/// <para>
/// Field format: comma-separated entries, each either
/// <c>token:prefabHash</c> (the older format) or
/// <c>token:prefabHash:worldUid:time</c>, e.g.
/// <c>7233421123:-466091051:-3528202541013617941:58212.1489957</c>.
/// Entries made with the two-argument <see cref="Entry"/> constructor carry no world/time.
/// </para>
/// Numbers are written with CultureInfo.InvariantCulture.
/// </summary>
public static class PendingDeletes
{
    /// <summary>ZDO custom-data field where the pending-delete list lives.</summary>
    public const string Key = "calvezo.tamepickup.pendingDelete";

    /// <summary>Outcome of a session's look at one recorded entry.</summary>
    public enum SessionCheck
    {
        Keep,
        Discard,
        OtherWorld,
    }

    /// <summary>
    /// Session-start check of one entry: an entry without world and time is discarded, an
    /// entry of another world is left alone, and an entry of this world is discarded when its
    /// drop time lies after the current time, kept otherwise.
    /// </summary>
    public static SessionCheck CheckAtSessionStart(Entry entry, long worldUid, double now)
    {
        // Entries written in the older two-field format carry no world or time, so they cannot be
        // checked against this session and are always discarded.
        if (!entry.HasWorldAndTime)
        {
            return SessionCheck.Discard;
        }

        if (entry.WorldUid != worldUid)
        {
            return SessionCheck.OtherWorld;
        }

        // A drop time later than the current world time means the world is now earlier than when
        // the entry was recorded. Example: recorded at 58212.1, now 58000.0, so it is discarded.
        // At equal times it is kept.
        return entry.DropTime > now ? SessionCheck.Discard : SessionCheck.Keep;
    }

    public struct Entry : IEquatable<Entry>
    {
        public readonly long Token;
        public readonly int PrefabHash;
        public readonly long WorldUid;
        public readonly double DropTime;
        public readonly bool HasWorldAndTime;

        public Entry(long token, int prefabHash, long worldUid, double dropTime)
        {
            Token = token;
            PrefabHash = prefabHash;
            WorldUid = worldUid;
            DropTime = dropTime;
            HasWorldAndTime = true;
        }

        /// <summary>An entry without world and time (the older format).</summary>
        public Entry(long token, int prefabHash)
        {
            Token = token;
            PrefabHash = prefabHash;
            WorldUid = 0;
            DropTime = 0;
            HasWorldAndTime = false;
        }

        public bool Matches(long token, int prefabHash)
        {
            return token != 0 && Token == token && PrefabHash == prefabHash;
        }

        public bool Equals(Entry other)
        {
            // DropTime is compared with Equals rather than ==, so two NaN times count as equal.
            return Token == other.Token && PrefabHash == other.PrefabHash
                && HasWorldAndTime == other.HasWorldAndTime && WorldUid == other.WorldUid
                && DropTime.Equals(other.DropTime);
        }

        public override bool Equals(object obj)
        {
            return obj is Entry other && Equals(other);
        }

        public override int GetHashCode()
        {
            // This uses only token and hash, so entries that are equal always share a hash code.
            return Token.GetHashCode() ^ PrefabHash;
        }

        public override string ToString()
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // Token, then hash, then world and time when stamped.
            string core = Token.ToString(ci) + ":" + PrefabHash.ToString(ci);
            if (!HasWorldAndTime)
            {
                return core;
            }
            return core + ":" + WorldUid.ToString(ci) + ":" + FormatTime(DropTime);
        }

        // Shortest decimal that reads back to the exact double.
        private static string FormatTime(double time)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            // "R" does not always round-trip on .NET Framework, so the result is parsed back and
            // G17 is used when it differs.
            string roundTrip = time.ToString("R", ci);
            if (double.TryParse(roundTrip, NumberStyles.Float, ci, out double parsed) && parsed.Equals(time))
            {
                return roundTrip;
            }
            return time.ToString("G17", ci);
        }
    }

    /// <summary>
    /// Which pending deletes have been seen in the current session, keyed by
    /// (token, prefabHash); cleared when the session changes.
    /// </summary>
    public sealed class Sightings
    {
        private long _session;
        private bool _started;
        private readonly HashSet<SightKey> _seen = new();

        /// <summary>Clears the record on a new session identity; true when it did.</summary>
        public bool ForSession(long session)
        {
            // The first call always clears, even for session 0, because _started starts false.
            if (_started && session == _session)
            {
                return false;
            }
            _started = true;
            _session = session;
            _seen.Clear();
            return true;
        }

        public void Add(long replacedToken, int prefabHash)
        {
            // A zero token is never recorded, and Seen always returns false for it.
            if (replacedToken != 0)
            {
                _seen.Add(new SightKey(replacedToken, prefabHash));
            }
        }

        public bool Seen(long replacedToken, int prefabHash)
        {
            return replacedToken != 0 && _seen.Contains(new SightKey(replacedToken, prefabHash));
        }

        private readonly struct SightKey : IEquatable<SightKey>
        {
            private readonly long _token;
            private readonly int _prefabHash;

            public SightKey(long token, int prefabHash)
            {
                _token = token;
                _prefabHash = prefabHash;
            }

            public bool Equals(SightKey other)
            {
                return _token == other._token && _prefabHash == other._prefabHash;
            }

            public override bool Equals(object obj)
            {
                return obj is SightKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // This runs in an unchecked context by default, so overflow wraps instead of
                // throwing.
                return _token.GetHashCode() * 31 + _prefabHash;
            }
        }
    }

    public static List<Entry> Decode(string raw)
    {
        List<Entry> entries = new List<Entry>();
        if (string.IsNullOrEmpty(raw))
        {
            return entries;
        }

        NumberStyles style = NumberStyles.Integer;
        CultureInfo ci = CultureInfo.InvariantCulture;
        foreach (string piece in raw.Split(','))
        {
            string[] kv = piece.Split(':');
            // Five-field pieces are accepted but only the first four fields are used. Any other
            // count, such as 3, is skipped silently.
            if (kv.Length != 2 && kv.Length != 4 && kv.Length != 5)
            {
                continue;
            }
            // Bad piece: dropped, not a parse error.
            if (!long.TryParse(kv[0], style, ci, out long token) || token == 0)
            {
                continue;
            }
            if (!int.TryParse(kv[1], style, ci, out int prefabHash))
            {
                continue;
            }
            if (kv.Length == 2)
            {
                entries.Add(new Entry(token, prefabHash));
                continue;
            }
            // An entry with world and time is dropped unless the world parses and the time is
            // finite and not negative.
            if (long.TryParse(kv[2], style, ci, out long world)
                && double.TryParse(kv[3], NumberStyles.Float, ci, out double time)
                && !double.IsNaN(time) && !double.IsInfinity(time) && time >= 0)
            {
                entries.Add(new Entry(token, prefabHash, world, time));
            }
        }
        return entries;
    }

    public static string Encode(List<Entry> entries)
    {
        StringBuilder sb = new StringBuilder();
        foreach (Entry entry in entries)
        {
            if (sb.Length > 0)
            {
                sb.Append(',');
            }
            // Entries never contain ',' because ToString writes only invariant numbers and ':'.
            sb.Append(entry.ToString());
        }
        return sb.ToString();
    }

    public static List<Entry> Read(IDictionary<string, string> customData)
    {
        // A missing key leaves raw null, and Decode turns that into an empty list.
        customData.TryGetValue(Key, out string raw);
        return Decode(raw);
    }

    public static void Add(IDictionary<string, string> customData, long token, int prefabHash, long worldUid, double dropTime)
    {
        if (token == 0)
        {
            return;
        }
        List<Entry> entries = Read(customData);
        // A duplicate token and hash is not added again, so the existing entry keeps its original
        // world and time.
        if (!Contains(entries, token, prefabHash))
        {
            entries.Add(new Entry(token, prefabHash, worldUid, dropTime));
        }
        // This always rewrites the field, so malformed pieces already there are dropped by the
        // decode and encode.
        customData[Key] = Encode(entries);
    }

    /// <summary>
    /// Removes every entry matching the token and prefab hash; false when none matched.
    /// </summary>
    public static bool Remove(IDictionary<string, string> customData, long token, int prefabHash)
    {
        List<Entry> entries = Read(customData);
        // A zero token never matches, so the call returns false and the field is left as it was.
        if (entries.RemoveAll(e => e.Matches(token, prefabHash)) == 0)
        {
            return false;
        }
        Write(customData, entries);
        return true;
    }

    /// <summary>
    /// Removes and returns the entries that <see cref="CheckAtSessionStart"/> discards for
    /// this world and time.
    /// </summary>
    public static List<Entry> DiscardRolledBack(IDictionary<string, string> customData, long worldUid, double now)
    {
        List<Entry> stale = new List<Entry>();
        List<Entry> keep = new List<Entry>();
        foreach (Entry entry in Read(customData))
        {
            if (CheckAtSessionStart(entry, worldUid, now) == SessionCheck.Discard)
            {
                stale.Add(entry);
            }
            else
            {
                keep.Add(entry);
            }
        }
        // The field is rewritten only when something was discarded. Otherwise malformed pieces
        // stay untouched.
        if (stale.Count > 0)
        {
            Write(customData, keep);
        }
        return stale;
    }

    /// <summary>The entries recorded for a world (those without one never match).</summary>
    public static List<Entry> ForWorld(List<Entry> entries, long worldUid)
    {
        return entries.FindAll(e => e.HasWorldAndTime && e.WorldUid == worldUid);
    }

    public static bool Contains(List<Entry> entries, long token, int prefabHash)
    {
        return TryFind(entries, token, prefabHash, out _);
    }

    public static bool HasPrefab(List<Entry> entries, int prefabHash)
    {
        foreach (Entry entry in entries)
        {
            if (entry.PrefabHash == prefabHash)
            {
                return true;
            }
        }
        return false;
    }

    public static bool TryFind(List<Entry> entries, long token, int prefabHash, out Entry found)
    {
        foreach (Entry entry in entries)
        {
            if (entry.Matches(token, prefabHash))
            {
                found = entry;
                return true;
            }
        }
        found = default;
        return false;
    }

    /// <summary>
    /// True when this is the server, the entry comes from another session, or its
    /// replacement was sent to the server.
    /// </summary>
    public static bool ServerHasReplacement(
        bool isServer, long creatorSession, long mySession, Func<bool> sentToServer)
    {
        // sentToServer is only called when this is not the server and the entry comes from this
        // session.
        return isServer || creatorSession != mySession || sentToServer();
    }

    private static void Write(IDictionary<string, string> customData, List<Entry> entries)
    {
        // When the list is empty the key is removed rather than stored as an empty string.
        if (entries.Count == 0)
        {
            customData.Remove(Key);
        }
        else
        {
            customData[Key] = Encode(entries);
        }
    }
}
