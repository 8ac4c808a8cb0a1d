/*
 * Classes that XmlSerializer maps onto the profile-read response, with the root element in
 * OTA.Namespace and nested classes matching nested elements. Arrays marked XmlElement become
 * repeated sibling elements with no wrapper, and XmlAttribute members become attributes. A caller
 * reads the member data from Items, then Profiles, ProfileInfo, Profile and Customer.
 */
using System.Xml;
using System.Xml.Serialization;

// OTA_ProfileReadRS (OTA 2003/05): the member profile, or the errors, that a profile read is answered with.
namespace QUASATORProviderObjects.ProfileReadRS
{
    [XmlRoot(Namespace = OTA.Namespace)]
    public class OTA_ProfileReadRS
    {
        /// <summary>
        /// Each entry of Items is a ProfilesType or an ErrorsType instance, and the element name is
        /// chosen by that runtime type. A reader must check each entry's type to tell a profile
        /// from errors.
        /// </summary>
        [XmlElement("Profiles", typeof(ProfilesType))]
        [XmlElement("Errors", typeof(ErrorsType))]
        public object[] Items { get; set; }
    }

    public class ProfilesType
    {
        [XmlElement("ProfileInfo")]
        public ProfilesTypeProfileInfo[] ProfileInfo { get; set; }
    }

    public class ProfilesTypeProfileInfo
    {
        public ProfileType Profile { get; set; }
    }

    public class ProfileType
    {
        public CustomerType Customer { get; set; }
    }

    public class CustomerType
    {
        public PersonNameType PersonName { get; set; }
        /// <summary>
        /// Several Telephone elements sit directly under Customer. A null array writes none of
        /// them.
        /// </summary>
        [XmlElement("Telephone")]
        public CustomerTypeTelephone[] Telephone { get; set; }
        [XmlElement("Email")]
        public string[] Email { get; set; }
        [XmlElement("Address")]
        public CustomerTypeAddress[] Address { get; set; }
        [XmlElement("CustLoyalty")]
        public CustomerTypeCustLoyalty[] CustLoyalty { get; set; }
        public TPA_ExtensionsType TPA_Extensions { get; set; }
    }

    public class PersonNameType
    {
        [XmlElement("GivenName")]
        public string[] GivenName { get; set; }
        [XmlElement("MiddleName")]
        public string[] MiddleName { get; set; }
        public string Surname { get; set; }
    }

    public class CustomerTypeTelephone
    {
        [XmlAttribute]
        public string PhoneLocationType { get; set; }
        [XmlAttribute]
        public string PhoneNumber { get; set; }
    }

    public class CustomerTypeAddress
    {
        [XmlElement("AddressLine")]
        public string[] AddressLine { get; set; }
        public string CityName { get; set; }
        public string PostalCode { get; set; }
        public StateProvType StateProv { get; set; }
        public CountryNameType CountryName { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
    }

    public class StateProvType
    {
        [XmlAttribute]
        public string StateCode { get; set; }
    }

    public class CountryNameType
    {
        [XmlAttribute]
        public string Code { get; set; }
    }

    public class CustomerTypeCustLoyalty
    {
        [XmlAttribute]
        public string MembershipID { get; set; }
        [XmlAttribute]
        public string LoyalLevel { get; set; }
    }

    public class TPA_ExtensionsType
    {
        /// <summary>
        /// Child elements of TPA_Extensions are kept as raw XmlElement nodes for the caller to
        /// inspect.
        /// </summary>
        [XmlAnyElement]
        public XmlElement[] Any { get; set; }
    }

    public class ErrorsType
    {
        [XmlElement("Error")]
        public ErrorType[] Error { get; set; }
    }

    public class ErrorType
    {
        [XmlAttribute]
        public string Code { get; set; }
        [XmlAttribute]
        public string ShortText { get; set; }
    }
}
