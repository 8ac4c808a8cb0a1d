// Stand-in for the MARS framework's entities (Maritz.MMS.Entities.*): plain data classes, written from the calls of
// QUASATORPointBankService, with only the members that the plug-in and its host use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Maritz.MMS.Entities.Billing;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;

namespace Maritz.MMS.Entities.Core
{
    public class ServiceStatus
    {
        public int StatusCode { get; set; }
        public Collection<string> DetailedMessage { get; set; }
        public string StatusMessage { get; set; }
        public string DisplayMessage { get; set; }
    }

    /// <summary>The calling application's attributes, by code.</summary>
    public class ApplicationData
    {
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();

        public string GetAttributeValueByCd(string attributeCd)
        {
            string value;
            return Attributes.TryGetValue(attributeCd, out value) ? value : null;
        }
    }
}

namespace Maritz.MMS.Entities.Billing
{
    public class BillableComponent
    {
        public string componentName { get; set; }
        public string componentValue { get; set; }
    }
}

namespace Maritz.MMS.Entities.Participant
{
    public class ParticipantIdentity
    {
        public string accountIdentifier { get; set; }
        public string accountPassword { get; set; }
        public Collection<AccountParm> accountParms { get; set; }
    }

    public class AccountParm
    {
        public string parmName { get; set; }
        public string parmGroupName { get; set; }
        public string parmValue { get; set; }
    }

    public class Participant
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public ParticipantPointBalance pointBalance { get; set; }
        public IndividualInformation contactInformation { get; set; }
    }

    public class ParticipantPointBalance
    {
        public string pointBalance { get; set; }
    }

    public class IndividualInformation
    {
        public ParticipantDemographics contactInformation { get; set; }
    }

    public class ParticipantDemographics
    {
        public ContactName contactName { get; set; }
        public Collection<Address> addresses { get; set; }
        public Collection<ContactNumber> contactNumbers { get; set; }
        public string emailAddress { get; set; }
    }

    public class ContactName
    {
        public string firstName { get; set; }
        public string middleName { get; set; }
        public string lastName { get; set; }
    }

    public class Address
    {
        public string addressLine1 { get; set; }
        public string addressLine2 { get; set; }
        public string addressLine3 { get; set; }
        public string city { get; set; }
        public string postalCode { get; set; }
        public string stateProvince { get; set; }
        public string countryCode { get; set; }
        public string addressType { get; set; }
    }

    public class ContactNumber
    {
        public string phoneNumber { get; set; }
        public PhoneType phoneType { get; set; }
    }

    public enum PhoneType { Home, Work }
}

namespace Maritz.MMS.Entities.PointsBank
{
    public abstract class SearchResult
    {
        public ServiceStatus status { get; set; }
    }

    public class PointBalanceSearchResult : SearchResult
    {
        public Participant.Participant participant { get; set; }
    }

    public class AccountInfoSearchResult : SearchResult
    {
        public Participant.Participant participant { get; set; }
    }

    public class DemographicsSearchResult : SearchResult
    {
        public Participant.Participant participant { get; set; }
    }

    public class RedeemPointsSearchResult : SearchResult
    {
        public TransactionInformation transactionInformation { get; set; }
    }

    public class TransactionInformation
    {
        public string transactionReferenceCode { get; set; }
    }

    public class CancelPointsSearchResult : SearchResult { }
    public class IssuePointsSearchResult : SearchResult { }
    public class ReturnPointsSearchResult : SearchResult { }
    public class ReversePointsSearchResult : SearchResult { }
    public class TransactionSearchResult : SearchResult { }
    public class HoldPointsSearchResult : SearchResult { }
    public class ServiceStausSearchResult : SearchResult { }
    public class AccountBalancesSearchResult : SearchResult { }
    public class TransactionExtendedSearchResult : SearchResult { }

    public class CancelPointsSearchOptions { }
    public class IssuePointsSearchOptions { }
    public class ReturnPointsSearchOptions { }
    public class ReversePointsSearchOptions { }
    public class TransactionSearchOptions { }
    public class HoldPointsSearchOptions { }
    public class ServiceStatusCheckSearchOptions { }
    public class TransactionExtendedSearchOptions { }

    public class RedeemPointsSearchOptions
    {
        public ParticipantIdentity participantIdentity { get; set; }
        public RedemptionDetails redemptionDetails { get; set; }
    }

    public class RedemptionDetails
    {
        public OrderInformation orderInformation { get; set; }
        public RedemptionInformation redemptionInformation { get; set; }
        public Collection<RedemptionItem> items { get; set; }
    }

    public class OrderInformation
    {
        public string currentOrderId { get; set; }
        public string orderTotalAmount { get; set; }
    }

    public class RedemptionInformation
    {
        public decimal pointAmount { get; set; }
        public Collection<AccountParm> redeemParms { get; set; }
    }

    public class RedemptionItem
    {
        public ItemInformation itemInformation { get; set; }
        public CatalogInformation catalogInformation { get; set; }
        public PricingInformation pricingInformation { get; set; }
    }

    public class ItemInformation
    {
        public string orderItemLineNumber { get; set; }
        public string quantity { get; set; }
    }

    public class CatalogInformation
    {
        public string catalogItemDescription { get; set; }
    }

    public class PricingInformation
    {
        public Collection<BillableComponent> billableComponents { get; set; }
    }
}

namespace Maritz.MMS.Entities.Performance
{
    public enum Mode { PROCESSING, SUCCESS, FAILURE }

    public class MMSEvent : Interfaces.IEvent
    {
        public MMSEvent ParentEvent { get; set; }
        public Guid EventID { get; set; }
        public Guid TransactionID { get; set; }
        public int ServiceID { get; set; }
        public string ClientName { get; set; }
        public DateTime StartDateTime { get; set; }
        public DateTime EndDateTime { get; set; }
        public Mode Mode { get; set; }
    }
}

namespace Maritz.MMS.Entities.Performance.Interfaces
{
    public interface IEvent
    {
        MMSEvent ParentEvent { get; set; }
        Guid EventID { get; set; }
        Guid TransactionID { get; set; }
        int ServiceID { get; set; }
        string ClientName { get; set; }
        DateTime StartDateTime { get; set; }
        DateTime EndDateTime { get; set; }
        Mode Mode { get; set; }
    }
}
