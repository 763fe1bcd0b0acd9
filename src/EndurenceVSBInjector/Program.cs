/*
 * Reads the injector's settings from the application configuration and chooses a publisher and
 * message type by the DAVersion setting. It then runs the injector on the calling thread. Once the
 * injector returns, it waits for Enter and then ends the process.
 */
using System;
using System.Configuration;
using EndurenceVSBInjector;
using Varonis.Infra.VSB.Messaging;
using Varonis.Infra.VSB.Messaging.Topic;
using Varonis.Logging;
using Varonis.Logging.NLog;

namespace EndurenceVSBInjector
{
    class Program
    {
        /// <summary>
        /// Numeric settings go through int, long or double Parse, so a missing or malformed value
        /// throws before any database or queue work begins.
        /// </summary>
        static void Main(string[] args)
        {

            ILogger logger = new LogManager().GetLogger("EndurenceVSBInjector");

            string sqlShadowDBPrefix = ConfigurationManager.AppSettings["sqlShadowDBPrefix"];
            int sqlShadowDBQuantity = int.Parse(ConfigurationManager.AppSettings["sqlShadowDBQuantity"]);
            string eventType = ConfigurationManager.AppSettings["eventType"];
            int fillRetention = int.Parse(ConfigurationManager.AppSettings["fillRetention"]);
            long maxEventsPerDay = long.Parse(ConfigurationManager.AppSettings["maxEventsPerDay"]);
            int daysToFillRetention = int.Parse(ConfigurationManager.AppSettings["daysToFillRetention"]);
            string sqlInstanceName = ConfigurationManager.AppSettings["sqlInstanceName"];
            string usersSamAcountName_sqlLikeExpression = ConfigurationManager.AppSettings["usersSamAcountName_sqlLikeExpression"];
            string foldersAccessPathSqlLikeExpression = ConfigurationManager.AppSettings["foldersAccessPath_sqlLikeExpression"];
            double EpsInThousands = double.Parse(ConfigurationManager.AppSettings["EPS_inThousands"]);
            var pipelineVersion = double.Parse(ConfigurationManager.AppSettings["DAVersion"]);

            // Example: DAVersion 8.6 uses Publisher_v8_6 with TopicMessage, while 8.5 is not
            // greater than 8.5 and falls through to PublisherV7_5 with IMessage.
            if (pipelineVersion > 8.5)
            {
                var publisher = new Publisher_v8_6(eventType, fillRetention, logger);
                var generator = new EventsInjector<TopicMessage>(publisher, logger);

                generator.InjectEvents(sqlShadowDBPrefix, sqlShadowDBQuantity, eventType, fillRetention, maxEventsPerDay, daysToFillRetention, sqlInstanceName, usersSamAcountName_sqlLikeExpression, foldersAccessPathSqlLikeExpression, EpsInThousands);
            }
            else
            {
                var publisher = new PublisherV7_5(eventType, fillRetention, logger, null);
                var generator = new EventsInjector<IMessage>(publisher, logger);

                generator.InjectEvents(sqlShadowDBPrefix, sqlShadowDBQuantity, eventType, fillRetention, maxEventsPerDay, daysToFillRetention, sqlInstanceName, usersSamAcountName_sqlLikeExpression, foldersAccessPathSqlLikeExpression, EpsInThousands);
            }

                // Reached only when InjectEvents returns after Escape; a finished retention fill
                // exits the process inside the injector instead.
                Console.ReadLine();
                Environment.Exit(0);   // the RabbitMQ connections' I/O threads would keep the process alive
            }
        }
    }
