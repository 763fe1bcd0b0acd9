/*
 * Builds synthetic file-server, directory and mail events as protobuf VrnsUniversalEvent payloads,
 * wraps them in TopicMessage objects and publishes them in batches to a topic. The constructor
 * reads an encrypted connection string from the registry, decrypts it and parses it into a
 * RabbitMQ ConnectionFactory, then creates the topic publisher. The broker channel is opened only
 * when GetQueueSize first needs it. Callers build a batch with ConstructMessages (cifs or ad,
 * chosen by the configured event type) or with ConstructMessagesEx (mail), then pass it to
 * PublishMessages. The rUser, rFolder and rExternalEmail_postfix fields carry state from one event
 * to the next, so consecutive events tend to repeat the same user, folder or external address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Google.Protobuf;
using Varonis.Core.UniversalEvent;
using Varonis.Infra.VSB;
using Varonis.Infra.VSB.Messaging.Topic;
using Varonis.Logging;

using IModel = RabbitMQ.Client.IModel;
using ConnectionFactory = RabbitMQ.Client.ConnectionFactory;
using Varonis.Security.Cryptography;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Threading;

namespace EndurenceVSBInjector
{
     public class Publisher_v8_6 : IPublisher<TopicMessage>
    {
        private readonly string _eventType;
        /// <summary>
        /// Retention mode flag. When it is 1, event timestamps are spread across eventSelectedDay;
        /// any other value stamps events with the current time.
        /// </summary>
        private readonly int _fillRetention;
        private readonly ILogger _logger;
        private const string VsbRegistryPath = @"SOFTWARE\Varonis\VSB";
        private const string ConnectionStringKey = "ConnectionString";
        private const string HostKey = "host";
        private const string UserKey = "user";
        private const string PasswordKey = "password";
        private ITopicPublisher _publisher;
        /// <summary>
        /// _factory is built in the constructor. _channel stays null until GetQueueSize first needs
        /// it, and is then reused on later calls.
        /// </summary>
        private ConnectionFactory _factory;
        private IModel _channel;

        /// <summary>
        /// Topic name passed to the publisher factory. The queue that GetQueueSize inspects embeds
        /// this same topic in its name.
        /// </summary>
        string queueTopic = "events_flow_input";

        /// <summary>
        /// Indices into the user and folder lists. They are kept across calls, so one user or
        /// folder is reused for many consecutive events until a random draw replaces it. Both start
        /// at 1, so each list needs at least two entries for the first event.
        /// </summary>
        int     rFolder         = 1;
        int     rUser           = 1;
        /// <summary>
        /// Fixed mailbox line indices read by every mail event, so mailboxesList needs at least 501
        /// lines.
        /// </summary>
        int     rMailboxTo      = 400;
        int     rMailboxFrom    = 500;
        /// <summary>
        /// Suffix of the external recipient address. It changes only on the 1-in-500 draw in
        /// SetMessagePayloadEX and otherwise stays the same from event to event.
        /// </summary>
        int     rExternalEmail_postfix = 1;
  
        /// <summary>
        /// Reading the registry and parsing the connection string both happen here, so a missing or
        /// malformed string throws ApplicationException during construction. No broker connection
        /// is opened yet.
        /// </summary>
        public Publisher_v8_6(string eventType, int fillRetention, ILogger logger)
        {
            _eventType      = eventType;
            _fillRetention  = fillRetention;
            _logger         = logger;
            // The connection string must be read before the factory can be built from it.
            string connectionString = GetConnectionString();
            _factory = GetConnectionFactory(connectionString);
            _publisher = PublisherFactory.CreateRetentionTopicPublisher(queueTopic);

        }
        /// <summary>
        /// Opens a new connection and a channel on it; only the channel is kept, in _channel.
        /// </summary>
        private void CreateConnection()
        {
            var connection = _factory.CreateConnection();
            _channel = connection.CreateModel();
        }

        /// <summary>
        /// Returns the connection string from the registry.
        /// </summary>
        private string GetConnectionString()
        {
            //Get 64bit registry
            var key64 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            // The 32-bit registry view is tried first. Because || short-circuits, the 64-bit view
            // is read only when the 32-bit lookup finds nothing.
            if (RegistryHelper.TryGetRegistryValue(
                    RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32), 
                    VsbRegistryPath,
                    ConnectionStringKey, 
                    out object connectionString) ||
                RegistryHelper.TryGetRegistryValue(key64, 
                    VsbRegistryPath, 
                    ConnectionStringKey, 
                    out connectionString))
            {
                return connectionString.ToString();
            }

            // Reached when neither registry view holds the value, which makes the constructor
            // fail.
            throw new ApplicationException(
                $"Was not able to get connection string from key {ConnectionStringKey} under registry paths {VsbRegistryPath}");
        }
        private ConnectionFactory GetConnectionFactory(string connectionString)
        {

            // After decryption the value is a semicolon-separated list such as
            // host=h;user=u;password=p. Empty segments from doubled or trailing semicolons are
            // dropped.
            string decrypted = Encryptor.Decrypt(connectionString);
            var pairs = decrypted.Split(
                                        new[] { ';' },
                                        StringSplitOptions.RemoveEmptyEntries);

            // Each lookup scans every pair, so one malformed pair anywhere aborts the whole parse,
            // even when the wanted key is present.
            if (!TryGetValue(pairs, UserKey, '=', out string user))
            {
                throw new ApplicationException("Failed to get user from connection string.");
            }

            if (!TryGetValue(pairs, PasswordKey, '=', out string password))
            {
                throw new ApplicationException("Failed to get password from connection string.");
            }

            if (!TryGetValue(pairs, HostKey, '=', out string host))
            {
                throw new ApplicationException("Failed to get host from connection string.");
            }

            // Only user, password and host are taken; any other keys in the string are ignored.
            return new ConnectionFactory { UserName = user, Password = password, HostName = host };
        }
        /// <summary>
        /// Sets the value of the last matching pair in a string collection of format
        /// key-sep-value, e.g. key=value. Returns false if none are matching; a malformed pair is an error.
        /// </summary>
        private bool TryGetValue(string[] pairs, string key, char separator, out string value)
        {
            bool hasValue   = false;
            value           = null;

            foreach (var p in pairs)
            {
                // Splitting on the separator must give exactly two parts, so a value that itself
                // contains the separator, as in password=a=b, throws below.
                var pair = p.Split(separator);

                if (pair.Length != 2)
                {
                    throw new ApplicationException(
                        $"Incorrect pair '{p}' encountered. Key and value separated by {separator} are expected.");
                }

                // Keys match without regard to case, and a later match overwrites an earlier one:
                // with user=a;USER=b the result is b.
                if (pair[0].Equals(key, StringComparison.InvariantCultureIgnoreCase))
                {
                    value = pair[1];
                    hasValue = true;
                }
            }

            // Returns false when no pair has the key, which lets the caller raise its own specific
            // error.
            return hasValue;
        }

        /// <summary>
        /// Opens the channel on first use, then reads the backlog with a passive declare, which
        /// reports the message count without creating the queue. With RabbitMQ, a passive declare
        /// of a queue that does not exist fails with an exception and closes the channel.
        /// </summary>
        public int GetQueueSize()
        {
            if (_channel == null)
            {
                CreateConnection();
            }

            var queueDeclarePassive = this._channel.QueueDeclarePassive("vsb.retention_topic=events_flow_input dst=dba");
            // MessageCount is unsigned; it is cast to the int that the interface returns.
            return (int)queueDeclarePassive.MessageCount;
        }

        private void Callback(Exception error)
        {
            if(error!= null)
            {
                _logger.WriteError(error);
            }
            
        }

        public TopicMessage ConstructMessage(int filerId, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            // The message starts with null arguments; the two setters below then assign its
            // Headers and its Payload.
            var message = new TopicMessage(null, null);
            SetMessageHeader(message, filerId);
            SetMessagePayload(message, filerId, usersSidsList, foldersList, i, random, eventSelectedDay);

            return message;
        }

        public TopicMessage  ConstructMessageAD(int filerId, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            var message = new TopicMessage(null, null);
            SetMessageHeaderAD(message, filerId);
            SetMessagePayloadAD(message, filerId, usersSidsList, foldersList, i, random, eventSelectedDay);

            return message;
        }
        /// <summary>
        /// Mail counterpart of ConstructMessage; it takes mailbox lines instead of user and folder
        /// lists.
        /// </summary>
        public TopicMessage ConstructMessageEX(int filerId,  int i, Random random, DateTime eventSelectedDay, List<String> mailboxesList)
        {
            
            var message = new TopicMessage(null, null);
            SetMessageHeaderEX(message, filerId);
            SetMessagePayloadEX(message, filerId, i, random, eventSelectedDay, mailboxesList);

            return message;
        }
        private void SetMessagePayload(TopicMessage message, int filerId, List<string> usersSidsList,  List<string> foldersList, int eventNumber, Random random, DateTime eventSelectedDay)
        {
            DateTimeOffset epochDateTime;
            
            // Retention example: for a selected day at midnight, 360 minutes moves the time to
            // 06:00 and Next(600) adds 0 to 599 minutes, so events fall between 06:00 and 15:59.
            // DateTimeOffset takes its offset from the DateTime's Kind.
            if (_fillRetention == 1 )
            {
                int dayStartMinutes = 360;
                DateTime eventTime = eventSelectedDay.AddMinutes(dayStartMinutes);
                DateTime eventDateTime = eventTime.AddMinutes(random.Next(600));
                epochDateTime = new DateTimeOffset(eventDateTime);
            }
            else
            {
                epochDateTime = new DateTimeOffset(DateTime.Now);
            }
           
            // A value from 1 to 199. Besides giving the last octet of the IP address, it also
            // varies the rename path.
            int     clientIpOctet  = random.Next(1, 200);

            // About one event in 200 picks a new user. The choice is stored in the field, so it
            // carries over to later events and later batches.
            if (random.Next(200) == 1)
            {
                rUser = random.Next(usersSidsList.Count - 1);
            }

            // About one event in ten picks a new folder, which is stored the same way.
            if (random.Next(10) == 0)
            {
                rFolder = random.Next(foldersList.Count - 1);
            }

            // This guard keeps rFolder a valid index when a list is passed that is shorter than
            // the one that set it.
            if (rFolder >= foldersList.Count) { rFolder = 1; }

            // Only the first dash-separated group of a new GUID (8 hex characters) is kept.
            // Encoded as UTF-16 it becomes 16 bytes, and those same bytes fill every GUID-like
            // field of the event.
            var guid = Guid.NewGuid();
            string shortGuid = guid.ToString().Split('-')[0];
            //Opcode type mapping
            int eventCode = 1;
            // The opcode depends only on the range eventNumber falls in. For example, 10000 lies
            // between 8080 and 12800 and gives 2, while any value at or above 20000 keeps the
            // initial 1.
            if(eventNumber  < 1*4280)
            {
                eventCode = 16;
            }
            if (eventNumber > 1 * 4280 && eventNumber < 8080)
            {
                eventCode = 1;
            }
            if (eventNumber > 8080 && eventNumber < 12800)
            {
                eventCode = 2;
            }
            if (eventNumber > 12800 && eventNumber < 17320)
            {
                eventCode = 16384;
            }
            if (eventNumber > 17320 && eventNumber < 18700)
            {
                eventCode = 128;
            }
            if (eventNumber > 18700 && eventNumber < 20000)
            {
                eventCode = 4;
            }
            // SysId carries the filer id, Who and ObjectDisp come from the remembered user and
            // folder indices, and Timestamp is in whole Unix seconds.
            var universalEvent = new VrnsUniversalEvent()

            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Timestamp = epochDateTime.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                SeqId = 122,
                ClientIp = "198.4.0."+clientIpOctet.ToString(),
                SysGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Facility = VrnsUniversalEvent.Types.enFacility.FacilityMax,
                TransactionId = 111,
                Severity =  VrnsUniversalEvent.Types.enSeverity.SeverityMax,
                Who = usersSidsList[rUser],
                ObjectDisp = foldersList[rFolder],
                Object2Disp = "C:\\Windows\\rename_path_something" + clientIpOctet.ToString(),
                DesiredAccess = 0,
                CreateMode = 0,
                Opcode = eventCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode)
            };

            // ExtProperties is a protobuf map. Each key is added once here, and Add throws on a
            // duplicate key.
            universalEvent.ExtProperties.Add("filtered", "none");
            universalEvent.ExtProperties.Add("flags", "0");
            // localTime repeats the event timestamp as text.
            universalEvent.ExtProperties.Add("localTime", epochDateTime.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("eventHash", "-6360976920846194982");
            universalEvent.ExtProperties.Add("accessPathType", "4");
            // filerType and resourceType match the filer_type and resource_type headers written by
            // SetMessageHeader.
            universalEvent.ExtProperties.Add("filerType", "win");
            universalEvent.ExtProperties.Add("resourceType", "proxy_local_win_verbose");
            universalEvent.ExtProperties.Add("processingTime", "1555334308");

            // Serializes the event to protobuf bytes, which become the message body.
            message.Payload = universalEvent.ToByteArray();

        }

        /// <summary>
        /// Uses the same timestamp, IP and GUID handling as SetMessagePayload, but builds a
        /// directory event whose Object is a user SID.
        /// </summary>
        private void SetMessagePayloadAD(TopicMessage message, int filerId, List<string> usersSidsList, List<string> foldersList, int eventNumber, Random random, DateTime eventSelectedDay)
        {
            DateTimeOffset epochDateTime;

            if (_fillRetention == 1)
            {
                int dayStartMinutes = 360;
                DateTime eventTime = eventSelectedDay.AddMinutes(dayStartMinutes);
                DateTime eventDateTime = eventTime.AddMinutes(random.Next(600));
                epochDateTime = new DateTimeOffset(eventDateTime);
            }
            else
            {
                epochDateTime = new DateTimeOffset(DateTime.Now);
            }
            
            var clientIpOctet = random.Next(1, 200);

            // ad_event_type is drawn from 0 to 4 and only decides whether the user changes. Values
            // 2 and 3 pick a new user, so about two events in five switch user, and the new user
            // persists in rUser.
            int  ad_event_type       = random.Next(5);
            int     eventCode;

            if (ad_event_type == 2 || ad_event_type == 3)
            {
                rUser = random.Next(usersSidsList.Count - 1);
            }

            // Example: eventNumber 12000 lies between 8000 and 16000 and yields 5031; numbers that
            // fall in none of the three ranges keep 5030.
            eventCode = 5030;

            if (eventNumber < 8000) { eventCode = 5030; }
            if (eventNumber > 8000 && eventNumber < 16000) { eventCode = 5031; }
            if (eventNumber > 16000 && eventNumber < 20000) { eventCode = 5218; }

            var guid = Guid.NewGuid();
            string shortGuid = guid.ToString().Split('-')[0];

            var universalEvent = new VrnsUniversalEvent()

            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Timestamp = epochDateTime.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                SeqId = 2116346,
                ClientIp = "::ffff:198.4.0."+clientIpOctet.ToString(),
                ClientHostname = "BL006-DV1",
                SysGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Facility = VrnsUniversalEvent.Types.enFacility.FacilityMax,
                Severity = VrnsUniversalEvent.Types.enSeverity.SeverityMax,
                Opcode = eventCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectContainer = "9;7802312356704288768",
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object = usersSidsList[rUser],
                Protocol = VrnsUniversalEvent.Types.enProtocol.Cef
            };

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
            // filerType and resourceType match the headers from SetMessageHeaderAD.
            universalEvent.ExtProperties.Add("filerType", "ad");
            universalEvent.ExtProperties.Add("newVersion", "BL006");
            universalEvent.ExtProperties.Add("propertyPath", "");
            universalEvent.ExtProperties.Add("propertyValue", "0");
            universalEvent.ExtProperties.Add("eventID", "4768");
            universalEvent.ExtProperties.Add("ticketOptions","1082195984");
            universalEvent.ExtProperties.Add("opMode", "0");
            universalEvent.ExtProperties.Add("ticketEncryptionType", "18");
            universalEvent.ExtProperties.Add("preAuthenticationType", "2");
            universalEvent.ExtProperties.Add("localTime", epochDateTime.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("fsid", "1");
            universalEvent.ExtProperties.Add("domainName", "BL006.com");
            universalEvent.ExtProperties.Add("dcID", "1");
            universalEvent.ExtProperties.Add("resourceType", "ad_eventlog");
            universalEvent.ExtProperties.Add("processingTime", "1555334308");
            universalEvent.ExtProperties.Add("eventHash", "-149185232509751903");
            // messageId carries eventNumber, so all events in one batch share it.
            universalEvent.ExtProperties.Add("messageId", eventNumber.ToString());
            // client_ip repeats ClientIp in the same IPv4-mapped IPv6 form.
            universalEvent.ExtProperties.Add("client_ip", "::ffff:198.4.0."+clientIpOctet.ToString());

            message.Payload = universalEvent.ToByteArray();

        }
        
        /// <summary>
        /// Builds a mail event from lines of mailboxesList. Each line is expected to hold at least
        /// five comma-separated fields: name, owner SID, legacy DN, uid and domain. A line with
        /// fewer fields throws IndexOutOfRangeException.
        /// </summary>
        private void SetMessagePayloadEX(TopicMessage message, int filerId, int eventNumber, Random random, DateTime eventSelectedDay, List<String> mailboxesList)
        {
            DateTimeOffset epochDateTime;

            if (_fillRetention == 1)
            {
                int dayStartMinutes = 360;
                DateTime eventTime = eventSelectedDay.AddMinutes(dayStartMinutes);
                DateTime eventDateTime = eventTime.AddMinutes(random.Next(600));
                epochDateTime = new DateTimeOffset(eventDateTime);
            }
            else
            {
                epochDateTime = new DateTimeOffset(DateTime.Now);
            } 

            var clientIpOctet = random.Next(1, 200);
            
            // The sender defaults to the line at rMailboxFrom, which is 500.
            var       messageLine   = mailboxesList[rMailboxFrom];
            String[]  items         = messageLine.Split(',');
            var       mailboxName   = items[0];
            var       ownerSid      = items[1];
            var       legacyDN      = items[2];
            var       mailboxUid    = items[3];
            var       ownerDomain   = items[4];

            messageLine   = mailboxesList[rMailboxTo];
            items         = messageLine.Split(',');
            var recipientMailboxName = items[0];
            var recipientOwnerSid = items[1];
            var recipientLegacyDN = items[2];
            var recipientMailboxUid = items[3];
            var recipientOwnerDomain = items[4];
            
            // About one event in 20 takes a random sender instead. The choice lives in locals, so
            // the next event starts again from the rMailboxFrom line.
            if (random.Next(20) == 1)
            {
                int rSender = random.Next(mailboxesList.Count - 1);
                messageLine = mailboxesList[rSender];
                items = messageLine.Split(',');
                mailboxName = items[0]; ownerSid = items[1]; legacyDN = items[2]; mailboxUid = items[3]; ownerDomain = items[4];
            }
            // About one event in 500 draws a new external suffix from 1 to 999999. It is stored in
            // rExternalEmail_postfix and kept by later events.
            if (random.Next(500) == 1) {
                int rRecipient = random.Next(mailboxesList.Count - 1);
                messageLine             = mailboxesList[rRecipient];
                items                   = messageLine.Split(',');
                recipientMailboxName    = items[0]; recipientOwnerSid = items[1]; recipientLegacyDN = items[2]; recipientMailboxUid = items[3]; recipientOwnerDomain = items[4];
                rExternalEmail_postfix  = random.Next(1, 1000000);
             }
            // Example: eventNumber 17000 lies between 16000 and 17400 and yields 2317. Values
            // above 18800 give 2312, and values that match no range keep 2311.
            int eventCode = 2311;

            if (eventNumber < 8400) { eventCode = 2310; }
            if (eventNumber > 8400 && eventNumber < 12000) { eventCode = 2309; }
            if (eventNumber > 12000 && eventNumber < 16000) { eventCode = 3073; }
            if (eventNumber > 16000 && eventNumber < 17400) { eventCode = 2317; }
            if (eventNumber > 17400 && eventNumber < 18800) { eventCode = 2314; }
            if (eventNumber > 18800) { eventCode = 2312; }

            var guid = Guid.NewGuid();
            string shortGuid = guid.ToString().Split('-')[0];

            // ObjectDisp is built from the sender's domain, and Object is the sender's owner SID.
            VrnsUniversalEvent universalEvent = new VrnsUniversalEvent()

            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Timestamp = epochDateTime.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectDisp = "Mailbox Store\\Administrator@"+ ownerDomain + ".com",
                Opcode = eventCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(shortGuid, Encoding.Unicode),
                Object = ownerSid,
                Protocol = VrnsUniversalEvent.Types.enProtocol.Ews

            };
            universalEvent.ExtProperties.Add("filtered", "none");
            universalEvent.ExtProperties.Add("flags", "0");
            universalEvent.ExtProperties.Add("localTime", epochDateTime.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("eventHash", "-6360976920846194982");
            universalEvent.ExtProperties.Add("accessPathType", "0");
            universalEvent.ExtProperties.Add("filerType", "exchange");
            universalEvent.ExtProperties.Add("resourceType", "ExchangePoolEMSMDB");
            universalEvent.ExtProperties.Add("processingTime", "1555334308");
            universalEvent.ExtProperties.Add("aceMask", "0");
            // mailboxUid, sender and mailbox all come from the chosen sender line.
            universalEvent.ExtProperties.Add("mailboxUid", mailboxUid);
            universalEvent.ExtProperties.Add("clientType", "OWA 2013");
            universalEvent.ExtProperties.Add("agentId", "1");
            universalEvent.ExtProperties.Add("itemType", "1");
            // messageSentTime equals the event timestamp, and messageSubject reuses the random IP
            // octet to vary the subject.
            universalEvent.ExtProperties.Add("messageSentTime", epochDateTime.ToUnixTimeSeconds().ToString());
            universalEvent.ExtProperties.Add("messageSubject", "message subject update about change in bank policy from date " + clientIpOctet.ToString());
            universalEvent.ExtProperties.Add("opMode", "0");
            universalEvent.ExtProperties.Add("user","DN =\"\";sid="+ ownerSid);
            universalEvent.ExtProperties.Add("aceUser", "DN=\"\";sid=\"\"");
            universalEvent.ExtProperties.Add("sender", "DN=\"" + legacyDN + "\";email=\"\";role=65536");
            // recipient_0 uses the persistent suffix, so successive events address the same
            // external mailbox until the 1-in-500 draw changes it.
            universalEvent.ExtProperties.Add("recipient_0", "DN=\"\";email=\"test_email"+ rExternalEmail_postfix.ToString()+"@gmail.com\";role=131072");
            universalEvent.ExtProperties.Add("mailbox", "DN=\"" + legacyDN + "\";sid=\"\"");
            universalEvent.ExtProperties.Add("sentOnBehalfOf", "DN=\"\";email=\"\";role=1048576");
            universalEvent.ExtProperties.Add("sourceParentDirGlobalCounter", "0");
            universalEvent.ExtProperties.Add("destinationDirGlobalCounter", "0");
            universalEvent.ExtProperties.Add("dirGlobalCounter", "265");
            // Both message-id properties carry eventNumber, so every event built in one
            // ConstructMessagesEx call shares them.
            universalEvent.ExtProperties.Add("internetMessageId", eventNumber.ToString());
            universalEvent.ExtProperties.Add("internetMessageIdReference", eventNumber.ToString());
            
            message.Payload = universalEvent.ToByteArray();


        }

        /// <summary>
        /// Header values are strings. filer_id is the filer id in decimal, and filer_type and
        /// resource_type mirror the payload's filerType and resourceType.
        /// </summary>
        private void SetMessageHeader(TopicMessage message, int filerId)
        {
            message.Headers = new Dictionary<string, string>
            {
                ["filer_id"] = filerId.ToString(),
                ["event_protocol"] = "0",
                ["filer_type"] = "win",
                ["resource_type"] = "proxy_local_win_verbose",
                ["tenant_guid"] = "00000000-0000-0000-0000-000000000000"
            };
        }
        /// <summary>
        /// Directory headers; filer_type and resource_type mirror the values SetMessagePayloadAD
        /// writes into the payload.
        /// </summary>
        private void SetMessageHeaderAD(TopicMessage message, int filerId)
        {
            message.Headers = new Dictionary<string, string>
            {
                ["filer_id"] = filerId.ToString(),
                ["event_protocol"] = "7",
                ["filer_type"] = "ad",
                ["resource_type"] = "ad_eventlog",
                ["tenant_guid"] = "00000000-0000-0000-0000-000000000000"
            };
        }
        /// <summary>
        /// Mail headers; filer_type and resource_type mirror the values SetMessagePayloadEX writes
        /// into the payload.
        /// </summary>
        private void SetMessageHeaderEX(TopicMessage message, int filerId)
        {
            message.Headers = new Dictionary<string, string>
            {
                ["filer_id"] = filerId.ToString(),
                ["event_protocol"] = "6",
                ["filer_type"] = "exchange",
                ["resource_type"] = "ExchangePoolEMSMDB",
                ["tenant_guid"] = "00000000-0000-0000-0000-000000000000"
            };
        }

        /// <summary>
        /// Every message in the batch receives the same i as its eventNumber, so one call produces
        /// a single opcode for the whole batch. Users and folders still vary through the shared
        /// Random and the remembered indices.
        /// </summary>
        public List<TopicMessage> ConstructMessages(int FilerID, int NumberOfMessages, List<String> usersSidsList, List<String> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            var messages = new List<TopicMessage>();

            // _eventType is matched exactly and with case sensitivity; only cifs and ad are
            // handled here.
            switch (_eventType)
            {

                case "cifs":
                    for (int messageNumber = 0; messageNumber < NumberOfMessages; messageNumber++)
                    {
                        messages.Add(ConstructMessage(FilerID, usersSidsList, foldersList, i, random, eventSelectedDay));
                    }
                    break;

                case "ad":
                    for (int messageNumber = 0; messageNumber < NumberOfMessages; messageNumber++)
                    {
                        messages.Add(ConstructMessageAD(FilerID, usersSidsList, foldersList, i, random, eventSelectedDay));

                    }
                    break;

                // Any other type logs an error and ends the process with exit code 0, so no list
                // is returned.
                default:

                    _logger.WriteError("Event type doesn't exist, check config file for supported event types!");

                    Environment.Exit(0);

                    break;


            }

            return messages;
        }

        /// <summary>
        /// Does not consult _eventType: every message is a mail event built with the same i,
        /// mailboxesList and Random.
        /// </summary>
        public List<TopicMessage> ConstructMessagesEx(int FilerID, int NumberOfMessages, int i, Random random, DateTime eventSelectedDay, List<string> mailboxesList)
        {
            var messages = new List<TopicMessage>();

            for (int messageNumber = 0; messageNumber < NumberOfMessages; messageNumber++)
            {
                messages.Add(ConstructMessageEX(FilerID, i, random, eventSelectedDay, mailboxesList));
            }

            return messages;
        }

        /// <summary>
        /// Starts one publish per message without waiting, then waits on the tasks in order. Sends
        /// overlap, and the method returns only after every started publish has finished.
        /// </summary>
        public void PublishMessages(List<TopicMessage> messages)
        {

            var tasks = new List<Task>();

            

            foreach (var message in messages)
            {
                try
                {
                    // Only exceptions thrown synchronously by Publish are caught here. That
                    // message is dropped and logged, and the loop pauses 100 ms before the next
                    // one.
                    tasks.Add(_publisher.Publish(message)); 
                }
                catch(Exception e)
                {
                    _logger.WriteError(e);
                    Thread.Sleep(100);
                }
            }


            foreach(var task in tasks)
            {
                // Wait rethrows a faulted task's exception wrapped in AggregateException, which
                // leaves this method and skips waiting on the remaining tasks.
                task.Wait();
            }
            
        }
       /// <summary>
       /// Handles getting registry value of type object from different registry keys.
       /// </summary>
        internal class RegistryHelper
        {
            /// <summary>
            /// Returns false both when the subkey is missing and when the value is absent. value is
            /// always assigned, and it is null in either failure case.
            /// </summary>
            public static bool TryGetRegistryValue(RegistryKey key, string subKeyPath, string valueName, out object value)
            {
                bool hasValue = false;

                // OpenSubKey opens the key read-only and returns null when the path does not
                // exist.
                var subKey = key.OpenSubKey(subKeyPath);

                if (subKey != null)
                {
                    value = subKey.GetValue(valueName);
                    hasValue = value != null;
                }
                else
                {
                    value = null;
                }

                return hasValue;
            }
        }

    }

}
