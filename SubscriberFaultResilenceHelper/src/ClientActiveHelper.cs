/*
 * Keeps a background liveness check running for a subscriber. Keepactiveclients packs the
 * communication object, subscriber and protocol into a ReceiverThreadParam and queues livetest on
 * the thread pool. livetest calls Subscribe every five seconds. The first time that call throws,
 * it hands the same three values to SubscribeReconnectionHelper.reconnect and ends its loop.
 */
using System.Threading;
using Contacts;

namespace SubscriberFaultResilenceHelper
{
    public class ClientActiveHelper
    {
        private static void livetest(object threadparam)
        {
            ICommunication CommunicationObject = ((ReceiverThreadParam)threadparam).CommunicationObject;
            IEvent subscriber = ((ReceiverThreadParam)threadparam).Subscriber;
            ReceiverProtocolType receiverProtocolType = ((ReceiverThreadParam)threadparam).ReceiverProtocolType;

            while (CommunicationObject != null)
            {
                bool isresponding = true;
                try
                {
                    CommunicationObject.Subscribe();
                }
                catch
                {
                    isresponding = false;
                }
                if (!isresponding)
                {
                    // After the hand-off this loop breaks, so only one watcher follows the
                    // connection; a successful reconnect starts a new one through
                    // Keepactiveclients.
                    SubscribeReconnectionHelper.reconnect(CommunicationObject, subscriber, receiverProtocolType);
                    break;
                }
                // A failure is noticed within about five seconds of the probe that first throws.
                Thread.Sleep(5000);
            }
        }

        public static void Keepactiveclients(ICommunication CommunicationObject, IEvent subscriber, ReceiverProtocolType receiverProtocolType)
        {
            ReceiverThreadParam receiverthreadparam = new ReceiverThreadParam();
            receiverthreadparam.CommunicationObject = CommunicationObject;
            receiverthreadparam.ReceiverProtocolType = receiverProtocolType;
            receiverthreadparam.Subscriber = subscriber;

            ThreadPool.QueueUserWorkItem(livetest, receiverthreadparam);
        }
    }
}
