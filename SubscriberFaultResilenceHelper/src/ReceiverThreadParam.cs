/*
 * Bundles the communication object, subscriber and protocol type into one object. They travel as
 * the single state argument of ThreadPool.QueueUserWorkItem to livetest and trytoconnect, which
 * cast it back and read each property.
 */
using Contacts;

namespace SubscriberFaultResilenceHelper
{
    internal class ReceiverThreadParam
    {
        ICommunication _communicationObject;
        IEvent _subscriber;
        ReceiverProtocolType _receiverProtocolType;

        public ReceiverThreadParam()
        {
        }
        public ICommunication CommunicationObject
        {
            get
            {
                return _communicationObject;
            }
            set
            {
                _communicationObject = value;
            }
        }
        public IEvent Subscriber
        {
            get
            {
                return _subscriber;
            }
            set
            {
                _subscriber = value;
            }
        }
        /// <summary>
        /// Holds IPC, the enum's first member, when the setter is never called.
        /// </summary>
        public ReceiverProtocolType ReceiverProtocolType
        {
            get
            {
                return _receiverProtocolType;
            }
            set
            {
                _receiverProtocolType = value;
            }
        }
    }
}
