using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using System.Threading;
using ClienComponent;
using PublisherFaultResilenceHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class BroadcastReceiverTests
    {
        internal static PublisherProxy NewPublisher()
        {
            // Builds a new proxy on each call, using the same unsecured TCP binding the server's
            // publish endpoint uses.
            return new PublisherProxy(new NetTcpBinding(SecurityMode.None), new EndpointAddress(ConfigurationManager.AppSettings["PublishAddress"]));
        }

        internal static Contacts.AlertData Alert(string seqNo, string description)
        {
            Contacts.AlertData alert = new Contacts.AlertData();
            alert.SeqNo = seqNo;
            alert.Description = description;
            return alert;
        }

        [Fact]
        public void SubscribedReceiverRaisesWcfAlertUntilUnsubscribed()
        {
            ServiceHost host = CentralMessagingServer.MessagingServer.Open();
            try
            {
                List<AlertData> received = new List<AlertData>();
                BroadcastReceiver receiver = new BroadcastReceiver(ConfigurationManager.AppSettings["EndpointAddress"], ReceiverProtocolType.TCP);
                // The handler runs on a service thread, so it adds under the lock and pulses to
                // wake the test thread waiting below.
                receiver.WcfAlert += delegate(AlertData e) { lock (received) { received.Add(e); Monitor.PulseAll(received); } };
                receiver.Active();
                receiver.Subscribe("OnWCFEvent");

                PublisherProxy publisher = NewPublisher();
                publisher.OnEvent(Alert("1", "Door forced"));
                publisher.OnEvent(Alert("2", "Fire alarm"));
                lock (received)
                {
                    // Rechecks the count after each wake-up; Wait returns false after 10 s without
                    // a pulse, which ends the loop so the assertion reports the shortfall instead
                    // of hanging.
                    while (received.Count < 2 && Monitor.Wait(received, 10000)) { }
                }
                Assert.Equal(2, received.Count);
                Assert.Equal("1", received[0].aSeqNo);
                Assert.Equal("Door forced", received[0].aDescription);
                Assert.Equal("2", received[1].aSeqNo);
                Assert.Equal("Fire alarm", received[1].aDescription);

                receiver.UnSubscribe("OnWCFEvent");
                publisher.OnEvent(Alert("3", "Glass break"));
                // An absence cannot be awaited, so the test sleeps a fixed 2 s and then checks
                // that the count is still 2.
                Thread.Sleep(2000);
                Assert.Equal(2, received.Count);
            }
            finally
            {
                // Closing in finally frees the configured addresses for the next test that opens
                // the server.
                host.Close();
            }
        }

        [Fact]
        public void ReceiverWithoutEndpointAddressDoesNothing()
        {
            BroadcastReceiver receiver = new BroadcastReceiver(ReceiverProtocolType.TCP);
            receiver.Active();
            receiver.Subscribe("OnWCFEvent");
            receiver.UnSubscribe("OnWCFEvent");
        }
    }
}
