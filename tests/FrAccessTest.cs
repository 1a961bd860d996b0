/*
 * Each test gets its own StubServer on a free loopback port and its own temp folder, and Dispose
 * removes both; xUnit builds a new instance for each test. Run starts the exe and parses
 * everything it writes to stdout as one CSV row of status fields: field 0 is the code and field 1
 * the message. Files the exe writes are read back as Shift_JIS with CSVReader and compared with
 * the stub's in-memory Records. Tokens come straight from stub.Issue, skipping the code exchange,
 * except in the token tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ApiStub;
using tUty;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs FrAccess.exe under mono, as its callers do, against a stand-in started for each test.
    /// </summary>
    public class FrAccessTest : IDisposable
    {
        const string Client = "stub-client";
        const string Secret = "stub-secret";
        const string Redirect = "urn:ietf:wg:oauth:2.0:oob";
        static readonly Encoding sjis;
        static readonly string exe;

        readonly StubServer stub = new StubServer(FreePort());
        readonly string dir = Directory.CreateTempSubdirectory("fraccess").FullName;

        /// <summary>
        /// Shift_JIS is not built into .NET Core, so the code-pages provider must be registered
        /// before GetEncoding can find it.
        /// </summary>
        static FrAccessTest()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            sjis = Encoding.GetEncoding("shift_jis");
            // tests/bin/CONFIGURATION/net10.0/ -> FrAccess/bin/CONFIGURATION/net452/FrAccess.exe
            DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            // bin is the net10.0 folder and bin.Parent is the configuration folder, whose name
            // selects the matching FrAccess build; four Parents up is the folder that holds both
            // tests and FrAccess.
            string root = bin.Parent.Parent.Parent.Parent.FullName;
            exe = Path.Combine(root, "FrAccess", "bin", bin.Parent.Name, "net452", "FrAccess.exe");
        }

        public void Dispose()
        {
            stub.Dispose();
            Directory.Delete(dir, true);
        }

        static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; the listener is stopped at once so the
            // stub can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        (string[] status, int exit_code) Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono") { RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.ArgumentList.Add(exe);
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["MONO_IOMAP"] = "all";
            info.Environment["LANG"] = "C.UTF-8";
            // These two variables carry the stub's base URL and its token endpoint to the exe.
            info.Environment["FRACCESS_API_URL"] = stub.Url;
            info.Environment["FRACCESS_TOKEN_URL"] = stub.Url + "public_api/token";
            using (Process process = Process.Start(info))
            {
                string line = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Single throws unless stdout parses to exactly one row, so any extra output line
                // fails the test.
                return (CSVReader.ParseCSV(line).Single(), process.ExitCode);
            }
        }

        /// <summary>A CommonFunc or journals call with a fresh token pair.</summary>
        string[] Call(string mode, string method, string output, string company_id, string id, string input)
        {
            var pair = stub.Issue();
            // Arguments go in this order: mode, method, output path, client id, secret, redirect
            // URI, access token, refresh token, company id, record id, input path.
            return Run(mode, method, output, Client, Secret, Redirect, pair.access_token, pair.refresh_token, company_id, id, input).status;
        }

        string Out(string name)
        {
            return Path.Combine(dir, name);
        }

        List<string[]> Rows(string name)
        {
            // The exe writes its CSV files in Shift_JIS, so they must be decoded with that
            // encoding.
            return CSVReader.ParseCSV(File.ReadAllText(Out(name), sjis));
        }

        List<JsonObject> Records(string name, string company_id)
        {
            return stub.Records[name].Where(r => r["company_id"]?.ToString() == company_id).ToList();
        }

        bool Accepts(string access_token)
        {
            // The stub answers 401 for an unknown or expired bearer token, so a successful
            // companies GET shows the token is live.
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + access_token);
                return client.GetAsync(stub.Url + "api/1/companies").Result.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// The exit code is the status code modulo 256: -1 gives 255, -103 gives 153 (-103 + 256),
        /// -403 gives 109 (-403 + 512), and 30401 gives 193 (30401 - 118 × 256).
        /// </summary>
        [Theory]
        [InlineData(new string[0], "-1", 255)]
        [InlineData(new[] { "nothing" }, "-2", 254)]
        [InlineData(new[] { "token", "get" }, "-103", 153)]
        [InlineData(new[] { "companies", "get" }, "-203", 53)]
        [InlineData(new[] { "journals", "get" }, "-403", 109)]
        [InlineData(new[] { "deals", "get" }, "30401", 193)]
        public void Argument_mistakes_give_their_codes(string[] args, string code, int exit_code)
        {
            var result = Run(args);
            Assert.Equal(code, result.status[0]);
            Assert.Equal(exit_code, result.exit_code);
        }

        [Fact]
        public void Token_exchanges_a_code_once()
        {
            // The stub removes code-1 from its codes when it is used. A second exchange with the
            // same code therefore gets invalid_grant, which the exe reports as -110 with the OAuth
            // error among its fields.
            var result = Run("token", "get", "code-1", Client, Secret, Redirect);
            Assert.Equal(0, result.exit_code);
            Assert.Equal(3, result.status.Length);
            Assert.True(Accepts(result.status[1]));

            string[] again = Run("token", "get", "code-1", Client, Secret, Redirect).status;
            Assert.Equal("-110", again[0]);
            Assert.Contains("invalid_grant", again);
        }

        [Fact]
        public void Companies_lists_all_or_details_one()
        {
            var pair = stub.Issue();
            // An empty company id lists all companies; the id 1001 asks for that one company's
            // details.
            string[] list = Run("companies", "get", Out("list.csv"), Client, Secret, Redirect, pair.access_token, pair.refresh_token, "", "", "").status;
            Assert.Equal("会社情報2件を取得しました。", list[1]);
            Assert.Equal(stub.Records["companies"].Select(c => c["id"].ToString()), Rows("list.csv").Select(r => r[0]));

            string[] one = Run("companies", "get", Out("one.csv"), Client, Secret, Redirect, pair.access_token, pair.refresh_token, "1001", "", "").status;
            Assert.Equal("会社詳細情報1件を取得しました。", one[1]);
            string[] row = Rows("one.csv").Single();
            Assert.Equal(new[] { "1001", "サンプル商事" }, row.Take(2));
            foreach (JsonNode year in stub.Records["companies"][0]["fiscal_years"].AsArray())
            {
                // Field 26 holds the fiscal years as comma-joined start and end dates, so each
                // start,end pair must appear with a comma on both sides.
                Assert.Contains("," + year["start_date"] + "," + year["end_date"] + ",", row[26]);
            }
        }

        [Theory]
        [InlineData("account_items")]
        [InlineData("taxes")]
        [InlineData("sections")]
        [InlineData("deals")]
        [InlineData("manual_journals")]
        [InlineData("wallet_txns")]
        [InlineData("walletables")]
        [InlineData("partners")]
        [InlineData("transfers")]
        [InlineData("items")]
        [InlineData("tags")]
        public void Get_writes_the_company_records(string mode)
        {
            string[] status = Call(mode, "get", Out("out.csv"), "1001", "", "");
            List<JsonObject> records = Records(mode, "1001");
            Assert.Equal("0", status[0]);
            Assert.EndsWith(records.Count + "件を取得しました。", status[1]);

            // deals writes four child files and manual_journals one. When a mode has children, the
            // main rows go to a file whose name has the mode appended. Taxes are keyed by code,
            // not by id.
            string[] children = mode == "deals" ? new[] { "details", "renews", "payments", "receipts" } : mode == "manual_journals" ? new[] { "details" } : new string[0];
            string main = children.Length > 0 ? "out_" + mode + ".csv" : "out.csv";
            Assert.Equal(records.Select(r => r[mode == "taxes" ? "code" : "id"].ToString()), Rows(main).Select(r => r[0]));
            foreach (string child in children)
            {
                // Each child row starts with its parent's id.
                IEnumerable<string> expected = records.SelectMany(r => r[child].AsArray().Select(c => r["id"] + "/" + c["id"]));
                // For example, a deal with id 401 and details 1 and 2 is expected to give the
                // pairs 401/1 and 401/2, in record order.
                Assert.Equal(expected, Rows("out_" + mode + "_" + child + ".csv").Select(r => r[0] + "/" + r[1]));
            }
        }

        [Fact]
        public void Post_creates_a_deal_from_a_shift_jis_file()
        {
            // The escaped quotes and Japanese text are stored in Shift_JIS, so both must survive
            // decoding, the POST and the CSV output (field 12 of the details row).
            File.WriteAllText(Out("deal.json"), "{\"company_id\":1001,\"issue_date\":\"2026-12-01\",\"type\":\"expense\",\"details\":[{\"account_item_id\":102,\"tax_code\":136,\"amount\":1080,\"description\":\"コピー用紙 \\\"A4\\\"\"}]}", sjis);
            string[] status = Call("deals", "post", Out("p.csv"), "", "", Out("deal.json"));
            Assert.Equal("取引1件を作成しました。", status[1]);
            JsonObject created = stub.Records["deals"].Last();
            Assert.Equal("コピー用紙 \"A4\"", created["details"][0]["description"].ToString());
            Assert.Equal(created["id"].ToString(), Rows("p_deals.csv").Single()[0]);
            Assert.Equal("コピー用紙 \"A4\"", Rows("p_deals_details.csv").Single()[12]);

            int count = stub.Records["deals"].Count;
            File.WriteAllText(Out("bad.json"), "{\"issue_date\":\"2026-12-01\"}", sjis);
            // Without company_id the stub answers 400. The exe reports this as -19 with the stub's
            // message, and no deal is added.
            string[] refused = Call("deals", "post", Out("p.csv"), "", "", Out("bad.json"));
            Assert.Equal("-19", refused[0]);
            Assert.Contains("company_id is required", refused[1]);
            Assert.Equal(count, stub.Records["deals"].Count);
        }

        [Fact]
        public void Delete_removes_a_deal()
        {
            string[] status = Call("deals", "delete", Out("d.csv"), "1001", "402", "");
            Assert.Equal("取引1件を削除しました。", status[1]);
            Assert.DoesNotContain(stub.Records["deals"], d => d["id"].ToString() == "402");

            // 402 is gone after the first delete, so the stub's 404 reaches the exe, which gives
            // -19.
            string[] unknown = Call("deals", "delete", Out("d.csv"), "1001", "402", "");
            Assert.Equal("-19", unknown[0]);
            Assert.Contains("record not found", unknown[1]);
        }

        [Fact]
        public void Journals_downloads_the_report()
        {
            // The stub reports the first status poll as enqueued and later polls as uploaded, so
            // the exe must poll more than once before it downloads.
            string[] status = Call("journals", "get", Out("j.csv"), "1001", "", "");
            List<JsonNode> details = Records("deals", "1001").SelectMany(d => d["details"].AsArray()).ToList();
            // A header row, then a row for each detail; one description holds a comma, quotes and a line break.
            Assert.Equal(string.Format("仕訳CSVデータを{0}行分取得しました。", details.Count + 1), status[1]);
            Assert.Equal(details.Select(d => d["id"].ToString()), Rows("j.csv").Skip(1).Select(r => r[2]));
        }

        [Fact]
        public void Get_pages_through_more_records_than_a_page()
        {
            stub.Records["deals"].Clear();
            for (int i = 1; i <= 150; i++)
            {
                // The stub applies offset and limit in list order, so getting ids 1 to 150 in
                // order shows the pages were joined with no gap or repeat.
                stub.Records["deals"].Add(new JsonObject { ["id"] = i, ["company_id"] = 1001 });
            }
            string[] status = Call("deals", "get", Out("out.csv"), "1001", "", "");
            Assert.Equal("取引150件を取得しました。", status[1]);
            Assert.Equal(Enumerable.Range(1, 150).Select(i => i.ToString()), Rows("out_deals.csv").Select(r => r[0]));
        }

        [Fact]
        public void An_expired_access_token_is_refreshed_once()
        {
            var pair = stub.Issue();
            stub.Expire(pair.access_token);
            // The stub answers 401 with expired_access_token. The exe then refreshes and retries,
            // and fields 2 and 3 carry the new access and refresh tokens.
            string[] status = Run("items", "get", Out("i.csv"), Client, Secret, Redirect, pair.access_token, pair.refresh_token, "1001", "", "").status;
            Assert.Equal("品目2件を取得しました。", status[1]);
            Assert.NotEqual(pair.access_token, status[2]);
            Assert.True(Accepts(status[2]));

            // The new refresh token serves the next refresh; the old one is used up.
            stub.Expire(status[2]);
            Assert.Equal("0", Run("items", "get", Out("i.csv"), Client, Secret, Redirect, status[2], status[3], "1001", "", "").status[0]);
            // Expire set this token's expiry to the present, so it now fails, whatever token the
            // second run obtained.
            Assert.False(Accepts(status[2]));
        }
    }
}
