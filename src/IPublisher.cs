/*
 * Declares what a publisher does: report the queue backlog, build batches of synthetic messages
 * from user, folder or mailbox lists, and publish a batch.
 */
using System;
using System.Collections.Generic;

namespace EndurenceVSBInjector
{
    public interface IPublisher<T>
    { 
        int GetQueueSize();
        List<T> ConstructMessagesEx(int FilerID, int NumberOfMessages, int i, Random random, DateTime eventSelectedDay, List<String> mailboxesList);

        List<T> ConstructMessages(int FilerID, int NumberOfMessages,List<string> usersSidsList,  List<string> foldersList, int i, Random random, DateTime eventSelectedDay);

        void PublishMessages(List<T> messages);
    }
}
