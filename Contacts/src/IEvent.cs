/*
 * Service contract for delivering an alert; the one-way call returns no reply.
 */
namespace Contacts
{
    using System.ServiceModel;

    [ServiceContract]
    public interface IEvent
    {
        [OperationContract(IsOneWay = true)]
        void OnEvent(AlertData e);
    }
}
