/*
 * A WCF client for the IEvent contract. The constructors pass configuration names, addresses or a
 * binding straight to ClientBase, and OnEvent forwards each AlertData to the channel that
 * ClientBase creates.
 */
using System.ServiceModel;
using Contacts;
namespace PublisherFaultResilenceHelper
{
    public class PublisherProxy : ClientBase<IEvent>, Contacts.IEvent
    {
        public PublisherProxy()
        {}
        public PublisherProxy(string endpointConfigurationName) : base(endpointConfigurationName)
        {}
        public PublisherProxy(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress)
        {}
        public PublisherProxy(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress)
        {}
        /// <summary>
        /// The reconnection helper uses this constructor and builds the binding in code from the
        /// address scheme, so it needs no configuration entry.
        /// </summary>
        public PublisherProxy(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {}
        public void OnEvent(AlertData e)
        {
            base.Channel.OnEvent(e);
        }
    }
}
