/*
 * Holder whose Proxy setter receives each newly built PublisherProxy.
 */
namespace PublisherFaultResilenceHelper
{
    public interface IProxy
    {
        PublisherProxy Proxy
        {
            set; 
            get;
        }
    }
}
