/*
 * Adapts the MMS points-bank interface to a remote loyalty REST API called over HTTPS with a
 * client certificate. Each public ImplementationDataObject entry point unwraps MethodData and
 * calls a typed overload inside a catch that turns any exception into a PROCESS_FAILURE status.
 * The typed overloads follow the same steps: validate, build the request, invoke the provider, map
 * the response. The member lookups first trade the caller's base64 SAML assertion for tokens,
 * redeem refreshes its stored token once on an authorization error, and return and cancel post
 * without a bearer token. The fields marsEvent and providerEvent carry monitoring state between
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Helpers;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.PointsBank;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.Performance.Interfaces;
using Newtonsoft.Json;
using IxdeDex.ProviderObjects;
using MarsFramework.Cryptography;
using System.Net;
using ParamList = System.Collections.Generic.Dictionary<string, string>;

namespace IxdeDex
{
    /// <summary>
    /// Implements IPointsBankImpl. It derives from MarshalByRefObject, so callers in another
    /// application domain use it through a proxy rather than a copy. Eight of the operations make
    /// no provider call and answer NOT_IMPLEMENTED: reversal, issue, transaction history, extended
    /// history, hold, status check, account balances and balances by description. Account info,
    /// demographics, point balance, redeem, return and cancel call the provider.
    /// </summary>
    public class IxdeDexPointBankService : MarshalByRefObject, IPointsBankImpl, IDisposable
    {
        #region Global Variables
        /// <summary>
        /// Monitoring event of the current caller. Every typed operation overwrites it on entry.
        /// Validation logging, the interface wrappers' catch blocks and InitializeProviderEvent all
        /// read it, so it must be set before any of them run. On an instance reused across calls,
        /// it holds the event of the most recent call.
        /// </summary>
        private IEvent marsEvent;
        /// <summary>
        /// Child event for the one outbound HTTP call in progress. InitializeProviderEvent replaces
        /// it and UpdateProviderEvent closes it, so each Invoke method must call them in that
        /// order. On a fresh instance it is null until the first InitializeProviderEvent.
        /// </summary>
        private IEvent providerEvent;

        /// <summary>
        /// Shared JavaScriptSerializer that parses every provider JSON body into ProviderObjects
        /// types. Request bodies are serialized with separate new instances instead.
        /// </summary>
        private JavaScriptSerializer serializer = new JavaScriptSerializer();

        /// <summary>
        /// Set once by Dispose(bool); no member shown reads it afterwards.
        /// </summary>
        private bool disposed;
        #endregion

        #region Implementations

        #region Interface Methods

        #region Account Info
        /// <summary>
        /// Entry point for the account-info operation. MethodData is cast with as, so an object of
        /// another type becomes null and reaches validation, which answers PARTICIPANT_ERROR
        /// instead of throwing.
        /// </summary>
        public AccountInfoSearchResult AccountInfo(ImplementationDataObject data)
        {
            AccountInfoSearchResult result = null;

            try
            {
                // The typed overload stores data.iEvent in marsEvent as its first step, so the
                // catch below logs against that event for any failure after that point. If data
                // itself is null, the dereference throws first, and marsEvent still holds an
                // earlier call's event or null.
                result = AccountInfo(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                // When the overload throws, the assignment in the try never completes, so this
                // creates an empty result to carry the failure status. No participant data is
                // returned on this path.
                if (result == null)
                {
                    result = new AccountInfoSearchResult();
                }

                // These three parameters fill the PROCESS_FAILURE detail text in PopulateStatus.
                // That method replaces each key text it finds with its value and then strips the
                // braces.
                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                // ErrorCode is the integer before the first '|' of the PROCESS_FAILURE entry,
                // rendered as text. A non-numeric first part would yield "0".
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                // The caller learns of the failure only through this status and the Critical log
                // entry that follows.
                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region Cancel Points
        /// <summary>
        /// Entry point for cancellation. The typed CancelPoints overload is private, so this
        /// wrapper is the only route to it from outside the class. Failures are converted exactly
        /// as in the AccountInfo wrapper.
        /// </summary>
        public CancelPointsSearchResult CancelPoints(ImplementationDataObject data)
        {
            CancelPointsSearchResult result = null;

            try
            {
                // A MethodData that is not CancelPointsSearchOptions arrives as null.
                // ValidateCancelPointsRequest then reports PARTICIPANT_ERROR without calling the
                // provider.
                result = CancelPoints(data.MethodData as CancelPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    // The result holds nothing but the failure status set below; no
                    // transactionInformation is returned.
                    result = new CancelPointsSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region Demographics
        /// <summary>
        /// Entry point for demographics. The wrapping matches AccountInfo: any exception becomes
        /// PROCESS_FAILURE, and the failure result carries no participant.
        /// </summary>
        public DemographicsSearchResult Demographics(ImplementationDataObject data)
        {
            DemographicsSearchResult result = null;

            try
            {
                // A MethodData that is not a ParticipantIdentity becomes null, which validation
                // rejects with PARTICIPANT_ERROR.
                result = Demographics(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new DemographicsSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region Point Balance
        /// <summary>
        /// Entry point for the point balance lookup. Any exception from the typed overload becomes
        /// a PROCESS_FAILURE result plus a Critical log entry against marsEvent.
        /// </summary>
        public PointBalanceSearchResult PointBalance(ImplementationDataObject data)
        {
            PointBalanceSearchResult result = null;

            try
            {
                // The typed overload performs the SAML exchange and the member lookup;
                // certificate, configuration and decoding failures it rethrows land in this catch.
                result = PointBalance(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new PointBalanceSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region RedeemPoints
        /// <summary>
        /// Entry point for redemption. The redeem path splits accountPassword for its bearer token,
        /// and validation does not check that value, so a null accountPassword throws there and
        /// surfaces here as PROCESS_FAILURE.
        /// </summary>
        public RedeemPointsSearchResult RedeemPoints(ImplementationDataObject data)
        {
            RedeemPointsSearchResult result = null;

            try
            {
                // A MethodData that is not RedeemPointsSearchOptions becomes null and fails
                // validation with PARTICIPANT_ERROR.
                result = RedeemPoints(data.MethodData as RedeemPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new RedeemPointsSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region ReturnPoints
        /// <summary>
        /// Entry point for point returns. The catch creates the result without the null test the
        /// sibling wrappers use; the outcome is the same, because the assignment never completed
        /// when an exception arrives.
        /// </summary>
        public ReturnPointsSearchResult ReturnPoints(ImplementationDataObject data)
        {
            ReturnPointsSearchResult result = null;

            try
            {
                // The typed overload posts to the same provider endpoint that cancellation uses.
                result = ReturnPoints(data.MethodData as ReturnPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                result = new ReturnPointsSearchResult();

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region ReversePoints
        /// <summary>
        /// Reversal makes no provider call: the typed overload only builds a NOT_IMPLEMENTED
        /// status. This catch therefore runs only if data is null or if status building or logging
        /// throws.
        /// </summary>
        public ReversePointsSearchResult ReversePoints(ImplementationDataObject data)
        {
            ReversePointsSearchResult result = null;

            try
            {
                result = ReversePoints(data.MethodData as ReversePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new ReversePointsSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region TransactionHistory
        /// <summary>
        /// Transaction history is not backed by a provider call. The typed overload answers
        /// NOT_IMPLEMENTED, and this wrapper only adds exception conversion.
        /// </summary>
        public TransactionSearchResult TransactionHistory(ImplementationDataObject data)
        {
            TransactionSearchResult result = null;

            try
            {
                result = TransactionHistory(data.MethodData as TransactionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new TransactionSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region ServiceStatusCheck
        /// <summary>
        /// Status check entry point. The typed overload answers NOT_IMPLEMENTED without contacting
        /// the provider, so a result from here says nothing about the provider's availability.
        /// </summary>
        public ServiceStausSearchResult ServiceStatusCheck(ImplementationDataObject data)
        {
            ServiceStausSearchResult result = null;

            try
            {
                result = ServiceStatusCheck(data.MethodData as ServiceStatusCheckSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new ServiceStausSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region HoldPoints
        /// <summary>
        /// Hold entry point. Points are never held with the provider; the typed overload answers
        /// NOT_IMPLEMENTED.
        /// </summary>
        public HoldPointsSearchResult HoldPoints(ImplementationDataObject data)
        {
            HoldPointsSearchResult result = null;

            try
            {
                result = HoldPoints(data.MethodData as HoldPointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new HoldPointsSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region IssuePoints
        /// <summary>
        /// Issue entry point. No points are issued; the typed overload answers NOT_IMPLEMENTED.
        /// </summary>
        public IssuePointsSearchResult IssuePoints(ImplementationDataObject data)
        {
            IssuePointsSearchResult result = null;

            try
            {
                result = IssuePoints(data.MethodData as IssuePointsSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new IssuePointsSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region AccountBalances
        /// <summary>
        /// Account balances entry point, answered NOT_IMPLEMENTED by the typed overload. Balances
        /// are available only through PointBalance and AccountInfo.
        /// </summary>
        public AccountBalancesSearchResult AccountBalances(ImplementationDataObject data)
        {
            AccountBalancesSearchResult result = null;

            try
            {
                result = AccountBalances(data.MethodData as ParticipantIdentity, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new AccountBalancesSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region TransactionHistoryExtended
        /// <summary>
        /// Extended transaction history entry point, answered NOT_IMPLEMENTED by the typed
        /// overload.
        /// </summary>
        public TransactionExtendedSearchResult TransactionHistoryExtended(ImplementationDataObject data)
        {
            TransactionExtendedSearchResult result = null;

            try
            {
                result = TransactionHistoryExtended(data.MethodData as TransactionExtendedSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new TransactionExtendedSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #region AccountBalancesByDescription
        /// <summary>
        /// Balances-by-description entry point, answered NOT_IMPLEMENTED by the typed overload.
        /// </summary>
        public AccountBalancesByDescriptionSearchResult AccountBalancesByDescription(ImplementationDataObject data)
        {
            AccountBalancesByDescriptionSearchResult result = null;

            try
            {
                result = AccountBalancesByDescription(data.MethodData as AccountBalancesByDescriptionSearchOptions, data.appData, data.iEvent);
            }
            catch (Exception ex)
            {
                if (result == null)
                {
                    result = new AccountBalancesByDescriptionSearchResult();
                }

                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PROCESS_FAILURE).ToString());
                parameters.Add("ErrorDescription", "ProcessingError");

                result.status = PopulateStatus(ErrorFields.PROCESS_FAILURE, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("ProcessingError", marsEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);

                return result;
            }

            return result;
        }
        #endregion

        #endregion

        #region Account Info

        /// <summary>
        /// The AccountInfo method is used retrieve the participant information provided.
        /// </summary>
        /// <param name="participantIdentity">Class holding participant specific data you need to determine points bank account information for the participant.
        /// accountPassword is expected to be SAML exchange.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>AccountInfoSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant information.</returns>
        public AccountInfoSearchResult AccountInfo(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if InitializeAccountInfoResponse throws, in which case the exception
            // propagates to the wrapper.
            AccountInfoSearchResult result = null;

            try
            {
                // Stored first because validation logging, the provider event chain and the outer
                // wrapper's catch all read marsEvent.
                marsEvent = iEvent;
                // Pre-filled result echoing the caller's identity. It is returned only when
                // validation fails; on success ProcessAccountInfoResponse replaces it entirely.
                result = InitializeAccountInfoResponse(participantIdentity);
                ServiceStatus requestValidationStatus = ValidateAccountInfoRequest(participantIdentity);

                // Codes are compared as numbers. The code parsed from the SUCCESS entry equals the
                // StatusCode that PopulateStatus stored, since both come from the same text.
                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    result = ProcessAccountInfoResponse(participantIdentity);
                }
                else
                {
                    result.status = requestValidationStatus;
                }
            }
            catch
            {
                // A bare rethrow keeps the original stack trace. The interface wrapper converts
                // the exception into PROCESS_FAILURE.
                throw;
            }

            return result;
        }

        /// <summary>
        /// Builds an empty result with a Participant, so callers can set status without null
        /// checks. A null identity leaves participantIdentity unset rather than failing.
        /// </summary>
        private AccountInfoSearchResult InitializeAccountInfoResponse(ParticipantIdentity participantIdentity)
        {
            AccountInfoSearchResult result = null;

            try
            {
                result = new AccountInfoSearchResult();
                result.participant = new Participant();

                if (participantIdentity != null)
                {
                    result.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Checks only that accountPassword is valid base64. The decoded bytes pass through
        /// Encoding.UTF8.GetString, which by default replaces invalid sequences instead of
        /// rejecting them, and the text is discarded. It returns null when decoding succeeds, which
        /// callers read as a pass. A FormatException yields a PARTICIPANT_ERROR status; other
        /// exceptions propagate.
        /// </summary>
        private ServiceStatus TestConvertFromBase64(ParticipantIdentity participantIdentity)
        {
            ServiceStatus result = null;

            //HO-URL uses 1 parameter: accountPassword which is expected to be SAML exchange
            //This code checks for viable base 64 string with SAML exchange in it
            try
            {
                // Precondition: accountPassword is non-null, which every validator checks before
                // calling. As an example, "abc" fails here with FormatException because its length
                // is not a multiple of four.
                Encoding.UTF8.GetString(Convert.FromBase64String(participantIdentity.accountPassword));
            }
            catch (FormatException convertFailure)
            {
                // ErrorDescription names this check, so the detailed message identifies which step
                // rejected the request.
                ParamList parameters = new ParamList();
                parameters.Add("ExternalServiceCallName", "IxdeDex");
                parameters.Add("ErrorCode", GetStatusCodeFromErrorMessage(ErrorFields.PARTICIPANT_ERROR).ToString());
                parameters.Add("ErrorDescription", "TestConvertFromBase64");

                // The status is created only on this failure path; on success the method returns
                // the null it started with.
                result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, parameters, true);

                //Entry into MMS Monitor DB Service Queue
                EventServiceHelper.MakeLogEntry("Argument Format Failure (accountPassword)", marsEvent, convertFailure, AppDomain.CurrentDomain.FriendlyName, Obvifen.MMS.Entities.Performance.Severity.Critical);

                return result;
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Applies two gates in order: an identity with non-blank accountPassword, then a
        /// base64-decodable accountPassword. accountIdentifier is not required here, because the
        /// process step derives it from the decoded assertion.
        /// </summary>
        private ServiceStatus ValidateAccountInfoRequest(ParticipantIdentity participantIdentity)
        {
            //HO-URL uses 1 parameter: accountPassword which is expected to be SAML exchange
            //This code checks for viable SAML exchange
            ServiceStatus result = null;

            try
            {
                // IsNullOrWhiteSpace also rejects a password consisting only of spaces, so such
                // input never reaches the base64 test.
                if (participantIdentity == null || string.IsNullOrWhiteSpace(participantIdentity.accountPassword))
                {
                    // A missing identity or password yields PARTICIPANT_ERROR plus a Critical log
                    // entry, and the base64 test is skipped.
                    result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("Account Info - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Critical);
                }
                else
                {
                    // A null return from TestConvertFromBase64 means decoding succeeded.
                    result = TestConvertFromBase64(participantIdentity);
                    if (result == null)
                    {
                        // Null parameters skip placeholder substitution in PopulateStatus; only
                        // the code, detail and status text of the SUCCESS entry are used.
                        result = PopulateStatus(ErrorFields.SUCCESS, null, true);
                    }
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Runs two provider calls in sequence. The SAML exchange yields an access token and a
        /// refresh token, and the member lookup is then authorized with the access token. Provider
        /// errors in either response are mapped through GetMarsStatusFromIxdeDexResponse using only
        /// the first error. A transport failure passes its own status through unchanged, and the
        /// lookup is skipped when the exchange fails.
        /// </summary>
        private AccountInfoSearchResult ProcessAccountInfoResponse(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceCallStatus;
            AccountInfoResponse ixdeDexResponse;
            AccountInfoSearchResult result;
            SAMLExchangeRequest samlExchangeRequest;
            SAMLExchangeResponse samlExchangeResponse;
            // Stays empty if the exchange succeeds at the transport level but returns no response
            // object; the lookup then sends "Bearer " with no token.
            string accessToken = "";

            //Invoke IxdeDex Interface
            try
            {
                result = new AccountInfoSearchResult();

                // The request carries the caller's base64 assertion unchanged, plus the response
                // type and grant type from configuration.
                samlExchangeRequest = BuildSAMLExchangeRequest(participantIdentity);
                // serviceCallStatus reports only whether the HTTP exchange completed. Rejection of
                // the assertion by the provider arrives in samlExchangeResponse.errors.
                samlExchangeResponse = InvokeIxdeDexForSamlExchange(samlExchangeRequest, out serviceCallStatus);

                // Writes the identifier extracted from the decoded assertion onto the caller's own
                // ParticipantIdentity. This happens before the exchange status is checked, so it
                // runs even when the exchange failed; the members URI below is built from this
                // value.
                participantIdentity.accountIdentifier = GetAccountIdentifier(participantIdentity.accountPassword);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (samlExchangeResponse != null)
                    {
                        if (samlExchangeResponse.errors != null && samlExchangeResponse.errors.Count() > 0)
                        {
                            // Only the first provider error decides the status, and the member
                            // lookup is not attempted.
                            result.status = GetMarsStatusFromIxdeDexResponse(samlExchangeResponse.errors[0].code, samlExchangeResponse.errors[0].message);
                            return result;
                        }
                        else
                        {
                            accessToken = samlExchangeResponse.accessToken;
                        }
                    }
                }
                else
                {
                    // The TIMEOUT or SUBSYTEM_EXCEPTION status from the exchange is returned as
                    // is.
                    result.status = serviceCallStatus;
                    return result;
                }

                // The second call; its status replaces the exchange status held in
                // serviceCallStatus.
                ixdeDexResponse = InvokeIxdeDexForAccountInfo(participantIdentity, accessToken, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (ixdeDexResponse != null)
                    {
                        if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                        {
                            // The provider's first error code chooses the MMS status, and its
                            // message becomes DisplayMessage.
                            result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                        }
                        else if (ixdeDexResponse.memberDetails != null)
                        {
                            // A fresh Participant replaces the pre-filled one, so nothing the
                            // caller supplied is echoed back. Only values from memberDetails and
                            // the two tokens are returned.
                            result.participant = new Participant();
                            result.participant.participantIdentity = new ParticipantIdentity();

                            result.participant.participantIdentity.accountIdentifier = ixdeDexResponse.memberDetails.accountNumber;
                            // accountPassword is returned as accessToken::refreshToken.
                            // RedeemPoints later splits it on "::", taking index 0 as the bearer
                            // token and index 1 for a refresh. For example, tokens T1 and R1 give
                            // "T1::R1".
                            result.participant.participantIdentity.accountPassword = samlExchangeResponse.accessToken + "::" + samlExchangeResponse.refreshToken;

                            // The balance object is created only when the summary holds at least
                            // one point entry. A summary without any POINTS entry still produces
                            // an empty ParticipantPointBalance.
                            if (ixdeDexResponse.memberDetails != null && ixdeDexResponse.memberDetails.pointSummary != null &&
                                ixdeDexResponse.memberDetails.pointSummary.points != null && ixdeDexResponse.memberDetails.pointSummary.points.Count() > 0)
                            {
                                result.participant.pointBalance = new ParticipantPointBalance();

                                // pointTypeCode is compared after ToUpper, so "points" and
                                // "POINTS" both match, and entries with a null code are skipped.
                                // The balance keeps the provider's string form.
                                IEnumerable<string> availableBalance = ixdeDexResponse.memberDetails.pointSummary.points.Where(e => e.pointTypeCode != null && e.pointTypeCode.ToUpper() == "POINTS").Select(e => e.pointsAvailable);

                                if (availableBalance != null && availableBalance.Count() > 0)
                                {
                                    // With several POINTS entries, only the first in response
                                    // order is used.
                                    result.participant.pointBalance.pointBalance = availableBalance.First();
                                }
                            }

                            // Within this branch accountParms is always created; it is empty when
                            // there are neither segments nor a tier.
                            result.participant.participantIdentity.accountParms = new Collection<AccountParm>();

                            // ProductSegment is added only when the member has at least one
                            // segment, so a member without segments gets no ProductSegment at all
                            // rather than Consumer.
                            if (ixdeDexResponse.memberDetails.segments != null && ixdeDexResponse.memberDetails.segments.Count() > 0)
                            {
                                AccountParm participantType = new AccountParm();
                                participantType.parmName = "ProductSegment";

                                // Team-Member applies when any segment code, upper-cased, equals
                                // TM, TMVP, TMH, TMQA, TMBP, TMGM or TMV; segments with a null
                                // code are ignored. For example, codes ["abc", "tmh"] match
                                // through "TMH", while ["TMX"] gives Consumer because matching is
                                // exact, not by prefix.
                                if (ixdeDexResponse.memberDetails.segments.Any(a => a.segmentCode != null && (a.segmentCode.ToUpper() == "TM" || a.segmentCode.ToUpper() == "TMVP" || a.segmentCode.ToUpper() == "TMH" || a.segmentCode.ToUpper() == "TMQA" || a.segmentCode.ToUpper() == "TMBP" || a.segmentCode.ToUpper() == "TMGM" || a.segmentCode.ToUpper() == "TMV")))
                                {
                                    participantType.parmValue = "Team-Member";
                                }
                                else
                                {
                                    participantType.parmValue = "Consumer";
                                }

                                result.participant.participantIdentity.accountParms.Add(participantType);
                            }

                            // ProductSubSegment carries tierCode exactly as received, which can
                            // itself be null when a tier object exists.
                            if (ixdeDexResponse.memberDetails.tier != null)
                            {
                                AccountParm tier = new AccountParm();
                                tier.parmName = "ProductSubSegment";
                                // No mapping or case change is applied to the tier code.
                                tier.parmValue = ixdeDexResponse.memberDetails.tier.tierCode;

                                result.participant.participantIdentity.accountParms.Add(tier);
                            }

                            // Contact information is built even when both name fields are null.
                            result.participant.contactInformation = new IndividualInformation();
                            result.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            result.participant.contactInformation.contactInformation.contactName = new ContactName();

                            result.participant.contactInformation.contactInformation.contactName.firstName = ixdeDexResponse.memberDetails.firstName;
                            result.participant.contactInformation.contactInformation.contactName.lastName = ixdeDexResponse.memberDetails.lastName;

                            // Email precedence is the first HOME address, then the first WORK
                            // address, then the first address of any type, including entries whose
                            // type is null. Type matching is case-insensitive through ToUpper.
                            if (ixdeDexResponse.memberDetails.emailAddresses != null && ixdeDexResponse.memberDetails.emailAddresses.Count() > 0)
                            {
                                IEnumerable<string> email = ixdeDexResponse.memberDetails.emailAddresses.Where(e => e.emailAddressType != null && e.emailAddressType.ToUpper() == "HOME").Select(e => e.emailAddress);

                                if (email != null && email.Count() > 0)
                                {
                                    result.participant.contactInformation.contactInformation.emailAddress = email.First();
                                }
                                else
                                {
                                    email = ixdeDexResponse.memberDetails.emailAddresses.Where(e => e.emailAddressType != null && e.emailAddressType.ToUpper() == "WORK").Select(e => e.emailAddress);

                                    if (email != null && email.Count() > 0)
                                    {
                                        result.participant.contactInformation.contactInformation.emailAddress = email.First();
                                    }
                                    else
                                    {
                                        // Reached only with a non-empty list, so First does not
                                        // throw here, though the selected address string can be
                                        // null.
                                        result.participant.contactInformation.contactInformation.emailAddress = ixdeDexResponse.memberDetails.emailAddresses.Select(e => e.emailAddress).First();
                                    }
                                }
                            }

                            // contactNumbers is created only when phoneNumbers has entries. It
                            // then holds at most one number per type, in the fixed order Work,
                            // Home, Mobile, Fax. Types other than BUSINESS, HOME, MOBILE and FAX
                            // are dropped, so the collection can end up empty.
                            if (ixdeDexResponse.memberDetails.phoneNumbers != null && ixdeDexResponse.memberDetails.phoneNumbers.Count > 0)
                            {
                                result.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                                // BUSINESS maps to PhoneType.Work. When a type appears more than
                                // once, only its first number is kept.
                                IEnumerable<string> workPhoneNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "BUSINESS").Select(p => p.phoneNumber);

                                if (workPhoneNumber != null && workPhoneNumber.Count() > 0)
                                {
                                    ContactNumber workPhone = new ContactNumber();
                                    workPhone.phoneNumber = workPhoneNumber.First();
                                    workPhone.phoneType = PhoneType.Work;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(workPhone);
                                }

                                // Each type is queried separately, so a list holding one BUSINESS
                                // and one HOME number yields two ContactNumber entries.
                                IEnumerable<string> homePhoneNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "HOME").Select(p => p.phoneNumber);

                                if (homePhoneNumber != null && homePhoneNumber.Count() > 0)
                                {
                                    ContactNumber homePhone = new ContactNumber();
                                    homePhone.phoneNumber = homePhoneNumber.First();
                                    homePhone.phoneType = PhoneType.Home;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(homePhone);
                                }

                                IEnumerable<string> mobilePhoneNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "MOBILE").Select(p => p.phoneNumber);

                                if (mobilePhoneNumber != null && mobilePhoneNumber.Count() > 0)
                                {
                                    ContactNumber mobilePhone = new ContactNumber();
                                    mobilePhone.phoneNumber = mobilePhoneNumber.First();
                                    mobilePhone.phoneType = PhoneType.Mobile;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(mobilePhone);
                                }

                                IEnumerable<string> faxNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "FAX").Select(p => p.phoneNumber);

                                if (faxNumber != null && faxNumber.Count() > 0)
                                {
                                    ContactNumber fax = new ContactNumber();
                                    fax.phoneNumber = faxNumber.First();
                                    fax.phoneType = PhoneType.Fax;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(fax);
                                }
                            }

                            // Only one postal address is returned: the first HOME, else the first
                            // BUSINESS, else the first in the list regardless of type.
                            if (ixdeDexResponse.memberDetails.memberAddresses != null && ixdeDexResponse.memberDetails.memberAddresses.Count() > 0)
                            {
                                MemberAddress memberAddress;

                                IEnumerable<MemberAddress> homeAddressObj = ixdeDexResponse.memberDetails.memberAddresses.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "HOME");

                                if (homeAddressObj != null && homeAddressObj.Count() > 0)
                                {
                                    memberAddress = homeAddressObj.First();
                                }
                                else
                                {
                                    IEnumerable<MemberAddress> businessAddressObj = ixdeDexResponse.memberDetails.memberAddresses.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "BUSINESS");

                                    if (businessAddressObj != null && businessAddressObj.Count() > 0)
                                    {
                                        memberAddress = businessAddressObj.First();
                                    }
                                    else
                                    {
                                        // The list was checked to be non-empty above, so First
                                        // does not throw.
                                        memberAddress = ixdeDexResponse.memberDetails.memberAddresses.First();
                                    }
                                }

                                // The addresses collection exists only when the provider sent at
                                // least one address.
                                result.participant.contactInformation.contactInformation.addresses = new Collection<Address>();

                                // Fields are copied directly with no validation or formatting:
                                // stateCode becomes stateProvince and zip becomes postalCode.
                                Address postaladdress = new Address();
                                postaladdress.addressLine1 = memberAddress.address1;
                                postaladdress.addressLine2 = memberAddress.address2;
                                postaladdress.city = memberAddress.city;
                                postaladdress.countryCode = memberAddress.countryCode;
                                postaladdress.stateProvince = memberAddress.stateCode;
                                postaladdress.postalCode = memberAddress.zip;

                                result.participant.contactInformation.contactInformation.addresses.Add(postaladdress);
                            }

                            // SUCCESS is reported once memberDetails was present, whichever
                            // optional parts were missing.
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                        }
                        else
                        {
                            // A response with neither errors nor memberDetails is treated as a
                            // subsystem failure rather than an empty success.
                            result.status = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                        }
                    }
                }
                else
                {
                    // The lookup's transport failure status is returned; the exchange already
                    // succeeded at this point.
                    result.status = serviceCallStatus;
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Performs the members GET and does not throw for transport problems. It returns the
        /// parsed response with SUCCESS, or null with TIMEOUT or SUBSYTEM_EXCEPTION. Provider
        /// rejections travel inside the response's errors list, not in serviceCallStatus.
        /// </summary>
        private AccountInfoResponse InvokeIxdeDexForAccountInfo(ParticipantIdentity participantIdentity, string accessToken, out ServiceStatus serviceCallStatus)
        {
            AccountInfoResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();
            string resourceEndpointUri = string.Empty;

            try
            {
                // Opens a child monitoring event named IxdeDex.Members under marsEvent;
                // UpdateProviderEvent below closes it.
                InitializeProviderEvent(marsEvent, "Members");
                // The log entry records the identifier extracted from the assertion, which the URI
                // also uses.
                EventServiceHelper.MakeLogEntry("Sending AccountInfo Request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, participantIdentity.accountIdentifier, Obvifen.MMS.Entities.Performance.Severity.Informational);
                // The start time is reset after the log entry, so the recorded duration covers
                // only the HTTP exchange.
                providerEvent.StartDateTime = DateTime.Now;

                // Each call gets a new certificate-bearing client; see BuildHttpClient for the
                // settings it reads.
                HttpClient httpClient = BuildHttpClient();
                // Partner-Program-Code comes from configuration; a missing setting adds the header
                // with a null value.
                httpClient.DefaultRequestHeaders.Add("Partner-Program-Code", ConfigurationManager.AppSettings["PartnerProgramCode"]);
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                // Reads, through reflection, the static set of header names that
                // HttpRequestHeaders refuses, trying the .NET Framework field name first and then
                // the .NET Core one.
                var invalidHeadersField = typeof(HttpRequestHeaders).GetField("invalidHeaders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) // .NET
                    ?? typeof(HttpRequestHeaders).GetField("s_invalidHeaders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ; // .NET Core

                // Removing Content-Type from that static set affects every HttpRequestHeaders
                // instance in the process, not just this client. It lets the next line place
                // Content-Type on the GET's default request headers, where it is otherwise
                // rejected as a content header.
                if (invalidHeadersField != null)
                    ((HashSet<string>)invalidHeadersField.GetValue(null)).Remove("Content-Type");

                // TryAddWithoutValidation does not throw; if the header is still refused, it
                // returns false and the request goes out without Content-Type.
                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");

                // MembersUri is a format string whose {0} receives the identifier, resolved
                // against BaseAddress when relative. For example, a template "members/{0}" with
                // identifier "123" gives "members/123".
                resourceEndpointUri = string.Format(ConfigurationManager.AppSettings["MembersUri"], participantIdentity.accountIdentifier);

                // Blocks the calling thread until the response arrives or the client Timeout
                // elapses.
                HttpResponseMessage response = httpClient.GetAsync(resourceEndpointUri).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                // Three response shapes are handled. A 2xx body is the bare member object and gets
                // wrapped. A non-2xx body is expected to carry an errors list. An empty non-2xx
                // body becomes a synthetic error with code "0" and the HTTP reason phrase, which
                // GetMarsStatusFromIxdeDexResponse maps to SUBSYTEM_EXCEPTION.
                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = new AccountInfoResponse();
                    ixdeDexResponse.memberDetails = serializer.Deserialize<MemberDetails>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<AccountInfoResponse>(json);
                }
                else
                {
                    // The synthetic code "0" is what routes this case to SUBSYTEM_EXCEPTION in the
                    // error mapping.
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new AccountInfoResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                // Closes the provider event as Out before the response is logged.
                UpdateProviderEvent(Mode.Out);
                EventServiceHelper.MakeLogEntry("Received AccountInfo Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexResponse, Severity.Informational);

                // SUCCESS means a response was obtained and parsed, even if it carries provider
                // errors.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                // Marks the provider event as Error; the null response tells the caller nothing
                // usable was received.
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                // Certificate lookup, configuration, HTTP and JSON failures all end here as
                // SUBSYTEM_EXCEPTION.
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }

        #endregion

        #region Demographics

        /// <summary>
        /// The Demographics method is used retrieve the participant demographics information provided.
        /// </summary>
        /// <param name="participantIdentity">Class holding participant specific data you need to determine points bank account information for the participant.
        /// accountPassword is expected to be SAML exchange.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>DemographicsSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant demographic information.</returns>
        public DemographicsSearchResult Demographics(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if the initializer throws.
            DemographicsSearchResult result = null;

            try
            {
                // Set before validation, because ValidateDemographicsRequest logs against
                // marsEvent.
                marsEvent = iEvent;
                // A result echoing the caller's identity, kept only if validation fails.
                result = InitializeDemographicsResponse(participantIdentity);
                ServiceStatus requestValidationStatus = ValidateDemographicsRequest(participantIdentity);

                // Same numeric comparison against the SUCCESS code as in AccountInfo.
                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // On success the pre-filled result is discarded in favour of the mapped
                    // provider data.
                    result = ProcessDemographicsResponse(participantIdentity);
                }
                else
                {
                    result.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same shape as InitializeAccountInfoResponse: an empty Participant, with the identity
        /// attached when one is given.
        /// </summary>
        private DemographicsSearchResult InitializeDemographicsResponse(ParticipantIdentity participantIdentity)
        {
            DemographicsSearchResult result = null;

            try
            {
                result = new DemographicsSearchResult();
                result.participant = new Participant();

                if (participantIdentity != null)
                {
                    result.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same gates as ValidateAccountInfoRequest, in the same order; only the log text differs.
        /// </summary>
        private ServiceStatus ValidateDemographicsRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus result = null;

            //HO-URL uses 1 parameter: accountPassword which is expected to be SAML exchange
            //This code checks for viable SAML exchange
            try
            {
                // Blank or missing accountPassword fails before the base64 test is reached.
                if (participantIdentity == null || string.IsNullOrWhiteSpace(participantIdentity.accountPassword))
                {
                    result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("Demographics - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Critical);
                }
                else
                {
                    // A PARTICIPANT_ERROR status comes back here when the password is not base64;
                    // null means it decoded.
                    result = TestConvertFromBase64(participantIdentity);
                    if (result == null)
                    {
                        result = PopulateStatus(ErrorFields.SUCCESS, null, true);
                    }
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same exchange-then-lookup sequence as ProcessAccountInfoResponse, but the result carries
        /// only the account number and contact data. No token pair is placed in accountPassword,
        /// and there is no point balance and no segment or tier parameter.
        /// </summary>
        private DemographicsSearchResult ProcessDemographicsResponse(ParticipantIdentity participantIdentity)
        {
            ServiceStatus serviceCallStatus;
            AccountInfoResponse ixdeDexResponse;
            DemographicsSearchResult result;
            SAMLExchangeRequest samlExchangeRequest;
            SAMLExchangeResponse samlExchangeResponse;
            string accessToken = "";

            //Invoke IxdeDex Interface
            try
            {
                result = new DemographicsSearchResult();
                samlExchangeRequest = BuildSAMLExchangeRequest(participantIdentity);
                // The exchange runs here even though the tokens are used only to authorize the
                // member lookup and are not returned.
                samlExchangeResponse = InvokeIxdeDexForSamlExchange(samlExchangeRequest, out serviceCallStatus);

                // As in the account-info path, the extracted identifier is written onto the
                // caller's object before the exchange status is checked.
                participantIdentity.accountIdentifier = GetAccountIdentifier(participantIdentity.accountPassword);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (samlExchangeResponse != null)
                    {
                        if (samlExchangeResponse.errors != null && samlExchangeResponse.errors.Count() > 0)
                        {
                            // The first exchange error is mapped and the lookup is skipped.
                            result.status = GetMarsStatusFromIxdeDexResponse(samlExchangeResponse.errors[0].code, samlExchangeResponse.errors[0].message);
                            return result;
                        }
                        else
                        {
                            accessToken = samlExchangeResponse.accessToken;
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                    return result;
                }

                // Uses the same members endpoint as account info and point balance; only the event
                // log text differs.
                ixdeDexResponse = InvokeIxdeDexForDemographics(participantIdentity, accessToken, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (ixdeDexResponse != null)
                    {
                        if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                        {
                            // The first lookup error decides the status.
                            result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                        }
                        else if (ixdeDexResponse.memberDetails != null)
                        {
                            // A new Participant replaces the pre-filled one, so caller-supplied
                            // fields are not echoed back.
                            result.participant = new Participant();
                            result.participant.participantIdentity = new ParticipantIdentity();

                            // accountPassword is left unset, so the tokens obtained above stay
                            // inside this call.
                            result.participant.participantIdentity.accountIdentifier = ixdeDexResponse.memberDetails.accountNumber;

                            result.participant.contactInformation = new IndividualInformation();
                            result.participant.contactInformation.contactInformation = new ParticipantDemographics();
                            result.participant.contactInformation.contactInformation.contactName = new ContactName();

                            result.participant.contactInformation.contactInformation.contactName.firstName = ixdeDexResponse.memberDetails.firstName;
                            result.participant.contactInformation.contactInformation.contactName.lastName = ixdeDexResponse.memberDetails.lastName;

                            // Email, phone and address selection follow the same precedence rules
                            // as the account-info mapping.
                            if (ixdeDexResponse.memberDetails.emailAddresses != null && ixdeDexResponse.memberDetails.emailAddresses.Count() > 0)
                            {
                                IEnumerable<string> email = ixdeDexResponse.memberDetails.emailAddresses.Where(e => e.emailAddressType != null && e.emailAddressType.ToUpper() == "HOME").Select(e => e.emailAddress);

                                if (email != null && email.Count() > 0)
                                {
                                    result.participant.contactInformation.contactInformation.emailAddress = email.First();
                                }
                                else
                                {
                                    email = ixdeDexResponse.memberDetails.emailAddresses.Where(e => e.emailAddressType != null && e.emailAddressType.ToUpper() == "WORK").Select(e => e.emailAddress);

                                    if (email != null && email.Count() > 0)
                                    {
                                        result.participant.contactInformation.contactInformation.emailAddress = email.First();
                                    }
                                    else
                                    {
                                        // Fallback to the first address of any type, reached only
                                        // when neither HOME nor WORK exists.
                                        result.participant.contactInformation.contactInformation.emailAddress = ixdeDexResponse.memberDetails.emailAddresses.Select(e => e.emailAddress).First();
                                    }
                                }
                            }

                            // No phone collection is created when the member has no numbers.
                            if (ixdeDexResponse.memberDetails.phoneNumbers != null && ixdeDexResponse.memberDetails.phoneNumbers.Count > 0)
                            {
                                result.participant.contactInformation.contactInformation.contactNumbers = new Collection<ContactNumber>();

                                IEnumerable<string> workPhoneNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "BUSINESS").Select(p => p.phoneNumber);

                                if (workPhoneNumber != null && workPhoneNumber.Count() > 0)
                                {
                                    ContactNumber workPhone = new ContactNumber();
                                    workPhone.phoneNumber = workPhoneNumber.First();
                                    workPhone.phoneType = PhoneType.Work;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(workPhone);
                                }

                                IEnumerable<string> homePhoneNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "HOME").Select(p => p.phoneNumber);

                                if (homePhoneNumber != null && homePhoneNumber.Count() > 0)
                                {
                                    ContactNumber homePhone = new ContactNumber();
                                    homePhone.phoneNumber = homePhoneNumber.First();
                                    homePhone.phoneType = PhoneType.Home;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(homePhone);
                                }

                                IEnumerable<string> mobilePhoneNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "MOBILE").Select(p => p.phoneNumber);

                                if (mobilePhoneNumber != null && mobilePhoneNumber.Count() > 0)
                                {
                                    ContactNumber mobilePhone = new ContactNumber();
                                    mobilePhone.phoneNumber = mobilePhoneNumber.First();
                                    mobilePhone.phoneType = PhoneType.Mobile;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(mobilePhone);
                                }

                                IEnumerable<string> faxNumber = ixdeDexResponse.memberDetails.phoneNumbers.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "FAX").Select(p => p.phoneNumber);

                                if (faxNumber != null && faxNumber.Count() > 0)
                                {
                                    ContactNumber fax = new ContactNumber();
                                    fax.phoneNumber = faxNumber.First();
                                    fax.phoneType = PhoneType.Fax;
                                    result.participant.contactInformation.contactInformation.contactNumbers.Add(fax);
                                }
                            }

                            // A single address is chosen: HOME first, then BUSINESS, then the
                            // first entry.
                            if (ixdeDexResponse.memberDetails.memberAddresses != null && ixdeDexResponse.memberDetails.memberAddresses.Count() > 0)
                            {
                                MemberAddress memberAddress;

                                IEnumerable<MemberAddress> homeAddressObj = ixdeDexResponse.memberDetails.memberAddresses.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "HOME");

                                if (homeAddressObj != null && homeAddressObj.Count() > 0)
                                {
                                    memberAddress = homeAddressObj.First();
                                }
                                else
                                {
                                    IEnumerable<MemberAddress> businessAddressObj = ixdeDexResponse.memberDetails.memberAddresses.Where(p => p.typeCode != null && p.typeCode.ToUpper() == "BUSINESS");

                                    if (businessAddressObj != null && businessAddressObj.Count() > 0)
                                    {
                                        memberAddress = businessAddressObj.First();
                                    }
                                    else
                                    {
                                        memberAddress = ixdeDexResponse.memberDetails.memberAddresses.First();
                                    }
                                }

                                result.participant.contactInformation.contactInformation.addresses = new Collection<Address>();

                                Address postaladdress = new Address();
                                postaladdress.addressLine1 = memberAddress.address1;
                                postaladdress.addressLine2 = memberAddress.address2;
                                postaladdress.city = memberAddress.city;
                                postaladdress.countryCode = memberAddress.countryCode;
                                postaladdress.stateProvince = memberAddress.stateCode;
                                postaladdress.postalCode = memberAddress.zip;

                                result.participant.contactInformation.contactInformation.addresses.Add(postaladdress);
                            }

                            // Reported once memberDetails existed, even with no email, phones or
                            // address.
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                        }
                        else
                        {
                            // A response that is neither an error list nor member details counts
                            // as a subsystem failure.
                            result.status = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Same GET as InvokeIxdeDexForAccountInfo against MembersUri, including the Content-Type
        /// header step; the provider event is also named Members.
        /// </summary>
        private AccountInfoResponse InvokeIxdeDexForDemographics(ParticipantIdentity participantIdentity, string accessToken, out ServiceStatus serviceCallStatus)
        {
            AccountInfoResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();
            string resourceEndpointUri = string.Empty;

            try
            {
                // Replaces providerEvent; the exchange's event is already closed by this point.
                InitializeProviderEvent(marsEvent, "Members");
                EventServiceHelper.MakeLogEntry("Sending Demographics Request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, participantIdentity.accountIdentifier, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                httpClient.DefaultRequestHeaders.Add("Partner-Program-Code", ConfigurationManager.AppSettings["PartnerProgramCode"]);
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                // Same reflection lookup as in the account-info call. Because the removal acts on
                // a static set, a second removal simply finds the name already gone.
                var invalidHeadersField = typeof(HttpRequestHeaders).GetField("invalidHeaders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) // .NET
                    ?? typeof(HttpRequestHeaders).GetField("s_invalidHeaders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ; // .NET Core

                if (invalidHeadersField != null)
                    ((HashSet<string>)invalidHeadersField.GetValue(null)).Remove("Content-Type");

                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");

                // The identifier came from GetAccountIdentifier in the process step; an empty
                // identifier leaves {0} empty in the URI.
                resourceEndpointUri = string.Format(ConfigurationManager.AppSettings["MembersUri"], participantIdentity.accountIdentifier);

                HttpResponseMessage response = httpClient.GetAsync(resourceEndpointUri).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                // A 2xx body is wrapped as memberDetails; error bodies are parsed for their errors
                // list.
                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = new AccountInfoResponse();
                    ixdeDexResponse.memberDetails = serializer.Deserialize<MemberDetails>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<AccountInfoResponse>(json);
                }
                else
                {
                    // The empty-body failure case produces the synthetic code "0" with the reason
                    // phrase.
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new AccountInfoResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                EventServiceHelper.MakeLogEntry("Received Demographics Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexResponse, Severity.Informational);

                // Only transport success; provider errors are examined by the caller.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }

        #endregion

        #region Point Balance

        /// <summary>
        /// The PointBalance method is used retrieve the participant point balance information provided.
        /// </summary>
        /// <param name="participantIdentity">Class holding participant specific data you need to determine points bank account information for the participant.
        /// accountPassword is expected to be SAML exchange</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>PointBalanceSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant point balacne information.</returns>
        public PointBalanceSearchResult PointBalance(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if the initializer throws.
            PointBalanceSearchResult result = null;

            try
            {
                // Stored before validation so that logging and provider events attach to this
                // caller.
                marsEvent = iEvent;
                // Echo result returned only when validation fails.
                result = InitializePointBalanceResponse(participantIdentity);
                ServiceStatus requestValidationStatus = ValidatePointBalanceRequest(participantIdentity);

                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // Replaced wholesale by the provider mapping on success.
                    result = ProcessPointBalanceResponse(participantIdentity);
                }
                else
                {
                    result.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Empty Participant with the caller's identity attached, used only for validation
        /// failures.
        /// </summary>
        private PointBalanceSearchResult InitializePointBalanceResponse(ParticipantIdentity participantIdentity)
        {
            PointBalanceSearchResult result = null;

            try
            {
                result = new PointBalanceSearchResult();
                result.participant = new Participant();

                if (participantIdentity != null)
                {
                    result.participant.participantIdentity = participantIdentity;
                }
            }
            catch
            {
                throw;
            }
            return result;
        }

        /// <summary>
        /// Same two gates as the other lookups: non-blank accountPassword, then a valid base64
        /// string.
        /// </summary>
        private ServiceStatus ValidatePointBalanceRequest(ParticipantIdentity participantIdentity)
        {
            ServiceStatus result = null;

            //HO-URL uses 1 parameter: accountPassword which is expected to be SAML exchange
            //This code checks for viable SAML exchange
            try
            {
                // The account identifier is not checked; it is derived from the assertion later.
                if (participantIdentity == null || string.IsNullOrWhiteSpace(participantIdentity.accountPassword))
                {
                    result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("PointBalance - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Critical);
                }
                else
                {
                    result = TestConvertFromBase64(participantIdentity);
                    if (result == null)
                    {
                        result = PopulateStatus(ErrorFields.SUCCESS, null, true);
                    }
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Exchange, then member lookup; the result is reduced to the account number and the first
        /// POINTS balance.
        /// </summary>
        private PointBalanceSearchResult ProcessPointBalanceResponse(ParticipantIdentity participantIdentity)
        {
            //Invoke IxdeDex Interface
            try
            {
                PointBalanceSearchResult result = new PointBalanceSearchResult();
                // The assertion travels unchanged from accountPassword into the exchange request.
                SAMLExchangeRequest ixdeDexSamlRequest = BuildSAMLExchangeRequest(participantIdentity);

                ServiceStatus samlServiceCallStatus;
                SAMLExchangeResponse samlResponse = InvokeIxdeDexForSamlExchange(ixdeDexSamlRequest, out samlServiceCallStatus);

                string accessToken = "";

                // The identifier is extracted before the exchange status check, as in the other
                // lookups.
                participantIdentity.accountIdentifier = GetAccountIdentifier(participantIdentity.accountPassword);

                // Transport failure of the exchange returns its status directly; provider errors
                // are mapped from the first entry.
                if (samlServiceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (samlResponse != null)
                    {
                        if (samlResponse.errors != null && samlResponse.errors.Count() > 0)
                        {
                            // An assertion the provider rejects ends the call here.
                            result.status = GetMarsStatusFromIxdeDexResponse(samlResponse.errors[0].code, samlResponse.errors[0].message);
                            return result;
                        }
                        else
                        {
                            accessToken = samlResponse.accessToken;
                        }
                    }
                }
                else
                {
                    result.status = samlServiceCallStatus;
                    return result;
                }

                ServiceStatus serviceCallStatus;
                // Uses the member endpoint; balance data is a part of the member details.
                AccountInfoResponse ixdeDexResponse = InvokeIxdeDexForPointBalance(participantIdentity, accessToken, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (ixdeDexResponse != null)
                    {
                        if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                        {
                            // The first lookup error chooses the status, for example "1251" giving
                            // PARTICIPANT_ERROR.
                            result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                        }
                        else if (ixdeDexResponse.memberDetails != null)
                        {
                            result.participant = new Participant();
                            result.participant.participantIdentity = new ParticipantIdentity();

                            // Only the account number is copied into the identity; the tokens are
                            // not returned.
                            result.participant.participantIdentity.accountIdentifier = ixdeDexResponse.memberDetails.accountNumber;

                            // With no summary or no point entries, pointBalance stays null on the
                            // new Participant.
                            if (ixdeDexResponse.memberDetails != null && ixdeDexResponse.memberDetails.pointSummary != null &&
                                ixdeDexResponse.memberDetails.pointSummary.points != null && ixdeDexResponse.memberDetails.pointSummary.points.Count() > 0)
                            {
                                result.participant.pointBalance = new ParticipantPointBalance();

                                // Same case-insensitive POINTS match as in account info.
                                IEnumerable<string> availableBalance = ixdeDexResponse.memberDetails.pointSummary.points.Where(e => e.pointTypeCode != null && e.pointTypeCode.ToUpper() == "POINTS").Select(e => e.pointsAvailable);

                                if (availableBalance != null && availableBalance.Count() > 0)
                                {
                                    // The first matching entry wins when several POINTS entries
                                    // exist.
                                    result.participant.pointBalance.pointBalance = availableBalance.First();
                                }
                            }

                            // SUCCESS even when no POINTS entry was found; pointBalance is then
                            // null or an empty balance object.
                            result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                        }
                        else
                        {
                            // Neither errors nor memberDetails in the response gives
                            // SUBSYTEM_EXCEPTION.
                            result.status = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                        }
                    }
                }
                else
                {
                    result.status = serviceCallStatus;
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Member GET used for balances; apart from its log text it is the same request as the
        /// account-info call.
        /// </summary>
        private AccountInfoResponse InvokeIxdeDexForPointBalance(ParticipantIdentity participantIdentity, string accessToken, out ServiceStatus serviceCallStatus)
        {
            AccountInfoResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();
            string resourceEndpointUri = string.Empty;

            try
            {
                // Child event IxdeDex.Members for this balance request.
                InitializeProviderEvent(marsEvent, "Members");
                EventServiceHelper.MakeLogEntry("Sending PointBalance request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, participantIdentity.accountIdentifier, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                httpClient.DefaultRequestHeaders.Add("Partner-Program-Code", ConfigurationManager.AppSettings["PartnerProgramCode"]);
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                var invalidHeadersField = typeof(HttpRequestHeaders).GetField("invalidHeaders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) // .NET
                    ?? typeof(HttpRequestHeaders).GetField("s_invalidHeaders", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                    ; // .NET Core

                if (invalidHeadersField != null)
                    ((HashSet<string>)invalidHeadersField.GetValue(null)).Remove("Content-Type");

                httpClient.DefaultRequestHeaders.TryAddWithoutValidation("Content-Type", "application/json");

                resourceEndpointUri = string.Format(ConfigurationManager.AppSettings["MembersUri"], participantIdentity.accountIdentifier);

                // Blocks until the response arrives or the configured timeout elapses.
                HttpResponseMessage response = httpClient.GetAsync(resourceEndpointUri).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = new AccountInfoResponse();
                    ixdeDexResponse.memberDetails = serializer.Deserialize<MemberDetails>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<AccountInfoResponse>(json);
                }
                else
                {
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new AccountInfoResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                EventServiceHelper.MakeLogEntry("Received PointBalance Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexResponse, Severity.Informational);

                // Transport success; the caller inspects the errors list.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }
        #endregion

        #region RedeemPoints
        /// <summary>
        /// The RedeemPoints method is used redeem participant point balanace specific to the participants account.
        /// </summary>
        /// <param name="searchOptions">Class that contains the participant account information and transaction information needed
        /// to perform the redemption of points; accepts ParticipantIdentity which is the participant information specific to the 
        /// points bank, RedemptionDetails which is the participant transaction information needed to perform the redemption for the 
        /// specified points.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>RedeemPointsSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant info and transaction information.</returns>
        public RedeemPointsSearchResult RedeemPoints(RedeemPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if initialization throws.
            RedeemPointsSearchResult result = null;

            try
            {
                // Stored before validation, which logs against it.
                marsEvent = iEvent;
                // An empty result, returned only when validation fails.
                result = InitializeRedeemPointsResponse();
                // Only the account identifier is checked before the provider request is built.
                ServiceStatus requestValidationStatus = ValidateRedeemPointsRequest(searchOptions);

                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // The provider request is built once and reused unchanged for the retry after
                    // a token refresh.
                    IxdeDex.ProviderObjects.RedeemPointsRequest ixdeDexRequest = BuildRedeemPointsRequest(searchOptions);
                    // The process step reads the tokens from
                    // searchOptions.participantIdentity.accountPassword, so both arguments are
                    // needed.
                    result = ProcessRedeemPointsResponse(ixdeDexRequest, searchOptions);
                }
                else
                {
                    result.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns a blank RedeemPointsSearchResult with no transactionInformation.
        /// </summary>
        private RedeemPointsSearchResult InitializeRedeemPointsResponse()
        {
            RedeemPointsSearchResult result = null;

            try
            {
                result = new RedeemPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Requires only a non-blank accountIdentifier. accountPassword, which holds the token
        /// pair, is not checked here; a null value makes SplitAccountPassword throw, and the
        /// wrapper reports that as PROCESS_FAILURE. Redemption details are also not checked, so a
        /// request with no items can be posted.
        /// </summary>
        private ServiceStatus ValidateRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            ServiceStatus result = null;

            try
            {
                if (searchOptions == null || searchOptions.participantIdentity == null || string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier))
                {
                    // Missing identity or identifier yields PARTICIPANT_ERROR and a Critical log
                    // entry.
                    result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("RedeemPoints - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Critical);
                }
                else
                {
                    // Null parameters: the SUCCESS entry is used without substitution.
                    result = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Maps one MMS redemption onto a provider redemption holding a single item. Null
        /// searchOptions returns null. Null redemptionDetails returns a redemption with no items
        /// and no transaction number.
        /// </summary>
        private IxdeDex.ProviderObjects.RedeemPointsRequest BuildRedeemPointsRequest(RedeemPointsSearchOptions searchOptions)
        {
            IxdeDex.ProviderObjects.RedeemPointsRequest request = null;

            try
            {
                if (searchOptions != null)
                {
                    request = new IxdeDex.ProviderObjects.RedeemPointsRequest();
                    // The redemption object exists even when no details are present.
                    request.redemption = new IxdeDex.ProviderObjects.Redemption();

                    if(searchOptions.redemptionDetails != null)
                    {
                        // Without redemptionInformation no item is sent, and
                        // partnerTransactionNumber stays null.
                        if (searchOptions.redemptionDetails.redemptionInformation != null)
                        {
                            //partnerTransactionNumber string Yes
                            request.redemption.partnerTransactionNumber = searchOptions.redemptionDetails.redemptionInformation.invoiceId;

                            // The list always gets exactly one item when redemptionInformation is
                            // present.
                            request.redemption.redemptionItems = new List<IxdeDex.ProviderObjects.RedemptionItem>();

                            IxdeDex.ProviderObjects.RedemptionItem reItem = new IxdeDex.ProviderObjects.RedemptionItem();

                            // The point amount is rendered by ToString; an amount of 2500 becomes
                            // "2500".
                            reItem.itemCost = searchOptions.redemptionDetails.redemptionInformation.pointAmount.ToString();     //itemCost string Yes
                            // Item type, item code and quantity are fixed, so every redemption is
                            // sent as one unit whose cost is the whole point amount.
                            reItem.itemType = "P";   //itemType string Yes
                            reItem.itemCode = "MRZRW"; //itemCode string Yes
                            reItem.itemQuantity = "1";//itemQuantity string No

                            request.redemption.redemptionItems.Add(reItem);
                        }
                        // The current order id becomes the transaction description; it stays null
                        // when orderInformation is absent.
                        if (searchOptions.redemptionDetails.orderInformation != null)
                        {
                            //partnerTransactionDescription string Yes
                            request.redemption.partnerTransactionDescription = searchOptions.redemptionDetails.orderInformation.currentOrderId;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return request;
        }

        /// <summary>
        /// Posts the redemption with the access token stored in accountPassword. If the provider's
        /// first error has code "1400" and fieldName "authorization", the stored refresh token is
        /// traded for a new access token and the same request is posted exactly once more. Any
        /// other outcome is mapped directly. On success, the first redemption's orderNumber becomes
        /// transactionReferenceCode.
        /// </summary>
        private RedeemPointsSearchResult ProcessRedeemPointsResponse(IxdeDex.ProviderObjects.RedeemPointsRequest ixdeDexRequest, RedeemPointsSearchOptions searchOptions)
        {
            ServiceStatus serviceCallStatus;

            IxdeDex.ProviderObjects.RedeemPointsResponse ixdeDexResponse;

            RedeemPointsSearchResult result;

            IxdeDex.ProviderObjects.SAMLExchangeResponse samlExchangeResponse;

            string accessToken = "";

            //Invoke IxdeDex Interface
            try
            {
                result = new RedeemPointsSearchResult();
                // Index 0 of accessToken::refreshToken. A value without "::" is used whole as the
                // token; an empty leading part sends "Bearer " with no token.
                accessToken = SplitAccountPassword(0, searchOptions.participantIdentity.accountPassword);

                // First attempt with the stored token.
                ixdeDexResponse = InvokeIxdeDexForRedeemPoints(ixdeDexRequest, searchOptions, accessToken, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (ixdeDexResponse != null)
                    {
                        if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                        {
                            // Only this exact pair triggers the refresh. Code 1400 with another
                            // fieldName, or any other code, goes straight to
                            // GetMarsStatusFromIxdeDexResponse, where 1400 maps to
                            // INVALID_REQUEST.
                            if (ixdeDexResponse.errors[0].code == "1400" && ixdeDexResponse.errors[0].fieldName == "authorization")
                            {
                                // The refresh token is index 1 of accountPassword; it is empty
                                // when the value has no "::".
                                IxdeDex.ProviderObjects.RefreshTokenRequest refreshTokenRequest = BuildRefreshTokenRequest(searchOptions.participantIdentity);
                                // serviceCallStatus now reflects the refresh call rather than the
                                // first redeem attempt.
                                samlExchangeResponse = InvokeIxdeDexForRefreshToken(refreshTokenRequest, out serviceCallStatus);

                                if (samlExchangeResponse != null)
                                {
                                    if (samlExchangeResponse.errors != null && samlExchangeResponse.errors.Count() > 0)
                                    {
                                        // A refresh rejected by the provider ends the call with
                                        // the refresh error, not the original authorization error.
                                        result.status = GetMarsStatusFromIxdeDexResponse(samlExchangeResponse.errors[0].code, samlExchangeResponse.errors[0].message);
                                        return result;
                                    }
                                    else
                                    {
                                        // The new access token is used for the single retry only.
                                        // The refreshed tokens are not copied into the result, so
                                        // the caller's stored pair is unchanged.
                                        accessToken = samlExchangeResponse.accessToken;

                                        // The second and final attempt; a further authorization
                                        // error is mapped, not retried.
                                        ixdeDexResponse = InvokeIxdeDexForRedeemPoints(ixdeDexRequest, searchOptions, accessToken, out serviceCallStatus);

                                        if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                                        {
                                            if (ixdeDexResponse != null)
                                            {
                                                if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                                                {
                                                    // Errors from the retry are mapped like any other
                                                    // provider error.
                                                    result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                                                }
                                                else
                                                {
                                                    // transactionInformation is created on success even
                                                    // if the provider lists no redemptions.
                                                    result.transactionInformation = new TransactionInformation();

                                                    if (ixdeDexResponse.redemptions != null && ixdeDexResponse.redemptions.Count() > 0)
                                                    {
                                                        // Only the first redemption's orderNumber is kept;
                                                        // with no redemptions the reference code stays null.
                                                        result.transactionInformation.transactionReferenceCode = ixdeDexResponse.redemptions[0].orderNumber;
                                                    }

                                                    result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Transport failure of the retry is returned as is.
                                            result.status = serviceCallStatus;
                                        }
                                    }
                                }
                                else if (serviceCallStatus.StatusCode != GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                                {
                                    result.status = serviceCallStatus;
                                }
                                else
                                {
                                    // The refresh call reported SUCCESS but produced no response
                                    // object, so the original authorization error is mapped
                                    // instead.
                                    result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                                }
                            }
                            else
                            {
                                // Any non-authorization provider error, for example "1020" for
                                // insufficient points, is mapped here.
                                result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                            }
                        }
                        else
                        {
                            // The success path without a retry is identical to the retry's success
                            // path.
                            result.transactionInformation = new TransactionInformation();

                            if (ixdeDexResponse.redemptions != null && ixdeDexResponse.redemptions.Count() > 0)
                            {
                                result.transactionInformation.transactionReferenceCode = ixdeDexResponse.redemptions[0].orderNumber;
                            }

                            result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                        }
                    }
                }
                else
                {
                    // Transport failure of the first attempt; no refresh is tried, because the
                    // refresh depends on a provider error.
                    result.status = serviceCallStatus;
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// POSTs the request as JSON to RedeemUri, formatted with the account identifier, with
        /// bearer and partner headers. Unlike the member GET it needs no header step, because
        /// Content-Type travels on the StringContent. It returns null with TIMEOUT or
        /// SUBSYTEM_EXCEPTION on exceptions, and otherwise a parsed response with SUCCESS.
        /// </summary>
        private IxdeDex.ProviderObjects.RedeemPointsResponse InvokeIxdeDexForRedeemPoints(IxdeDex.ProviderObjects.RedeemPointsRequest ixdeDexRequest, RedeemPointsSearchOptions searchOptions, string accessToken, out ServiceStatus serviceCallStatus)
        {
            IxdeDex.ProviderObjects.RedeemPointsResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();
            string resourceEndpointUri = string.Empty;

            try
            {
                // Provider event IxdeDex.Redeem; a retry opens and closes a second such event.
                InitializeProviderEvent(marsEvent, "Redeem");
                // The whole provider request is logged, including item cost and transaction
                // numbers.
                EventServiceHelper.MakeLogEntry("Sending RedeemPoints request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexRequest, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                httpClient.DefaultRequestHeaders.Add("Partner-Program-Code", ConfigurationManager.AppSettings["PartnerProgramCode"]);
                // The token comes from the stored pair or from the refresh; an empty token still
                // produces the header.
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);

                // UTF-8 JSON from JavaScriptSerializer, with the application/json media type.
                StringContent content = new StringContent(
                    new JavaScriptSerializer().Serialize(ixdeDexRequest), Encoding.UTF8, "application/json"
                    );

                // RedeemUri's {0} receives the account identifier supplied by the caller, not one
                // derived from an assertion.
                resourceEndpointUri = string.Format(ConfigurationManager.AppSettings["RedeemUri"], searchOptions.participantIdentity.accountIdentifier);

                HttpResponseMessage response = httpClient.PostAsync(resourceEndpointUri, content).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                // Both 2xx and non-2xx bodies parse into RedeemPointsResponse; the errors list is
                // what distinguishes them.
                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = serializer.Deserialize<IxdeDex.ProviderObjects.RedeemPointsResponse>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<IxdeDex.ProviderObjects.RedeemPointsResponse>(json);
                }
                else
                {
                    // An empty error body becomes code "0", later mapped to SUBSYTEM_EXCEPTION.
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new IxdeDex.ProviderObjects.RedeemPointsResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                EventServiceHelper.MakeLogEntry("Received RedeemPoints Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexResponse, Severity.Informational);

                // Transport success only; the authorization retry decision is made by the caller
                // from the errors list.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }
        #endregion

        #region CancelPoints

        /// <summary>
        /// The CancelPoints method is used cancel a previous participant point redemption. Sends a request to IxdeDexPointBank web service to
        /// cancel a previous participant point redemption.
        /// </summary>
        /// <param name="searchOptions">Class that contains the participant account information and return transaction information needed
        /// to perform the point return for the redemption order; contains ParticipantIdentity which is the participant
        /// information specific to the points bank, ReturnOrderInformation is the participant's points return order information for order being returned and
        /// ReturnInformation is the point return order transactional information.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>CancelPointsSearchResult is a class that will return the status of the API and
        /// an object that holds the participant order and return info.</returns>
        private CancelPointsSearchResult CancelPoints(CancelPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if initialization throws.
            CancelPointsSearchResult result = null;
            IxdeDex.ProviderObjects.ReturnPointsRequest ixdeDexRequest;
            ServiceStatus requestValidationStatus;

            try
            {
                // Stored before validation, which logs against it.
                marsEvent = iEvent;
                // An empty result, returned when validation fails.
                result = InitializeCancelPointsResponse();
                // Validation stops at the first failing gate.
                requestValidationStatus = ValidateCancelPointsRequest(searchOptions);

                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // Cancellation reuses the provider's return request type and endpoint. The
                    // original reference code travels in the URI, not in the body.
                    ixdeDexRequest = BuildCancelPointsRequest(searchOptions);
                    // Arguments are passed in the opposite order to the return path's process
                    // method.
                    result = ProcessCancelPointsResponse(searchOptions, ixdeDexRequest);
                }
                else
                {
                    result.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                ixdeDexRequest = null;
                requestValidationStatus = null;
            }

            return result;
        }
        /// <summary>
        /// Returns a blank CancelPointsSearchResult.
        /// </summary>
        private CancelPointsSearchResult InitializeCancelPointsResponse()
        {
            CancelPointsSearchResult result = null;

            try
            {
                result = new CancelPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return result;
        }
        /// <summary>
        /// Two gates in order: the account identifier, then the original transaction reference
        /// code. Each failure logs at Critical and returns immediately, so a request missing both
        /// reports only PARTICIPANT_ERROR.
        /// </summary>
        private ServiceStatus ValidateCancelPointsRequest(CancelPointsSearchOptions searchOptions)
        {
            ServiceStatus result = null;

            try
            {
                // accountPassword is not needed, because the cancel call sends no bearer token.
                if (searchOptions == null || searchOptions.participantIdentity == null || string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier))
                {
                    result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("CancelPoints - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Critical);

                    return result;
                }
                else if (searchOptions.cancelDetails == null || searchOptions.cancelDetails.cancelInformation == null || string.IsNullOrEmpty(searchOptions.cancelDetails.cancelInformation.originalTransactionReferenceCode))
                {
                    // A missing reference code is INVALID_REQUEST rather than PARTICIPANT_ERROR.
                    result = PopulateStatus(ErrorFields.INVALID_REQUEST, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("CancelPoints - Missing OriginalTransactionReferenceCode", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing OriginalTransactionReferenceCode", Severity.Critical);

                    return result;
                }
                else
                {
                    // Both gates passed; null parameters mean no substitution.
                    result = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return result;
        }
        /// <summary>
        /// Returns a request even for null input; absent parts leave accountNumber,
        /// partnerTransactionNumber or partnerTransactionDescription null.
        /// </summary>
        private IxdeDex.ProviderObjects.ReturnPointsRequest BuildCancelPointsRequest(CancelPointsSearchOptions searchOptions)
        {
            IxdeDex.ProviderObjects.ReturnPointsRequest request;

            try
            {
                request = new IxdeDex.ProviderObjects.ReturnPointsRequest();

                if (searchOptions != null)
                {
                    if (searchOptions.participantIdentity != null)
                    {
                        //accountNumber string Yes/ null / blank
                        request.accountNumber = searchOptions.participantIdentity.accountIdentifier;
                    }
                    // cancelDetails is known to be present after validation, but this method
                    // checks it anyway and does not depend on validation order.
                    if (searchOptions.cancelDetails != null)
                    {
                        if (searchOptions.cancelDetails.cancelInformation != null)
                        {
                            //partnerTransactionNumber string Yes
                            request.partnerTransactionNumber = searchOptions.cancelDetails.cancelInformation.invoiceId;
                        }
                        // cancelOrderInformation is optional; without it the description stays
                        // null.
                        if (searchOptions.cancelDetails.cancelOrderInformation != null)
                        {
                            //partnerTransactionDescription string Yes
                            request.partnerTransactionDescription = searchOptions.cancelDetails.cancelOrderInformation.currentOrderId;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return request;
        }
        /// <summary>
        /// A single attempt with no token refresh. It maps the first provider error, or reports the
        /// first refund's orderNumber as transactionReferenceCode.
        /// </summary>
        private CancelPointsSearchResult ProcessCancelPointsResponse(CancelPointsSearchOptions searchOptions, IxdeDex.ProviderObjects.ReturnPointsRequest ixdeDexRequest)
        {
            IxdeDex.ProviderObjects.ReturnPointsResponse ixdeDexResponse;
            ServiceStatus serviceCallStatus;
            CancelPointsSearchResult result;

            try
            {
                result = new CancelPointsSearchResult();
                // serviceCallStatus reports transport success only.
                ixdeDexResponse = InvokeIxdeDexForCancelPoints(searchOptions, ixdeDexRequest, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (ixdeDexResponse != null)
                    {
                        if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                        {
                            // Codes are mapped exactly as for redemption and lookups.
                            result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                        }
                        else
                        {
                            // Created on success even when the provider lists no refunds.
                            result.transactionInformation = new TransactionInformation();

                            // Only the first refund is read; with none, the reference code stays
                            // null.
                            if (ixdeDexResponse.refund != null && ixdeDexResponse.refund.Count() > 0)
                            {
                                result.transactionInformation.transactionReferenceCode = ixdeDexResponse.refund[0].orderNumber;
                            }

                            result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                        }
                    }
                }
                else
                {
                    // TIMEOUT or SUBSYTEM_EXCEPTION from the call is passed through.
                    result.status = serviceCallStatus;
                }

                return result;
            }
            catch
            {
                throw;
            }
        }
        /// <summary>
        /// POSTs to ReturnUri, formatted with originalTransactionReferenceCode, sending only the
        /// Partner-Program-Code header and the client certificate; no Authorization header is
        /// added. Response handling matches the other Invoke methods.
        /// </summary>
        private IxdeDex.ProviderObjects.ReturnPointsResponse InvokeIxdeDexForCancelPoints(CancelPointsSearchOptions searchOptions, IxdeDex.ProviderObjects.ReturnPointsRequest ixdeDexRequest, out ServiceStatus serviceCallStatus)
        {
            IxdeDex.ProviderObjects.ReturnPointsResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();
            string resourceEndpointUri = string.Empty;

            try
            {
                // Provider event named IxdeDex.Return, shared with ReturnPoints.
                InitializeProviderEvent(marsEvent, "Return");
                // The whole request body is logged.
                EventServiceHelper.MakeLogEntry("Sending CancelPoints request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexRequest, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                httpClient.DefaultRequestHeaders.Add("Partner-Program-Code", ConfigurationManager.AppSettings["PartnerProgramCode"]);

                // The body carries accountNumber and the partner transaction fields.
                StringContent content = new StringContent(
                    new JavaScriptSerializer().Serialize(ixdeDexRequest), Encoding.UTF8, "application/json"
                    );

                // Relies on validation having confirmed the reference code. For example, a
                // template "orders/{0}/return" with code "A1" gives "orders/A1/return".
                resourceEndpointUri = string.Format(ConfigurationManager.AppSettings["ReturnUri"], searchOptions.cancelDetails.cancelInformation.originalTransactionReferenceCode);

                HttpResponseMessage response = httpClient.PostAsync(resourceEndpointUri, content).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                // Successful and error bodies both parse as ReturnPointsResponse.
                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = serializer.Deserialize<IxdeDex.ProviderObjects.ReturnPointsResponse>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<IxdeDex.ProviderObjects.ReturnPointsResponse>(json);
                }
                else
                {
                    // An empty error body becomes code "0", mapped later to SUBSYTEM_EXCEPTION.
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new IxdeDex.ProviderObjects.ReturnPointsResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                EventServiceHelper.MakeLogEntry("Received CancelPoints Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexResponse, Severity.Informational);

                // Transport success; provider errors are handled by the caller.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }
        #endregion

        #region ReturnPoints

        /// <summary>
        /// The ReturnPoints method is used return a previous participant point redemption. Sends a request to IxdeDexPointBank web service to
        /// return a previous participant point redemption.
        /// </summary>
        /// <param name="searchOptions">Class that contains the participant account information and return transaction information needed
        /// to perform the point return for the redemption order; contains ParticipantIdentity which is the participant
        /// information specific to the points bank, ReturnOrderInformation is the participant's points return order information for order being returned and
        /// ReturnInformation is the point return order transactional information.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>ReturnPointsSearchResult is a class that will return the status of the API and
        /// an object that holds the participant order and return info.</returns>
        public ReturnPointsSearchResult ReturnPoints(ReturnPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if initialization throws.
            ReturnPointsSearchResult result = null;

            try
            {
                // Stored before validation, which logs against it.
                marsEvent = iEvent;
                // A blank result kept only on validation failure.
                result = InitializeReturnPointsResponse();
                ServiceStatus requestValidationStatus = ValidateReturnPointsRequest(searchOptions);

                if (requestValidationStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    // Builds the same request type that cancellation sends.
                    IxdeDex.ProviderObjects.ReturnPointsRequest ixdeDexRequest = BuildReturnPointsRequest(searchOptions);
                    // The process step uses searchOptions again for the reference code in the URI.
                    result = ProcessReturnPointsResponse(ixdeDexRequest, searchOptions);
                }
                else
                {
                    result.status = requestValidationStatus;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns a blank ReturnPointsSearchResult.
        /// </summary>
        private ReturnPointsSearchResult InitializeReturnPointsResponse()
        {
            ReturnPointsSearchResult result = null;

            try
            {
                result = new ReturnPointsSearchResult();
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The same two gates as cancellation, in the same order, reading returnDetails instead of
        /// cancelDetails.
        /// </summary>
        private ServiceStatus ValidateReturnPointsRequest(ReturnPointsSearchOptions searchOptions)
        {
            ServiceStatus result = null;

            try
            {
                // A missing account identifier is PARTICIPANT_ERROR and stops before the reference
                // code is examined.
                if (searchOptions == null || searchOptions.participantIdentity == null || string.IsNullOrWhiteSpace(searchOptions.participantIdentity.accountIdentifier))
                {
                    result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("ReturnPoints - Missing AccountIdentifier(s)", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing AccountIdentifier(s)", Severity.Critical);

                    return result;
                }
                else if (searchOptions.returnDetails == null || searchOptions.returnDetails.returnInformation == null || string.IsNullOrEmpty(searchOptions.returnDetails.returnInformation.originalTransactionReferenceCode))
                {
                    // A missing or empty original reference code is INVALID_REQUEST.
                    result = PopulateStatus(ErrorFields.INVALID_REQUEST, new ParamList(), true);
                    EventServiceHelper.MakeLogEntry("ReturnPoints - Missing OriginalTransactionReferenceCode", marsEvent, AppDomain.CurrentDomain.FriendlyName, "Missing OriginalTransactionReferenceCode", Severity.Critical);

                    return result;
                }
                else
                {
                    // Both gates passed.
                    result = PopulateStatus(ErrorFields.SUCCESS, null, true);
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns a request even for null input; each field stays null when its source is absent.
        /// </summary>
        private IxdeDex.ProviderObjects.ReturnPointsRequest BuildReturnPointsRequest(ReturnPointsSearchOptions searchOptions)
        {
            IxdeDex.ProviderObjects.ReturnPointsRequest request;

            try
            {
                request = new IxdeDex.ProviderObjects.ReturnPointsRequest();

                if (searchOptions != null)
                {
                    if (searchOptions.participantIdentity != null)
                    {
                        //accountNumber string Yes/ null / blank
                        request.accountNumber = searchOptions.participantIdentity.accountIdentifier;
                    }
                    // invoiceId becomes the partner transaction number, and currentOrderId becomes
                    // the description.
                    if (searchOptions.returnDetails != null)
                    {
                        if (searchOptions.returnDetails.returnInformation != null)
                        {
                            //partnerTransactionNumber string Yes
                            request.partnerTransactionNumber = searchOptions.returnDetails.returnInformation.invoiceId;
                        }
                        if (searchOptions.returnDetails.returnOrderInformation != null)
                        {
                            //partnerTransactionDescription string Yes
                            request.partnerTransactionDescription = searchOptions.returnDetails.returnOrderInformation.currentOrderId;
                        }
                    }
                }
            }
            catch
            {
                throw;
            }

            return request;
        }

        /// <summary>
        /// A single attempt with no token refresh; maps the first error or reports the first
        /// refund's orderNumber.
        /// </summary>
        private ReturnPointsSearchResult ProcessReturnPointsResponse(IxdeDex.ProviderObjects.ReturnPointsRequest ixdeDexRequest, ReturnPointsSearchOptions searchOptions)
        {
            IxdeDex.ProviderObjects.ReturnPointsResponse ixdeDexResponse;
            ServiceStatus serviceCallStatus;
            ReturnPointsSearchResult result;

            try
            {
                result = new ReturnPointsSearchResult();
                // The argument order here puts searchOptions first, matching the Invoke signature.
                ixdeDexResponse = InvokeIxdeDexForReturnPoints(searchOptions, ixdeDexRequest, out serviceCallStatus);

                if (serviceCallStatus.StatusCode == GetStatusCodeFromErrorMessage(ErrorFields.SUCCESS))
                {
                    if (ixdeDexResponse != null)
                    {
                        if (ixdeDexResponse.errors != null && ixdeDexResponse.errors.Count() > 0)
                        {
                            // The provider message becomes DisplayMessage through the mapping.
                            result.status = GetMarsStatusFromIxdeDexResponse(ixdeDexResponse.errors[0].code, ixdeDexResponse.errors[0].message);
                        }
                        else
                        {
                            result.transactionInformation = new TransactionInformation();

                            // With an empty refund list the reference code stays null, yet the
                            // status is still SUCCESS.
                            if (ixdeDexResponse.refund != null && ixdeDexResponse.refund.Count() > 0)
                            {
                                result.transactionInformation.transactionReferenceCode = ixdeDexResponse.refund[0].orderNumber;
                            }

                            result.status = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
                        }
                    }
                }
                else
                {
                    // Transport failure status passed through.
                    result.status = serviceCallStatus;
                }

                return result;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// POSTs the return to ReturnUri, formatted with
        /// returnDetails.returnInformation.originalTransactionReferenceCode, with the partner
        /// header and client certificate only.
        /// </summary>
        private IxdeDex.ProviderObjects.ReturnPointsResponse InvokeIxdeDexForReturnPoints(ReturnPointsSearchOptions searchOptions, IxdeDex.ProviderObjects.ReturnPointsRequest ixdeDexRequest, out ServiceStatus serviceCallStatus)
        {
            IxdeDex.ProviderObjects.ReturnPointsResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();
            string resourceEndpointUri = string.Empty;

            try
            {
                // The event name matches the cancel call, so monitoring cannot tell the two apart
                // by name.
                InitializeProviderEvent(marsEvent, "Return");
                EventServiceHelper.MakeLogEntry("Sending ReturnPoints request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexRequest, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                httpClient.DefaultRequestHeaders.Add("Partner-Program-Code", ConfigurationManager.AppSettings["PartnerProgramCode"]);

                StringContent content = new StringContent(
                    new JavaScriptSerializer().Serialize(ixdeDexRequest), Encoding.UTF8, "application/json"
                    );

                // Validation guarantees the reference code is non-empty before this dereference.
                resourceEndpointUri = string.Format(ConfigurationManager.AppSettings["ReturnUri"], searchOptions.returnDetails.returnInformation.originalTransactionReferenceCode);

                HttpResponseMessage response = httpClient.PostAsync(resourceEndpointUri, content).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                // Both 2xx and non-2xx bodies parse into ReturnPointsResponse.
                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = serializer.Deserialize<IxdeDex.ProviderObjects.ReturnPointsResponse>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<IxdeDex.ProviderObjects.ReturnPointsResponse>(json);
                }
                else
                {
                    // The synthetic error for an empty body.
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new IxdeDex.ProviderObjects.ReturnPointsResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                EventServiceHelper.MakeLogEntry("Received ReturnPoints Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, ixdeDexResponse, Severity.Informational);

                // Transport success only.
                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Copies the base64 assertion from accountPassword unchanged. responseType and grantType
        /// come from the ResponseType and SamlExchangeGrantType settings and are null when missing.
        /// A null identity leaves the assertion null.
        /// </summary>
        private IxdeDex.ProviderObjects.SAMLExchangeRequest BuildSAMLExchangeRequest(ParticipantIdentity participantIdentity)
        {
            IxdeDex.ProviderObjects.SAMLExchangeRequest samlExchangeRequest = null;

            try
            {
                samlExchangeRequest = new IxdeDex.ProviderObjects.SAMLExchangeRequest();
                // A missing setting yields null, which FormUrlEncodedContent then sends as an
                // empty value.
                samlExchangeRequest.responseType = ConfigurationManager.AppSettings["ResponseType"];
                samlExchangeRequest.grantType = ConfigurationManager.AppSettings["SamlExchangeGrantType"];

                if (participantIdentity != null)
                {
                    samlExchangeRequest.assertion = participantIdentity.accountPassword;
                }
            }
            catch
            {
                throw;
            }

            return samlExchangeRequest;
        }

        /// <summary>
        /// Builds the refresh request from RefreshTokenGrantType and the second half of the stored
        /// token pair.
        /// </summary>
        private IxdeDex.ProviderObjects.RefreshTokenRequest BuildRefreshTokenRequest(ParticipantIdentity participantIdentity)
        {
            IxdeDex.ProviderObjects.RefreshTokenRequest request = null;

            try
            {
                request = new IxdeDex.ProviderObjects.RefreshTokenRequest();
                // Null when the setting is missing.
                request.grantType = ConfigurationManager.AppSettings["RefreshTokenGrantType"];

                if (participantIdentity != null)
                {
                    //accountPassword is a combination of accessToken and refreshToken separated by "::". Split and get refreshToken here.
                    request.refreshToken = SplitAccountPassword(1, participantIdentity.accountPassword);
                }
            }
            catch
            {
                throw;
            }

            return request;
        }

        /// <summary>
        /// Returns part i of accountPassword split on "::", or an empty string when there are fewer
        /// than i+1 parts. For example, "T1::R1" gives "T1" for i 0 and "R1" for i 1, while "T1"
        /// gives "T1" and then an empty string. A null accountPassword throws
        /// NullReferenceException.
        /// </summary>
        private string SplitAccountPassword(int i, string accountPassword)
        {
            string[] values = null;

            try
            {
                // StringSplitOptions.None keeps empty parts, so "::R1" gives an empty access token
                // at index 0. Extra separators create extra parts, so "a::b::c" gives "b" for i 1.
                values = accountPassword.Split(new string[1] { "::" }, StringSplitOptions.None);

                // Split never returns null, so the length check alone decides.
                if (values != null && values.Length >= (i + 1))
                {
                    return values[i];
                }
                else
                {
                    return string.Empty;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// POSTs a form-encoded body with responseType, assertion and grantType to SamlExchangeUri,
        /// authenticated by HTTP Basic with the configured user and decrypted password. Status
        /// values and response shapes follow the other Invoke methods: null plus TIMEOUT or
        /// SUBSYTEM_EXCEPTION on exceptions, otherwise a parsed response plus SUCCESS.
        /// </summary>
        private SAMLExchangeResponse InvokeIxdeDexForSamlExchange(IxdeDex.ProviderObjects.SAMLExchangeRequest samlExchangeRequest, out ServiceStatus serviceCallStatus)
        {
            SAMLExchangeResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();

            try
            {
                // Provider event IxdeDex.SamlExchange, opened under the caller's event.
                InitializeProviderEvent(marsEvent, "SamlExchange");
                // The logged request is a new object holding only responseType and grantType, so
                // the assertion is not passed to the logger.
                EventServiceHelper.MakeLogEntry("Sending SamlExchange Request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, new IxdeDex.ProviderObjects.SAMLExchangeRequest { responseType = samlExchangeRequest.responseType, grantType = samlExchangeRequest.grantType }, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                // No Partner-Program-Code header here; the token endpoints authenticate with Basic
                // credentials.
                httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + GetAPIKey());

                // The form field names are the request's property names in camelCase.
                var values = new Dictionary<string, string>
                {
                    { "responseType", samlExchangeRequest.responseType },
                    { "assertion", samlExchangeRequest.assertion },
                    { "grantType", samlExchangeRequest.grantType }
                };

                // FormUrlEncodedContent sets the application/x-www-form-urlencoded content type
                // and percent-encodes the assertion's base64 characters such as '+' and '/'.
                var content = new FormUrlEncodedContent(values);

                // Used unformatted; a relative value resolves against BaseAddress.
                string resourceEndpointUri = ConfigurationManager.AppSettings["SamlExchangeUri"];

                HttpResponseMessage response = httpClient.PostAsync(resourceEndpointUri, content).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                // A 2xx body carries the tokens; an error body is parsed for its errors list.
                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = serializer.Deserialize<SAMLExchangeResponse>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<SAMLExchangeResponse>(json);
                }
                else
                {
                    // An empty error body becomes code "0" with the reason phrase.
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new SAMLExchangeResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                // Only the errors list is logged; the tokens from a successful response are left
                // out of the log entry.
                EventServiceHelper.MakeLogEntry("Received SamlExchange Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, new SAMLExchangeResponse { errors = ixdeDexResponse != null ? ixdeDexResponse.errors : null }, Severity.Informational);

                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }

        /// <summary>
        /// The same Basic-authenticated form POST as the SAML exchange, sent to RefreshTokenUri
        /// with refreshToken and grantType. It returns a SAMLExchangeResponse whose accessToken the
        /// redeem retry uses.
        /// </summary>
        private SAMLExchangeResponse InvokeIxdeDexForRefreshToken(IxdeDex.ProviderObjects.RefreshTokenRequest refreshTokenRequest, out ServiceStatus serviceCallStatus)
        {
            SAMLExchangeResponse ixdeDexResponse = null;

            serviceCallStatus = new ServiceStatus();

            try
            {
                // Provider event IxdeDex.RefreshToken; it sits between the two Redeem events of a
                // retried redemption.
                InitializeProviderEvent(marsEvent, "RefreshToken");
                // Logs a copy holding only grantType, so the refresh token is not passed to the
                // logger.
                EventServiceHelper.MakeLogEntry("Sending RefreshToken Request to IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, new IxdeDex.ProviderObjects.RefreshTokenRequest { grantType = refreshTokenRequest.grantType }, Obvifen.MMS.Entities.Performance.Severity.Informational);
                providerEvent.StartDateTime = DateTime.Now;

                HttpClient httpClient = BuildHttpClient();
                httpClient.DefaultRequestHeaders.Add("Authorization", "Basic " + GetAPIKey());

                // An empty refreshToken, from a stored value without "::", is still sent.
                var values = new Dictionary<string, string>
                {
                    { "refreshToken", refreshTokenRequest.refreshToken },
                    { "grantType", refreshTokenRequest.grantType }
                };

                var content = new FormUrlEncodedContent(values);

                string resourceEndpointUri = ConfigurationManager.AppSettings["RefreshTokenUri"];

                // Blocks until the response arrives or the timeout elapses.
                HttpResponseMessage response = httpClient.PostAsync(resourceEndpointUri, content).Result;
                string json = response.Content.ReadAsStringAsync().Result;

                if (response.IsSuccessStatusCode)
                {
                    ixdeDexResponse = serializer.Deserialize<SAMLExchangeResponse>(json);
                }
                else if (!string.IsNullOrEmpty(json))
                {
                    ixdeDexResponse = serializer.Deserialize<SAMLExchangeResponse>(json);
                }
                else
                {
                    ErrorResponse errorResponse = new ErrorResponse();
                    errorResponse.code = "0";
                    errorResponse.message = response.ReasonPhrase;

                    ixdeDexResponse = new SAMLExchangeResponse();
                    ixdeDexResponse.errors = new List<ErrorResponse>();
                    ixdeDexResponse.errors.Add(errorResponse);
                }

                UpdateProviderEvent(Mode.Out);
                // As with the exchange, only the errors list reaches the log.
                EventServiceHelper.MakeLogEntry("Received RefreshToken Response from IxdeDex", providerEvent, AppDomain.CurrentDomain.FriendlyName, new SAMLExchangeResponse { errors = ixdeDexResponse != null ? ixdeDexResponse.errors : null }, Severity.Informational);

                serviceCallStatus = PopulateStatus(ErrorFields.SUCCESS, new ParamList(), true);
            }
            catch (TimeoutException timeoutException)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.TIMEOUT, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, timeoutException, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }
            catch (Exception ex)
            {
                UpdateProviderEvent(Mode.Error);

                serviceCallStatus = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, new ParamList(), true);
                EventServiceHelper.MakeLogEntry("ProcessingError", providerEvent, ex, AppDomain.CurrentDomain.FriendlyName, Severity.Critical);
            }

            return ixdeDexResponse;
        }

        /// <summary>
        /// Builds a new HttpClient for each call that presents a client certificate from the
        /// Windows certificate store. It reads BaseAddress, X509StoreLocation, X509CertSubjectName
        /// and TimeOut from configuration. BaseAddress must be an absolute URI; a missing value
        /// leaves an empty string, which new Uri rejects.
        /// </summary>
        private HttpClient BuildHttpClient()
        {
            HttpClient result = null;
            int resultTimeOut;

            string baseAddress = string.Empty;

            try
            {
                if (ConfigurationManager.AppSettings["BaseAddress"] != null)
                {
                    baseAddress = ConfigurationManager.AppSettings["BaseAddress"];
                }

                X509Store store;
                // Only the exact text CurrentUser selects the user store; any other value, or no
                // setting, uses LocalMachine.
                if (ConfigurationManager.AppSettings["X509StoreLocation"] == "CurrentUser")
                {
                    store = new X509Store(StoreLocation.CurrentUser);
                }
                else
                {
                    store = new X509Store(StoreLocation.LocalMachine);
                }

                string subjectName = ConfigurationManager.AppSettings["X509CertSubjectName"];

                // Opened read-only; the certificates are only searched, never changed.
                store.Open(OpenFlags.ReadOnly);

                // FindBySubjectName matches text contained in the subject, and validOnly true
                // drops certificates that fail validation, so an expired certificate counts as not
                // found.
                X509Certificate2Collection certs = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, true);
                if (certs == null || certs.Count == 0)
                {
                    // The Invoke method's general catch receives this and reports
                    // SUBSYTEM_EXCEPTION.
                    throw new Exception(string.Format("Certificate '{0}' not found.", subjectName));
                }

                // With several matches, the first in the collection is used.
                X509Certificate2 clientCert = certs[0];

                // The .NET Framework handler that accepts client certificates; the certificate is
                // presented during the TLS handshake.
                WebRequestHandler httpClientHandler = new WebRequestHandler();
                httpClientHandler.ClientCertificates.Add(clientCert);

                result = new HttpClient(httpClientHandler);

                // TimeOut is in milliseconds: "30000" gives 30 seconds, and a missing or
                // non-numeric value gives 60 seconds. Zero, or a negative number other than -1,
                // makes the Timeout setter throw.
                result.Timeout = (int.TryParse(ConfigurationManager.AppSettings["TimeOut"], out resultTimeOut) ? TimeSpan.FromMilliseconds(resultTimeOut) : TimeSpan.FromMilliseconds(60000));
                // Set after Timeout; an invalid or empty base address throws UriFormatException
                // here.
                result.BaseAddress = new Uri(baseAddress);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Builds the Basic credential. The Password setting is base64 ciphertext decrypted by
        /// AESEncryptionDecryption, joined to Username with a colon, and the bytes of that text
        /// under the system default encoding are base64-encoded. A missing Password setting makes
        /// Convert.FromBase64String throw ArgumentNullException.
        /// </summary>
        private string GetAPIKey()
        {
            string authorization = AESEncryptionDecryption.DecryptStringFromBytes_Aes(Convert.FromBase64String(ConfigurationManager.AppSettings["Password"]));

            return Convert.ToBase64String(Encoding.Default.GetBytes(ConfigurationManager.AppSettings["Username"] + ":" + authorization));
        }

        /// <summary>
        /// Decodes the base64 accountPassword to UTF-8 text and extracts the account id from it.
        /// Decoding errors propagate, because only the XML step swallows exceptions; validation has
        /// already checked that the value is base64.
        /// </summary>
        private string GetAccountIdentifier(string accountPassword)
        {
            string samlAssertion = "";
            string accountIdentifer = "";

            try
            {
                samlAssertion = Encoding.UTF8.GetString(System.Convert.FromBase64String(accountPassword));
                accountIdentifer = GetAccountIdentifierFromSAMLAssertion(samlAssertion);
            }
            catch
            {
                throw;
            }

            return accountIdentifer;
        }

        /// <summary>
        /// Returns the account id located by the AccountIDXPath setting. Text that is not
        /// well-formed XML is returned unchanged as the id. Blank text, no setting or no match
        /// returns an empty string, and any failure after parsing returns whatever had been found
        /// so far.
        /// </summary>
        private string GetAccountIdentifierFromSAMLAssertion(string samlAssertion)
        {
            string accountIDXPath = string.Empty;
            string[] allKeys = null;
            string[] keyValuePair = null;
            string keyName = string.Empty;
            string keyValue = string.Empty;
            string attributeValue = string.Empty;
            int unitDepth = 0;
            XElement root;
            XmlNamespaceManager nsmgr;
            string accountIdentifer = string.Empty;

            try
            {
                if (!string.IsNullOrWhiteSpace(samlAssertion))
                {
                    try
                    {
                        // A parse failure means the decoded value is treated as a plain
                        // identifier.
                        root = XElement.Parse(samlAssertion);
                    }
                    catch (Exception)
                    {
                        return samlAssertion;
                    }

                    // The reader only supplies a NameTable for the namespace manager; every query
                    // runs against root.
                    XmlReader reader = XmlReader.Create(new StringReader(samlAssertion));

                    // Without this setting, a well-formed assertion yields an empty identifier.
                    if (ConfigurationManager.AppSettings["AccountIDXPath"] != null)
                    {
                        accountIDXPath = ConfigurationManager.AppSettings["AccountIDXPath"];
                    }

                    if (!string.IsNullOrWhiteSpace(accountIDXPath) && reader != null)
                    {
                        //XMLReader throws Whitespace is not allowed at this location exception
                        //http:// or https:// results in 2 whitespaces which are removed here.
                        accountIDXPath = accountIDXPath.Replace("http", "http:");

                        // One manager is shared by all entries; each entry rebinds prefix a before
                        // its query.
                        nsmgr = new XmlNamespaceManager(reader.NameTable);
                        // AccountIDXPath holds entries separated by ';', each written as
                        // "namespace|path|depth". Entries with fewer than three parts, or whose
                        // depth is not an integer, are skipped.
                        allKeys = accountIDXPath.Split(new char[1] { ';' });

                        if (allKeys != null && allKeys.Length > 0)
                        {
                            foreach (string key in allKeys)
                            {
                                keyValuePair = key.Split(new char[1] { '|' });

                                if (keyValuePair != null && keyValuePair.Length > 2)
                                {
                                    keyName = keyValuePair[0];
                                    keyValue = keyValuePair[1];

                                    if (int.TryParse(keyValuePair[2], out unitDepth))
                                    {
                                        // Prefix a is bound to this entry's namespace, and every
                                        // path step is qualified with it.
                                        nsmgr.AddNamespace("a", keyName);

                                        // Path steps are separated by "///". For example,
                                        // "Assertion///Subject///NameID" becomes
                                        // "Assertion/a:Subject/a:NameID", and the query becomes
                                        // "//a:Assertion/a:Subject/a:NameID".
                                        keyValue = keyValue.Replace("///", "/a:");

                                        // The leading "//a:" searches the whole document for the
                                        // first step.
                                        IEnumerable<XElement> response = root.XPathSelectElements("//a:" + keyValue, nsmgr);

                                        if (response != null)
                                        {
                                            // Keeps only matches at the configured depth, counting
                                            // the element itself and its ancestors, so the root
                                            // element has depth 1; depth 3 picks an element two
                                            // levels below the root.
                                            foreach (XElement xe in response.Where(xe => xe.AncestorsAndSelf().Count().Equals(unitDepth)))
                                            {
                                                if (xe != null)
                                                {
                                                    // Later matches overwrite earlier ones, across
                                                    // entries too, so the last matching element of the
                                                    // last matching entry wins. Value is the
                                                    // concatenated text of the element and all its
                                                    // descendants.
                                                    attributeValue = xe.Value;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                //Just absorb the exception.
            }

            // Empty when nothing matched.
            return attributeValue;
        }

        /// <summary>
        /// Starts a child event named IxdeDex.&lt;operation&gt;, for example IxdeDex.Members, and
        /// records it at once with CreateEvent. The client name is read from marsEvent, so
        /// marsEvent must be non-null.
        /// </summary>
        private void InitializeProviderEvent(IEvent parentEvent, string operationName)
        {
            try
            {
                string serviceCode = "IxdeDex";
                // providerEvent is replaced on every call; the previous provider event is not
                // touched again.
                providerEvent = InitializeEvent(serviceCode + "." + operationName, marsEvent.ClientName, parentEvent);
                EventServiceHelper.CreateEvent((providerEvent as MMSEvent));
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Creates a new MMSEvent linked to parentEvent and sharing its TransactionID, with a fresh
        /// EventID, a ServiceID resolved from the service code, and Mode In. parentEvent must be
        /// non-null, since its TransactionID is read.
        /// </summary>
        private IEvent InitializeEvent(string serviceCode, string clientName, IEvent parentEvent)
        {
            IEvent result = null;

            try
            {
                result = new MMSEvent();
                // The as cast leaves ParentEvent null for any IEvent that is not an MMSEvent,
                // while TransactionID is still copied.
                result.ParentEvent = parentEvent as MMSEvent;
                result.EventID = Guid.NewGuid();
                result.TransactionID = parentEvent.TransactionID;
                // The lookup uses the composed name, such as IxdeDex.Redeem, so each operation can
                // map to its own service id.
                result.ServiceID = EventServiceHelper.GetServiceIdFromServiceCode(serviceCode);
                result.ClientName = clientName;
                result.StartDateTime = DateTime.Now;
                result.Mode = Mode.In;
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reads the numeric code before the first '|' of an ErrorFields entry; for example,
        /// "42|detail|status" gives 42. Blank input, or a first part that is not a whole number,
        /// gives 0.
        /// </summary>
        private long GetStatusCodeFromErrorMessage(string errorMessage)
        {
            long statusCodeInt = 0;

            try
            {
                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    // A value without '|' is parsed whole.
                    string[] statusCode = errorMessage.Split(new char[1] { '|' });

                    if (statusCode.Length >= 1)
                    {
                        statusCodeInt = (long.TryParse(statusCode[0], out statusCodeInt) ? statusCodeInt : 0);
                    }
                }
            }
            catch
            {
                throw;
            }

            return statusCodeInt;
        }

        /// <summary>
        /// Turns an ErrorFields entry of the form "code|detail|status" into a ServiceStatus. The
        /// code goes to StatusCode (0 if not an integer), the detail goes to DetailedMessage when
        /// populateDetailedMessage is true, and the status text goes to StatusMessage. The entry
        /// needs at least three '|'-separated parts, since index 2 is always read, and a null entry
        /// throws.
        /// </summary>
        private ServiceStatus PopulateStatus(string errorMessage, ParamList parameters, bool populateDetailedMessage)
        {
            int statusCode;
            string detailedMessage;
            ServiceStatus result = null;

            try
            {
                result = new ServiceStatus();
                // DetailedMessage is created empty even when no detail is added.
                result.DetailedMessage = new Collection<string>();

                string[] statusInfo = errorMessage.Split(new char[1] { '|' });

                if (statusInfo.Length >= 1)
                {
                    // Parsed as int here, while comparisons elsewhere use the long from
                    // GetStatusCodeFromErrorMessage; both come from the same text, so they agree
                    // for codes within int range.
                    result.StatusCode = (int.TryParse(statusInfo[0], out statusCode) ? statusCode : 0);

                    if (populateDetailedMessage)
                    {
                        // Needs the second part; an entry with a single part throws
                        // IndexOutOfRangeException.
                        detailedMessage = statusInfo[1];

                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, string> items in parameters)
                            {
                                // string.Format("{0}", key) is just the key, so the bare key text
                                // is replaced and the braces are then stripped. For example, the
                                // detail "{ErrorCode} from {ExternalServiceCallName}" with
                                // ErrorCode 5 and ExternalServiceCallName IxdeDex becomes "5 from
                                // IxdeDex". With null or empty parameters the loop never runs and
                                // the braces remain.
                                detailedMessage = detailedMessage.Replace(string.Format("{0}", items.Key), items.Value);

                                // Braces are stripped on every iteration, so they disappear even
                                // from placeholders whose key has no value in the list.
                                detailedMessage = detailedMessage.Replace("{", "");
                                detailedMessage = detailedMessage.Replace("}", "");
                            }
                        }

                        result.DetailedMessage.Add(detailedMessage);
                    }

                    // StatusMessage is set whether or not the detail is populated.
                    result.StatusMessage = statusInfo[2];
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Maps a provider error code to an MMS status and passes the provider message through as
        /// DisplayMessage. For example, "1020" gives PAYMENT_POINTS_ERROR. "0", which the Invoke
        /// methods produce for an empty non-2xx body, gives SUBSYTEM_EXCEPTION. An unlisted code
        /// gives UNKNOWN_ERROR without a detailed message. Codes are compared as exact strings, so
        /// "1" does not match "0001".
        /// </summary>
        private ServiceStatus GetMarsStatusFromIxdeDexResponse(string errorCode, string message)
        {
            ServiceStatus result = null;

            try
            {
                //Return only the ones the display message should be displayed to the caller.
                switch (errorCode)
                {
                    case "1001":                            //Get-MemberDetails operation failed. No member found with the details provided
                    case "1251":                            //Pointsbalance not found. no member found with the details provided
                        // Null parameters: the template is used as is.
                        result = PopulateStatus(ErrorFields.PARTICIPANT_ERROR, null, true);
                        result.DisplayMessage = message;
                        break;
                    case "1400":                            //Invalid Authorization
                    case "0001":                            //Member already exist. Each member can have only one member profile and only one member card
                    case "0002":                            //Member identification numer is invalid.Each member can have only one member profile and only one member card
                    case "0006":                            //Three letter contry code must be one of the following: USA, CAN
                    case "0013":                            //Mailing address1 (or basic informaion) is required to create a ,ember profile
                    case "1098":                            //POS Name must be provided for key entered redemptions.
                        // Authorization failures reaching this point were either not eligible for
                        // a refresh or came from a retry.
                        result = PopulateStatus(ErrorFields.INVALID_REQUEST, null, true);
                        result.DisplayMessage = message;
                        break;
                    case "1020":                            //Redeem operation failed. Member does not have enough points to perform redeem request
                        result = PopulateStatus(ErrorFields.PAYMENT_POINTS_ERROR, null, true);
                        result.DisplayMessage = message;
                        break;
                    case "0":
                    case "500":
                        result = PopulateStatus(ErrorFields.SUBSYTEM_EXCEPTION, null, true);
                        result.DisplayMessage = message;
                        break;
                    default:
                        // populateDetailedMessage false leaves DetailedMessage empty for unknown
                        // codes, though StatusMessage and DisplayMessage are still set.
                        result = PopulateStatus(ErrorFields.UNKNOWN_ERROR, null, false);
                        result.DisplayMessage = message;
                        break;
                }
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Stamps the end time and final mode, Out or Error, on providerEvent and calls CreateEvent
        /// again with the completed event. It must follow InitializeProviderEvent for the same
        /// call.
        /// </summary>
        private void UpdateProviderEvent(Mode mode)
        {
            try
            {
                providerEvent.EndDateTime = DateTime.Now;
                providerEvent.Mode = mode;
                EventServiceHelper.CreateEvent((providerEvent as MMSEvent));
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region Not Supported

        /// <summary>
        /// The ReversePoints method is used return a previous participant point redemption. Sends a request to IxdeDexPointBank web service to
        /// return a previous participant point redemption.
        /// </summary>
        /// <param name="searchOptions">Class that contains the participant account information and transaction information needed
        /// to perform the point redemption; contains ParticipantIdentity which is the participant
        /// information specific to the points bank, RedemptionDetails which holds information relating to the
        /// participants redemption and ReversalInformation holds the transactional redemption details to be reverted.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>ReversePointsSearchResult is a class that will return the status of the API and
        /// an object that holds the participant redemption and reversal info.</returns>
        public ReversePointsSearchResult ReversePoints(ReversePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            ReversePointsSearchResult result = null;

            try
            {
                // Stored so the log entry below attaches to the caller's event.
                marsEvent = iEvent;
                result = new ReversePointsSearchResult();
                // No provider call is made; the NOT_IMPLEMENTED entry is used without
                // substitution.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                // Logged at Informational severity, since this is an expected answer rather than
                // an error.
                EventServiceHelper.MakeLogEntry("ReversePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The IssuePoints method is used to issue points to participants (members) . Sends a request to IxdeDexPointBank web service to
        /// issue bonus points to participants (members).
        /// </summary>
        /// <param name="searchOptions">Class that contains the participant account information and issuing transaction information
        /// that will issue points to participants (members); contains ParticipantIdentity which is the participant
        /// information specific to the points bank and IssuingInformation which holds details information relating to the
        /// participants (members) issuance.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>IssuePointsSearchResult is a class that will return the status of the API and
        /// an object that holds the participant issue info.</returns>
        public IssuePointsSearchResult IssuePoints(IssuePointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            IssuePointsSearchResult result = null;

            try
            {
                // Set even though no provider event follows, so the log entry joins the caller's
                // transaction.
                marsEvent = iEvent;
                result = new IssuePointsSearchResult();
                // The request is never examined; any input, including null searchOptions, gets the
                // same answer.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("IssuePointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The TransactionHistory method is used retrieve the participant transaction history information provided.
        /// </summary>
        /// <param name="searchOptions">Class that contains the information to search for participant transaction history; contains
        /// ParticipantIdentity which is the participant information specific to the points bank, TransactionSearchDateOptions
        /// which indicates date range for the transactional search results and 
        /// TransactionSearchPageOptions which provides paging options for the transaction results.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>TransactionSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant transaction history information.</returns>
        public TransactionSearchResult TransactionHistory(TransactionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            TransactionSearchResult result = null;

            try
            {
                marsEvent = iEvent;
                result = new TransactionSearchResult();
                // The date and page options are not read; every call returns NOT_IMPLEMENTED.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The HoldPoints method is used to hold (place temporary hold on) participant points that they want to use or redeem
        /// Sends a request to IxdeDexPointBank web service to hold a participants points balance. The hold is a temporary 
        /// holding/allocation of points balance to the participant account.
        /// </summary>
        /// <param name="searchOptions">Class that contains the participant account information and holding information needed
        /// to perform the holding of points operation for the specified point (not less than 0 and should be avaialble); 
        /// accepts HoldInformation and the minimum points balance information for the user.
        /// </param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS specific information.</param>
        /// <returns>HoldPointsSearchResult is a class that will return the stauts of the API.
        /// </returns>
        public HoldPointsSearchResult HoldPoints(HoldPointsSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            HoldPointsSearchResult result = null;

            try
            {
                marsEvent = iEvent;
                result = new HoldPointsSearchResult();
                // No points are held, and the requested amount is not checked.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("HoldPointsResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The ServiceStatusCheck method is used confirm the status of the partner/service.
        /// </summary>
        /// <param name="searchOptions">Class that contains the information to search for service status information and will
        /// hold partner/service status.
        /// </param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS specific information.</param>
        /// <returns>ServiceStatusCheckSearchOptions is a class that will return the stauts of the API.
        /// </returns>
        public ServiceStausSearchResult ServiceStatusCheck(ServiceStatusCheckSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            ServiceStausSearchResult result = null;

            try
            {
                marsEvent = iEvent;
                result = new ServiceStausSearchResult();
                // Answered without contacting the provider, so it does not reflect whether the
                // provider is reachable.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("ServiceStatusCheckResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The AccountBalances method is used retrieve the points balance information for the participant's account.
        /// </summary>
        /// <param name="participantIdentity">Class that contains the information to search for participant's balance information;
        /// contains ParticipantIdentity which is the participant information specific to the points bank.
        /// </param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>AccountBalancesSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant balance information.</returns>
        public AccountBalancesSearchResult AccountBalances(ParticipantIdentity participantIdentity, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            AccountBalancesSearchResult result = null;

            try
            {
                marsEvent = iEvent;
                result = new AccountBalancesSearchResult();
                // The identity is not examined; balances come only from PointBalance or
                // AccountInfo.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountBalancesResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The TransactionHistoryExtended method is used retrieve the participant transaction history information provided.
        /// </summary>
        /// <param name="searchOptions">Class that contains the information to search for participant transaction history; contains
        /// ParticipantIdentity which is the participant information specific to the points bank, TransactionSearchDateOptions
        /// which indicates date range for the transactional search results and 
        /// TransactionSearchPageOptions which provides paging options for the transaction results.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>TransactionExtendedSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant transaction history information.</returns>
        public TransactionExtendedSearchResult TransactionHistoryExtended(TransactionExtendedSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            TransactionExtendedSearchResult result = null;

            try
            {
                marsEvent = iEvent;
                result = new TransactionExtendedSearchResult();
                // Same answer for every request.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("TransactionHistoryExtendedResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// The AccountBalancesByDescription method is used retrieve the participant account balance information which
        /// groups similar activity codes together.
        /// </summary>
        /// <param name="searchOptions">Class that contains the information to search for participant account balance information;
        /// contains ParticipantIdentity which is the participant information specific to the points bank and
        /// ParticipantPointBalanceOptions which provides balance grouping options for the results.</param>
        /// <param name="appData">Class that contains information that a specific application will populate at runtime to include MMS
        /// specific information.</param>
        /// <returns>AccountBalancesByDescriptionSearchResult is a class that will return the stauts of the API and
        /// an object that holds the participant balance information.</returns>
        public AccountBalancesByDescriptionSearchResult AccountBalancesByDescription(AccountBalancesByDescriptionSearchOptions searchOptions, ApplicationData appData, IEvent iEvent)
        {
            // Stays null only if construction throws.
            AccountBalancesByDescriptionSearchResult result = null;

            try
            {
                marsEvent = iEvent;
                result = new AccountBalancesByDescriptionSearchResult();
                // The grouping options are not read.
                result.status = PopulateStatus(ErrorFields.NOT_IMPLEMENTED, null, true);
                EventServiceHelper.MakeLogEntry("AccountBalancesByDescriptionResponse", marsEvent, AppDomain.CurrentDomain.FriendlyName, result, Severity.Informational);
            }
            catch
            {
                throw;
            }

            return result;
        }
        #endregion

        #endregion

        #region Disposal
        /// <summary>
        /// Runs Dispose(false) when the object is finalized without an explicit Dispose.
        /// </summary>
        ~IxdeDexPointBankService()
        {
            Dispose(false);
        }

        /// <summary>
        /// The standard dispose pattern; suppressing finalization avoids the finalizer running
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only records that disposal happened; no field is released, and the flag does not block
        /// later calls to the operations.
        /// </summary>
        protected virtual void Dispose(bool disposeManagedResources)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }
        #endregion

    }
}
