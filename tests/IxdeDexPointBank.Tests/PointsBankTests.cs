/*
 * Runs xUnit tests that call IxdeDexPointBankService through IPointsBankImpl against the in-memory
 * ReplacementServer, and checks the ServiceStatus each call returns. xUnit makes a new class
 * instance for every test. The constructor therefore starts a server freshly loaded from
 * members.json, and Dispose closes it, so balances and order numbers never carry over from one
 * test to the next. The helpers build the host's ImplementationDataObject, a base64 SAML assertion
 * carried in accountPassword, and the redeem, return and cancel options. Some tests stop the
 * server, or put a one-shot listener on the same port, to create the cases of an unreachable
 * provider and of an HTTP error. Parallel runs are switched off for the assembly because every
 * instance binds this one fixed port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using IxdeDex;
using IxdeDexServer;
using MarsFramework;
using MarsFramework.Entities;
using MarsFramework.Interfaces;
using Obvifen.MMS.Entities;
using Obvifen.MMS.Entities.Core;
using Obvifen.MMS.Entities.Participant;
using Obvifen.MMS.Entities.Performance;
using Obvifen.MMS.Entities.PointsBank;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeDexPointBank.Tests
{
    /// <summary>
    /// Each test calls the plug-in through IPointsBankImpl as the example host does, against a fresh replacement
    /// server on the port of the BaseAddress setting (App.config of the example host).
    /// </summary>
    public class PointsBankTests : IDisposable
    {
        /// <summary>
        /// AnswerOnceThenStop binds this same port, so the plug-in reaches whichever listener holds
        /// it at the time of the call.
        /// </summary>
        private const int Port = 18642;
        /// <summary>
        /// RejectedClientCredentialsMapToInvalidRequest copies this file to a temporary file with
        /// the client secret replaced.
        /// </summary>
        private static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "members.json");

        /// <summary>
        /// This field is not readonly because StartServer can replace the server in the middle of a
        /// test. Dispose closes whichever server is current at that point.
        /// </summary>
        private ReplacementServer server;
        /// <summary>
        /// The plug-in is held as the interface, so each call goes through the same members the
        /// host uses.
        /// </summary>
        private readonly IPointsBankImpl pointsBank = new IxdeDexPointBankService();

        public PointsBankTests()
        {
            StartServer(DataFile);
        }

        /// <summary>
        /// Closing the listener frees the port for the next test's constructor.
        /// </summary>
        public void Dispose()
        {
            server.Dispose();
        }

        private void StartServer(string dataFile)
        {
            // A five-minute token lifetime means tokens issued during a test do not expire within
            // it, so expiry is never what a test exercises.
            server = new ReplacementServer(Port, TimeSpan.FromMinutes(5), dataFile);
            server.Start();
        }

        /// <summary>In place of the server: a provider that answers the next request as given, then cannot be reached.</summary>
        private void AnswerOnceThenStop(int statusCode, string body)
        {
            // The server must release the port before a plain HttpListener can add the same
            // prefix.
            server.Dispose();
            HttpListener provider = new HttpListener();
            provider.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            provider.Start();
            // This listener answers the first request on any path with the given status and body,
            // without looking at the request.
            provider.BeginGetContext(request =>
            {
                HttpListenerResponse response = provider.EndGetContext(request).Response;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                response.StatusCode = statusCode;
                // KeepAlive is off and the provider closes right after answering, so any later
                // request from the plug-in finds nothing listening and cannot connect.
                response.KeepAlive = false;
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
                provider.Close();
            }, null);
        }

        /// <summary>
        /// Each call gets a new TransactionID GUID, so the log lines written by the stub
        /// EventServiceHelper (client/transaction/event) can be told apart.
        /// </summary>
        private static ImplementationDataObject Data(object methodData)
        {
            return new ImplementationDataObject { MethodData = methodData, appData = new ApplicationData(), iEvent = new MMSEvent { ClientName = "Tests", TransactionID = Guid.NewGuid().ToString() } };
        }

        /// <summary>
        /// The replacement server reads only the NameID element in the SAML 2.0 assertion
        /// namespace, so this minimal assertion is enough to name the account. For example,
        /// "100200300" yields NameID 100200300.
        /// </summary>
        private static ParticipantIdentity Saml(string accountNumber)
        {
            // The account number is inserted without XML escaping, so it must not contain
            // characters such as < or &.
            string assertion = "<saml:Assertion xmlns:saml=\"urn:oasis:names:tc:SAML:2.0:assertion\"><saml:Subject><saml:NameID>" + accountNumber + "</saml:NameID></saml:Subject></saml:Assertion>";
            // The assertion goes in as base64 of its UTF-8 bytes, the encoding the server's
            // SamlExchange decodes.
            return new ParticipantIdentity { accountPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(assertion)) };
        }

        private static void AssertStatus(string errorField, ServiceStatus status, string displayMessage = null)
        {
            // Only the numeric code before the first '|' is compared. For example, "103|The points
            // payment could not be made.|Payment Points Error" compares as 103.
            Assert.Equal(int.Parse(errorField.Split('|')[0]), status.StatusCode);
            // displayMessage defaults to null, so a call without it also asserts that the status
            // carries no DisplayMessage.
            Assert.Equal(displayMessage, status.DisplayMessage);
        }

        /// <summary>The account number and access::refresh tokens that AccountInfo hands back for later calls.</summary>
        private ParticipantIdentity SignIn(string accountNumber)
        {
            // The identity returned here is passed unchanged to Redeem, so redemption
            // authenticates with the tokens in accountPassword and not with SAML.
            return pointsBank.AccountInfo(Data(Saml(accountNumber))).participant.participantIdentity;
        }

        private RedeemPointsSearchResult Redeem(ParticipantIdentity identity, int points)
        {
            // The invoice and order ids are fixed; only the point amount varies. The order number
            // the server assigns comes back in transactionReferenceCode.
            return pointsBank.RedeemPoints(Data(new RedeemPointsSearchOptions
            {
                participantIdentity = identity,
                redemptionDetails = new RedemptionDetails { redemptionInformation = new RedemptionInformation { invoiceId = "INV-1", pointAmount = points }, orderInformation = new OrderInformation { currentOrderId = "ORD-1" } }
            }));
        }

        private ReturnPointsSearchResult Return(string accountNumber, string orderNumber)
        {
            // Only the account number identifies the participant. The server's return endpoint
            // checks no bearer token, but it rejects an order whose stored account differs from a
            // non-empty accountNumber.
            return pointsBank.ReturnPoints(Data(new ReturnPointsSearchOptions
            {
                participantIdentity = new ParticipantIdentity { accountIdentifier = accountNumber },
                returnDetails = new ReturnDetails { returnInformation = new ReturnInformation { originalTransactionReferenceCode = orderNumber, invoiceId = "INV-1" }, returnOrderInformation = new OrderInformation { currentOrderId = "ORD-1-R" } }
            }));
        }

        private CancelPointsSearchResult Cancel(string accountNumber, string orderNumber)
        {
            // ProviderErrorsMapToStatuses expects a cancel to carry the return endpoint's "already
            // been returned" message.
            return pointsBank.CancelPoints(Data(new CancelPointsSearchOptions
            {
                participantIdentity = new ParticipantIdentity { accountIdentifier = accountNumber },
                cancelDetails = new CancelDetails { cancelInformation = new ReturnInformation { originalTransactionReferenceCode = orderNumber, invoiceId = "INV-1" }, cancelOrderInformation = new OrderInformation { currentOrderId = "ORD-1-C" } }
            }));
        }

        private string Balance(string accountNumber)
        {
            // This signs in by SAML again on every call and reads the balance as a string. For
            // example, redeeming 500 from 25000 gives "24500".
            return pointsBank.PointBalance(Data(Saml(accountNumber))).participant.pointBalance.pointBalance;
        }

        [Fact]
        public void AccountInfoMapsTheMemberFromTheSamlExchange()
        {
            // The expected values below are the members.json entry for this account.
            AccountInfoSearchResult result = pointsBank.AccountInfo(Data(Saml("100200300")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Participant participant = result.participant;
            Assert.Equal("100200300", participant.participantIdentity.accountIdentifier);
            // Each half is a token from the server's NewToken, a GUID formatted as 32 hex digits,
            // and the two halves are joined by "::".
            Assert.Matches("^[0-9a-f]{32}::[0-9a-f]{32}$", participant.participantIdentity.accountPassword);
            Assert.Equal("25000", participant.pointBalance.pointBalance);
            // Assert.Equal on sequences compares item by item, so the order of accountParms
            // matters, as does the order of the phone numbers below.
            Assert.Equal(new[] { "ProductSegment=Team-Member", "ProductSubSegment=GOLD" }, participant.participantIdentity.accountParms.Select(p => p.parmName + "=" + p.parmValue));
            ParticipantDemographics contact = participant.contactInformation.contactInformation;
            Assert.Equal("Dana Whitfield", contact.contactName.firstName + " " + contact.contactName.lastName);
            Assert.Equal("dana@home.example", contact.emailAddress);
            Assert.Equal(new[] { "Work 4045550101", "Home 4045550102", "Mobile 4045550103", "Fax 4045550104" }, contact.contactNumbers.Select(n => n.phoneType + " " + n.phoneNumber));
            Address address = contact.addresses.Single();
            // Joining the fields with '|' checks all six in one assertion while still showing
            // which one differs.
            Assert.Equal("27 Linden Street|Apt 4|Decatur|GA|30030|USA", string.Join("|", address.addressLine1, address.addressLine2, address.city, address.stateProvince, address.postalCode, address.countryCode));
        }

        [Fact]
        public void AccountInfoFallsBackForConsumersAndMissingContactTypes()
        {
            // The second account checks the fallbacks: the consumer segment, and the email and
            // address of other types than the first member's.
            Participant consumer = pointsBank.AccountInfo(Data(Saml("200300400"))).participant;
            Assert.Equal(new[] { "ProductSegment=Consumer", "ProductSubSegment=SILVER" }, consumer.participantIdentity.accountParms.Select(p => p.parmName + "=" + p.parmValue));
            Assert.Equal("luis.ortega@work.example", consumer.contactInformation.contactInformation.emailAddress);
            Assert.Equal("88 Harbor Way", consumer.contactInformation.contactInformation.addresses.Single().addressLine1);

            Participant plain = pointsBank.AccountInfo(Data(Saml("300400500"))).participant;
            // The third account has no segment, so accountParms must be an empty collection, while
            // contactNumbers below must be null rather than empty.
            Assert.Empty(plain.participantIdentity.accountParms);
            Assert.Equal("amara.chen@mail.example", plain.contactInformation.contactInformation.emailAddress);
            Assert.Equal("Montreal", plain.contactInformation.contactInformation.addresses.Single().city);
            Assert.Null(plain.contactInformation.contactInformation.contactNumbers);
        }

        [Fact]
        public void DemographicsMapsContactDetails()
        {
            DemographicsSearchResult result = pointsBank.Demographics(Data(Saml("100200300")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("100200300", result.participant.participantIdentity.accountIdentifier);
            ParticipantDemographics contact = result.participant.contactInformation.contactInformation;
            Assert.Equal("Dana Whitfield", contact.contactName.firstName + " " + contact.contactName.lastName);
            Assert.Equal("dana@home.example", contact.emailAddress);
            Assert.Equal(new[] { "Work 4045550101", "Home 4045550102", "Mobile 4045550103", "Fax 4045550104" }, contact.contactNumbers.Select(n => n.phoneType + " " + n.phoneNumber));
            Assert.Equal("Decatur", contact.addresses.Single().city);
        }

        [Fact]
        public void PointBalanceReadsThePointsBalance()
        {
            PointBalanceSearchResult result = pointsBank.PointBalance(Data(Saml("200300400")));

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Equal("200300400", result.participant.participantIdentity.accountIdentifier);
            // ProviderErrorsMapToStatuses relies on this balance of 800: redeeming 801 is one
            // point too many, and 800 spends the whole balance.
            Assert.Equal("800", result.participant.pointBalance.pointBalance);
        }

        [Fact]
        public void RedeemPointsReturnsTheOrderNumberAndTakesThePoints()
        {
            RedeemPointsSearchResult result = Redeem(SignIn("100200300"), 500);

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.Matches("^[0-9]+$", result.transactionInformation.transactionReferenceCode);
            Assert.Equal("24500", Balance("100200300"));
        }

        [Fact]
        public void CancelPointsRefundsTheRedemption()
        {
            string order = Redeem(SignIn("100200300"), 700).transactionInformation.transactionReferenceCode;

            CancelPointsSearchResult result = Cancel("100200300", order);

            AssertStatus(ErrorFields.SUCCESS, result.status);
            // The server numbers the refund with the next order number, so it always differs from
            // the redeemed order's number.
            Assert.NotEqual(order, result.transactionInformation.transactionReferenceCode);
            // Redeeming 700 and cancelling it leaves the starting 25000.
            Assert.Equal("25000", Balance("100200300"));
        }

        [Fact]
        public void ReturnPointsRefundsTheRedemption()
        {
            string order = Redeem(SignIn("200300400"), 300).transactionInformation.transactionReferenceCode;

            ReturnPointsSearchResult result = Return("200300400", order);

            AssertStatus(ErrorFields.SUCCESS, result.status);
            Assert.NotEqual(order, result.transactionInformation.transactionReferenceCode);
            // Redeeming 300 from 800 and returning it restores 800.
            Assert.Equal("800", Balance("200300400"));
        }

        [Fact]
        public void UnsupportedCallsAnswerNotImplemented()
        {
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.ReversePoints(Data(new ReversePointsSearchOptions())).status);
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.IssuePoints(Data(new IssuePointsSearchOptions())).status);
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.TransactionHistory(Data(new TransactionSearchOptions())).status);
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.HoldPoints(Data(new HoldPointsSearchOptions())).status);
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.ServiceStatusCheck(Data(new ServiceStatusCheckSearchOptions())).status);
            // Unlike the other calls, AccountBalances takes a ParticipantIdentity as its method
            // data.
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.AccountBalances(Data(new ParticipantIdentity())).status);
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.TransactionHistoryExtended(Data(new TransactionExtendedSearchOptions())).status);
            AssertStatus(ErrorFields.NOT_IMPLEMENTED, pointsBank.AccountBalancesByDescription(Data(new AccountBalancesByDescriptionSearchOptions())).status);
        }

        [Fact]
        public void RedeemPointsRefreshesARejectedAccessTokenAndRetries()
        {
            ParticipantIdentity identity = SignIn("100200300");
            // accountPassword is "access::refresh", so index 1 after splitting on "::" is the
            // refresh token.
            string refreshToken = identity.accountPassword.Split(new[] { "::" }, StringSplitOptions.None)[1];

            // The server rejects this access token with 401. Success then requires the plug-in to
            // obtain a new access token with the refresh token and redeem again.
            identity.accountPassword = "not-a-token::" + refreshToken;
            AssertStatus(ErrorFields.SUCCESS, Redeem(identity, 100).status);
            // 25000 - 100 = 24900 shows the points were taken once, not once per attempt.
            Assert.Equal("24900", Balance("100200300"));

            identity.accountPassword = "not-a-token::not-a-refresh-token";
            // With both tokens unknown, the server's 400 "Unknown refresh token" maps to
            // INVALID_REQUEST, with the server message as DisplayMessage.
            AssertStatus(ErrorFields.INVALID_REQUEST, Redeem(identity, 100).status, "Unknown refresh token");
            // The failed attempt took no points.
            Assert.Equal("24900", Balance("100200300"));

            identity.accountPassword = "not-a-token::" + refreshToken;
            // The listener answers the redeem with 401 and then closes, so any refresh or retry
            // that follows cannot connect.
            AnswerOnceThenStop(401, "{\"errors\":[{\"code\":\"1400\",\"fieldName\":\"authorization\",\"message\":\"Invalid Authorization\"}]}");
            AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, Redeem(identity, 100).status);
        }

        [Fact]
        public void ProviderErrorsMapToStatuses()
        {
            // This account is not in members.json, so FindMember answers 404 with code 1001.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, pointsBank.AccountInfo(Data(Saml("999000111"))).status, "Get-MemberDetails operation failed. No member found with the details provided");
            // 801 exceeds the 800 available, giving code 1020. Redeem throws before Move, so the
            // balance stays 800 for the redemption below.
            AssertStatus(ErrorFields.PAYMENT_POINTS_ERROR, Redeem(SignIn("200300400"), 801).status, "Redeem operation failed. Member does not have enough points to perform redeem request");
            // No order "123" exists, giving code 1030.
            AssertStatus(ErrorFields.UNKNOWN_ERROR, Return("200300400", "123").status, "Return operation failed. No redemption found with order number 123");

            string order = Redeem(SignIn("200300400"), 800).transactionInformation.transactionReferenceCode;
            AssertStatus(ErrorFields.SUCCESS, Return("200300400", order).status);
            // The order was already returned on the line above, giving code 1031.
            AssertStatus(ErrorFields.UNKNOWN_ERROR, Cancel("200300400", order).status, "Return operation failed. Order " + order + " has already been returned");
        }

        [Fact]
        public void RejectedClientCredentialsMapToInvalidRequest()
        {
            // The constructor's server must release the port before one with other client
            // credentials can take it.
            server.Dispose();
            string otherSecret = Path.GetTempFileName();
            // This relies on members.json containing that exact secret string; without it the copy
            // is identical and the credentials still match.
            File.WriteAllText(otherSecret, File.ReadAllText(DataFile).Replace("ixdedex-partner-secret", "another-secret"));
            StartServer(otherSecret);

            // The server's CheckClient rejects the plug-in's Basic credentials with 401, which the
            // test expects as INVALID_REQUEST with the server's message.
            AssertStatus(ErrorFields.INVALID_REQUEST, pointsBank.PointBalance(Data(Saml("100200300"))).status, "Invalid client credentials");
            File.Delete(otherSecret);
        }

        [Fact]
        public void MistakesInTheRequestAreCaughtBeforeTheProvider()
        {
            // An identity with neither tokens nor an assertion.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, pointsBank.AccountInfo(Data(new ParticipantIdentity())).status);
            // accountPassword that is not valid base64, so it cannot be decoded as an assertion.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, pointsBank.Demographics(Data(new ParticipantIdentity { accountPassword = "not base64!" })).status);
            // Tokens are present but accountIdentifier is not set.
            AssertStatus(ErrorFields.PARTICIPANT_ERROR, Redeem(new ParticipantIdentity { accountPassword = "a::r" }, 10).status);
            // A null order number here and an empty one below both expect INVALID_REQUEST.
            AssertStatus(ErrorFields.INVALID_REQUEST, Return("100200300", null).status);
            AssertStatus(ErrorFields.INVALID_REQUEST, Cancel("100200300", "").status);
        }

        [Fact]
        public void AProviderThatCannotBeReachedIsASubsystemException()
        {
            // Signing in first yields real tokens, so the later failures come from the server
            // being gone and not from bad tokens.
            ParticipantIdentity identity = SignIn("100200300");
            server.Dispose();

            // With nothing listening, every call expects SUBSYTEM_EXCEPTION with no
            // DisplayMessage.
            AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, pointsBank.PointBalance(Data(Saml("100200300"))).status);
            AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, Redeem(identity, 10).status);
            AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, Return("100200300", "700001").status);

            AnswerOnceThenStop(503, "");
            // For 503 with an empty body, the test expects DisplayMessage to be the HTTP reason
            // phrase "Service Unavailable".
            AssertStatus(ErrorFields.SUBSYTEM_EXCEPTION, Return("100200300", "700001").status, "Service Unavailable");
        }
    }
}
