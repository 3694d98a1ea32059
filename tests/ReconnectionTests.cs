using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using PublisherFaultResilenceHelper;
using SubscriberFaultResilenceHelper;
using Xunit;

namespace Tests
{
    public class ReconnectionTests
    {
        /// <summary>
        /// The subscriber handed to the example's ICommunication: keeps every alert it gets.
        /// </summary>
        class Alerts : Contacts.IEvent
        {
            /// <summary>
            /// Writers lock this list and pulse it, and tests read it directly once WaitForAny has
            /// returned.
            /// </summary>
            public readonly List<Contacts.AlertData> Received = new List<Contacts.AlertData>();

            public void OnEvent(Contacts.AlertData e)
            {
                lock (Received)
                {
                    Received.Add(e);
                    Monitor.PulseAll(Received);
                }
            }

            public bool WaitForAny(int timeoutMSec)
            {
                lock (Received)
                {
                    // Returns true at once if an alert has already arrived; otherwise it waits for
                    // a single pulse. For example, with nothing received, Wait(Received, 5000)
                    // gives false after 5 s.
                    return Received.Count > 0 || Monitor.Wait(Received, timeoutMSec);
                }
            }
        }

        static Example.Communication SubscribeWith(Alerts alerts)
        {
            Example.Communication communication = new Example.Communication();
            // The Alerts instance is passed as callbackinstance, which MakeClient casts to IEvent.
            communication.MakeClient(ConfigurationManager.AppSettings["EndpointAddress"], alerts);
            communication.Subscribe();
            return communication;
        }

        [Fact]
        public void PublisherGetsAWorkingProxyOnceTheServerIsBack()
        {
            Example.Publisher publisher = new Example.Publisher();
            // This proxy is built while no server is open, and reconnect is given its endpoint.
            PublisherProxy old = BroadcastReceiverTests.NewPublisher();
            publisher.Proxy = old;
            PublisherReconnectionHelper.reconnect(old.Endpoint, publisher);
            // The server opens a second after reconnect starts, so the helper first finds it down.
            Thread.Sleep(1000);
            ServiceHost host = CentralMessagingServer.MessagingServer.Open();
            try
            {
                // Polls at most 30 times, one second apart, and stops as soon as the stored proxy
                // differs from the old one.
                for (int i = 0; i < 30 && publisher.Proxy == old; i++)
                {
                    Thread.Sleep(1000);
                }
                Assert.NotSame(old, publisher.Proxy);

                Alerts alerts = new Alerts();
                // Subscribes only after the proxy has been replaced, so the alert sent next has a
                // receiver; the returned Communication is not kept.
                SubscribeWith(alerts);
                // Sent on a task: against a stalled listener, Mono's send waits without limit.
                Task.Run(() => publisher.Proxy.OnEvent(BroadcastReceiverTests.Alert("7", "Door forced")));
                // Success is judged by the callback arriving within 10 s, not by the send
                // returning.
                Assert.True(alerts.WaitForAny(10000));
                Assert.Equal("Door forced", alerts.Received[0].Description);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void SubscriberGetsAlertsAgainAfterTheServerRestarts()
        {
            ServiceHost host = CentralMessagingServer.MessagingServer.Open();
            Alerts alerts = new Alerts();
            // Registered while the first host is up. Each Open builds a new MessagingServer with
            // an empty subscriber map, so after the restart below only a renewed subscription can
            // deliver alerts.
            ClientActiveHelper.Keepactiveclients(SubscribeWith(alerts), alerts, ReceiverProtocolType.TCP);
            host.Close();
            host = CentralMessagingServer.MessagingServer.Open();
            try
            {
                // Alerts sent before the subscriber is back are lost, so one is sent every 5 s.
                PublisherProxy publisher = BroadcastReceiverTests.NewPublisher();
                // Each pass first waits 5 s for an alert and sends one only if none came, with the
                // loop index as SeqNo. The first send therefore happens 5 s after reopening, and
                // at most 30 alerts are sent.
                for (int i = 0; i < 30 && !alerts.WaitForAny(5000); i++)
                {
                    publisher.OnEvent(BroadcastReceiverTests.Alert(i.ToString(), "Fire alarm"));
                }
                Assert.NotEmpty(alerts.Received);
            }
            finally
            {
                host.Close();
            }
        }

        [Fact]
        public void IsServerUpProbesWithoutHoldingTheServer()
        {
            Assert.True(PublisherReconnectionHelper.isServerUp("net.pipe://localhost/Publish"));
            Assert.True(SubscribeReconnectionHelper.isServerUp("net.pipe://localhost/Subscription"));
            // Nothing is expected to listen on port 8719, so these probes must report down.
            Assert.False(PublisherReconnectionHelper.isServerUp("net.tcp://127.0.0.1:8719/Publish"));
            Assert.False(SubscribeReconnectionHelper.isServerUp("net.tcp://127.0.0.1:8719/Subscription"));
            // A name that does not resolve, and an address with no port, count as down.
            Assert.False(PublisherReconnectionHelper.isServerUp("net.tcp://no-such-host.invalid:8719/Publish"));
            Assert.False(SubscribeReconnectionHelper.isServerUp("net.tcp://no-such-host.invalid:8719/Subscription"));
            Assert.False(PublisherReconnectionHelper.isServerUp("net.tcp://127.0.0.1/Publish"));
            Assert.False(SubscribeReconnectionHelper.isServerUp("net.tcp://127.0.0.1/Subscription"));

            ServiceHost host = CentralMessagingServer.MessagingServer.Open();
            try
            {
                // With the server open, both configured addresses must report up.
                Assert.True(SubscribeReconnectionHelper.isServerUp(ConfigurationManager.AppSettings["EndpointAddress"]));
                Assert.True(PublisherReconnectionHelper.isServerUp(ConfigurationManager.AppSettings["PublishAddress"]));
                // A host name is resolved.
                Assert.True(SubscribeReconnectionHelper.isServerUp(ConfigurationManager.AppSettings["EndpointAddress"].Replace("127.0.0.1", "localhost")));
                Assert.True(PublisherReconnectionHelper.isServerUp(ConfigurationManager.AppSettings["PublishAddress"].Replace("127.0.0.1", "localhost")));
                // Mono's listener serves one connection at a time, so a probe left open stalls these.
                Alerts alerts = new Alerts();
                // Subscribe and publish run on a task, as in the first test, and WaitForAny judges
                // the outcome within 15 s.
                Task.Run(() =>
                {
                    SubscribeWith(alerts);
                    BroadcastReceiverTests.NewPublisher().OnEvent(BroadcastReceiverTests.Alert("9", "Probe"));
                });
                Assert.True(alerts.WaitForAny(15000));
            }
            finally
            {
                // Closing in finally frees the configured addresses even if an assertion above
                // fails.
                host.Close();
            }
        }
    }
}
