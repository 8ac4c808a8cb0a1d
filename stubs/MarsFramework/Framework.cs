// Stand-in for the MARS framework (MarsFramework.*): a plain replacement of the host that loads the points-bank
// plug-in, written from QUASATORPointBankService's calls alone. Log entries and events are lines on standard error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.PointsBank;
using Maritz.MMS.Entities.Performance;
using Maritz.MMS.Entities.Performance.Interfaces;

namespace MarsFramework
{
    public enum Severity { Critical, Information }

    /// <summary>Statuses as "code|detailed message|status message".</summary>
    public static class ErrorFields
    {
        public const string SUCCESS = "0|The request was processed|Success";
        public const string PROCESS_FAILURE = "1001|Call to {ExternalServiceCallName} failed with error {ErrorCode}: {ErrorDescription}|Process failure";
        public const string PARTICIPANT_ERROR = "1002|The participant could not be identified|Participant error";
        public const string NOT_IMPLEMENTED = "1003|The operation is not implemented by this points bank|Not implemented";
        public const string SUBSYTEM_EXCEPTION = "1004|The points bank provider could not be reached or answered no usable response|Subsystem exception";
        public const string UNKNOWN_ERROR = "1005|The provider answered with an unknown error|Unknown error";
        public const string INVALID_REQUEST = "1006|The provider rejected the request as invalid|Invalid request";
        public const string ORDER_LINEITEM_REQUIRED = "1007|The order needs at least one line item|Order line item required";
        public const string DATA_VALIDATION_ERROR = "1008|The request data is not valid|Data validation error";
        public const string MISSING_REQUIRED_FIELD = "1009|A required field is missing|Missing required field";
        public const string PAYMENT_POINTS_ERROR = "1010|The participant does not have enough points|Payment points error";
        public const string TIMEOUT = "1011|The points bank provider did not answer in time|Timeout";
    }

    public static class EventServiceHelper
    {
        static readonly Dictionary<string, int> serviceIds = new Dictionary<string, int>();

        public static void MakeLogEntry(string title, IEvent iEvent, Exception exception, string appDomainName, Severity severity)
        {
            MakeLogEntry(title, iEvent, appDomainName, exception.ToString(), severity);
        }

        public static void MakeLogEntry(string title, IEvent iEvent, string appDomainName, object content, Severity severity)
        {
            string text = content as string ?? new JavaScriptSerializer().Serialize(content);
            Console.Error.WriteLine("LOG {0} [{1}] transaction {2}: {3}: {4}", severity, appDomainName,
                iEvent == null ? "-" : iEvent.TransactionID.ToString(), title, text);
        }

        public static void CreateEvent(MMSEvent mmsEvent)
        {
            Console.Error.WriteLine("EVENT {0} service {1} transaction {2} client {3}: {4} {5:o} - {6:o}", mmsEvent.EventID, mmsEvent.ServiceID,
                mmsEvent.TransactionID, mmsEvent.ClientName, mmsEvent.Mode, mmsEvent.StartDateTime, mmsEvent.EndDateTime);
        }

        /// <summary>Each service code gets the next id the first time it is seen.</summary>
        public static int GetServiceIdFromServiceCode(string serviceCode)
        {
            lock (serviceIds)
            {
                int id;
                if (!serviceIds.TryGetValue(serviceCode, out id))
                    serviceIds[serviceCode] = id = serviceIds.Count + 1;
                return id;
            }
        }
    }
}

namespace MarsFramework.Entities
{
    public class ImplementationDataObject
    {
        public object MethodData { get; set; }
        public ApplicationData appData { get; set; }
        public IEvent iEvent { get; set; }
    }
}

namespace MarsFramework.Interfaces
{
    public interface IPointsBankImpl
    {
        PointBalanceSearchResult PointBalance(Entities.ImplementationDataObject data);
        AccountInfoSearchResult AccountInfo(Entities.ImplementationDataObject data);
        CancelPointsSearchResult CancelPoints(Entities.ImplementationDataObject data);
        DemographicsSearchResult Demographics(Entities.ImplementationDataObject data);
        IssuePointsSearchResult IssuePoints(Entities.ImplementationDataObject data);
        RedeemPointsSearchResult RedeemPoints(Entities.ImplementationDataObject data);
        ReturnPointsSearchResult ReturnPoints(Entities.ImplementationDataObject data);
        ReversePointsSearchResult ReversePoints(Entities.ImplementationDataObject data);
        TransactionSearchResult TransactionHistory(Entities.ImplementationDataObject data);
        HoldPointsSearchResult HoldPoints(Entities.ImplementationDataObject data);
        ServiceStausSearchResult ServiceStatusCheck(Entities.ImplementationDataObject data);
        AccountBalancesSearchResult AccountBalances(Entities.ImplementationDataObject data);
        TransactionExtendedSearchResult TransactionHistoryExtended(Entities.ImplementationDataObject data);
    }
}

namespace MarsFramework.Cryptography
{
    /// <summary>AES-256-CBC with PKCS7 padding, under this stand-in's own key and IV (README: making the Password setting).</summary>
    public static class AESEncryptionDecryption
    {
        const string KeyHex = "df2ce6feb4a9bec3dd29316d7c781a3ad2edab2498ed38d5cb6deffdad9a35d0";
        const string IVHex = "2980b331396bc96aa488246a64bf826a";

        public static string DecryptStringFromBytes_Aes(byte[] cipherText)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(FromHex(KeyHex), FromHex(IVHex)))
            using (var reader = new StreamReader(new CryptoStream(new MemoryStream(cipherText), decryptor, CryptoStreamMode.Read)))
                return reader.ReadToEnd();
        }

        static byte[] FromHex(string hex)
        {
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return bytes;
        }
    }
}

namespace MarsFramework.Helpers
{
    public static class XmlHelper
    {
        /// <summary>The object serialized as its runtime type, without an XML declaration.</summary>
        public static string ObjectToXml<T>(T obj)
        {
            using (var text = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                    new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return text.ToString();
            }
        }
    }
}
