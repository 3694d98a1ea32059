/*
 * Restores a lost subscription. reconnect queues trytoconnect, which checks isServerUp and then
 * tries reestablishconnectionwithServer, every ten seconds until an attempt succeeds. Success
 * rebuilds the client, subscribes again and starts a new ClientActiveHelper watcher, closing the
 * cycle between the two helpers. isServerUp parses host and port from the EndpointAddress setting
 * and calls Connect. Connect starts an asynchronous TCP connect and waits on a static
 * ManualResetEvent that ConnectCallBack sets; failure comes back through the static asynexception
 * field.
 */
using System;
using System.Collections.Generic;

using Contacts;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Configuration;

namespace SubscriberFaultResilenceHelper
{
    public class SubscribeReconnectionHelper
    {
        public static void reconnect(ICommunication br, IEvent ievent, ReceiverProtocolType protocoltype)
        {
            ReceiverThreadParam receiverthreadparam = new ReceiverThreadParam();
            receiverthreadparam.CommunicationObject = br;
            receiverthreadparam.Subscriber = ievent;
            receiverthreadparam.ReceiverProtocolType = protocoltype;

            ThreadPool.QueueUserWorkItem(trytoconnect, receiverthreadparam);
        }

        private static void trytoconnect(object threadparam)
        {
            ICommunication CommunicationObject = ((ReceiverThreadParam)threadparam).CommunicationObject;
            IEvent subscriber = ((ReceiverThreadParam)threadparam).Subscriber;
            ReceiverProtocolType receiverProtocolType = ((ReceiverThreadParam)threadparam).ReceiverProtocolType;

            string endpoint = ConfigurationManager.AppSettings["EndpointAddress"];
            // Leaves the loop only after a reconnect succeeds; a down server or a failed attempt
            // both wait ten seconds before the next try.
            while (true)
            {

                if (isServerUp(endpoint))
                {
                    if (SubscribeReconnectionHelper.reestablishconnectionwithServer(CommunicationObject, subscriber, receiverProtocolType))
                    {
                        break;
                    }
                }
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// Returns false if MakeClient, Subscribe or starting the watcher throws, so trytoconnect
        /// retries; returns true only after all three complete.
        /// </summary>
        private static bool reestablishconnectionwithServer(ICommunication communicationObject, IEvent subscriber, ReceiverProtocolType receiverProtocolType)
        {
            string endpoint = ConfigurationManager.AppSettings["EndpointAddress"];
            try
            {
                communicationObject.MakeClient(endpoint, subscriber);
                communicationObject.Subscribe();
                ClientActiveHelper.Keepactiveclients(communicationObject, subscriber, ReceiverProtocolType.TCP);
            }
            catch
            {

                return false;
            }
            return true;
        }

        public static bool isServerUp(string endpoint)
        {
            string[] contentarray = endpoint.Split(':');

            // Named-pipe endpoints count as up without any network probe.
            if (contentarray[0] != null && contentarray[0] == "net.pipe")
                return true;

            // An endpoint with fewer than three parts has no port to probe, so it counts as down.
            if (contentarray.Length > 1)
            {
                if (contentarray.Length > 2)
                {
                    // Drops the leading "//"; the host may be a literal IP or a name, and a name
                    // that does not resolve counts as down.
                    IPAddress hostIP;
                    try
                    {
                        // With the example, removing two characters leaves "host", and the first
                        // resolved address is probed.
                        hostIP = Dns.GetHostByName(contentarray[1].Remove(0, 2)).AddressList[0];
                    }
                    catch (SocketException)
                    {
                        return false;
                    }

                    // The port is the text before the first slash of the third part, 8080 in the
                    // example.
                    int portNo = Convert.ToInt32(contentarray[2].Split("/".ToCharArray())[0]);

                    IPEndPoint ep = new IPEndPoint(hostIP, portNo);
                    // The probe gets four seconds to connect.
                    return SubscribeReconnectionHelper.Connect(ep, 4000);
                }
            }
            return false;
        }

        public static bool Connect(IPEndPoint remoteEndPoint, int timeoutMSec)
        {
            string ipaddress = Convert.ToString(remoteEndPoint.Address);
            int port = remoteEndPoint.Port;

            // Reset and cleared first so that a signal or error left by an earlier probe is not
            // read as this probe's result.
            waitob.Reset();
            asynexception = null;
            TcpClient socket = new TcpClient();

            socket.BeginConnect(ipaddress, port, new AsyncCallback(ConnectCallBack), socket);

            // A signal means the callback has finished: success if it recorded no exception. The
            // client is closed either way, since only reachability is tested.
            if (waitob.WaitOne(timeoutMSec, false))
            {
                socket.Close();
                if (asynexception == null)
                    return true;
                else
                    return false;
            }
            else
            {
                // Timed out with no callback, so the host counts as unreachable.
                socket.Close();
                return false;
            }
        }

        /// <summary>
        /// ConnectCallBack sets this event when an attempt ends, whether it succeeded or failed.
        /// </summary>
        private static ManualResetEvent waitob = new ManualResetEvent(false);
        private static void ConnectCallBack(IAsyncResult ar)
        {
            try
            {
                TcpClient socket = ar.AsyncState as TcpClient;
                // EndConnect is skipped when the client's socket is already gone, for example
                // closed by a timed-out Connect. Connected is then false, so an exception is
                // recorded.
                if (socket.Client != null)
                    socket.EndConnect(ar);
                if (socket.Connected == false)
                    asynexception = new Exception();
            }
            catch (Exception ex)
            {
                // Any failure, including the connect error that EndConnect raises, is stored for
                // Connect to read.
                asynexception = ex;
            }
            finally
            {
                // Set in finally so Connect stops waiting as soon as the attempt ends, whatever
                // the outcome.
                waitob.Set();
            }
        }

        /// <summary>
        /// Stays null after a successful connect; Connect reads it only once waitob is signalled.
        /// </summary>
        static private Exception asynexception;
    }

    /// <summary>
    /// These values are carried through ReceiverThreadParam, and the shown code never branches on
    /// them.
    /// </summary>
    public enum ReceiverProtocolType
    {
        IPC,
        TCP,
        Http
    }
}
