/*
 * Runs as either an alert subscriber or an alert publisher, depending on the single command-line
 * argument. On the subscriber side, Communication wraps a BroadcastReceiver. It turns each
 * incoming ClienComponent.AlertData into a Contacts.AlertData and passes it to Subscriber, and the
 * pair is then handed to ClientActiveHelper. On the publisher side, each line of standard input
 * goes through the PublisherProxy held by Publisher. When a send fails, it asks
 * PublisherReconnectionHelper to reconnect, waits until the proxy reference changes, then resends
 * the same alert. Addresses come from the app settings EndpointAddress and PublishAddress.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using ClienComponent;
using Contacts;
using PublisherFaultResilenceHelper;
using SubscriberFaultResilenceHelper;

namespace Example
{
    /// <summary>
    /// The caller's subscriber client: a BroadcastReceiver over TCP that hands each alert to the
    /// subscriber given to MakeClient.
    /// </summary>
    public class Communication : Contacts.ICommunication
    {
        /// <summary>
        /// Stays null until MakeClient runs, so Subscribe and UnSubscribe need MakeClient to have
        /// been called first.
        /// </summary>
        private BroadcastReceiver m_Receiver;

        public void MakeClient(string EndpoindAddress, object callbackinstance)
        {
            // The cast throws InvalidCastException if callbackinstance does not implement IEvent.
            IEvent subscriber = (IEvent)callbackinstance;
            m_Receiver = new BroadcastReceiver(EndpoindAddress, ClienComponent.ReceiverProtocolType.TCP);
            // The handler captures subscriber, so every alert this receiver raises goes to the
            // object passed in this call.
            m_Receiver.WcfAlert += delegate(ClienComponent.AlertData e)
            {
                // Only the sequence number and description are carried from one AlertData type to
                // the other.
                Contacts.AlertData alert = new Contacts.AlertData();
                alert.SeqNo = e.aSeqNo;
                alert.Description = e.aDescription;
                subscriber.OnEvent(alert);
            };
            m_Receiver.Active();
        }
        public void Subscribe()
        {
            // The operation name is fixed here, while UnSubscribe takes it as an argument; callers
            // must pass the same name to undo this.
            m_Receiver.Subscribe("OnWCFEvent");
        }
        public void UnSubscribe(string eventOperation)
        {
            m_Receiver.UnSubscribe(eventOperation);
        }
    }

    /// <summary>
    /// Holds the publisher's proxy, which PublisherReconnectionHelper replaces from a pool thread.
    /// </summary>
    public class Publisher : IProxy
    {
        /// <summary>
        /// Declared volatile so that the wait loop in Publish reads a proxy stored from another
        /// thread instead of a stale value.
        /// </summary>
        private volatile PublisherProxy m_Proxy;

        public PublisherProxy Proxy
        {
            set { m_Proxy = value; }
            get { return m_Proxy; }
        }
    }

    class Subscriber : IEvent
    {
        public void OnEvent(Contacts.AlertData e)
        {
            Console.WriteLine("Alert {0}: {1}", e.SeqNo, e.Description);
        }
    }

    class Program
    {
        static void Main(string[] args)
        {
            // Any other argument count or value falls through to the usage message.
            if (args.Length == 1 && args[0] == "subscribe")
            {
                Subscribe();
            }
            else if (args.Length == 1 && args[0] == "publish")
            {
                Publish();
            }
            else
            {
                Console.WriteLine("Usage: Example.exe subscribe|publish");
            }
        }

        static void Subscribe()
        {
            Subscriber subscriber = new Subscriber();
            Communication communication = new Communication();
            communication.MakeClient(ConfigurationManager.AppSettings["EndpointAddress"], subscriber);
            communication.Subscribe();
            // ReconnectionTests expect alerts to arrive again after a server restart once a
            // subscriber is registered here.
            ClientActiveHelper.Keepactiveclients(communication, subscriber, SubscriberFaultResilenceHelper.ReceiverProtocolType.TCP);
            Console.WriteLine("Subscribed; press Enter to stop.");
            Console.ReadLine();
            communication.UnSubscribe("OnWCFEvent");
        }

        // Sends each line of standard input, "<SeqNo> <Description>", as an alert.
        static void Publish()
        {
            Publisher publisher = new Publisher();
            publisher.Proxy = new PublisherProxy(new NetTcpBinding(SecurityMode.None), new EndpointAddress(ConfigurationManager.AppSettings["PublishAddress"]));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A count of 2 splits only at the first space. For example, "12 Door forced open"
                // gives "12" and "Door forced open", and "12" alone gives one part and an empty
                // Description.
                string[] parts = line.Split(new char[] { ' ' }, 2);
                Contacts.AlertData alert = new Contacts.AlertData();
                alert.SeqNo = parts[0];
                alert.Description = parts.Length > 1 ? parts[1] : "";
                // Retries the same alert until a send succeeds, with no limit on attempts.
                while (true)
                {
                    try
                    {
                        publisher.Proxy.OnEvent(alert);
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Alert {0} not sent ({1}); reconnecting", alert.SeqNo, ex.Message);
                        // Keeps the failed proxy so the loop below can detect, by reference, when
                        // reconnect has stored a different one.
                        PublisherProxy old = publisher.Proxy;
                        PublisherReconnectionHelper.reconnect(old.Endpoint, publisher);
                        // Ends only when a new proxy object has been set; until then the thread
                        // polls every half second.
                        while (publisher.Proxy == old)
                        {
                            Thread.Sleep(500);
                        }
                    }
                }
            }
            // Closes whichever proxy is current when standard input ends.
            publisher.Proxy.Close();
        }
    }
}
