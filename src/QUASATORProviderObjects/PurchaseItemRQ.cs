/*
 * Classes XmlSerializer writes as the points redemption request. Members without attributes become
 * child elements named after the property, in declared order. Amount and the redemption quantity
 * and member number are written as attributes.
 */
using System.Xml.Serialization;

// OTA_PurchaseItemRQ (OTA 2003/05): the points redemption that RedeemPoints takes.
namespace QUASATORProviderObjects.PurchaseItemRQ
{
    [XmlRoot(Namespace = OTA.Namespace)]
    public class OTA_PurchaseItemRQ
    {
        public POS POS { get; set; }
        public TPA_ExtensionsType TPA_Extensions { get; set; }
        public PaymentDetailType PaymentInformation { get; set; }
    }

    public class TPA_ExtensionsType
    {
        public Member Member { get; set; }
        public Order Order { get; set; }
    }

    public class PaymentDetailType
    {
        public PaymentDetailTypePaymentAmount PaymentAmount { get; set; }
        /// <summary>
        /// Item is typed object, but only a PaymentFormTypeLoyaltyRedemption maps to an element.
        /// Any other type makes XmlSerializer throw InvalidOperationException.
        /// </summary>
        [XmlElement("LoyaltyRedemption", typeof(PaymentFormTypeLoyaltyRedemption))]
        public object Item { get; set; }
    }

    public class PaymentDetailTypePaymentAmount
    {
        [XmlAttribute]
        public decimal Amount { get; set; }
    }

    public class PaymentFormTypeLoyaltyRedemption
    {
        [XmlAttribute]
        public string RedemptionQuantity { get; set; }
        [XmlAttribute]
        public string MemberNumber { get; set; }
    }
}
