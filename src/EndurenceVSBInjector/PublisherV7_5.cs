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

    public class PublisherV7_5 : IPublisher<Varonis.Infra.VSB.Messaging.IMessage>
    {
        private ConnectionFactory factory = new ConnectionFactory() { HostName = "127.0.0.1", UserName = "guest", Password = "guest" };
        private readonly string _eventType;
        private readonly int _fillRetention;

        private string queueTopic = "universal_events";
        private IKeyValue queueFilters = new KeyValue("access_path_type=4");
        private readonly ILogger _logger;
        IConnection conn; // rabbitMQ connection
        IModel channel;
        IFilterPublisher _publisher;
        private int rFolder = 1, rUser = 1, rMailboxTo = 4, rMailboxFrom = 5, rExternalEmail_postfix = 1;

        public PublisherV7_5(string eventType, int fillRetention, ILogger logger, string vsbConnString = null)
        {
            _eventType = eventType;
            _fillRetention = fillRetention;
            _logger = logger;
            var context = string.IsNullOrEmpty(vsbConnString) ? Context.GetDefaultVSBContextWrapper() : Context.ConstructVSBContextWrapper(Context.ConstructConnectionString(vsbConnString));
            _publisher = context.MessagingProvider.ConstructFilterPublisher(queueTopic);
            _publisher.AddTarget(new TargetTemplate(queueFilters, null));
        }

        void CreateConnection()
        {
            conn = factory.CreateConnection();
            channel = conn.CreateModel();
        }

        public void CloseConnection()
        {
            channel.Close();
            conn.Close();
            _logger.WriteInformation("connection closed");
        }


        public int GetQueueSize()
        {
            if (channel == null)
            {
                CreateConnection();
            }

            QueueDeclareOk qdok = channel.QueueDeclarePassive("vsb.topic=universal_events access_path_type=4");
            return (int)qdok.MessageCount;
        }


        private void Callback(Exception error)
        {
            if (error != null)
            {
                _logger.WriteError(error);
            }
        }

        public IMessage ConstructMessage(int filerId, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            IMessage message = _publisher.ConstructMessage();
            SetMessageHeader(message, filerId);
            SetMessagePayload(message, filerId, usersSidsList, foldersList, i, random, eventSelectedDay);
            return message;
        }

        public IMessage ConstructMessageAD(int filerId, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            IMessage message = _publisher.ConstructMessage();
            SetMessageHeaderAD(message, filerId);
            SetMessagePayloadAD(message, filerId, usersSidsList, foldersList, i, random, eventSelectedDay);
            return message;
        }

        public IMessage ConstructMessageEX(int filerId, int i, Random random, DateTime eventSelectedDay, List<string> mailboxesLists)
        {
            IMessage message = _publisher.ConstructMessage();
            SetMessageHeaderEX(message, filerId);
            SetMessagePayloadEX(message, filerId, i, random, eventSelectedDay, mailboxesLists);
            return message;
        }

        private void SetMessagePayload(IMessage message, int filerId, List<string> usersSidsList, List<string> foldersList, int eventNumber, Random random, DateTime eventSelectedDay)
        {
            DateTimeOffset timestamp;

            if (_fillRetention == 1)
            {
                eventSelectedDay = eventSelectedDay.AddMinutes(360);
                DateTime selectedTime = eventSelectedDay.AddMinutes((double)random.Next(600));
                timestamp = new DateTimeOffset(selectedTime);
            }
            else
            {
                timestamp = new DateTimeOffset(DateTime.Now);
            }


            int IP = random.Next(1, 200);
            if (random.Next(200) == 1)
            {
                rUser = random.Next(usersSidsList.Count - 1);

            }
            if (random.Next(10) == 0)
            {
                rFolder = random.Next(foldersList.Count - 1);
            }
            if (rFolder >= foldersList.Count)
                rFolder = 1;
            Guid temp5 = Guid.NewGuid();
            string tempS = temp5.ToString().Split('-')[0];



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


            VrnsUniversalEvent earlyEvent = new VrnsUniversalEvent
            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Timestamp = timestamp.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                SeqId = 122,
                ClientIp = "203.0.113." + IP,
                SysGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                TransactionId = 111,
                Who = usersSidsList[rUser],
                ObjectDisp = foldersList[rFolder],
                Object2Disp = "D:\\Share\\rename_path_something" + IP,
                DesiredAccess = 0,
                CreateMode = 0,
                Opcode = opCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode)
            };


            earlyEvent.ExtProperties.Add("filtered", "none");
            earlyEvent.ExtProperties.Add("flags", "0");
            earlyEvent.ExtProperties.Add("localTime", timestamp.ToUnixTimeSeconds().ToString());
            earlyEvent.ExtProperties.Add("eventHash", "-6360976920846194982");
            earlyEvent.ExtProperties.Add("accessPathType", "4");
            earlyEvent.ExtProperties.Add("filerType", "win");
            earlyEvent.ExtProperties.Add("resourceType", "proxy_local_win_verbose");
            earlyEvent.ExtProperties.Add("processingTime", "1555334308");

            message.SetPayload(earlyEvent);
        }


        private void SetMessagePayloadAD(IMessage message, int filerId, List<string> usersSidsList, List<string> foldersList, int eventNumber, Random random, DateTime eventSelectedDay)
        {
            DateTimeOffset timestamp;

            if (_fillRetention == 1)
            {
                eventSelectedDay = eventSelectedDay.AddMinutes(360);
                DateTime selectedTime = eventSelectedDay.AddMinutes((double)random.Next(600));
                timestamp = new DateTimeOffset(selectedTime);
            }
            else
            {
                timestamp = new DateTimeOffset(DateTime.Now);
            }


            int IP = random.Next(1, 200);
            int temp = random.Next(5);
            if (temp == 2 || temp == 3)
            {
                rUser = random.Next(usersSidsList.Count - 1);
            }


            int opCode = 5030;
            if (eventNumber < 8000)
                opCode = 5030;
            if (eventNumber > 8000 && eventNumber < 16000)
                opCode = 5031;
            if (eventNumber > 16000 && eventNumber < 20000)
                opCode = 5218;



            Guid temp5 = Guid.NewGuid();
            string tempS = temp5.ToString().Split('-')[0];

            VrnsUniversalEvent earlyEvent = new VrnsUniversalEvent
            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Timestamp = timestamp.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                SeqId = 2116346,
                ClientIp = "::ffff:203.0.113." + IP,
                ClientHostname = "LAB01-DV1",
                SysGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Facility = (VrnsUniversalEvent.Types.enFacility)(-1),
                Severity = (VrnsUniversalEvent.Types.enSeverity)(-1),
                Opcode = opCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectContainer = "9;7802312356704288768",
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object = usersSidsList[rUser],
                Protocol = VrnsUniversalEvent.Types.enProtocol.EnprotocolLdap
            };
            earlyEvent.ExtProperties.Add("filtered", "none");
            earlyEvent.ExtProperties.Add("aceType", "0");
            earlyEvent.ExtProperties.Add("flags", "0");
            earlyEvent.ExtProperties.Add("aceFlags", "0");
            earlyEvent.ExtProperties.Add("accessPathType", "1");
            earlyEvent.ExtProperties.Add("isPropAdded", "0");
            earlyEvent.ExtProperties.Add("objectClassUID", "");
            earlyEvent.ExtProperties.Add("propertyName", "");
            earlyEvent.ExtProperties.Add("newAceMask", "0");
            earlyEvent.ExtProperties.Add("oldAceMask", "0");
            earlyEvent.ExtProperties.Add("changedAceMask", "0");
            earlyEvent.ExtProperties.Add("filerType", "ad");
            earlyEvent.ExtProperties.Add("newVersion", "LAB01");
            earlyEvent.ExtProperties.Add("propertyPath", "");
            earlyEvent.ExtProperties.Add("propertyValue", "0");
            earlyEvent.ExtProperties.Add("eventID", "4768");
            earlyEvent.ExtProperties.Add("ticketOptions", "1082195984");
            earlyEvent.ExtProperties.Add("opMode", "0");
            earlyEvent.ExtProperties.Add("ticketEncryptionType", "18");
            earlyEvent.ExtProperties.Add("preAuthenticationType", "2");
            earlyEvent.ExtProperties.Add("localTime", timestamp.ToUnixTimeSeconds().ToString());
            earlyEvent.ExtProperties.Add("fsid", "1");
            earlyEvent.ExtProperties.Add("domainName", "lab01.example");
            earlyEvent.ExtProperties.Add("dcID", "1");
            earlyEvent.ExtProperties.Add("resourceType", "ad_eventlog");
            earlyEvent.ExtProperties.Add("processingTime", "1555334308");
            earlyEvent.ExtProperties.Add("eventHash", "-149185232509751903");
            earlyEvent.ExtProperties.Add("messageId", eventNumber.ToString());
            earlyEvent.ExtProperties.Add("client_ip", "::ffff:203.0.113." + IP);

            message.SetPayload(earlyEvent);
        }

        private void SetMessagePayloadEX(IMessage message, int filerId, int eventNumber, Random random, DateTime eventSelectedDay, List<string> mailboxesLists)
        {
            DateTimeOffset timestamp;

            if (_fillRetention == 1)
            {
                eventSelectedDay = eventSelectedDay.AddMinutes(360);
                DateTime selectedTime = eventSelectedDay.AddMinutes((double)random.Next(600));
                timestamp = new DateTimeOffset(selectedTime);
            }
            else
            {
                timestamp = new DateTimeOffset(DateTime.Now);
            }


            int IP = random.Next(1, 200);


            string objectSid = "", displayName = "", legacyDN = "", displayText = "", mailboxTenant = "";
            var myList = mailboxesLists[rMailboxFrom].Split(',');
            objectSid = myList[0];
            displayName = myList[1];
            legacyDN = myList[2];
            displayText = myList[3];
            mailboxTenant = myList[4];


            string rTemp_DisplayName = "", rTemp_LegacyDN = "";
            var nextList = mailboxesLists[rMailboxTo].Split(',');
            string rTemp_ObjectSid = nextList[0];
            rTemp_DisplayName = nextList[1];
            rTemp_LegacyDN = nextList[2];
            string rTemp_Display_text = nextList[3];
            string rTemp_MailboxTenant = nextList[4];


            //occasionally switch to another mailbox
            if (random.Next(20) == 1)
            {
                int r = random.Next(mailboxesLists.Count - 1);
                var tempList = mailboxesLists[r].Split(',');
                objectSid = tempList[0];
                displayName = tempList[1];
                legacyDN = tempList[2];
                displayText = tempList[3];
                mailboxTenant = tempList[4];
            }

            if (random.Next(500) == 1)
            {
                int r = random.Next(mailboxesLists.Count - 1);
                var tempList2 = mailboxesLists[r].Split(',');
                string tempObjectSid = tempList2[0], tempDisplayName = tempList2[1], tempLegacyDN = tempList2[2], tempDisplayText = tempList2[3], tempMailboxTenant = tempList2[4];

                rExternalEmail_postfix = random.Next(1, 1000000);
            }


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
            Guid temp5 = Guid.NewGuid();
            string tempS = temp5.ToString().Split('-')[0];

            VrnsUniversalEvent earlyEvent = new VrnsUniversalEvent
            {
                SysId = filerId,
                Uuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Timestamp = timestamp.ToUnixTimeSeconds(),
                TenantGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectDisp = "Mailbox Store\\Administrator@" + mailboxTenant + ".com",
                Opcode = opCode,
                WhoGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object2Guid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                ObjectContainerGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object2ContainerGuid = Google.Protobuf.ByteString.CopyFrom(tempS, System.Text.Encoding.Unicode),
                Object = displayName,
                Protocol = VrnsUniversalEvent.Types.enProtocol.EnprotocolExOwa
            };

            earlyEvent.ExtProperties.Add("filtered", "none");
            earlyEvent.ExtProperties.Add("flags", "0");
            earlyEvent.ExtProperties.Add("localTime", timestamp.ToUnixTimeSeconds().ToString());
            earlyEvent.ExtProperties.Add("eventHash", "-6360976920846194982");
            earlyEvent.ExtProperties.Add("accessPathType", "0");
            earlyEvent.ExtProperties.Add("filerType", "exchange");
            earlyEvent.ExtProperties.Add("resourceType", "ExchangePoolEMSMDB");
            earlyEvent.ExtProperties.Add("processingTime", "1555334308");
            earlyEvent.ExtProperties.Add("aceMask", "0");
            earlyEvent.ExtProperties.Add("mailboxUid", displayText);
            earlyEvent.ExtProperties.Add("clientType", "OWA 2013");
            earlyEvent.ExtProperties.Add("agentId", "1");
            earlyEvent.ExtProperties.Add("itemType", "1");
            earlyEvent.ExtProperties.Add("messageSentTime", timestamp.ToUnixTimeSeconds().ToString());
            earlyEvent.ExtProperties.Add("messageSubject", "message subject update about change in bank policy from date " + IP);
            earlyEvent.ExtProperties.Add("opMode", "0");
            earlyEvent.ExtProperties.Add("user", "DN =\"\";sid=" + displayName);
            earlyEvent.ExtProperties.Add("aceUser", "DN=\"\";sid=\"\"");
            earlyEvent.ExtProperties.Add("sender", "DN=\"" + legacyDN + "\";email=\"\";role=65536");
            earlyEvent.ExtProperties.Add("recipient_0", "DN=\"\";email=\"test_email" + rExternalEmail_postfix + "@gmail.com\";role=131072");
            earlyEvent.ExtProperties.Add("mailbox", "DN=\"" + legacyDN + "\";sid=\"\"");
            earlyEvent.ExtProperties.Add("sentOnBehalfOf", "DN=\"\";email=\"\";role=1048576");
            earlyEvent.ExtProperties.Add("sourceParentDirGlobalCounter", "0");
            earlyEvent.ExtProperties.Add("destinationDirGlobalCounter", "0");
            earlyEvent.ExtProperties.Add("dirGlobalCounter", "265");
            earlyEvent.ExtProperties.Add("internetMessageId", eventNumber.ToString());
            earlyEvent.ExtProperties.Add("internetMessageIdReference", eventNumber.ToString());

            message.SetPayload(earlyEvent);
        }

        private void SetMessageHeader(IMessage message, int filerId)
        {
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

        public List<IMessage> ConstructMessages(int FilerID, int NumberOfMessages, List<string> usersSidsList, List<string> foldersList, int i, Random random, DateTime eventSelectedDay)
        {
            List<IMessage> lMessages = new List<IMessage>();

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
                    Environment.Exit(0);
                    break;


            }

            return lMessages;
        }

        public List<IMessage> ConstructMessagesEx(int FilerID, int NumberOfMessages, int i, Random random, DateTime eventSelectedDay, List<string> mailboxesLists)
        {
            List<IMessage> lMessages = new List<IMessage>();
            for (int j = 0; j < NumberOfMessages; j++)
            {
                lMessages.Add(ConstructMessageEX(FilerID, i, random, eventSelectedDay, mailboxesLists));
            }
            return lMessages;
        }

        public void PublishMessages(List<IMessage> messages)
        {
            List<Varonis.Infra.VSB.IAsyncResult> PublishedMsg = new List<Varonis.Infra.VSB.IAsyncResult>();
            foreach (var msg in messages)
            {
                try
                {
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
                    _logger.WriteError(ex);
                    System.Threading.Thread.Sleep(100);
                }
            }
        }


    }
}
