using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Maritz.MMS.Entities.Billing;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.PointsBank;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Xunit;
using static QUASATOR.Tests.Host;

namespace QUASATOR.Tests
{
    [Collection("provider")]
    public class PointsBankTests
    {
        static readonly XNamespace Ota = "http://www.opentravel.org/OTA/2003/05";

        /// <summary>
        /// Tests pass a null password where only the basic profile is read: PointBalance is
        /// expected to succeed without it, while AccountInfo and RedeemPoints expect a participant
        /// error when it is missing.
        /// </summary>
        static ParticipantIdentity Member(string accountIdentifier, string accountPassword)
        {
            return new ParticipantIdentity { accountIdentifier = accountIdentifier, accountPassword = accountPassword };
        }

        /// <summary>An order line; components as "NAME=value".</summary>
        static RedemptionItem Item(string line, string quantity, string description, params string[] components)
        {
            return new RedemptionItem
            {
                itemInformation = new ItemInformation { orderItemLineNumber = line, quantity = quantity },
                catalogInformation = new CatalogInformation { catalogItemDescription = description },
                pricingInformation = new PricingInformation
                {
                    billableComponents = new Collection<BillableComponent>(components
                        .Select(c => new BillableComponent { componentName = c.Split('=')[0], componentValue = c.Split('=')[1] }).ToList())
                }
            };
        }

        static RedeemPointsSearchOptions Redemption(ParticipantIdentity member, decimal points, params RedemptionItem[] items)
        {
            return new RedeemPointsSearchOptions
            {
                participantIdentity = member,
                redemptionDetails = new RedemptionDetails
                {
                    orderInformation = new OrderInformation { currentOrderId = "ORD-1", orderTotalAmount = "25.00" },
                    redemptionInformation = new RedemptionInformation
                    {
                        pointAmount = points,
                        redeemParms = new Collection<AccountParm> { new AccountParm { parmName = "conversionRate", parmValue = "100" } }
                    },
                    items = new Collection<RedemptionItem>(items)
                }
            };
        }

        /// <summary>
        /// Asserts success before returning, so a failing balance read stops the calling test at
        /// this point.
        /// </summary>
        static string PointBalanceOf(ParticipantIdentity member)
        {
            PointBalanceSearchResult result = Call((bank, data) => bank.PointBalance(data), member);
            AssertStatus(ErrorFields.SUCCESS, result.status);
            return result.participant.pointBalance.pointBalance;
        }

        /// <summary>The SOAP envelope that the service logged as sent to the provider.</summary>
        static XElement LoggedRequest(string log)
        {
            return XElement.Parse(Regex.Match(log, "<Envelope.*?</Envelope>", RegexOptions.Singleline).Value);
        }

        [Fact]
        public void OperationsTheProviderDoesNotServe_AnswerNotImplemented()
        {
            // Nine operations, each called with null method data and expected to answer
            // NOT_IMPLEMENTED whatever it is given.
            var operations = new Func<IPointsBankImpl, ImplementationDataObject, SearchResult>[]
            {
                (bank, data) => bank.CancelPoints(data), (bank, data) => bank.IssuePoints(data), (bank, data) => bank.ReturnPoints(data),
                (bank, data) => bank.ReversePoints(data), (bank, data) => bank.TransactionHistory(data), (bank, data) => bank.HoldPoints(data),
                (bank, data) => bank.ServiceStatusCheck(data), (bank, data) => bank.AccountBalances(data),
                (bank, data) => bank.TransactionHistoryExtended(data)
            };
            foreach (var operation in operations)
                AssertStatus(ErrorFields.NOT_IMPLEMENTED, Call(operation, null).status);
        }

        [Fact]
        public void FailureInsideAnOperation_IsProcessFailureWithTheCallFilledIn()
        {
            // Null method data is expected to fail inside PointBalance, with the placeholders in
            // PROCESS_FAILURE filled in as QUASATOR, 1001 and ProcessingError.
            AssertStatus(ErrorFields.PROCESS_FAILURE, Call((bank, data) => bank.PointBalance(data), null).status,
                "Call to QUASATOR failed with error 1001: ProcessingError");
        }

        [Fact]
        public void PointBalance_IsTheMembersBalance()
        {
            Assert.Equal("25000", PointBalanceOf(Member("100200300", null)));
        }

        [Fact]
        public void AccountInfo_IsTheMembersProfile()
        {
            AccountInfoSearchResult result = Call((bank, data) => bank.AccountInfo(data), Member("400500600", "8765"), "Surname=Hopper");

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("400500600", result.participant.participantIdentity.accountIdentifier);
            AccountParm productSegment = Assert.Single(result.participant.participantIdentity.accountParms);
            Assert.Equal(new[] { "ProductSegment", "Silver" }, new[] { productSegment.parmName, productSegment.parmValue });
            Assert.Equal("1200", result.participant.pointBalance.pointBalance);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal(new[] { "Grace", "Brewster", "Hopper" }, new[] { contact.contactName.firstName, contact.contactName.middleName, contact.contactName.lastName });
            Address address = Assert.Single(contact.addresses);
            Assert.Equal(new[] { "200 Bay Street", "Suite 1500", "North Tower", "Toronto", "M5J 2J2", "ON", "CA", "Business" },
                new[] { address.addressLine1, address.addressLine2, address.addressLine3, address.city, address.postalCode, address.stateProvince, address.countryCode, address.addressType });
            ContactNumber phone = Assert.Single(contact.contactNumbers);
            Assert.Equal("416-555-0199", phone.phoneNumber);
            Assert.Equal(PhoneType.Work, phone.phoneType);
            Assert.Equal("g.hopper@example.org", contact.emailAddress);

            // A surname outside Latin-1 reaches the provider as it was given
            AssertStatus(ErrorFields.SUCCESS, Call((bank, data) => bank.AccountInfo(data), Member("500600700", "1357"), "Surname=Łukasiewicz").status);
        }

        [Fact]
        public void Demographics_IsTheMembersContactInformation()
        {
            // Demographics is called without a Surname attribute, unlike AccountInfo.
            DemographicsSearchResult result = Call((bank, data) => bank.Demographics(data), Member("100200300", "4321"));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("25000", result.participant.pointBalance.pointBalance);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal(new[] { "Ada", "Byron", "King" }, new[] { contact.contactName.firstName, contact.contactName.middleName, contact.contactName.lastName });
            Assert.Equal("ada.king@example.com", contact.emailAddress);
            Address address = Assert.Single(contact.addresses);
            Assert.Equal(new[] { "12 Elm Street", "Apartment 4", null, "St. Louis", "63101", "MO", "US", "Residential" },
                new[] { address.addressLine1, address.addressLine2, address.addressLine3, address.city, address.postalCode, address.stateProvince, address.countryCode, address.addressType });
            ContactNumber phone = Assert.Single(contact.contactNumbers);
            Assert.Equal("314-555-0101", phone.phoneNumber);
            Assert.Equal(PhoneType.Home, phone.phoneType);
        }

        [Fact]
        public void ProviderErrorCodes_MapToTheirStatuses()
        {
            // Provider error code paired with the expected status. Both 197 and the unlisted 999
            // are expected to give UNKNOWN_ERROR, and 726 gives PROCESS_FAILURE. The detailed
            // message is expected to be the provider's ShortText, not the ErrorFields text.
            var profileErrors = new[]
            {
                new[] { "187", ErrorFields.SUBSYTEM_EXCEPTION }, new[] { "197", ErrorFields.UNKNOWN_ERROR }, new[] { "448", ErrorFields.PARTICIPANT_ERROR },
                new[] { "400", ErrorFields.INVALID_REQUEST }, new[] { "320", ErrorFields.DATA_VALIDATION_ERROR }, new[] { "710", ErrorFields.PAYMENT_POINTS_ERROR },
                new[] { "E03", ErrorFields.TIMEOUT }, new[] { "726", ErrorFields.PROCESS_FAILURE }, new[] { "999", ErrorFields.UNKNOWN_ERROR }
            };
            // These codes are only checked through a redemption, whose answer is
            // OTA_PurchaseItemRS.
            var purchaseErrors = new[] { new[] { "297", ErrorFields.ORDER_LINEITEM_REQUIRED }, new[] { "321", ErrorFields.MISSING_REQUIRED_FIELD } };
            // Both placeholders take the code, so 448 gives Code="448" ShortText="provider says
            // 448".
            const string error = "<Errors><Error Code=\"{0}\" ShortText=\"provider says {0}\" /></Errors>";

            // Both URIs point at the canned provider, and it is closed only after WithSettings has
            // restored the original URIs.
            using (var provider = new AnsweringProvider())
                WithSettings(() =>
                {
                    foreach (string[] codeAndStatus in profileErrors)
                    {
                        // Concatenating the XNamespace with a string gives its URI, so the canned
                        // answer is in the OTA namespace.
                        provider.Response = "<OTA_ProfileReadRS xmlns=\"" + Ota + "\">" + string.Format(error, codeAndStatus[0]) + "</OTA_ProfileReadRS>";
                        AssertStatus(codeAndStatus[1], Call((bank, data) => bank.PointBalance(data), Member("100200300", null)).status, "provider says " + codeAndStatus[0]);
                    }
                    foreach (string[] codeAndStatus in purchaseErrors)
                    {
                        provider.Response = "<OTA_PurchaseItemRS xmlns=\"" + Ota + "\">" + string.Format(error, codeAndStatus[0]) + "</OTA_PurchaseItemRS>";
                        AssertStatus(codeAndStatus[1], Call((bank, data) => bank.RedeemPoints(data), Redemption(Member("100200300", "4321"), 10)).status,
                            "provider says " + codeAndStatus[0]);
                    }
                }, "BasicMemberProfileUri=" + AnsweringProvider.Uri, "RedeemPointsUri=" + AnsweringProvider.Uri);
        }

        [Fact]
        public void MissingAccountIdentifierOrPassword_IsParticipantError()
        {
            // An identifier of only a space is expected to count as missing, just as an empty one
            // does.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, Call((bank, data) => bank.PointBalance(data), Member(" ", "4321")).status);
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, Call((bank, data) => bank.AccountInfo(data), Member("100200300", null)).status);
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, Call((bank, data) => bank.Demographics(data), Member("", "4321")).status);
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, Call((bank, data) => bank.RedeemPoints(data), Redemption(Member("100200300", ""), 10)).status);
        }

        [Fact]
        public void ProviderNotReachedOrTooSlow_IsSubsystemExceptionOrTimeout()
        {
            // Nothing listens on port 8767, so the connection fails and a subsystem exception is
            // expected rather than a timeout.
            WithSettings(() => AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, Call((bank, data) => bank.Demographics(data), Member("100200300", "4321")).status),
                "FullMemberProfileUri=http://localhost:8767/QUASATOR/FullMemberProfile");
            // A provider that takes the connection and never answers, so that the request itself times out.
            TcpListener silentProvider = TcpListener.Create(8768);
            // A started TcpListener that never accepts still lets clients connect, so the request
            // is sent but gets no answer until TimeOut, set here to 1000, runs out.
            silentProvider.Start();
            try
            {
                WithSettings(() => AssertStatus(ErrorFields.TIMEOUT, Call((bank, data) => bank.PointBalance(data), Member("100200300", null)).status),
                    "BasicMemberProfileUri=http://localhost:8768/QUASATOR/BasicMemberProfile", "TimeOut=1000");
            }
            finally
            {
                silentProvider.Stop();
            }
        }

        [Fact]
        public void LoggedRequest_HasThePinAndPasswordBlanked()
        {
            string log;
            // The logged request is expected to keep the userid but to show the password and
            // PCRPin as empty.
            Call((bank, data) => bank.AccountInfo(data), Member("100200300", "4321"), out log);

            XElement request = LoggedRequest(log);
            Assert.Equal("", request.Descendants().Single(e => e.Name.LocalName == "password").Value);
            Assert.Equal("", request.Descendants(Ota + "PCRPin").Single().Value);
            Assert.Equal("mars", request.Descendants().Single(e => e.Name.LocalName == "userid").Value);
        }

        [Fact]
        public void Redemption_ReturnsTheCertificate_AndLowersTheBalance()
        {
            ParticipantIdentity member = Member("700800900", "2468");
            decimal before = decimal.Parse(PointBalanceOf(member));

            RedeemPointsSearchResult result = Call((bank, data) => bank.RedeemPoints(data), Redemption(member, 1500, Item("1", "1", "Headphones")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Matches("^[0-9A-F]{12}$", result.transactionInformation.transactionReferenceCode);
            Assert.Equal(before - 1500, decimal.Parse(PointBalanceOf(member)));
        }

        [Fact]
        public void Redemption_OfMoreThanTheBalance_IsPaymentPointsError()
        {
            RedeemPointsSearchResult result = Call((bank, data) => bank.RedeemPoints(data), Redemption(Member("400500600", "8765"), 1201, Item("1", "1", "Bicycle")));

            AssertStatus(ErrorFields.PAYMENT_POINTS_ERROR, result.status, "Not enough points for the redemption");
        }

        [Fact]
        public void Redemption_SendsOneLineItemPerLine_CostedFromItsComponents()
        {
            string log;
            // Two items per order line, one of each pair without billable components. The test
            // expects one LineItem per line, built from the item that has components; the items
            // without components add nothing.
            RedeemPointsSearchOptions redemption = Redemption(Member("700800900", "2468"), 10,
                Item("1", "1", "Espresso machine"),
                Item("1", "1", "Stainless steel espresso machine with milk frother, grinder and two cups", "P_DELSELL=12.50", "P_SHIPSUR=7.50"),
                Item("2", "3", "Insulated travel mug, thirty-one characters", "P_SHIPSUR=4"),
                Item("2", "1", "Second item of line two"));

            // AwardID, AwardType and CatalogID come from application attributes and are expected
            // in every line item.
            Call((bank, data) => bank.RedeemPoints(data), redemption, out log, "AwardID=AW-7", "AwardType=MERCH", "CatalogID=CAT-1");

            XElement request = LoggedRequest(log);
            Assert.Equal("", request.Descendants(Ota + "Pin").Single().Value);
            var lineItems = request.Descendants(Ota + "LineItem").Select(item => string.Join("|", item.Elements().Select(e => e.Value)));
            Assert.Equal(new[]
            {
                "Stainless steel espresso machine with milk frother, grinde|Stainless steel espresso mach|1|1|20|2000|AW-7|MERCH|CAT-1",
                "Insulated travel mug, thirty-one characters|Insulated travel mug, thirty-|3|2|4|400|AW-7|MERCH|CAT-1"
            }, lineItems);
        }

        [Fact]
        public void Redemption_WithAQuantityThatIsNotANumber_IsDataValidationError()
        {
            // A quantity of "two" is expected to be rejected as a data validation error with this
            // fixed detailed message.
            RedeemPointsSearchResult result = Call((bank, data) => bank.RedeemPoints(data), Redemption(Member("700800900", "2468"), 10, Item("1", "two", "Mug")));

            AssertStatus(ErrorFields.DATA_VALIDATION_ERROR, result.status, "ErrorDescription: Invalid Input Type Received");
        }
    }
}
