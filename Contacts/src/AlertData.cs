/*
 * Data contract for one alert, serialized as three strings.
 */
namespace Contacts
{
    using System.Runtime.Serialization;

    [DataContract]
    public class AlertData
    {
        private string _SeqNo;
        private string _Description;
        /// <summary>
        /// A public field marked as a data member is serialized just like the properties below.
        /// </summary>
        [DataMember]
        public string wer;
        [DataMember]
        public string SeqNo
        {
            get { return _SeqNo; }
            set { _SeqNo = value; }
        }
        [DataMember]
        public string Description
        {
            get { return _Description; }
            set { _Description = value; }
        }
    }
}
