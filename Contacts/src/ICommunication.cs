/*
 * Contract for making a callback client, then subscribing and unsubscribing.
 */
namespace Contacts
{
    public interface ICommunication
    {
        void MakeClient(string EndpoindAddress, object callbackinstance);
        void Subscribe();
        void UnSubscribe(string eventOperation);
    }
}
