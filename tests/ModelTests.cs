/*
 * Covers the value rules the rebuild depends on. These are how Sha1Value parses, compares and
 * hashes, and how a container's SHA1 is derived from its components. They also cover how
 * CheckMAMEDb rebuilds shared sample sets and how WorkerContext turns counts and elapsed time into
 * progress and remaining time.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using Yarm.Model;
using Yarm.Stats;

namespace Yarm.Tests
{
    /// <summary>
    /// The identity and bookkeeping rules the rebuild rests on.
    /// </summary>
    public class ModelTests
    {
        /// <summary>
        /// Forty uppercase hex digits round-trip unchanged. Two values from the same CRC must be
        /// equal and hash alike, as dictionary keys need. A sample's value must equal the one made
        /// from its name, and differ from another name's.
        /// </summary>
        [Fact]
        public void Sha1ValueRoundTripsAndMatchesCrcAndSampleNames()
        {
            const string text = "00112233445566778899AABBCCDDEEFF00012233";
            Assert.Equal(text, Sha1Value.fromString(text).ToString());

            Sha1Value crc = Sha1Value.fromCRC(0xF1234ABCL);
            Assert.Equal(crc, Sha1Value.fromCRC(0xF1234ABCL));
            Assert.Equal(crc.GetHashCode(), Sha1Value.fromCRC(0xF1234ABCL).GetHashCode());

            var sample = new Sample();
            sample.Name = "boom.wav";
            sample.Status = "good";
            Assert.Equal(Sha1Value.fromSampleName("boom.wav"), Sha1Value.fromSample(sample));
            Assert.NotEqual(Sha1Value.fromSampleName("zap.wav"), Sha1Value.fromSample(sample));
        }

        /// <summary>
        /// A name ending in "*" becomes a clone rom with no SHA1. Every other rom gets the same
        /// SHA1, so only their names tell them apart. ComputeSHA1 runs after all components are
        /// added.
        /// </summary>
        private static Game GameOf(params string[] names)
        {
            var game = new Game();
            foreach (string n in names)
            {
                var rom = new Rom();
                rom.Name = n.TrimEnd('*');
                rom.Clone = n.EndsWith("*");
                rom.Sha1 = rom.Clone ? null : Sha1Value.fromSampleName("bytes");
                game.addComponent(rom);
            }
            game.ComputeSHA1();
            return game;
        }

        /// <summary>
        /// Since all non-clone SHA1s are equal, the change for "d.bin" can only come from the rom
        /// name. Reordering the roms or adding the clone "c.bin*" must leave the result unchanged.
        /// </summary>
        [Fact]
        public void ContainerSha1IgnoresOrderAndClonesButNotNames()
        {
            Sha1Value sha1 = GameOf("a.bin", "b.bin").Sha1;

            Assert.Equal(sha1, GameOf("b.bin", "a.bin").Sha1);
            Assert.Equal(sha1, GameOf("a.bin", "c.bin*", "b.bin").Sha1);
            Assert.NotEqual(sha1, GameOf("a.bin", "d.bin").Sha1);
        }

        /// <summary>
        /// g2 points to "shared" and owns a one-sample set named g2, while nosnd points to "ghost",
        /// which has no samples. Afterwards "shared" holds a copy of s1.wav, not the same object.
        /// Nothing exists for "ghost", and g2's own set is gone from both lookup and Db.
        /// </summary>
        [Fact]
        public void CheckMAMEDbBuildsUnknownSampleOfAndPurgesTheGamesOwnSet()
        {
            var game = new Game();
            game.Name = "g2";
            game.SampleOf = "shared";
            var own = new SampleSet();
            own.Name = "g2";
            own.SamplesOf = game;
            var sample = new Sample();
            sample.Name = "s1.wav";
            sample.Sha1 = Sha1Value.fromSample(sample);
            own.addComponent(sample);
            var nosnd = new Game();
            nosnd.Name = "nosnd";
            nosnd.SampleOf = "ghost";
            var db = new GameDatabase();
            db.Add(game);
            db.Add(own);
            db.Add(nosnd);

            db.CheckMAMEDb();

            Assert.Null(db.getMAMESampleSet("ghost"));

            SampleSet shared = db.getMAMESampleSet("shared");
            Assert.Equal(new[] { "s1.wav" }, shared.Components.Select(c => c.Name));
            Assert.NotSame(sample, shared.Components[0]);
            Assert.Null(db.getMAMESampleSet("g2"));
            Assert.DoesNotContain(own, db.Db.Values.SelectMany(l => l));
        }

        /// <summary>
        /// With TotalCount 4, one increment gives CurrentCount 1 and progress 25. Elapsed is read
        /// after the increment, and the check is to three decimals. For example, elapsed 1.15 s
        /// projects 4.6 s, kept as 4, leaving 2.85 s.
        /// </summary>
        [Fact]
        public void ConcurrentIncCurrentCountGivesProgressAndRemainingTime()
        {
            var ctx = new WorkerContext();
            ctx.TotalCount = 4;
            Thread.Sleep(1100);

            ctx.ConcurrentIncCurrentCount();

            Assert.Equal(1, ctx.CurrentCount);
            Assert.Equal(25, ctx.CurrentProgress);
            // One item in about 1.1 s: four take about 4.4 s, whole seconds kept, less the time spent.
            double elapsed = ctx.Elapsed.TotalSeconds;
            Assert.InRange(elapsed, 1.1, 10);
            Assert.Equal((int)(4 * elapsed) - elapsed, ctx.Remain.TotalSeconds, 3);
        }
    }
}
