// Stand-in for the QUASATOR loyalty provider: a small SOAP-over-HTTP server on localhost (the Prefix setting) that answers
// the points bank's OTA 2003/05 requests at <Prefix>BasicMemberProfile, <Prefix>FullMemberProfile and <Prefix>RedeemPoints.
// It checks the authentication header against its UserId and Password settings and answers from members.xml beside it;
// redemptions lower the balances in memory only, while it runs.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace QuasatorProvider
{
    static class Program
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Ota = "http://www.opentravel.org/OTA/2003/05";
        static XElement members;

        static void Main()
        {
            members = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "members.xml"));
            var listener = new HttpListener();
            listener.Prefixes.Add(ConfigurationManager.AppSettings["Prefix"]);
            listener.Start();
            Console.WriteLine("QUASATOR provider stand-in listening on " + ConfigurationManager.AppSettings["Prefix"]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string operation = context.Request.Url.Segments.Last();
                int status = 200;
                XElement answer;
                try
                {
                    XElement envelope;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        envelope = XElement.Load(reader);
                    if (HeaderValue(envelope, "userid") != ConfigurationManager.AppSettings["UserId"]
                        || HeaderValue(envelope, "password") != ConfigurationManager.AppSettings["Password"])
                        throw new UnauthorizedAccessException("Authentication failed");
                    answer = Answer(operation, envelope.Element(Soap + "Body"));
                }
                catch (Exception e)
                {
                    status = 500;
                    answer = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message));
                }
                Console.WriteLine("{0} {1}", operation, status);
                Reply(context.Response, status, answer);
            }
        }

        static string HeaderValue(XElement envelope, string name)
        {
            return envelope.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
        }

        static XElement Answer(string operation, XElement body)
        {
            switch (operation)
            {
                case "BasicMemberProfile":
                    return ReadProfile(body.Descendants(Ota + "HotelReadRequest").Single(), false);
                case "FullMemberProfile":
                    return ReadProfile(body.Descendants(Ota + "ReadRequest").Single(), true);
                case "RedeemPoints":
                    return Redeem(body.Element(Ota + "OTA_PurchaseItemRQ"));
                default:
                    throw new ArgumentException("No operation " + operation);
            }
        }

        /// <summary>The member's profile; the full one also takes the PIN and carries the TravelProfiles extension.</summary>
        static XElement ReadProfile(XElement readRequest, bool full)
        {
            XElement verification = readRequest.Element(Ota + "Verification");
            XElement member = FindMember((string)verification.Element(Ota + "CustLoyalty").Attribute("MembershipID"));
            XElement error = MemberError(member, full ? (string)verification.Descendants(Ota + "PCRPin").FirstOrDefault() ?? "" : null,
                (string)verification.Descendants(Ota + "Surname").FirstOrDefault());
            if (error != null)
                return new XElement(Ota + "OTA_ProfileReadRS", error);

            XElement customer = member.Element(Ota + "Customer");
            var extensions = new XElement(Ota + "TPA_Extensions",
                new XElement(Ota + "MemberShip", new XAttribute("PointsBalance", (string)member.Attribute("PointsBalance"))));
            if (full)
                extensions.Add(new XElement(Ota + "TravelProfiles", new XElement(Ota + "TravelProfile", customer.Element(Ota + "Email"))));
            return new XElement(Ota + "OTA_ProfileReadRS", new XElement(Ota + "Profiles", new XElement(Ota + "ProfileInfo",
                new XElement(Ota + "Profile", new XElement(Ota + "Customer", customer.Elements(), extensions)))));
        }

        /// <summary>Takes the redemption's points off the member's balance and answers a new certificate number.</summary>
        static XElement Redeem(XElement purchase)
        {
            XElement redemption = purchase.Descendants(Ota + "LoyaltyRedemption").Single();
            XElement member = FindMember((string)redemption.Attribute("MemberNumber"));
            decimal quantity = decimal.Parse((string)redemption.Attribute("RedemptionQuantity"), CultureInfo.InvariantCulture);
            XElement error = MemberError(member, (string)purchase.Descendants(Ota + "Pin").FirstOrDefault() ?? "", null)
                ?? (purchase.Descendants(Ota + "LineItem").Any() ? null : Error("297", "The order has no line items"))
                ?? (quantity > (decimal)member.Attribute("PointsBalance") ? Error("710", "Not enough points for the redemption") : null);
            if (error != null)
                return new XElement(Ota + "OTA_PurchaseItemRS", error);

            member.SetAttributeValue("PointsBalance", (decimal)member.Attribute("PointsBalance") - quantity);
            string certificateNumber = Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            return new XElement(Ota + "OTA_PurchaseItemRS", new XElement(Ota + "PurchaseItemInfo", new XElement(Ota + "PaymentInformation",
                new XElement(Ota + "LoyaltyRedemption", new XAttribute("CertificateNumber", certificateNumber)))));
        }

        static XElement FindMember(string membershipID)
        {
            return members.Elements(Ota + "Member")
                .FirstOrDefault(m => (string)m.Descendants(Ota + "CustLoyalty").First().Attribute("MembershipID") == membershipID);
        }

        /// <summary>The Errors element for an unknown member, or a PIN or surname that is given and does not match; else null.</summary>
        static XElement MemberError(XElement member, string pin, string surname)
        {
            if (member == null)
                return Error("448", "Unable to link: no member has this MembershipID");
            if (pin != null && pin != (string)member.Attribute("Pin"))
                return Error("400", "Bad personal information: the PIN does not match");
            if (surname != null && !surname.Equals(member.Descendants(Ota + "Surname").First().Value, StringComparison.OrdinalIgnoreCase))
                return Error("400", "Bad personal information: the surname does not match");
            return null;
        }

        static XElement Error(string code, string shortText)
        {
            return new XElement(Ota + "Errors", new XElement(Ota + "Error", new XAttribute("Code", code), new XAttribute("ShortText", shortText)));
        }

        static void Reply(HttpListenerResponse response, int status, XElement body)
        {
            var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body));
            byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
            response.StatusCode = status;
            response.ContentType = "text/xml; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
