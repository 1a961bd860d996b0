// Stand-in for the online accounting service that FrAccess talks to: its web API (/api/1/...) and
// its OAuth token endpoint (/public_api/token). It is not the real service. It loads data.json,
// keeps everything in memory and answers in the JSON shapes and field names that FrAccess reads.
// Start: dotnet run --project stubs/ApiStub -- PORT [ACCESS_TOKEN_LIFETIME_SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;

namespace ApiStub
{
    public class StubServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly object gate = new object();
        readonly TimeSpan lifetime;
        readonly JsonObject client;
        readonly HashSet<string> codes;
        readonly Dictionary<string, DateTime> access_tokens = new Dictionary<string, DateTime>();
        readonly HashSet<string> refresh_tokens = new HashSet<string>();
        // Journal reports: the company each was asked for, and how often its status was polled.
        readonly List<(string company_id, int polls)> reports = new List<(string company_id, int polls)>();

        /// <summary>The records of each resource, companies included, as kept in memory.</summary>
        public readonly Dictionary<string, List<JsonObject>> Records = new Dictionary<string, List<JsonObject>>();
        public readonly string Url;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            TimeSpan lifetime = TimeSpan.FromSeconds(args.Length > 1 ? double.Parse(args[1]) : 6 * 3600);
            using (StubServer server = new StubServer(port, lifetime))
            {
                Console.WriteLine("API stand-in listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public StubServer(int port, TimeSpan? lifetime = null)
        {
            this.lifetime = lifetime ?? TimeSpan.FromHours(6);
            // Records, codes and tokens live only in this process's memory, loaded once from
            // data.json; nothing is written back, so every start begins from the same data.
            JsonObject data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))).AsObject();
            client = data["client"].AsObject();
            codes = new HashSet<string>(data["codes"].AsArray().Select(c => c.ToString()));
            foreach (var item in data["records"].AsObject())
            {
                Records[item.Key] = item.Value.AsArray().Select(r => r.DeepClone().AsObject()).ToList();
            }
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>Issues a new access and refresh token pair.</summary>
        public (string access_token, string refresh_token) Issue()
        {
            // Issue and Expire let a test mint or expire tokens directly, outside the OAuth code
            // exchange that a real token server requires.
            lock (gate)
            {
                string access_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLower();
                string refresh_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLower();
                access_tokens[access_token] = DateTime.UtcNow + lifetime;
                refresh_tokens.Add(refresh_token);
                return (access_token, refresh_token);
            }
        }

        /// <summary>Makes a live access token expire now.</summary>
        public void Expire(string access_token)
        {
            lock (gate)
            {
                access_tokens[access_token] = DateTime.UtcNow;
            }
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int status;
                string body;
                string content_type = "application/json";
                lock (gate)
                {
                    (status, body) = Route(ctx.Request, ref content_type);
                }
                ctx.Response.StatusCode = status;
                if (body != "")
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    ctx.Response.ContentType = content_type + "; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                ctx.Response.Close();
            }
        }

        (int, string) Route(HttpListenerRequest req, ref string content_type)
        {
            string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            string[] path = req.Url.AbsolutePath.Trim('/').Split('/');
            if (req.HttpMethod == "POST" && req.Url.AbsolutePath == "/public_api/token")
            {
                return Token(HttpUtility.ParseQueryString(body));
            }
            if (path.Length < 3 || path[0] != "api" || path[1] != "1")
            {
                return Error(404, "not found");
            }

            string auth = req.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            if (!access_tokens.TryGetValue(token, out DateTime expiry))
            {
                return Error(401, "invalid access token");
            }
            if (expiry <= DateTime.UtcNow)
            {
                return Error(401, "access token expired", "expired_access_token");
            }

            string name = path[2];
            string company_id = req.QueryString["company_id"];
            if (name == "journals" && req.HttpMethod == "GET")
            {
                return Journals(path, company_id, ref content_type);
            }
            if (!Records.TryGetValue(name, out List<JsonObject> list))
            {
                return Error(404, "unknown resource " + name);
            }
            if (req.HttpMethod == "GET" && name == "companies")
            {
                if (path.Length == 3)
                {
                    string[] list_fields = { "id", "display_name", "name", "name_kana", "role" };
                    JsonArray companies = new JsonArray(list.Select(c => (JsonNode)new JsonObject(list_fields.Select(f => KeyValuePair.Create(f, c[f]?.DeepClone())))).ToArray());
                    return (200, new JsonObject { ["companies"] = companies }.ToJsonString());
                }
                JsonObject company = list.FirstOrDefault(c => c["id"]?.ToString() == path[3]);
                return company == null ? Error(404, "company not found") : (200, new JsonObject { ["company"] = company.DeepClone() }.ToJsonString());
            }
            if (req.HttpMethod == "GET" && path.Length == 5 && name == "taxes" && path[3] == "companies")
            {
                // Taxes are listed by the company in the path.
                company_id = path[4];
                path = path.Take(3).ToArray();
            }
            if (req.HttpMethod == "GET" && path.Length == 3)
            {
                IEnumerable<JsonObject> page = list.Where(r => r["company_id"]?.ToString() == company_id).Skip(int.Parse(req.QueryString["offset"] ?? "0"));
                if (req.QueryString["limit"] != null)
                {
                    page = page.Take(int.Parse(req.QueryString["limit"]));
                }
                return (200, new JsonObject { [name] = new JsonArray(page.Select(r => r.DeepClone()).ToArray()) }.ToJsonString());
            }
            if (req.HttpMethod == "POST" && path.Length == 3)
            {
                JsonObject record;
                try
                {
                    record = JsonNode.Parse(body) as JsonObject;
                }
                catch (Exception)
                {
                    record = null;
                }
                if (record == null || record["company_id"] == null)
                {
                    return Error(400, "company_id is required");
                }
                record["id"] = list.Select(r => r["id"]?.GetValue<long>() ?? 0).DefaultIfEmpty(0).Max() + 1;
                list.Add(record);
                return (201, new JsonObject { [name.Substring(0, name.Length - 1)] = record.DeepClone() }.ToJsonString());
            }
            if (req.HttpMethod == "DELETE" && path.Length == 4)
            {
                return list.RemoveAll(r => r["id"]?.ToString() == path[3]) == 0 ? Error(404, "record not found") : (204, "");
            }
            return Error(404, "not found");
        }

        (int, string) Token(System.Collections.Specialized.NameValueCollection form)
        {
            if (form["client_id"] != client["id"].ToString() || form["client_secret"] != client["secret"].ToString())
            {
                return OAuthError(401, "invalid_client", "client authentication failed");
            }
            if (form["grant_type"] == "authorization_code")
            {
                if (form["redirect_uri"] != client["redirect_uri"].ToString() || !codes.Remove(form["code"] ?? ""))
                {
                    return OAuthError(400, "invalid_grant", "the authorization code or redirect uri is not valid");
                }
            }
            else if (form["grant_type"] == "refresh_token")
            {
                if (!refresh_tokens.Remove(form["refresh_token"] ?? ""))
                {
                    return OAuthError(400, "invalid_grant", "the refresh token is not valid");
                }
            }
            else
            {
                return OAuthError(400, "unsupported_grant_type", "grant_type is not supported");
            }
            // The lock is already held here; it is re-entrant.
            var pair = Issue();
            return (200, new JsonObject
            {
                ["access_token"] = pair.access_token,
                ["token_type"] = "bearer",
                ["expires_in"] = (long)lifetime.TotalSeconds,
                ["refresh_token"] = pair.refresh_token,
            }.ToJsonString());
        }

        (int, string) Journals(string[] path, string company_id, ref string content_type)
        {
            if (path.Length == 3)
            {
                reports.Add((company_id, 0));
                return (200, new JsonObject { ["journals"] = new JsonObject { ["id"] = reports.Count, ["company_id"] = company_id, ["download_type"] = "generic" } }.ToJsonString());
            }
            int n = path.Length == 6 && path[3] == "reports" && int.TryParse(path[4], out int id) ? id : 0;
            if (n < 1 || n > reports.Count)
            {
                return Error(404, "report not found");
            }
            var report = reports[n - 1];
            if (path[5] == "status")
            {
                reports[n - 1] = (report.company_id, report.polls + 1);
                string state = report.polls == 0 ? "enqueued" : "uploaded";
                return (200, new JsonObject { ["journals"] = new JsonObject { ["id"] = n, ["status"] = state } }.ToJsonString());
            }
            if (path[5] != "download")
            {
                return Error(404, "not found");
            }
            // The CSV: a header row, then a row for each detail of the company's deals.
            StringBuilder csv = new StringBuilder("\"issue_date\",\"deal_id\",\"detail_id\",\"entry_side\",\"account_item_id\",\"tax_code\",\"amount\",\"vat\",\"description\"\r\n");
            foreach (JsonObject deal in Records["deals"].Where(d => d["company_id"]?.ToString() == report.company_id))
            {
                foreach (JsonNode detail in deal["details"]?.AsArray() ?? new JsonArray())
                {
                    JsonNode[] fields = { deal["issue_date"], deal["id"], detail["id"], detail["entry_side"], detail["account_item_id"], detail["tax_code"], detail["amount"], detail["vat"], detail["description"] };
                    csv.Append(string.Join(",", fields.Select(f => "\"" + (f?.ToString() ?? "").Replace("\"", "\"\"") + "\"")) + "\r\n");
                }
            }
            content_type = "text/csv";
            return (200, csv.ToString());
        }

        static (int, string) Error(int status, string message, string code = null)
        {
            JsonObject error = new JsonObject
            {
                ["status_code"] = status,
                ["errors"] = new JsonArray(new JsonObject { ["type"] = "status", ["messages"] = new JsonArray(message) }),
            };
            if (code != null)
            {
                error["code"] = code;
            }
            return (status, error.ToJsonString());
        }

        static (int, string) OAuthError(int status, string error, string description)
        {
            return (status, new JsonObject { ["error"] = error, ["error_description"] = description }.ToJsonString());
        }
    }
}
