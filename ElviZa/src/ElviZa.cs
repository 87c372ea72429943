/*
 * Runs a Windows service that accepts JSON requests on local port 27028 and passes them to a
 * payment-terminal transaction layer, then returns that layer's JSON reply to the caller. OnStart
 * runs StartMe on its own thread. There, a single loop takes one request at a time, checks the
 * Origin header, reads service_name and service_params from the body, validates the params with
 * the matching Clean* method, and calls the transaction layer. Every reply goes out through
 * ReturnResponse, including validation errors. For the flows that register, ReturnResponse also
 * passes the result on and records the last successful db_ref_no with the day in the registry.
 * CleanRefNo reads that record to refuse a repeat on the same day. A one-minute timer starts a
 * log-sync thread on every tick. OnStop clears RunThread and stops the listener so the loop ends.
 */
using Talnotia.Bridge.Service;
using Talnotia.Backend.Service;
using Talnotia.Bridge.Service.DBExceptions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using System.Timers;
using System.ComponentModel;
using System.Globalization;

namespace ElviZa
{
    /// <summary>
    /// Windows service host. The service control manager drives its lifetime through OnStart and
    /// OnStop, and every HTTP exchange is handled inside StartMe.
    /// </summary>
    public class ElviZa : ServiceBase
    {
        /// <summary>
        /// Created in StartMe on the worker thread and stopped in OnStop from the service control
        /// thread, so OnStop depends on StartMe having already assigned it.
        /// </summary>
        HttpListener listener;
        /// <summary>
        /// Container released by Dispose when it is set; nothing in this class assigns it.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Loop flag for StartMe, cleared by OnStop from another thread. Because GetContext blocks,
        /// clearing the flag alone does not end the loop; listener.Stop is what wakes the blocked
        /// call so the flag is seen or the catch breaks out.
        /// </summary>
        private bool RunThread = true;
        private System.Timers.Timer syncLogTimer;
        /// <summary>
        /// is_vatps is compared with this exact string. Any other value, including null, "true" or
        /// "01", takes the non-VATPS path in confirmSaleCompleted and skips the VATPS checks in
        /// CleanSaleConfirmParams.
        /// </summary>
        private const string IS_VATPS_TRUE = "1";

        public ElviZa()
        {
            // Sets ServiceName, which the service control manager uses to identify this service.
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // StartMe blocks forever on GetContext, so it must run on its own thread for OnStart
            // to return to the service control manager.
            Thread StartMeThread = new Thread(new ThreadStart(StartMe));
            StartMeThread.Start();
            // 60000 ms is one minute. System.Timers.Timer repeats by default, so OnTimedEvent
            // fires every minute until the process ends.
            syncLogTimer = new System.Timers.Timer(60000);
            syncLogTimer.Elapsed += OnTimedEvent;
            syncLogTimer.Start();
            base.OnStart(args);
        }

        /// <summary>
        /// Sends one JSON reply and closes the exchange. It parses responseString, optionally
        /// registers the result, strips internal fields from successful replies and writes UTF-8
        /// bytes with a content length. dtbLineRegister is true for sale, void, refund, cash-back,
        /// NFC read, settlement and bonus-card replies, and db_ref_no is the caller's reference for
        /// those flows. serviceName is used only in the failure log. Any exception is logged
        /// instead of thrown, so the request loop always goes on to the next request.
        /// </summary>
        private void ReturnResponse(HttpListenerResponse response, string responseString, bool dtbLineRegister = false, string serviceName = "", string db_ref_no = "")
        {
            // Logged before parsing, so a reply that fails to parse is still recorded.
            DBUtils.WriteLog("jsonRes.ToString() : " + responseString, EventLogEntryType.Information);
            try
            {
                using (Stream output = response.OutputStream)
                {
                    response.ContentType = "application/json; charset=utf-8";
                    response.AddHeader("Access-Control-Allow-Origin", "*");
                    response.ContentEncoding = Encoding.UTF8;

                    // Throws if responseString is not a JSON object. The catch below then logs it,
                    // and no body is written.
                    JObject jsonPack = JObject.Parse(responseString);

                    if (dtbLineRegister)
                    {
                        // The cast requires a boolean "status". If the key is missing or has
                        // another type, the cast throws and the whole reply ends up in the outer
                        // catch.
                        if (!(bool)jsonPack["status"])
                        {
                            DBUtils.WriteLog(jsonPack.ToString(), EventLogEntryType.Error);
                            // A failed reply gets the caller's db_ref_no added to its inner object
                            // before registration, which requires "response" to be an object.
                            jsonPack["response"]["db_ref_no"] = db_ref_no;
                        }
                        try
                        {
                            // Only the inner "response" object is registered, as JSON text; the
                            // outer status wrapper is not sent.
                            DBFeedback.LantatecLineRegister(jsonPack["response"].ToString());
                        }
                        catch (Exception regEx)
                        {
                            DBUtils.WriteLog("REG ERROR : " + regEx.ToString(), EventLogEntryType.Error);
                            // A register failure only turns a successful reply into failure E005.
                            // A reply that already failed is kept as it is, so the caller still
                            // sees the terminal's own error.
                            if ((bool)jsonPack["status"])
                            {
                                jsonPack = new JObject();
                                jsonPack["status"] = false;
                                jsonPack["response"] = new DBTransactionException("E005").ToJson();
                            }
                        }

                        // Only a successful reply with response_code "000" is recorded. For
                        // example, status true with code "000" and db_ref_no "A1" stores today and
                        // "A1". Status true with any other code stores nothing.
                        if ((bool)jsonPack["status"] && jsonPack["response"]["response_code"].ToString() == "000")
                        {
                            // The format gives a four-digit year, an unpadded month and a
                            // two-digit day. CleanRefNo compares against a date built with the
                            // same format string, so the two must stay identical.
                            string date = DateTime.Now.ToString("yyyy/M/dd");
                            JObject jobject = new JObject(new JProperty("date", date), new JProperty("db_ref_no", db_ref_no));

                            // A single registry value is overwritten each time, so only the most
                            // recent successful db_ref_no is remembered.
                            DBUtils.SetRegistry("AppSettings", "LastSuccessTxn", jobject.ToString());
                        }
                    }

                    // Successful replies have _id, part_num and total_parts removed before they
                    // reach the caller. The cast throws if "response" is not a JSON object, which
                    // sends the reply to the catch.
                    if ((bool)jsonPack["status"])
                    {
                        JObject responseData = (JObject)jsonPack["response"];

                        if (responseData.Property("_id") != null)
                        {
                            responseData.Property("_id").Remove();
                            jsonPack["response"] = responseData;
                        }
                        if (responseData.Property("part_num") != null)
                        {
                            responseData.Property("part_num").Remove();
                            jsonPack["response"] = responseData;
                        }
                        if (responseData.Property("total_parts") != null)
                        {
                            responseData.Property("total_parts").Remove();
                            jsonPack["response"] = responseData;
                        }
                    }

                    // ContentLength64 is the UTF-8 byte count, not the character count. Cyrillic
                    // letters in the messages take two bytes each, so using string length would
                    // cut the body short.
                    byte[] buffer = System.Text.Encoding.UTF8.GetBytes(jsonPack.ToString());
                    response.ContentLength64 = buffer.Length;
                    output.Write(buffer, 0, buffer.Length);
                    output.Close();
                    // Closing the response completes the HTTP exchange; the caller waits until
                    // this point.
                    response.Close();
                }
            }
            catch (Exception ex)
            {
                // Catches failures from parsing, from the status casts, and from writing to a
                // client that has already disconnected. The serviceName in the log tells which
                // flow the lost reply belonged to.
                DBUtils.WriteLog("Кассын төхөөрөмж хариу хүлээж аваагүй. serviceName : " + serviceName + ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Builds error E018 for a parameter that is present but has an unacceptable value, with
        /// paramName placed in the message, and sends it at once.
        /// </summary>
        private void ValueErrorResponse(string paramName, HttpListenerResponse response)
        {
            string strResult = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                new JObject(new JProperty("ErrorCode", "E018"), new JProperty("ErrorMessage", string.Format("'{0}' Хувьсагчийн утга зөрөөтэй байна.", paramName)))))))).ToString();

            this.ReturnResponse(response, strResult);
        }

        /// <summary>
        /// Builds error E007 for a required parameter that is missing or empty, with paramName
        /// placed in the message, and sends it at once.
        /// </summary>
        private void ErrorResponse(string paramName, HttpListenerResponse response)
        {
            string strResult = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                new JObject(new JProperty("ErrorCode", "E007"), new JProperty("ErrorMessage", string.Format("'{0}' Параметрыг заавал дамжуулах шаардлагатай.", paramName)))))))).ToString();

            this.ReturnResponse(response, strResult);
        }

        /// <summary>
        /// Builds error E027, sent when db_ref_no matches the last successful transaction recorded
        /// today.
        /// </summary>
        private void RefNoErrorResponse(HttpListenerResponse response)
        {
            string strResult = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                new JObject(new JProperty("ErrorCode", "E027"), new JProperty("ErrorMessage", string.Format("db_ref_no талбарын утга өмнөх ажилттай болсон гүйлгээний db_ref_no талбарын утгатай давхардаж байгаа тул талбарын утгыг шалгана уу..")))))))).ToString();

            this.ReturnResponse(response, strResult);
        }

        /// <summary>
        /// Returns false only after it has already sent E027, so the caller must just skip to the
        /// next request. The check runs only when DBUtils.CanInitialize returns false. It compares
        /// db_ref_no with the LastSuccessTxn record written by ReturnResponse. Example: the record
        /// holds today and "A1". A request with "A1" is refused, "A2" passes, and "A1" passes again
        /// the next day.
        /// </summary>
        private bool CleanRefNo(string db_ref_no, HttpListenerResponse response)
        {
            if (!DBUtils.CanInitialize())
            {
                // If the value is missing or empty, there is nothing to compare and the request
                // passes.
                string lastSuccessTxn = DBUtils.ReadRegistry("AppSettings", "LastSuccessTxn");
                if (!string.IsNullOrEmpty(lastSuccessTxn))
                {
                    try
                    {
                        JObject jObject = JObject.Parse(lastSuccessTxn);

                        // A record without db_ref_no makes ToString throw on null. The catch logs
                        // this and the request passes.
                        string regRefNo = jObject["db_ref_no"].ToString();

                        if (db_ref_no == regRefNo)
                        {
                            // The dates are compared as text, so a matching reference recorded on
                            // an earlier day is allowed.
                            if (jObject["date"].ToString() == DateTime.Now.ToString("yyyy/M/dd"))
                            {
                                this.RefNoErrorResponse(response);
                                DBUtils.WriteLog("db_ref_no duplicated : " + db_ref_no, EventLogEntryType.Error);
                                return false;
                            }
                        }
                    }
                    catch (Exception jsonEx)
                    {
                        DBUtils.WriteLog("Last Success Exception : " + jsonEx.ToString(), EventLogEntryType.Error);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks sale params in a fixed order: amount present, amount parsable, amount positive,
        /// db_ref_no present, then vatps_bill_type. The first failure sends its own E007 or E018
        /// reply and returns false. Like every Clean* method here, a false result means a reply is
        /// already written, so the caller only continues the loop.
        /// </summary>
        private bool CleanSaleParams(DBJsonStructure.JsonSaleStructure saleParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(saleParams.amount))
            {
                this.ErrorResponse("amount", response);
                return false;
            }

            decimal Amount = 0;
            try
            {
                // The culture is fixed to en-US, so the host's regional settings do not change the
                // result. For example, "1,250.50" parses to 1250.50 with the comma as a group
                // separator, and "abc" throws and gives E018.
                Amount = Decimal.Parse(saleParams.amount, System.Globalization.NumberStyles.Number, new CultureInfo("en-US"));
            }
            catch
            {
                this.ValueErrorResponse("amount", response);
                return false;
            }

            // Zero and negative amounts parse but are refused; for example, "-5" gives E018 for
            // amount.
            if (Amount <= 0)
            {
                this.ValueErrorResponse("amount", response);
                return false;
            }

            if (string.IsNullOrEmpty(saleParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }

            // The field is compared as text, so its value must render as exactly "1", "3" or "9".
            // For example, "01" or "2" gives E018 for vatps_bill_type.
            string _vatpsBillType = saleParams.vatps_bill_type.ToString();

            if (_vatpsBillType != "1" && _vatpsBillType != "3" && _vatpsBillType != "9")
            {
                this.ValueErrorResponse("vatps_bill_type", response);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Validates confirmSaleCompleted params. It always needs trace_no and db_ref_no, and it
        /// needs ddtd unless a vatps_data list is given. When is_vatps is "1", it also needs either
        /// vatps_bill_amount or a vatps_data list in which every entry has ddtd and
        /// vatps_bill_amount.
        /// </summary>
        private bool CleanSaleConfirmParams(DBJsonStructure.JsonSaleCompleteStructure saleConfirmParams, HttpListenerResponse response)
        {

            if (string.IsNullOrEmpty(saleConfirmParams.trace_no))
            {
                this.ErrorResponse("trace_no", response);
                return false;
            }

            if (string.IsNullOrEmpty(saleConfirmParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }

            // ddtd may be left out only when the multi-bill vatps_data list is supplied.
            if (string.IsNullOrEmpty(saleConfirmParams.ddtd) && saleConfirmParams.vatps_data == null)
            {
                this.ErrorResponse("ddtd", response);
                return false;
            }

            if (saleConfirmParams.is_vatps == IS_VATPS_TRUE)
            {
                // VATPS confirmations come in two forms: a single bill with vatps_bill_amount, or
                // a list in vatps_data. At least one of them must be present.
                if (saleConfirmParams.vatps_bill_amount == null && saleConfirmParams.vatps_data == null)
                {
                    this.ErrorResponse("vatps_bill_amount", response);
                    return false;
                }

                if (saleConfirmParams.vatps_data != null)
                {
                    try
                    {
                        // The error names the failing entry by index; for example, a second entry
                        // without ddtd is reported as "vatps_data[1].ddtd".
                        for (int i = 0; i < saleConfirmParams.vatps_data.Count; i++)
                        {
                            JsonDataStructure.JsonVatpsData vatpsData = saleConfirmParams.vatps_data[i];

                            if (vatpsData.ddtd == null)
                            {
                                this.ErrorResponse("vatps_data[" + i + "].ddtd", response);
                                return false;
                            }

                            if (vatpsData.vatps_bill_amount == null)
                            {
                                this.ErrorResponse("vatps_data[" + i + "].vatps_bill_amount", response);
                                return false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This path returns false without writing a reply. The caller then sends
                        // E099, which is the only reply for this case.
                        DBUtils.WriteLog("CleanSaleParams ex : " + ex.ToString(), EventLogEntryType.Error);
                        return false;
                    }

                }

            }
            return true;
        }

        /// <summary>
        /// Void needs trace_no and db_ref_no, checked in that order.
        /// </summary>
        private bool CleanVoidParams(DBJsonStructure.JsonVoidStructure voidParams, HttpListenerResponse response)
        {

            if (string.IsNullOrEmpty(voidParams.trace_no))
            {
                this.ErrorResponse("trace_no", response);
                return false;
            }

            if (string.IsNullOrEmpty(voidParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }

            return true;
        }

        /// <summary>
        /// NFC read needs only nfc_card_type; the value itself is not checked.
        /// </summary>
        private bool CleanReadNFCParams(DBJsonStructure.JsonReadNFCStructure nfcParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(nfcParams.nfc_card_type))
            {
                this.ErrorResponse("nfc_card_type", response);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Bonus-card read needs only bonus_card_type; db_ref_no is passed on unchecked.
        /// </summary>
        private bool CleanReadBonusCardParams(DBJsonStructure.JsonReadBonusCardtructure bonusParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(bonusParams.bonus_card_type))
            {
                this.ErrorResponse("bonus_card_type", response);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refund validates amount the same way as a sale (present, en-US parsable, greater than
        /// zero), then requires rrn and db_ref_no.
        /// </summary>
        private bool CleanRefundParams(DBJsonStructure.JsonRefundStructure refundParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(refundParams.amount))
            {
                this.ErrorResponse("amount", response);
                return false;
            }
            decimal Amount = 0;
            try
            {
                Amount = Decimal.Parse(refundParams.amount, System.Globalization.NumberStyles.Number, new CultureInfo("en-US"));
            }
            catch
            {
                this.ValueErrorResponse("amount", response);
                return false;
            }

            if (Amount <= 0)
            {
                this.ValueErrorResponse("amount", response);
                return false;
            }
            if (string.IsNullOrEmpty(refundParams.rrn))
            {
                this.ErrorResponse("rrn", response);
                return false;
            }

            if (string.IsNullOrEmpty(refundParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cash-back validates amount the same way as a sale, then requires db_ref_no.
        /// </summary>
        private bool CleanCashBackParams(DBJsonStructure.JsonCashBackStructure cashBackParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(cashBackParams.amount))
            {
                this.ErrorResponse("amount", response);
                return false;
            }

            decimal Amount = 0;
            try
            {
                Amount = Decimal.Parse(cashBackParams.amount, System.Globalization.NumberStyles.Number, new CultureInfo("en-US"));
            }
            catch
            {
                this.ValueErrorResponse("amount", response);
                return false;
            }

            if (Amount <= 0)
            {
                this.ValueErrorResponse("amount", response);
                return false;
            }

            if (string.IsNullOrEmpty(cashBackParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Settlement requires only db_ref_no; the counts and totals are passed to the transaction
        /// layer without checks.
        /// </summary>
        private bool CleanSettlementParams(DBJsonStructure.JsonSettlementStructure settlementParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(settlementParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cash sale requires db_ref_no, and every vatps_data entry must carry billIdSuffix; there
        /// is no amount check. If this returns false, the caller sends E099 in addition to any
        /// reply already written here.
        /// </summary>
        private bool CleanCashSaleParams(DBJsonStructure.JsonCashSaleStructure cashSaleParams, HttpListenerResponse response)
        {
            if (string.IsNullOrEmpty(cashSaleParams.db_ref_no))
            {
                this.ErrorResponse("db_ref_no", response);
                return false;
            }

            if (cashSaleParams.vatps_data != null)
            {
                try
                {
                    for (int i = 0; i < cashSaleParams.vatps_data.Count; i++)
                    {
                        if (cashSaleParams.vatps_data[i].billIdSuffix == null)
                        {
                            this.ErrorResponse("vatps_data[" + i + "].billIdSuffix", response);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Returns false without a reply, so the caller's E099 reply is the only one
                    // sent for this case.
                    DBUtils.WriteLog("CleanCashSaleParams ex : " + ex.ToString(), EventLogEntryType.Error);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Request loop run on the thread started by OnStart. Each request is read, dispatched and
        /// answered before the next GetContext call. Because of this, a slow terminal call holds up
        /// every other caller. Every branch either answers the request or closes it with a status
        /// code before continuing.
        /// </summary>
        public void StartMe()
        {
            listener = new HttpListener();
                listener.Prefixes.Add("http://localhost:27028/");
                listener.Prefixes.Add("http://127.0.0.1:27028/");
            
            listener.Start();           
            
            // The E016 reply is built once and reused for bodies that are not JSON, for params
            // that fail to deserialize, and for requests without a body.
            string strResult = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                new JObject(new JProperty("ErrorCode", "E016"), new JProperty("ErrorMessage", "JSON хөрвүүлхэд алдаа гарлаа!.")))))))
                                .ToString();

            // Declared outside the loop and overwritten on every request.
            string program_name = "";

            while (RunThread)
            {
                HttpListenerContext context;
                try
                {

                    // Blocks until a request arrives. After OnStop calls listener.Stop, this
                    // throws one of the two exceptions below, and the break ends the thread.
                    context = listener.GetContext();
                }
                catch (InvalidOperationException inOpEx)
                {
                    break;
                }
                catch (HttpListenerException HttpEx)
                {
                    break;
                }

                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;

                // A browser names the page that sends the request; only the origins listed in
                // AppSettings\AllowedOrigins (comma separated) may run a job.
                string origin = request.Headers.Get("Origin");
                // Requests without an Origin header, such as those from non-browser clients, skip
                // the check. Entries are matched exactly, with no trimming. A stored value "a, b"
                // allows "a" and " b" but not "b". If the registry value is missing, the list is
                // one empty entry, so any non-empty Origin gets 403.
                if (origin != null && Array.IndexOf(("" + DBUtils.ReadRegistry("AppSettings", "AllowedOrigins")).Split(','), origin) < 0)
                {
                    DBUtils.WriteLog("Origin not allowed : " + origin, EventLogEntryType.Warning);
                    response.StatusCode = 403;
                    response.Close();
                    continue;
                }

                // CORS preflight: it is answered with permissive headers and an empty body, and no
                // service runs. The program-name header is listed so browsers may send it on the
                // real request.
                if (request.HttpMethod == "OPTIONS") { 
                    response.AppendHeader("Access-Control-Allow-Origin", "*");
                    response.AppendHeader("Access-Control-Allow-Methods", "POST");
                    response.AppendHeader("Access-Control-Allow-Headers", "Authorization,Content-Type,Accept,Origin,User-Agent,DNT,Cache-Control,X-Mx-ReqToken,Keep-Alive,X-Requested-With,If-Modified-Since,program-name");
                    using (Stream output0 = response.OutputStream)
                    {
                        output0.Close();
                        response.Close();
                    }
                }
                else
                {
                    // The hyphenated header is preferred over the underscore spelling; the result
                    // is null if neither is sent.
                    program_name = request.Headers.Get("program-name") ?? request.Headers.Get("program_name");

                    // Stored as a process-wide environment variable, so each request overwrites
                    // the previous value. A request without either header removes the variable,
                    // because a null value deletes it.
                    Environment.SetEnvironmentVariable("program_name", program_name);

                    // A request without a body, such as a plain GET, gets the E016 reply.
                    if (request.HasEntityBody)
                    {
                        string requestBody;
                        using (Stream body = request.InputStream)
                        {
                            using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
                            {
                                requestBody = reader.ReadToEnd();

                                DBUtils.WriteLog("requestBody : " + requestBody, EventLogEntryType.Information);
                            }
                        }

                        JObject jsonRequest = new JObject();
                        try
                        {
                            // The body must be a JSON object; an array or plain text throws here
                            // and gets E016.
                            jsonRequest = JObject.Parse(requestBody);

                            DBUtils.WriteLog("jsonRequest.ToString() : " + jsonRequest.ToString(), EventLogEntryType.Information);
                        }
                        catch (Exception ex)
                        {
                            DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + ex.ToString(), EventLogEntryType.Error);
                            this.ReturnResponse(response, strResult);
                            continue;
                        }
                        string responseString = "";

                        // Both keys must be present. Otherwise no case runs and control falls
                        // through to the E099 reply after the switch.
                        if (jsonRequest["service_name"] != null && jsonRequest["service_params"] != null)
                        {
                            string service_name = jsonRequest["service_name"].ToString();
                            // service_params is turned back into JSON text, so each case can
                            // deserialize it into its own structure.
                            string service_params = jsonRequest["service_params"].ToString();

                            // Every case ends with continue, so a known service_name never reaches
                            // the E099 code after the switch.
                            switch (service_name)
                            {
                                // Sale flow: deserialize, validate fields, refuse a same-day
                                // repeat of db_ref_no, call the terminal, then reply with
                                // registration so a success updates LastSuccessTxn.
                                case "doSaleTransaction":
                                    DBJsonStructure.JsonSaleStructure saleParams = new DBJsonStructure.JsonSaleStructure();
                                    try
                                    {
                                        // Missing properties stay at their defaults, and the
                                        // Clean* check then reports them. Only malformed or
                                        // mistyped JSON fails here.
                                        saleParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonSaleStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }
                                    if (!this.CleanSaleParams(saleParams, response))
                                    {
                                        continue;
                                    }

                                    if (!CleanRefNo(saleParams.db_ref_no, response))
                                    {
                                        continue;
                                    }
                                        // The amount is passed on as the original string, not as
                                        // the parsed decimal.
                                        responseString = TalnoTiaTransaction.Sale(saleParams.amount, saleParams.db_ref_no, saleParams.vatps_bill_type, saleParams.loyalty_data, saleParams.additional_data, saleParams.pan);

                                    this.ReturnResponse(response, responseString, true, service_name, saleParams.db_ref_no);
                                    continue;
                                // Confirmation flow: there is no duplicate check and no
                                // registration. Failed validation always ends with E099, even when
                                // CleanSaleConfirmParams has already replied.
                                case "confirmSaleCompleted":
                                    DBJsonStructure.JsonSaleCompleteStructure saleConfirmParams = new DBJsonStructure.JsonSaleCompleteStructure();
                                    try
                                    {
                                        saleConfirmParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonSaleCompleteStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }

                                    if (this.CleanSaleConfirmParams(saleConfirmParams, response))
                                    {
                                        JObject responseObj;
                                        if (saleConfirmParams.is_vatps == IS_VATPS_TRUE)
                                        {
                                            // The exact runtime type is compared, so only a List
                                            // of JsonVatpsData selects the multi-bill overload.
                                            // Anything else goes to the single-bill overload that
                                            // takes ddtd and vatps_bill_amount.
                                            if (saleConfirmParams.vatps_data != null && saleConfirmParams.vatps_data.GetType() == typeof(List<JsonDataStructure.JsonVatpsData>))
                                            {
                                                responseString = TalnoTiaTransaction.SaleConfirm(saleConfirmParams.db_ref_no, saleConfirmParams.trace_no, saleConfirmParams.is_vatps, saleConfirmParams.vatps_data, saleConfirmParams.ebarimt_data);
                                                responseObj = JObject.Parse(responseString);
                                            }
                                            else
                                            {
                                                responseString = TalnoTiaTransaction.SaleConfirm(saleConfirmParams.db_ref_no, saleConfirmParams.trace_no, saleConfirmParams.ddtd, saleConfirmParams.is_vatps, saleConfirmParams.vatps_lottery, saleConfirmParams.vatps_bill_amount, saleConfirmParams.ebarimt_data);
                                                responseObj = JObject.Parse(responseString);
                                            }
                                        }
                                        else
                                        {
                                            // The non-VATPS path does not call the transaction
                                            // layer. It completes the line directly with
                                            // db_ref_no, trace_no, ddtd and ebarimt_data.
                                            JObject comObj = new JObject(
                                                    new JProperty("db_ref_no", saleConfirmParams.db_ref_no),
                                                    new JProperty("trace_no", saleConfirmParams.trace_no),
                                                    new JProperty("ddtd", saleConfirmParams.ddtd),
                                                    new JProperty("ebarimt_data", saleConfirmParams.ebarimt_data)
                                                );

                                            responseString = DBFeedback.LantatecLineComplete(comObj.ToString());

                                            JObject jsonTemp = JObject.Parse(responseString);

                                            // Prefixing "" turns a missing status_code into an
                                            // empty string, which takes the failure branch. The
                                            // comparison ignores case; for example, "OK" counts as
                                            // success.
                                            if (("" + jsonTemp["status_code"]).ToLower() == "ok")
                                            {
                                                // On success, the reply's "response" is the "ret"
                                                // object returned by the line-complete call.
                                                responseObj = new JObject(new JProperty("status", true), new JProperty("response", jsonTemp["ret"]));
                                            }
                                            else
                                            {
                                                // The null-conditional access means a missing "ret"
                                                // gives null response_code and response_msg instead
                                                // of throwing.
                                                responseObj = new JObject(new JProperty("status", false), new JProperty("response",
                                                    new JObject(new JProperty("response_code", jsonTemp["ret"]?["response_code"]), new JProperty("response_msg", jsonTemp["ret"]?["response_msg"]))
                                                ));
                                            }
                                        }
                                        this.ReturnResponse(response, responseObj.ToString(), false, service_name);
                                        continue;
                                    }

                                    responseString = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                                        new JObject(new JProperty("ErrorCode", "E099"), new JProperty("ErrorMessage", "Параметр буруу байна"))))))).ToString();


                                    this.ReturnResponse(response, responseString, false, service_name);
                                    continue;
                                // Void flow: the same steps as a sale (validate, duplicate check,
                                // call, registered reply), keyed by trace_no and db_ref_no.
                                case "voidTransaction":
                                    DBJsonStructure.JsonVoidStructure voidParams = new DBJsonStructure.JsonVoidStructure();
                                    try
                                    {
                                        voidParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonVoidStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }
                                    if (!this.CleanVoidParams(voidParams, response))
                                    {
                                        continue;
                                    }

                                    if (!CleanRefNo(voidParams.db_ref_no, response))
                                    {
                                        continue;
                                    }

                                    responseString = TalnoTiaTransaction.Void(voidParams.trace_no, voidParams.db_ref_no);

                                   
                                    this.ReturnResponse(response, responseString, true, service_name, voidParams.db_ref_no);
                                    continue;
                                // Refund flow: the same steps as a sale, with amount and rrn
                                // passed to the terminal.
                                case "refundTransaction":
                                    DBJsonStructure.JsonRefundStructure refundParams = new DBJsonStructure.JsonRefundStructure();
                                    try
                                    {
                                        refundParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonRefundStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }
                                    if (!this.CleanRefundParams(refundParams, response))
                                    {
                                        continue;
                                    }

                                    if (!CleanRefNo(refundParams.db_ref_no, response))
                                    {
                                        continue;
                                    }

                                        responseString = TalnoTiaTransaction.Refund(refundParams.db_ref_no, refundParams.amount, refundParams.rrn);

                                    this.ReturnResponse(response, responseString, true, service_name, refundParams.db_ref_no);
                                    continue;
                                // Cash-back flow: the same steps as a sale, with only db_ref_no
                                // and amount passed on.
                                case "cashBackTransaction":
                                    DBJsonStructure.JsonCashBackStructure cashBackParams = new DBJsonStructure.JsonCashBackStructure();
                                    try
                                    {
                                        cashBackParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonCashBackStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }
                                    if (!this.CleanCashBackParams(cashBackParams, response))
                                    {
                                        continue;
                                    }

                                    if (!CleanRefNo(cashBackParams.db_ref_no, response))
                                    {
                                        continue;
                                    }

                                    responseString = TalnoTiaTransaction.CashBack(cashBackParams.db_ref_no, cashBackParams.amount);

                                    this.ReturnResponse(response, responseString, true, service_name, cashBackParams.db_ref_no);
                                    continue;
                                // The query services take no params, but service_params must still
                                // be present in the body to get past the key check above.
                                case "getLastTransaction":
                                    responseString = TalnoTiaTransaction.GetLastTxn();
                                    this.ReturnResponse(response, responseString, false, service_name);
                                    continue;
                                case "getInfo":
                                    responseString = TalnoTiaTransaction.GetInfo();
                                    this.ReturnResponse(response, responseString, false, service_name);
                                    continue;
                                case "getCitizenIdentityCard":
                                    responseString = TalnoTiaTransaction.GetCitizenIdentityCard();
                                    this.ReturnResponse(response, responseString, false, service_name);
                                    continue;
                                case "getSettlementDetail":
                                    responseString = TalnoTiaTransaction.SettlementDetail();
                                    this.ReturnResponse(response, responseString, false, service_name);
                                    continue;
                                // The NFC read is registered without a db_ref_no, so the default
                                // empty string is what goes into a failed reply and into
                                // LastSuccessTxn on a "000" success.
                                case "readCardByNFC":
                                    DBJsonStructure.JsonReadNFCStructure nfcParams = new DBJsonStructure.JsonReadNFCStructure();
                                    try
                                    {
                                        nfcParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonReadNFCStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }

                                    // When validation fails, E007 has already been sent, so the
                                    // case only continues.
                                    if (this.CleanReadNFCParams(nfcParams, response))
                                    {
                                        responseString = TalnoTiaTransaction.ReadCardByNFC(nfcParams.nfc_card_type);
                                        this.ReturnResponse(response, responseString, true, service_name);
                                    }
                                    continue;
                                // Settlement has no duplicate check, but its reply is registered
                                // with its db_ref_no.
                                case "doSettlement":
                                    DBJsonStructure.JsonSettlementStructure settlementParams = new DBJsonStructure.JsonSettlementStructure();
                                    try
                                    {
                                        settlementParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonSettlementStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }

                                    if (!this.CleanSettlementParams(settlementParams, response))
                                    {
                                        continue;
                                    }

                                    responseString = TalnoTiaTransaction.Settlement(settlementParams.db_ref_no, settlementParams.sale_count, settlementParams.sale_total, settlementParams.void_count, settlementParams.void_total);
                                    this.ReturnResponse(response, responseString, true, service_name, settlementParams.db_ref_no);
                                    continue;
                                // Cash sale checks for a duplicate only after validation passes.
                                // Its reply is not registered, so a successful cash sale never
                                // updates LastSuccessTxn.
                                case "doCashSaleComplete":
                                    DBJsonStructure.JsonCashSaleStructure cashSaleParams = new DBJsonStructure.JsonCashSaleStructure();
                                    try
                                    {
                                        cashSaleParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonCashSaleStructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }
                                    if (this.CleanCashSaleParams(cashSaleParams, response))
                                    {
                                        if (!CleanRefNo(cashSaleParams.db_ref_no, response))
                                        {
                                            continue;
                                        }

                                        responseString = TalnoTiaTransaction.CashSale(cashSaleParams.db_ref_no, cashSaleParams.vatps_data, cashSaleParams.loyalty_data);
                                        this.ReturnResponse(response, responseString, false, service_name);
                                        continue;
                                    }
                                    else
                                    {
                                        responseString = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                            new JObject(new JProperty("ErrorCode", "E099"), new JProperty("ErrorMessage", "Параметр буруу байна"))))))).ToString();

                                        this.ReturnResponse(response, responseString, false, service_name);
                                        continue;
                                    }
                                // Bonus-card read has no duplicate check, but its reply is
                                // registered under the unvalidated db_ref_no.
                                case "readBonusCard":
                                    DBJsonStructure.JsonReadBonusCardtructure bonusParams = new DBJsonStructure.JsonReadBonusCardtructure();
                                    try
                                    {
                                        bonusParams = JsonConvert.DeserializeObject<DBJsonStructure.JsonReadBonusCardtructure>(service_params);
                                    }
                                    catch
                                    {
                                        DBUtils.WriteLog("JSON хөрвүүлхэд алдаа гарлаа : " + service_params.ToString(), EventLogEntryType.Error);
                                        this.ReturnResponse(response, strResult, false, service_name);
                                        continue;
                                    }
                                    if (this.CleanReadBonusCardParams(bonusParams, response))
                                    {
                                        responseString = TalnoTiaTransaction.ReadBonusCard(bonusParams.db_ref_no, bonusParams.bonus_card_type);
                                        this.ReturnResponse(response, responseString, true, service_name, bonusParams.db_ref_no);
                                    }
                                    continue;                                    
                                default:
                                    // E098 is the reply for an unknown service_name. The
                                    // serviceName passed to ReturnResponse is fixed text used only
                                    // in its failure log.
                                    responseString = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                                                new JObject(new JProperty("ErrorCode", "E098"), new JProperty("ErrorMessage", "sevice_name олдсонгүй"))))))).ToString();

                                    this.ReturnResponse(response, responseString, false, "sevice_name олдсонгүй");
                                    continue;
                            }
                        }

                        // Reached only when service_name or service_params is missing from the
                        // body.
                        responseString = (new JObject(new JProperty("status", false), new JProperty("response", new JObject(new JProperty("Exception",
                                                                new JObject(new JProperty("ErrorCode", "E099"), new JProperty("ErrorMessage", "Параметр буруу байна"))))))).ToString();

                        this.ReturnResponse(response, responseString, false, "service name hooson");
                    }
                    else
                    {
                        this.ReturnResponse(response, strResult);
                    }
                }

            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every minute and starts DBUtils.SyncLog on a new thread
        /// each time, with no check for a previous run. A sync that takes longer than a minute
        /// therefore overlaps the next one. Only failures in starting the thread are caught here.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            try
            {
                Thread OnTimedEventThread = new Thread(new ThreadStart(DBUtils.SyncLog));
                OnTimedEventThread.Start();
            }
            catch (Exception ex)
            {
                DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// The order matters. The flag is cleared first, and then Stop makes the blocked GetContext
        /// throw, so StartMe breaks out of its loop and the thread ends.
        /// </summary>
        protected override void OnStop()
        {
            RunThread = false;
            listener.Stop();
            base.OnStop();
        }

        /// <summary>
        /// Releases components when it is set, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the name the service control manager uses for this service; it must match the name
        /// the service is installed under.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "Service1";
        }
    }
}
