/*
 * Checks Publisher_v8_6 without the broker. For each event type and event number it builds
 * messages directly, decodes every payload and checks the opcode, SysId and filer_type header. The
 * assembly attribute turns off parallel test runs across the whole test assembly, so the job
 * tests' program runs and queue purges never overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Varonis.Core.UniversalEvent;
using Varonis.Logging.NLog;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndurenceVSBInjector.Tests
{
    public class PublisherTests
    {
        [Fact]
        public void OpcodeFollowsTheEventNumberForEachEventType()
        {
            var users = new List<string> { "S-1-5-21-1", "S-1-5-21-2" };
            var folders = new List<string> { "C:\\Share\\a", "C:\\Share\\b" };
            // 501 comma-separated mailbox entries in the form ConstructMessagesEx is given, in
            // place of the user and folder lists.
            var mailboxes = Enumerable.Range(0, 501).Select(n => $"Mailbox{n},S-1-5-21-{n},/o=Lab/cn=m{n},uid{n},LAB").ToList();
            // Each row pairs an event number with the opcode it must produce. For example, cifs
            // events 4280 and 5000 both give 1, while 9000 gives 2.
            var cases = new (string eventType, string filerType, int eventNumber, int opcode)[]
            {
                ("cifs", "win", 1, 16), ("cifs", "win", 4280, 1), ("cifs", "win", 5000, 1), ("cifs", "win", 9000, 2),
                ("cifs", "win", 13000, 16384), ("cifs", "win", 18000, 128), ("cifs", "win", 19000, 4),
                ("ad", "ad", 1, 5030), ("ad", "ad", 8000, 5030), ("ad", "ad", 9000, 5031), ("ad", "ad", 17000, 5218),
                ("exchange", "exchange", 1, 2310), ("exchange", "exchange", 8400, 2311), ("exchange", "exchange", 9000, 2309),
                ("exchange", "exchange", 13000, 3073), ("exchange", "exchange", 17000, 2317), ("exchange", "exchange", 18000, 2314),
                ("exchange", "exchange", 19000, 2312),
            };

            foreach (var c in cases)
            {
                var publisher = new Publisher_v8_6(c.eventType, 0, new LogManager().GetLogger("tests"));
                // The asserts below show how the fixed arguments are used: 7 becomes each event's
                // SysId, and 3 is how many messages come back.
                var messages = c.eventType == "exchange"
                    ? publisher.ConstructMessagesEx(7, 3, c.eventNumber, new Random(), DateTime.Today, mailboxes)
                    : publisher.ConstructMessages(7, 3, users, folders, c.eventNumber, new Random(), DateTime.Today);

                Assert.Equal(3, messages.Count);
                foreach (var message in messages)
                {
                    var universalEvent = VrnsUniversalEvent.Parser.ParseFrom(message.Payload);
                    // The message names the type, the event number and the opcode actually
                    // produced. All cases run in one test, so this shows which row failed.
                    Assert.True(c.opcode == universalEvent.Opcode, $"{c.eventType} event {c.eventNumber}: opcode {universalEvent.Opcode}, not {c.opcode}");
                    Assert.Equal(7, universalEvent.SysId);
                    Assert.Equal(c.filerType, message.Headers["filer_type"]);
                }
            }
        }
    }
}
