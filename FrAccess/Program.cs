/*
 * Runs as a command-line bridge to a REST accounting API: args[0] picks a mode, the mode handler
 * talks to the API over the shared HttpClient, writes the records it fetches as Shift-JIS CSV
 * files, and builds a one-line quoted CSV result string. Most list modes go through CommonFunc,
 * which builds the endpoint path, pages through results by offset and limit, and hands each JSON
 * record to a Write_* formatter chosen by name. Every request goes through GetRequest, which
 * refreshes an expired access token once and retries, passing new tokens back by ref so the result
 * can return them. Main prints the result to stdout and returns its first field as the exit code.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using tUty;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json.Linq;

namespace FrAccess
{
    /// <summary>
    /// Holds all modes as static methods; the only shared state is the HttpClient field, which Main
    /// assigns before any handler runs.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Shared by GetRequestCore and TokenAccess for every request in the process; it stays null
        /// until Main creates it, so nothing may send a request before that point.
        /// </summary>
        static HttpClient httpClient = null;
        /// <summary>
        /// Dispatches on args[0], case-insensitively, to one handler that fills str with a quoted
        /// CSV line such as "0","message","access","refresh",. Then str is parsed and its first
        /// field becomes the exit code: "-19",... returns -19, and "0",... returns 0. An unknown
        /// mode gives -2 and no arguments gives -1.
        /// </summary>
        static int Main(string[] args)
        {
            OutputLog("======================================================================");
            OutputLog("START FrAccess");
            OutputLog("======================================================================");
            string mode_arg = "";
            if (args.Length > 0)
            {
                mode_arg = args[0];
            }
            OutputLog("\t" + mode_arg);
            // ORs TLS 1.2 into the already-enabled protocols rather than replacing them, so older
            // settings stay available for the same process.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Created after the protocol flag is set so that every connection made through it can
            // use TLS 1.2.
            httpClient = new HttpClient();

            string str = "";
            try
            {

                if (args.Length == 0)
                {
                    str = "\"-1\",\"引数がありません。\",";
                }
                else
                {
                    string _mode = args[0];
                    if (_mode.ToLower() == "token")
                    {
                        // トークンから情報取得

                        token(args, out str);
                    }
                    else if (_mode.ToLower() == "companies")
                    {
                        // 事業所情報取得

                        companies(args, out str);
                    }
                    else if (_mode.ToLower() == "account_items")
                    {
                        // 勘定科目情報取得

                        account_items(args, out str);
                    }
                    else if (_mode.ToLower() == "journals")
                    {
                        // 仕訳帳取得

                        journals(args, out str);
                    }
                    else if (_mode.ToLower() == "taxes")
                    {
                        // 税区分取得

                        taxes(args, out str);
                    }
                    else if (_mode.ToLower() == "sections")
                    {
                        // 部門取得

                        sections(args, out str);
                    }
                    else if (_mode.ToLower() == "deals")
                    {
                        // 取引取得

                        deals(args, out str);
                    }
                    else if (_mode.ToLower() == "manual_journals")
                    {
                        // 振替仕訳取得

                        manual_journals(args, out str);
                    }
                    else if (_mode.ToLower() == "wallet_txns")
                    {
                        // ウォレット明細取得

                        wallet_txns(args, out str);
                    }
                    else if (_mode.ToLower() == "walletables")
                    {
                        // 口座情報取得

                        walletables(args, out str);
                    }
                    else if (_mode.ToLower() == "partners")
                    {
                        // 取引先情報取得

                        partners(args, out str);
                    }
                    else if (_mode.ToLower() == "transfers")
                    {
                        // 振替取引取得

                        transfers(args, out str);
                    }
                    else if (_mode.ToLower() == "items")
                    {
                        // 品目取得

                        items(args, out str);
                    }
                    else if (_mode.ToLower() == "tags")
                    {
                        // メモタグ取得

                        tags(args, out str);
                    }
                    else
                    {
                        // 未定義

                        str = "\"-2\",\"定義されていないモードです。\",";
                    }

                    
                }
            }
            catch (Exception exx)
            {
                // An exception thrown out of a handler is only logged; str keeps whatever value it
                // held, and the parse step below turns an unusable value into -99 or -98.
                OutputLog("!!!!Exception");
                OutputLog(exx.Message);
            }

            // Wraps the raw result in brackets for the trace so that an empty result is still
            // visible there.
            Trace.WriteLine("[" + str + "]");

            int ret = 0;
            {
                // Result strings end with a trailing comma, as in "0","msg",; the first row's
                // first field carries the status code the process exits with.
                List<string[]> rs = CSVReader.ParseCSV(str);
                if (rs.Count() == 0)
                {
                    str = "\"-99\",\"不明なエラーです\",";
                    ret = -99;
                }
                else
                {
                    string result = rs[0][0];
                    // A first field that is not an integer, such as a token-style message,
                    // replaces the whole output with -98 so that the caller always receives a
                    // numeric code.
                    if (!int.TryParse(result, out ret))
                    {
                        str = "\"-98\",\"結果の解析に失敗しました\",";
                        ret = -98;
                    }
                }
                // On success only "0" goes to the log file, so the access and refresh tokens
                // carried in str reach stdout but not the log.
                OutputLog(ret == 0 ? "0" : str);
                Console.Write(str);
                Trace.WriteLine(str);
            }

            return ret;
        }

        /// <summary>
        /// Walks a JSON object depth-first and traces each non-object value with its path; arrays
        /// are not descended into and are traced whole through ToString.
        /// </summary>
        public static void Traverse(JObject obj)
        {
            foreach (KeyValuePair<string, JToken> item in obj)
            {
                JToken value = item.Value;
                if (value.Type == JTokenType.Object)
                {
                    Traverse((JObject)value);
                }
                else
                {
                    Trace.WriteLine(string.Format("Path:{0, -25}, {1}", value.Path, value.ToString()));
                }
            }
        }

        /// <summary>
        /// Each of these wrappers fixes the API resource name, a display label, which query
        /// parameters to send, the page size (-1 means one request without a limit) and the base of
        /// its error codes before delegating to CommonFunc.
        /// </summary>
        static void account_items(string[] args, out string _result)
        {
            CommonFunc("account_items", "勘定科目", args, out _result, true, true, -1, false, "30100");
        }

        /// <summary>
        /// Tax codes are looked up under /companies/{company_id} in the path (see CommonFunc), so
        /// neither company_id nor offset goes in the query string.
        /// </summary>
        static void taxes(string[] args, out string _result)
        {
            CommonFunc("taxes", "税区分", args, out _result, false, false, -1, false, "30200");
        }

        static void sections(string[] args, out string _result)
        {
            CommonFunc("sections", "部門", args, out _result, true, true, -1, false, "30300");
        }

        static void deals(string[] args, out string _result)
        {
            // Deals are the only resource sent with accruals=with, and they page in blocks of 100.
            CommonFunc("deals", "取引", args, out _result, true, true, 100, true, "30400");
        }

        static void manual_journals(string[] args, out string _result)
        {
            // Manual journals page in blocks of 500 and write two files: header rows and detail
            // rows.
            CommonFunc("manual_journals", "振替仕訳", args, out _result, true, true, 500, false, "30500");
        }

        static void wallet_txns(string[] args, out string _result)
        {
            CommonFunc("wallet_txns", "ウォレット明細", args, out _result, true, true, 100, false, "30600");
        }

        static void walletables(string[] args, out string _result)
        {
            // Walletables send company_id but no offset, so with n_limit -1 they make a single
            // request.
            CommonFunc("walletables", "口座", args, out _result, true, false, -1, false, "30700");
        }

        static void partners(string[] args, out string _result)
        {
            // Partners, items and tags use the largest page size here, 3000, and still loop until
            // a page comes back short.
            CommonFunc("partners", "取引先", args, out _result, true, true, 3000, false, "30800");
        }

        static void transfers(string[] args, out string _result)
        {
            CommonFunc("transfers", "振替取引", args, out _result, true, true, 100, false, "30900");
        }

        static void items(string[] args, out string _result)
        {
            CommonFunc("items", "品目", args, out _result, true, true, 3000, false, "31000");
        }

        static void tags(string[] args, out string _result)
        {
            CommonFunc("tags", "メモ", args, out _result, true, true, 3000, false, "31200");
        }

        /// <summary>
        /// Expects exactly 11 arguments: mode, HTTP method, output path, client id, client secret,
        /// redirect URI, access token, refresh token, company id, record id and input path (empty
        /// strings are allowed). It returns a quoted CSV line through _result, either a success
        /// line carrying the current tokens or an error whose code is derived from error_code_base.
        /// </summary>
        static void CommonFunc(string name, string name_ja, string[] args, out string _result, bool b_company_id, bool b_offset, int n_limit, bool b_accruals, string error_code_base)
        {
            string msg = "";
            if (args.Length != (11))
            {
                // MakeErrorMessage turns base "30100" and number 1 into code 30101.
                msg = MakeErrorMessage(error_code_base, 1, "引数が間違っています。");
            }
            else
            {
                // The HTTP method is lower-cased here because the comparisons below and in
                // GetRequestCore match lower-case words only.
                string _mode = args[1].ToLower();
                string output_path = args[2];
                string clientid = args[3];
                string clientsecret = args[4];
                string redirect_uri = args[5];
                string a_token = args[6];
                string r_token = args[7];
                string company_id = args[8];
                string id = args[9];
                string input_path = args[10];
                // The path starts with a slash; GetRequestCore strips it before appending to the
                // base URL.
                string cmd = "/api/1/" + name;
                // A POST creates one record, so paging and listing parameters are turned off and
                // the loop below runs exactly once.
                if (_mode == "post")
                {
                    b_company_id = false;
                    b_offset = false;
                    n_limit = -1;
                    b_accruals = false;
                }
                // Adds the company id to the path for taxes (and for companies, when given), while
                // other resources pass it as a query parameter.
                if (name == "companies")
                {
                    if (company_id != "")
                    {
                        cmd = cmd + "/" + company_id;
                    }
                }
                else if (name == "taxes")
                {
                    cmd = cmd + "/companies/" + company_id;
                }
                // A non-empty record id targets a single record, e.g. /api/1/deals/123, which is
                // how put and delete reach an individual item.
                if (id != "")
                {
                    cmd = cmd + "/" + id;
                }


                Trace.WriteLine(cmd);

                string send_content = "";
                if (input_path != "")
                {
                    // The request body is read as Shift-JIS text and later sent as UTF-8 JSON; an
                    // empty input path means no body at all.
                    using (StreamReader sr = new StreamReader(input_path, Encoding.GetEncoding("Shift-JIS")))
                    {
                        send_content = sr.ReadToEnd();
                        sr.Close();
                    }
                }
                Trace.WriteLine(send_content);

                {
                    // Slot 0 is the main file; only deals and manual_journals split the output,
                    // deriving sibling names from the given path.
                    string[] output_path_list = new string[] { output_path, "", "", "", "" };
                    if (name == "manual_journals")
                    {
                        string pdir = Path.GetDirectoryName(output_path);
                        string fname = Path.GetFileNameWithoutExtension(output_path);
                        string ext = Path.GetExtension(output_path);
                        // With output path C:\out\data.csv this gives
                        // C:\out\data_manual_journals.csv and
                        // C:\out\data_manual_journals_details.csv; the original name itself is not
                        // written.
                        output_path_list[0] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_manual_journals", ext);
                        output_path_list[1] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_manual_journals_details", ext);
                    }
                    if (name == "deals")
                    {
                        string pdir = Path.GetDirectoryName(output_path);
                        string fname = Path.GetFileNameWithoutExtension(output_path);
                        string ext = Path.GetExtension(output_path);
                        output_path_list[0] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_deals", ext);
                        output_path_list[1] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_deals_details", ext);
                        output_path_list[2] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_deals_renews", ext);
                        output_path_list[3] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_deals_payments", ext);
                        output_path_list[4] = string.Format(@"{0}\{1}{2}{3}", pdir, fname, "_deals_receipts", ext);
                    }

                    // Truncates or creates each output file once up front, because every page
                    // below opens the files in append mode; without this, data from an earlier run
                    // would stay in front of the new rows.
                    foreach (var item in output_path_list)
                    {
                        if (item != "")
                        {
                            using (StreamWriter sw = new StreamWriter(item, false, Encoding.GetEncoding("shift_jis")))
                            {
                            }
                        }
                    }

                    // Counts records written so far; it doubles as the offset of the next page and
                    // as the count reported in the success message.
                    int n_rcv = 0;
                    {
                        int limit = n_limit;
                        // Loops until an error message is set or a break fires: a short page, a
                        // single-shot request, a POST, or a status_code reply.
                        while (msg == "")
                        {
                            // The query is rebuilt on every pass so that offset reflects the
                            // records received so far.
                            Dictionary<string, string> arg = new Dictionary<string, string>();
                            if (b_company_id)
                            {
                                arg.Add("company_id", company_id);
                            }
                            if (b_offset)
                            {
                                // Paging trace with limit 100: the first request sends offset 0
                                // and gets 100 records, the second sends offset 100 and gets 37;
                                // since 37 < 100 the loop ends with n_rcv 137.
                                arg.Add("offset", n_rcv.ToString());
                            }
                            if (n_limit != -1)
                            {
                                arg.Add("limit", limit.ToString());
                            }

                            if (b_accruals)
                            {
                                arg.Add("accruals", "with");
                            }
                            // The ref tokens may be replaced by a refresh inside GetRequest, so
                            // later pages and the final result use the new pair.
                            string s_work = GetRequest(_mode, cmd, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, arg, true, send_content);
                            OutputLog("GetRequest:" + s_work);
                            Trace.WriteLine(s_work);
                            // A successful reply has the form 0,{json}; anything without a comma,
                            // such as the bare expired_access_token marker after a failed retry,
                            // is treated as unreadable.
                            int pos_result = s_work.IndexOf(',');
                            if (pos_result == -1)
                            {
                                msg = MakeErrorMessage(error_code_base, 2, "通信結果が解析できません。");
                                break;
                            }
                            // Allocated per page; StartStreamWriters fills only the slots whose
                            // path is non-empty, and EndStreamWriters closes them again before the
                            // next page.
                            StreamWriter[] sw_list = new StreamWriter[output_path_list.Length];
                            // Error replies from GetRequest such as "-9900","message", contain a
                            // comma but are not JSON, so this parse throws and the exception
                            // reaches Main's catch.
                            JObject results = JObject.Parse(s_work.Substring(pos_result + 1));

                            // A status_code in the body stops the loop; only the synthetic 204
                            // that GetRequestCore puts in place of an empty delete reply counts as
                            // success, and any other status keeps the raw body as the error text.
                            JToken error = results["status_code"];
                            if (error != null)
                            {
                                if (error.ToString() == "204" && _mode == "delete")
                                {
                                    msg = "";
                                    break;
                                }
                                else
                                {
                                    msg = s_work.Substring(pos_result + 1);
                                }
                                break;
                            }
                            else if (_mode == "post")
                            {
                                // The single-record reply uses the singular key, formed by
                                // dropping the last character: deals gives deal, items gives item.
                                string name_line = name.Substring(0, name.Length - 1);
                                JToken items = results[name_line];
                                if (items != null)
                                {
                                    StartStreamWriters(sw_list, output_path_list);
                                    Write_JToken(items, name, sw_list);
                                    EndStreamWriters(sw_list);

                                    // A successful POST always reports one created record.
                                    n_rcv += 1;
                                    break;
                                }
                                else
                                {
                                    msg = s_work.Substring(pos_result + 1);
                                }
                                break;
                            }

                            // List replies carry the records in an array under the plural resource
                            // name.
                            JToken items2 = results[name];
                            if (items2 != null)
                            {
                                StartStreamWriters(sw_list, output_path_list);
                                for (int n = 0; n < items2.Count(); n++)
                                {
                                    Write_JToken(items2[n], name, sw_list);
                                }
                                EndStreamWriters(sw_list);

                                // Advancing by the page size returned keeps the next offset
                                // aligned with what the server has already sent.
                                n_rcv += items2.Count();
                                if (items2.Count() < limit)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                msg = s_work.Substring(pos_result + 1);
                            }
                            // With no page size there is no way to request more, so a single
                            // successful page ends the loop.
                            if (n_limit == -1)
                            {
                                break;
                            }
                        }
                        if (msg != "")
                        {
                            // Any error text, usually the raw JSON body, is wrapped under code -19
                            // with its quotes doubled so that it stays one CSV field.
                            msg = string.Format("\"-19\",\"{0}\",", msg.Replace("\"", "\"\""));
                        }
                        else if (_mode == "post")
                        {
                            msg = MakeSuccessResult(string.Format("{0}{1}件を作成しました。", name_ja, n_rcv), a_token, r_token);
                        }
                        else if (_mode == "delete")
                        {
                            // Delete always reports one record, because only one id can be
                            // targeted per call.
                            msg = MakeSuccessResult(string.Format("{0}{1}件を削除しました。", name_ja, 1), a_token, r_token);
                        }
                        else
                        {
                            msg = MakeSuccessResult(string.Format("{0}{1}件を取得しました。", name_ja, n_rcv), a_token, r_token);
                        }


                    }
                }
            }
            _result = msg;
        }

        /// <summary>
        /// Opens a writer in append mode for each non-empty path slot, leaving the other slots
        /// null; it must be paired with EndStreamWriters so that each page's rows are flushed and
        /// the files closed.
        /// </summary>
        static void StartStreamWriters(StreamWriter[] sw, string[] ar_output_path)
        {
            for (int i = 0; i < ar_output_path.Length; i++)
            {
                string path = ar_output_path[i];
                if (path == "") continue;
                sw[i] = new StreamWriter(path, true, Encoding.GetEncoding("shift_jis"));
            }
        }

        /// <summary>
        /// Picks the row formatter by resource name; a name with no formatter writes nothing.
        /// </summary>
        static void Write_JToken(JToken item, string name, StreamWriter[] sw)
        {
            if (name == "account_items")
            {
                Write_account_items(sw, item);
            }
            if (name == "taxes")
            {
                Write_taxes(sw, item);
            }
            if (name == "sections")
            {
                Write_sections(sw, item);
            }
            if (name == "deals")
            {
                Write_deals(sw, item);
            }
            if (name == "manual_journals")
            {
                Write_manual_journals(sw, item);
            }
            if (name == "wallet_txns")
            {
                Write_wallet_txns(sw, item);
            }
            if (name == "walletables")
            {
                Write_walletables(sw, item);
            }
            if (name == "partners")
            {
                Write_partners(sw, item);
            }
            if (name == "transfers")
            {
                Write_transfers(sw, item);
            }
            if (name == "items")
            {
                Write_items(sw, item);
            }
            if (name == "tags")
            {
                Write_tags(sw, item);
            }
        }

        /// <summary>
        /// Disposes and clears every open writer, which flushes the page's rows and lets the same
        /// array be filled again later.
        /// </summary>
        static void EndStreamWriters(StreamWriter[] sw)
        {
            for (int i = 0; i < sw.Length; i++)
            {
                if (sw[i] != null)
                {
                    sw[i].Dispose();
                    sw[i] = null;
                }
            }
        }

        /// <summary>
        /// Builds the success line "0","message","access","refresh", so that the caller can keep
        /// the possibly refreshed token pair.
        /// </summary>
        static string MakeSuccessResult(string msg, string a_token, string r_token)
        {
            string str = "";
            str += string.Format("\"{0}\",", 0);
            str += string.Format("\"{0}\",", msg);
            str += string.Format("\"{0}\",", a_token);
            str += string.Format("\"{0}\",", r_token);

            return str;
        }

        /// <summary>
        /// Replaces the last one or two digits of the base with num: base "30100" with num 2 gives
        /// "301" + "02"? No: with one digit only the last character is dropped, so it gives "3010"
        /// + "2" = "30102"; num 12 drops two characters and gives "301" + "12" = "30112".
        /// </summary>
        static string MakeErrorMessage(string error_code_base, int num, string msg)
        {
            int nl = num.ToString().Length;
            if (nl > 2)
            {
                nl = 2;
            }
            string error_code = error_code_base.Substring(0, error_code_base.Length - nl);
            return string.Format("\"{0}{1}\",\"{2}\",", error_code, num, msg);
        }

        /// <summary>
        /// Writes one quoted CSV row for an account item; the categories array must be present
        /// because its Count is read unconditionally.
        /// </summary>
        static void Write_account_items(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["name"];
            JToken p0_3 = item["tax_code"];
            JToken p0_4 = item["shortcut"];
            JToken p0_5 = item["shortcut_num"];
            JToken p0_6 = item["default_tax_id"];
            JToken p0_7 = item["account_category_id"];
            JToken p0_8 = item["corresponding_income_name"];
            JToken p0_9 = item["corresponding_expense_name"];
            JToken p0_10 = item["corresponding_income_id"];
            JToken p0_11 = item["corresponding_expense_id"];
            JToken p0_12 = item["group_name"];
            JToken p0_13 = item["group_id"];
            JToken p0_14 = item["default_tax_code"];
            JToken p0_15 = item["account_category"];
            JToken p0_16 = item["categories"];
            JToken p0_17 = item["available"];
            JToken p0_18 = item["walletable_id"];
            string p0_19 = "";
            // The categories are joined into one field, each followed by a comma, so ["a","b"]
            // becomes a,b, inside the quotes.
            for (int i = 0; i < p0_16.Count(); i++)
            {
                p0_19 += J2S(p0_16[i]);
                p0_19 += ",";
            }

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write(@"""{0}"",", J2S(p0_7));
            sw[0].Write(@"""{0}"",", J2S(p0_8));
            sw[0].Write(@"""{0}"",", J2S(p0_9));
            sw[0].Write(@"""{0}"",", J2S(p0_10));
            sw[0].Write(@"""{0}"",", J2S(p0_11));
            sw[0].Write(@"""{0}"",", J2S(p0_12));
            sw[0].Write(@"""{0}"",", J2S(p0_13));
            sw[0].Write(@"""{0}"",", J2S(p0_14));
            sw[0].Write(@"""{0}"",", J2S(p0_15));
            // The joined categories are written without J2S, because J2S was already applied to
            // each element.
            sw[0].Write(@"""{0}"",", p0_19);
            sw[0].Write(@"""{0}"",", J2S(p0_17));
            sw[0].Write(@"""{0}"",", J2S(p0_18));
            sw[0].Write("\r\n");
        }

        static void Write_taxes(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["code"];
            JToken p0_2 = item["name"];
            JToken p0_3 = item["name_ja"];
            JToken p0_4 = item["display_category"];
            JToken p0_5 = item["available"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write("\r\n");
        }

        static void Write_sections(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["name"];
            JToken p0_4 = item["long_name"];
            JToken p0_5 = item["shortcut1"];
            JToken p0_6 = item["shortcut2"];
            JToken p0_7 = item["indent_count"];
            JToken p0_8 = item["parent_id"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write(@"""{0}"",", J2S(p0_7));
            sw[0].Write(@"""{0}"",", J2S(p0_8));
            sw[0].Write("\r\n");
        }

        /// <summary>
        /// The child arrays are written first, each to its own file keyed by the deal id, so that
        /// the collected child ids can be put into the parent row written last to sw[0]; a missing
        /// array leaves its field empty.
        /// </summary>
        static void Write_deals(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];

            JToken __details = item["details"];
            JToken __renews = item["renews"];
            JToken __payments = item["payments"];
            JToken __receipts = item["receipts"];

            string p_details = "";
            string p_renews = "";
            string p_payments = "";
            string p_receipts = "";

            if (__details != null)
            {
                foreach (var __detail in __details)
                {
                    // Each child writer returns its own id plus a comma, so details with ids 11
                    // and 12 produce 11,12, in the deal row.
                    p_details += WriteDealDetail(sw[1], p0_1.ToString(), __detail);
                }
            }
            if (__renews != null)
            {
                foreach (var __renew in __renews)
                {
                    p_renews += WriteDealRenew(sw[2], p0_1.ToString(), __renew);
                }
            }
            if (__payments != null)
            {
                foreach (var __payment in __payments)
                {
                    p_payments += WriteDealPayment(sw[3], p0_1.ToString(), __payment);
                }
            }
            if (__receipts != null)
            {
                foreach (var __receipt in __receipts)
                {
                    p_receipts += WriteDealReceipt(sw[4], p0_1.ToString(), __receipt);
                }
            }
            

            WriteDeal(sw[0], item, p_details, p_renews, p_payments, p_receipts);
        }

        /// <summary>
        /// Writes one detail row with the parent deal id in front and returns the detail id
        /// followed by a comma; tag_ids is an array, so J2S writes it as its JSON text without line
        /// breaks.
        /// </summary>
        static string WriteDealDetail(StreamWriter sw, string deal_id, JToken it)
        {
            JToken p1_1 = it["id"];
            JToken p1_2 = it["account_item_id"];
            JToken p1_3 = it["tax_code"];
            JToken p1_4 = it["item_id"];
            JToken p1_5 = it["section_id"];
            JToken p1_6 = it["tag_ids"];
            JToken p1_7 = it["segment_1_tag_id"];
            JToken p1_8 = it["segment_2_tag_id"];
            JToken p1_9 = it["segment_3_tag_id"];
            JToken p1_10 = it["amount"];
            JToken p1_11 = it["vat"];
            JToken p1_12 = it["description"];
            JToken p1_13 = it["entry_side"];

            sw.Write(@"""{0}"",", deal_id);
            sw.Write(@"""{0}"",", J2S(p1_1));
            sw.Write(@"""{0}"",", J2S(p1_2));
            sw.Write(@"""{0}"",", J2S(p1_3));
            sw.Write(@"""{0}"",", J2S(p1_4));
            sw.Write(@"""{0}"",", J2S(p1_5));
            sw.Write(@"""{0}"",", J2S(p1_6));
            sw.Write(@"""{0}"",", J2S(p1_7));
            sw.Write(@"""{0}"",", J2S(p1_8));
            sw.Write(@"""{0}"",", J2S(p1_9));
            sw.Write(@"""{0}"",", J2S(p1_10));
            sw.Write(@"""{0}"",", J2S(p1_11));
            sw.Write(@"""{0}"",", J2S(p1_12));
            sw.Write(@"""{0}"",", J2S(p1_13));
            sw.Write("\r\n");

            // JToken plus string concatenates through ToString; a missing id gives a bare comma.
            return p1_1 + ",";
        }

        /// <summary>
        /// Renew rows write their nested details array as JSON text in one field instead of
        /// splitting it into a separate file.
        /// </summary>
        static string WriteDealRenew(StreamWriter sw, string deal_id, JToken it)
        {
            JToken p1_1 = it["id"];
            JToken p1_2 = it["update_date"];
            JToken p1_3 = it["renew_target_id"];
            JToken p1_4 = it["renew_target_type"];
            JToken p1_5 = it["details"];

            sw.Write(@"""{0}"",", deal_id);
            sw.Write(@"""{0}"",", J2S(p1_1));
            sw.Write(@"""{0}"",", J2S(p1_2));
            sw.Write(@"""{0}"",", J2S(p1_3));
            sw.Write(@"""{0}"",", J2S(p1_4));
            sw.Write(@"""{0}"",", J2S(p1_5));
            sw.Write("\r\n");

            return p1_1 + ",";
        }

        /// <summary>
        /// Writes one payment row keyed by the parent deal id and returns the payment id followed
        /// by a comma for the deal row.
        /// </summary>
        static string WriteDealPayment(StreamWriter sw, string deal_id, JToken it)
        {
            JToken p1_1 = it["id"];
            JToken p1_2 = it["date"];
            JToken p1_3 = it["from_walletable_type"];
            JToken p1_4 = it["from_walletable_id"];
            JToken p1_5 = it["amount"];


            sw.Write(@"""{0}"",", deal_id);
            sw.Write(@"""{0}"",", J2S(p1_1));
            sw.Write(@"""{0}"",", J2S(p1_2));
            sw.Write(@"""{0}"",", J2S(p1_3));
            sw.Write(@"""{0}"",", J2S(p1_4));
            sw.Write(@"""{0}"",", J2S(p1_5));
            sw.Write("\r\n");

            return p1_1 + ",";
        }

        /// <summary>
        /// Writes one receipt row keyed by the parent deal id; the user field is an object and is
        /// written as its compact JSON text.
        /// </summary>
        static string WriteDealReceipt(StreamWriter sw, string deal_id, JToken it)
        {
            JToken p1_1 = it["id"];
            JToken p1_2 = it["status"];
            JToken p1_3 = it["description"];
            JToken p1_4 = it["mime_type"];
            JToken p1_5 = it["issue_date"];
            JToken p1_6 = it["origin"];
            JToken p1_7 = it["created_at"];
            JToken p1_8 = it["user"];

            sw.Write(@"""{0}"",", deal_id);
            sw.Write(@"""{0}"",", J2S(p1_1));
            sw.Write(@"""{0}"",", J2S(p1_2));
            sw.Write(@"""{0}"",", J2S(p1_3));
            sw.Write(@"""{0}"",", J2S(p1_4));
            sw.Write(@"""{0}"",", J2S(p1_5));
            sw.Write(@"""{0}"",", J2S(p1_6));
            sw.Write(@"""{0}"",", J2S(p1_7));
            sw.Write(@"""{0}"",", J2S(p1_8));
            sw.Write("\r\n");

            return p1_1 + ",";
        }

        /// <summary>
        /// Writes the deal header row; the four collected id lists fill its last four fields in the
        /// order details, renews, payments, receipts. The empty return value is not used by the
        /// caller.
        /// </summary>
        static string WriteDeal(StreamWriter sw, JToken item, string details, string renews, string payments, string receipts)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["issue_date"];
            JToken p0_4 = item["due_date"];
            JToken p0_5 = item["amount"];
            JToken p0_6 = item["due_amount"];
            JToken p0_7 = item["type"];
            JToken p0_8 = item["partner_id"];
            JToken p0_9 = item["partner_code"];
            JToken p0_10 = item["ref_number"];
            JToken p0_11 = item["status"];

            sw.Write(@"""{0}"",", J2S(p0_1));
            sw.Write(@"""{0}"",", J2S(p0_2));
            sw.Write(@"""{0}"",", J2S(p0_3));
            sw.Write(@"""{0}"",", J2S(p0_4));
            sw.Write(@"""{0}"",", J2S(p0_5));
            sw.Write(@"""{0}"",", J2S(p0_6));
            sw.Write(@"""{0}"",", J2S(p0_7));
            sw.Write(@"""{0}"",", J2S(p0_8));
            sw.Write(@"""{0}"",", J2S(p0_9));
            sw.Write(@"""{0}"",", J2S(p0_10));
            sw.Write(@"""{0}"",", J2S(p0_11));
            sw.Write(@"""{0}"",", details);
            sw.Write(@"""{0}"",", renews);
            sw.Write(@"""{0}"",", payments);
            sw.Write(@"""{0}"",", receipts);
            sw.Write("\r\n");


            return "";
        }

        /// <summary>
        /// Same pattern as Write_deal with a single child array: detail rows go to sw[1] and their
        /// ids are collected into the journal row written to sw[0].
        /// </summary>
        static void Write_manual_journals(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];


            JToken __details = item["details"];

            string p_details = "";

            if (__details != null)
            {
                foreach (var __detail in __details)
                {
                    p_details += WriteManualJournalDetail(sw[1], p0_1.ToString(), __detail);
                }
            }

            WriteManualJournal(sw[0], item, p_details);
        }

        /// <summary>
        /// Writes one journal detail row, prefixed with the journal id, that carries both the ids
        /// and the display names of partner, item, section, tags and segments; it returns the
        /// detail id followed by a comma.
        /// </summary>
        static string WriteManualJournalDetail(StreamWriter sw, string journal_id, JToken it)
        {
            JToken p1_1 = it["id"];
            JToken p1_2 = it["entry_side"];
            JToken p1_3 = it["account_item_id"];
            JToken p1_4 = it["tax_code"];
            JToken p1_5 = it["partner_id"];
            JToken p1_6 = it["partner_name"];
            JToken p1_7 = it["partner_code"];
            JToken p1_8 = it["partner_long_name"];
            JToken p1_9 = it["item_id"];
            JToken p1_10 = it["item_name"];
            JToken p1_11 = it["section_id"];
            JToken p1_12 = it["section_name"];
            JToken p1_13 = it["tag_ids"];
            JToken p1_14 = it["tag_names"];
            JToken p1_15 = it["segment_1_tag_id"];
            JToken p1_16 = it["segment_1_tag_name"];
            JToken p1_17 = it["segment_2_tag_id"];
            JToken p1_18 = it["segment_2_tag_name"];
            JToken p1_19 = it["segment_3_tag_id"];
            JToken p1_20 = it["segment_3_tag_name"];
            JToken p1_21 = it["amount"];
            JToken p1_22 = it["vat"];
            JToken p1_23 = it["description"];

            sw.Write(@"""{0}"",", journal_id);
            sw.Write(@"""{0}"",", J2S(p1_1));
            sw.Write(@"""{0}"",", J2S(p1_2));
            sw.Write(@"""{0}"",", J2S(p1_3));
            sw.Write(@"""{0}"",", J2S(p1_4));
            sw.Write(@"""{0}"",", J2S(p1_5));
            sw.Write(@"""{0}"",", J2S(p1_6));
            sw.Write(@"""{0}"",", J2S(p1_7));
            sw.Write(@"""{0}"",", J2S(p1_8));
            sw.Write(@"""{0}"",", J2S(p1_9));
            sw.Write(@"""{0}"",", J2S(p1_10));
            sw.Write(@"""{0}"",", J2S(p1_11));
            sw.Write(@"""{0}"",", J2S(p1_12));
            sw.Write(@"""{0}"",", J2S(p1_13));
            sw.Write(@"""{0}"",", J2S(p1_14));
            sw.Write(@"""{0}"",", J2S(p1_15));
            sw.Write(@"""{0}"",", J2S(p1_16));
            sw.Write(@"""{0}"",", J2S(p1_17));
            sw.Write(@"""{0}"",", J2S(p1_18));
            sw.Write(@"""{0}"",", J2S(p1_19));
            sw.Write(@"""{0}"",", J2S(p1_20));
            sw.Write(@"""{0}"",", J2S(p1_21));
            sw.Write(@"""{0}"",", J2S(p1_22));
            sw.Write(@"""{0}"",", J2S(p1_23));
            sw.Write("\r\n");

            return p1_1 + ",";
        }

        /// <summary>
        /// Writes the journal header row ending with the comma-joined detail ids; the returned
        /// empty string is not used.
        /// </summary>
        static string WriteManualJournal(StreamWriter sw, JToken item, string details)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["issue_date"];
            JToken p0_4 = item["adjustment"];
            JToken p0_5 = item["txn_number"];


            sw.Write(@"""{0}"",", J2S(p0_1));
            sw.Write(@"""{0}"",", J2S(p0_2));
            sw.Write(@"""{0}"",", J2S(p0_3));
            sw.Write(@"""{0}"",", J2S(p0_4));
            sw.Write(@"""{0}"",", J2S(p0_5));
            sw.Write(@"""{0}"",", details);
            sw.Write("\r\n");


            return "";
        }

        /// <summary>
        /// Wallet transaction rows map one to one onto fields of the record and have no child
        /// arrays.
        /// </summary>
        static void Write_wallet_txns(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["date"];
            JToken p0_4 = item["amount"];
            JToken p0_5 = item["due_amount"];
            JToken p0_6 = item["balance"];
            JToken p0_7 = item["entry_side"];
            JToken p0_8 = item["walletable_type"];
            JToken p0_9 = item["walletable_id"];
            JToken p0_10 = item["description"];
            JToken p0_11 = item["status"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write(@"""{0}"",", J2S(p0_7));
            sw[0].Write(@"""{0}"",", J2S(p0_8));
            sw[0].Write(@"""{0}"",", J2S(p0_9));
            sw[0].Write(@"""{0}"",", J2S(p0_10));
            sw[0].Write(@"""{0}"",", J2S(p0_11));
            sw[0].Write("\r\n");
        }

        static void Write_walletables(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["name"];
            JToken p0_3 = item["bank_id"];
            JToken p0_4 = item["type"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write("\r\n");
        }

        /// <summary>
        /// Partner rows use only the top-level fields listed here; nested objects under other keys
        /// are not written.
        /// </summary>
        static void Write_partners(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["code"];
            JToken p0_3 = item["company_id"];
            JToken p0_4 = item["name"];
            JToken p0_5 = item["shortcut1"];
            JToken p0_6 = item["shortcut2"];
            JToken p0_7 = item["org_code"];
            JToken p0_8 = item["country_code"];
            JToken p0_9 = item["long_name"];
            JToken p0_10 = item["name_kana"];
            JToken p0_11 = item["default_title"];
            JToken p0_12 = item["phone"];
            JToken p0_13 = item["contact_name"];
            JToken p0_14 = item["email"];
            JToken p0_15 = item["payer_walletable_id"];
            JToken p0_16 = item["transfer_fee_handling_side"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write(@"""{0}"",", J2S(p0_7));
            sw[0].Write(@"""{0}"",", J2S(p0_8));
            sw[0].Write(@"""{0}"",", J2S(p0_9));
            sw[0].Write(@"""{0}"",", J2S(p0_10));
            sw[0].Write(@"""{0}"",", J2S(p0_11));
            sw[0].Write(@"""{0}"",", J2S(p0_12));
            sw[0].Write(@"""{0}"",", J2S(p0_13));
            sw[0].Write(@"""{0}"",", J2S(p0_14));
            sw[0].Write(@"""{0}"",", J2S(p0_15));
            sw[0].Write(@"""{0}"",", J2S(p0_16));
            sw[0].Write("\r\n");
        }

        static void Write_transfers(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["amount"];
            JToken p0_4 = item["date"];
            JToken p0_5 = item["from_walletable_type"];
            JToken p0_6 = item["from_walletable_id"];
            JToken p0_7 = item["to_walletable_type"];
            JToken p0_8 = item["to_walletable_id"];
            JToken p0_9 = item["description"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write(@"""{0}"",", J2S(p0_7));
            sw[0].Write(@"""{0}"",", J2S(p0_8));
            sw[0].Write(@"""{0}"",", J2S(p0_9));
            sw[0].Write("\r\n");
        }

        /// <summary>
        /// Items and tags share the same six-field row layout.
        /// </summary>
        static void Write_items(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["name"];
            JToken p0_4 = item["update_date"];
            JToken p0_5 = item["shortcut1"];
            JToken p0_6 = item["shortcut2"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write("\r\n");
        }

        static void Write_tags(StreamWriter[] sw, JToken item)
        {
            JToken p0_1 = item["id"];
            JToken p0_2 = item["company_id"];
            JToken p0_3 = item["name"];
            JToken p0_4 = item["update_date"];
            JToken p0_5 = item["shortcut1"];
            JToken p0_6 = item["shortcut2"];

            sw[0].Write(@"""{0}"",", J2S(p0_1));
            sw[0].Write(@"""{0}"",", J2S(p0_2));
            sw[0].Write(@"""{0}"",", J2S(p0_3));
            sw[0].Write(@"""{0}"",", J2S(p0_4));
            sw[0].Write(@"""{0}"",", J2S(p0_5));
            sw[0].Write(@"""{0}"",", J2S(p0_6));
            sw[0].Write("\r\n");
        }

        /// <summary>
        /// Starts an asynchronous journal export and returns "0","reportId", or a -450 to -452
        /// error that also carries the raw reply. The export id is read from journals.id in the
        /// reply.
        /// </summary>
        static string JournalsRequest(string _method, string clientid, string clientsecret, string redirect_uri, ref string a_token, ref string r_token, string company_id)
        {
            string str = "";
            // This path has no leading slash, unlike the others; GetRequestCore accepts both
            // because it strips a leading slash.
            string cmd = "api/1/journals";
            Dictionary<string, string> arg = new Dictionary<string, string>();
            arg.Add("download_type", "generic");
            arg.Add("company_id", company_id);
            arg.Add("visible_tags[]", "all");

            // The HTTP method comes from the caller's argument; the journal export parameters
            // always ask for the generic format with all tags.
            string s_work = GetRequest(_method, cmd, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, arg, true, "");
            int pos_result = s_work.IndexOf(',');
            if (pos_result == -1)
            {
                str = string.Format("\"-450\",\"通信結果が解析できません。\",\"{0}\",", s_work);
            }
            else
            {
                JObject results = JObject.Parse(s_work.Substring(pos_result + 1));
                Trace.WriteLine(s_work);
                Traverse(results);
                if (results["journals"] == null)
                {
                    str = string.Format("\"-451\",\"通信結果が解析できません。\",\"{0}\",", s_work);
                }
                else
                {
                    JToken p0_1 = results["journals"]["id"];
                    if (p0_1 == null)
                    {
                        str = string.Format("\"-452\",\"通信結果が解析できません。\",\"{0}\",", s_work);
                    }
                    else
                    {
                        Trace.WriteLine(p0_1.ToString());
                        str = string.Format("\"{0}\",\"{1}\",", 0, p0_1.ToString());
                    }
                }
            }

            return str;
        }

        /// <summary>
        /// Asks for the export's state and returns "0","status", where status is the value of
        /// journals.status, for example enqueued, working or uploaded; errors use -460 to -462.
        /// </summary>
        static string JournalsStatus(string _method, string clientid, string clientsecret, string redirect_uri, ref string a_token, ref string r_token, string company_id, string id)
        {
            string str = "";
            string cmd = "/api/1/journals/reports/" + id + "/status";
            Dictionary<string, string> arg = new Dictionary<string, string>();
            arg.Add("company_id", company_id);
            arg.Add("id", id);
            string s_work = GetRequest(_method, cmd, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, arg, true, "");
            int pos_result = s_work.IndexOf(',');
            if (pos_result == -1)
            {
                str = string.Format("\"-460\",\"通信結果が解析できません。\",\"{0}\",", s_work);
            }
            else
            {
                JObject results = JObject.Parse(s_work.Substring(pos_result + 1));
                Trace.WriteLine(s_work);
                Traverse(results);
                if (results["journals"] == null)
                {
                    str = string.Format("\"-461\",\"通信結果が解析できません。\",\"{0}\",", s_work);
                }
                else
                {
                    JToken p0_1 = results["journals"]["status"];
                    if (p0_1 == null)
                    {
                        str = string.Format("\"-462\",\"通信結果が解析できません。\",\"{0}\",", s_work);
                    }
                    else
                    {
                        Trace.WriteLine(p0_1.ToString());
                        str = string.Format("\"{0}\",\"{1}\",", 0, p0_1.ToString());
                    }
                }
            }

            return str;
        }

        /// <summary>
        /// Downloads the finished export as CSV text, writes it as Shift-JIS to output_path, and
        /// returns "0","rowCount",. json_parse is false here because the body is CSV, not JSON.
        /// </summary>
        static string JournalsDownload(string _method, string output_path, string clientid, string clientsecret, string redirect_uri, ref string a_token, ref string r_token, string company_id, string id)
        {
            string str = "";
            string cmd = "/api/1/journals/reports/" + id + "/download";
            Dictionary<string, string> arg = new Dictionary<string, string>();
            arg.Add("company_id", company_id);
            arg.Add("id", id);
            string s_work = GetRequest(_method, cmd, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, arg, false, "");
            int pos_result = s_work.IndexOf(',');
            if (pos_result == -1)
            {
                str = string.Format("\"-460\",\"通信結果が解析できません。\",\"{0}\",", s_work);
            }
            else if (s_work.Substring(0, pos_result) != "0")
            {
                str = string.Format("\"-461\",\"通信結果が解析できません。\",\"{0}\",", s_work);
            }
            else
            {
                // The old file is removed before parsing, so a reply with no rows leaves no output
                // file at all.
                if (File.Exists(output_path))
                {
                    File.Delete(output_path);
                }

                List<string[]> csv_list = CSVReader.ParseCSV(s_work.Substring(pos_result + 1));
                if (csv_list.Count() == 0)
                {
                    str = string.Format("\"-462\",\"通信結果が解析できません。\",\"{0}\",", s_work);
                }
                else
                {
                    using (StreamWriter sw = new StreamWriter(output_path, false, Encoding.GetEncoding("shift_jis")))
                    {
                        sw.Write(s_work.Substring(pos_result + 1));
                    }
                    // The row count reported is the number of rows CSVReader finds in the body,
                    // header row included if there is one.
                    str = string.Format("\"{0}\",\"{1}\",", 0, csv_list.Count);
                }

            }

            return str;
        }

        /// <summary>
        /// Runs the three-step export: request, poll the status once a second while it is enqueued
        /// or working, then download only if the final state is uploaded. Argument layout matches
        /// CommonFunc; the record id and input path are accepted but not used.
        /// </summary>
        static void journals(string[] args, out string _result)
        {
            string msg = "";
            if (args.Length != (11))
            {
                msg = "\"-403\",\"引数が間違っています。\",";
            }
            else
            {
                string _mode = args[1];
                string output_path = args[2];
                string clientid = args[3];
                string clientsecret = args[4];
                string redirect_uri = args[5];
                string a_token = args[6];
                string r_token = args[7];
                string company_id = args[8];
                string id = args[9];
                string input_path = args[10];

                string str = JournalsRequest(_mode, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, company_id);

                List<string[]> rs = CSVReader.ParseCSV(str);
                if (rs.Count == 0)
                {
                    msg = "\"-404\",\"仕訳要求に失敗しました。\",";
                }
                else if (rs[0] == null || rs[0].Count() < 2)
                {
                    msg = "\"-405\",\"仕訳要求に失敗しました。\",";
                }
                else if (rs[0][0] != "0")
                {
                    msg = str;
                }
                else
                {
                    // The export id from the request step; it is put into the status and download
                    // paths.
                    string id2 = rs[0][1];

                    List<string[]> stats;
                    while (true)
                    {
                        // The one-second wait happens before each status check, including the
                        // first, so the server has time to queue the job.
                        Thread.Sleep(1000);

                        stats = CSVReader.ParseCSV(JournalsStatus(_mode, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, company_id, id2));
                        if (stats.Count == 0)
                        {
                            msg = "\"-406\",\"状態取得に失敗しました。\",";
                            break;
                        }
                        if (stats[0] == null || stats[0].Count() < 2)
                        {
                            msg = "\"-407\",\"状態取得に失敗しました。\",";
                            break;
                        }
                        Trace.WriteLine(stats[0][1]);
                        // The loop has no retry cap: it ends only on a parse failure or on a state
                        // other than enqueued or working.
                        if (stats[0][1] != "enqueued" && stats[0][1] != "working")
                        {
                            break;
                        }
                    }

                    // msg already holds a -406 or -407 error here, so nothing is added.
                    if (msg != "")
                    {

                    }
                    else if (stats[0][1] != "uploaded")
                    {
                        msg = "\"-409\",\"状態取得に失敗しました。\",";
                    }
                    else
                    {
                        // Reached only on the uploaded state; any other final state, such as a
                        // failure, gives -409.
                        string str2 = JournalsDownload(_mode, output_path, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, company_id, id2);
                        List<string[]> rs2 = CSVReader.ParseCSV(str2);
                        if (rs2.Count == 0)
                        {
                            msg = "\"-410\",\"仕訳要求に失敗しました。\",";
                        }
                        else if (rs2[0] == null || rs2[0].Count() < 2)
                        {
                            msg = "\"-411\",\"仕訳要求に失敗しました。\",";
                        }
                        else if (rs2[0][0] != "0")
                        {
                            msg = str2;
                        }
                        else
                        {
                            string n_rcv = rs2[0][1];

                            msg = MakeSuccessResult(string.Format("仕訳CSVデータを{0}行分取得しました。", n_rcv), a_token, r_token);
                        }


                    }
                }
            }
            _result = msg;
        }

        /// <summary>
        /// Lists companies, or one company in detail when an id is given, writing one Shift-JIS CSV
        /// file. Unlike CommonFunc, arguments 8 to 10 are read as record id, input path and company
        /// id.
        /// </summary>
        static void companies(string[] args, out string _result)
        {
            string msg = "";
            if (args.Length != (11))
            {
                msg = "\"-203\",\"引数が間違っています。\",";
            }
            else
            {
                string mode = args[1];
                string output_path = args[2];
                string clientid = args[3];
                string clientsecret = args[4];
                string redirect_uri = args[5];
                string a_token = args[6];
                string r_token = args[7];
                string id = args[8];
                string input_path = args[9];
                string company_id = args[10];

                // Company calls send no query string (arg is null below), so only the path selects
                // list or detail.
                string cmd = "api/1/companies";
                if (id != "")
                {
                    cmd = cmd + "/" + id;
                }
                string s_work = GetRequest(mode, cmd, clientid, clientsecret, redirect_uri, ref a_token, ref r_token, null, true, "");
                int pos_result = s_work.IndexOf(',');
                if (pos_result == -1)
                {
                    msg = string.Format("\"-204\",\"通信結果が解析できません。\",\"{0}\",", s_work);
                }
                else
                {
                    JObject obj = JObject.Parse(s_work.Substring(pos_result + 1));
                    // An empty id means list mode with five fields per company; otherwise one
                    // detailed row is written.
                    if (id == "")
                    {
                        JToken companies = obj["companies"];

                        if (companies == null || companies.Count() == 0)
                        {
                            msg = "\"-205\",\"会社情報が取得できません。\",";
                        }
                        else
                        {
                            using (StreamWriter sw = new StreamWriter(output_path, false, Encoding.GetEncoding("shift_jis")))
                            {
                                for (int i = 0; i < companies.Count(); i++)
                                {
                                    JToken p0_1 = companies[i]["id"];
                                    JToken p0_2 = companies[i]["display_name"];
                                    JToken p0_3 = companies[i]["name"];
                                    JToken p0_4 = companies[i]["name_kana"];
                                    JToken p0_5 = companies[i]["role"];

                                    sw.Write(@"""{0}"",", J2S(p0_1));
                                    sw.Write(@"""{0}"",", J2S(p0_2));
                                    sw.Write(@"""{0}"",", J2S(p0_3));
                                    sw.Write(@"""{0}"",", J2S(p0_4));
                                    sw.Write(@"""{0}"",", J2S(p0_5));
                                    sw.Write("\r\n");
                                }
                            }
                            msg = MakeSuccessResult(string.Format("会社情報{0}件を取得しました。", companies.Count()), a_token, r_token);
                        }
                    }
                    else
                    {
                        JToken company = obj["company"];

                        // Count on a JObject counts its properties, so an empty company object {}
                        // is reported as -206.
                        if (company == null || company.Count() == 0)
                        {
                            msg = "\"-206\",\"会社情報が取得できません。\",";
                        }
                        else
                        {
                            using (StreamWriter sw = new StreamWriter(output_path, false, Encoding.GetEncoding("shift_jis")))
                            {
                                JToken p0_1 = company["id"];
                                JToken p0_2 = company["display_name"];
                                JToken p0_3 = company["name"];
                                JToken p0_4 = company["name_kana"];
                                JToken p0_5 = company["role"];
                                JToken p0_6 = company["tax_at_source_calc_type"];
                                JToken p0_7 = company["contact_name"];
                                JToken p0_8 = company["head_count"];
                                JToken p0_9 = company["corporate_number"];
                                JToken p0_10 = company["txn_number_format"];
                                JToken p0_11 = company["default_wallet_account_id"];
                                JToken p0_12 = company["private_settlement"];
                                JToken p0_13 = company["minus_format"];
                                JToken p0_14 = company["phone1"];
                                JToken p0_15 = company["phone2"];
                                JToken p0_16 = company["fax"];
                                JToken p0_17 = company["zipcode"];
                                JToken p0_18 = company["prefecture_code"];
                                JToken p0_19 = company["street_name1"];
                                JToken p0_20 = company["street_name2"];
                                JToken p0_21 = company["invoice_layout"];
                                JToken p0_22 = company["amount_fraction"];
                                JToken p0_23 = company["industry_class"];
                                JToken p0_24 = company["industry_code"];
                                JToken p0_25 = company["workflow_setting"];
                                JToken p0_26 = company["use_partner_code"];

                                // fiscal_years must be present because its Count is read directly.
                                JToken p0_27 = company["fiscal_years"];
                                string p0_28 = "";
                                // Each fiscal year adds ten comma-terminated values, so two years
                                // add twenty values into one quoted field.
                                for (int i = 0; i < p0_27.Count(); i++)
                                {
                                    JToken p1_1 = p0_27[i]["use_industry_template"];
                                    JToken p1_2 = p0_27[i]["indirect_write_off_method"];
                                    JToken p1_3 = p0_27[i]["start_date"];
                                    JToken p1_4 = p0_27[i]["end_date"];
                                    JToken p1_5 = p0_27[i]["depreciation_record_method"];
                                    JToken p1_6 = p0_27[i]["tax_method"];
                                    JToken p1_7 = p0_27[i]["sales_tax_business_code"];
                                    JToken p1_8 = p0_27[i]["tax_fraction"];
                                    JToken p1_9 = p0_27[i]["tax_account_method"];
                                    JToken p1_10 = p0_27[i]["return_code"];

                                    p0_28 += string.Format("{0},", J2S(p1_1));
                                    p0_28 += string.Format("{0},", J2S(p1_2));
                                    p0_28 += string.Format("{0},", J2S(p1_3));
                                    p0_28 += string.Format("{0},", J2S(p1_4));
                                    p0_28 += string.Format("{0},", J2S(p1_5));
                                    p0_28 += string.Format("{0},", J2S(p1_6));
                                    p0_28 += string.Format("{0},", J2S(p1_7));
                                    p0_28 += string.Format("{0},", J2S(p1_8));
                                    p0_28 += string.Format("{0},", J2S(p1_9));
                                    p0_28 += string.Format("{0},", J2S(p1_10));
                                }

                                sw.Write(@"""{0}"",", J2S(p0_1));
                                sw.Write(@"""{0}"",", J2S(p0_2));
                                sw.Write(@"""{0}"",", J2S(p0_3));
                                sw.Write(@"""{0}"",", J2S(p0_4));
                                sw.Write(@"""{0}"",", J2S(p0_5));
                                sw.Write(@"""{0}"",", J2S(p0_6));
                                sw.Write(@"""{0}"",", J2S(p0_7));
                                sw.Write(@"""{0}"",", J2S(p0_8));
                                sw.Write(@"""{0}"",", J2S(p0_9));
                                sw.Write(@"""{0}"",", J2S(p0_10));
                                sw.Write(@"""{0}"",", J2S(p0_11));
                                sw.Write(@"""{0}"",", J2S(p0_12));
                                sw.Write(@"""{0}"",", J2S(p0_13));
                                sw.Write(@"""{0}"",", J2S(p0_14));
                                sw.Write(@"""{0}"",", J2S(p0_15));
                                sw.Write(@"""{0}"",", J2S(p0_16));
                                sw.Write(@"""{0}"",", J2S(p0_17));
                                sw.Write(@"""{0}"",", J2S(p0_18));
                                sw.Write(@"""{0}"",", J2S(p0_19));
                                sw.Write(@"""{0}"",", J2S(p0_20));
                                sw.Write(@"""{0}"",", J2S(p0_21));
                                sw.Write(@"""{0}"",", J2S(p0_22));
                                sw.Write(@"""{0}"",", J2S(p0_23));
                                sw.Write(@"""{0}"",", J2S(p0_24));
                                sw.Write(@"""{0}"",", J2S(p0_25));
                                sw.Write(@"""{0}"",", J2S(p0_26));
                                sw.Write(@"""{0}"",", p0_28);
                                sw.Write("\r\n");
                            }
                            msg = MakeSuccessResult(string.Format("会社詳細情報{0}件を取得しました。", 1), a_token, r_token);
                        }
                    }
                }
            }
            _result = msg;
        }

        /// <summary>
        /// Synchronously waits on GetRequestCore. When the core reports an expired token, it
        /// refreshes with the refresh token, stores the new pair in the ref parameters and calls
        /// itself again. Errors in the refresh give -9700 (no reply rows) or -9701 (a non-zero
        /// status, followed by the refresh reply).
        /// </summary>
        static string GetRequest(string _method, string cmd, string client_id, string client_secret, string redirect_uri, ref string a_token, ref string r_token, Dictionary<string, string> arg, bool json_parse, string json_string)
        {
            string str = GetRequestCore(_method, cmd, a_token, r_token, arg, json_parse, json_string).GetAwaiter().GetResult();

            if (str == "expired_access_token")
            {
                // トークンのリフレッシュ

                string s_refresh = Refresh(client_id, client_secret, redirect_uri, r_token);
                List<string[]> items_refresh = CSVReader.ParseCSV(s_refresh);
                if (items_refresh.Count() == 0)
                {
                    str = "\"-9700\",\"トークンのリフレッシュに失敗しました。\",";
                }
                else
                {
                    if (items_refresh[0][0] != "0")
                    {
                        str = "\"-9701\",\"トークンのリフレッシュに失敗しました。\",";
                        str += s_refresh;
                    }
                    else
                    {
                        // Updating the ref parameters here is what sends the new pair back through
                        // CommonFunc and the other callers into the final result line.
                        a_token = items_refresh[0][1];
                        r_token = items_refresh[0][2];

                        // The retry forces json_parse to true; if the new token is also reported
                        // expired, the retry refreshes again.
                        return GetRequest(_method, cmd, client_id, client_secret, redirect_uri, ref a_token, ref r_token, arg, true, json_string);
                    }
                }
            }

            return str;

        }

        /// <summary>
        /// Sends one API request and returns "0," followed by the raw body, the bare marker
        /// expired_access_token, or "-9900","message", when anything throws, including a body that
        /// is not valid JSON when json_parse is true.
        /// </summary>
        static async Task<string> GetRequestCore(string _method, string cmd, string a_token, string r_token, Dictionary<string, string> arg, bool json_parse, string json_string)
        {
            string str = "";

            try
            {
                // The base URL can be overridden through the FRACCESS_API_URL environment
                // variable; it must end with a slash because cmd is appended directly.
                string url = Environment.GetEnvironmentVariable("FRACCESS_API_URL") ?? "https://api.freee.co.jp/";

                // Stripping one leading slash lets callers pass either /api/1/x or api/1/x without
                // doubling the separator.
                if (cmd.Length != 0 && cmd.Substring(0, 1) == "/")
                {
                    cmd = cmd.Substring(1);
                }
                url += cmd;
                if (arg != null)
                {
                    url += "?";
                    // The parameters are form-url-encoded into the query string for every method,
                    // including POST and PUT, whose body comes only from json_string.
                    url += await new FormUrlEncodedContent(arg).ReadAsStringAsync();
                }


                OutputLog(">>\turl     : " + url);
                _method = _method.ToLower();
                HttpMethod method = null;
                if (_method == "get")
                {
                    method = HttpMethod.Get;
                }
                else if (_method == "put")
                {
                    method = HttpMethod.Put;
                }
                else if (_method == "post")
                {
                    method = HttpMethod.Post;
                }
                else if (_method == "delete")
                {
                    method = HttpMethod.Delete;
                }
                else if (_method == "head")
                {
                    method = HttpMethod.Head;
                }
                else if (_method == "options")
                {
                    method = HttpMethod.Options;
                }
                else if (_method == "trace")
                {
                    method = HttpMethod.Trace;
                }
                else
                {
                    // Any method word not listed here falls back to GET.
                    method = HttpMethod.Get;
                }
                HttpRequestMessage httpRequest;
                httpRequest = new HttpRequestMessage(method, url);
                httpRequest.Headers.Add("accept", "application/json");
                // The access token goes in as a bearer header; r_token is not used in this method.
                httpRequest.Headers.Add("Authorization", "Bearer " + a_token);

                httpRequest.Headers.Add("X-Api-Version", "2020-06-15");
                // A body is attached only for non-empty JSON text and is sent as UTF-8 regardless
                // of how the input file was read.
                if (json_string != null && json_string != "")
                {
                    httpRequest.Content = new System.Net.Http.StringContent(json_string, System.Text.Encoding.UTF8, "application/json");
                }

                var httpResponse = await httpClient.SendAsync(httpRequest);

                string ret = await httpResponse.Content.ReadAsStringAsync();

                // A successful delete may return an empty body; the synthetic status 204 lets
                // CommonFunc's status_code check treat that as success.
                if (_method == "delete")
                {
                    if (ret == "")
                    {
                        ret = "{\"status_code\":204}";
                    }
                }

                OutputLog("<<\trcv     : " + ret);

                // The prefix is unquoted, so callers split at the first comma instead of parsing
                // the whole string as CSV.
                str = "0,";
                str += ret;


                // Only with json_parse is the body checked for an expired-token code, which
                // triggers the refresh in GetRequest.
                if (json_parse)
                {
                    JObject results = JObject.Parse(ret);
                    JToken error = results["code"];
                    if (error != null && error.ToString() == "expired_access_token")
                    {
                        // Access Tokenの期限切れ

                        str = "expired_access_token";
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is put in quotes without escaping; callers treat this
                // string as a failed result.
                str = string.Format("\"{0}\",\"{1}\",", -9900, ex.Message);
                Trace.WriteLine(str);
            }

            Trace.WriteLine("====================================================");

            return str;

        }

        /// <summary>
        /// Exchanges a refresh token for a new pair through TokenAccess and returns
        /// "0","access","refresh", or a failure line with code 9800 or 9801, the latter followed by
        /// the token endpoint's reply.
        /// </summary>
        static string Refresh(string client_id, string client_secret, string redirect_uri, string r_token)
        {
            string str = "";

            Dictionary<string, string> arg = new Dictionary<string, string>();
            arg.Add("grant_type", "refresh_token");
            arg.Add("client_id", client_id);
            arg.Add("client_secret", client_secret);
            arg.Add("refresh_token", r_token);
            arg.Add("redirect_uri", redirect_uri);
            // TokenAccess runs on a pool thread and is waited on synchronously, so the caller
            // blocks until the token call finishes.
            Task<string> task = Task.Run(() =>
            {
                return TokenAccess(arg);
            });
            string s_rcv = task.GetAwaiter().GetResult();

            List<string[]> rs = CSVReader.ParseCSV(s_rcv);
            if (rs.Count() == 0)
            {
                str = "\"9800\",\"トークンのリフレッシュに失敗しました。\",";
            }

            else
            {
                // A valid reply needs status "0" and both tokens, that is at least three fields.
                if (rs[0][0] != "0" || rs[0].Length < 3)
                {
                    str = "\"9801\",\"トークンのリフレッシュに失敗しました。\",";
                    str += s_rcv;
                }
                else
                {
                    str = string.Format("\"{0}\",", 0);
                    str += string.Format("\"{0}\",", rs[0][1]);                    
                    str += string.Format("\"{0}\",", rs[0][2]);                    
                }
            }
            return str;
        }

        /// <summary>
        /// Exchanges an authorization code for tokens; it takes six arguments: mode, an unused
        /// method word, code, client id, client secret and redirect URI. The result is
        /// "0","access","refresh", or "-110" followed by the endpoint's error texts.
        /// </summary>
        static void token(string[] args, out string _result)
        {
            string msg = "";
            if (args.Length != (6))
            {
                msg = "\"-103\",\"引数が間違っています。\",";
            }
            else
            {
                string mode = args[1];
                string code = args[2];
                string client_id = args[3];
                string client_secret = args[4];
                string redirect_uri = args[5];

                Dictionary<string, string> arg = new Dictionary<string, string>();
                arg.Add("grant_type", "authorization_code");
                arg.Add("client_id", client_id);
                arg.Add("client_secret", client_secret);
                arg.Add("code", code);
                arg.Add("redirect_uri", redirect_uri);
                Task<string> task = Task.Run(() =>
                {
                    return TokenAccess(arg);
                });
                // TokenAccess always returns at least the status field, so an empty parse result
                // means its reply could not be read as CSV.
                List<string[]> items = CSVReader.ParseCSV(task.GetAwaiter().GetResult());
                if (items.Count() == 0)
                {
                    msg = "\"-104\",\"アクセス失敗\",";
                }
                else
                {
                    string s_result = items[0][0];
                    int nresult = 0;
                    if (!int.TryParse(s_result, out nresult))
                    {
                        msg = "\"-105\",\"アクセス結果が不正です\",";
                    }
                    else
                    {
                        // Any negative status from TokenAccess collapses to -110; its detailed
                        // messages are still copied after it.
                        if (nresult < 0)
                        {
                            msg += string.Format("\"{0}\",", -110);
                        }
                        else
                        {
                            msg += string.Format("\"{0}\",", 0);
                        }

                        // Copies the remaining fields unchanged: the two tokens on success, or the
                        // error text and description on failure.
                        for (int i = 1; i < items[0].Length; i++)
                        {
                            msg += string.Format("\"{0}\",", items[0][i]);
                        }

                        Trace.WriteLine(msg);
                    }
                }
            }
            _result = msg;
        }

        /// <summary>
        /// Posts form-encoded parameters to the token endpoint and returns a quoted CSV line: the
        /// status, then either both tokens or error texts. Status values: 0 on success, -100 when
        /// the reply has an error field, -11, -12 or -13 when tokens are missing, and -10000 when
        /// an exception is thrown.
        /// </summary>
        static async Task<string> TokenAccess(Dictionary<string, string> dic)
        {
            int result = 0;
            List<string> msg = new List<string>();

            try
            {
                // The token endpoint can be overridden through the FRACCESS_TOKEN_URL environment
                // variable.
                string url = Environment.GetEnvironmentVariable("FRACCESS_TOKEN_URL") ?? "https://accounts.secure.freee.co.jp/public_api/token";
                FormUrlEncodedContent content = new FormUrlEncodedContent(dic);

                OutputLog(">>\turl     : " + url);
                OutputLog(">>\tcontent : " + url);


                HttpRequestMessage httpRequest;
                httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
                httpRequest.Content = content;

                var httpResponse = await httpClient.SendAsync(httpRequest);

                string ret = await httpResponse.Content.ReadAsStringAsync();

                // Only the length of the reply is logged, so the returned tokens do not reach the
                // log file.
                OutputLog("<<\trcv     : " + ret.Length);

                JObject results = JObject.Parse(ret);
                if (results == null)
                {
                    result = -1;
                    msg.Add("解析できない戻り値です");
                }
                else
                {
                    JToken p1 = results["access_token"];
                    JToken p2 = results["refresh_token"];
                    JToken p3 = results["error"];
                    JToken p4 = results["error_description"];
                    // An error field wins even if token fields are also present; the description
                    // is added only when it exists.
                    if (p3 != null)
                    {
                        result = -100;
                        msg.Add(p3.ToString());
                        if (p4 != null)
                        {
                            msg.Add(p4.ToString());
                        }
                    }
                    else
                    {
                        // Bit 1 marks a missing access token and bit 2 a missing refresh token, so
                        // the status below is -11, -12 or -13 (both missing). A placeholder
                        // message takes the missing token's place in the output.
                        int n_error = 0;
                        if (p1 == null)
                        {
                            n_error |= (1);
                            msg.Add("アクセストークンが取得できません");
                        }
                        else
                        {
                            msg.Add(p1.ToString());
                        }
                        if (p2 == null)
                        {
                            n_error |= (2);
                            msg.Add("リフレッシュトークンが取得できません");
                        }
                        else
                        {
                            msg.Add(p2.ToString());
                        }

                        if (n_error != 0)
                        {
                            result = -(10 + n_error);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // Covers network failures and bodies that are not valid JSON; the exception text
                // becomes the only message.
                result = -10000;
                msg.Add("Exception : " + ex.Message);
            }

            // Message texts are quoted but their quotes are not doubled.
            string str2 = string.Format("\"{0}\",", result);
            foreach (string str3 in msg)
            {
                str2 += string.Format("\"{0}\",", str3);
            }
            return str2;
        }

        /// <summary>
        /// Appends a timestamped line to FrAccess.log in the user's temp directory; all exceptions
        /// are swallowed so logging cannot abort a run.
        /// </summary>
        static void OutputLog(string str)
        {
            try
            {
                // GetDirectoryName drops the trailing separator of the temp path, e.g. C:\Temp\
                // becomes C:\Temp, before the file name is appended.
                string filename = Path.GetDirectoryName(Path.GetTempPath()) + "\\FrAccess.log";
                if (!File.Exists(filename))
                {
                    using (StreamWriter sw = new StreamWriter(filename, false, Encoding.GetEncoding("shift_jis")))
                    {
                    }
                }
                using (StreamWriter sw = new StreamWriter(filename, true, Encoding.GetEncoding("shift_jis")))
                {
                    DateTime d = System.DateTime.Now;
                    // The message follows the timestamp with no separator; callers supply their
                    // own leading text or tab.
                    string log = d.ToString("yyyy/MM/dd HH:mm:ss");
                    log += str;
                    sw.WriteLine(log);
                }
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Returns "" for a missing field. Line breaks are removed so that each record stays on one
        /// output line, and quotes are doubled so that the value stays one quoted CSV field.
        /// </summary>
        private static string J2S(JToken item)
        {
            if (item == null)
            {
                return "";
            }
            return item.ToString().Replace("\r", "").Replace("\n", "").Replace("\"", "\"\"");
        }

        private static string J2S(IEnumerable<JToken> item)
        {
            if (item == null)
            {
                return "";
            }
            return item.ToString().Replace("\r", "").Replace("\n", "");
        }

    }
}
