// Replacement for the IxdeDex loyalty API, written from the calls IxdeDexPointBankService makes: SAML exchange,
// refresh token, member details, redeem and return. Members come from members.json; balances, tokens and orders
// live in memory, served one request at a time. Errors answer as {"errors":[{"code","fieldName","message"}]}.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace IxdeDexServer
{
    public class ReplacementServer : IDisposable
    {
        private static readonly XNamespace SamlAssertion = "urn:oasis:names:tc:SAML:2.0:assertion";

        private class Token
        {
            public string AccountNumber;
            public DateTime Expires;
        }

        private class Order
        {
            public string AccountNumber;
            public int Points;
            public bool Returned;
        }

        private class ApiError : Exception
        {
            public readonly HttpStatusCode Status;
            public readonly string Code;
            public readonly string FieldName;

            public ApiError(HttpStatusCode status, string code, string fieldName, string message) : base(message)
            {
                Status = status;
                Code = code;
                FieldName = fieldName;
            }
        }

        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly HttpListener listener = new HttpListener();
        private readonly TimeSpan tokenLifetime;
        private readonly Dictionary<string, object> clients;
        private readonly List<Dictionary<string, object>> members;
        private readonly Dictionary<string, Token> accessTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, string> refreshTokens = new Dictionary<string, string>();
        private readonly Dictionary<string, Order> orders = new Dictionary<string, Order>();
        private int lastOrderNumber = 700000;

        public ReplacementServer(int port, TimeSpan tokenLifetime, string dataFile)
        {
            this.tokenLifetime = tokenLifetime;
            Dictionary<string, object> data = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(dataFile));
            clients = (Dictionary<string, object>)data["clients"];
            members = ((IEnumerable)data["members"]).Cast<Dictionary<string, object>>().ToList();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            HttpStatusCode status = HttpStatusCode.OK;
            object answer;
            try
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = request.Url.AbsolutePath;
                Match match;
                if (request.HttpMethod == "POST" && path == "/v1/oauth/saml-exchange")
                {
                    answer = SamlExchange(request, ParseForm(body));
                }
                else if (request.HttpMethod == "POST" && path == "/v1/oauth/refresh-token")
                {
                    answer = RefreshToken(request, ParseForm(body));
                }
                else if (request.HttpMethod == "GET" && (match = Regex.Match(path, "^/v1/members/([^/]+)$")).Success)
                {
                    answer = FindMember(Authorize(request, match.Groups[1].Value));
                }
                else if (request.HttpMethod == "POST" && (match = Regex.Match(path, "^/v1/members/([^/]+)/redemptions$")).Success)
                {
                    answer = Redeem(FindMember(Authorize(request, match.Groups[1].Value)), serializer.Deserialize<Dictionary<string, object>>(body));
                }
                else if (request.HttpMethod == "POST" && (match = Regex.Match(path, "^/v1/redemptions/([^/]+)/return$")).Success)
                {
                    answer = Return(match.Groups[1].Value, serializer.Deserialize<Dictionary<string, object>>(body));
                }
                else
                {
                    throw new ApiError(HttpStatusCode.NotFound, "404", "path", "No such resource: " + request.HttpMethod + " " + path);
                }
            }
            catch (ApiError error)
            {
                status = error.Status;
                answer = Errors(error.Code, error.FieldName, error.Message);
            }
            catch (Exception ex)
            {
                status = HttpStatusCode.InternalServerError;
                answer = Errors("500", null, ex.Message);
            }

            byte[] bytes = Encoding.UTF8.GetBytes(serializer.Serialize(answer));
            context.Response.StatusCode = (int)status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private object SamlExchange(HttpListenerRequest request, Dictionary<string, string> form)
        {
            CheckClient(request);
            string accountNumber;
            try
            {
                string assertion = Encoding.UTF8.GetString(Convert.FromBase64String(form["assertion"]));
                accountNumber = XElement.Parse(assertion).Descendants(SamlAssertion + "NameID").First().Value.Trim();
            }
            catch (Exception)
            {
                throw new ApiError(HttpStatusCode.BadRequest, "1400", "assertion", "The SAML assertion is not valid");
            }
            string refreshToken = NewToken();
            refreshTokens[refreshToken] = accountNumber;
            return IssueAccessToken(accountNumber, refreshToken);
        }

        private object RefreshToken(HttpListenerRequest request, Dictionary<string, string> form)
        {
            CheckClient(request);
            string refreshToken, accountNumber;
            form.TryGetValue("refreshToken", out refreshToken);
            if (refreshToken == null || !refreshTokens.TryGetValue(refreshToken, out accountNumber))
            {
                throw new ApiError(HttpStatusCode.BadRequest, "1400", "refreshToken", "Unknown refresh token");
            }
            return IssueAccessToken(accountNumber, refreshToken);
        }

        private object IssueAccessToken(string accountNumber, string refreshToken)
        {
            string accessToken = NewToken();
            accessTokens[accessToken] = new Token { AccountNumber = accountNumber, Expires = DateTime.UtcNow + tokenLifetime };
            return new Dictionary<string, object>
            {
                { "tokenType", "Bearer" },
                { "accessToken", accessToken },
                { "refreshToken", refreshToken },
                { "expiresIn", (int)tokenLifetime.TotalSeconds }
            };
        }

        private void CheckClient(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            string[] credentials = null;
            if (header.StartsWith("Basic "))
            {
                try
                {
                    credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(new[] { ':' }, 2);
                }
                catch (FormatException)
                {
                }
            }
            if (credentials == null || credentials.Length != 2 || !clients.ContainsKey(credentials[0]) || (string)clients[credentials[0]] != credentials[1])
            {
                throw new ApiError(HttpStatusCode.Unauthorized, "1400", "authorization", "Invalid client credentials");
            }
        }

        /// <summary>Checks the bearer token: known, not expired, and issued for this account.</summary>
        private string Authorize(HttpListenerRequest request, string accountNumber)
        {
            string header = request.Headers["Authorization"] ?? "";
            Token token = null;
            if (header.StartsWith("Bearer "))
            {
                accessTokens.TryGetValue(header.Substring(7), out token);
            }
            if (token == null || token.Expires < DateTime.UtcNow || token.AccountNumber != accountNumber)
            {
                throw new ApiError(HttpStatusCode.Unauthorized, "1400", "authorization", "Invalid Authorization: the access token is not valid or has expired");
            }
            return accountNumber;
        }

        private Dictionary<string, object> FindMember(string accountNumber)
        {
            Dictionary<string, object> member = members.FirstOrDefault(m => (string)m["accountNumber"] == accountNumber);
            if (member == null)
            {
                throw new ApiError(HttpStatusCode.NotFound, "1001", "accountNumber", "Get-MemberDetails operation failed. No member found with the details provided");
            }
            return member;
        }

        private object Redeem(Dictionary<string, object> member, Dictionary<string, object> body)
        {
            Dictionary<string, object> redemption = (Dictionary<string, object>)body["redemption"];
            List<Dictionary<string, object>> items = ((IEnumerable)redemption["redemptionItems"]).Cast<Dictionary<string, object>>().ToList();
            int cost = items.Sum(i => int.Parse((string)i["itemCost"], CultureInfo.InvariantCulture));
            Dictionary<string, object> points = PointsBalance(member);
            if (cost > Points(points, "pointsAvailable"))
            {
                throw new ApiError(HttpStatusCode.BadRequest, "1020", "itemCost", "Redeem operation failed. Member does not have enough points to perform redeem request");
            }
            Move(points, cost);
            string orderNumber = (++lastOrderNumber).ToString(CultureInfo.InvariantCulture);
            orders[orderNumber] = new Order { AccountNumber = (string)member["accountNumber"], Points = cost };
            return new Dictionary<string, object>
            {
                { "accountNumber", member["accountNumber"] },
                { "redemptions", items.Select(i => new Dictionary<string, object>
                    {
                        { "orderNumber", orderNumber },
                        { "itemCode", i["itemCode"] },
                        { "redeemedPoints", i["itemCost"] },
                        { "partnerTransactionNumber", redemption["partnerTransactionNumber"] }
                    }).ToList() }
            };
        }

        private object Return(string originalOrderNumber, Dictionary<string, object> body)
        {
            string accountNumber = body["accountNumber"] as string;
            Order order;
            if (!orders.TryGetValue(originalOrderNumber, out order) || (!string.IsNullOrEmpty(accountNumber) && accountNumber != order.AccountNumber))
            {
                throw new ApiError(HttpStatusCode.NotFound, "1030", "orderNumber", "Return operation failed. No redemption found with order number " + originalOrderNumber);
            }
            if (order.Returned)
            {
                throw new ApiError(HttpStatusCode.BadRequest, "1031", "orderNumber", "Return operation failed. Order " + originalOrderNumber + " has already been returned");
            }
            Move(PointsBalance(FindMember(order.AccountNumber)), -order.Points);
            order.Returned = true;
            string refundNumber = (++lastOrderNumber).ToString(CultureInfo.InvariantCulture);
            return new Dictionary<string, object>
            {
                { "accountNumber", order.AccountNumber },
                { "partnerTransactionNumber", body["partnerTransactionNumber"] },
                { "refund", new[] { new Dictionary<string, object> { { "orderNumber", refundNumber }, { "redeemedPoints", order.Points.ToString(CultureInfo.InvariantCulture) } } } }
            };
        }

        private static Dictionary<string, object> PointsBalance(Dictionary<string, object> member)
        {
            Dictionary<string, object> summary = (Dictionary<string, object>)member["pointSummary"];
            return ((IEnumerable)summary["points"]).Cast<Dictionary<string, object>>().First(p => (string)p["pointTypeCode"] == "POINTS");
        }

        private static int Points(Dictionary<string, object> points, string field)
        {
            return int.Parse((string)points[field], CultureInfo.InvariantCulture);
        }

        /// <summary>Takes redeemed points from the available balance (a negative amount gives them back).</summary>
        private static void Move(Dictionary<string, object> points, int redeemed)
        {
            points["pointsAvailable"] = (Points(points, "pointsAvailable") - redeemed).ToString(CultureInfo.InvariantCulture);
            points["pointsRedeemed"] = (Points(points, "pointsRedeemed") + redeemed).ToString(CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                form[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : "";
            }
            return form;
        }

        private static string Decode(string value)
        {
            return Uri.UnescapeDataString(value.Replace('+', ' '));
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static object Errors(string code, string fieldName, string message)
        {
            return new { errors = new[] { new { code, fieldName, message } } };
        }
    }
}
