/*
 * Gives the job tests two helpers. ProgramRun launches the built program under mono and collects
 * everything it writes. Queues inspects and fills RabbitMQ queues directly. ProgramRun copies the
 * exe under the job's name next to an edited copy of its config, starts it, and keeps stdout and
 * stderr in one buffer until Dispose kills the process. Queues holds a single channel for the
 * whole test process. The tests use it to count, purge and prefill queues, and Take waits for
 * messages and then removes and decodes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using RabbitMQ.Client;
using Varonis.Core.UniversalEvent;

namespace EndurenceVSBInjector.Tests
{
    // The built program run under mono, as a user runs it, with a copy of its .exe.config holding one job's settings.
    public sealed class ProgramRun : IDisposable
    {
        /// <summary>
        /// The test output directory. The built exe and its config must be here, and each job's
        /// copies are written here too.
        /// </summary>
        private static readonly string ProgramDirectory = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Both output handlers append from their own threads, so every access takes this lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();

        public ProgramRun(string job, params (string key, string value)[] settings)
        {
            // The original config is loaded fresh for each run, so settings changed for one job
            // never carry into another.
            var config = XDocument.Load(Path.Combine(ProgramDirectory, "EndurenceVSBInjector.exe.config"));
            foreach (var (key, value) in settings)
            {
                config.Descendants("add").Single(a => (string)a.Attribute("key") == key).SetAttributeValue("value", value);
            }
            // Mono reads a program's config from its exe name plus .config. Copying the exe as
            // job.exe makes it pick up job.exe.config. Overwrite is allowed so that a job can run
            // again.
            File.Copy(Path.Combine(ProgramDirectory, "EndurenceVSBInjector.exe"), Path.Combine(ProgramDirectory, job + ".exe"), true);
            config.Save(Path.Combine(ProgramDirectory, job + ".exe.config"));

            Process = Process.Start(new ProcessStartInfo("mono", job + ".exe")
            {
                WorkingDirectory = ProgramDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Data is null when the stream ends. AppendLine then adds only a newline.
            Process.OutputDataReceived += (sender, line) => { lock (_output) _output.AppendLine(line.Data); };
            Process.ErrorDataReceived += (sender, line) => { lock (_output) _output.AppendLine(line.Data); };
            // Asynchronous reading has to start after the handlers are attached, or lines could be
            // missed.
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();
        }

        public Process Process { get; }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>
        /// Checks the buffer right away and then every 200 ms until the text appears. It returns
        /// false once the given number of seconds has passed.
        /// </summary>
        public bool WaitForOutput(string text, int seconds = 60)
        {
            for (var waited = Stopwatch.StartNew(); waited.Elapsed.TotalSeconds < seconds; Thread.Sleep(200))
            {
                if (Output.Contains(text)) return true;
            }
            return false;
        }

        public void Dispose()
        {
            // Waiting for the exit after Kill makes sure the program has stopped publishing before
            // the test's cleanup purges the queues.
            if (!Process.HasExited) Process.Kill();
            Process.WaitForExit();
        }
    }

    // The queues that the two pipelines fill, read as the next hop would read them.
    public static class Queues
    {
        public const string Dba = "vsb.retention_topic=events_flow_input dst=dba";
        /// <summary>
        /// Both names are the exchange, a space and the filter key=value, as
        /// FilterPublisher.AddTarget builds them. For example, exchange vsb.topic=universal_events
        /// with filter access_path_type=4 gives this name.
        /// </summary>
        public const string UniversalEvents = "vsb.topic=universal_events access_path_type=4";

        /// <summary>
        /// Opened the first time Queues is used and then shared by every test, with
        /// ConnectionFactory's default credentials.
        /// </summary>
        private static readonly IModel Channel = new ConnectionFactory { HostName = "localhost" }.CreateConnection().CreateModel();

        /// <summary>
        /// QueueDeclarePassive fails if the queue does not exist, so the program or the broker must
        /// already have declared it.
        /// </summary>
        public static uint Count(string queue) => Channel.QueueDeclarePassive(queue).MessageCount;

        public static void Purge(string queue) => Channel.QueuePurge(queue);

        public static void Publish(string queue, int count)
        {
            // The default exchange routes on the queue name, so each empty message goes straight
            // into that queue.
            for (int n = 0; n < count; n++) Channel.BasicPublish("", queue, null, new byte[0]);
        }

        // Waits until the queue holds count messages (the run goes on publishing meanwhile), then takes them.
        public static List<(Dictionary<string, string> headers, VrnsUniversalEvent universalEvent)> Take(string queue, int count, int seconds = 60)
        {
            // Stops on the count or on the timeout. A timeout returns fewer events, which the
            // tests' count asserts then catch.
            for (var waited = Stopwatch.StartNew(); Count(queue) < count && waited.Elapsed.TotalSeconds < seconds;) Thread.Sleep(200);
            var events = new List<(Dictionary<string, string>, VrnsUniversalEvent)>();
            // autoAck removes each message as it is taken. The loop ends at count, or earlier once
            // BasicGet returns null because the queue is empty.
            for (BasicGetResult message; events.Count < count && (message = Channel.BasicGet(queue, true)) != null;)
            {
                // The RabbitMQ client hands string headers back as byte arrays, so each value is
                // decoded as UTF-8.
                var headers = message.BasicProperties.Headers.ToDictionary(h => h.Key, h => Encoding.UTF8.GetString((byte[])h.Value));
                events.Add((headers, VrnsUniversalEvent.Parser.ParseFrom(message.Body)));
            }
            return events;
        }
    }
}
