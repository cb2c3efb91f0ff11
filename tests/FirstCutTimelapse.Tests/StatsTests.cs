/*
 * Tests of Stats, which keeps timing records for each file type as running averages and saves them
 * in the settings folder.
 */
using System.Linq;
using FirstCutTimelapse.Options;
using Xunit;

namespace FirstCutTimelapse.Tests
{
    public class StatsTests
    {
        static string[] Summaries(Stats stats)
        {
            return stats.StatsList.Cast<Stats.FormatStats>().Select(f => f.ToSummaryString()).ToArray();
        }

        [Fact]
        public void SavedStatisticsLoadBackTheSameAndDropEntriesWithNoType()
        {
            using (new AppDataGuard())
            {
                var stats = Stats.StatsLoad();
                stats.StatsList.Clear();
                stats.UpdateTemporaryStats(".jpg", 120, 6000, 4000, 3000);
                stats.UpdateVideoStats(".jpg", 120, 2400, 1920, 1080);
                stats.UpdateDeflickerStats(".cr2", 50, 5000, 1280, 720);
                // The entry with an empty type is dropped between save and load, so only the first
                // two summaries come back.
                stats.UpdateTemporaryStats("", 1, 1, 1, 1);
                Assert.True(stats.StatsSave());
                Assert.False(stats.Changed);

                var loaded = Stats.StatsLoad();

                Assert.Equal(Summaries(stats).Take(2), Summaries(loaded));
            }
        }

        [Fact]
        public void SummaryReportsTypeRunsLargestSizeAndMsPerFrame()
        {
            var fs = new Stats.FormatStats(".jpg");
            // Read times of 5000 / 100 = 50 and 6000 / 200 = 30 ms per frame average to 50 + (30 -
            // 50) / 10 = 48, and write is 10 both times. The 1920x1080 maximum is the video size,
            // not the 4000x3000 read size.
            fs.TempStats.Update(100, 5000, 4000, 3000);
            fs.TempStats.Update(200, 6000, 4000, 3000);
            fs.VideoStats.Update(100, 1000, 1280, 720);
            fs.VideoStats.Update(200, 2000, 1920, 1080);

            Assert.Equal(".JPG: 2 times, 1920x1080 max size, 200 max frames, ms/frame: 48 read, 0 deflicker, 10 write",
                fs.ToSummaryString());
        }

        [Fact]
        public void AveragesMoveByATenthOfEachNewRun()
        {
            var ps = new Stats.ProcessStats();
            ps.Update(10, 1000, 640, 480);
            Assert.Equal(100, ps.AvgMSPerFrame);
            // The second run moves each average a tenth of the way: 100 + (200 - 100) / 10 = 110
            // ms, and width 640 + (1280 - 640) / 10 = 704.
            ps.Update(10, 2000, 1280, 720);
            Assert.Equal(110, ps.AvgMSPerFrame);
            Assert.Equal(704, ps.AvgWidth);
            Assert.Equal(640, ps.MinWidth);
            Assert.Equal(1280, ps.MaxWidth);
        }
    }
}
