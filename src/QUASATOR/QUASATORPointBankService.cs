/*
 * Implements the points-bank operations by calling a remote SOAP service for point balance,
 * account info, demographics and redemption, and answering every other operation with a
 * NOT_IMPLEMENTED status. Each public entry point unpacks MethodData, calls the typed overload,
 * and turns any exception that escapes into a PROCESS_FAILURE status. A typed call stores the
 * caller's event in marsEvent, validates its input, builds a request object and hands it to an
 * Invoke method. The Invoke method wraps the request in a SOAP envelope, posts it over HTTP, logs
 * masked traffic under a child providerEvent and deserializes the reply. Process methods then map
 * provider errors or profile fields onto the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Configuration;
using System.Xml.XPath;

using Maritz.MMS.Entities.Core;
using Maritz.MMS.Entities.Participant;
using Maritz.MMS.Entities.PointsBank;
using Maritz.MMS.Entities.Performance.Interfaces;
using Maritz.MMS.Entities.Performance;

using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Cryptography;
using MarsFramework.Helpers;
using Maritz.MMS.Entities.Billing;



namespace QUASATOR
{
    /// <summary>
    /// Derives from MarshalByRefObject, so a caller in another application domain works through a
    /// proxy to one shared instance rather than a copy. The fields marsEvent and providerEvent
    /// carry state for the operation in progress. Every typed operation overwrites marsEvent on
    /// entry and every remote call overwrites providerEvent, so values from one call are replaced
    /// by the next.
    /// </summary>
    [Serializable]
    public class QUASATORPointBankService : MarshalByRefObject, MarsFramework.Interfaces.IPointsBankImpl, IDisposable
    {
        #region CTOR

        public QUASATORPointBankService()
        {
            // SecurityProtocol is a static, process-wide setting. The |= keeps whatever protocols
            // are already enabled and adds TLS 1.1 and 1.2, so constructing any instance changes
            // the protocols offered by all later HTTPS connections in the application domain,
            // including the posts made in GetCYRABEXResponseFromRequest.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Address type labels chosen by the provider's Type code in both profile mappers: "1"
        /// gives Residential, "2" Business and "3" Other. Any other code leaves addressType unset.
        /// </summary>
        const string conResidential = "Residential";
        const string conBusiness = "Business";
        const string conOther = "Other";

        #endregion

        #region Variables

        JavaScriptSerializer serializer = new JavaScriptSerializer();
        /// <summary>
        /// Caller's event for the operation in progress. It is set as the first step of every typed
        /// operation and then used as the target of log entries and as the parent and client-name
        /// source for providerEvent.
        /// </summary>
        Maritz.MMS.Entities.Performance.Interfaces.IEvent marsEvent;
        /// <summary>
        /// Child event that times the outbound HTTP exchange. InitializeProviderEvent creates and
        /// records it, then UpdateProviderEvent stamps it and records it again.
        /// </summary>
        Maritz.MMS.Entities.Performance.Interfaces.IEvent providerEvent;
        /// <summary>
        /// Flips to true on the first Dispose(bool) call; only Dispose(bool) reads it.
        /// </summary>
        bool disposed = false;

        #endregion

        #region Methods (Public)

        /// <summary>
        /// Interface entry for the balance lookup. MethodData is cast with as, so data of another
        /// type arrives as null and the typed overload throws when validation reads
        /// accountIdentifier; that exception, like any other that escapes, becomes a
        /// PROCESS_FAILURE result here. Statuses the typed method sets itself, such as
        /// PARTICIPANT_ERROR or TIMEOUT, are returned untouched because no exception is involved.
        /// </summary>
        public PointBalanceSearchResult PointBalance(MarsFramework.Entities.ImplementationDataObject data)
        {
            PointBalanceSearchResult result = null;
            try
            {
                result = PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                // result is still null whenever this runs, because the assignment in the try never
                // completes when the call throws. The check therefore always builds a fresh, empty
                // result that carries only the failure status.
                if (result == null)
                    result = new PointBalanceSearchResult();

                // PopulateStatus replaces each key's text inside the detail segment of the
                // PROCESS_FAILURE message with its value. ErrorCode is the numeric first segment
                // of that same message, so the detail can repeat the code.
                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                // true makes PopulateStatus put the substituted detail text into DetailedMessage
                // as well as setting StatusCode and StatusMessage.
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                // Logged at Critical against marsEvent, which holds the caller's event if the
                // typed method got far enough to assign it.
                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }



        /// <summary>
        /// Same wrapper shape as PointBalance. The typed AccountInfo also requires accountPassword.
        /// A null or mistyped MethodData fails inside its validation, so it surfaces here as
        /// PROCESS_FAILURE rather than as PARTICIPANT_ERROR.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(MarsFramework.Entities.ImplementationDataObject data)
        {
            AccountInfoSearchResult result = null;
            try
            {
                result = AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new AccountInfoSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }



        /// <summary>
        /// The typed CancelPoints never reads its options, so even a mistyped MethodData returns
        /// NOT_IMPLEMENTED. The catch only runs if creating the status or the log entry throws.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            CancelPointsSearchResult result = null;
            try
            {
                result = CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new CancelPointsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Same wrapper shape as AccountInfo. The typed Demographics validates accountIdentifier
        /// and accountPassword before calling the provider's full-profile endpoint.
        /// </summary>
        public DemographicsSearchResult Demographics(MarsFramework.Entities.ImplementationDataObject data)
        {
            DemographicsSearchResult result = null;
            try
            {
                result = Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new DemographicsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// The typed overload answers IssuePoints with NOT_IMPLEMENTED and ignores the options, so
        /// this catch only handles failures in status creation or logging.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            IssuePointsSearchResult result = null;
            try
            {

                result = IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new IssuePointsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// The typed RedeemPoints turns a number-format exception into DATA_VALIDATION_ERROR by
        /// itself. Every other exception it rethrows, including null references from missing
        /// redemption details, is converted to PROCESS_FAILURE here.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            RedeemPointsSearchResult result = null;
            try
            {

                result = RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new RedeemPointsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Wraps the NOT_IMPLEMENTED ReturnPoints overload; the options object is never inspected.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            ReturnPointsSearchResult result = null;
            try
            {

                result = ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new ReturnPointsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Wraps the NOT_IMPLEMENTED ReversePoints overload with the same PROCESS_FAILURE fallback
        /// used by every entry point.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            ReversePointsSearchResult result = null;
            try
            {

                result = ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new ReversePointsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Wraps the NOT_IMPLEMENTED TransactionHistory overload; no provider call is made.
        /// </summary>
        public TransactionSearchResult TransactionHistory(MarsFramework.Entities.ImplementationDataObject data)
        {
            TransactionSearchResult result = null;
            try
            {

                result = TransactionHistory(data.MethodData as TransactionSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new TransactionSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Delegates to a private HoldPoints overload, which only reports NOT_IMPLEMENTED and logs
        /// the result.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(MarsFramework.Entities.ImplementationDataObject data)
        {
            HoldPointsSearchResult result = null;
            try
            {

                result = HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new HoldPointsSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Delegates to a private ServiceStatusCheck overload that reports NOT_IMPLEMENTED without
        /// contacting the provider, so the result says nothing about connectivity.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(MarsFramework.Entities.ImplementationDataObject data)
        {
            ServiceStausSearchResult result = null;
            try
            {

                result = ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new ServiceStausSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Wraps the NOT_IMPLEMENTED AccountBalances overload. A point balance is only filled in by
        /// PointBalance, AccountInfo or Demographics.
        /// </summary>
        public AccountBalancesSearchResult AccountBalances(MarsFramework.Entities.ImplementationDataObject data)
        {
            AccountBalancesSearchResult result = null;
            try
            {
                result = AccountBalances(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new AccountBalancesSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }


        /// <summary>
        /// Wraps the NOT_IMPLEMENTED TransactionHistoryExtended overload, the last of the entry
        /// points that share this catch-and-convert pattern.
        /// </summary>
        public TransactionExtendedSearchResult TransactionHistoryExtended(MarsFramework.Entities.ImplementationDataObject data)
        {
            TransactionExtendedSearchResult result = null;
            try
            {

                result = TransactionHistoryExtended(data.MethodData as TransactionExtendedSearchOptions, data.appData, data.iEvent);
                return result;
            }
            catch (Exception exp)
            {
                if (result == null)
                    result = new TransactionExtendedSearchResult();

                var error = new Dictionary<string, string>();
                error.Add("ExternalServiceCallName", "QUASATOR");
                error.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                error.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, error, true);

                EventServiceHelper.MakeLogEntry("ProcessingError", this.marsEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }
        }

        #endregion

        #region Methods (Protected)

        /// <summary>
        /// Only records that disposal happened. The instance holds nothing that this method
        /// releases, and the disposeManagedResources argument makes no difference.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        /// <summary>
        /// Runs only when Dispose() was never called, since Dispose() suppresses finalization. It
        /// takes the unmanaged-only path by passing false.
        /// </summary>
        ~QUASATORPointBankService()
        {
            this.Dispose(false);
        }

        #endregion

        #region Methods (Private)

        #region Events
        /// <summary>
        /// Builds a child event with a fresh EventID, the parent's TransactionID so parent and
        /// child can be correlated, a ServiceID looked up from serviceCode, the current local time
        /// as start, and mode PROCESSING. parentEvent must not be null because its TransactionID is
        /// read. If it is not an MMSEvent, the ParentEvent link is left null while the transaction
        /// ID is still copied. The event is not recorded here.
        /// </summary>
        private Maritz.MMS.Entities.Performance.Interfaces.IEvent InitializeEvent(string serviceCode, string clientName, Maritz.MMS.Entities.Performance.Interfaces.IEvent parentEvent)
        {
            Maritz.MMS.Entities.Performance.Interfaces.IEvent eventToReturn = null;

            try
            {
                eventToReturn = new Maritz.MMS.Entities.Performance.MMSEvent();
                eventToReturn.ParentEvent = parentEvent as Maritz.MMS.Entities.Performance.MMSEvent;
                eventToReturn.EventID = System.Guid.NewGuid();
                eventToReturn.TransactionID = parentEvent.TransactionID;
                eventToReturn.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                eventToReturn.ClientName = clientName;
                eventToReturn.StartDateTime = System.DateTime.Now;
                eventToReturn.Mode = Maritz.MMS.Entities.Performance.Mode.PROCESSING;

            }
            catch
            {
                // Rethrows the same exception with its stack trace. This and the other bare
                // catch-and-throw blocks add no handling, so failures travel on to the caller's
                // catch.
                throw;
            }

            return eventToReturn;
        }

        /// <summary>
        /// The service code is the provider name plus the operation, for example
        /// QUASATOR.BasicMemberProfile for the balance call. ClientName is read from marsEvent, so
        /// the typed operation must assign marsEvent before any Invoke method runs. The new event
        /// replaces providerEvent and is recorded once at start through CreateEvent.
        /// </summary>
        private void InitializeProviderEvent(Maritz.MMS.Entities.Performance.Interfaces.IEvent parentEvent, string operationName)
        {
            try
            {
                string serviceName = "QUASATOR";
                this.providerEvent = this.InitializeEvent(serviceName + "." + operationName, this.marsEvent.ClientName, parentEvent);
                MMSEvent mmsEvent = this.providerEvent as MMSEvent;
                EventServiceHelper.CreateEvent(mmsEvent);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Stamps EndDateTime and the final mode, then records providerEvent again. The Invoke
        /// methods call this with SUCCESS right after the HTTP exchange and with FAILURE from their
        /// catch blocks, so a reply that fails to parse is recorded first as SUCCESS and then as
        /// FAILURE.
        /// </summary>
        private void UpdateProviderEvent(Mode mode)
        {
            try
            {
                this.providerEvent.EndDateTime = System.DateTime.Now;
                this.providerEvent.Mode = mode;

                Maritz.MMS.Entities.Performance.MMSEvent mmsEvent = this.providerEvent as Maritz.MMS.Entities.Performance.MMSEvent;
                EventServiceHelper.CreateEvent(mmsEvent);
            }
            catch
            {
                throw;
            }
        }

        #endregion

        #region PointBalance

        /// <summary>
        /// Order matters here. marsEvent is set first because validation logging and the provider
        /// event read it. The result is created before validation so that a failed check has a
        /// result to carry its status. A null participantIdentity throws inside validation and
        /// reaches the public wrapper.
        /// </summary>
        private PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            PointBalanceSearchResult pointBalanceResponse = null;
            try
            {
                this.marsEvent = iEvent;
                pointBalanceResponse = this.InitializePointBalanceResponse(participantIdentity);
                QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorPointBalanceRequest;
                ServiceStatus requestValidationStatus = this.ValidatePointBalanceRequest(participantIdentity);
                // Status codes are compared numerically against the first segment of the SUCCESS
                // message. Any other code means the request is never built.
                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    quasaTorPointBalanceRequest = this.BuildPointBalanceRequest(participantIdentity, appData);
                    // The reply is passed by ref, but only its members are filled. The caller's
                    // participantIdentity, placed by InitializePointBalanceResponse, therefore
                    // stays on the result, unlike AccountInfo and Demographics, which replace the
                    // whole result.
                    this.ProcessPointBalanceResponse(quasaTorPointBalanceRequest, ref pointBalanceResponse);
                }
                else
                {
                    pointBalanceResponse.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }

            return pointBalanceResponse;
        }

        /// <summary>
        /// Turns the provider reply into the balance result. When the call status is not SUCCESS it
        /// is copied through. Otherwise provider errors win over profile data. Without errors, the
        /// balance is read from the PointsBalance attribute of a MemberShip extension element and
        /// the status becomes SUCCESS.
        /// </summary>
        private void ProcessPointBalanceResponse(QUASATORProviderObjects.ReadRQ.OTA_ReadRQ cyrabexRequest, ref PointBalanceSearchResult pointBalanceResponse)
        {
            ServiceStatus getPointsBalanceStatus;
            // Returns null with a non-success status when the transport, parsing or
            // deserialization failed; the status tells which.
            var pointBalanceRawResponse = InvokeCYRABEXForPointBalance(cyrabexRequest, out getPointsBalanceStatus);

            if (getPointsBalanceStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
            {
                // Created before errors are inspected, so on this branch the participant carries a
                // pointBalance object even when the provider reported an error.
                pointBalanceResponse.participant.pointBalance = new ParticipantPointBalance();

                QUASATORProviderObjects.ProfileReadRS.ProfilesType profileInfo = null;
                QUASATORProviderObjects.ProfileReadRS.ErrorsType getPointsBalanceFailedResponse = null;

                if (pointBalanceRawResponse != null)
                {
                    if (pointBalanceRawResponse.Items != null)
                    {
                        // Items can mix profile and error objects. Matching is on the exact
                        // runtime type, and if several items share a type the last one is kept.
                        foreach (var item in pointBalanceRawResponse.Items)
                        {
                            if (item.GetType() == typeof(QUASATORProviderObjects.ProfileReadRS.ProfilesType))
                                profileInfo = item as QUASATORProviderObjects.ProfileReadRS.ProfilesType;
                            else if (item.GetType() == typeof(QUASATORProviderObjects.ProfileReadRS.ErrorsType))
                                getPointsBalanceFailedResponse = item as QUASATORProviderObjects.ProfileReadRS.ErrorsType;
                        }
                    }

                    //Populate Details normally should be used to give additional functional error details (i.e. insufficient balance, award not found, limit per-time per-participant exceeded, etc.)

                    if (getPointsBalanceFailedResponse != null && getPointsBalanceFailedResponse.Error != null && getPointsBalanceFailedResponse.Error.Length > 0)
                    {
                        // A non-empty error list takes precedence over any profile returned
                        // alongside it; the first error decides the status.
                        pointBalanceResponse.status = GetMarsStatusFromCYRABEXResponse(getPointsBalanceFailedResponse.Error);
                    }
                    else
                    {
                        // With no errors, the reply must hold a profile whose first ProfileInfo
                        // has Customer and TPA_Extensions. A missing link throws a
                        // NullReferenceException, which the public wrapper reports as
                        // PROCESS_FAILURE.
                        XmlElement[] profilesAny = profileInfo.ProfileInfo[0].Profile.Customer.TPA_Extensions.Any;
                        XmlElement pointsBalanceNode = null;


                        if (profilesAny != null && profilesAny.Length > 0)
                        {

                            foreach (XmlElement tpaextension in profilesAny)
                            {
                                // Name is the qualified name, so any element whose prefix or local
                                // name contains MemberShip matches, for example a hypothetical
                                // ns1:MemberShipInfo. With several matches the last one is used.
                                if (tpaextension.Name.Contains("MemberShip"))
                                {
                                    pointsBalanceNode = tpaextension;
                                }
                            }
                        }


                        if (pointsBalanceNode != null && pointsBalanceNode.Attributes != null && pointsBalanceNode.Attributes.Count > 0
                            && pointsBalanceNode.HasAttribute("PointsBalance"))
                        {
                            // The attribute text is copied as is, without numeric parsing, so a
                            // value such as 1500 is passed on as the string 1500. When the
                            // attribute is absent the balance stays unset.
                            pointBalanceResponse.participant.pointBalance.pointBalance =
                                pointsBalanceNode.GetAttribute("PointsBalance");
                        }

                        // SUCCESS is reported even when no MemberShip element or PointsBalance
                        // attribute was found.
                        pointBalanceResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);

                    }
                }
            }
            else
            {
                // Passes the transport status through unchanged, for example TIMEOUT when the HTTP
                // request timed out.
                pointBalanceResponse.status = getPointsBalanceStatus;
            }
        }

        /// <summary>
        /// Maps a provider error list to a status. The runtime element type of the array picks
        /// which generated ErrorType applies, null entries are dropped, and only the first
        /// remaining error's Code and ShortText are used. Each code group gets its status with
        /// populateDetailedMessage false, so DetailedMessage holds just the provider's ShortText.
        /// Example: a first error with Code 710 gives PAYMENT_POINTS_ERROR and DetailedMessage
        /// [ShortText], while an unlisted code gives UNKNOWN_ERROR.
        /// </summary>
        private ServiceStatus GetMarsStatusFromCYRABEXResponse(object[] providerErrors)
        {
            ServiceStatus serviceStatus = null;
            QUASATORProviderObjects.ProfileReadRS.ErrorType[] GetPointsBalanceError = null;
            QUASATORProviderObjects.PurchaseItemRS.ErrorType[] RedeemPointsError = null;

            // Error arrays from profile reads and from purchases have different generated element
            // types, so the array's own type, not each element's type, selects the cast.
            if (providerErrors.GetType().GetElementType() == typeof(QUASATORProviderObjects.ProfileReadRS.ErrorType))
            {
                GetPointsBalanceError = providerErrors.Where(x => x != null).Select(x => (QUASATORProviderObjects.ProfileReadRS.ErrorType)x).ToArray();
            }
            else if (providerErrors.GetType().GetElementType() == typeof(QUASATORProviderObjects.PurchaseItemRS.ErrorType))
            {
                RedeemPointsError = providerErrors.Where(x => x != null).Select(x => (QUASATORProviderObjects.PurchaseItemRS.ErrorType)x).ToArray();
            }

            try
            {
                // The profile-read list is used when it has entries. Otherwise the purchase list
                // must have been filled, because its first element is read.
                string code = GetPointsBalanceError != null && GetPointsBalanceError.Length > 0
                    ? GetPointsBalanceError[0].Code : RedeemPointsError[0].Code;

                string shortText = GetPointsBalanceError != null && GetPointsBalanceError.Length > 0
                    ? GetPointsBalanceError[0].ShortText : RedeemPointsError[0].ShortText;

                // Codes are compared as exact strings, so letter codes are case-sensitive. Several
                // provider codes share one status.
                switch (code)
                {
                    case "187": //Can't update email
                        serviceStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "197": //Can't update email
                        serviceStatus = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "237": //personal information incomplete
                    case "367": //personal information incomplete
                    case "407": //account is not in good standings
                    case "A64": //account is not in good standings
                    case "A90": //account is not in good standings
                    case "448": //Unable to link
                        serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "400": //bad personal information
                    case "D74": //bad award Id, obs. or address, etc
                        serviceStatus = PopulateStatus(ErrorFields.INVALID_REQUEST, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "297": //tx without order lines
                        serviceStatus = PopulateStatus(ErrorFields.ORDER_LINEITEM_REQUIRED, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "320": //required field missing
                    case "450": //required field missing
                    case "536": //missing fields in tx
                        serviceStatus = PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "321": //required field missing in line items
                        serviceStatus = PopulateStatus(ErrorFields.MISSING_REQUIRED_FIELD, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "710": //not enough points
                    case "A57": //not enough points
                        serviceStatus = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "E03": //timeout
                        serviceStatus = PopulateStatus(ErrorFields.TIMEOUT, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    case "726": //insufficient inventory
                        serviceStatus = PopulateStatus(ErrorFields.PROCESS_FAILURE, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                    // Any code not listed above, including a null code, is reported as
                    // UNKNOWN_ERROR with the provider's text attached.
                    default:
                        serviceStatus = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        serviceStatus.DetailedMessage.Add(shortText);
                        break;
                };
            }
            catch (Exception)
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// Returns the object's ToString text, or an empty string for null, so callers never get
        /// null back.
        /// </summary>
        private string ConvertObjectToString(object obj)
        {
            if (obj != null)
                return obj.ToString();
            return String.Empty;
        }

        /// <summary>
        /// Runs one balance lookup end to end. It opens the provider event, wraps the request in a
        /// SOAP envelope, logs a masked copy, posts it, parses and deserializes the
        /// OTA_ProfileReadRS body, and logs the reply. The catch blocks convert exceptions into the
        /// out status instead of rethrowing, so that status ends as SUCCESS, TIMEOUT or
        /// SUBSYTEM_EXCEPTION. The return value is null when no body could be deserialized.
        /// </summary>
        private QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS InvokeCYRABEXForPointBalance(QUASATORProviderObjects.ReadRQ.OTA_ReadRQ pointBalanceRequest, out ServiceStatus serviceCallStatus)
        {
            string soapResponse = string.Empty;
            QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS cyrabexResponse = null;
            serviceCallStatus = new ServiceStatus();
            
            string uri = string.Empty;

            // A missing BasicMemberProfileUri leaves the URI empty. HttpWebRequest.Create then
            // throws, and the general catch reports SUBSYTEM_EXCEPTION.
            if (ConfigurationManager.AppSettings["BasicMemberProfileUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["BasicMemberProfileUri"];
            }
            try
            {
                // The provider event is opened before the envelope is built, so the catch blocks
                // below have this call's providerEvent to mark as FAILURE, even when building the
                // envelope throws.
                this.InitializeProviderEvent(this.marsEvent, "BasicMemberProfile");

                string cyrabexRequest = CreateSOAPEnvelope(pointBalanceRequest);

                // Only the masked envelope reaches the log; the SensitiveInfo setting decides
                // which elements are blanked.
                EventServiceHelper.MakeLogEntry("Sending PointBalanceRequest to QUASATOR", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    MaskSensitiveInfo(cyrabexRequest), Severity.Information);

                // Start time is reset here so the event measures only the HTTP round trip, not the
                // event creation and envelope building before it.
                this.providerEvent.StartDateTime = System.DateTime.Now;
                soapResponse = GetCYRABEXResponseFromRequest(pointBalanceRequest, uri, cyrabexRequest);
                // Recorded as SUCCESS as soon as a reply arrives, before the reply is parsed.
                this.UpdateProviderEvent(Mode.SUCCESS);

                // ParseResponse returns the OTA_ProfileReadRS element inside the SOAP body, or
                // null when the envelope, the body or that element is missing.
                var filteredResponse = ParseResponse(soapResponse, "PointBalance");

                if (filteredResponse != null)
                {
                    var responseSerializer = new XmlSerializer(typeof(QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS));
                    // CreateReader feeds the element straight to XmlSerializer. A reply whose
                    // element does not match the generated type throws InvalidOperationException,
                    // which ends as SUBSYTEM_EXCEPTION.
                    cyrabexResponse = (QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS)responseSerializer.Deserialize(filteredResponse.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }

                // The reply is logged after deserialization through GetLoggingContentFromResponse,
                // not through MaskSensitiveInfo.
                string loggingContent = GetLoggingContentFromResponse(soapResponse);

                EventServiceHelper.MakeLogEntry("Received PointBalanceResponse from QUASATOR", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    loggingContent, Severity.Information);

                // The out status still has code 0 only if nothing above replaced it, so it is
                // promoted to SUCCESS. The SUBSYTEM_EXCEPTION status set when the body was missing
                // is kept as long as its code is not 0.
                if (serviceCallStatus != null && serviceCallStatus.StatusCode == 0)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }

            }
            catch (WebException webex)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                // HttpWebRequest raises WebException for timeouts and also for HTTP error statuses
                // and connection failures. Only Status Timeout becomes TIMEOUT; the rest become
                // SUBSYTEM_EXCEPTION.
                if (webex != null && webex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, webex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception exp)
            {
                // Any other failure, such as malformed XML, a missing configuration key or a
                // deserialization mismatch, is recorded as FAILURE and reported as
                // SUBSYTEM_EXCEPTION.
                this.UpdateProviderEvent(Mode.FAILURE);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            return cyrabexResponse;
        }

        /// <summary>
        /// Loads the raw SOAP reply and returns the payload element for the given service type:
        /// OTA_ProfileReadRS for the three profile reads and OTA_PurchaseItemRS for RedeemPoints.
        /// It returns null when the Envelope, Body or payload element is missing, or when the
        /// service type is not one of those four. Malformed XML throws XmlException instead.
        /// </summary>
        private XElement ParseResponse(string soapResponse, string serviceType)
        {
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTD processing is prohibited and no resolver is set. A reply containing a DOCTYPE
            // therefore throws instead of being expanded, and no external resource is fetched
            // while reading.
            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
            readerSettings.XmlResolver = null;
            // Whitespace-only text nodes are dropped while loading.
            readerSettings.IgnoreWhitespace = true;

            XDocument response;
            using (XmlReader responseReader = XmlReader.Create(new StringReader(soapResponse), readerSettings))
            {
                response = XDocument.Load(responseReader, LoadOptions.None);
            }
            // Elements are matched by namespace as well as by name. The Envelope and Body must be
            // in the SOAP 1.1 envelope namespace and the payload in the namespace bound to defNS;
            // the same local names in any other namespace are not found.
            XNamespace soapns = "http://schemas.xmlsoap.org/soap/envelope/";
            XNamespace defNS = "http://www.opentravel.org/OTA/2003/05";

            XElement filteredResponse = null;

            if (response != null)
            {
                // String comparison is exact and case-sensitive, so the names passed by the Invoke
                // methods must match these literals.
                if (serviceType == "AccountInfo" || serviceType == "Demographics" || serviceType == "PointBalance")
                {
                    if (response.Element(soapns + "Envelope") != null && response.Element(soapns + "Envelope").Element(soapns + "Body") != null)
                    {
                        filteredResponse = response.Element(soapns + "Envelope").Element(soapns + "Body").Element(defNS + "OTA_ProfileReadRS");
                    }
                }
                else if (serviceType == "RedeemPoints")
                {
                    if (response.Element(soapns + "Envelope") != null && response.Element(soapns + "Envelope").Element(soapns + "Body") != null)
                    {
                        filteredResponse = response.Element(soapns + "Envelope").Element(soapns + "Body").Element(defNS + "OTA_PurchaseItemRS");
                    }
                }
            }
            return filteredResponse;
        }

        /// <summary>
        /// creates the SOAP body based on CYRABEX standards.
        /// </summary>
        /// <param name="request"></param>
        /// <returns>SOAP body</returns>
        private string CreateSOAPEnvelope(object request)
        {
            // Credentials come from the UserId and Password settings on every call. If either key
            // is missing, ToString throws before any request is sent, and the calling Invoke
            // method reports that as SUBSYTEM_EXCEPTION.
            QUASATOR.Helpers.authentication soapheader = new QUASATOR.Helpers.authentication();

            soapheader.userid = ConfigurationManager.AppSettings["UserId"].ToString();
            // The Password setting holds base64 text of encrypted bytes, which is decoded and
            // decrypted with the AES helper before being placed in the header. Text that is not
            // valid base64 throws FormatException here.
            soapheader.password = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.AppSettings["Password"].ToString()));

            return BuildSOAPEnvelope(request, soapheader);
        }

        /// <summary>
        /// Posts the SOAP text synchronously to uri and returns the whole response body as a
        /// string. Exceptions, including WebException for timeouts and HTTP error statuses, go to
        /// the calling Invoke method.
        /// </summary>
        private string GetCYRABEXResponseFromRequest(object cyrabexRequest, string uri, string requestBody)
        {
            HttpWebRequest request = null;
            string sResponse = string.Empty;

            int timeout = 0;

            if (ConfigurationManager.AppSettings["TimeOut"] != null)
            {
                // TimeOut is in milliseconds, as HttpWebRequest.Timeout expects. A value that is
                // not an integer throws FormatException, which ends as SUBSYTEM_EXCEPTION.
                timeout = Convert.ToInt32(ConfigurationManager.AppSettings["TimeOut"]);
            }
            try
            {

                request = (HttpWebRequest)HttpWebRequest.Create(uri);

                var bytes = Encoding.UTF8.GetBytes(requestBody);
                request.Method = "POST";
                request.ContentType = "text/xml;charset=\"utf-8\"";
                request.Accept = "text/xml";
                // ServicePoint is shared by all requests to the same host, so turning off Expect
                // 100-continue here affects them too. The body is sent at once instead of waiting
                // for a 100 Continue reply.
                request.ServicePoint.Expect100Continue = false;
                // ContentLength is the UTF-8 byte count, not the character count; for example, a
                // body containing the character é counts two bytes for it.
                request.ContentLength = bytes.Length;
                request.Timeout = timeout;

                using (Stream postStream = request.GetRequestStream())
                {
                    postStream.Write(bytes, 0, bytes.Length);
                }

                // GetResponse throws WebException for non-success HTTP statuses, so only
                // successful replies reach the reader. StreamReader decodes as UTF-8 unless a byte
                // order mark says otherwise.
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    //Get response stream into StreamReader
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        sResponse = reader.ReadToEnd();
                }

            }
            catch (Exception)
            {
                throw;
            }

            return sResponse;

        }


        /// <summary>
        /// Builds the SOAP string including XML
        /// </summary>
        /// <returns>Fully complete SOAP envelope with XML message wrapped inside and the SOAP header/authentication structure</returns>
        private string BuildSOAPEnvelope(object request, QUASATOR.Helpers.authentication soapHeader)
        {
            // Builds the envelope by string concatenation. Envelope, Header and Body have no
            // prefix and take the default SOAP envelope namespace declared on the root, which is
            // the namespace ParseResponse expects in replies. The header carries the serialized
            // authentication object and the body the serialized request, each followed by a
            // newline.
            StringBuilder soapEnvelope = new StringBuilder();

            try
            {

                soapEnvelope.Append("<Envelope xmlns=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n");
                soapEnvelope.Append("<Header>\n");
                soapEnvelope.Append(XmlHelper.ObjectToXml<QUASATOR.Helpers.authentication>(soapHeader) + "\n");

                soapEnvelope.Append("</Header>\n");

                soapEnvelope.Append("<Body>\n");
                soapEnvelope.Append(XmlHelper.ObjectToXml<object>(request) + "\n");
                soapEnvelope.Append("</Body>\n");

                soapEnvelope.Append("</Envelope>");

            }
            catch (Exception)
            {
                throw;
            }


            return soapEnvelope.ToString();
        }

        /// <summary>
        /// Builds an OTA_ReadRQ with one hotel read request. Its verification carries a single
        /// CustLoyalty entry with the account identifier and, when the application data has one,
        /// the surname.
        /// </summary>
        private QUASATORProviderObjects.ReadRQ.OTA_ReadRQ BuildPointBalanceRequest(ParticipantIdentity participantIdentity, ApplicationData applicationData)
        {
            QUASATORProviderObjects.ReadRQ.OTA_ReadRQ cyrabexPointBalanceRequest = null;

            try
            {
                cyrabexPointBalanceRequest = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQ();
                cyrabexPointBalanceRequest.ReadRequests = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequests();

                QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequestsHotelReadRequest hotelReadRequest = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequestsHotelReadRequest();

                hotelReadRequest.Verification = new QUASATORProviderObjects.ReadRQ.VerificationType();

                QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty custLoyalty = new QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty();

                hotelReadRequest.Verification.CustLoyalty = new QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty[1];
                // The array is sized to one and filled at index 0, so CustLoyalty[0] below exists.
                hotelReadRequest.Verification.CustLoyalty.SetValue(custLoyalty, 0);


                if (participantIdentity != null)
                {
                    // PointBalance reaches this only after validation has dereferenced
                    // participantIdentity, so on that path the null branch is not taken.
                    hotelReadRequest.Verification.CustLoyalty[0].MembershipID = participantIdentity.accountIdentifier;
                }

                //get surName from app data
                if (applicationData != null && !String.IsNullOrEmpty(applicationData.GetAttributeValueByCd("Surname")))
                {
                    // PersonName is created only when the Surname attribute has a value, so an
                    // empty surname leaves the element out of the request entirely.
                    hotelReadRequest.Verification.PersonName = new QUASATORProviderObjects.ReadRQ.VerificationTypePersonName();
                    hotelReadRequest.Verification.PersonName.Surname = applicationData.GetAttributeValueByCd("Surname");
                }

                // ReadRequests.Items is an object array that holds the single hotel read request.
                cyrabexPointBalanceRequest.ReadRequests.Items = new object[1];
                cyrabexPointBalanceRequest.ReadRequests.Items.SetValue(hotelReadRequest, 0);

            }
            catch (Exception)
            {
                throw;
            }

            return cyrabexPointBalanceRequest;
        }

        /// <summary>
        /// Only accountIdentifier is required for the balance lookup. A null, empty or whitespace
        /// identifier gives PARTICIPANT_ERROR and a Critical log entry, and a null
        /// participantIdentity throws here.
        /// </summary>
        private ServiceStatus ValidatePointBalanceRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceStatus = null;

            try
            {
                if (!String.IsNullOrWhiteSpace(participantIdentity.accountIdentifier))
                {
                    // Null parameters are passed, so the SUCCESS detail text is copied without any
                    // substitution.
                    serviceStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("PointBalance - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName,
                        "Missing AccountIdentifier(s)", Severity.Critical);
                }
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// Creates the balance result with an empty participant and, when given, the caller's
        /// identity, so even a validation failure returns the participant that was asked about.
        /// </summary>
        private PointBalanceSearchResult InitializePointBalanceResponse(ParticipantIdentity participantIdentity)
        {
            PointBalanceSearchResult reply = null;

            try
            {
                reply = new PointBalanceSearchResult();
                reply.participant = new Participant();

                if (participantIdentity != null)
                {
                    reply.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }

            return reply;
        }


        #endregion

        #region AccountInfo

       
        /// <summary>
        /// Full-profile lookup. Unlike the balance lookup, this typed overload is public, and
        /// validation also requires accountPassword, which is sent as the PIN.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            AccountInfoSearchResult accountInfoResponse = null;

            try
            {
                this.marsEvent = iEvent;
                accountInfoResponse = this.InitializeAccountInfoResponse(participantIdentity);
                QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorAccountInfoRequest;

                ServiceStatus requestValidationStatus = this.ValidateAccountInfoRequest(participantIdentity);
                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    quasaTorAccountInfoRequest = this.BuildAccountInfoRequest(participantIdentity, appData);
                    // The success path replaces the result built above with a new one, so the
                    // caller's identity object is not kept. The identity on the reply is rebuilt
                    // from the provider's profile.
                    accountInfoResponse = this.ProcessAccountInfoResponse(quasaTorAccountInfoRequest);
                }
                else
                {
                    accountInfoResponse.status = requestValidationStatus;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return accountInfoResponse;
        }

        /// <summary>
        /// Maps the full-profile reply onto a new AccountInfo result. Provider errors come first;
        /// otherwise it fills product segment, membership ID, point balance, name, first address,
        /// first telephone, and an e-mail found by a configured XPath. A non-success call status is
        /// copied through unchanged.
        /// </summary>
        private AccountInfoSearchResult ProcessAccountInfoResponse(QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorAccountInfoRequest)
        {


            ServiceStatus ServiceCallStatus;


            // On failure the reply is null and ServiceCallStatus carries TIMEOUT or
            // SUBSYTEM_EXCEPTION.
            QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS quasaTorAccountInfoResponse = this.InvokeCYRABEXForAccountInfo(quasaTorAccountInfoRequest, out ServiceCallStatus);
            AccountInfoSearchResult accountInfoResponse = new AccountInfoSearchResult();

            QUASATORProviderObjects.ProfileReadRS.ProfilesType profileInfo = null;
            QUASATORProviderObjects.ProfileReadRS.ErrorsType getAccountInfoFailedResponse = null;

            if (ServiceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
            {
                if (quasaTorAccountInfoResponse != null)
                {

                    if (quasaTorAccountInfoResponse.Items != null)
                    {
                        foreach (var item in quasaTorAccountInfoResponse.Items)
                        {
                            if (item.GetType() == typeof(QUASATORProviderObjects.ProfileReadRS.ProfilesType))
                                profileInfo = item as QUASATORProviderObjects.ProfileReadRS.ProfilesType;
                            else if (item.GetType() == typeof(QUASATORProviderObjects.ProfileReadRS.ErrorsType))
                                getAccountInfoFailedResponse = item as QUASATORProviderObjects.ProfileReadRS.ErrorsType;
                        }
                    }

                    //Populate Details normally should be used to give additional functional error details (i.e. insufficient balance, award not found, limit per-time per-participant exceeded, etc.)

                    if (getAccountInfoFailedResponse != null && getAccountInfoFailedResponse.Error != null && getAccountInfoFailedResponse.Error.Length > 0)
                    {
                        accountInfoResponse.status = GetMarsStatusFromCYRABEXResponse(getAccountInfoFailedResponse.Error);
                    }
                    else
                    {
                        // The same profile shape is required as in the balance lookup: the first
                        // ProfileInfo, Customer and TPA_Extensions must exist, or a
                        // NullReferenceException reaches the public wrapper.
                        XmlElement[] profilesAny = profileInfo.ProfileInfo[0].Profile.Customer.TPA_Extensions.Any;
                        XmlElement pointsBalanceNode = null;
                        XmlElement travelProfilesNode = null;
                        XmlNode emailAddressNode = null;

                        if (profilesAny != null && profilesAny.Length > 0)
                        {

                            foreach (XmlElement tpaextension in profilesAny)
                            {
                                if (tpaextension.Name.Contains("MemberShip"))
                                {
                                    pointsBalanceNode = tpaextension;
                                }
                                // The e-mail is searched for in a TravelProfiles element. Both
                                // name checks run for every element, so one element can satisfy
                                // both.
                                if (tpaextension.Name.Contains("TravelProfiles"))
                                {
                                    travelProfilesNode = tpaextension;

                                    string emailAddressXPath = string.Empty;
                                    string nameSpace = string.Empty;
                                    string emailAddressRawXPath = string.Empty;
                                    string[] arrEmailXpath = null;

                                    // EmailAddressXPath holds namespace|path. Without it, the
                                    // split yields a single segment and no e-mail is looked up.
                                    if (ConfigurationManager.AppSettings["EmailAddressXPath"] != null)
                                    {
                                        emailAddressXPath = ConfigurationManager.AppSettings["EmailAddressXPath"];
                                    }
                                    arrEmailXpath = emailAddressXPath.Split('|');
                                    if (arrEmailXpath != null && arrEmailXpath.Length >= 2)
                                    {
                                        nameSpace = arrEmailXpath[0];
                                        emailAddressRawXPath = arrEmailXpath[1];

                                        // The reader is created only to borrow a name table for
                                        // the namespace manager; nothing is read from it.
                                        XmlReader r = XmlReader.Create(new StringReader(travelProfilesNode.InnerXml));
                                        XmlNameTable nt = r.NameTable;
                                        XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nt);
                                        namespaceManager.AddNamespace("a", nameSpace);
                                        // Every step is given the a: prefix, so a configured path
                                        // A/B becomes //a:A/a:B, with all steps in the configured
                                        // namespace.
                                        emailAddressRawXPath = emailAddressRawXPath.Replace("/", "/a:");
                                        // The leading // starts from the root of the document that
                                        // owns travelProfilesNode, and the first match in document
                                        // order is taken.
                                        emailAddressNode = travelProfilesNode.SelectSingleNode("//a:" + emailAddressRawXPath, namespaceManager);
                                    }
                                }
                            }
                        }

                        // Nested contact objects and collections are created up front so the
                        // mapping below can assign and add without null checks.
                        accountInfoResponse.participant = new Participant();
                        accountInfoResponse.participant.contactInformation = new IndividualInformation();
                        accountInfoResponse.participant.contactInformation.contactInformation = new ParticipantDemographics();
                        accountInfoResponse.participant.contactInformation.contactInformation.contactName = new ContactName();
                        accountInfoResponse.participant.contactInformation.contactInformation.addresses = new Collection<Address>();
                        accountInfoResponse.participant.participantIdentity = new ParticipantIdentity();

                        //setting product segment in accountParms
                        accountInfoResponse.participant.participantIdentity.accountParms = new Collection<AccountParm>();
                        AccountParm ap = new AccountParm();
                        ap.parmName = "ProductSegment";
                        ap.parmGroupName = string.Empty;
                        // ProductSegment comes from the LoyalLevel of the first CustLoyalty entry,
                        // which must exist. parmGroupName is an empty string rather than null.
                        ap.parmValue = profileInfo.ProfileInfo[0].Profile.Customer.CustLoyalty[0].LoyalLevel;
                        accountInfoResponse.participant.participantIdentity.accountParms.Add(ap);

                        accountInfoResponse.participant.pointBalance = new ParticipantPointBalance();
                        accountInfoResponse.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                        // The identifier comes from the provider's first CustLoyalty MembershipID.
                        // If that is null, the new identity has no accountIdentifier.
                        if (profileInfo.ProfileInfo[0].Profile.Customer.CustLoyalty[0].MembershipID != null)
                        {
                            accountInfoResponse.participant.participantIdentity.accountIdentifier = profileInfo.ProfileInfo[0].Profile.Customer.CustLoyalty[0].MembershipID;
                        }


                        if (pointsBalanceNode != null && pointsBalanceNode.Attributes != null && pointsBalanceNode.Attributes.Count > 0
                            && pointsBalanceNode.HasAttribute("PointsBalance"))
                        {
                            accountInfoResponse.participant.pointBalance.pointBalance =
                                pointsBalanceNode.GetAttribute("PointsBalance");
                        }


                        // GivenName and MiddleName are arrays and only their first entries are
                        // used, while Surname is a single value. PersonName itself must be
                        // present.
                        if (profileInfo.ProfileInfo[0].Profile.Customer.PersonName.GivenName != null && profileInfo.ProfileInfo[0].Profile.Customer.PersonName.GivenName.Length > 0)
                        {
                            accountInfoResponse.participant.contactInformation.contactInformation.contactName.firstName = profileInfo.ProfileInfo[0].Profile.Customer.PersonName.GivenName[0].ToString();
                        }

                        if (profileInfo.ProfileInfo[0].Profile.Customer.PersonName.Surname != null)
                        {
                            accountInfoResponse.participant.contactInformation.contactInformation.contactName.lastName = profileInfo.ProfileInfo[0].Profile.Customer.PersonName.Surname;
                        }

                        if (profileInfo.ProfileInfo[0].Profile.Customer.PersonName.MiddleName != null && profileInfo.ProfileInfo[0].Profile.Customer.PersonName.MiddleName.Length > 0)
                        {
                            accountInfoResponse.participant.contactInformation.contactInformation.contactName.middleName = profileInfo.ProfileInfo[0].Profile.Customer.PersonName.MiddleName[0].ToString();
                        }


                        // Only the first provider address is mapped, and it is added even when
                        // every field turns out empty.
                        if (profileInfo.ProfileInfo[0].Profile.Customer.Address != null && profileInfo.ProfileInfo[0].Profile.Customer.Address.Length > 0)
                        {
                            Address address = new Address();

                            var addresses = profileInfo.ProfileInfo[0].Profile.Customer.Address;

                            if (addresses[0].AddressLine != null)
                            {
                                var addressLines = addresses[0].AddressLine;
                                // Up to three address lines are copied in order, and any further
                                // lines are dropped. Example: two lines fill addressLine1 and
                                // addressLine2 and leave addressLine3 unset.
                                if (addressLines.Length >= 1)
                                {
                                    address.addressLine1 = addressLines[0].ToString();
                                }
                                if (addressLines.Length >= 2)
                                {
                                    address.addressLine2 = addressLines[1].ToString();
                                }

                                if (addressLines.Length >= 3)
                                {
                                    address.addressLine3 = addressLines[2].ToString();
                                }
                            }

                            // Empty or whitespace city, postal code, state and country values are
                            // skipped rather than copied as blanks.
                            if (!string.IsNullOrWhiteSpace(addresses[0].CityName))
                            {
                                address.city = addresses[0].CityName;
                            }

                            if (!string.IsNullOrWhiteSpace(addresses[0].PostalCode))
                            {
                                address.postalCode = addresses[0].PostalCode;
                            }

                            if (addresses[0].StateProv != null && !string.IsNullOrWhiteSpace(addresses[0].StateProv.StateCode))
                            {
                                address.stateProvince = addresses[0].StateProv.StateCode;
                            }

                            if (addresses[0].CountryName != null && !string.IsNullOrWhiteSpace(addresses[0].CountryName.Code))
                            {
                                address.countryCode = addresses[0].CountryName.Code;
                            }
                            if (!string.IsNullOrEmpty(addresses[0].Type))
                            {
                                if (string.Compare(addresses[0].Type, "1") == 0)
                                    address.addressType = conResidential;
                                else if (string.Compare(addresses[0].Type, "2") == 0)
                                    address.addressType = conBusiness;
                                else if (string.Compare(addresses[0].Type, "3") == 0)
                                    address.addressType = conOther;
                            }
                            accountInfoResponse.participant.contactInformation.contactInformation.addresses.Add(address);
                        }

                        if (profileInfo.ProfileInfo[0].Profile.Customer.Telephone != null && profileInfo.ProfileInfo[0].Profile.Customer.Telephone.Length > 0)
                        {
                            ContactNumber contactNumber = new ContactNumber();
                            if (!string.IsNullOrWhiteSpace(profileInfo.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneNumber))
                            {
                                contactNumber.phoneNumber = profileInfo.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneNumber;
                            }

                            // The phone type comes from the first telephone's PhoneLocationType: 6
                            // gives Home, 7 gives Work, and anything else, including null, falls
                            // back to Home.
                            if (string.Compare(profileInfo.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneLocationType, "6") == 0)
                            {
                                contactNumber.phoneType = PhoneType.Home;
                            }
                            else if (string.Compare(profileInfo.ProfileInfo[0].Profile.Customer.Telephone[0].PhoneLocationType, "7") == 0)
                            {
                                contactNumber.phoneType = PhoneType.Work;
                            }
                            else
                            {
                                contactNumber.phoneType = PhoneType.Home;
                            }
                            accountInfoResponse.participant.contactInformation.contactInformation.contactNumbers.Add(contactNumber);
                        }


                        if (emailAddressNode != null)
                        {
                            // InnerText joins all text beneath the matched node, so an element
                            // with nested parts yields their text concatenated.
                            accountInfoResponse.participant.contactInformation.contactInformation.emailAddress = emailAddressNode.InnerText;
                        }


                        // SUCCESS is set last, after all the optional fields, so an exception
                        // during mapping leaves no success status behind.
                        accountInfoResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                    }
                }
            }
            else
            {
                accountInfoResponse.status = ServiceCallStatus;
            }

            return accountInfoResponse;
        }


        /// <summary>
        /// Same flow as InvokeCYRABEXForPointBalance, but against FullMemberProfileUri with the
        /// FullMemberProfile operation name. Demographics uses this same endpoint and event name.
        /// </summary>
        private QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS InvokeCYRABEXForAccountInfo(QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorAccountInfoRequest, out ServiceStatus serviceCallStatus)
        {
            QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS quasaTorAccountInfoResponse = null;
            serviceCallStatus = new ServiceStatus();
            string soapResponse = string.Empty;

            string uri = string.Empty;

            if (ConfigurationManager.AppSettings["FullMemberProfileUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["FullMemberProfileUri"];
            }
            try
            {
                this.InitializeProviderEvent(this.marsEvent, "FullMemberProfile");

                string cyrabexRequest = CreateSOAPEnvelope(quasaTorAccountInfoRequest);

                EventServiceHelper.MakeLogEntry("Sending AccountInfoRequest to QUASATOR", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    MaskSensitiveInfo(cyrabexRequest), Severity.Information);

                this.providerEvent.StartDateTime = System.DateTime.Now;
                soapResponse = GetCYRABEXResponseFromRequest(quasaTorAccountInfoRequest, uri, cyrabexRequest);
                this.UpdateProviderEvent(Mode.SUCCESS);

                var filteredResponse = ParseResponse(soapResponse, "AccountInfo");

                if (filteredResponse != null)
                {
                    var responseSerializer = new XmlSerializer(typeof(QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS));
                    quasaTorAccountInfoResponse = (QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS)responseSerializer.Deserialize(filteredResponse.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }

                string loggingContent = GetLoggingContentFromResponse(soapResponse);

                EventServiceHelper.MakeLogEntry("Received AccountInfoResponse from QUASATOR", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    loggingContent, Severity.Information);

                if (serviceCallStatus != null && serviceCallStatus.StatusCode == 0)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }

            }
            catch (WebException webex)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                if (webex != null && webex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, webex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception exp)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            return quasaTorAccountInfoResponse;
        }

        /// <summary>
        /// Loads the raw reply again in order to log it. The first element named success anywhere
        /// in the document has its text cleared unless that text is TRUE in any letter case:
        /// &lt;success&gt;false&lt;/success&gt; is logged as an empty success element, while True
        /// is kept. The rest of the reply is returned as loaded, without the SensitiveInfo masking
        /// applied to requests. A reply that is not XML throws from LoadXml.
        /// </summary>
        private static string GetLoggingContentFromResponse(string soapResponse)
        {
            XmlDocument doc = new XmlDocument();
            // No resolver is set, so no external resource is fetched while loading.
            doc.XmlResolver = null;
            doc.LoadXml(soapResponse);
            XmlNode statusCode = doc.GetElementsByTagName("success")[0];

            if (statusCode != null && statusCode.InnerText.ToUpper() != "TRUE")
            {
                statusCode.InnerText = string.Empty;
            }

            string loggingContent = doc.InnerXml;
            return loggingContent;
        }

        /// <summary>
        /// Same read request as Demographics builds, plus the optional surname. UniqueID is fixed
        /// to 00 and 00, the account identifier goes in as MembershipID, and accountPassword goes
        /// in as PCRPin inside TPA_Extensions.
        /// </summary>
        private QUASATORProviderObjects.ReadRQ.OTA_ReadRQ BuildAccountInfoRequest(ParticipantIdentity participantIdentity, ApplicationData applicationData)
        {
            QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorAccountInfoRequest = null;

            try
            {
                quasaTorAccountInfoRequest = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQ();
                quasaTorAccountInfoRequest.ReadRequests = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequests();

                QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequestsReadRequest readRequest = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequestsReadRequest();
                readRequest.UniqueID = new QUASATORProviderObjects.ReadRQ.UniqueID_Type();
                readRequest.UniqueID.Type = "00";
                readRequest.UniqueID.ID = "00";

                readRequest.Verification = new QUASATORProviderObjects.ReadRQ.VerificationType();

                QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty custLoyalty = new QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty();

                readRequest.Verification.CustLoyalty = new QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty[1];
                readRequest.Verification.CustLoyalty.SetValue(custLoyalty, 0);

                if (participantIdentity != null)
                {
                    readRequest.Verification.CustLoyalty[0].MembershipID = participantIdentity.accountIdentifier;

                    readRequest.Verification.TPA_Extensions = new QUASATORProviderObjects.ReadRQ.TPA_ExtensionsType();
                    readRequest.Verification.TPA_Extensions.PCRPin = participantIdentity.accountPassword;
                }

                //get surName from app data
                if (applicationData != null && !String.IsNullOrEmpty(applicationData.GetAttributeValueByCd("Surname")))
                {
                    readRequest.Verification.PersonName = new QUASATORProviderObjects.ReadRQ.VerificationTypePersonName();
                    readRequest.Verification.PersonName.Surname = applicationData.GetAttributeValueByCd("Surname");
                }

                quasaTorAccountInfoRequest.ReadRequests.Items = new object[1];
                quasaTorAccountInfoRequest.ReadRequests.Items.SetValue(readRequest, 0);

            }
            catch (Exception)
            {
                throw;
            }

            return quasaTorAccountInfoRequest;
        }

        /// <summary>
        /// Requires both accountIdentifier and accountPassword to be non-blank. If either is
        /// missing the result is PARTICIPANT_ERROR, logged with the same message used for a missing
        /// identifier.
        /// </summary>
        private ServiceStatus ValidateAccountInfoRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceStatus = null;

            try
            {
                if (!String.IsNullOrWhiteSpace(participantIdentity.accountIdentifier) && !String.IsNullOrWhiteSpace(participantIdentity.accountPassword))
                {
                    serviceStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("AccountInfo - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName,
                        "Missing AccountIdentifier(s)", Severity.Critical);
                }
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// The identity stored here is returned only when validation fails, because the success
        /// path replaces the whole result.
        /// </summary>
        private AccountInfoSearchResult InitializeAccountInfoResponse(ParticipantIdentity participantIdentity)
        {
            AccountInfoSearchResult reply = null;

            try
            {
                reply = new AccountInfoSearchResult();
                reply.participant = new Participant();

                if (participantIdentity != null)
                {
                    reply.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }

            return reply;

        }

        #endregion

        #region Others

        /// <summary>
        /// Returns NOT_IMPLEMENTED without reading searchOptions or appData, and logs the result
        /// object at Information.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            CancelPointsSearchResult cancelPointsResponse = null;

            try
            {
                this.marsEvent = iEvent;
                cancelPointsResponse = new CancelPointsSearchResult();
                // Null parameters with populateDetailedMessage true put the NOT_IMPLEMENTED detail
                // text in unchanged.
                cancelPointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("CancelPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, cancelPointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return cancelPointsResponse;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED; transaction history is never requested from the provider.
        /// </summary>
        public TransactionSearchResult TransactionHistory(TransactionSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            TransactionSearchResult transactionHistoryResponse = null;

            try
            {
                this.marsEvent = iEvent;
                transactionHistoryResponse = new TransactionSearchResult();
                transactionHistoryResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, transactionHistoryResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return transactionHistoryResponse;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED for reversals without contacting the provider.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            ReversePointsSearchResult reversePointsResponse = null;

            try
            {
                this.marsEvent = iEvent;
                reversePointsResponse = new ReversePointsSearchResult();
                reversePointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, reversePointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return reversePointsResponse;
        }

        /// <summary>
        /// Returns NOT_IMPLEMENTED for returns without contacting the provider; searchOptions may
        /// be null.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ReturnPointsSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            ReturnPointsSearchResult returnPointsResponse = null;

            try
            {
                this.marsEvent = iEvent;
                returnPointsResponse = new ReturnPointsSearchResult();
                returnPointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ReturnPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, returnPointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return returnPointsResponse;
        }

        #endregion

        #region RedeemPoints

        /// <summary>
        /// Redemption flow: set marsEvent, create an empty result, validate identifier and
        /// password, build the purchase request from the order's line items, then post it and map
        /// the reply. Number-parsing format failures in the builder become DATA_VALIDATION_ERROR,
        /// and anything else is rethrown to the wrapper.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(RedeemPointsSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            RedeemPointsSearchResult redeemPointsResponse = null;

            try
            {
                this.marsEvent = iEvent;
                redeemPointsResponse = this.InitializeRedeemPointsResponse();
                ServiceStatus requestValidationStatus = this.ValidateRedeemPointsRequest(searchOptions);

                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    QUASATORProviderObjects.PurchaseItemRQ.OTA_PurchaseItemRQ quasaTorRedeemPointsRequest = this.BuildRedeemPointsRequest(searchOptions, appData, iEvent);
                    // The mapped reply replaces the empty result, so the empty one matters only
                    // when validation fails or parsing fails.
                    redeemPointsResponse = this.ProcessRedeemPointsResponse(quasaTorRedeemPointsRequest);

                }
                else
                {
                    redeemPointsResponse.status = requestValidationStatus;
                }
            }
            catch (Exception exp)
            {
                // Matches the message that runtime number parsing gives for malformed input, for
                // example a non-numeric quantity or order total in BuildRedeemPointsRequest. The
                // comparison ignores case but relies on that message wording.
                if (!String.IsNullOrWhiteSpace(exp.Message) && exp.Message.Trim().ToLower().Contains("input string was not in a correct format"))
                {
                    ServiceStatus ss = PopulateStatus(ErrorFields.DATA_VALIDATION_ERROR, null, false);
                    ss.DetailedMessage.Add("ErrorDescription: Invalid Input Type Received");
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Invalid Input", this.providerEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
                    // The result is the empty one from InitializeRedeemPointsResponse, so it
                    // carries only this status and its extra detail line.
                    redeemPointsResponse.status = ss;
                    return redeemPointsResponse;
                }
                throw;
            }
            return redeemPointsResponse;
        }

        /// <summary>
        /// Maps the purchase reply. Provider errors decide the status through
        /// GetMarsStatusFromCYRABEXResponse. Otherwise the CertificateNumber of the loyalty
        /// redemption payment becomes transactionReferenceCode and the status is SUCCESS. A failed
        /// call status is copied through.
        /// </summary>
        private RedeemPointsSearchResult ProcessRedeemPointsResponse(QUASATORProviderObjects.PurchaseItemRQ.OTA_PurchaseItemRQ cyrabexRedeemPointsRequest)
        {
            ServiceStatus ServiceCallStatus;


            QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRS quasaTorRedeemPointsResponse = this.InvokeCYRABEXForRedeemPoints(cyrabexRedeemPointsRequest, out ServiceCallStatus);
            RedeemPointsSearchResult redeemPointsResponse = new RedeemPointsSearchResult();

            QUASATORProviderObjects.PurchaseItemRS.ErrorsType redeemPointsFailedResponse = null;
            QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRSPurchaseItemInfo purchaseItemInfo = null;

            if (ServiceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
            {
                if (quasaTorRedeemPointsResponse != null)
                {

                    if (quasaTorRedeemPointsResponse.Items != null)
                    {
                        // Exact runtime type matching again; the last error block and the last
                        // purchase info in Items are the ones kept.
                        foreach (var item in quasaTorRedeemPointsResponse.Items)
                        {
                            if (item.GetType() == typeof(QUASATORProviderObjects.PurchaseItemRS.ErrorsType))
                                redeemPointsFailedResponse = item as QUASATORProviderObjects.PurchaseItemRS.ErrorsType;

                            else if (item.GetType() == typeof(QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRSPurchaseItemInfo))
                                purchaseItemInfo = item as QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRSPurchaseItemInfo;
                        }
                    }

                    //Populate Details normally should be used to give additional functional error details (i.e. insufficient balance, award not found, limit per-time per-participant exceeded, etc.)

                    if (redeemPointsFailedResponse != null && redeemPointsFailedResponse.Error.Length > 0)
                    {
                        redeemPointsResponse.status = GetMarsStatusFromCYRABEXResponse(redeemPointsFailedResponse.Error);
                    }
                    else
                    {
                        redeemPointsResponse.transactionInformation = new TransactionInformation();

                        // Without errors, PurchaseItemInfo and its PaymentInformation must exist,
                        // and Item must be a loyalty redemption; otherwise the as cast yields null
                        // and the property read throws.
                        if ((purchaseItemInfo.PaymentInformation.Item as QUASATORProviderObjects.PurchaseItemRS.PaymentFormTypeLoyaltyRedemption).CertificateNumber != null)
                        {
                            redeemPointsResponse.transactionInformation.transactionReferenceCode = (purchaseItemInfo.PaymentInformation.Item as QUASATORProviderObjects.PurchaseItemRS.PaymentFormTypeLoyaltyRedemption).CertificateNumber;
                        }

                        redeemPointsResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);

                    }
                }
            }
            else
            {
                redeemPointsResponse.status = ServiceCallStatus;
            }

            return redeemPointsResponse;
        }

        /// <summary>
        /// Same flow as the profile Invoke methods, posting to RedeemPointsUri under the
        /// RedeemPoints operation name and deserializing an OTA_PurchaseItemRS.
        /// </summary>
        private QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRS InvokeCYRABEXForRedeemPoints(QUASATORProviderObjects.PurchaseItemRQ.OTA_PurchaseItemRQ cyrabexRedeemPointsRequest, out ServiceStatus serviceCallStatus)
        {
            QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRS quasaTorRedeemPointsResponse = null;

            string soapResponse = string.Empty;
            serviceCallStatus = new ServiceStatus();

            string uri = string.Empty;

            // A missing RedeemPointsUri means an empty URI, which fails in HttpWebRequest.Create
            // and ends as SUBSYTEM_EXCEPTION.
            if (ConfigurationManager.AppSettings["RedeemPointsUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["RedeemPointsUri"];
            }
            try
            {
                this.InitializeProviderEvent(this.marsEvent, "RedeemPoints");

                string cyrabexRequest = CreateSOAPEnvelope(cyrabexRedeemPointsRequest);

                EventServiceHelper.MakeLogEntry("Sending RedeemPoints request to QUASATOR", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    MaskSensitiveInfo(cyrabexRequest), Severity.Information);

                this.providerEvent.StartDateTime = System.DateTime.Now;
                soapResponse = GetCYRABEXResponseFromRequest(cyrabexRedeemPointsRequest, uri, cyrabexRequest);
                this.UpdateProviderEvent(Mode.SUCCESS);

                // RedeemPoints selects OTA_PurchaseItemRS inside the SOAP body instead of the
                // profile element.
                var filteredResponse = ParseResponse(soapResponse, "RedeemPoints");

                if (filteredResponse != null)
                {
                    var responseSerializer = new XmlSerializer(typeof(QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRS));
                    quasaTorRedeemPointsResponse = (QUASATORProviderObjects.PurchaseItemRS.OTA_PurchaseItemRS)responseSerializer.Deserialize(filteredResponse.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }

                string loggingContent = GetLoggingContentFromResponse(soapResponse);

                EventServiceHelper.MakeLogEntry("Received RedeemPoints Response from QUASATOR", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    loggingContent, Severity.Information);

                if (serviceCallStatus != null && serviceCallStatus.StatusCode == 0)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }

            }
            catch (WebException webex)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                if (webex != null && webex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, webex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception exp)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            return quasaTorRedeemPointsResponse;
        }

        /// <summary>
        /// Builds the purchase request from a fixed requestor identity, the member PIN and number,
        /// the order reference and total, and the point amount to redeem. It adds one line item per
        /// order line number, preferring the item that carries a P_DELSELL billable component. The
        /// P_SHIPSUR and P_DELSELL fees are summed into the points cost, and that sum times the
        /// conversionRate redeem parameter gives the company cost.
        /// </summary>
        private QUASATORProviderObjects.PurchaseItemRQ.OTA_PurchaseItemRQ BuildRedeemPointsRequest(RedeemPointsSearchOptions searchOptions, ApplicationData applicationData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            QUASATORProviderObjects.PurchaseItemRQ.OTA_PurchaseItemRQ cyrabexRedeemPointsRequest = null;

            decimal shippingFee;
            decimal deliveryFee;
            decimal companyCost;
            // conversionRate is declared outside the loop and starts at 0, so when no redeem
            // parameters exist every line's CompanyCost is 0.
            decimal conversionRate = 0;

            try
            {
                List<QUASATORProviderObjects.LineItem> lineItems = new List<QUASATORProviderObjects.LineItem>();
                if (searchOptions != null)
                {
                    cyrabexRedeemPointsRequest = new QUASATORProviderObjects.PurchaseItemRQ.OTA_PurchaseItemRQ();

                    cyrabexRedeemPointsRequest.POS = new QUASATORProviderObjects.POS();
                    cyrabexRedeemPointsRequest.POS.Source = new QUASATORProviderObjects.Source();
                    cyrabexRedeemPointsRequest.POS.Source.RequestorID = new QUASATORProviderObjects.RequestorID();
                    // Requestor ID, type and URL are constants in code and are identical on every
                    // redemption; they do not come from configuration or from the options.
                    cyrabexRedeemPointsRequest.POS.Source.RequestorID.ID = "CLTEZ";
                    cyrabexRedeemPointsRequest.POS.Source.RequestorID.Type = "18";
                    cyrabexRedeemPointsRequest.POS.Source.RequestorID.URL = "http://requestor.example";

                    cyrabexRedeemPointsRequest.TPA_Extensions = new QUASATORProviderObjects.PurchaseItemRQ.TPA_ExtensionsType();

                    cyrabexRedeemPointsRequest.TPA_Extensions.Member = new QUASATORProviderObjects.Member();
                    // participantIdentity and redemptionDetails.orderInformation must be present.
                    // A null anywhere on these paths throws, and the public wrapper reports
                    // PROCESS_FAILURE.
                    cyrabexRedeemPointsRequest.TPA_Extensions.Member.Pin = searchOptions.participantIdentity.accountPassword;

                    cyrabexRedeemPointsRequest.TPA_Extensions.Order = new QUASATORProviderObjects.Order();
                    cyrabexRedeemPointsRequest.TPA_Extensions.Order.OrderReferenceNumber = searchOptions.redemptionDetails.orderInformation.currentOrderId;


                    cyrabexRedeemPointsRequest.PaymentInformation = new QUASATORProviderObjects.PurchaseItemRQ.PaymentDetailType();
                    cyrabexRedeemPointsRequest.PaymentInformation.PaymentAmount = new QUASATORProviderObjects.PurchaseItemRQ.PaymentDetailTypePaymentAmount();
                    // A null order total is sent as 0. A non-null value goes through
                    // Convert.ToDecimal, so a non-numeric string throws FormatException, which
                    // RedeemPoints turns into DATA_VALIDATION_ERROR.
                    cyrabexRedeemPointsRequest.PaymentInformation.PaymentAmount.Amount = searchOptions.redemptionDetails.orderInformation.orderTotalAmount != null
                        ? Convert.ToDecimal(searchOptions.redemptionDetails.orderInformation.orderTotalAmount) : 0;

                    // The payment form is a loyalty redemption: RedemptionQuantity gets the point
                    // amount as a string, and MemberNumber gets the account identifier.
                    cyrabexRedeemPointsRequest.PaymentInformation.Item = new QUASATORProviderObjects.PurchaseItemRQ.PaymentFormTypeLoyaltyRedemption();
                    (cyrabexRedeemPointsRequest.PaymentInformation.Item
                        as QUASATORProviderObjects.PurchaseItemRQ.PaymentFormTypeLoyaltyRedemption).RedemptionQuantity =
                        searchOptions.redemptionDetails.redemptionInformation.pointAmount.ToString();
                    (cyrabexRedeemPointsRequest.PaymentInformation.Item
                        as QUASATORProviderObjects.PurchaseItemRQ.PaymentFormTypeLoyaltyRedemption).MemberNumber =
                        searchOptions.participantIdentity.accountIdentifier;

                    List<string> lineItemNumbers;
                    // A null or empty item list yields a request with an empty LineItems array.
                    if (searchOptions.redemptionDetails.items != null && searchOptions.redemptionDetails.items.Count > 0)
                    {
                        lineItemNumbers = new List<string>();
                        foreach (var item in searchOptions.redemptionDetails.items)
                        {

                            // Counts the items that share this item's line number and carry a
                            // P_DELSELL component, using a case-sensitive name comparison. The
                            // GroupBy produces at most one count, and FirstOrDefault gives 0 when
                            // none match. Every item's pricingInformation.billableComponents is
                            // read here, so each item must have them.
                            var result = searchOptions.redemptionDetails.items
                                  .Where(ita => ita.pricingInformation
                                  .billableComponents.Any(bc => bc.componentName == "P_DELSELL") && ita.itemInformation.orderItemLineNumber == item.itemInformation.orderItemLineNumber)
                                  .GroupBy(ita => ita.itemInformation.orderItemLineNumber,
                                                                                  /*count items*/ (ita) => 1,
                                                                                  (key, grouped) => new { lineItemCount = grouped.Count() })
                                  .Select(ol => ol.lineItemCount).FirstOrDefault();

                            if (result == 0)
                            {
                                if (lineItemNumbers.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                                    continue;
                                lineItemNumbers.Add(item.itemInformation.orderItemLineNumber);
                            }
                            else
                            {
                                // On a line that has a P_DELSELL item, items without it are
                                // skipped. The lineItemNumbers list then keeps a second P_DELSELL
                                // item on the same line from being added.
                                if (!item.pricingInformation.billableComponents.Any(bc => bc.componentName == "P_DELSELL"))
                                    continue;
                                if (lineItemNumbers.Any(vl => vl == item.itemInformation.orderItemLineNumber))
                                    continue;
                                lineItemNumbers.Add(item.itemInformation.orderItemLineNumber);
                            }

                            QUASATORProviderObjects.LineItem lineItem = new QUASATORProviderObjects.LineItem();

                            if (!String.IsNullOrEmpty(item.catalogInformation.catalogItemDescription))
                            {
                                // Descriptions are cut with Substring(0, 58) when longer than 59
                                // characters and with Substring(0, 29) when longer than 30. A
                                // 70-character description gives a 58-character long text and a
                                // 29-character short text, while a 59-character one is kept whole
                                // as the long text.
                                if (item.catalogInformation.catalogItemDescription.Length > 59)
                                {
                                    lineItem.AwardLongDescription = item.catalogInformation.catalogItemDescription.Substring(0, 58);
                                }
                                else
                                {
                                    lineItem.AwardLongDescription = item.catalogInformation.catalogItemDescription;
                                }
                                if (item.catalogInformation.catalogItemDescription.Length > 30)
                                {
                                    lineItem.AwardShortDescription = item.catalogInformation.catalogItemDescription.Substring(0, 29);
                                }
                                else
                                {
                                    lineItem.AwardShortDescription = item.catalogInformation.catalogItemDescription;
                                }
                            }

                            // If quantity is text that is not an integer, Convert.ToInt32 throws
                            // FormatException, which RedeemPoints reports as
                            // DATA_VALIDATION_ERROR.
                            lineItem.Quantity = Convert.ToInt32(item.itemInformation.quantity);
                            lineItem.LineItemNumber = item.itemInformation.orderItemLineNumber;
                            if (item.pricingInformation != null && item.pricingInformation.billableComponents != null && item.pricingInformation.billableComponents.Count > 0)
                            {
                                // A missing or non-numeric component yields 0.
                                // getBillableComponentValue returns an empty string when the
                                // component is absent, and TryParse rejects that.
                                shippingFee = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "P_SHIPSUR"), out shippingFee) ? shippingFee : 0;
                                deliveryFee = decimal.TryParse(getBillableComponentValue(item.pricingInformation.billableComponents, "P_DELSELL"), out deliveryFee) ? deliveryFee : 0;
                                companyCost = shippingFee + deliveryFee;

                                // The conversionRate parameter is matched ignoring case; a missing
                                // or non-numeric value gives 0.
                                if (searchOptions.redemptionDetails.redemptionInformation != null && searchOptions.redemptionDetails.redemptionInformation.redeemParms != null && searchOptions.redemptionDetails.redemptionInformation.redeemParms.Count > 0)
                                {
                                    conversionRate = decimal.TryParse(getAccountParmValue(searchOptions.redemptionDetails.redemptionInformation.redeemParms,
                                        "conversionRate"), out conversionRate) ? conversionRate : 0;
                                }
                                // Worked example: P_SHIPSUR 5.00 and P_DELSELL 2.50 give
                                // companyCost 7.50, so AwardPointsCost is 7.5, and with
                                // conversionRate 10 CompanyCost is 75. Both values go through
                                // ToString and float.Parse, which use the current culture on both
                                // sides.
                                lineItem.AwardPointsCost = float.Parse(companyCost.ToString());
                                lineItem.CompanyCost = float.Parse((companyCost * conversionRate).ToString());
                            }

                            if (applicationData != null)
                            {
                                // AwardID, AwardType and CatalogID come from application data, so
                                // every line item in one request carries the same three values.
                                lineItem.AwardID = applicationData.GetAttributeValueByCd("AwardID");
                                lineItem.AwardType = applicationData.GetAttributeValueByCd("AwardType");
                                lineItem.CatalogID = applicationData.GetAttributeValueByCd("CatalogID");
                            }

                            lineItems.Add(lineItem);
                        }

                    }


                }

                // LineItems is set from the collected list even when that list is empty.
                cyrabexRedeemPointsRequest.TPA_Extensions.Order.LineItems = lineItems.ToArray();

            }
            catch (Exception)
            {
                throw;
            }

            return cyrabexRedeemPointsRequest;
        }

        /// <summary>
        /// Needs searchOptions.participantIdentity with a non-blank accountIdentifier and
        /// accountPassword. A null options object or identity throws here rather than returning a
        /// status.
        /// </summary>
        private ServiceStatus ValidateRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            ServiceStatus serviceStatus = null;

            try
            {
                if (!String.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier) && !String.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountPassword))
                {
                    serviceStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName,
                        "Missing AccountIdentifier(s)", Severity.Critical);
                }
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// Returns an empty result with no status and no transaction information; the redemption
        /// flow sets its status later.
        /// </summary>
        private RedeemPointsSearchResult InitializeRedeemPointsResponse()
        {
            RedeemPointsSearchResult reply = null;

            try
            {
                reply = new RedeemPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return reply;

        }

        #endregion

        #region IssuePoints

        /// <summary>
        /// Points issuance is answered with NOT_IMPLEMENTED and logged; the options and application
        /// data are ignored.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            IssuePointsSearchResult issuePointsResponse = null;

            try
            {
                this.marsEvent = iEvent;
                issuePointsResponse = new IssuePointsSearchResult();
                issuePointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, issuePointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return issuePointsResponse;
        }

        #endregion

        #region Demographics

        /// <summary>
        /// The Demographics flow mirrors AccountInfo: marsEvent first, then a result holding the
        /// caller's identity, then validation of identifier and password, then request build and
        /// reply mapping. On success the mapping replaces the result.
        /// </summary>
        public DemographicsSearchResult Demographics(ParticipantIdentity participantIdentity, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            DemographicsSearchResult demographicsResponse = null;

            ServiceStatus requestValidationStatus;
            QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorDemographicsRequest = null;

            try
            {
                this.marsEvent = iEvent;
                demographicsResponse = this.InitializeDemographicsResponse(participantIdentity);

                requestValidationStatus = this.ValidateDemographicsRequest(participantIdentity);
                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    quasaTorDemographicsRequest = this.BuildDemographicsRequest(participantIdentity, appData);
                    demographicsResponse = this.ProcessDemographicsResponse(quasaTorDemographicsRequest);
                }
                else
                {
                    demographicsResponse.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }

            return demographicsResponse;
        }

        /// <summary>
        /// Maps a full-profile reply onto demographics: point balance from a MemberShip extension,
        /// the first e-mail entry, names, the first address and the first telephone. Unlike
        /// AccountInfo, it sets no product segment, leaves the new identity empty, and reads the
        /// e-mail from Customer.Email rather than through a configured XPath.
        /// </summary>
        private DemographicsSearchResult ProcessDemographicsResponse(QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorDemographicsRequest)
        {
            ServiceStatus getDemographicsStatus;
            var cyrabexDemographicsResponse = InvokeCYRABEXForDemographics(quasaTorDemographicsRequest, out getDemographicsStatus);
            DemographicsSearchResult demographicsResponse = new DemographicsSearchResult();

            QUASATORProviderObjects.ProfileReadRS.ProfilesType profileInfo = null;
            QUASATORProviderObjects.ProfileReadRS.ErrorsType getDemographicsFailedResponse = null;

            if (getDemographicsStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
            {
                if (cyrabexDemographicsResponse != null)
                {

                    if (cyrabexDemographicsResponse.Items != null)
                    {
                        foreach (var item in cyrabexDemographicsResponse.Items)
                        {
                            if (item.GetType() == typeof(QUASATORProviderObjects.ProfileReadRS.ProfilesType))
                                profileInfo = item as QUASATORProviderObjects.ProfileReadRS.ProfilesType;
                            else if (item.GetType() == typeof(QUASATORProviderObjects.ProfileReadRS.ErrorsType))
                                getDemographicsFailedResponse = item as QUASATORProviderObjects.ProfileReadRS.ErrorsType;
                        }
                    }

                    //Populate Details normally should be used to give additional functional error details (i.e. insufficient balance, award not found, limit per-time per-participant exceeded, etc.)

                    if (getDemographicsFailedResponse != null && getDemographicsFailedResponse.Error != null && getDemographicsFailedResponse.Error.Length > 0)
                    {
                        demographicsResponse.status = GetMarsStatusFromCYRABEXResponse(getDemographicsFailedResponse.Error);
                    }
                    else
                    {
                        // The first ProfileInfo's profile is taken as the participant's profile,
                        // so profileInfo must be non-null here.
                        QUASATORProviderObjects.ProfileReadRS.ProfileType profile = profileInfo.ProfileInfo[0].Profile;


                        XmlElement[] profilesAny = profileInfo.ProfileInfo[0].Profile.Customer.TPA_Extensions.Any;
                        XmlElement pointsBalanceNode = null;

                        if (profilesAny != null && profilesAny.Length > 0)
                        {

                            foreach (XmlElement tpaextension in profilesAny)
                            {
                                if (tpaextension.Name.Contains("MemberShip"))
                                {
                                    pointsBalanceNode = tpaextension;
                                }
                            }
                        }

                        demographicsResponse.participant = new Participant();
                        demographicsResponse.participant.contactInformation = new IndividualInformation();
                        demographicsResponse.participant.contactInformation.contactInformation = new ParticipantDemographics();
                        demographicsResponse.participant.contactInformation.contactInformation.contactName = new ContactName();
                        demographicsResponse.participant.contactInformation.contactInformation.addresses = new Collection<Address>();
                        demographicsResponse.participant.participantIdentity = new ParticipantIdentity();
                        demographicsResponse.participant.pointBalance = new ParticipantPointBalance();

                        if (pointsBalanceNode != null && pointsBalanceNode.Attributes != null && pointsBalanceNode.Attributes.Count > 0
                            && pointsBalanceNode.HasAttribute("PointsBalance"))
                        {
                            demographicsResponse.participant.pointBalance.pointBalance =
                                pointsBalanceNode.GetAttribute("PointsBalance");

                        }

                        if (profile.Customer.Email != null && profile.Customer.Email.Length > 0)
                        {
                            // Only the first e-mail entry is used, converted with ToString.
                            demographicsResponse.participant.contactInformation.contactInformation.emailAddress = profile.Customer.Email[0].ToString();
                        }

                        if (profile.Customer.PersonName.GivenName != null && profile.Customer.PersonName.GivenName.Length > 0)
                        {
                            demographicsResponse.participant.contactInformation.contactInformation.contactName.firstName = profile.Customer.PersonName.GivenName[0].ToString();
                        }

                        if (profile.Customer.PersonName.GivenName != null && profile.Customer.PersonName.Surname != null)
                        {
                            demographicsResponse.participant.contactInformation.contactInformation.contactName.lastName = profile.Customer.PersonName.Surname;
                        }

                        if (profile.Customer.PersonName.MiddleName != null && profile.Customer.PersonName.MiddleName.Length > 0)
                        {
                            demographicsResponse.participant.contactInformation.contactInformation.contactName.middleName = profile.Customer.PersonName.MiddleName[0].ToString();
                        }

                        demographicsResponse.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                        if (profile.Customer.Address != null && profile.Customer.Address.Length > 0)
                        {
                            Address address = new Address();

                            // Address lines are read by index: the first line is copied from
                            // AddressLine[0], then lines two and three when present. Any further
                            // lines are ignored.
                            address.addressLine1 = profile.Customer.Address[0].AddressLine[0].ToString();

                            if (profile.Customer.Address[0].AddressLine.Length >= 2)
                            {
                                address.addressLine2 = profile.Customer.Address[0].AddressLine[1];
                            }

                            if (profile.Customer.Address[0].AddressLine.Length >= 3)
                            {
                                address.addressLine3 = profile.Customer.Address[0].AddressLine[2];
                            }

                            if (!string.IsNullOrWhiteSpace(profile.Customer.Address[0].CityName))
                            {
                                address.city = profile.Customer.Address[0].CityName;
                            }

                            if (!string.IsNullOrWhiteSpace(profile.Customer.Address[0].PostalCode))
                            {
                                address.postalCode = profile.Customer.Address[0].PostalCode;
                            }

                            if (profile.Customer.Address[0].StateProv != null && !string.IsNullOrWhiteSpace(profile.Customer.Address[0].StateProv.StateCode))
                            {
                                address.stateProvince = profile.Customer.Address[0].StateProv.StateCode;
                            }

                            if (!string.IsNullOrWhiteSpace(profile.Customer.Address[0].CountryName.Code))
                            {
                                address.countryCode = profile.Customer.Address[0].CountryName.Code;
                            }
                            if (!string.IsNullOrEmpty(profile.Customer.Address[0].Type))
                            {
                                // Same Type code mapping as in AccountInfo: 1, 2 and 3 give the
                                // three label constants, and other codes leave addressType unset.
                                if (string.Compare(profile.Customer.Address[0].Type, "1") == 0)
                                    address.addressType = conResidential;
                                else if (string.Compare(profile.Customer.Address[0].Type, "2") == 0)
                                    address.addressType = conBusiness;
                                else if (string.Compare(profile.Customer.Address[0].Type, "3") == 0)
                                    address.addressType = conOther;
                            }

                            demographicsResponse.participant.contactInformation.contactInformation.addresses.Add(address);
                        }

                        if (profile.Customer.Telephone != null && profile.Customer.Telephone.Length > 0)
                        {
                            ContactNumber contactNumber = new ContactNumber();
                            if (!string.IsNullOrWhiteSpace(profile.Customer.Telephone[0].PhoneNumber))
                            {
                                contactNumber.phoneNumber = profile.Customer.Telephone[0].PhoneNumber;
                            }

                            // Same phone mapping as in AccountInfo: 7 gives Work, while 6 and
                            // everything else give Home.
                            if (string.Compare(profile.Customer.Telephone[0].PhoneLocationType, "6") == 0)
                            {
                                contactNumber.phoneType = PhoneType.Home;
                            }
                            else if (string.Compare(profile.Customer.Telephone[0].PhoneLocationType, "7") == 0)
                            {
                                contactNumber.phoneType = PhoneType.Work;
                            }
                            else
                            {
                                contactNumber.phoneType = PhoneType.Home;
                            }

                            demographicsResponse.participant.contactInformation.contactInformation.contactNumbers.Add(contactNumber);
                        }

                        // SUCCESS is set only after the whole mapping ran without throwing.
                        demographicsResponse.status = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);

                    }
                }
            }
            else
            {
                demographicsResponse.status = getDemographicsStatus;
            }

            return demographicsResponse;
        }

        /// <summary>
        /// Same flow as InvokeCYRABEXForAccountInfo, with the same FullMemberProfileUri and
        /// FullMemberProfile event name; only the log text and the ParseResponse service type
        /// differ.
        /// </summary>
        private QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS InvokeCYRABEXForDemographics(QUASATORProviderObjects.ReadRQ.OTA_ReadRQ getDemographicsRequest, out ServiceStatus serviceCallStatus)
        {
            QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS cyrabexDemographicsResponse = null;

            serviceCallStatus = new ServiceStatus();

            string soapResponse = string.Empty;

            string uri = string.Empty;

            if (ConfigurationManager.AppSettings["FullMemberProfileUri"] != null)
            {
                uri = ConfigurationManager.AppSettings["FullMemberProfileUri"];
            }

            try
            {
                this.InitializeProviderEvent(this.marsEvent, "FullMemberProfile");

                string cyrabexRequest = CreateSOAPEnvelope(getDemographicsRequest);

                EventServiceHelper.MakeLogEntry("Sending UserInformationRequest to CYRABEX", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    MaskSensitiveInfo(cyrabexRequest), Severity.Information);

                this.providerEvent.StartDateTime = System.DateTime.Now;
                soapResponse = GetCYRABEXResponseFromRequest(getDemographicsRequest, uri, cyrabexRequest);
                this.UpdateProviderEvent(Mode.SUCCESS);

                var filteredResponse = ParseResponse(soapResponse, "Demographics");

                if (filteredResponse != null)
                {
                    var responseSerializer = new XmlSerializer(typeof(QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS));
                    cyrabexDemographicsResponse = (QUASATORProviderObjects.ProfileReadRS.OTA_ProfileReadRS)responseSerializer.Deserialize(filteredResponse.CreateReader());
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }

                string loggingContent = GetLoggingContentFromResponse(soapResponse);

                EventServiceHelper.MakeLogEntry("Received UserInformationResponse from CYRABEX", this.providerEvent, AppDomain.CurrentDomain.FriendlyName,
                    loggingContent, Severity.Information);

                if (serviceCallStatus != null && serviceCallStatus.StatusCode == 0)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new Dictionary<string, string>(), true);
                }

            }
            catch (WebException webex)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                if (webex != null && webex.Status == WebExceptionStatus.Timeout)
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new Dictionary<string, string>(), true);
                }
                else
                {
                    serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                }
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, webex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception exp)
            {
                this.UpdateProviderEvent(Mode.FAILURE);
                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new Dictionary<string, string>(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", this.providerEvent, exp, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return cyrabexDemographicsResponse;
        }

        /// <summary>
        /// Same read request as BuildAccountInfoRequest, except that no PersonName is added, so the
        /// lookup rests on membership ID and PIN alone.
        /// </summary>
        private QUASATORProviderObjects.ReadRQ.OTA_ReadRQ BuildDemographicsRequest(ParticipantIdentity participantIdentity, ApplicationData appData)
        {
            QUASATORProviderObjects.ReadRQ.OTA_ReadRQ quasaTorDemographicsRequest = null;

            try
            {
                quasaTorDemographicsRequest = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQ();
                quasaTorDemographicsRequest.ReadRequests = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequests();

                QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequestsReadRequest readRequest = new QUASATORProviderObjects.ReadRQ.OTA_ReadRQReadRequestsReadRequest();
                readRequest.UniqueID = new QUASATORProviderObjects.ReadRQ.UniqueID_Type();
                readRequest.UniqueID.Type = "00";
                readRequest.UniqueID.ID = "00";
                readRequest.Verification = new QUASATORProviderObjects.ReadRQ.VerificationType();

                QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty custLoyalty = new QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty();

                readRequest.Verification.CustLoyalty = new QUASATORProviderObjects.ReadRQ.VerificationTypeCustLoyalty[1];
                readRequest.Verification.CustLoyalty.SetValue(custLoyalty, 0);

                if (participantIdentity != null)
                {
                    readRequest.Verification.CustLoyalty[0].MembershipID = participantIdentity.accountIdentifier;

                    readRequest.Verification.TPA_Extensions = new QUASATORProviderObjects.ReadRQ.TPA_ExtensionsType();
                    readRequest.Verification.TPA_Extensions.PCRPin = participantIdentity.accountPassword;
                }


                quasaTorDemographicsRequest.ReadRequests.Items = new object[1];
                quasaTorDemographicsRequest.ReadRequests.Items.SetValue(readRequest, 0);

            }
            catch (Exception)
            {
                throw;
            }

            return quasaTorDemographicsRequest;
        }

        /// <summary>
        /// Same rule as the other validators: both identifier and password must be non-blank,
        /// otherwise the result is PARTICIPANT_ERROR and a Critical log entry.
        /// </summary>
        private ServiceStatus ValidateDemographicsRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceStatus = null;

            try
            {
                if (!String.IsNullOrWhiteSpace(participantIdentity.accountIdentifier) && !String.IsNullOrWhiteSpace(participantIdentity.accountPassword))
                {
                    serviceStatus = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
                else
                {
                    serviceStatus = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new Dictionary<string, string>(), true);
                    EventServiceHelper.MakeLogEntry("Demographics - Missing AccountIdentifier(s)", this.marsEvent, AppDomain.CurrentDomain.FriendlyName,
                        "Missing AccountIdentifier(s)", Severity.Critical);
                }
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// The identity kept here appears in the reply only when validation fails.
        /// </summary>
        private DemographicsSearchResult InitializeDemographicsResponse(ParticipantIdentity participantIdentity)
        {
            DemographicsSearchResult reply = null;

            try
            {
                reply = new DemographicsSearchResult();
                reply.participant = new Participant();

                if (participantIdentity != null)
                {
                    reply.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }

            return reply;
        }

        #endregion

        #region HoldPoints

        /// <summary>
        /// Private, and reached only through the interface wrapper; it reports NOT_IMPLEMENTED.
        /// </summary>
        private HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            HoldPointsSearchResult holdPointsResponse = null;

            try
            {
                this.marsEvent = iEvent;
                holdPointsResponse = new HoldPointsSearchResult();
                holdPointsResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, holdPointsResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return holdPointsResponse;
        }

        #endregion

        #region ServiceStatusCheck

        /// <summary>
        /// Reports NOT_IMPLEMENTED without reaching the provider, so the status says nothing about
        /// the remote service.
        /// </summary>
        private ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            ServiceStausSearchResult serviceStatusCheckResponse = null;

            try
            {
                this.marsEvent = iEvent;
                serviceStatusCheckResponse = new ServiceStausSearchResult();
                serviceStatusCheckResponse.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, serviceStatusCheckResponse, Severity.Information);
            }
            catch
            {
                throw;
            }

            return serviceStatusCheckResponse;
        }

        #endregion

        #region AwardInformation

        /// <summary>
        /// Reports NOT_IMPLEMENTED and logs the result; the participant identity is not read.
        /// </summary>
        public AccountBalancesSearchResult AccountBalances(ParticipantIdentity participantIdentity, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            AccountBalancesSearchResult accountBalances = null;

            try
            {
                this.marsEvent = iEvent;
                accountBalances = new AccountBalancesSearchResult();
                accountBalances.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountBalancesResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, accountBalances, Severity.Information);
            }
            catch
            {
                throw;
            }

            return accountBalances;

        }

        #endregion

        #region TransactionInformation

        /// <summary>
        /// Reports NOT_IMPLEMENTED and logs the result, with no provider call.
        /// </summary>
        public TransactionExtendedSearchResult TransactionHistoryExtended(TransactionExtendedSearchOptions searchOptions, ApplicationData appData, Maritz.MMS.Entities.Performance.Interfaces.IEvent iEvent)
        {
            TransactionExtendedSearchResult transactionHistoryExtended = null;

            try
            {
                this.marsEvent = iEvent;
                transactionHistoryExtended = new TransactionExtendedSearchResult();
                transactionHistoryExtended.status = this.PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryExtendedResponse", this.marsEvent, AppDomain.CurrentDomain.FriendlyName, transactionHistoryExtended, Severity.Information);
            }
            catch
            {
                throw;
            }

            return transactionHistoryExtended;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Parses a status message of the form code|detail|statusMessage. The first segment becomes
        /// StatusCode, or 0 when it is not an integer. The second segment, with parameter keys
        /// substituted, is added to DetailedMessage when populateDetailedMessage is true. The third
        /// becomes StatusMessage. DetailedMessage is a fresh collection each time, so callers such
        /// as GetMarsStatusFromCYRABEXResponse can add to it.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage)
        {
            int statusCode = 0;
            string detailedMessage;

            ServiceStatus serviceStatus = null;

            try
            {
                serviceStatus = new ServiceStatus();
                serviceStatus.DetailedMessage = new Collection<string>();

                string[] messageParts = errorMessage.Split('|');

                if (messageParts.Length > 0)
                {
                    // TryParse leaves 0 on failure, so a message with a non-numeric first segment
                    // yields code 0, the same code the Invoke methods treat as not yet set.
                    serviceStatus.StatusCode = Int32.TryParse(messageParts[0], out statusCode) ? statusCode : 0;

                    if (populateDetailedMessage)
                    {
                        // The message needs at least three pipe-separated segments. Fewer makes
                        // indexing throw IndexOutOfRangeException, even when the detail text is
                        // not requested, because segment 2 is always read.
                        detailedMessage = messageParts[1];

                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, string> keyValuePair in parameters)
                            {
                                // Format with {0} yields the key itself, so the bare key text is
                                // replaced and then every brace is removed. Example: the detail
                                // {ErrorCode} failed with ErrorCode=500 becomes {500} failed and
                                // then 500 failed. Braces are stripped only when parameters has at
                                // least one entry; a null or empty dictionary keeps them.
                                detailedMessage = detailedMessage.Replace(String.Format("{0}", keyValuePair.Key), keyValuePair.Value);
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }

                        serviceStatus.DetailedMessage.Add(detailedMessage);
                    }

                    serviceStatus.StatusMessage = messageParts[2];
                }
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// Same parsing as the three-argument overload, plus a caller-supplied DisplayMessage.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, Dictionary<string, string> parameters, bool populateDetailedMessage, string displayMessage)
        {
            ServiceStatus serviceStatus = null;

            try
            {
                serviceStatus = this.PopulateStatus(errorMessage, parameters, populateDetailedMessage);
                serviceStatus.DisplayMessage = displayMessage;
            }
            catch
            {
                throw;
            }

            return serviceStatus;
        }

        /// <summary>
        /// Returns the first pipe-separated segment as a long, or 0 when the message is blank or
        /// that segment is not a number. It is used to compare a status's code with the SUCCESS
        /// message's code.
        /// </summary>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            long statusCode = 0;
            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    string[] messageParts = errorMessage.Split('|');
                    if (messageParts.Length > 0)
                    {
                        Int64.TryParse(messageParts[0], out statusCode);
                    }
                }
            }
            catch
            {
                throw;
            }

            return statusCode;
        }

        /// <summary>
        /// Finds the first parameter whose name matches ignoring case, by applying ToUpper to both
        /// sides, and returns null when none matches. Parameters with a null name are skipped.
        /// </summary>
        string getAccountParmValue(Collection<AccountParm> parms, string parmName)
        {
            string val = null;
            var parm = parms.Where(ap => ap.parmName != null && ap.parmName.ToUpper() == parmName.ToUpper());

            if (parm.Count() != 0)
                val = parm.ElementAt(0).parmValue;
            return val;
        }

        /// <summary>
        /// Only the stored name is upper-cased, so componentName must be passed in upper case, as
        /// P_SHIPSUR and P_DELSELL are; then p_delsell in the data still matches. Returns the first
        /// match's value, or an empty string when none exists.
        /// </summary>
        string getBillableComponentValue(Collection<BillableComponent> billableComponents, string componentName)
        {
            var parm = billableComponents.Where(ap => ap.componentName != null && ap.componentName.ToUpper() == componentName);
            if (parm.Count() != 0)
                return parm.ElementAt(0).componentValue;
            return "";
        }

        /// <summary>
        /// Parses the outgoing SOAP text and blanks the elements listed in the SensitiveInfo
        /// setting before the text is logged. Text that is not well-formed XML is returned
        /// unchanged. When SensitiveInfo has entries, the result is the reserialized XML with the
        /// matched elements emptied.
        /// </summary>
        private string MaskSensitiveInfo(string message)
        {
            string filteredData = string.Empty;

            try
            {

                if (!string.IsNullOrWhiteSpace(message))
                {
                    XElement xsensitiveMessage;
                    try
                    {
                        // A parse failure returns the original text, so a non-XML message is
                        // logged as it is.
                        xsensitiveMessage = XElement.Parse(message);
                    }
                    catch
                    {
                        return message;
                    }

                    string sensitiveInfo = string.Empty;
                    // Used only for its name table, which backs the namespace manager; the reader
                    // itself never advances.
                    var reader = XmlReader.Create(new StringReader(message));

                    if (ConfigurationManager.AppSettings["SensitiveInfo"] != null)
                    {
                        sensitiveInfo = ConfigurationManager.AppSettings["SensitiveInfo"];
                    }


                    if (!string.IsNullOrWhiteSpace(sensitiveInfo) && reader != null)
                    {
                        string[] sensitiveInfoBreak = null;
                        string[] sensitiveInfoAttribsSegments = null;
                        string nameSpace = string.Empty;
                        string xPath = string.Empty;
                        string unitDepthStr = string.Empty;
                        string token = string.Empty;
                        int unitDepth = 0;

                        XmlNameTable nt = reader.NameTable;
                        XmlNamespaceManager namespaceManager = new XmlNamespaceManager(nt);

                        // Entries are separated by ; and each has four |-separated parts:
                        // namespace, path, depth and token. Example: ns|A/B|4|CLEAR blanks every B
                        // under A in namespace ns whose nesting depth is 4.
                        sensitiveInfoBreak = sensitiveInfo.Split(';');
                        if (sensitiveInfoBreak != null && sensitiveInfoBreak.Length > 0)
                        {
                            foreach (var sensitiveInfoAttribs in sensitiveInfoBreak)
                            {
                                sensitiveInfoAttribsSegments = sensitiveInfoAttribs.Split('|');

                                // Entries with fewer than four parts are skipped, and parts after
                                // the fourth are ignored.
                                if (sensitiveInfoAttribsSegments != null && sensitiveInfoAttribsSegments.Length > 3)
                                {
                                    nameSpace = sensitiveInfoAttribsSegments[0];
                                    xPath = sensitiveInfoAttribsSegments[1];
                                    unitDepthStr = sensitiveInfoAttribsSegments[2];
                                    token = sensitiveInfoAttribsSegments[3];

                                    // A depth that is not an integer skips the entry.
                                    if (int.TryParse(unitDepthStr, out unitDepth))
                                    {
                                        // Prefix a is rebound for each entry, so every entry can
                                        // name its own namespace. The path is rewritten step by
                                        // step, so A/B becomes //a:A/a:B.
                                        namespaceManager.AddNamespace("a", nameSpace);
                                        xPath = xPath.Replace("/", "/a:");
                                        var selections = xsensitiveMessage.XPathSelectElements("//a:" + xPath, namespaceManager);

                                        if (selections != null)
                                        {
                                            // AncestorsAndSelf counts the element and every
                                            // ancestor, so the root is depth 1, a direct child is
                                            // depth 2, and so on. With an Envelope root, Header is
                                            // depth 2 and its child is depth 3.
                                            foreach (var xe in selections.Where(xe => xe.AncestorsAndSelf().Count().Equals(unitDepth)))
                                            {
                                                // CLEAR is the only token acted on; any other token
                                                // leaves the matched elements intact.
                                                if (xe != null && token == "CLEAR")
                                                {
                                                    this.Clear(xe);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The whole element tree is reserialized, so the logged text is
                        // reformatted with indentation and may differ in layout from what was
                        // sent.
                        filteredData = xsensitiveMessage.ToString();
                    }

                }
            }
            catch
            {

            }

            return filteredData;

        }

        /// <summary>
        /// Setting Value replaces all child content, text and nested elements alike, with empty
        /// text, so a matched parent element loses its whole subtree, not just its own text.
        /// </summary>
        private void Clear(XElement node)
        {
            if (node != null)
            {
                node.Value = String.Empty;
            }

        }

        #endregion

        #endregion

        #region Methods (Public)

        /// <summary>
        /// Standard dispose pattern: runs the managed path and suppresses the finalizer, so
        /// ~QUASATORPointBankService no longer runs for this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
