/*
 * Restores a publisher connection in the background after a fault. reconnect packs the endpoint
 * and the receiver into a ThreadParam and queues trytoconnect on the thread pool. That method
 * loops every ten seconds: isServerUp probes the address, and once the server answers,
 * reestablishconnectionwithServer builds a binding that matches the URI scheme and hands a new
 * PublisherProxy to the receiver. For tcp and http addresses the probe is a raw TCP connect.
 * Connect waits up to a timeout on a static ManualResetEvent that ConnectCallBack sets, then reads
 * the outcome from a static exception field.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.ServiceModel.Description;
using System.ServiceModel;
namespace PublisherFaultResilenceHelper
{
    public class PublisherReconnectionHelper
    {
        //ManualResetEvent will coordinate our waiting times
        private static ManualResetEvent waitob = new ManualResetEvent(false);
        //This field will be inspected for any errors
        private static Exception asynexception;

        /// <summary>
        /// This method checks whether the server is up and reestablishing the connection.
        /// </summary>
        /// <param name="serviceEndpoint">A ServiceEndpoint object is used to know the host information(like address)</param>
        /// <param name="ui">The object that receives the new publisher proxy</param>
        public static void reconnect(ServiceEndpoint serviceEndpoint, IProxy ui)
        {

            // The caller returns at once. The proxy is replaced later on a pool thread, so the
            // receiver's Proxy setter runs on that thread.
            ThreadParam threadparam = new ThreadParam();
            threadparam.Ui = ui;
            threadparam.ServiceEndpoint = serviceEndpoint;
            ThreadPool.QueueUserWorkItem(trytoconnect, threadparam);

        }

        private static void trytoconnect(object threadparam)
        {
            ServiceEndpoint endpoint = ((ThreadParam)threadparam).ServiceEndpoint;
            IProxy ui = ((ThreadParam)threadparam).Ui;
            // The loop ends only when a reconnect succeeds. Otherwise it retries every 10 seconds
            // with no limit, including for an address whose scheme the rebuild step rejects.
            while (true)
            {
                if (isServerUp(endpoint.Address.Uri.ToString()))
                {
                    if (reestablishconnectionwithServer(ui, endpoint.Address.Uri.ToString()))
                        break;
                }
                Thread.Sleep(10000);
            }
        }

        private static bool reestablishconnectionwithServer(IProxy ui, string endpoint)
        {
            string[] endpointParts = endpoint.Split(':');
            if (endpointParts[0] != null)
                if (endpointParts[0] == "net.pipe")
                {
                    // Building a ClientBase does not open the channel, so success here means only
                    // that the proxy was created; a failure turns into false and another retry.
                    try
                    {
                        EndpointAddress address = new EndpointAddress(endpoint);
                        NetNamedPipeBinding namedPipeBinding = new NetNamedPipeBinding();
                        ui.Proxy = new PublisherProxy(namedPipeBinding, address);
                    }
                    catch
                    {
                        return false;
                    }
                }
                else
                    if (endpointParts[0] == "net.tcp")
                    {
                        try
                        {
                            EndpointAddress address = new EndpointAddress(endpoint);
                            // Security is turned off, so calls succeed only if the service
                            // endpoint also uses no security.
                            NetTcpBinding tcpBinding = new NetTcpBinding(SecurityMode.None);
                            ui.Proxy = new PublisherProxy(tcpBinding, address);
                        }
                        catch
                        {
                            return false;
                        }
                    }
                    else
                        if (endpointParts[0] == "http")
                        {
                            try
                            {
                                // A duplex HTTP binding needs a local address where the service
                                // can send callbacks; ClientBaseAddress sets it below.
                                WSDualHttpBinding dualHttpBinding = new WSDualHttpBinding();
                                EndpointAddress address = new EndpointAddress(endpoint);
                                string strHostName = System.Net.Dns.GetHostName();
                                IPHostEntry ipEntry = System.Net.Dns.GetHostByName(strHostName);
                                IPAddress[] addr = ipEntry.AddressList;
                                // The callback listener takes the first address that the local
                                // host name resolves to, at fixed port 3000.
                                dualHttpBinding.ClientBaseAddress = new Uri("http://" + addr[0].ToString() + ":3000/");
                                ui.Proxy = new PublisherProxy(dualHttpBinding, address);
                            }
                            catch
                            {
                                return false;
                            }

                        }
                        else
                            return false;
            // Reached only after one of the three schemes has built a proxy; every catch and every
            // other scheme returns false before this.
            return true;
        }


        public static bool isServerUp(string endpoint)
        {
            string[] endpointParts = endpoint.Split(':');
            // Named-pipe addresses are not probed and count as up at once, so any failure shows up
            // only on the proxy's first call.
            if (endpointParts[0] != null && endpointParts[0] == "net.pipe")
            {
                return true;
            }
            else
            {
                if (endpointParts.Length > 2)
                {
                    // The host after "//" may be a literal IP or a name; a name that does not
                    // resolve counts as down.
                    IPAddress ip;
                    // Remove(0, 2) turns "//host" into "host", and the first resolved address is
                    // probed.
                    try { ip = System.Net.Dns.GetHostByName(endpointParts[1].Remove(0, 2)).AddressList[0]; }
                    catch (SocketException) { return false; }
                    // From "8000/svc" the text before '/' is taken, giving port 8000.
                    int port = Convert.ToInt32(endpointParts[2].Split('/')[0]);
                    IPEndPoint endpoints = new IPEndPoint(ip, port);
                    // The TCP probe waits at most 4000 ms.
                    return Connect(endpoints, 4000);
                }
            }
            return false;


        }

        //The following method is a wrapper to control our waiting time
        public static bool Connect(IPEndPoint remoteEndPoint, int timeoutMSec)
        {
            string host = Convert.ToString(remoteEndPoint.Address);
            int port = remoteEndPoint.Port;
            //Resetting values
            waitob.Reset();
            // The event and the error slot are static and shared, so both are cleared before each
            // attempt; otherwise a signal or error left from an earlier probe would decide this
            // one.
            asynexception = null;//Make it null
            //Will try to connect
            TcpClient client = new TcpClient();
            // BeginConnect returns at once; ConnectCallBack runs when the attempt ends, and the
            // client is its state object.
            client.BeginConnect(host, port, new AsyncCallback
            (ConnectCallBack), client);
            //Will wait here for connection to succeed or timeout occurs
            if (waitob.WaitOne(timeoutMSec, false))
            {
                // The connection is used only as a probe, so it is closed whatever the outcome.
                client.Close();
                // A null value means EndConnect completed and the socket reported itself
                // connected.
                if (asynexception == null){
                    return true;
                }
                else{
                    return false;
                }
            }
            else
            {
                //If code reaches here it means waitOne timeout is occurred
                client.Close();
                // Closing the client abandons the pending connect attempt.
                return false;
            }

        }
        //CallBack Method to complete connection process
        private static void ConnectCallBack(IAsyncResult ar)
        {
            // Whatever happens, the finally block sets waitob, so a waiting Connect wakes before
            // its timeout.
            try
            {
                TcpClient client = ar.AsyncState as TcpClient;
                // If the underlying socket is null, EndConnect is skipped, and the attempt is
                // still recorded as failed by the Connected check or by the catch.
                if (client.Client != null) client.EndConnect(ar);
                // A plain Exception marks failure when nothing was thrown but the socket did not
                // connect.
                if (!client.Connected)asynexception = new Exception();
            }
            catch (Exception ex){ asynexception = ex; }
            finally { waitob.Set(); }//Signalling
        }

    }

    /// <summary>
    /// Carries the endpoint and the receiver through the thread pool's single object argument;
    /// trytoconnect reads only ServiceEndpoint and Ui.
    /// </summary>
    class ThreadParam
    {
        private ServiceEndpoint _serviceEndpoint;
        private PublisherProxy _proxy;
        private IProxy _ui;

        public ThreadParam() { }

        /// <summary>
        /// This constructor sets the proxy but leaves Ui null.
        /// </summary>
        public ThreadParam(ServiceEndpoint serviceEndpoint, PublisherProxy proxy)
        {
            this._serviceEndpoint = serviceEndpoint;
            this._proxy = proxy;
        }

        public ServiceEndpoint ServiceEndpoint
        {
            set { this._serviceEndpoint = value; }
            get { return this._serviceEndpoint; }
        }

        public PublisherProxy Proxy
        {
            set { this._proxy = value; }
            get { return this._proxy; }
        }

        public IProxy Ui
        {
            set { this._ui = value; }
            get { return this._ui; }
        }
    }
}
