/*
 * Generates synthetic universal-event messages of three kinds (the "cifs" and "ad" event types,
 * plus mailbox events built by the Ex methods) and publishes them through a filter publisher on
 * the universal_events topic. The constructor sets up the publisher once. Callers build a batch
 * with ConstructMessages or ConstructMessagesEx, where each message gets a kind-specific header
 * and a protobuf payload, and then pass the batch to PublishMessages. A separate direct AMQP
 * connection, opened lazily by GetQueueSize, only reads the backlog of the filtered queue and is
 * released by CloseConnection. The fields rUser, rFolder and rExternalEmail_postfix carry the
 * chosen user, folder and e-mail suffix from one message to the next, so consecutive events repeat
 * an actor until a random draw changes it.
 */
namespace EndurenceVSBInjector
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Varonis.Infra.VSB;
    using Varonis.Infra.VSBWrapper;
    using Varonis.Core.UniversalEvent;
    using Varonis.Logging;
    using Varonis.Infra.VSB.Messaging;
    using Varonis.Infra.VSB.Messaging.Topic;
    using RabbitMQ.Client;
    using RabbitMQ.Client.Events;
    using RabbitMQ.Client.MessagePatterns;

    /// <summary>
    /// Holds two independent channels to the broker. _publisher sends the generated messages, while
    /// conn/channel exist only to inspect queue depth. An instance is not synchronised, and the
    /// shared selection fields are mutated on every message built.
    /// </summary>
    public class PublisherV7_5 : IPublisher<Varonis.Infra.VSB.Messaging.IMessage>
    {
        /// <summary>
        /// Used only by CreateConnection for the queue-depth check; publishing goes through the
        /// context built in the constructor instead.
        /// </summary>
        private ConnectionFactory factory = new ConnectionFactory() { HostName = "127.0.0.1", UserName = "guest", Password = "guest" };
        private readonly string _eventType;
        private readonly int _fillRetention;

        /// <summary>
        /// Topic name and filter used both when creating the publisher and on every message header;
        /// the queue name in GetQueueSize embeds the same two strings.
        /// </summary>
        private string queueTopic = "universal_events";
        private IKeyValue queueFilters = new KeyValue("access_path_type=4");
        private readonly ILogger _logger;
        IConnection conn; // rabbitMQ connection
        IModel channel;
        IFilterPublisher _publisher;
        /// <summary>
        /// Persistent selections shared across calls: rUser and rFolder index the caller's user and
        /// folder lists, rMailboxFrom and rMailboxTo are fixed indices into the mailbox list, and
        /// rExternalEmail_postfix is the numeric suffix of the external recipient address.
        /// </summary>
        private int rFolder = 1, rUser = 1, rMailboxTo = 4, rMailboxFrom = 5, rExternalEmail_postfix = 1;

        /// <summary>
        /// eventType chooses the builder used by ConstructMessages, and fillRetention equal to 1
        /// switches timestamps from "now" to a random time on a caller-supplied day.
        /// </summary>
        public PublisherV7_5(string eventType, int fillRetention, ILogger logger, string vsbConnString = null)
        {
            _eventType = eventType;
            _fillRetention = fillRetention;
            _logger = logger;
            // A null or empty connection string falls back to the default context; otherwise the
            // given string is first turned into a full connection string and a context is built
            // from it.
            var context = string.IsNullOrEmpty(vsbConnString) ? Context.GetDefaultVSBContextWrapper() : Context.ConstructVSBContextWrapper(Context.ConstructConnectionString(vsbConnString));
            _publisher = context.MessagingProvider.ConstructFilterPublisher(queueTopic);
            // Registers a single target carrying queueFilters, so published messages are routed by
            // the same filter that each header sets.
            _publisher.AddTarget(new TargetTemplate(queueFilters, null));
        }

        /// <summary>
        /// Opens the AMQP connection and one channel; only GetQueueSize calls this, and only when
        /// channel is still null.
        /// </summary>
        void CreateConnection()
        {
            conn = factory.CreateConnection();
            channel = conn.CreateModel();
        }

        /// <summary>
        /// Assumes GetQueueSize has already run, because conn and channel are assigned nowhere
        /// else. Closes the channel before its connection.
        /// </summary>
        public void CloseConnection()
        {
            channel.Close();
            conn.Close();
            _logger.WriteInformation("connection closed");
        }


        /// <summary>
        /// Returns the number of ready messages in the filtered queue, opening the direct
        /// connection on first use and reusing it afterwards.
        /// </summary>
        public int GetQueueSize()
        {
            if (channel == null)
            {
                CreateConnection();
            }

            // A passive declare only looks the queue up and creates nothing. With the RabbitMQ
            // client, a missing queue makes this call throw, and the broker closes the channel.
            QueueDeclareOk qdok = channel.QueueDeclarePassive("vsb.topic=universal_events access_path_type=4");
            // MessageCount is unsigned and is narrowed to int here.
            return (int)qdok.MessageCount;
        }


        private void Callback(Exception error)
        {
            if (error != null)
            {
                _logger.WriteError(error);
            }
        }

        /// <summary>
        /// Builds one file-access message: the header first, then the payload. i is the event
        /// number that selects the opcode band.
        /// </summary>
        public IMessage ConstructMessage(int filerId, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            IMessage message = _publisher.ConstructMessage();
            SetMessageHeader(message, filerId);
            SetMessagePayload(message, filerId, usersSidsList, foldersList, i, random, eventSelectedDay);
            return message;
        }

        /// <summary>
        /// Same two-step build as ConstructMessage but with the directory-service header and
        /// payload; foldersList is passed along but the payload does not read it.
        /// </summary>
        public IMessage ConstructMessageAD(int filerId, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            IMessage message = _publisher.ConstructMessage();
            SetMessageHeaderAD(message, filerId);
            SetMessagePayloadAD(message, filerId, usersSidsList, foldersList, i, random, eventSelectedDay);
            return message;
        }

        /// <summary>
        /// Mailbox variant. It takes the mailbox list instead of user and folder lists, and it is
        /// reached through ConstructMessagesEx rather than the _eventType switch.
        /// </summary>
        public IMessage ConstructMessageEX(int filerId, int i, Random random, DateTime eventSelectedDay, List<string> mailboxesList)
        {
            IMessage message = _publisher.ConstructMessage();
            SetMessageHeaderEX(message, filerId);
            SetMessagePayloadEX(message, filerId, i, random, eventSelectedDay, mailboxesList);
            return message;
        }

        /// <summary>
        /// Fills a file-access event. It reads and may update rUser and rFolder, so the actor and
        /// object persist between messages until a random draw replaces them.
        /// </summary>
        private void SetMessagePayload(IMessage message, int filerId, List<string> usersSidsList, List<string> foldersList, int eventNumber, Random random, DateTime eventSelectedDay)
        {
            DateTimeOffset timestamp;

            // Retention fill places the event between 360 and 959 minutes after eventSelectedDay.
            // For example, a midnight day and a draw of 125 give 06:00 + 125 min = 08:05.
            if (_fillRetention == 1)
            {
                eventSelectedDay = eventSelectedDay.AddMinutes(360);
                DateTime selectedTime = eventSelectedDay.AddMinutes(random.Next(600));
                timestamp = new DateTimeOffset(selectedTime);
            }
            else
            {
                // Without retention fill, every event is stamped with the current local time.
                timestamp = new DateTimeOffset(DateTime.Now);
            }


            // The octet is drawn from 1 to 199. It forms the last part of the client IP and is
            // reused as the suffix of Object2Disp.
            int clientIpOctet = random.Next(1, 200);
            // The chance is 1 in 200 per message, so the same user typically appears in long runs
            // of events.
            if (random.Next(200) == 1)
            {
                rUser = random.Next(usersSidsList.Count - 1);

            }
            // The folder changes with a 1 in 10 chance per message.
            if (random.Next(10) == 0)
            {
                rFolder = random.Next(foldersList.Count - 1);
            }
            // Guards the folder index when the list is shorter than the stored index, for example
            // on the first call with a one-element list while rFolder is still 1.
            if (rFolder >= foldersList.Count)
                rFolder = 1;
            Guid guid = Guid.NewGuid();
            // Keeps the first dash-separated group of the GUID, which is 8 hex characters. Encoded
            // as UTF-16 this becomes 16 bytes, and the same bytes fill every GUID field below.
            string shortGuid = guid.ToString().Split('-')[0];



            // The opcode depends only on the event number band. For example, 5000 gives 1, 10000
            // gives 2, 15000 gives 16384 and 19000 gives 4, while 25000 keeps the initial 1.
            int opCode = 1;
            if (eventNumber < 4280)
                opCode = 16;
            if (eventNumber > 4280 && eventNumber < 8080)
                opCode = 1;
            if (eventNumber > 8080 && eventNumber < 12800)
                opCode = 2;
            if (eventNumber > 12800 && eventNumber < 17320)
                opCode = 16384;
            if (eventNumber > 17320 && eventNumber < 18700)
                opCode = 128;
            if (eventNumber > 18700 && eventNumber < (20000))
                opCode = 4;


            // Who and ObjectDisp come from the persistent indices chosen above, and Timestamp is
            // in Unix seconds derived from the offset computed earlier.
            VrnsUniversalEvent universalEvent = new VrnsUniversalEvent
            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Timestamp = timestamp.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                SeqId = 122,
                ClientIp = "203.0.113." + clientIpOctet,
                SysGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                TransactionId = 111,
                Who = usersSidsList[rUser],
                ObjectDisp = foldersList[rFolder],
                Object2Disp = "D:\\Share\\rename_path_something" + clientIpOctet,
                DesiredAccess = 0,
                CreateMode = 0,
                Opcode = opCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode)
            };


            // localTime repeats the Unix timestamp as text; the remaining extended properties are
            // the same constants on every file-access event.
            universalEvent.ExtProperties.Add("filtered", "none");
            universalEvent.ExtProperties.Add("flags", "0");
            universalEvent.ExtProperties.Add("localTime", timestamp.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("eventHash", "-6360976920846194982");
            universalEvent.ExtProperties.Add("accessPathType", "4");
            universalEvent.ExtProperties.Add("filerType", "win");
            universalEvent.ExtProperties.Add("resourceType", "proxy_local_win_verbose");
            universalEvent.ExtProperties.Add("processingTime", "1555334308");

            // The payload is attached only after all extended properties are added, so the message
            // carries the complete event.
            message.SetPayload(universalEvent);
        }


        /// <summary>
        /// Fills a directory-service event in which the user SID from usersSidsList is the object
        /// of the event. It shares rUser with the file-access builder.
        /// </summary>
        private void SetMessagePayloadAD(IMessage message, int filerId, List<string> usersSidsList, List<string> foldersList, int eventNumber, Random random, DateTime eventSelectedDay)
        {
            DateTimeOffset timestamp;

            if (_fillRetention == 1)
            {
                eventSelectedDay = eventSelectedDay.AddMinutes(360);
                DateTime selectedTime = eventSelectedDay.AddMinutes(random.Next(600));
                timestamp = new DateTimeOffset(selectedTime);
            }
            else
            {
                timestamp = new DateTimeOffset(DateTime.Now);
            }


            int clientIpOctet = random.Next(1, 200);
            // A draw of 2 or 3 out of 0..4 replaces the user, so the user changes on about 2 in 5
            // messages.
            int ad_event_type = random.Next(5);
            if (ad_event_type == 2 || ad_event_type == 3)
            {
                rUser = random.Next(usersSidsList.Count - 1);
            }


            // There are three bands. For example, 4000 gives 5030, 12000 gives 5031 and 18000
            // gives 5218, while numbers from 20000 up keep the initial 5030.
            int opCode = 5030;
            if (eventNumber < 8000)
                opCode = 5030;
            if (eventNumber > 8000 && eventNumber < 16000)
                opCode = 5031;
            if (eventNumber > 16000 && eventNumber < 20000)
                opCode = 5218;



            // Same 8-character GUID prefix as in the file-access builder, copied into each GUID
            // field of this event.
            Guid guid = Guid.NewGuid();
            string shortGuid = guid.ToString().Split('-')[0];

            // The client IP is written in IPv4-mapped IPv6 form, and the same string is repeated
            // below as the client_ip property. Facility and Severity are stored as the raw value
            // -1.
            VrnsUniversalEvent universalEvent = new VrnsUniversalEvent
            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Timestamp = timestamp.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                SeqId = 2116346,
                ClientIp = "::ffff:203.0.113." + clientIpOctet,
                ClientHostname = "LAB01-DV1",
                SysGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Facility = (VrnsUniversalEvent.Types.enFacility)(-1),
                Severity = (VrnsUniversalEvent.Types.enSeverity)(-1),
                Opcode = opCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectContainer = "9;7802312356704288768",
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object = usersSidsList[rUser],
                Protocol = VrnsUniversalEvent.Types.enProtocol.EnprotocolLdap
            };
            // Apart from localTime, messageId and client_ip, every extended property below is a
            // fixed value shared by all directory-service events.
            universalEvent.ExtProperties.Add("filtered", "none");
            universalEvent.ExtProperties.Add("aceType", "0");
            universalEvent.ExtProperties.Add("flags", "0");
            universalEvent.ExtProperties.Add("aceFlags", "0");
            universalEvent.ExtProperties.Add("accessPathType", "1");
            universalEvent.ExtProperties.Add("isPropAdded", "0");
            universalEvent.ExtProperties.Add("objectClassUID", "");
            universalEvent.ExtProperties.Add("propertyName", "");
            universalEvent.ExtProperties.Add("newAceMask", "0");
            universalEvent.ExtProperties.Add("oldAceMask", "0");
            universalEvent.ExtProperties.Add("changedAceMask", "0");
            universalEvent.ExtProperties.Add("filerType", "ad");
            universalEvent.ExtProperties.Add("newVersion", "LAB01");
            universalEvent.ExtProperties.Add("propertyPath", "");
            universalEvent.ExtProperties.Add("propertyValue", "0");
            universalEvent.ExtProperties.Add("eventID", "4768");
            universalEvent.ExtProperties.Add("ticketOptions", "1082195984");
            universalEvent.ExtProperties.Add("opMode", "0");
            universalEvent.ExtProperties.Add("ticketEncryptionType", "18");
            universalEvent.ExtProperties.Add("preAuthenticationType", "2");
            universalEvent.ExtProperties.Add("localTime", timestamp.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("fsid", "1");
            universalEvent.ExtProperties.Add("domainName", "lab01.example");
            universalEvent.ExtProperties.Add("dcID", "1");
            universalEvent.ExtProperties.Add("resourceType", "ad_eventlog");
            universalEvent.ExtProperties.Add("processingTime", "1555334308");
            universalEvent.ExtProperties.Add("eventHash", "-149185232509751903");
            // messageId is the caller's event number, so all messages of one batch share it.
            universalEvent.ExtProperties.Add("messageId", eventNumber.ToString());
            universalEvent.ExtProperties.Add("client_ip", "::ffff:203.0.113." + clientIpOctet);

            message.SetPayload(universalEvent);
        }

        /// <summary>
        /// Fills a mailbox event. mailboxesList entries are comma-separated records read
        /// positionally as name, owner SID, legacy DN, mailbox UID and owner domain. The list needs
        /// at least six entries because of the fixed indices 4 and 5.
        /// </summary>
        private void SetMessagePayloadEX(IMessage message, int filerId, int eventNumber, Random random, DateTime eventSelectedDay, List<string> mailboxesList)
        {
            DateTimeOffset timestamp;

            if (_fillRetention == 1)
            {
                eventSelectedDay = eventSelectedDay.AddMinutes(360);
                DateTime selectedTime = eventSelectedDay.AddMinutes(random.Next(600));
                timestamp = new DateTimeOffset(selectedTime);
            }
            else
            {
                timestamp = new DateTimeOffset(DateTime.Now);
            }


            int clientIpOctet = random.Next(1, 200);


            string mailboxName = "", ownerSid = "", legacyDN = "", mailboxUid = "", ownerDomain = "";
            // The default sender is always the record at rMailboxFrom; a malformed record with
            // fewer than five fields throws here.
            var senderItems = mailboxesList[rMailboxFrom].Split(',');
            mailboxName = senderItems[0];
            ownerSid = senderItems[1];
            legacyDN = senderItems[2];
            mailboxUid = senderItems[3];
            ownerDomain = senderItems[4];


            string recipientOwnerSid = "", recipientLegacyDN = "";
            // The recipient record at rMailboxTo is parsed the same way.
            var recipientItems = mailboxesList[rMailboxTo].Split(',');
            string recipientMailboxName = recipientItems[0];
            recipientOwnerSid = recipientItems[1];
            recipientLegacyDN = recipientItems[2];
            string recipientMailboxUid = recipientItems[3];
            string recipientOwnerDomain = recipientItems[4];


            //occasionally switch to another mailbox
            if (random.Next(20) == 1)
            {
                // The sender replacement (1 in 20 chance) changes only local variables and not
                // rMailboxFrom, so the next message starts again from the fixed sender.
                int rSender = random.Next(mailboxesList.Count - 1);
                var otherSenderItems = mailboxesList[rSender].Split(',');
                mailboxName = otherSenderItems[0];
                ownerSid = otherSenderItems[1];
                legacyDN = otherSenderItems[2];
                mailboxUid = otherSenderItems[3];
                ownerDomain = otherSenderItems[4];
            }

            // About 1 in 500 messages redraws the recipient record and the external address
            // suffix.
            if (random.Next(500) == 1)
            {
                int rRecipient = random.Next(mailboxesList.Count - 1);
                var otherRecipientItems = mailboxesList[rRecipient].Split(',');
                recipientMailboxName = otherRecipientItems[0];
                recipientOwnerSid = otherRecipientItems[1];
                recipientLegacyDN = otherRecipientItems[2];
                recipientMailboxUid = otherRecipientItems[3];
                recipientOwnerDomain = otherRecipientItems[4];

                // The suffix is stored in a field, so recipient_0 keeps the same address on later
                // messages until the next successful draw.
                rExternalEmail_postfix = random.Next(1, 1000000);
            }


            // Examples: 5000 gives 2310, 10000 gives 2309, 14000 gives 3073, 17000 gives 2317,
            // 18000 gives 2314 and 19000 gives 2312.
            int opCode = 2311;
            if (eventNumber < 8400)
                opCode = 2310;
            if (eventNumber > 8400 && eventNumber < 12000)
                opCode = 2309;
            if (eventNumber > 12000 && eventNumber < 16000)
                opCode = 3073;
            if (eventNumber > 16000 && eventNumber < 17400)
                opCode = 2317;
            if (eventNumber > 17400 && eventNumber < 18800)
                opCode = 2314;
            if (eventNumber > 18800)
                opCode = 2312;
            // Same 8-character GUID prefix shared by all GUID fields of the event.
            Guid guid = Guid.NewGuid();
            string shortGuid = guid.ToString().Split('-')[0];

            // ObjectDisp is built from the sender's owner domain, and Object is the sender's owner
            // SID.
            VrnsUniversalEvent universalEvent = new VrnsUniversalEvent
            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Timestamp = timestamp.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectDisp = "Mailbox Store\\Administrator@" + ownerDomain + ".com",
                Opcode = opCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, System.Text.Encoding.Unicode),
                Object = ownerSid,
                Protocol = VrnsUniversalEvent.Types.enProtocol.EnprotocolExOwa
            };

            // messageSentTime equals localTime. The subject text ends with the client IP octet,
            // giving some variation between messages.
            universalEvent.ExtProperties.Add("filtered", "none");
            universalEvent.ExtProperties.Add("flags", "0");
            universalEvent.ExtProperties.Add("localTime", timestamp.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("eventHash", "-6360976920846194982");
            universalEvent.ExtProperties.Add("accessPathType", "0");
            universalEvent.ExtProperties.Add("filerType", "exchange");
            universalEvent.ExtProperties.Add("resourceType", "ExchangePoolEMSMDB");
            universalEvent.ExtProperties.Add("processingTime", "1555334308");
            universalEvent.ExtProperties.Add("aceMask", "0");
            universalEvent.ExtProperties.Add("mailboxUid", mailboxUid);
            universalEvent.ExtProperties.Add("clientType", "OWA 2013");
            universalEvent.ExtProperties.Add("agentId", "1");
            universalEvent.ExtProperties.Add("itemType", "1");
            universalEvent.ExtProperties.Add("messageSentTime", timestamp.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("messageSubject", "message subject update about change in bank policy from date " + clientIpOctet);
            universalEvent.ExtProperties.Add("opMode", "0");
            universalEvent.ExtProperties.Add("user", "DN =\"\";sid=" + ownerSid);
            universalEvent.ExtProperties.Add("aceUser", "DN=\"\";sid=\"\"");
            universalEvent.ExtProperties.Add("sender", "DN=\"" + legacyDN + "\";email=\"\";role=65536");
            universalEvent.ExtProperties.Add("recipient_0", "DN=\"\";email=\"test_email" + rExternalEmail_postfix + "@gmail.com\";role=131072");
            universalEvent.ExtProperties.Add("mailbox", "DN=\"" + legacyDN + "\";sid=\"\"");
            universalEvent.ExtProperties.Add("sentOnBehalfOf", "DN=\"\";email=\"\";role=1048576");
            universalEvent.ExtProperties.Add("sourceParentDirGlobalCounter", "0");
            universalEvent.ExtProperties.Add("destinationDirGlobalCounter", "0");
            universalEvent.ExtProperties.Add("dirGlobalCounter", "265");
            universalEvent.ExtProperties.Add("internetMessageId", eventNumber.ToString());
            universalEvent.ExtProperties.Add("internetMessageIdReference", eventNumber.ToString());

            message.SetPayload(universalEvent);
        }

        /// <summary>
        /// Tags the message for routing: the queue filter comes first, then key/value headers for
        /// the filer ID, protocol, filer type, resource type and tenant, then further filters for
        /// affiliation, filer type and source.
        /// </summary>
        private void SetMessageHeader(IMessage message, int filerId)
        {
            // Sets the same filter that the publisher target was registered with in the
            // constructor.
            message.Header.SetFilter(queueFilters);
            message.Header.AddKeyValueString("filer_id=" + filerId);
            message.Header.AddKeyValueString("event_protocol=0");
            message.Header.AddKeyValueString("filer_type=win");
            message.Header.AddKeyValueString("resource_type=proxy_local_win_verbose");
            message.Header.AddKeyValueString("tenant_guid=00000000-0000-0000-0000-000000000000");
            message.Header.SetFilter(new KeyValue("affiliation=2d7f6870-8cd5-4fb8-aefa-a9c17ac99119"));
            message.Header.SetFilter(new KeyValue("filer_type=win"));
            message.Header.SetFilter(new KeyValue("source=enricher"));
        }

        /// <summary>
        /// Directory-service header. It has the same layout as SetMessageHeader but different
        /// protocol, filer type and resource type values.
        /// </summary>
        private void SetMessageHeaderAD(IMessage message, int filerId)
        {
            message.Header.SetFilter(queueFilters);
            message.Header.AddKeyValueString("filer_id=" + filerId);
            message.Header.AddKeyValueString("event_protocol=7");
            message.Header.AddKeyValueString("filer_type=ad");
            message.Header.AddKeyValueString("resource_type=ad_eventlog");
            message.Header.AddKeyValueString("tenant_guid=00000000-0000-0000-0000-000000000000");
            message.Header.SetFilter(new KeyValue("affiliation=2d7f6870-8cd5-4fb8-aefa-a9c17ac99119"));
            message.Header.SetFilter(new KeyValue("filer_type=ad"));
            message.Header.SetFilter(new KeyValue("source=enricher"));
        }

        /// <summary>
        /// Mailbox header with the same layout as the other two, using its own protocol, filer type
        /// and resource type.
        /// </summary>
        private void SetMessageHeaderEX(IMessage message, int filerId)
        {
            message.Header.SetFilter(queueFilters);
            message.Header.AddKeyValueString("filer_id=" + filerId);
            message.Header.AddKeyValueString("event_protocol=6");
            message.Header.AddKeyValueString("filer_type=exchange");
            message.Header.AddKeyValueString("resource_type=ExchangePoolEMSMDB");
            message.Header.AddKeyValueString("tenant_guid=00000000-0000-0000-0000-000000000000");
            message.Header.SetFilter(new KeyValue("affiliation=2d7f6870-8cd5-4fb8-aefa-a9c17ac99119"));
            message.Header.SetFilter(new KeyValue("filer_type=exchange"));
            message.Header.SetFilter(new KeyValue("source=enricher"));
        }

        /// <summary>
        /// Builds NumberOfMessages messages of the type given at construction. The same i is passed
        /// to each message, so a whole batch falls in one opcode band. Zero messages yields an
        /// empty list.
        /// </summary>
        public List<IMessage> ConstructMessages(int FilerID, int NumberOfMessages, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            List<IMessage> lMessages = new List<IMessage>();

            // Only "cifs" and "ad" are recognised; mailbox messages are built with
            // ConstructMessagesEx instead.
            switch (_eventType)
            {
                case "cifs":
                    for (int j = 0; j < NumberOfMessages; j++)
                    {
                        lMessages.Add(ConstructMessage(FilerID, usersSidsList, foldersList, i, random, eventSelectedDay));
                    }
                    break;
                case "ad":
                    for (int j = 0; j < NumberOfMessages; j++)
                    {
                        lMessages.Add(ConstructMessageAD(FilerID, usersSidsList, foldersList, i, random, eventSelectedDay));
                    }
                    break;
                default:
                    _logger.WriteError($"Event type doesn't exist, check config file for supported event types!");
                    // An unknown event type logs an error and ends the whole process with exit
                    // code 0, so the return below is never reached in that case.
                    Environment.Exit(0);
                    break;


            }

            return lMessages;
        }

        /// <summary>
        /// Builds NumberOfMessages mailbox messages regardless of _eventType, all sharing event
        /// number i and therefore the same opcode band.
        /// </summary>
        public List<IMessage> ConstructMessagesEx(int FilerID, int NumberOfMessages, int i, Random random, DateTime eventSelectedDay, List<string> mailboxesList)
        {
            List<IMessage> lMessages = new List<IMessage>();
            for (int j = 0; j < NumberOfMessages; j++)
            {
                lMessages.Add(ConstructMessageEX(FilerID, i, random, eventSelectedDay, mailboxesList));
            }
            return lMessages;
        }

        /// <summary>
        /// Hands each message to the asynchronous publisher and returns once all have been
        /// submitted; delivery failures are reported only through the callback.
        /// </summary>
        public void PublishMessages(List<IMessage> messages)
        {
            List<Varonis.Infra.VSB.IAsyncResult> PublishedMsg = new List<Varonis.Infra.VSB.IAsyncResult>();
            foreach (var msg in messages)
            {
                try
                {
                    // The callback runs when the publish completes, and it logs only a non-null
                    // error.
                    PublishedMsg.Add(_publisher.PublishAsync(msg, error =>
                    {
                        if (error != null)
                        {
                            _logger.WriteError(error);
                        }
                    }));
                }
                catch (Exception ex)
                {
                    // A synchronous failure on one message is logged and followed by a 100 ms
                    // pause, and the loop then continues with the next message instead of aborting
                    // the batch.
                    _logger.WriteError(ex);
                    System.Threading.Thread.Sleep(100);
                }
            }
        }


    }
}
