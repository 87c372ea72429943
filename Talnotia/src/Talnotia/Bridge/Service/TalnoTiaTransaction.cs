/*
 * Exposes static operations that each drive one step of a card terminal over a serial port, with
 * some also calling HTTP services, and return a JSON result holding a "status" and a "response".
 * SetMasterKey and Initialize build raw terminal frames in three stages (body, message data with a
 * command byte, transaction data with an stx value) and send them through
 * DBUtils.SendCmdToTerminal. PinPadUpdate builds frames the same way and also runs an update flow
 * with its own checks. Initialize writes the registry values, including the encrypted
 * "DBSettings"/"data" blob, that most other methods later decrypt to get the terminal and merchant
 * IDs. Most transaction methods share one pattern: refuse with E001 while DBUtils.CanInitialize()
 * is true, open the port on a new DBTransaction, pass a tag list to DBUtils.CleanTag, start the
 * operation with an AutoResetEvent, wait up to 180000 ms for it, then read _jsonResponse and close
 * the port in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.IO.Ports;
using System.IO;
using Talnotia.Bridge.Service;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Talnotia.Bridge.Service.DBExceptions;
using static Talnotia.Bridge.Service.JsonDataStructure;
using System.Threading;
using System.IO.Pipes;
using System.Security.Principal;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace Talnotia.Bridge.Service
{
    /// <summary>
    /// Every member is static, and most methods create their own DBTransaction, AutoResetEvent and
    /// result JObject for each call. State that carries from one call to the next lives in the
    /// registry, reached through DBUtils.
    /// </summary>
    public class TalnoTiaTransaction
    {
        private static object lockGuard = new object();

        /// <summary>
        /// Turns the three component strings into a terminal frame with command byte 0x88 and stx
        /// 1, then sends it on portNum. On success the terminal's own reply JObject is returned
        /// unchanged as text, not wrapped in status/response. A DBTransactionException is logged
        /// and turned into a status-false object. Any other exception type reaches the caller.
        /// </summary>
        public static string SetMasterKey(string com1, string com2, string com3, string portNum)
        {
            JObject jsonResponse;
            // The same stx value goes into prepareTxnData here. Initialize passes 2 and the other
            // framed sends pass 1.
            int stx = 1;
            try
            {
                byte[] _msgbody = DBUtils.PrepareMasterKeyAppData(com1, com2, com3);
                // The message data is derived from the body plus the command byte. prepareTxnData
                // then needs both the body and that message data, so this order of the three calls
                // is required.
                byte[] _msgdata = DBUtils.prepareMsgData(_msgbody, 0x88);
                byte[] _txndata = DBUtils.prepareTxnData(_msgbody, _msgdata, stx);
                jsonResponse = DBUtils.SendCmdToTerminal(_txndata , portNum);
             
            }
            catch (DBTransactionException ex)
            {
                jsonResponse = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ex.ToJson())
                );
                DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                return jsonResponse.ToString();
            }

            return jsonResponse.ToString();
        }

        /// <summary>
        /// Runs the first-time setup in a strict order. It pings the terminal on portNum and posts
        /// the credentials to the setup endpoint. If the server answers "ok" and CanInitialize() is
        /// true, it writes settings to the registry, sends the IDs to the terminal and stores its
        /// serial. It then gets an access token and posts a completion request. Each failure
        /// returns status false at once. Registry writes made before the failure stay in place.
        /// </summary>
        public static string Initialize(string contractNo, string requestNo, string email, string password, string portNum)
        {
            string terminal_sn = "";
            // This stx value is used for both the ping frame and the later frame that carries the
            // IDs, unlike the value 1 in SetMasterKey and PinPadUpdate.
            int stx = 2;
            byte[] _msgbodyPing = DBUtils.PreparePingAppData();
            byte[] _msgdataPing = DBUtils.prepareMsgData(_msgbodyPing, 0x70);
            byte[] _txndataPing = DBUtils.prepareTxnData(_msgbodyPing, _msgdataPing, stx);

            try
            {
                // The ping reply is discarded. Only whether the send throws decides whether setup
                // continues, so an unreachable terminal stops the flow before any network or
                // registry work.
                DBUtils.SendCmdToTerminal(_txndataPing, portNum);
            } catch (DBTransactionException ex) {
                JObject sucessJson = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ex.get_error_msg())
                );
                return sucessJson.ToString();
            }

            // Read once, up front. It is later set on the stored settings as board_ID and sent as
            // "mac_address" in the completion request.
            string MotherBoardID = DBUtils.getMotherBoardID();
            string accessToken = "";

            // The server expects the credentials nested under a "hdr" object. The completion
            // request below uses the same wrapper.
            JObject json = new JObject(
                new JProperty("hdr", new JObject(
                        new JProperty("contract_no", contractNo),
                        new JProperty("request_no", requestNo),
                        new JProperty("email", email),
                        new JProperty("password", password)
                    )
                )
            );
            
            JObject jsonResponse;
            try
            {
                jsonResponse = DBUtils.GetTalnotiaHttpResponse(json, "https://api.talnotia.example/terminal/initial_sequence");
            }
            catch
            {
                DBTransactionException ex = new DBTransactionException("E005");
                DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error, errorCode: 5);
                jsonResponse = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ex.ToJson())
                );

                return jsonResponse.ToString();
            }

            // The status_code is lower-cased before the compare, so "OK" and "Ok" both count as
            // success. Any other value falls to the final else and returns the server's msg.body
            // text.
            if (jsonResponse["status_code"].ToString().ToLower() == "ok") {
                // The whole reply is deserialized into the typed JsonResponse so that the fields
                // of ret can be read and changed. Later on, the raw jsonResponse is still used for
                // "group", "username" and the final result.
                JsonResponse res = JsonConvert.DeserializeObject<JsonResponse>(jsonResponse.ToString());
                // This is the same predicate that makes every other operation refuse with E001.
                // Setup goes ahead only when it returns true, and it returns E008 otherwise.
                if (DBUtils.CanInitialize()) {
                    res.ret.board_ID = MotherBoardID;
                    // Only "normal" and "temp" are recognized. Any other provider_type leaves the
                    // existing registry value unchanged.
                    if (res.ret.provider_type == "normal"){
                        DBUtils.SetRegistry("MSPSettings", "providerType", "normal");
                    } else if (res.ret.provider_type == "temp") {
                        DBUtils.SetRegistry("MSPSettings", "providerType", "temp");
                    }
                    // The typed ret is serialized after board_ID is set, so the stored blob
                    // includes the board ID along with the server's fields.
                    string dataReturn = JsonConvert.SerializeObject(res.ret);

                    try
                    {
                        // The port is stored here so that PinPadUpdate can fall back to it when it
                        // gets no port_num argument.
                        DBUtils.SetRegistry("AppSettings", "PortNumber", portNum);
                        string Indexes = DBUtils.GetRandomIndexes();
                        DBUtils.SetRegistry("AppSettings", "Indexes", Indexes);
                        // The blob is encrypted with the key from GetPublicKey(false). Every
                        // method that reads "DBSettings"/"data" decrypts it with that same call,
                        // so both sides must keep using the same argument.
                        dataReturn = DBUtils.Encrypt(dataReturn, DBUtils.GetPublicKey(false));
                        DBUtils.SetRegistry("DBSettings", "data", dataReturn);

                        // Sends the terminal ID, merchant ID and merchant name, in both plain and
                        // hex form, to the terminal with command byte 0x89. It is framed with the
                        // same stx 2 as the ping.
                        byte[] _msgbody = DBUtils.PrepareInitializeAppData(res.ret.terminal_ID, res.ret.merchant_ID, res.ret.merchant_name, res.ret.merchant_name_hex);
                        byte[] _msgdata = DBUtils.prepareMsgData(_msgbody, 0x89);
                        byte[] _txndata = DBUtils.prepareTxnData(_msgbody, _msgdata, stx);
                        // The terminal's "reader_id" reply field becomes the serial number. It is
                        // stored below and sent as "reader_id" in the completion request.
                        terminal_sn = (DBUtils.SendCmdToTerminal(_txndata, portNum)["reader_id"]).ToString();
                        DBUtils.SetRegistry("AppSettings", "terminalID", res.ret.terminal_ID);
                        DBUtils.SetRegistry("AppSettings", "terminalSN", terminal_sn);

                        // Read from the raw reply, not from the typed res, so these two fields are
                        // needed in the server's "ret" object even if JsonRet does not declare
                        // them.
                        string MSPName = (jsonResponse["ret"]["group"]).ToString();
                        string userName = (jsonResponse["ret"]["username"]).ToString();
                        DateTime currentDate = DateTime.Now;
                        DBUtils.SetRegistry("MSPSettings", "MSPName", MSPName);
                        DBUtils.SetRegistry("MSPSettings", "userName", userName);
                        // The backslash-escaped slashes keep '/' literal whatever the current
                        // culture's date separator is. The hours use the 24-hour HH form.
                        DBUtils.SetRegistry("MSPSettings", "initDate", currentDate.ToString("yyyy\\/MM\\/dd HH:mm:ss"));
                    }
                    catch (DBTransactionException ex)
                    {
                        jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", ex.ToJson())
                        );
                        DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                        return jsonResponse.ToString();
                    }

                    // The empty reference string is enough here, because this instance is used
                    // only to fetch an access token.
                    DBTransaction dBTransaction = new DBTransaction("");
                    try
                    {
                        accessToken = dBTransaction.getAccessToken();
                    }
                    catch (Exception ex)
                    {
                        DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error, errorCode: 5);
                        DBTransactionException dbex = new DBTransactionException("E005");
                        jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", dbex.ToJson())
                        );

                        return jsonResponse.ToString();
                    }

                    // Reuses the json variable for the completion body. "mac_address" carries the
                    // motherboard ID read earlier, and "reader_id" carries the serial that the
                    // terminal returned.
                    json = new JObject(
                        new JProperty("hdr", new JObject(
                                new JProperty("mac_address", MotherBoardID),
                                new JProperty("reader_id", terminal_sn)
                            )
                        )
                    );
                    JObject completeResult;
                    try
                    {
                        // The access token from the step above authorizes this request. The first
                        // setup request was sent without one.
                        completeResult = DBUtils.GetTalnotiaHttpResponse(json, "https://api.talnotia.example/terminal/initial_sequence/complete", accessToken);
                    }
                    catch (Exception ex)
                    {
                        DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error, errorCode: 5);
                        DBTransactionException dbex = new DBTransactionException("E005");
                        jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", dbex.ToJson())
                        );

                        return jsonResponse.ToString();
                    }

                    // Prefixing "" turns a missing status_code into an empty string instead of
                    // throwing, so a reply without that field counts as failure.
                    if (("" + completeResult["status_code"]).ToLower() != "ok")
                    {
                        // The server's msg.body text is returned as a plain string, while most
                        // other failures return an error JSON object.
                        return new JObject(
                            new JProperty("status", false),
                            new JProperty("response", completeResult["msg"]["body"].ToString())
                        ).ToString();
                    }
                }
                else
                {
                    // Reached when the server accepted the credentials but CanInitialize()
                    // returned false. E008 is logged with error code 8.
                    DBTransactionException ex = new DBTransactionException("E008");
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error, errorCode: 8);

                    jsonResponse = new JObject(
                        new JProperty("status", false),
                        new JProperty("response", ex.ToJson())
                    );

                    return jsonResponse.ToString();
                }
            }
            else
            {
                // The server's own message text is passed through as the response string.
                return new JObject(
                    new JProperty("status", false),
                    new JProperty("response", jsonResponse["msg"]["body"].ToString())
                ).ToString();
            }

            // Success returns the "ret" object from the first server reply. The board_ID set
            // earlier was only on the typed copy, so it does not appear here.
            return new JObject(
                new JProperty("status", true),
                new JProperty("response", jsonResponse["ret"])
            ).ToString();
        }

        /// <summary>
        /// Stores only the port number. Any exception from the registry write is logged with error
        /// code 4 and returned as E004.
        /// </summary>
        public static string Configure(string portNum)
        {

            try
            {
                DBUtils.SetRegistry("AppSettings", "PortNumber", portNum);
            }
            catch (Exception ex) {
                DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error, errorCode: 4);
                DBTransactionException ecx = new DBTransactionException("E004");
                return new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ecx.ToJson())
                ).ToString();
                
            }
            // On success "status" holds the text from true.ToString(), which is "True", rather
            // than the JSON boolean used by the other methods.
            return new JObject(
                new JProperty("status", true.ToString()),
                new JProperty("response", "Терминалын портын дугаар амжилттай хадгалагдлаа.")
            ).ToString();
        }

        /// <summary>
        /// Loads the working key through the terminal. The fixed txnType "2" serves as the
        /// DBTransaction argument, as the DB81 tag value and as the first argument to
        /// workingKeyTransaction. When the result's status is true, the "response" is narrowed to
        /// its "response_msg" field before returning.
        /// </summary>
        public static string WorkingKeyDownload()
        {
            string txnType = "2";

            string terminalId = "";
            string merchantId = "";
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            // Unlike the other methods, the transaction object is created before the
            // initialization check. It is discarded without opening the port when the check fails.
            DBTransaction dBTransaction = new DBTransaction(txnType);

            // CanInitialize() being true means setup has not run, so there are no stored IDs to
            // decrypt. The method returns E001 without touching the port.
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");

                string _StrPublicKey = DBUtils.GetPublicKey(false);
                // Decrypts the blob that Initialize stored, with the same GetPublicKey(false) key,
                // and reads the IDs as a JsonRet.
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                terminalId = dbSettings.terminal_ID;
                merchantId = dbSettings.merchant_ID;
                try
                {
                    // setApiUrl runs before the port is opened. This method has no is_test switch,
                    // so the URL always comes from setApiUrl.
                    dBTransaction.setApiUrl();
                    dBTransaction.OpenSerialPort();

                    // Each tuple pairs a tag name with the value this request will use. The whole
                    // list goes to DBUtils.CleanTag before the transaction starts.
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", txnType), 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);

                    // The outcome is read from _jsonResponse only after the AutoResetEvent given
                    // to workingKeyTransaction is signalled.
                    dBTransaction.workingKeyTransaction(txnType, terminalId, merchantId, autoResetEvent);
                    // Waits up to 180000 ms, which is three minutes. If the event is not signalled
                    // in time, _jsonResponse is not read at all and E017 is returned.
                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    }
                    else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                    }

                }
                catch (DBTransactionException ex)
                {
                    // A DBTransactionException from setup, port opening or the transaction call
                    // becomes a status-false result with the exception's JSON, which is also
                    // logged.
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    // Runs on every path once the try block is entered, including timeout and
                    // caught exceptions, so the port is released before the method returns.
                    dBTransaction.CloseSerialPort();
                }
            }

            // Checks the status value as a boolean. The timeout and exception paths set false, so
            // only a status-true _jsonResponse is narrowed to its "response_msg".
            if ((bool)jsonResult["status"]){
                jsonResult["response"] = jsonResult["response"]["response_msg"];
            }

            return jsonResult.ToString();
        }

        /// <summary>
        /// Runs an echo round trip through DBTransaction. refNo is used both as the DB81 tag and as
        /// the transaction's reference, and it is passed to echoTransaction.
        /// </summary>
        public static string EchoTest(string refNo, bool is_test = false)
        {
            byte[] _msgbody = DBUtils.PreparePingAppData();
            byte[] _msgdata = DBUtils.prepareMsgData(_msgbody, 0x70);
            byte[] _txndata = DBUtils.prepareTxnData(_msgbody, _msgdata, 1);

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();

                return jsonResult.ToString();
            }
            else
            {

                // The stored IDs are decrypted the same way as in WorkingKeyDownload.
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));


                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                DBTransaction dBTransaction = new DBTransaction(refNo);
                // Only the _is_test flag is set here. The API URL still comes from setApiUrl
                // below, unlike the methods that switch to the hard-coded test URL.
                if (is_test){
                    dBTransaction._is_test = true;
                }

                try
                {
                    dBTransaction.setApiUrl();
                    dBTransaction.OpenSerialPort();

                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo), 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);


                    // The reply is picked up from _jsonResponse once the event is signalled.
                    dBTransaction.echoTransaction(refNo, terminalId, merchantId , autoResetEvent);
                    // A three-minute wait. On timeout the result is E017, with no log entry in
                    // this method.
                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    }
                    else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    // The port is closed whether the echo succeeded, timed out or threw a
                    // DBTransactionException.
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        
        /// <summary>
        /// Starts a card sale. All arguments are recorded in _service_params, with additional_data
        /// copied straight to _additional_data. loyalty_data is assigned to _loyalty_data only when
        /// it is not null. The tag list holds the amount, reference, bill type and IDs, plus the
        /// card number when pan is given. The result comes from _jsonResponse after the event is
        /// signalled, or is E017 after three minutes.
        /// </summary>
        public static string Sale(string amount, string refNo, string vatps_bill_type, JObject loyalty_data, JObject additional_data, string pan, bool is_test = false)
        {

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                // Besides returning E001, this method also writes a log entry so that a refused
                // sale is visible in the event log.
                DBUtils.WriteLog("Sale Init Required ", EventLogEntryType.Error);

                return jsonResult.ToString();
            }
            else
            {

                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));


                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;


                // Records every argument for the DBTransaction. A null loyalty_data or
                // additional_data is stored as a JSON null value in this object.
                JObject _serviceParams = new JObject(
                new JProperty("amount", amount),
                new JProperty("refNo", refNo),
                new JProperty("vatps_bill_type", vatps_bill_type),
                new JProperty("loyalty_data", loyalty_data),
                new JProperty("additional_data", additional_data),
                new JProperty("pan", pan),
                new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                dBTransaction._additional_data = additional_data;
                try
                {
                    if (is_test){
                        // With is_test, this hard-coded test endpoint replaces the URL that
                        // setApiUrl would choose, and _is_test is set as well.
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    }
                    dBTransaction.OpenSerialPort();

                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB04", amount), 
                        Tuple.Create("DB81", refNo),  
                        Tuple.Create("DBE2", vatps_bill_type), 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    // A null or empty pan adds no DB02 tag, so the sale then has five tags instead
                    // of six.
                    if (!string.IsNullOrEmpty(pan)){
                        tagList.Add(Tuple.Create("DB02", pan));
                    }
                    DBUtils.CleanTag(tagList);
                    
                    // When loyalty_data is null, _loyalty_data keeps whatever value DBTransaction
                    // gives it by default.
                    if(loyalty_data != null) {
                        dBTransaction._loyalty_data = loyalty_data;
                    }

                    // saleTransaction receives the same amount, reference, bill type and IDs that
                    // were just put in the tag list.
                    dBTransaction.saleTransaction(amount, refNo, vatps_bill_type, terminalId, merchantId ,autoResetEvent);
                    if (autoResetEvent.WaitOne(180000, true)){
                        jsonResult = dBTransaction._jsonResponse;
                    } else  {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        // The timeout is logged with the reference number so that a sale left in
                        // doubt can be traced.
                        DBUtils.WriteLog("SALE Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }

                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Voids an earlier transaction, identified by traceNum and refNo, with an optional
        /// password that is passed to voidTransaction as its last argument. Unlike Sale, it also
        /// refuses with E001 when the decrypted terminal or merchant ID is null or empty.
        /// </summary>
        public static string Void(string traceNum,string refNo, string password = null, bool is_test = false)
        {

            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                DBUtils.WriteLog("Void Init Required ", EventLogEntryType.Error);
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                // The password is stored in _service_params as well. A null password is kept as a
                // JSON null value.
                JObject _serviceParams = new JObject(
                    new JProperty("traceNum", traceNum),
                    new JProperty("refNo", refNo),
                    new JProperty("password", password),
                    new JProperty("is_test", is_test)
                );

                // This check runs before any DBTransaction exists, so a missing ID returns without
                // opening the serial port.
                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)) {
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    DBUtils.WriteLog("Void terminal Id or Merchant Id null", EventLogEntryType.Error);

                    return jsonResult.ToString();
                }


                
                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    }
                    dBTransaction.OpenSerialPort();

                    // The trace number goes in as DB0B, beside the reference and the two IDs.
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB0B", traceNum), 
                        Tuple.Create("DB81", refNo), 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // The password is passed last because it is an optional parameter of
                    // voidTransaction. The event is the argument just before it.
                    dBTransaction.voidTransaction(traceNum, refNo, terminalId, merchantId , autoResetEvent, password);

                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Void Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }

                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    // Returning from inside catch still runs the finally block, so the port is
                    // closed before the error JSON reaches the caller.
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Refunds an amount against an earlier transaction, given by its rrn, which goes in as the
        /// DB25 tag. Like Void, it refuses with E001 when either stored ID is empty. Otherwise it
        /// follows the same open, tag, start, wait and close sequence.
        /// </summary>
        public static string Refund(string refNo, string amount, string rrn , bool is_test = false)
        {

            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                DBUtils.WriteLog("Refund Init Required ", EventLogEntryType.Error);
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;


                // Both IDs must be non-empty before a refund is attempted. The E001 returned here
                // is the same code used when setup has not run.
                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)){
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    DBUtils.WriteLog("Refund Terminal Id or Merchant Id Null ", EventLogEntryType.Error);

                    return jsonResult.ToString();
                }

                // is_test is recorded with the other arguments as well as driving the URL choice
                // below.
                JObject _serviceParams = new JObject(
                    new JProperty("amount", amount),
                    new JProperty("refNo", refNo),
                    new JProperty("rrn", rrn),
                    new JProperty("is_test", is_test)
                );
                
                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    } 
                    dBTransaction.OpenSerialPort();

                    // Tag order here puts the reference first and the amount second, while Sale
                    // lists the amount first.
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo), 
                        Tuple.Create("DB04", amount),
                        Tuple.Create("DB25", rrn),
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // refundTransaction takes the reference, amount and rrn in the same order as
                    // this method's parameters.
                    dBTransaction.refundTransaction(refNo, amount, rrn, terminalId, merchantId , autoResetEvent);

                    // The same three-minute wait as the other operations. A timeout is logged with
                    // the reference number.
                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Refund Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Runs a cash-back request for the given amount and reference, with the same
        /// initialization and non-empty ID checks as Refund.
        /// </summary>
        public static string CashBack (string refNo, string amount , bool is_test = false){
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                DBUtils.WriteLog("Refund Init Required ", EventLogEntryType.Error);
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)){
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    DBUtils.WriteLog("Refund Terminal Id or Merchant Id Null ", EventLogEntryType.Error);

                    return jsonResult.ToString();
                }

                // Only amount, refNo and is_test are recorded, since the request carries no other
                // inputs.
                JObject _serviceParams = new JObject(
                    new JProperty("amount", amount),
                    new JProperty("refNo", refNo),
                    new JProperty("is_test", is_test)
                );
                
                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    } 
                    dBTransaction.OpenSerialPort();

                    // Carries the same tags as a refund except for DB25, because there is no
                    // earlier transaction to reference.
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo), 
                        Tuple.Create("DB04", amount),
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // Like the other operations, the cash-back result is taken from _jsonResponse
                    // once the event fires.
                    dBTransaction.cashBackTransaction(refNo, amount, terminalId, merchantId , autoResetEvent);

                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Cash Back Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Asks the terminal for its last transaction. Since there is no reference number, the
        /// DBTransaction is created with an empty string and only the two IDs are tagged.
        /// </summary>
        public static string GetLastTxn(bool is_test = false){
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;
                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)) {
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    return jsonResult.ToString();
                }
                // The service parameters hold nothing but the test flag for this request.
                JObject _serviceParams = new JObject(
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction("");
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    } 
                    dBTransaction.OpenSerialPort();
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // Only the IDs and the event are passed. The reply fills _jsonResponse.
                    dBTransaction.getLastTransaction(terminalId, merchantId ,autoResetEvent);

                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        // The timeout log has no reference number, because this request has none.
                        DBUtils.WriteLog("Last Txn Time OUT", EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Reports the stored terminal ID, merchant ID and terminal serial without contacting the
        /// terminal or any server, once setup has run and both IDs are non-empty.
        /// </summary>
        public static string GetInfo(bool is_test = false){
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));  
                string merchantId = dbSettings.merchant_ID; 
                string terminalId = dbSettings.terminal_ID;
                // This serial comes from the registry value that Initialize writes from the
                // terminal's "reader_id" reply, not from the decrypted blob.
                string terminalSN  = DBUtils.ReadRegistry("AppSettings", "terminalSN");

                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)) {
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    return jsonResult.ToString();
                }

                try
                {
                    // Property names are snake_case here, while the stored blob uses terminal_ID
                    // and merchant_ID.
                    JObject data = new JObject(
                        new JProperty("terminal_id", terminalId),
                        new JProperty("terminal_sn", terminalSN),
                        new JProperty("merchant_id", merchantId)
                    );

                    // Status is set to true only after the data object is built, so a failure in
                    // building it leaves a status-false result.
                    jsonResult["status"] = true;
                    jsonResult["response"] = data;
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Asks the terminal to read an identity card. It uses an empty reference, tags only the
        /// IDs, and waits for the result the same way as GetLastTxn.
        /// </summary>
        public static string GetCitizenIdentityCard(bool is_test = false)
        {
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;
                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)) {
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    return jsonResult.ToString();
                }

                // The test flag is the only recorded parameter.
                JObject _serviceParams = new JObject(
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction("");
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    } 
                    dBTransaction.OpenSerialPort();
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // getCitizenIdentityCard signals the event for this method to collect the
                    // reply.
                    dBTransaction.getCitizenIdentityCard(terminalId, merchantId ,autoResetEvent);

                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Citizen Identity Card Time OUT", EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }
        
       /// <summary>
       /// Asks the terminal to read a card over NFC. The requested card type is sent as the D876
       /// tag and also passed to readCardByNFC.
       /// </summary>
       public static string ReadCardByNFC(string nfc_card_type, bool is_test = false)
        {
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;
                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)) {
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    return jsonResult.ToString();
                }

                JObject _serviceParams = new JObject(
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction("");
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    } 
                    dBTransaction.OpenSerialPort();
                    // nfc_card_type goes first in the tag list, ahead of the terminal and merchant
                    // IDs.
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("D876", nfc_card_type), 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // The card type is passed both in the tag list and as an argument to
                    // readCardByNFC.
                    dBTransaction.readCardByNFC(nfc_card_type, terminalId, merchantId ,autoResetEvent);

                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("NFC Time OUT", EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Reads a bonus card of the given type, sent as the D878 tag, under reference refNo. The
        /// reference is used as the DBTransaction argument and is logged on timeout.
        /// </summary>
        public static string ReadBonusCard(string refNo, string bonus_card_type, bool is_test = false)
        {
            JObject jsonResult = new JObject();
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));
                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;
                if (string.IsNullOrEmpty(terminalId) || string.IsNullOrEmpty(merchantId)) {
                    jsonResult["status"] = false;
                    jsonResult["response"] = new DBTransactionException("E001").ToJson();
                    return jsonResult.ToString();
                }

                JObject _serviceParams = new JObject(
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    } 
                    dBTransaction.OpenSerialPort();
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo),
                        Tuple.Create("D878", bonus_card_type),
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    // The reference and card type reach readBonusCard in the same order as this
                    // method's parameters.
                    dBTransaction.readBonusCard(refNo, bonus_card_type, terminalId, merchantId ,autoResetEvent);

                    if (autoResetEvent.WaitOne(180000, true)) {
                        jsonResult = dBTransaction._jsonResponse;
                    } else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Bonus Card Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                    return jsonResult.ToString();
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Runs settlement under reference refNo. The four optional totals default to null and are
        /// passed through unchanged. This method neither builds a tag list nor calls CleanTag, and
        /// it does not check the IDs for emptiness before opening the port.
        /// </summary>
        public static string Settlement(string refNo,string saleCount = null, string saleAmount = null, string voidCount = null, string voidAmount = null, bool is_test = false)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));


                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                // Totals left at their null default are stored as JSON null values in
                // _service_params.
                JObject _serviceParams = new JObject(
                    new JProperty("refNo", refNo),
                    new JProperty("saleCount", saleCount),
                    new JProperty("saleAmount", saleAmount),
                    new JProperty("voidCount", voidCount),
                    new JProperty("voidAmount", voidAmount),
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    }  
                    dBTransaction.OpenSerialPort();

                    // All five settlement arguments go straight to settlementTransaction, followed
                    // by the IDs and the event.
                    dBTransaction.settlementTransaction(refNo, saleCount, saleAmount, voidCount, voidAmount , terminalId, merchantId , autoResetEvent);
                    if (autoResetEvent.WaitOne(180000, true))
                    {
                        jsonResult = dBTransaction._jsonResponse;
                    }else  {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Settlement Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Asks for settlement details. It uses an empty reference and no tag list, and passes only
        /// the IDs and the event to settlementPrintTransaction.
        /// </summary>
        public static string SettlementDetail(bool is_test = false)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));

                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                JObject _serviceParams = new JObject(
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction("");
                dBTransaction._service_params = _serviceParams;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    }                    
                    dBTransaction.OpenSerialPort();
                    dBTransaction.settlementPrintTransaction(terminalId, merchantId , autoResetEvent);
                    // On timeout this method returns E017 without writing a log entry.
                    if (autoResetEvent.WaitOne(180000, true))
                    {
                        jsonResult = dBTransaction._jsonResponse;
                    }
                    else
                    {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }

            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Confirms a sale for one bill. The single bill amount and lottery value are sent as the
        /// DBE5 and DBE6 tags, beside the reference, trace number, ddtd, VAT flag and IDs.
        /// ebarimt_data is stored on the transaction as given, even when it is null.
        /// </summary>
        public static string SaleConfirm(string refNo,string traceNo, string ddtd,string isVatps, string lottery, string billAmount, JArray ebarimt_data = null, bool is_test = false)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();

            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {

                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));

                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                // These recorded parameters mirror the tag values, apart from the terminal and
                // merchant IDs, which come from the stored blob.
                JObject _serviceParams = new JObject(
                    new JProperty("refNo", refNo),
                    new JProperty("traceNo", traceNo),
                    new JProperty("ddtd", ddtd),
                    new JProperty("isVatps", isVatps),
                    new JProperty("lottery", lottery),
                    new JProperty("billAmount", billAmount),
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                dBTransaction._ebarimt_data = ebarimt_data;
                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else {
                        dBTransaction.setApiUrl();
                    }   
                    dBTransaction.OpenSerialPort();

                    // Eight tags are built for one bill: the reference, trace, ddtd, the two IDs,
                    // the VAT flag, the bill amount and the lottery value.
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo),
                        Tuple.Create("DB0B", traceNo),
                        Tuple.Create("DBE7", ddtd), 
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId),
                        Tuple.Create("DBE1", isVatps),
                        Tuple.Create("DBE5", billAmount),
                        Tuple.Create("DBE6", lottery)
                    };
                    DBUtils.CleanTag(tagList);

                    // The argument order differs from the tag list order. billAmount comes before
                    // lottery here, after the VAT flag.
                    dBTransaction.saleConfirmTransaction(refNo, traceNo, ddtd, terminalId, merchantId, isVatps, billAmount, lottery, autoResetEvent);
                    if (autoResetEvent.WaitOne(180000, true))
                    {
                        jsonResult = dBTransaction._jsonResponse;
                    }else {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Sale_confirm OUT db_ref_no : "+ refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Confirms a sale that covers several bills. Each vatps_data entry adds its own DBE5/DBE6
        /// pair to the tag list and is also passed whole to saleConfirmTransaction. Apart from that
        /// it behaves like the single-bill overload.
        /// </summary>
        public static string SaleConfirm(string refNo, string traceNo, string isVatps, List<JsonVatpsData> vatps_data, JArray ebarimt_data = null, bool is_test = false)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();

            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                return jsonResult.ToString();
            }
            else
            {
                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));

                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;

                JObject _serviceParams = new JObject(
                    new JProperty("refNo", refNo),
                    new JProperty("traceNo", traceNo),
                    new JProperty("isVatps", isVatps),
                    new JProperty("is_test", is_test)
                );

                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                // Stored as given. A null ebarimt_data stays null on the transaction.
                dBTransaction._ebarimt_data = ebarimt_data;

                try
                {
                    if (is_test){
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                        dBTransaction._is_test = true;
                    } else  {
                        dBTransaction.setApiUrl();
                    }   
                    dBTransaction.OpenSerialPort();
                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo),
                        Tuple.Create("DB0B", traceNo),
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId),
                        Tuple.Create("DBE1", isVatps)
                    };
                    // This gives one DBE5 and one DBE6 tag per entry, so tag names repeat. For
                    // example, two entries give 5 fixed tags plus 4 tags, 9 in all. vatps_data
                    // must not be null, because a foreach over null throws a
                    // NullReferenceException that the DBTransactionException catch does not
                    // handle. The finally block still closes the port in that case.
                    foreach(var vatpsData in vatps_data){
                        tagList.Add(Tuple.Create("DBE5",vatpsData.vatps_bill_amount));
                        tagList.Add(Tuple.Create("DBE6", vatpsData.vatps_lottery));
                    } 
                    DBUtils.CleanTag(tagList);

                    // This overload of saleConfirmTransaction takes the whole list in place of
                    // single amount and lottery strings.
                    dBTransaction.saleConfirmTransaction(refNo, traceNo, terminalId, merchantId, isVatps, vatps_data, autoResetEvent);
                    if (autoResetEvent.WaitOne(180000, true))
                    {
                        jsonResult = dBTransaction._jsonResponse;
                    }else  {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Sale Confirm Time OUT db_ref_no : "+ refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Records a cash sale together with its optional VAT and loyalty data. The endpoint is
        /// chosen from the stored mode instead of an is_test argument, and no empty-ID check is
        /// made.
        /// </summary>
        public static string CashSale(string refNo, List<JsonVatpsDataStructure> vatps_data, JObject loyalty_data = null){

            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            JObject jsonResult = new JObject();
            if (DBUtils.CanInitialize())
            {
                jsonResult["status"] = false;
                jsonResult["response"] = new DBTransactionException("E001").ToJson();
                DBUtils.WriteLog("Cash Sale Init Required ", EventLogEntryType.Error);

                return jsonResult.ToString();
            }
            else
            {

                string encryptedData = DBUtils.ReadRegistry("DBSettings", "data");
                string _StrPublicKey = DBUtils.GetPublicKey(false);
                JsonRet dbSettings = JsonConvert.DeserializeObject<JsonRet>(DBUtils.Decrypt(encryptedData, _StrPublicKey));


                string terminalId = dbSettings.terminal_ID;
                string merchantId = dbSettings.merchant_ID;
                JArray _ebarimtArray = new JArray();
                // A null list becomes an empty JArray, so _ebarimt_data is never null for a cash
                // sale.
                if (vatps_data != null) {
                    // Each JsonVatpsDataStructure is serialized by Newtonsoft's default rules, so
                    // the array elements carry that type's public properties.
                    _ebarimtArray = JArray.FromObject(vatps_data.ToArray());
                }

                // loyalty_data is recorded here even when it is null, in which case it is stored
                // as a JSON null value.
                JObject _serviceParams = new JObject(
                new JProperty("refNo", refNo),
                new JProperty("loyalty_data", loyalty_data)
                );

                DBTransaction dBTransaction = new DBTransaction(refNo);
                dBTransaction._service_params = _serviceParams;
                dBTransaction._ebarimt_data = _ebarimtArray;
                try
                {
                    dBTransaction._apiUrl = "https://bankapi.talnotia.example/card_read/send";
                    // This is an ordinal, case-sensitive compare. Only the exact text "prod" picks
                    // the production endpoint, while "PROD", null or any other mode picks the test
                    // endpoint.
                    if ("prod"  == dbSettings.mode) {
                        dBTransaction._apiUrl = "https://bankapi.talnotia.example/card_read/send";
                    } else {
                        dBTransaction._apiUrl = "https://bankapi_test.talnotia.example/card_read/send";
                    }
                    dBTransaction.OpenSerialPort();

                    List<Tuple<string, string>> tagList = new List<Tuple<string, string>> 
                    { 
                        Tuple.Create("DB81", refNo),
                        Tuple.Create("DB29", terminalId), 
                        Tuple.Create("DB2A", merchantId)
                    };
                    DBUtils.CleanTag(tagList);
                    
                    // As in Sale, a null loyalty object leaves _loyalty_data at its default.
                    if(loyalty_data != null) {
                        dBTransaction._loyalty_data = loyalty_data;
                    }

                    // Only the reference and IDs are passed. The VAT and loyalty data reach the
                    // transaction through the fields set above.
                    dBTransaction.cashSaleTransaction(refNo, terminalId, merchantId , autoResetEvent);
                    if (autoResetEvent.WaitOne(180000, true)){
                        jsonResult = dBTransaction._jsonResponse;
                    } else  {
                        jsonResult["status"] = false;
                        jsonResult["response"] = new DBTransactionException("E017").ToJson();
                        DBUtils.WriteLog("Cash Sale Time OUT db_ref_no : " + refNo, EventLogEntryType.Error);
                    }
                }
                catch (DBTransactionException ex)
                {
                    JObject response = ex.ToJson();
                    DBUtils.WriteLog(ex.ToJson().ToString(), EventLogEntryType.Error);
                    jsonResult["status"] = false;
                    jsonResult["response"] = response;
                }
                finally
                {
                    dBTransaction.CloseSerialPort();
                }
            }
            return jsonResult.ToString();
        }

        /// <summary>
        /// Checks for a newer terminal application and installs it. It pings the terminal to read
        /// its app name and version, optionally gets an access token, and then asks DBUtils whether
        /// an update exists and downloads it. After that it unpacks the archive, switches the
        /// terminal to update mode and runs the install dialog, and finally reports completion to
        /// the server. Unlike the other methods, it returns a JObject.
        /// </summary>
        public static JObject PinPadUpdate(bool getAccessToken = true, string reader_id = "", string port_num = "")
        {
            // stx 1 is used for both terminal frames built in this method.
            int stx = 1;
            JObject serverResultPinPad = new JObject();
            // The port stored by Initialize or Configure is the default. A non-empty port_num
            // overrides it for this call only.
            string portNum = DBUtils.ReadRegistry("AppSettings", "PortNumber");
            if (!string.IsNullOrEmpty(port_num)){
                portNum = port_num;
            }
            byte[] _msgbodyPing = DBUtils.PreparePingAppData();
            byte[] _msgdataPing = DBUtils.prepareMsgData(_msgbodyPing, 0x70);
            byte[] _txndataPing = DBUtils.prepareTxnData(_msgbodyPing, _msgdataPing, stx);
                
            try {
                // This catch takes any exception, not just DBTransactionException, and reports it
                // as E003 with the original exception attached.
                serverResultPinPad = DBUtils.SendCmdToTerminal(_txndataPing, portNum);
            } catch (Exception ex){
                DBUtils.WriteLog("PinPad Update SendCmdToTerminal : " + ex.ToString(), EventLogEntryType.Error, errorCode: 3);
                DBTransactionException ecx = new DBTransactionException("E003", ex);
                serverResultPinPad = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ecx.ToJson())
                );
                return serverResultPinPad;
            }

            // The ping reply must contain "term_app_name" and "version". They are used for the
            // update check and again for the completion request.
            string pinPadName = (serverResultPinPad["term_app_name"]).ToString();
            string pinPadVersion = (serverResultPinPad["version"]).ToString();
            Console.WriteLine("*** term_app_name : " + pinPadName);
            Console.WriteLine("*** Version : " + pinPadVersion);

            string txnType = "8240";
            string accessToken = "";
            
            // When getAccessToken is false the token stays empty. The completion request then
            // identifies itself with a READERID header instead of a Bearer token.
            if (getAccessToken){
                try
                {
                    accessToken = DBUtils.getAccessToken();
                }
                catch (Exception ex)
                {
                    DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error, errorCode: 5);
                    serverResultPinPad = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", new DBTransactionException("E005", ex).ToJson())
                );
                return serverResultPinPad;
                }
            }

            // Stays false when CheckUpdatePinpad finds no update, which leads to the status-true
            // "no new version" result at the end.
            var downloadStatus = false;
            try
            {
                // The file is downloaded only after the version check returns true. An exception
                // from either call is reported as E020.
                if (DBUtils.CheckUpdatePinpad(accessToken, pinPadName, pinPadVersion, reader_id)) {
                    downloadStatus = DBUtils.DownloadUpdateFile(accessToken, pinPadName, reader_id);
                }
            }
            catch (Exception ex){
                DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error, errorCode: 20);
                DBTransactionException ecx = new DBTransactionException("E020", ex);
                serverResultPinPad = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ecx.ToJson())
                );
                return serverResultPinPad;
            }

            // Every branch below assigns a new result before returning, so the ping reply is not
            // returned by mistake.
            serverResultPinPad = null;

            // UnzipFile
            if (downloadStatus){
                // The old ping frames are zeroed before the variables are pointed at new arrays
                // for the update-mode command.
                Array.Clear(_msgbodyPing, 0, _msgbodyPing.Length);
                Array.Clear(_msgdataPing, 0, _msgdataPing.Length);
                Array.Clear(_txndataPing, 0, _txndataPing.Length); 

                // The archive and the extractor are looked up relative to the folder holding the
                // running assembly, not the process's current directory.
                string exePath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string tmpUpdatePath = System.IO.Path.Combine(exePath, "TMP_PP_UPDATE");
                if (!Directory.Exists(tmpUpdatePath)){
                    Directory.CreateDirectory(tmpUpdatePath);
                }
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                // Produces the command /C "7za.exe" x PP_Update.zip -aoa -oTMP_PP_UPDATE. This
                // extracts the archive into TMP_PP_UPDATE with paths kept, and -aoa overwrites
                // existing files without prompting. Both names are relative, so they resolve
                // against the working directory set below.
                string args = string.Format(@"/C ""{0}"" x {1} -aoa -o{2}", "7za.exe", "PP_Update.zip", "TMP_PP_UPDATE");
                process.StartInfo.Arguments = args;
                process.StartInfo.FileName = "cmd.exe";
                process.StartInfo.WorkingDirectory = exePath;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();

                // Blocks until cmd exits, so extraction has finished before the terminal is
                // switched into update mode.
                process.WaitForExit();


                // The update-mode body is built from the "app_version" environment variable and
                // framed with command byte 0x71.
                _msgbodyPing = DBUtils.PrepareUpdateModeAppData(Environment.GetEnvironmentVariable("app_version"));
                _msgdataPing = DBUtils.prepareMsgData(_msgbodyPing, 0x71);
                _txndataPing = DBUtils.prepareTxnData(_msgbodyPing, _msgdataPing, stx);
                

                try {
                    // A failure here is logged with error code 19. The response carries the
                    // exception text as a plain string rather than an error JSON object.
                    serverResultPinPad = DBUtils.SendCmdToTerminal(_txndataPing, portNum);
                } catch (Exception ex){
                    DBUtils.WriteLog("Update iin Send SendCmdToTerminal : " + ex.ToString(), EventLogEntryType.Error, errorCode: 19);
                    serverResultPinPad = new JObject(
                    new JProperty("status", false),
                    new JProperty("response", ex.ToString())
                );
                    return serverResultPinPad;
                }
                // The string compare with "000" decides the path. Any other code goes to the else
                // branch, which maps it to a message.
                if ((serverResultPinPad["response_code"]).ToString() == "000"){
                    // CallUpdateForm Start
                    JObject completeResult = new DBTransactionException("E019").ToJson();

                    /* Работаж байгаа терминалын програмын нэрийг олж авна. */
                    string terminalVersion = ((serverResultPinPad["version"]).ToString());
                    // The app name and version are read from this update-mode reply, not from the
                    // earlier ping, for the completion request.
                    string terminalAppName = ((serverResultPinPad["term_app_name"]).ToString());


                    // The modal dialog receives the port and the fixed txnType "8240". ShowDialog
                    // blocks until it closes, and its jsonResponse then replaces the E019
                    // placeholder.
                    DBInstallingForm mainForm = new DBInstallingForm(portNum, txnType);
                    mainForm.ShowDialog();
                    completeResult = mainForm.jsonResponse;

                    DBUtils.WriteLog("pinPadRes : " + completeResult, EventLogEntryType.Warning);
                    // The install counts as successful only when the dialog's result has no
                    // "Exception" key and is not empty. An empty result returns E019, and a result
                    // with an "Exception" key is returned whole as the response.
                    if (completeResult["Exception"] == null)
                    {
                        if (completeResult.HasValues)
                        {
                            serverResultPinPad = new JObject(
                                new JProperty("status", true),
                                new JProperty("response", "Програмын шинэчлэл амжилттай хийгдлээ.")
                            );
                        }
                        else
                        {
                            JObject ecx = new DBTransactionException("E019").ToJson();
                            serverResultPinPad = new JObject(
                                new JProperty("status", false),
                                new JProperty("response", ecx)
                            );
                            DBUtils.WriteLog("Pinpad Update Fail res : " + completeResult, EventLogEntryType.Error, errorCode: 19);

                            return serverResultPinPad;
                        }
                    }
                    else
                    {
                        serverResultPinPad = new JObject(
                        new JProperty("status", false),
                        new JProperty("response", completeResult)
                        );
                        DBUtils.WriteLog("Pinpad Update Fail res : " + completeResult, EventLogEntryType.Error, errorCode: 19);
                        return serverResultPinPad;
                    }
                    // CallUpdateForm End

                    var url = DBUtils.GetApiUrl("https://api.talnotia.example/terminal_application_get_complete");
                    // Sent as the "program_name" header of the completion request.
                    string prog_name = Environment.GetEnvironmentVariable("program_name");

                    // This setting is process-wide, so it affects every later
                    // ServicePointManager-based request in the process, not just this one.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(url);
                    webRequest.Method = "GET";
                    webRequest.ContentType = "application/json";
                    webRequest.Headers.Add("program_name", prog_name);
                    webRequest.Headers.Add("appname", terminalAppName);
                    // The version is parsed with NumberStyles.Number in the en-US culture and then
                    // written back as a plain integer. For example, "0012" becomes "12" and
                    // "1,234" becomes "1234". Text that is not numeric throws a FormatException
                    // here, outside any try block, so it reaches the caller.
                    terminalVersion = int.Parse(terminalVersion, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"))
                                       .ToString();
                    webRequest.Headers.Add("version", terminalVersion);

                    var terminalSn = DBUtils.ReadRegistry("AppSettings", "terminalSN");
                    var bridgeVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

                    // The working set is divided by 1048576 with integer division to give whole
                    // MiB. For example, 157286400 bytes is reported as "Usage 150".
                    var userAgent = string.Format("Talnotia Bridge/{0} ({1}; {2}; {3}; {4}; Usage {5})",
                        bridgeVersion,
                        Environment.OSVersion.ToString(),
                        Environment.OSVersion.Platform.ToString(),
                        terminalSn,
                        Environment.MachineName,
                        Environment.WorkingSet / 1048576
                    );

                    webRequest.UserAgent = userAgent;
                    // A token, when one was obtained, goes in a Bearer header. Otherwise the
                    // caller's reader_id is sent so that the server can identify the terminal.
                    if (!string.IsNullOrEmpty(accessToken)) {
                        webRequest.Headers.Add("Authorization", "Bearer "+accessToken);
                    } else {
                        webRequest.Headers.Add("READERID", reader_id);
                    }

                    // The replies are disposed without their bodies being read. Any failure is
                    // only logged, and the status-true result built above is returned unchanged.
                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                        using (HttpWebResponse responseLast = (HttpWebResponse)webRequest.GetResponse()) { }
                    }
                    catch (Exception ex)
                    {
                        DBUtils.WriteLog(ex.ToString(), EventLogEntryType.Error);
                    }
                } else {
                    // Uses the mapped text for the terminal's response_code, or the raw code when
                    // the lookup yields null. The "" prefix makes the result a string.
                    var responseMsg = "" + (DBConstants.ResponseCodeMap[(serverResultPinPad["response_code"]).ToString()] ?? serverResultPinPad["response_code"]);
                    serverResultPinPad = new JObject(
                        new JProperty("status", false),
                        new JProperty("response", responseMsg)
                    );

                }
                
            } else {
                // No update was downloaded, but the result is still status true. A different fixed
                // message is used when getAccessToken is false.
                var responseMsg = "Одоогоор програмын шинэ хувилбар гараагүй байна.";
                if (!getAccessToken){
                    responseMsg = "Шинэ хувилбар гараагүй эсвэл Терминаль олдоогүй";
                }
                serverResultPinPad = new JObject(
                    new JProperty("status", true),
                    new JProperty("response", responseMsg)
                );
            }
            
            return serverResultPinPad;
        }
    }
}
