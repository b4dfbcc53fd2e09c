/*
 * Exercises CarriedData and PendingDeletes directly, without a world. It covers
 * culture-independent field text, required keys, labels, refusal order and the snapshot check,
 * plus the entry string format, add and remove, and the session-start checks. Record fills every
 * field and uses negative numbers so that sign handling is tested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xunit;

namespace Calvezo.TamePickup.Tests
{
    /// <summary>The rules of the carried record and the pending-delete field that the jobs rest on.</summary>
    public class RulesTests
    {
        static CarriedData Record() => new CarriedData
        {
            Version = 1, WorldUid = -42L, ZdoUser = -7L, ZdoId = 3u, Prefab = "Wolf", Snapshot = "AAECAwQF", Label = "Wolf", Token = -9L,
        };

        [Fact]
        public void TheRecordReadsBackUnderAnotherCulture()
        {
            var data = new Dictionary<string, string>();
            var culture = CultureInfo.CurrentCulture;
            try
            {
                // Swedish writes a minus sign that the invariant culture can't read.
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
                Record().WriteTo(data);
                var read = CarriedData.ReadFrom(data);
                Assert.Equal((-42L, -7L, 3u, -9L), (read.WorldUid, read.ZdoUser, read.ZdoId, read.Token));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EveryFieldButTheTokenIsRequired()
        {
            // Each required key is removed alone from an otherwise complete record; any one
            // missing makes ReadFrom return null.
            foreach (var field in new[] { "v", "world", "zdoUser", "zdoId", "prefab", "snapshot", "label" })
            {
                var data = new Dictionary<string, string>();
                Record().WriteTo(data);
                data.Remove(CarriedData.KeyPrefix + field);
                Assert.Null(CarriedData.ReadFrom(data));
            }
            var tokenless = new Dictionary<string, string>();
            Record().WriteTo(tokenless);
            // An unparsable token reads as 0 instead of failing the record, and token 0 does not
            // match even another 0.
            tokenless[CarriedData.KeyPrefix + "token"] = "x";
            Assert.Equal(0L, CarriedData.ReadFrom(tokenless).Token);
            Assert.False(CarriedData.TokenMatches(0L, 1, 0L, 1));
        }

        [Fact]
        public void TheLabelAddsStarsAndNameOnlyWhenThereAreAny()
        {
            // The middle argument is the star count; -1 gives no stars, and a whitespace name adds
            // no dash part.
            Assert.Equal("Wolf ★★ — Rex", CarriedData.MakeLabel("Wolf", 2, "Rex"));
            Assert.Equal("Wolf", CarriedData.MakeLabel("Wolf", -1, " "));
        }

        [Fact]
        public void ReleaseRefusalsComeInOrder()
        {
            // Disabled is checked first, then an unreadable record, then a world mismatch with
            // -42; null lets the release proceed. Once a record exists, its label replaces the
            // passed name.
            Assert.Equal("Turn TamePickup on to release Old", CarriedData.ReleaseRefusal(false, null, 1L, "Old"));
            Assert.Equal("Old can't be released: its data is damaged", CarriedData.ReleaseRefusal(true, null, 1L, "Old"));
            Assert.Equal("Wolf belongs to another world", CarriedData.ReleaseRefusal(true, Record(), 1L, "Old"));
            Assert.Null(CarriedData.ReleaseRefusal(true, Record(), -42L, "Old"));
        }

        [Fact]
        public void ASnapshotNeedsSixBytesOfBase64()
        {
            // Null, empty, non-base64 and a five-byte payload all fail.
            foreach (var bad in new[] { null, "", "not base64!", Convert.ToBase64String(new byte[5]) })
                Assert.False(CarriedData.TryDecodeSnapshot(bad, out _, out _));
            // A valid snapshot returns its decoded bytes and a hash; the test expects -2 for these
            // seven bytes.
            Assert.True(CarriedData.TryDecodeSnapshot(
                Convert.ToBase64String(new byte[] { 1, 0, 0xFE, 0xFF, 0xFF, 0xFF, 9 }), out var bytes, out var hash));
            Assert.Equal((7, -2), (bytes.Length, hash));
        }

        [Fact]
        public void PendingDeletesKeepTheirFieldFormat()
        {
            var entries = new List<PendingDeletes.Entry>
            {
                new PendingDeletes.Entry(7L, -5, -9L, 0.1 + 0.2),
                new PendingDeletes.Entry(8L, 3),
            };
            // Entries are joined by commas and fields by colons. An entry built with two values is
            // written with two fields, and the double is written in round-trip form.
            var raw = PendingDeletes.Encode(entries);
            Assert.Equal("7:-5:-9:0.30000000000000004,8:3", raw);
            Assert.Equal(entries, PendingDeletes.Decode(raw));
        }

        [Fact]
        public void MalformedPiecesAreDropped()
        {
            // Three-field pieces, token 0, unparsable fields and NaN, negative or infinite last
            // values are dropped. A fifth field is ignored, so 4:5:6:7 is kept.
            var entries = PendingDeletes.Decode("1:2:3,0:5,x:5,1:y,2:3:x:1,2:3:4:NaN,2:3:4:-1,2:3:4:Infinity,4:5:6:7:extra,9:9");
            Assert.Equal(new[] { new PendingDeletes.Entry(4L, 5, 6L, 7.0), new PendingDeletes.Entry(9L, 9) }, entries);
        }

        [Fact]
        public void AddKeepsTheFirstEntryAndRemoveEmptiesTheField()
        {
            var data = new Dictionary<string, string> { [PendingDeletes.Key] = "junk" };
            // Token 0 is ignored, leaving even junk untouched. Token 5 replaces the junk, and a
            // second add of token 5 keeps the first entry's 3.
            PendingDeletes.Add(data, 0L, 1, 2L, 3.0);
            Assert.Equal("junk", data[PendingDeletes.Key]);
            PendingDeletes.Add(data, 5L, 1, 2L, 3.0);
            PendingDeletes.Add(data, 5L, 1, 2L, 4.0);
            Assert.Equal("5:1:2:3", data[PendingDeletes.Key]);

            // Remove matches token and prefab, reports whether it removed anything, and deletes
            // the key once the list is empty.
            Assert.False(PendingDeletes.Remove(data, 5L, 2));
            Assert.True(PendingDeletes.Remove(data, 5L, 1));
            Assert.False(data.ContainsKey(PendingDeletes.Key));
        }

        [Fact]
        public void TheSessionCheckDiscardsEntriesItCannotPlace()
        {
            // Expected results: no world gives Discard, another world gives OtherWorld, a last
            // value above the current 10.0 gives Discard, and an equal value gives Keep.
            Assert.Equal(PendingDeletes.SessionCheck.Discard,
                PendingDeletes.CheckAtSessionStart(new PendingDeletes.Entry(1L, 1), 2L, 10.0));
            Assert.Equal(PendingDeletes.SessionCheck.OtherWorld,
                PendingDeletes.CheckAtSessionStart(new PendingDeletes.Entry(1L, 1, 3L, 20.0), 2L, 10.0));
            Assert.Equal(PendingDeletes.SessionCheck.Discard,
                PendingDeletes.CheckAtSessionStart(new PendingDeletes.Entry(1L, 1, 2L, 10.5), 2L, 10.0));
            Assert.Equal(PendingDeletes.SessionCheck.Keep,
                PendingDeletes.CheckAtSessionStart(new PendingDeletes.Entry(1L, 1, 2L, 10.0), 2L, 10.0));

            var data = new Dictionary<string, string> { [PendingDeletes.Key] = "1:1:2:5,bad" };
            // 5 is not above 10.0, so nothing is discarded and the field, bad piece included,
            // stays as written.
            Assert.Empty(PendingDeletes.DiscardRolledBack(data, 2L, 10.0));
            Assert.Equal("1:1:2:5,bad", data[PendingDeletes.Key]);
        }
    }
}
