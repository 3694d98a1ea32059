// Stands in for the central messaging server, which is not part of this code: it keeps the
// subscribers' callbacks and passes every published alert on to them, and nothing more.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;

namespace CentralMessagingServer
{
    [ServiceContract(CallbackContract = typeof(IMyEvents))]
    public interface IMySubscriptionService : ClienComponent.ISubscriptionService
    {
    }
    [ServiceContract]
    public interface IMyEvents
    {
        [OperationContract(IsOneWay = true)]
        void OnWCFEvent(ClienComponent.AlertData e);
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MessagingServer : IMySubscriptionService, Contacts.IEvent
    {
        // Callbacks by event operation, then by session id: the callback channel object differs on
        // every call, the session id does not.
        private readonly Dictionary<string, Dictionary<string, IMyEvents>> m_Subscribers = new Dictionary<string, Dictionary<string, IMyEvents>>();

        public void Subscribe(string eventOperation)
        {
            lock (m_Subscribers)
            {
                if (!m_Subscribers.ContainsKey(eventOperation))
                {
                    m_Subscribers[eventOperation] = new Dictionary<string, IMyEvents>();
                }
                m_Subscribers[eventOperation][OperationContext.Current.SessionId] = OperationContext.Current.GetCallbackChannel<IMyEvents>();
            }
        }
        public void Unsubscribe(string eventOperation)
        {
            lock (m_Subscribers)
            {
                if (m_Subscribers.ContainsKey(eventOperation))
                {
                    m_Subscribers[eventOperation].Remove(OperationContext.Current.SessionId);
                }
            }
        }
        public void OnEvent(Contacts.AlertData e)
        {
            ClienComponent.AlertData alert = new ClienComponent.AlertData();
            alert.aSeqNo = e.SeqNo;
            alert.aDescription = e.Description;
            Console.WriteLine("Alert {0}: {1}", alert.aSeqNo, alert.aDescription);
            List<KeyValuePair<string, IMyEvents>> callbacks;
            lock (m_Subscribers)
            {
                if (!m_Subscribers.ContainsKey("OnWCFEvent"))
                {
                    return;
                }
                callbacks = new List<KeyValuePair<string, IMyEvents>>(m_Subscribers["OnWCFEvent"]);
            }
            foreach (KeyValuePair<string, IMyEvents> callback in callbacks)
            {
                try
                {
                    callback.Value.OnWCFEvent(alert);
                }
                catch
                {
                    lock (m_Subscribers)
                    {
                        m_Subscribers["OnWCFEvent"].Remove(callback.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Opens both endpoints at the addresses of the app settings EndpointAddress and PublishAddress.
        /// </summary>
        public static ServiceHost Open()
        {
            ServiceHost host = new ServiceHost(new MessagingServer());
            host.AddServiceEndpoint(typeof(IMySubscriptionService), new NetTcpBinding(SecurityMode.None), ConfigurationManager.AppSettings["EndpointAddress"]);
            host.AddServiceEndpoint(typeof(Contacts.IEvent), new NetTcpBinding(SecurityMode.None), ConfigurationManager.AppSettings["PublishAddress"]);
            host.Open();
            return host;
        }

        static void Main()
        {
            ServiceHost host = Open();
            foreach (System.ServiceModel.Description.ServiceEndpoint endpoint in host.Description.Endpoints)
            {
                Console.WriteLine("Listening on {0}", endpoint.Address);
            }
            Console.WriteLine("Press Enter to stop.");
            Console.ReadLine();
            host.Close();
        }
    }
}
