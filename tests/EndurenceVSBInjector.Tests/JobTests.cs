/*
 * Runs the built program once per job with a few config settings changed, then reads what it
 * published from RabbitMQ and checks the decoded events and their headers. Each test starts a
 * ProgramRun, waits on Queues.Take (or first on the program's output), asserts, and then disposes
 * the run, which kills the program if it is still going. The Dba queue is shared by every test.
 * The constructor and Dispose purge it around each test, and the tests that read another queue or
 * prefill Dba deal with that themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xunit;

namespace EndurenceVSBInjector.Tests
{
    // Each job run end to end: the built program on the SQL Server stand-in's sample data (stubs/SqlServer/sample.sql),
    // its events read off the queue that the job fills.
    public class JobTests : IDisposable
    {
        // Entity_Class 3 users whose sam_account_name holds "labuser"; sample.sql also has users and a group that it leaves out.
        private static readonly string[] LabUsers = { "S-1-5-21-1000-1101", "S-1-5-21-1000-1102", "S-1-5-21-1000-1103", "S-1-5-21-1000-1104" };
        /// <summary>
        /// The cifs tests accept only these ObjectDisp values from the default shadow DB.
        /// </summary>
        private static readonly string[] ShadowDBPaths = { @"\\filer05\archive\2019", @"\\filer05\share\finance", @"\\filer05\share\hr", @"\\filer05\share\it" };
        /// <summary>
        /// Keyed by the SysId that the two-shadow-DB job gives. Each entry lists the only paths
        /// accepted for that filer.
        /// </summary>
        private static readonly Dictionary<long, string[]> SharePathsByFilerId = new Dictionary<long, string[]>
        {
            [11] = new[] { @"\\filer11\share\sales", @"\\filer11\share\legal", @"\\filer11\share\ops" },
            [12] = new[] { @"\\filer12\share\rnd", @"\\filer12\share\qa", @"\\filer12\share\docs" },
        };

        /// <summary>
        /// xUnit creates a new instance for each test, so this purge empties Dba before every test.
        /// Take and Count then see only what that test's run, or the test itself, put there.
        /// </summary>
        public JobTests()
        {
            Queues.Purge(Queues.Dba);
        }

        /// <summary>
        /// Runs after the test's own using block has already stopped the program, so nothing
        /// refills Dba after this purge.
        /// </summary>
        public void Dispose()
        {
            Queues.Purge(Queues.Dba);
        }

        [Fact]
        public void CifsEventsGoLiveOnThe86Pipeline()
        {
            // Each key must match exactly one add element of the config, because ProgramRun looks
            // it up with Single. A key the config lacks throws instead of being ignored.
            using (new ProgramRun("cifs-live", ("usersSamAcountName_sqlLikeExpression", "labuser")))
            {
                var events = Queues.Take(Queues.Dba, 300);
                // Read after Take returns. The window below therefore covers events stamped during
                // Take's wait of up to 60 s, with a few seconds' slack after.
                var now = DateTimeOffset.Now.ToUnixTimeSeconds();

                Assert.Equal(300, events.Count);
                foreach (var (headers, universalEvent) in events)
                {
                    Assert.Equal(5, universalEvent.SysId);
                    Assert.Contains(universalEvent.Who, LabUsers);
                    Assert.Contains(universalEvent.ObjectDisp, ShadowDBPaths);
                    Assert.InRange(universalEvent.Timestamp, now - 120, now + 5);
                    // Header values come back as strings because Take decodes each one as UTF-8.
                    Assert.Equal("5", headers["filer_id"]);
                    Assert.Equal("win", headers["filer_type"]);
                }
            }
        }

        [Fact]
        public void AFolderFilterWithAQuoteFindsThePathsThatHoldIt()
        {
            var quotedPaths = new[] { @"\\filer12\home\o'brien", @"\\filer12\home\o'neil" };
            // sqlShadowDBPrefix points the run at ShadowDB2, whose folders include the quoted
            // paths above. The filter value itself holds a single quote.
            using (var run = new ProgramRun("quoted-folder-filter", ("sqlShadowDBPrefix", "ShadowDB2"), ("foldersAccessPath_sqlLikeExpression", "o'")))
            {
                var events = Queues.Take(Queues.Dba, 300);

                // Passing run.Output as the failure message shows what the program wrote whenever
                // fewer than 300 events arrive.
                Assert.True(events.Count == 300, run.Output);
                Assert.All(events, e => Assert.Contains(e.universalEvent.ObjectDisp, quotedPaths));
            }
        }

        [Fact]
        public void AdEventsHaveTheUsersAsObjects()
        {
            // With eventType ad, the events carry SysId 1 and the filtered users' SIDs as Object,
            // not as Who.
            using (new ProgramRun("ad-live", ("eventType", "ad"), ("usersSamAcountName_sqlLikeExpression", "labuser")))
            {
                var events = Queues.Take(Queues.Dba, 300);

                Assert.Equal(300, events.Count);
                foreach (var (headers, universalEvent) in events)
                {
                    Assert.Equal(1, universalEvent.SysId);
                    Assert.Contains(universalEvent.Object, LabUsers);
                    Assert.Equal("ad", headers["filer_type"]);
                }
            }
        }

        [Fact]
        public void ExchangeEventsComeFromTheFilersMailboxes()
        {
            // The only Object values accepted: 600 SIDs, from S-1-5-21-5-1 to S-1-5-21-5-600.
            var mailboxOwners = Enumerable.Range(1, 600).Select(n => "S-1-5-21-5-" + n).ToList();
            using (new ProgramRun("exchange-live", ("eventType", "exchange")))
            {
                var events = Queues.Take(Queues.Dba, 300);

                Assert.Equal(300, events.Count);
                foreach (var (headers, universalEvent) in events)
                {
                    Assert.Equal(5, universalEvent.SysId);
                    Assert.Contains(universalEvent.Object, mailboxOwners);
                    Assert.Equal("exchange", headers["filer_type"]);
                }
            }
        }

        [Fact]
        public void ThePre86PipelinePublishesThroughTheVsbFilter()
        {
            // DAVersion 8.5 makes the program publish to the universal_events queue instead of
            // Dba. That is why this test reads Queues.UniversalEvents and purges it at the end.
            using (var run = new ProgramRun("cifs-v7_5", ("DAVersion", "8.5"), ("usersSamAcountName_sqlLikeExpression", "labuser")))
            {
                // The run must report its queue line before reading starts. Take then still waits
                // for all 300 events.
                Assert.True(run.WaitForOutput("Messages in Rabbit queue:"), run.Output);
                var events = Queues.Take(Queues.UniversalEvents, 300);

                Assert.Equal(300, events.Count);
                foreach (var (headers, universalEvent) in events)
                {
                    Assert.Equal(5, universalEvent.SysId);
                    Assert.Contains(universalEvent.Who, LabUsers);
                    Assert.Contains(universalEvent.ObjectDisp, ShadowDBPaths);
                    Assert.Equal("4", headers["access_path_type"]);
                    Assert.Equal("win", headers["filer_type"]);
                    Assert.Equal("5", headers["filer_id"]);
                    Assert.Equal("proxy_local_win_verbose", headers["resource_type"]);
                }
            }
            // The class constructor and Dispose purge only Dba, so this queue is emptied here.
            Queues.Purge(Queues.UniversalEvents);
        }

        [Fact]
        public void FillingRetentionBackDatesEventsDayAfterDayThenExits()
        {
            // Created outside the using so that Process.ExitCode and Output can still be read
            // after Dispose.
            var run = new ProgramRun("fill-retention", ("fillRetention", "1"), ("daysToFillRetention", "2"), ("maxEventsPerDay", "300"));
            using (run)
            {
                // Gives the program two minutes to exit by itself. If it has not, Dispose kills it
                // and this assert fails with its output.
                Assert.True(run.Process.WaitForExit(120000), run.Output);
            }
            // Takes every message counted once the process has exited, so nothing more can arrive.
            // Timestamps are turned into local time so that hours and dates compare with
            // DateTime.Today.
            var times = Queues.Take(Queues.Dba, (int)Queues.Count(Queues.Dba))
                .Select(e => DateTimeOffset.FromUnixTimeSeconds(e.universalEvent.Timestamp).LocalDateTime).ToList();

            Assert.Equal(0, run.Process.ExitCode);
            Assert.Contains("Finish events population in retention", run.Output);
            // Every event must fall between 6:00 and 15:59 local time; InRange includes both
            // bounds.
            Assert.All(times, time => Assert.InRange(time.Hour, 6, 15));
            // With daysToFillRetention 2, a run on day D must give events dated exactly D-2 and
            // D-1, and none dated today.
            Assert.Equal(new[] { DateTime.Today.AddDays(-2), DateTime.Today.AddDays(-1) }, times.Select(t => t.Date).Distinct().OrderBy(d => d));
        }

        [Fact]
        public void SeveralShadowDBsEachGiveTheirOwnFilteredPaths()
        {
            using (new ProgramRun("two-shadow-dbs", ("sqlShadowDBQuantity", "2"), ("foldersAccessPath_sqlLikeExpression", "share")))
            {
                var events = Queues.Take(Queues.Dba, 600);

                // Both filers must appear among the 600 events taken. The cast makes SysId
                // comparable with the long ids.
                Assert.Equal(new long[] { 11, 12 }, events.Select(e => (long)e.universalEvent.SysId).Distinct().OrderBy(id => id));
                foreach (var (headers, universalEvent) in events)
                {
                    Assert.Contains(universalEvent.ObjectDisp, SharePathsByFilerId[universalEvent.SysId]);
                    Assert.Equal(universalEvent.SysId.ToString(), headers["filer_id"]);
                }
            }
        }

        [Fact]
        public void AFullQueueHoldsBackPublishing()
        {
            // Prefills Dba with 20000 empty messages. The constructor has just purged it, so the
            // count is exactly this many.
            Queues.Publish(Queues.Dba, 20000);
            using (var run = new ProgramRun("back-pressure"))
            {
                Assert.True(run.WaitForOutput("more than 20k messages in queue, not generating"), run.Output);
                Thread.Sleep(2000);
                // Still exactly 20000 two seconds after the message, so the run published nothing
                // while the queue was full.
                Assert.Equal(20000u, Queues.Count(Queues.Dba));
            }
        }

        [Fact]
        public void AWrongEventTypeIsReportedAndEndsTheRun()
        {
            // nfs is not one of the accepted event types.
            var run = new ProgramRun("wrong-event-type", ("eventType", "nfs"));
            using (run)
            {
                // The program must end by itself within a minute after reporting the bad type.
                Assert.True(run.Process.WaitForExit(60000), run.Output);
            }

            Assert.Contains("Event type doesn't exist, check config file for supported event types!", run.Output);
            // An unknown type must not publish anything before the run ends.
            Assert.Equal(0u, Queues.Count(Queues.Dba));
        }
    }
}
