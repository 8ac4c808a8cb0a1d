/*
 * XML-serializable classes for the parts that the provider's OTA messages share: a point-of-sale
 * block whose requestor ID, Type and URL are written as attributes, a member PIN, and an order
 * carrying a reference number and its line items.
 */
using System.Xml.Serialization;

// The parts that the provider's OTA 2003/05 messages share, and QUASATOR's own extension elements.
namespace QUASATORProviderObjects
{
    static class OTA
    {
        public const string Namespace = "http://www.opentravel.org/OTA/2003/05";
    }

    public class POS
    {
        public Source Source { get; set; }
    }

    public class Source
    {
        public RequestorID RequestorID { get; set; }
    }

    public class RequestorID
    {
        [XmlAttribute]
        public string ID { get; set; }
        [XmlAttribute]
        public string Type { get; set; }
        [XmlAttribute]
        public string URL { get; set; }
    }

    public class Member
    {
        public string Pin { get; set; }
    }

    public class Order
    {
        public string OrderReferenceNumber { get; set; }
        /// <summary>
        /// Each array entry is written as a LineItem element inside a LineItems element, which is
        /// where the tests find them.
        /// </summary>
        [XmlArrayItem("LineItem")]
        public LineItem[] LineItems { get; set; }
    }

    /// <summary>
    /// XmlSerializer writes these properties as child elements in declaration order, so reordering
    /// them changes the sent XML; the redemption test reads a line back as long description, short
    /// description, quantity, line number, points cost, company cost, award ID, award type and
    /// catalog ID.
    /// </summary>
    public class LineItem
    {
        public string AwardLongDescription { get; set; }
        public string AwardShortDescription { get; set; }
        public int Quantity { get; set; }
        public string LineItemNumber { get; set; }
        public float AwardPointsCost { get; set; }
        public float CompanyCost { get; set; }
        public string AwardID { get; set; }
        public string AwardType { get; set; }
        public string CatalogID { get; set; }
    }
}
