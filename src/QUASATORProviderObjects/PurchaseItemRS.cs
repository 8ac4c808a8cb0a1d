/*
 * Classes XmlSerializer reads the redemption response into. Items holds errors or purchase
 * information. The certificate number is found by following PurchaseItemInfo, PaymentInformation
 * and then Item cast to PaymentFormTypeLoyaltyRedemption.
 */
using System.Xml.Serialization;

// OTA_PurchaseItemRS (OTA 2003/05): the redemption's certificate, or the errors, that RedeemPoints is answered with.
namespace QUASATORProviderObjects.PurchaseItemRS
{
    [XmlRoot(Namespace = OTA.Namespace)]
    public class OTA_PurchaseItemRS
    {
        /// <summary>
        /// An entry's runtime type tells errors apart from a completed redemption, so callers test
        /// each entry's type.
        /// </summary>
        [XmlElement("Errors", typeof(ErrorsType))]
        [XmlElement("PurchaseItemInfo", typeof(OTA_PurchaseItemRSPurchaseItemInfo))]
        public object[] Items { get; set; }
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

    public class OTA_PurchaseItemRSPurchaseItemInfo
    {
        public PaymentDetailType PaymentInformation { get; set; }
    }

    public class PaymentDetailType
    {
        /// <summary>
        /// Only a LoyaltyRedemption element fills Item, as a PaymentFormTypeLoyaltyRedemption.
        /// </summary>
        [XmlElement("LoyaltyRedemption", typeof(PaymentFormTypeLoyaltyRedemption))]
        public object Item { get; set; }
    }

    public class PaymentFormTypeLoyaltyRedemption
    {
        [XmlAttribute]
        public string CertificateNumber { get; set; }
    }
}
