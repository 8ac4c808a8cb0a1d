/*
 * Classes XmlSerializer writes as the profile read request. ReadRequests holds either member or
 * hotel read requests, and each carries a verification block with the surname, loyalty memberships
 * and the PCRPin extension. UniqueID is present only on the member form.
 */
using System.Xml.Serialization;

// OTA_ReadRQ (OTA 2003/05): the profile read that BasicMemberProfile and FullMemberProfile take.
namespace QUASATORProviderObjects.ReadRQ
{
    [XmlRoot(Namespace = OTA.Namespace)]
    public class OTA_ReadRQ
    {
        public OTA_ReadRQReadRequests ReadRequests { get; set; }
    }

    public class OTA_ReadRQReadRequests
    {
        /// <summary>
        /// Each array entry's type picks its element name: ReadRequest for the member form,
        /// HotelReadRequest for the hotel form.
        /// </summary>
        [XmlElement("ReadRequest", typeof(OTA_ReadRQReadRequestsReadRequest))]
        [XmlElement("HotelReadRequest", typeof(OTA_ReadRQReadRequestsHotelReadRequest))]
        public object[] Items { get; set; }
    }

    public class OTA_ReadRQReadRequestsReadRequest
    {
        public UniqueID_Type UniqueID { get; set; }
        public VerificationType Verification { get; set; }
    }

    public class OTA_ReadRQReadRequestsHotelReadRequest
    {
        public VerificationType Verification { get; set; }
    }

    public class UniqueID_Type
    {
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public string ID { get; set; }
    }

    public class VerificationType
    {
        public VerificationTypePersonName PersonName { get; set; }
        /// <summary>
        /// Each membership becomes its own CustLoyalty element carrying a MembershipID attribute.
        /// </summary>
        [XmlElement("CustLoyalty")]
        public VerificationTypeCustLoyalty[] CustLoyalty { get; set; }
        public TPA_ExtensionsType TPA_Extensions { get; set; }
    }

    public class VerificationTypePersonName
    {
        public string Surname { get; set; }
    }

    public class VerificationTypeCustLoyalty
    {
        [XmlAttribute]
        public string MembershipID { get; set; }
    }

    public class TPA_ExtensionsType
    {
        /// <summary>
        /// PCRPin is written as a child element of TPA_Extensions. A null value writes no element.
        /// </summary>
        public string PCRPin { get; set; }
    }
}
