/*
 * Receives alert notifications pushed by a remote subscription service over a WCF duplex channel.
 * A caller builds a BroadcastReceiver with an endpoint address and a protocol, then calls Active.
 * Active creates a transport-specific helper, which builds a duplex proxy with the receiver itself
 * as the callback instance. After that, Subscribe and UnSubscribe pass an event operation name
 * through the helper to the proxy. When the service calls back with an AlertData, WCF invokes
 * OnWCFEvent, which forwards it to WcfAlert handlers. For the dual HTTP transport, DualHttpHelper
 * picks a local port for the callback listener and opens the proxy.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using System.Runtime.Serialization;

namespace ClienComponent
{
    /// <summary>
    /// Transport abstraction behind BroadcastReceiver; MakeClient must run first, because Subscribe
    /// and UnSubscribe call the proxy that MakeClient stores.
    /// </summary>
    interface ICommunication
    {
        void MakeClient(string EndpoindAddress, object callbackinstance);
        void Subscribe(string eventOperation);
        void UnSubscribe(string eventOperation);
    }

    /// <summary>
    /// Named-pipe transport; the address passed to MakeClient should use the net.pipe scheme that
    /// NetNamedPipeBinding expects.
    /// </summary>
    class IpcHelper : ICommunication
    {
        private IMySubscriptionService m_Proxy;
        public void MakeClient(string EndpoindAddress, object callbackinstance)
        {
            NetNamedPipeBinding binding = new NetNamedPipeBinding();
            EndpointAddress address = new EndpointAddress(EndpoindAddress);
            // Wrapping the callback object in an InstanceContext is what lets the service's
            // one-way OnWCFEvent calls reach that object over this channel.
            InstanceContext instanceContext = new InstanceContext(callbackinstance);
            // The proxy is stored through its IMySubscriptionService interface, so calls go to the
            // client's explicit ISubscriptionService implementations.
            m_Proxy = new ObmelorEventClient.MySubscriptionServiceClient(instanceContext, binding, address);
        }
        public void Subscribe(string eventOperation)
        {
            // If MakeClient has not run, m_Proxy is null and this throws NullReferenceException;
            // BroadcastReceiver avoids that by checking for a helper first.
            m_Proxy.Subscribe(eventOperation);
        }
        public void UnSubscribe(string eventOperation)
        {
            m_Proxy.Unsubscribe(eventOperation);

        }
    }
    class TcpHelper : ICommunication
    {
        private IMySubscriptionService m_Proxy;
        public void MakeClient(string EndpoindAddress, object callbackinstance)
        {
            // SecurityMode.None turns off transport security, so the service endpoint must also
            // use an unsecured NetTcpBinding or the channel will not match.
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress(EndpoindAddress);
            InstanceContext instanceContext = new InstanceContext(callbackinstance);
            m_Proxy = new ObmelorEventClient.MySubscriptionServiceClient(instanceContext, binding, address);
        }
        public void Subscribe(string eventOperation)
        {
            m_Proxy.Subscribe(eventOperation);
        }
        public void UnSubscribe(string eventOperation)
        {
            m_Proxy.Unsubscribe(eventOperation);

        }
    }
    class HttpHelper : ICommunication
    {
        private IMySubscriptionService m_Proxy;
        public void MakeClient(string EndpoindAddress, object callbackinstance)
        {
            // With WSDualHttpBinding the service calls back over a separate HTTP connection into
            // the client, so the client needs its own listen address, set below.
            WSDualHttpBinding binding = new WSDualHttpBinding(WSDualHttpSecurityMode.None);
            EndpointAddress address = new EndpointAddress(EndpoindAddress);
            InstanceContext instanceContext = new InstanceContext(callbackinstance);
            m_Proxy = new ObmelorEventClient.MySubscriptionServiceClient(instanceContext, binding, address);
            // The cast succeeds because MySubscriptionServiceClient derives from
            // DuplexClientBase<IMySubscriptionService>; the helper sets ClientBaseAddress and then
            // opens the proxy, because a binding cannot be changed once the channel is open.
            DualHttpHelper.SetClientBaseAddress(m_Proxy as DuplexClientBase<IMySubscriptionService>);
        }
        public void Subscribe(string eventOperation)
        {
            m_Proxy.Subscribe(eventOperation);
        }
        public void UnSubscribe(string eventOperation)
        {
            m_Proxy.Unsubscribe(eventOperation);

        }
    }
    /// <summary>
    /// Callback contract the service uses to push alerts to the client.
    /// </summary>
    [ServiceContract]
    interface IMyEvents
    {
        /// <summary>
        /// One-way, so the service does not wait for a reply from the client's handler.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnWCFEvent(AlertData e);
    }
    /// <summary>
    /// Pairs the subscription operations with IMyEvents as callback contract; the duplex proxy is
    /// generic over this type.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IMyEvents))]
    public interface IMySubscriptionService : ISubscriptionService
    {
    }
    public delegate void WcfAlertDelegate(AlertData e);
    public delegate void MirilioAlertDelegate(AlertData e);
    /// <summary>
    /// Chooses which helper Active creates.
    /// </summary>
    public enum ReceiverProtocolType
    {
        IPC,
        TCP,
        Http
    }

    /// <summary>
    /// Client-side entry point; it is both the object callers use and the WCF callback target
    /// passed to the proxy.
    /// </summary>
    public class BroadcastReceiver : IMyEvents
    {
        /// <summary>
        /// Raised from OnWCFEvent for each alert the service pushes.
        /// </summary>
        public event WcfAlertDelegate WcfAlert;
        public event MirilioAlertDelegate MirilioAlert;
        /// <summary>
        /// Stays null until Active creates a helper; Subscribe and UnSubscribe check it and do
        /// nothing while it is null.
        /// </summary>
        private ICommunication CommunicationObject;
        private string m_EndpointAdress;
        private ReceiverProtocolType m_ReceiverProtocol;

        //Alert's endpoint address
        public string EndpointAdress
        {
            get { return m_EndpointAdress; }
            set { m_EndpointAdress = value; }
        }
        //Alert's protocol
        public ReceiverProtocolType ReceiverProtocol
        {
            get { return m_ReceiverProtocol; }
            set { m_ReceiverProtocol = value; }
        }
        /// <summary>
        /// With this constructor EndpointAdress must be set before calling Active, otherwise Active
        /// returns without creating a client.
        /// </summary>
        public BroadcastReceiver(ReceiverProtocolType protocol)
        {
            m_ReceiverProtocol = protocol;
        }
        public BroadcastReceiver(string EndpointAdress, ReceiverProtocolType protocol)
        {
            m_EndpointAdress = EndpointAdress;
            m_ReceiverProtocol = protocol;
        }
        public void Active()
        {
            if (EndpointAdress == null)
            {
                return;
            }
            if (ReceiverProtocol == ReceiverProtocolType.IPC)
            {
                CommunicationObject = new IpcHelper();
                CommunicationObject.MakeClient(EndpointAdress, this);
            }
            else if (ReceiverProtocol == ReceiverProtocolType.TCP)
            {
                CommunicationObject = new TcpHelper();
                CommunicationObject.MakeClient(EndpointAdress, this);
            }
            else if (ReceiverProtocol == ReceiverProtocolType.Http)
            {
                CommunicationObject = new HttpHelper();
                CommunicationObject.MakeClient(EndpointAdress, this);
            }
        }
        /// <summary>
        /// Before Active succeeds this is a silent no-op; afterwards, proxy errors propagate, with
        /// connection failures turned into ApplicationException by the client class.
        /// </summary>
        public void Subscribe(string EventOperation)
        {
            if (CommunicationObject != null)
            {
                CommunicationObject.Subscribe(EventOperation);
            }
        }
        public void UnSubscribe(string EventOperation)
        {
            if (CommunicationObject != null)
            {
                CommunicationObject.UnSubscribe(EventOperation);
            }
        }
        /// <summary>
        /// Called by WCF when the service invokes the callback; the null check avoids a
        /// NullReferenceException when no handler is attached.
        /// </summary>
        public void OnWCFEvent(AlertData e)
        {
            if (WcfAlert != null)
            {
                WcfAlert(e);
            }
        }
    }

}
namespace ClienComponent.ObmelorEventClient
{
    /// <summary>
    /// Duplex proxy for the subscription service; each constructor forwards to DuplexClientBase,
    /// and the helpers use the binding-and-address overload.
    /// </summary>
    public class MySubscriptionServiceClient : DuplexClientBase<IMySubscriptionService>, IMySubscriptionService, ISubscriptionService
    {
        public MySubscriptionServiceClient(InstanceContext callbackInstance)
            :
            base(callbackInstance)
        {
        }
        public MySubscriptionServiceClient(InstanceContext callbackInstance, string endpointConfigurationName)
            :
            base(callbackInstance, endpointConfigurationName)
        {
        }
        public MySubscriptionServiceClient(InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) :
            base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }
        public MySubscriptionServiceClient(InstanceContext callbackInstance, string endpointConfigurationName, EndpointAddress remoteAddress) :
            base(callbackInstance, endpointConfigurationName, remoteAddress)
        {
        }
        public MySubscriptionServiceClient(InstanceContext callbackInstance, Binding binding, EndpointAddress remoteAddress) :
            base(callbackInstance, binding, remoteAddress)
        {
        }


        /// <summary>
        /// Explicit implementation, reached through the IMySubscriptionService-typed proxy.
        /// EndpointNotFoundException derives from CommunicationException, so its catch must come
        /// first to compile. Both are rethrown as ApplicationException with the same message, and
        /// the original exception is not attached.
        /// </summary>
        void ISubscriptionService.Subscribe(string eventOperation)
        {
            try
            {
                base.Channel.Subscribe(eventOperation);
            }
            catch (System.ServiceModel.EndpointNotFoundException)
            {
                throw new ApplicationException("cenntral messaging server is off.Please start the cenntral messaging server first then try to connect");
            }
            catch (System.ServiceModel.CommunicationException)
            {
                throw new ApplicationException("cenntral messaging server is off.Please start the cenntral messaging server first then try to connect");
            }
        }

        /// <summary>
        /// Unlike Subscribe, channel exceptions here propagate unchanged.
        /// </summary>
        void ISubscriptionService.Unsubscribe(string eventOperation)
        {
            base.Channel.Unsubscribe(eventOperation);
        }
    }
}
namespace ClienComponent
{
    /// <summary>
    /// Request side of the contract; IMySubscriptionService extends it with the callback contract.
    /// </summary>
    [ServiceContract]
    public interface ISubscriptionService
    {
        [OperationContract]
        void Subscribe(string eventOperation);
        [OperationContract]
        void Unsubscribe(string eventOperation);
    }
    /// <summary>
    /// Alert payload sent by the service. The contract name is fixed as AlertData, and every
    /// property is a DataMember, so members serialize under their property names (aSeqNo, aPriority
    /// and so on), which must match the service side.
    /// </summary>
    [DataContract(Name = "AlertData")]
    public class AlertData
    {
        private string _SeqNo;
        private int _Priority;
        private int _Cat;
        private int _PnlNo;
        private double _EDate;
        private string _Class;
        private int _DeviceNo;
        private string _Description;
        private string _Name;
        private int _Arch;
        private string _AckOpr;
        private double _AckTStamp;
        private bool _RespReq;
        private string _caObjectID;
        private long _Tag;
        private bool _Pending;
        private int _Status;
        private int _FacNo;
        private long _Badge;
        private bool _HasPhoto;
        private int _HasVideo;
        private ChangeType _EventChangeType;

        /// <summary>
        /// EventChangeType defaults to New, the zero value, when the sender does not set it.
        /// </summary>
        public enum ChangeType
        {
            New,
            Update,
            Delete
        }
        [DataMember]
        public string aSeqNo
        {
            get { return _SeqNo; }
            set { _SeqNo = value; }
        }
        [DataMember]
        public int aPriority
        {
            get { return _Priority; }
            set { _Priority = value; }
        }
        [DataMember]
        public int aCat
        {
            get { return _Cat; }
            set { _Cat = value; }
        }
        [DataMember]
        public int aPnlNo
        {
            get { return _PnlNo; }
            set { _PnlNo = value; }
        }
        [DataMember]
        public double aEDate
        {
            get { return _EDate; }
            set { _EDate = value; }
        }
        [DataMember]
        public string aClass
        {
            get { return _Class; }
            set { _Class = value; }
        }
        [DataMember]
        public int aDeviceNo
        {
            get { return _DeviceNo; }
            set { _DeviceNo = value; }
        }
        [DataMember]
        public string aDescription
        {
            get { return _Description; }
            set { _Description = value; }
        }
        [DataMember]
        public string aName
        {
            get { return _Name; }
            set { _Name = value; }
        }
        [DataMember]
        public int aArch
        {
            get { return _Arch; }
            set { _Arch = value; }
        }
        [DataMember]
        public string aAckOpr
        {
            get { return _AckOpr; }
            set { _AckOpr = value; }
        }
        [DataMember]
        public double aAckTStamp
        {
            get { return _AckTStamp; }
            set { _AckTStamp = value; }
        }
        [DataMember]
        public bool aRespReq
        {
            get { return _RespReq; }
            set { _RespReq = value; }
        }
        [DataMember]
        public string acaObjectID
        {
            get { return _caObjectID; }
            set { _caObjectID = value; }
        }
        [DataMember]
        public long aTag
        {
            get { return _Tag; }
            set { _Tag = value; }
        }
        [DataMember]
        public bool aPending
        {
            get { return _Pending; }
            set { _Pending = value; }
        }
        [DataMember]
        public int aStatus
        {
            get { return _Status; }
            set { _Status = value; }
        }
        [DataMember]
        public int aFacNo
        {
            get { return _FacNo; }
            set { _FacNo = value; }
        }
        [DataMember]
        public long aBadge
        {
            get { return _Badge; }
            set { _Badge = value; }
        }
        [DataMember]
        public bool aHasPhoto
        {
            get { return _HasPhoto; }
            set { _HasPhoto = value; }
        }
        [DataMember]
        public int aHasVideo
        {
            get { return _HasVideo; }
            set { _HasVideo = value; }
        }
        [DataMember]
        public ChangeType EventChangeType
        {
            get { return _EventChangeType; }
            set { _EventChangeType = value; }
        }

    }

    /// <summary>
    /// Prepares WSDualHttpBinding proxies so the service can reach the client's callback listener.
    /// </summary>
    public static class DualHttpHelper
    {
        public static void SetClientBaseAddress<T>(DuplexClientBase<T> proxy, int port) where T : class
        {
            WSDualHttpBinding dualBinding = proxy.Endpoint.Binding as WSDualHttpBinding;
            System.Diagnostics.Debug.Assert(dualBinding != null);

            string hostName = Dns.GetHostName();
            System.Net.IPHostEntry ipHostEntry = System.Net.Dns.GetHostByName(hostName);
            IPAddress[] ipAddresses = ipHostEntry.AddressList;
            dualBinding.ClientBaseAddress =
                                new Uri("http://" + ipAddresses[0].ToString() + ":" + port.ToString() + "/");
        }
        /// <summary>
        /// The lock on the type object keeps port selection, address assignment and opening from
        /// interleaving between threads in this process. Open follows the address assignment
        /// because the binding is fixed once the proxy is open.
        /// </summary>
        public static void SetClientBaseAddress<T>(DuplexClientBase<T> proxy) where T : class
        {
            lock (typeof(DualHttpHelper))
            {
                int port = FindPort();
                SetClientBaseAddress<T>(proxy, port);
                try
                {
                    proxy.Open();
                }
                catch { }
            }
        }

        /// <summary>
        /// Binding to port 0 lets the operating system assign a free TCP port, which is read from
        /// LocalEndPoint. Disposing the socket then releases the port, so the callback listener can
        /// bind it when the proxy opens.
        /// </summary>
        internal static int FindPort()
        {
            IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, 0);
            using (Socket s = new Socket(AddressFamily.InterNetwork,
                                            SocketType.Stream,
                                            ProtocolType.Tcp))
            {
                s.Bind(endPoint);
                IPEndPoint localEP = (IPEndPoint)s.LocalEndPoint;
                return localEP.Port;
            }


        }
    }
}
