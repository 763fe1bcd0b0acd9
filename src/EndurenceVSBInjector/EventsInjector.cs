/*
 * Generates synthetic file-access or mailbox events and publishes them in batches through an
 * injected publisher. Filer IDs are read first from VrnsDomainDB. Then either mailbox rows, or
 * user SIDs plus access paths, are loaded for each shadow database into static lists, where list j
 * belongs to database prefix(j+1). An endless loop then runs a number of batch rounds equal to
 * 20000 minus the publisher's current queue size, and setEventsEPS throttles each round. With
 * fillRetention set to 1, the event date steps from a past day toward yesterday, and the process
 * exits when no days remain.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;
using Varonis.Logging;
using Varonis.Infra.VSB;



namespace EndurenceVSBInjector
{
    /// <summary>
    /// Static fields in a generic class exist once per closed type T, so the state below is shared
    /// by every instance with the same T. The lists are only appended to and are never cleared.
    /// </summary>
    public class EventsInjector<T>
    {

        /// <summary>
        /// Sum of batch sizes since the last day switch, compared against maxEventsPerDay and reset
        /// by updateEventsPopulationDay.
        /// </summary>
        private static long totalEventsCreated = 0;
        /// <summary>
        /// Date passed to every Construct call; it stays today unless fillRetention is 1.
        /// </summary>
        private static DateTime eventSelectedDay = DateTime.Today;
        private static DateTime todayDay = DateTime.Today;
        private static List<string> usersSidsList = new List<string>();
        /// <summary>
        /// Maps filer_hostname to filer_id, both as strings. Shadow DB names are looked up here, so
        /// each one must match a hostname row.
        /// </summary>
        private static Dictionary<string, string> filerIDs = new Dictionary<string, string>();
        /// <summary>
        /// One access-path list per shadow DB, where index j belongs to prefix(j+1); foldersList is
        /// only the list read most recently.
        /// </summary>
        private static List<List<string>> foldersLists = new List<List<string>>();
        private static List<string> foldersList = new List<string>();
        /// <summary>
        /// One list per shadow DB, ordered like foldersLists; each entry is a comma-joined string
        /// of five mailbox fields.
        /// </summary>
        private static List<List<string>> mailboxesLists = new List<List<string>>();
        private static List<string> mailboxesList = new List<string>();
        /// <summary>
        /// Raised with null event args just before the process exits in retention mode.
        /// </summary>
        public EventHandler FinishPopulation;
        private readonly IPublisher<T> _publisher;
        private readonly ILogger _logger;

        public EventsInjector(IPublisher<T> publisher, ILogger logger)
        {
            _publisher = publisher;
            _logger = logger;
        }

        /// <summary>
        /// Runs until Escape is pressed or, in retention mode, until updateEventsPopulationDay ends
        /// the process; otherwise it does not return.
        /// </summary>
        public void InjectEvents(string sqlShadowDbPrefix, int sqlShadowDbQuantity, string eventType, int fillRetention, long maxEventsPerDay, int daysToFillRetention, string sqlInstanceName, string usersSamAcountName_sqlLikeExpression, string foldersAccessPathSqlLikeExpression, double EpsInThousands)
        {
            int filerID = 999;

            // Must run before the loaders and the loop, because both look up filerIDs by shadow DB
            // name.
            GetFilersIDs(sqlInstanceName);

            // Only "exchange" loads mailboxes; every other value, including "ad", loads user SIDs
            // and access paths.
            if (eventType == "exchange")
            {
                GetMailboxesLists(sqlShadowDbQuantity, sqlShadowDbPrefix, sqlInstanceName);
            }
            else
            {
                GetUsersFoldersLists(sqlShadowDbQuantity,sqlShadowDbPrefix, sqlInstanceName, usersSamAcountName_sqlLikeExpression, foldersAccessPathSqlLikeExpression);
            }


            // Called once before the loop so the first events already carry the oldest day.
            // Example: daysToFillRetention 3 sets today minus 3 and leaves the counter at 2.
            if (fillRetention == 1)
            {
                updateEventsPopulationDay(ref daysToFillRetention);
            }

            var rand = new Random();
            var queueSize = 0;


            while (true)
            {
                // Checked once per outer pass, so Escape is only seen after up to 20000 rounds
                // finish. Any other key is consumed and the pass restarts.
                if (Console.KeyAvailable)
                {
                    ConsoleKeyInfo key = Console.ReadKey(intercept: true);
                    if (key.Key == ConsoleKey.Escape)
                        {
                        break;
                    }
                    continue;
                }

                queueSize = _publisher.GetQueueSize();
                _logger.WriteInformation("Event type:" + eventType +" - Messages in Rabbit queue:" + queueSize);
                // When queueSize is 20000 or more, the for loop below runs zero times and the
                // outer loop polls again at once.
                if (queueSize >= 20000)
                {
                    _logger.WriteInformation("more than 20k messages in queue, not generating");
                }

                // Example: with 5000 queued, this runs 15000 rounds, with i going from 1 to 15000.
                // The value of i goes both to the throttle and to the publisher.
                for (int i = 1; i <= 20000-queueSize; i++)
                {
                    int batchSize = 30;
                    // Each round publishes one batch to every shadow DB, so the throttle receives
                    // the DB count to scale its sleep.
                    if(sqlShadowDbQuantity > 1)
                    {
                        setEventsEPS(fillRetention, eventType, i,  sqlShadowDbQuantity, EpsInThousands);

                        for (int j = 0; j < sqlShadowDbQuantity; j++)
                        {
                            // Names run from prefix1 to prefixN. Index j matches foldersLists[j]
                            // and mailboxesLists[j] because the loaders read from N down to 1 and
                            // insert at the front.
                            var shadowDBname = sqlShadowDbPrefix + (j + 1).ToString();
                            filerID = int.Parse(filerIDs[shadowDBname]);

                            if (eventType == "exchange")
                            {
                                List<T> endurenceMessages = _publisher.ConstructMessagesEx(filerID, batchSize,  i, rand, eventSelectedDay, mailboxesLists[j]);
                                _publisher.PublishMessages(endurenceMessages);
                            }
                            else
                            {
                                List<T> endurenceMessages = _publisher.ConstructMessages(filerID, batchSize, usersSidsList, foldersLists[j], i, rand, eventSelectedDay);
                                _publisher.PublishMessages(endurenceMessages);
                            }
                        }
                    }
                    else
                    {
                        setEventsEPS(fillRetention, eventType, i, 1, EpsInThousands);


                        if (eventType == "ad")
                        {
                            // If we inject AD events - we mix them in the first shadow DB
                            filerID = 1;
                        }
                        else
                        {
                            // With a single shadow DB, the prefix itself is the DB name, with no
                            // numeric suffix.
                            var shadowDBname = sqlShadowDbPrefix;
                            filerID = int.Parse(filerIDs[shadowDBname]);
                        }

                        if (eventType == "exchange")
                        {
                            List<T> endurenceMessages = _publisher.ConstructMessagesEx(filerID, batchSize, i, rand, eventSelectedDay, mailboxesLists[0]);
                            _publisher.PublishMessages(endurenceMessages);
                        }
                        else
                        {
                            List<T> endurenceMessages = _publisher.ConstructMessages(filerID,batchSize, usersSidsList, foldersLists[0], i, rand, eventSelectedDay);
                            _publisher.PublishMessages(endurenceMessages);
                        }

                    }

                    // The counter grows by batchSize once per round, not once per DB. Example:
                    // maxEventsPerDay 90 switches the day after the fourth round, at 120, because
                    // the test is strictly greater than.
                    if (fillRetention == 1)
                    {
                        totalEventsCreated += batchSize;
                        if (totalEventsCreated > maxEventsPerDay)
                        {
                            updateEventsPopulationDay(ref daysToFillRetention);
                        }
                    }

                }

            }
        }

        /// <summary>
        /// Reads every row of the filers table into filerIDs. Add throws on a hostname that is
        /// already present, including one added by an earlier call for the same T.
        /// </summary>
        private static void GetFilersIDs(string sqlInstanceName)
        {
          
            SqlDataReader rdr = null;
            var cnn = SetSqlConnection("VrnsDomainDB", sqlInstanceName);
            cnn.Open();

            var cmd = new SqlCommand("select filer_hostname,filer_id from filers", cnn);
            rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                filerIDs.Add(rdr.GetValue(0).ToString(),rdr.GetValue(1).ToString());
            }

            rdr.Close();
            cnn.Close();
        }

        /// <summary>
        /// Builds the connection but does not open it; callers open and close it themselves.
        /// </summary>
        private static SqlConnection SetSqlConnection(string dbname, string sqlInstanceName)
        {
            return new SqlConnection("Data Source=" + sqlInstanceName + ";Initial Catalog=" + dbname + ";User ID=sa-lab;Password=PASSWORD_PLACEHOLDER");
        }

        /// <summary>
        /// Doubles each closing bracket so the name stays inside the surrounding [ ] identifier;
        /// null becomes an empty name.
        /// </summary>
        private static string QuoteName(string name)
        {
            return (name ?? "").Replace("]", "]]");
        }
         

        /// <summary>
        /// Moves the event date one day nearer today and resets the per-day counter. When no days
        /// remain, it raises FinishPopulation and ends the process, so today's date is never used.
        /// Example: starting at 2, successive calls give today minus 2, then today minus 1, then
        /// exit.
        /// </summary>
        private void updateEventsPopulationDay(ref int daysToFillRetention)
        {
            if (daysToFillRetention == 0)
            {
                _logger.WriteInformation("Finish events population in retention");
                FinishPopulation?.Invoke(this, null);
                Environment.Exit(0);
            }

            eventSelectedDay = todayDay.AddDays((daysToFillRetention * -1));
            totalEventsCreated = 0;
            daysToFillRetention = daysToFillRetention - 1;
        }

        private static void SetMailboxesLists(string sql, SqlConnection cnn)
        {
            // create command and assign the query and connection from the constructor
            SqlCommand cmd = new SqlCommand(sql, cnn);
            // CommandTimeout is in seconds, so each query may run for up to three minutes.
            cmd.CommandTimeout = 180;
            // A new list on each call, so every DB's entry in mailboxesLists is a separate list.
            mailboxesList = new List<string>();

            // Execute command 
            SqlDataReader rdr = cmd.ExecuteReader();

            while (rdr.Read())
            {
                mailboxesList.Add(rdr.GetValue(0).ToString()  //MailBoxName
                                  + "," + rdr.GetValue(1).ToString()    //OwnerSID
                                  + "," + rdr.GetValue(2).ToString()    //LegacyExchangeDN
                                  + "," + rdr.GetValue(3).ToString()    //MailboxUID
                                  + "," + rdr.GetValue(4).ToString()    //OwnerDomainNetbiosName
                                  );
            }
            rdr.Close();

            mailboxesLists.Insert(0, mailboxesList);   // the DBs are read from the last one down
        }


        private static void SetFoldersLists(string sql, SqlConnection cnn, string accessPathSqlLikeExpression)
        {

            // create command and assign the query and connection from the constructor
            SqlCommand cmd = new SqlCommand(sql, cnn);
            cmd.CommandTimeout = 180;
            // A null filter becomes empty, which makes the LIKE pattern '%%' and matches every
            // non-null path.
            cmd.Parameters.AddWithValue("@accessPath", accessPathSqlLikeExpression ?? "");
            foldersList = new List<string>();

            // Execute command 
            SqlDataReader rdr = cmd.ExecuteReader();

            while (rdr.Read())
            {
                foldersList.Add(rdr.GetValue(0).ToString());  // AccessPath
            }
            rdr.Close();

            foldersLists.Insert(0, foldersList);   // the DBs are read from the last one down
        }
        /// <summary>
        /// SIDs come from one domain query and are shared by all shadow DBs. Access paths are read
        /// per DB, capped at 100000 rows each.
        /// </summary>
        private void GetUsersFoldersLists(int sqlShadowDBQuantity, string sqlShadowDBPrefix, string sqlInstanceName, string usersSamAcountName_sqlLikeExpression, string foldersAccessPathSqlLikeExpression)
        {
            // Get list of IDs from AD DB

            SqlDataReader rdr = null;
            var cnn = SetSqlConnection("VrnsDomainDB", sqlInstanceName);
            // Keeps only rows with Entity_Class 3. The filter is passed as a parameter and wrapped
            // in % so it matches anywhere in the name.
            string sql = "select Sid from AD_SidIDs where sidID IN " +
                    "(select sidid from ActiveDirectory_users_and_groups where Entity_Class=3 and sam_account_name like" +
                    " '%' + @samAccountName + '%')";
            cnn.Open();
            var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@samAccountName", usersSamAcountName_sqlLikeExpression ?? "");
            rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                usersSidsList.Add(rdr.GetValue(0).ToString());
                }
            rdr.Close();
            cnn.Close();

            // Get list of access points in DB from SQL DBs 
            try
            {
                if (sqlShadowDBQuantity == 1)       // if the shadow DB has no numbers as a suffix
                    {                               // and we insert events in the shadow DB with the prefix name 
                    cnn = SetSqlConnection(sqlShadowDBPrefix, sqlInstanceName);
                    cnn.Open();
                    SetFoldersLists("select TOP(100000) [AccessPath] FROM" +
                                    "[" + QuoteName(sqlShadowDBPrefix) + "].[dbo].[SDT_AccessPaths] with(NOLOCK) where AccessPath like" +
                                    " '%' + @accessPath + '%'", cnn, foldersAccessPathSqlLikeExpression);
                    cnn.Close();

                }

                    else                                // if we insert events in a few shadow DBs
                {
                    // Counts down from N to 1, so each inserted list lands at the front and the
                    // final order is prefix1 to prefixN.
                    while (sqlShadowDBQuantity > 0)
                    {
                        cnn = SetSqlConnection((sqlShadowDBPrefix + sqlShadowDBQuantity.ToString()), sqlInstanceName);
                        cnn.Open();
                        SetFoldersLists("select TOP(100000) [AccessPath] FROM" +
                                "[" + QuoteName(sqlShadowDBPrefix + sqlShadowDBQuantity.ToString()) + "].[dbo].[SDT_AccessPaths] with(NOLOCK) where AccessPath like" +
                                " '%' + @accessPath + '%'", cnn, foldersAccessPathSqlLikeExpression);

                        cnn.Close();
                        sqlShadowDBQuantity = sqlShadowDBQuantity - 1;
                    }
                }
            }

            catch (Exception ex)
            {
                // In the multi-DB branch, the counter names the DB whose read failed; lists read
                // before the failure stay in foldersLists.
                _logger.WriteError("Invalid query for getting folders list for shadow DB " + (sqlShadowDBPrefix + sqlShadowDBQuantity.ToString()), ex);
            }
            // Closes the last connection if an exception left it open; closing a SqlConnection
            // that is already closed does nothing.
            cnn.Close();
        }

        /// <summary>
        /// Uses one connection to the Varonis database. Each shadow DB's mailbox table is named
        /// EX_MailBox_ plus that DB's filer ID; for example, filer_id 5 reads EX_MailBox_5.
        /// </summary>
        private void GetMailboxesLists(int sqlShadowDBQuantity, string sqlShadowDBPrefix, string sqlInstanceName)
        {
            try
            {
                var cnn = SetSqlConnection("Varonis", sqlInstanceName);
                cnn.Open();
                if (sqlShadowDBQuantity == 1)       // if the shadow DB has no numbers as a suffix
                {                               // and we insert events in the shadow DB with the prefix name 
                    var shadowDBname = sqlShadowDBPrefix;
                    // An unknown DB name throws KeyNotFoundException here, which the catch below
                    // logs.
                    var filerID = filerIDs[shadowDBname];
                    SetMailboxesLists("select TOP(100000) MailBoxName, OwnerSID, LegacyExchangeDN, MailboxUID, OwnerDomainNetbiosName" +
                                                  " FROM[Varonis].[dbo].[EX_MailBox_" + filerID + "] with(NOLOCK)", cnn);
                }

                else                                // if we insert events in a few shadow DBs
                {
                    while (sqlShadowDBQuantity > 0)
                    {
                        var shadowDBname = sqlShadowDBPrefix + sqlShadowDBQuantity.ToString();
                        var filerID = filerIDs[shadowDBname];
                        SetMailboxesLists("select TOP(100000) MailBoxName, OwnerSID, LegacyExchangeDN, MailboxUID, OwnerDomainNetbiosName" +
                                                  " FROM[Varonis].[dbo].[EX_MailBox_" + filerID + "] with(NOLOCK)", cnn);
                        sqlShadowDBQuantity = sqlShadowDBQuantity - 1;
                    }
                }
                cnn.Close();
            }

            catch (Exception e)
            {
                if (sqlShadowDBQuantity == 1)
                {
                        _logger.WriteError("Invalid query for getting Mailboxes data from shadow DB " + sqlShadowDBPrefix, e);
                }
                else
                {
                   _logger.WriteError("Invalid query for getting Mailboxes for shadow DB " + (sqlShadowDBPrefix + sqlShadowDBQuantity.ToString()), e);
                }
            }
        }

        /// <summary>
        /// Throttles by sleeping on some rounds, scaling the sleep by filers_count because each
        /// round publishes once per DB. Outside retention mode, the EPS ranges pause every 2×EPS
        /// rounds, while a few exact small values pause on every round.
        /// </summary>
        private static void setEventsEPS(int fillRetention, string eventType, int i, int filers_count, double EPS_inThousands)
        {
            if (fillRetention == 0)
            {
                if (EPS_inThousands >= 22 && EPS_inThousands < 40)
                {
                    // Example: EPS 25 gives a sleepCounter of 50, so rounds 50, 100 and so on
                    // sleep 10 ms per DB.
                    double sleepCounter = EPS_inThousands * 2;
                    if (i % sleepCounter == 0)
                    {
                        Thread.Sleep(10 * filers_count);
                    }
                }


                if (EPS_inThousands > 10 && EPS_inThousands < 22)
                {
                    double sleepCounter = EPS_inThousands * 2;
                    if (i % sleepCounter == 0)
                    {
                        Thread.Sleep(30 * filers_count);
                    }
                }

                // Example: EPS 5 pauses 40 ms per DB on every 10th round.
                if (EPS_inThousands >= 1 && EPS_inThousands <= 10)
                {
                    double sleepCounter = EPS_inThousands * 2;
                    if (i % sleepCounter == 0)
                    {
                        Thread.Sleep(40 * filers_count);
                    }
                }

                // sleepCounter is 1 here, so every round sleeps 60 ms per DB.
                if (EPS_inThousands == 0.5)
                {
                    double sleepCounter = EPS_inThousands * 2;
                    if (i % sleepCounter == 0)
                    {
                        Thread.Sleep(60 * filers_count);
                    }
                }
                // These values pause on every round, and each tenfold drop in EPS gives a tenfold
                // longer pause.
                if (EPS_inThousands == 0.1)   { Thread.Sleep(300 * filers_count); }
                if (EPS_inThousands == 0.2)   { Thread.Sleep(150 * filers_count); }
                if (EPS_inThousands == 0.01)  { Thread.Sleep(3000 * filers_count); }
                if (EPS_inThousands == 0.02)  { Thread.Sleep(1500 * filers_count); }
                if (EPS_inThousands == 0.001) { Thread.Sleep(30000 * filers_count); }
                if (EPS_inThousands == 0.002) { Thread.Sleep(15000 * filers_count); }
            }
            // In retention mode EPS is ignored, and the loop pauses 1 ms per DB on every 15th
            // round.
            if (fillRetention == 1)
            {
                if (i % 15 == 0)
                    {
                        Thread.Sleep(1 * filers_count);
                    }
            }
        }

    }
}
