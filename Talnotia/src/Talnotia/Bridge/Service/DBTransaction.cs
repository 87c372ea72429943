/*
 * Runs card-terminal commands over a serial port and relays the terminal's bank-bound messages to
 * an HTTP service. A public transaction method stores the caller's wait handle and a command byte,
 * fills _appData with encoded tags, and calls Execute. Execute passes a health check, appends
 * config tags, wraps _appData into _msgData and then into a frame in _txnData, writes the frame
 * and waits for an ACK. The reply comes in on the port's DataReceived event, where
 * DataReceivedHandler reassembles chunks into _recData, checks the LRC and decodes the tags with
 * ReceivedDataToJson. For 0x99 or 0x92 frames the handler calls the bank, sends its answer back to
 * the terminal and stays subscribed. When a frame carries the request's own command, or an error
 * occurs, the handler writes _jsonResponse and sets the wait handle, so a caller opens the port,
 * runs a transaction, waits, and then reads _jsonResponse.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net;

namespace Talnotia.Bridge.Service
{
    /// <summary>
    /// Holds the state of one terminal exchange: the outgoing buffers, the reassembly counters that
    /// carry over between DataReceived events, and the results that the handler leaves for the
    /// caller. _service_params, _loyalty_data, _ebarimt_data, _additional_data, _is_test and
    /// _bank_mb_code are read here but are not given values by this class, apart from their initial
    /// values and the clearing of the two data objects after they are sent.
    /// </summary>
    public class DBTransaction : IDisposable
    {
        /// <summary>
        /// The _id from the most recent successful bank reply. The final response returns it as
        /// "_id".
        /// </summary>
        public string _mongoID;
        /// <summary>
        /// Message text taken from a bank reply, either its response_msg field or the one picked
        /// out while building a relay frame. When it is set, it takes the place of the local
        /// ResponseCodeMap text for DB27 in ReceivedDataToJson.
        /// </summary>
        public string _responseMSG;
        /// <summary>
        /// Sent as DB81 in relay and error frames and written into every log line. It stays empty
        /// when the constructor gets no argument.
        /// </summary>
        private string _refNo = "";
        /// <summary>
        /// The endpoint that SendISOToTalnoTia posts to. It stays empty until setApiUrl finds
        /// stored settings.
        /// </summary>
        public string _apiUrl = "";
        /// <summary>
        /// The constructor sets the production health check address here, and Execute switches it
        /// to the test address when _is_test is true.
        /// </summary>
        public string _apiHealthCheckUrl = "";
        /// <summary>
        /// The encoded tags of the next message, one array per tag in the order they are added.
        /// Each prepare*AppData builder clears it first, while prepareConfigData only appends to
        /// it.
        /// </summary>
        private List<byte[]> _appData = new List<byte[]>();
        /// <summary>
        /// Holds the single array built by prepareMsgData, which is the payload plus the command
        /// byte.
        /// </summary>
        private List<byte[]> _msgData = new List<byte[]>();
        /// <summary>
        /// The complete frame that SendMsgToTerminal writes. Relay and error paths in
        /// DataReceivedHandler fill it directly.
        /// </summary>
        private List<byte[]> _txnData = new List<byte[]>();
        /// <summary>
        /// Chunks of the frame being received. ReceivedDataLRCCheck, ReceivedDataToJson and
        /// GetISOFromReceivedData flatten them into one array.
        /// </summary>
        private List<byte[]> _recData = new List<byte[]>();
        /// <summary>
        /// Collects the BLOCK tags from decoded replies, each parsed as a JSON object. Settlement
        /// print returns the collection as "transactions". It is added to during decoding and is
        /// not emptied by this class.
        /// </summary>
        public JArray _settlData = new JArray();
        /// <summary>
        /// Supplied anew by every public transaction method. DataReceivedHandler sets it after it
        /// stores a final result or an error in _jsonResponse.
        /// </summary>
        private AutoResetEvent _wait;
        /// <summary>
        /// An object of the form {status, response}. It is written on the event thread before _wait
        /// is set, so a caller reads it after the wait returns.
        /// </summary>
        public JObject _jsonResponse;
        /// <summary>
        /// When not null, SendISOToTalnoTia encrypts it as ebarimt_data_1 and then sets it to null,
        /// so it goes with one bank call only.
        /// </summary>
        public JArray _ebarimt_data;
        /// <summary>
        /// When not null, sale and cash sale requests add a D835 tag, and a D835 tag in the reply
        /// copies this object back as lp_data.
        /// </summary>
        public JObject _loyalty_data;
        /// <summary>
        /// When not null, SendECRDataToTalnoTia encrypts it as additional_data on the next 0x92
        /// relay and then clears it.
        /// </summary>
        public JObject _additional_data;
        /// <summary>
        /// Taken out of a successful 0x99 bank reply. The final response adds it as lp_res_data.
        /// </summary>
        public JObject _lp_res_data;
        /// <summary>
        /// Execute reads its "amount" field for the sale limits, and the log lines for status-byte
        /// failures include it.
        /// </summary>
        public JObject _service_params;
        /// <summary>
        /// Created by OpenSerialPort. Every send, read and handler step uses this one port.
        /// </summary>
        private SerialPort _serialPort;
        /// <summary>
        /// The command byte of the request in progress. A reply frame with this byte at index 5
        /// ends the transaction.
        /// </summary>
        private byte _command;
        /// <summary>
        /// The command byte of the most recently decoded reply. It is passed to GetTLVFromResponse
        /// and chooses the command of the error reply when decoding fails.
        /// </summary>
        private byte _last_command;
        /// <summary>
        /// True while a frame is partly assembled across several DataReceived events. False means
        /// the next chunk starts a new frame.
        /// </summary>
        private bool _dataReceiving = false;
        public bool _is_test = false;
        /// <summary>
        /// The BCD length taken from bytes 1–2 of the current frame. The expected frame size is
        /// derived from it.
        /// </summary>
        private int _wordCount;
        /// <summary>
        /// _bytesToReadCount is the expected size of the whole frame, and _bytesReadedCount is the
        /// number of bytes already kept in _recData.
        /// </summary>
        private int _bytesToReadCount;
        private int _bytesReadedCount;
        /// <summary>
        /// Copied into the final response as bank_mb_code.
        /// </summary>
        public string _bank_mb_code = "";


        /// <summary>
        /// Stores the reference number and selects the production health check endpoint. _apiUrl is
        /// not set here, so setApiUrl has to run before a 0x99 relay has an endpoint to post to.
        /// </summary>
        public DBTransaction(string refNo = "")
        {
            this._refNo = refNo;
            _apiHealthCheckUrl = "https://api.paygate.example/hc";
        }

        /// <summary>
        /// This chooses the card_read endpoint from the mode in the stored settings. When there are
        /// no settings, _apiUrl keeps its previous value.
        /// </summary>
        public void setApiUrl()
        {
            string encodedData = DBUtils.ReadRegistry("DBSettings", "data");
            if (!string.IsNullOrEmpty(encodedData))
            {
                // The settings are stored encrypted. They are decrypted with
                // DBUtils.GetPublicKey() and parsed as JsonRet, which is the same sequence used
                // wherever settings are read in this class.
                string decodedData = DBUtils.Decrypt(encodedData, DBUtils.GetPublicKey());
                JsonDataStructure.JsonRet ret = JsonConvert.DeserializeObject<JsonDataStructure.JsonRet>(decodedData);
                // Any mode other than exactly "prod", including a missing one, selects the test
                // endpoint.
                if ("prod" == ret.mode)
                {
                    _apiUrl = "https://api.paygate.example/card_read/send";
                }
                else
                {
                    _apiUrl = "https://api_test.paygate.example/card_read/send";
                }
            }
        }

        /// <summary>
        /// Passes this instance to DBUtils. The two relay senders catch a failure here and return
        /// null, while in Execute the exception reaches the caller.
        /// </summary>
        public string getAccessToken()
        {
            return DBUtils.getAccessToken(this);
        }


        /// <summary>
        /// This opens the port at 115200 8N1 with no handshake. The registry port is used when none
        /// is given, and a missing port raises E002. Bytes already waiting are discarded so that
        /// they are not taken as the first reply. All failures are reported as E003.
        /// </summary>
        public void OpenSerialPort(string portNum = "")
        {
            try
            {
                // An explicit port argument takes precedence over the stored PortNumber setting.
                if (string.IsNullOrEmpty(portNum))
                {
                    portNum = DBUtils.ReadRegistry("AppSettings", "PortNumber");
                }

                if (string.IsNullOrEmpty(portNum))
                {
                    // This fallback text is used when the E002 lookup fails. The empty catch stops
                    // a missing map entry from replacing the E002 report with a lookup error.
                    string errorMSG = "Алдаа";
                    try
                    {
                        errorMSG = "" + DBConstants.DBErrorCodeMap["E002"];
                    }
                    catch
                    {
                    }

                    DBUtils.WriteLog("_refNo : " + _refNo + "\n" + errorMSG, EventLogEntryType.Error, category: 2);
                    throw new DBExceptions.DBTransactionException("E002");
                }

                this._serialPort = new SerialPort(portNum, 115200, Parity.None, 8, StopBits.One);
                this._serialPort.Handshake = Handshake.None;
                // The 30 s timeout governs blocking reads such as ReadByte. SendMsgToTerminal
                // lowers it to 3 s only while it waits for the status byte.
                this._serialPort.ReadTimeout = 30000;

                // A freshly constructed SerialPort is not open, so this branch opens it, and the
                // 500 ms pause gives the device time before the first read.
                if (!this._serialPort.IsOpen)
                {
                    this._serialPort.Open();
                    Thread.Sleep(500);
                }
                // The handler is detached here and attached again only after the terminal ACKs a
                // request.
                this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                int bytesToRead = _serialPort.BytesToRead;

                byte[] byteArray = new byte[bytesToRead];
                _serialPort.Read(byteArray, 0, bytesToRead);
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 3);
                throw new DBExceptions.DBTransactionException("E003");
            }
        }

        /// <summary>
        /// The pauses around close give the terminal and driver time to settle between commands.
        /// </summary>
        public void CloseSerialPort()
        {
            // This pause runs even when there is no port to close.
            Thread.Sleep(500);
            try
            {
                // There is nothing to close when OpenSerialPort was never called or failed before
                // it created the port.
                if (this._serialPort == null)
                {
                    return;
                }

                // Detaching first means that a late DataReceived event cannot run the handler
                // against a closed port. Removing a handler that was never attached has no effect.
                this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                if (this._serialPort.IsOpen)
                {
                    this._serialPort.Close();
                    Thread.Sleep(500);
                }
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 3);
                throw new DBExceptions.DBTransactionException("E003");
            }
        }

        /// <summary>
        /// This builds the reply frame for a 0x99 relay. The bank's ISO data goes into DB99 as BCD,
        /// and each other reply field is mapped from its tag name to its code through
        /// TALNOTIA_TAG_INFOS. Names with no tag are logged and skipped. lp_res_data is skipped
        /// without logging.
        /// </summary>
        private void prepareISOAppData(string isoData, string terminal_id, string merchant_id, string ret = null)
        {
            // Cleared so that the relay frame carries none of the tags from the original request.
            _appData.Clear();

            // When the bank returned no data, DB99 is left out and the frame carries only the IDs,
            // the reference number and any reply fields.
            if (!string.IsNullOrEmpty(isoData))
            {
                byte[] DB99 = DBUtils.tagToTLV("DB99", isoData, true);
                _appData.Add(DB99);
            }

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            _appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            _appData.Add(DB2A);

            byte[] DB81 = DBUtils.tagToTLV("DB81", _refNo, false);
            _appData.Add(DB81);

            // Two lookups built from TALNOTIA_TAG_INFOS. One maps tag names to tag codes, and the
            // other records whether each name is BCD-encoded.
            Dictionary<string, string> keys = new Dictionary<string, string>();
            Dictionary<string, bool> isBCD = new Dictionary<string, bool>();
            foreach (var item in DBConstants.TALNOTIA_TAG_INFOS)
            {
                // Dictionary.Add throws when two tag infos share a name. prepareConfigData guards
                // against this; this method does not.
                keys.Add(item.Value.name, item.Key);

                bool isTrueBCD = false;
                if (item.Value.attribute == "BCD")
                {
                    isTrueBCD = true;
                }
                isBCD.Add(item.Value.name, isTrueBCD);
            }

            // ret is null when the bank call failed entirely. The frame then holds only DB99 (if
            // there is one) and the three ID tags.
            if (ret != null)
            {
                foreach (KeyValuePair<string, JToken> keyValue in JObject.Parse(ret))
                {
                    String key = keyValue.Key;
                    JToken value = keyValue.Value;

                    // DB98 is skipped because its value has already been sent as DB99 above.
                    if (key == "DB98") { continue; }

                    // response_msg is not a tag. It is kept for the DB27 message in
                    // ReceivedDataToJson instead of being encoded.
                    if (key == "response_msg")
                    {
                        _responseMSG = "" + value;
                        continue;
                    }

                    try
                    {
                        // For a name with no tag, keys[key] throws KeyNotFoundException, and the
                        // catch below turns that into a log entry so that the other fields are
                        // still encoded.
                        byte[] subTag = DBUtils.tagToTLV(keys[key], "" + value, isBCD[key]);
                        _appData.Add(subTag);
                    }
                    catch (Exception e)
                    {
                        if (key != "lp_res_data")
                        {
                            DBUtils.WriteLog("Key dictionary dotor baihgui Key : " + key + ". Exception: " + e.ToString(), EventLogEntryType.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same layout as prepareISOAppData, with ecrData as the BCD DB99 payload, then
        /// the IDs, DB81 and the mapped reply fields.
        /// </summary>
        private void prepareECRAppData(string ecrData, string terminal_id, string merchant_id, string ret = null)
        {
            _appData.Clear();

            if (!string.IsNullOrEmpty(ecrData))
            {
                byte[] DB99 = DBUtils.tagToTLV("DB99", ecrData, true);
                _appData.Add(DB99);
            }

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            _appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            _appData.Add(DB2A);

            byte[] DB81 = DBUtils.tagToTLV("DB81", _refNo, false);
            _appData.Add(DB81);

            // The name-to-code and name-to-BCD lookups are rebuilt from the tag table on each
            // call, just as in the ISO builder.
            Dictionary<string, string> keys = new Dictionary<string, string>();
            Dictionary<string, bool> isBCD = new Dictionary<string, bool>();
            foreach (var item in DBConstants.TALNOTIA_TAG_INFOS)
            {
                keys.Add(item.Value.name, item.Key);

                bool isTrueBCD = false;
                if (item.Value.attribute == "BCD")
                {
                    isTrueBCD = true;
                }
                isBCD.Add(item.Value.name, isTrueBCD);
            }

            if (ret != null)
            {
                foreach (KeyValuePair<string, JToken> keyValue in JObject.Parse(ret))
                {
                    String key = keyValue.Key;
                    JToken value = keyValue.Value;

                    if (key == "DB98") { continue; }

                    if (key == "response_msg")
                    {
                        _responseMSG = "" + value;
                        continue;
                    }

                    try
                    {
                        byte[] subTag = DBUtils.tagToTLV(keys[key], "" + value, isBCD[key]);
                        _appData.Add(subTag);
                    }
                    catch (Exception e)
                    {
                        if (key != "lp_res_data")
                        {
                            DBUtils.WriteLog("Key dictionary dotor baihgui Key : " + key + ". Exception: " + e.ToString(), EventLogEntryType.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An echo request carries the reference number first, then the terminal and merchant IDs,
        /// all as non-BCD tags.
        /// </summary>
        private void prepareEchoAppData(string refNo, string terminal_id, string merchant_id)
        {
            _appData.Clear();

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            _appData.Add(DB81);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            _appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            _appData.Add(DB2A);
        }

        /// <summary>
        /// Same three tags in the same order as the echo request. Only the command byte set by
        /// workingKeyTransaction is different.
        /// </summary>
        private void prepareWorkingKeyAppData(string refNo, string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);
        }


        /// <summary>
        /// The D835 "yes" tag is added only when loyalty data is present. A D835 tag in the reply
        /// later brings that data back as lp_data.
        /// </summary>
        private void prepareSaleAppData(string amount, string refNo, string vatps_bill_type, string terminal_id, string merchant_id)
        {
            // The amount goes out as BCD in DB04, and the reference, bill type and IDs as plain
            // tags. prepareConfigData later appends config tags after these.
            this._appData.Clear();

            byte[] DB04 = DBUtils.tagToTLV("DB04", amount, true);
            this._appData.Add(DB04);

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DBE2 = DBUtils.tagToTLV("DBE2", vatps_bill_type, false);
            this._appData.Add(DBE2);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            if (this._loyalty_data != null)
            {
                byte[] D835 = DBUtils.tagToTLV("D835", "yes", false);
                this._appData.Add(D835);
            }
        }

        /// <summary>
        /// A trace number of odd length is left-padded with a '0' so that it fills whole bytes. For
        /// example, "123" becomes "0123".
        /// </summary>
        private void prepareVoidAppData(string traceNum, string refNo, string terminal_id, string merchant_id,
                                        string password)
        {
            this._appData.Clear();

            if (traceNum.Length % 2 != 0)
            {
                traceNum = "0" + traceNum;
            }
            byte[] DB0B = DBUtils.tagToTLV("DB0B", traceNum, false);
            this._appData.Add(DB0B);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            // The password tag DB88 is added only when a non-empty password is given. Otherwise
            // the void request carries four tags.
            if (!string.IsNullOrEmpty(password))
            {
                byte[] DB88 = DBUtils.tagToTLV("DB88", password, false);
                this._appData.Add(DB88);
            }
        }

        /// <summary>
        /// Refund order: IDs, reference, the BCD amount in DB04, then the retrieval reference
        /// number passed through unchanged in DB25.
        /// </summary>
        private void prepareRefundAppData(string refNo, string amount, string rrn, string terminal_id,
                                        string merchant_id)
        {
            this._appData.Clear();

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DB04 = DBUtils.tagToTLV("DB04", amount, true);
            this._appData.Add(DB04);

            byte[] DB25 = DBUtils.tagToTLV("DB25", rrn, false);
            this._appData.Add(DB25);
        }

        /// <summary>
        /// Same tags as the refund request without DB25, so no original transaction is referenced.
        /// </summary>
        private void prepareCashBackAppData(string refNo, string amount, string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DB04 = DBUtils.tagToTLV("DB04", amount, true);
            this._appData.Add(DB04);
        }

        /// <summary>
        /// Only the two IDs are sent. getCitizenIdentityCard reuses this builder with a different
        /// command byte.
        /// </summary>
        private void prepareLastTxnAppData(string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);
        }

        /// <summary>
        /// The requested NFC card type goes first as D876, followed by the IDs.
        /// </summary>
        private void prepareReadNFCTxnAppData(string nfc_card_type, string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] D876 = DBUtils.tagToTLV("D876", nfc_card_type, false);
            this._appData.Add(D876);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);
        }

        /// <summary>
        /// The reference, the bonus card type in D878, then the IDs.
        /// </summary>
        private void prepareReadBonusCardAppData(string ref_no, string bonus_card_type, string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB81 = DBUtils.tagToTLV("DB81", ref_no, false);
            this._appData.Add(DB81);

            byte[] D878 = DBUtils.tagToTLV("D878", bonus_card_type, false);
            this._appData.Add(D878);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);
        }

        /// <summary>
        /// DB85 is a 16-byte block: sale count (2 bytes), sale amount (6), void count (2), void
        /// amount (6). Each count takes bytes 3..4 of its BCD form, and each amount takes bytes
        /// 0..5. Empty inputs count as "0". Parsing uses en-US, so "1,000.50" is accepted.
        /// </summary>
        private void prepareSettlementAppData(string saleCount, string saleAmount, string voidCount, string voidAmount, string refNo, string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            // Blank inputs become "0" so that Decimal.Parse gets a number. Text that is not
            // numeric still throws FormatException here.
            if (string.IsNullOrEmpty(saleCount)) { saleCount = "0"; }
            if (string.IsNullOrEmpty(saleAmount)) { saleAmount = "0"; }
            if (string.IsNullOrEmpty(voidCount)) { voidCount = "0"; }
            if (string.IsNullOrEmpty(voidAmount)) { voidAmount = "0"; }

            // The 16-byte block is filled at fixed offsets 0, 2, 8 and 10, as described above.
            // Bytes that are not copied stay zero.
            byte[] data = new byte[16];

            // Counts and amounts share decimalToBCD. A count uses 2 bytes from offset 3 and an
            // amount uses 6 bytes from offset 0, so its output must be at least 6 bytes long or
            // Array.Copy throws.
            Array.Copy(DBUtils.decimalToBCD(Decimal.Parse(saleCount, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"))), 3, data, 0, 2);
            Array.Copy(DBUtils.decimalToBCD(Decimal.Parse(saleAmount, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"))), 0, data, 2, 6);
            Array.Copy(DBUtils.decimalToBCD(Decimal.Parse(voidCount, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"))), 3, data, 8, 2);
            Array.Copy(DBUtils.decimalToBCD(Decimal.Parse(voidAmount, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"))), 0, data, 10, 6);

            // The block goes out as its hex text through the two-argument tagToTLV overload. This
            // is the only tag in this file encoded without an explicit BCD flag.
            byte[] DB85 = DBUtils.tagToTLV("DB85", DBUtils.byteToString(data));
            this._appData.Add(DB85);

            // In the settlement request the merchant ID comes before the terminal ID, the reverse
            // of most other builders.
            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);
        }

        /// <summary>
        /// A settlement print request sends only the IDs, merchant ID first. The reply brings back
        /// BLOCK tags that are gathered into _settlData.
        /// </summary>
        private void prepareSettlementPrintAppData(string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);
        }

        /// <summary>
        /// Single-bill form. The tag order is DB81, DB0B, DBE7, DB29, DB2A, DBE1, DBE5 and DBE6.
        /// The isVatps argument of saleConfirmTransaction arrives here as ebarimtRegister and is
        /// sent as DBE1.
        /// </summary>
        private void prepareSaleConfirmAppData(string refNo, string traceNo, string ddtd, string terminal_id, string merchant_id, string ebarimtRegister, string billAmount, string lottery)
        {
            this._appData.Clear();

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DB0B = DBUtils.tagToTLV("DB0B", traceNo, false);
            this._appData.Add(DB0B);

            byte[] DBE7 = DBUtils.tagToTLV("DBE7", ddtd, false);
            this._appData.Add(DBE7);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            // Only the bill amount, DBE5, is BCD. The register, lottery and DDTD values are plain
            // tags.
            byte[] DBE1 = DBUtils.tagToTLV("DBE1", ebarimtRegister, false);
            this._appData.Add(DBE1);

            byte[] DBE5 = DBUtils.tagToTLV("DBE5", billAmount, true);
            this._appData.Add(DBE5);

            byte[] DBE6 = DBUtils.tagToTLV("DBE6", lottery, false);
            this._appData.Add(DBE6);
        }

        /// <summary>
        /// Each VAT bill adds one DBE5/DBE6/DBE7 group in list order. A null list throws.
        /// </summary>
        private void prepareSaleConfirmAppData(string refNo, string traceNo, string terminal_id, string merchant_id, string ebarimtRegister, List<JsonDataStructure.JsonVatpsData> vatps_data)
        {
            // In the multi-bill form, DBE1 comes after the IDs and is followed by the per-bill
            // groups. For example, two bills give DBE5, DBE6, DBE7, DBE5, DBE6, DBE7.
            this._appData.Clear();

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DB0B = DBUtils.tagToTLV("DB0B", traceNo, false);
            this._appData.Add(DB0B);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            byte[] DBE1 = DBUtils.tagToTLV("DBE1", ebarimtRegister, false);
            this._appData.Add(DBE1);
            foreach (JsonDataStructure.JsonVatpsData item in vatps_data)
            {
                byte[] DBE5 = DBUtils.tagToTLV("DBE5", item.vatps_bill_amount, true);
                this._appData.Add(DBE5);

                byte[] DBE6 = DBUtils.tagToTLV("DBE6", item.vatps_lottery, false);
                this._appData.Add(DBE6);

                byte[] DBE7 = DBUtils.tagToTLV("DBE7", item.ddtd, false);
                this._appData.Add(DBE7);
            }
        }

        /// <summary>
        /// A two-tag request with only the terminal and merchant IDs.
        /// </summary>
        private void prepareTestAppData(string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);
        }

        /// <summary>
        /// The tags from pos_config are appended to the existing _appData, not in place of it. Keys
        /// are matched to tag names in lower case, and all of them are encoded as non-BCD.
        /// </summary>
        private void prepareConfigData()
        {
            Dictionary<string, string> keys = new Dictionary<string, string>();

            // pos_config is filled by Execute from the health check's info object just before this
            // runs.
            string configData = Environment.GetEnvironmentVariable("pos_config");
            if (!string.IsNullOrEmpty(configData))
            {
                foreach (var item in DBConstants.TALNOTIA_TAG_INFOS)
                {
                    try
                    {
                        // If two tag infos share a name, the failed Add is ignored, so the first
                        // code seen for that name stays.
                        keys.Add(item.Value.name, item.Key);
                    }
                    catch (Exception) { }
                }

                foreach (KeyValuePair<string, JToken> keyValue in JObject.Parse(configData))
                {
                    String key = keyValue.Key;
                    JToken value = keyValue.Value;

                    // Only the JSON key is lower-cased, and the dictionary compares names exactly,
                    // so a tag name stored with capitals does not match any key.
                    if (keys.ContainsKey(keyValue.Key.ToLower()))
                    {
                        // Each value is sent as its text form, so a nested object or array is sent
                        // as its JSON text.
                        byte[] subTag = DBUtils.tagToTLV(keys[keyValue.Key.ToLower()], "" + value, false);
                        this._appData.Add(subTag);
                    }
                }
            }
        }

        /// <summary>
        /// Sends the reference and the IDs, plus D835 when loyalty data is present, just as a card
        /// sale does. No amount tag is sent.
        /// </summary>
        private void prepareCashSaleAppData(string refNo, string terminal_id, string merchant_id)
        {
            this._appData.Clear();

            byte[] DB81 = DBUtils.tagToTLV("DB81", refNo, false);
            this._appData.Add(DB81);

            byte[] DB29 = DBUtils.tagToTLV("DB29", terminal_id, false);
            this._appData.Add(DB29);

            byte[] DB2A = DBUtils.tagToTLV("DB2A", merchant_id, false);
            this._appData.Add(DB2A);

            if (this._loyalty_data != null)
            {
                byte[] D835 = DBUtils.tagToTLV("D835", "yes", false);
                this._appData.Add(D835);
            }
        }

        /// <summary>
        /// Any non-zero argument forces command 0x99, whatever its value. Zero uses the current
        /// _command.
        /// </summary>
        private void prepareMsgData(byte command = 0)
        {
            // When called with no argument, as Execute does, the request's own command is used.
            // The 0x99 relay passes 0x99.
            this._msgData.Clear();
            byte cmd = 0;
            if (command == 0)
            {
                cmd = this._command;
            }
            else
            {
                cmd = 0x99;
            }

            // The tag arrays are joined in their list order into one payload.
            byte[] rData = this._appData.SelectMany(a => a).ToArray();

            // The DBUtils builder receives the joined payload together with the chosen command
            // byte.
            byte[] tData = DBUtils.prepareMsgData(rData, cmd);
            this._msgData.Add(tData);
        }

        /// <summary>
        /// The frame is built with STX value 1. The error replies built in DataReceivedHandler pass
        /// 3 instead.
        /// </summary>
        private void prepareTxnData()
        {
            // Cleared first so that only this frame is written, because relay paths also fill
            // _txnData.
            this._txnData.Clear();

            byte[] rData = this._msgData.SelectMany(a => a).ToArray();
            int STX = 1;

            // The DBUtils frame builder receives both the raw tag bytes and the message that was
            // built from them.
            byte[] tData = DBUtils.prepareTxnData(this._appData.SelectMany(a => a).ToArray(), rData, STX);
            this._txnData.Add(tData);
        }


        /// <summary>
        /// The frame check that decides ACK or NAK. It requires at least 5 bytes, an STX (0x01) at
        /// index 0 and 0x01 again at index 4. The LRC is the XOR of every byte from index 1 up to
        /// the second-to-last byte, and it must equal the final byte. For example, for a frame
        /// whose bytes 1..n-2 XOR to 0x3C, the last byte must be 0x3C.
        /// </summary>
        public Boolean ReceivedDataLRCCheck()
        {
            byte[] rData = this._recData.SelectMany(a => a).ToArray();

            if (rData.Length < 5)
            {
                return false;
            }
            if (rData[0] != 0x01 || rData[4] != 0x01)
            {
                return false;
            }

            // The XOR covers bytes 2..length-2 here, seeded with byte 1, so the trailing LRC byte
            // itself is excluded.
            int tempLength = rData.Length - 2 - 1;

            // For example, for a 29-byte frame tempLength is 26, so bytes 2..27 are XORed onto
            // byte 1 and the result is compared with byte 28.
            byte[] receivedDataForLRC = new byte[tempLength];
            Array.Copy(rData, 2, receivedDataForLRC, 0, tempLength);
            byte LRC;
            LRC = rData[1];

            foreach (byte data in receivedDataForLRC)
            {
                LRC = (byte)(LRC ^ data);
            }

            if (rData[rData.Length - 1] == LRC)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This decodes the payload into JSON. The payload starts at index 6 and is word count - 3
        /// bytes long, so header, command and trailer bytes are excluded. For example, a count of
        /// 25 gives 22 bytes of tags. Repeated tag names get suffixes _1, _2 and so on. BLOCK tags
        /// go to _settlData, not into the returned object.
        /// </summary>
        private JObject ReceivedDataToJson()
        {
            byte[] rData = this._recData.SelectMany(a => a).ToArray();
            int index = 6;

            // A word count below 3 gives a negative length, which the guard below rejects before
            // any copy.
            var tLength = this._wordCount - 3;
            if (tLength < 0 || rData.Length < index + tLength)
            {
                throw new DBExceptions.DBTransactionException("E018");
            }
            byte[] temporaryData = new byte[tLength];
            int i = 0;
            byte responseCommand = rData[5];
            Array.Copy(rData, index, temporaryData, 0, tLength);

            JObject jsonResponse = new JObject();
            String name = "";

            // The names of tags with the BLOCK attribute are collected from the tag table on every
            // call. A matching tag goes into _settlData instead of into the JSON.
            List<String> blockTagList = new List<String>();
            foreach (KeyValuePair<string, DBConstants.TagInfo> kvp in DBConstants.TALNOTIA_TAG_INFOS)
            {
                DBConstants.TagInfo tagInfo = DBConstants.TALNOTIA_TAG_INFOS[kvp.Key];
                if (tagInfo.attribute == "BLOCK")
                {
                    blockTagList.Add(tagInfo.name);
                }
            }

            // This is set before the 0x92 early return so that an error reply after decoding can
            // pair against it.
            this._last_command = responseCommand;
            // A 0x92 frame is not parsed into tags. Its whole raw frame is hex-encoded as ecr_data
            // for the bank.
            if (responseCommand == 0x92)
            {
                jsonResponse["ecr_data"] = DBUtils.byteToString(rData);
                return jsonResponse;
            }

            while (i < temporaryData.Length)
            {
                // The decoder returns the tag's code, name, value and the index just past it, and
                // also gets both command bytes. A null result means the payload cannot be read as
                // tags.
                DBConstants.TLV pair = DBUtils.GetTLVFromResponse(temporaryData, i, this._command, this._last_command);
                if (pair == null)
                {
                    throw new DBExceptions.DBTransactionException("E018");
                }
                i = pair.index;
                name = pair.name;
                // For example, the first DB29 keeps its name, and later ones become name_1 and
                // then name_2.
                int j = 1;
                // A suffix is added so that a repeated tag does not overwrite the earlier value.
                while (jsonResponse.Property(name) != null)
                {
                    name = pair.name + "_" + j;
                    j++;
                }

                // A BLOCK value must be valid JSON text, otherwise JObject.Parse throws and the
                // whole decode fails.
                if (blockTagList.Contains(pair.name))
                {
                    _settlData.Add(JObject.Parse(pair.value));
                }
                else
                {
                    if (pair.code == "undefined_tag") { continue; }
                    jsonResponse[name] = pair.value;
                }

                // DB27 is the response code. A message returned by the bank takes priority over
                // the local code map.
                if (pair.code == "DB27")
                {
                    string responseMSG = "Алдаа!!!. (" + pair.value + ")";
                    // When the map gives null, the generic text stays, with the code in brackets.
                    // For example, code "05" ends the message with "(05)".
                    if (DBConstants.ResponseCodeMap[pair.value] != null)
                    {
                        if (string.IsNullOrEmpty(_responseMSG))
                        {
                            responseMSG = "" + DBConstants.ResponseCodeMap[pair.value];
                        }
                        else
                        {
                            responseMSG = _responseMSG;
                        }
                    }
                    jsonResponse["response_msg"] = responseMSG;
                }
                // The loyalty data sent by the caller is echoed as lp_data, which can be null if
                // the terminal sends D835 without any having been set.
                if (pair.code == "D835")
                {
                    jsonResponse["lp_data"] = _loyalty_data;
                }
                // The terminal ID and serial number are written to the registry only when no value
                // is stored there yet. The first values seen stay in place.
                if (pair.code == "DB29" && string.IsNullOrEmpty(DBUtils.ReadRegistry("AppSettings", "terminalID")))
                {
                    DBUtils.SetRegistry("AppSettings", "terminalID", pair.value);
                }
                if (pair.code == "DBA6" && string.IsNullOrEmpty(DBUtils.ReadRegistry("AppSettings", "terminalSN")))
                {
                    DBUtils.SetRegistry("AppSettings", "terminalSN", pair.value);
                }

                // The ebarimt text starts as a generic message and is replaced when the map has
                // text for the code. A lookup that throws is logged and the generic text is kept.
                if (pair.code == "DBEB")
                {
                    string ebarimt_rsp_msg = "Баримт бүртгэхэд алдаа гарлаа !!!.";
                    if (DBConstants.EbarimtResponseCodeMap[pair.value] != null)
                    {
                        try
                        {
                            ebarimt_rsp_msg = "" + DBConstants.EbarimtResponseCodeMap[pair.value];
                        }
                        catch
                        {
                            DBUtils.WriteLog("Ebarimt Response Code map дотор байхгүй response code орж ирсэн", EventLogEntryType.Warning);
                        }
                    }
                    jsonResponse["ebarimt_rsp_msg"] = ebarimt_rsp_msg;
                }

                // The loop ends as soon as the decoder's index reaches the payload end, even if
                // the while condition would also end it.
                if (pair.index >= temporaryData.Length)
                {
                    break;
                }
            }

            return jsonResponse;
        }


        /// <summary>
        /// This writes the prepared frame and waits for a one-byte status. It returns null on ACK
        /// (0x06), after which the DataReceived handler is attached for the reply. Otherwise it
        /// returns an exception instead of throwing, so callers on the event thread can report it
        /// themselves.
        /// </summary>
        private DBExceptions.DBTransactionException SendMsgToTerminal()
        {
            // Zero means that no status byte was read. Only 0x06 counts as success below.
            byte isSuccess = 0;
            byte[] rData = this._txnData.SelectMany(a => a).ToArray();

            try
            {
                // Any stale bytes are drained first so that they are not read as the status byte.
                int bytesTo = _serialPort.BytesToRead;

                byte[] byteArray = new byte[bytesTo];
                _serialPort.Read(byteArray, 0, bytesTo);

                // The whole prepared frame is written in one call. A write failure is returned as
                // E031 instead of being thrown.
                this._serialPort.Write(rData, 0, rData.Length);
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 3);
                return (new DBExceptions.DBTransactionException("E031"));
            }

            try
            {
                // If the status byte has already arrived it is taken from this read. Otherwise the
                // else branch blocks on ReadByte for up to 3 s.
                var bytesToRead = this._serialPort.BytesToRead;
                byte[] bytes = new byte[bytesToRead];
                // The status wait uses a 3 s timeout. The 30 s default is restored on every path
                // so that later reads are not shortened.
                this._serialPort.ReadTimeout = 3000;
                this._serialPort.Read(bytes, 0, bytesToRead);
                this._serialPort.ReadTimeout = 30000;

                if (bytesToRead >= 1)
                {
                    // Only the first byte is the status. Any further bytes in this chunk are
                    // discarded.
                    isSuccess = bytes[0];
                }
                else
                {
                    this._serialPort.ReadTimeout = 3000;
                    // A timeout raises an exception here, which the catch reports as E030.
                    isSuccess = (byte)this._serialPort.ReadByte();
                    this._serialPort.ReadTimeout = 30000;
                }
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n service_params : " + _service_params + "\n" + e.ToString(), EventLogEntryType.Error);

                this._serialPort.ReadTimeout = 30000;
                return (new DBExceptions.DBTransactionException("E030"));
            }
            finally
            {
                this._serialPort.ReadTimeout = 30000;
            }

            // Every byte other than 0x06, including the NAK 0x15, results in E006.
            if (isSuccess == 0x06)
            {
                // The handler subscribes only after an ACK, once even when a relay sends from
                // inside it. Each exit path in DataReceivedHandler unsubscribes again.
                this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                this._serialPort.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
                // Resetting this means that the first chunk of the reply is treated as the start
                // of a new frame.
                this._dataReceiving = false;
                return null;
            }
            else
            {
                DBUtils.WriteLog("SendMsgToTerminal STATUS_BYTE is NACK service_params : " + _service_params + "\n" , EventLogEntryType.Error, category: 6);
                return (new DBExceptions.DBTransactionException("E006"));
            }
        }

        /// <summary>
        /// This is a blocking reader: it skips bytes until STX and reads the word count at byte 3.
        /// It stops once count + 3 bytes follow the STX, ACKs or NAKs on the LRC, and throws E010
        /// when the LRC fails.
        /// </summary>
        private void GetResponseFromTerminal()
        {
            // Local state for one frame. receivedLength counts the bytes kept from the first STX
            // onward.
            int receivedLength = 0;
            int receivedData = 0;
            List<Byte> receivedByte = new List<Byte>();
            bool isReceived = false;

            while (true)
            {
                try
                {
                    // Each byte can block for up to the port's ReadTimeout, 30 s by default. A
                    // timeout ends the read as E030.
                    receivedData = this._serialPort.ReadByte();
                }
                catch (Exception e)
                {
                    DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 3);
                    throw new DBExceptions.DBTransactionException("E030");
                }

                // A ReadByte result of -1 means end of stream. The partial frame is discarded and
                // no ACK or NAK is sent.
                if (receivedData == -1)
                {
                    receivedByte.Clear();
                    return;
                }
                else if (isReceived == false)
                {
                    // Bytes that arrive before the first 0x01 are dropped, so leftover data does
                    // not shift the header.
                    if (receivedData == 0x01)
                    {
                        isReceived = true;
                        receivedByte.Add((byte)receivedData);
                        receivedLength++;
                    }
                }
                else
                {
                    receivedByte.Add((byte)receivedData);
                    receivedLength++;
                }

                // Byte 3 completes the header, so the length is fixed from then on.
                if (receivedLength == 3)
                {
                    // 2 byte : word count
                    this._wordCount = DBUtils.IntFromBCD(new byte[] { receivedByte[1], receivedByte[2] });
                }
                else if (receivedLength > 3 && receivedLength > this._wordCount + 1 + 1 + 1)
                {
                    // 1 byte : STX
                    // 2 byte : word count
                    // (word count) byte : raw data
                    // 1 byte : ETX
                    // 1 byte : lrc
                    break;
                }
            }

            // The loop ends once the frame is complete. For example, with a word count of 25 it
            // stops when byte 29 is added, because 29 > 25 + 3. The frame then replaces any
            // earlier data in _recData.
            this._recData.Clear();
            this._recData.Add(receivedByte.ToArray());

            Console.WriteLine("RECEIVED DATA : " + DBUtils.byteToString(receivedByte.ToArray()));
            Console.WriteLine("RECEIVED DATA LENGTH : " + receivedByte.ToArray().Length);

            // The terminal gets an ACK only when the LRC matches. On a NAK this method throws E010
            // after the write.
            if (this.ReceivedDataLRCCheck())
            {
                try
                {
                    this._serialPort.Write(new byte[] { 0x06 }, 0, 1);
                }
                catch (Exception e)
                {
                    DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 3);
                    throw new DBExceptions.DBTransactionException("E031");
                }
            }
            else
            {
                try
                {
                    this._serialPort.Write(new byte[] { 0x15 }, 0, 1);
                }
                catch (Exception e)
                {
                    DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 3);
                    throw new DBExceptions.DBTransactionException("E031");
                }
                
                DBUtils.WriteLog("_refNo : " + _refNo + "\nLRC Fail", EventLogEntryType.Error, category: 10);
                throw new DBExceptions.DBTransactionException("E010");
            }

            receivedLength = 0;
            receivedByte.Clear();

        }
        /// <summary>
        /// This appends one chunk toward _bytesToReadCount and returns true once the frame is
        /// complete. When a chunk overruns the frame, only the bytes still needed are kept and the
        /// surplus is dropped. For example, with 29 expected, 20 already read and a 12-byte chunk,
        /// 9 bytes are kept.
        /// </summary>
        private bool GetIsReceived(byte[] receivedData, int byteLength)
        {
            bool isSuccess = false;
            int realReceivedBytes = _bytesReadedCount + byteLength;
            // There are three cases: the chunk overruns the frame, falls short of it, or ends
            // exactly on it.
            if (_bytesToReadCount < realReceivedBytes)
            {
                // Only the bytes up to the frame end are copied. The surplus is dropped.
                int remainingCount = _bytesToReadCount - _bytesReadedCount;
                byte[] tempData = new byte[remainingCount];
                Array.Copy(receivedData, 0, tempData, 0, remainingCount);
                _recData.Add(tempData);

                _dataReceiving = false;
                _bytesReadedCount = _bytesToReadCount;
                isSuccess = true;
            }
            else if (_bytesToReadCount > realReceivedBytes)
            {
                _bytesReadedCount += byteLength;
                // The whole chunk is kept and the frame stays open for more data.
                _recData.Add(receivedData);
            }
            else
            {
                // An exact fit keeps the whole chunk and marks the frame complete.
                _recData.Add(receivedData);

                _dataReceiving = false;
                _bytesReadedCount = _bytesToReadCount;
                isSuccess = true;
            }
            return isSuccess;
        }

        /// <summary>
        /// This runs on the serial port's event thread, not on the caller's thread. It reassembles
        /// a frame from chunks of any size. Once the frame is complete, it ACKs or NAKs, then
        /// routes on the command byte at index 5: it relays 0x99 and 0x92 to the bank, ignores 0x96
        /// and 0x98, and finishes the call when the byte matches _command. It signals _wait on
        /// every terminal outcome.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort spL = (SerialPort)sender;

            int receivedLength = 0;
            try
            {
                // BytesToRead throws InvalidOperationException when the port is closed. The
                // exception is logged and treated as zero bytes.
                receivedLength = spL.BytesToRead;
            }
            catch (System.InvalidOperationException ex)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + ex.ToString(), EventLogEntryType.Error);
            }

            // With nothing buffered, the handler returns without touching any state. A RaiseEvent
            // call with no pending data ends here.
            if (receivedLength == 0)
            {
                return;
            }

            byte[] receivedData = new byte[receivedLength];

            // The whole buffered amount is read at once. The branches below decide whether it
            // starts, extends or completes a frame.
            spL.Read(receivedData, 0, receivedData.Length);
            Console.WriteLine("line : " + DBUtils.byteToString(receivedData));

            bool isSuccess = false;

            if (!this._dataReceiving)
            {
                // Chunks left from an earlier, unfinished frame are dropped before the new frame
                // starts.
                this._recData.Clear();
                this._dataReceiving = true;

                // The word count sits in bytes 1-2, so this chunk can size the frame by itself.
                // The expected total is word count + 4 (STX, two count bytes, LRC). For example, a
                // count of 0x00 0x25 BCD = 25 expects 29 bytes.
                if (receivedLength > 2)
                {
                    // For example, a chunk starting 01 00 25 gives a word count of 25 and 29
                    // expected bytes.
                    this._wordCount = DBUtils.IntFromBCD(new byte[] { receivedData[1], receivedData[2] });
                    this._bytesToReadCount = this._wordCount + 4;
                    isSuccess = GetIsReceived(receivedData, receivedLength);
                }
                else
                {
                    // With only one or two bytes the count is unknown, so the chunk is buffered
                    // and counted until more arrive.
                    _bytesReadedCount += receivedLength;
                    this._recData.Add(receivedData);
                }
            }
            else if (_bytesReadedCount < 3)
            {
                // Once the running total reaches 3 or more, the count bytes are available. Below
                // that, this chunk is only buffered and the count is still unknown.
                var temp = receivedLength + _bytesReadedCount;
                // Example: a first chunk of 1 byte and then a 30-byte chunk give temp = 31, so the
                // count bytes at positions 1–2 come from the second chunk.
                if (temp > 2)
                {
                    // Earlier chunks are joined in front of this one so that bytes 1–2 can be read
                    // across the chunk boundary.
                    var convertedRecData = this._recData.SelectMany(a => a).ToArray();
                    byte[] lowLevelData = new byte[temp];
                    Array.Copy(convertedRecData, 0, lowLevelData, 0, convertedRecData.Length);
                    Array.Copy(receivedData, 0, lowLevelData, convertedRecData.Length, receivedLength);

                    this._wordCount = DBUtils.IntFromBCD(new byte[] { lowLevelData[1], lowLevelData[2] });
                    this._bytesToReadCount = this._wordCount + 4;
                    // _bytesReadedCount already covers the buffered bytes, so only this new chunk
                    // is passed on to be appended.
                    isSuccess = GetIsReceived(receivedData, receivedLength);
                }
                else
                {
                    _bytesReadedCount += receivedLength;
                    this._recData.Add(receivedData);
                }
            }
            else
            {
                // Once the size is known, later chunks are only appended until the frame is
                // complete.
                isSuccess = GetIsReceived(receivedData, receivedLength);
            }


            // RECEIVED DATA ready to prepare data OR DataReceived again from terminal

            // The counters are reset before the LRC result is acted on, so the next frame starts
            // from zero even if this one is NAKed.
            if (isSuccess)
            {
                this._dataReceiving = false;
                // The LRC is checked while _recData still holds the complete frame, before any
                // reply changes the buffers.
                var lrcResult = this.ReceivedDataLRCCheck();
                this._bytesToReadCount = 0;
                this._bytesReadedCount = 0;

                if (lrcResult)
                {
                    try
                    {
                        // An ACK write that fails ends the call with E031, stored in _jsonResponse
                        // before the wait handle is set.
                        this._serialPort.Write(new byte[] { 0x06 }, 0, 1);
                    }
                    catch (Exception ex)
                    {
                        DBUtils.WriteLog("_refNo : " + _refNo + "\n" + ex.ToString(), EventLogEntryType.Error, category: 3);
                        this._jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", (new DBExceptions.DBTransactionException("E031")).ToJson())
                        );

                        // The response is stored before Set so that the waiting caller sees it,
                        // and the handler is then detached so that no further frames are
                        // processed.
                        this._wait.Set();
                        this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                        return;
                    }
                }
                else
                {
                    try
                    {
                        // A NAK is written before the failure is reported, and a failed NAK write
                        // reports E031 instead of E010.
                        this._serialPort.Write(new byte[] { 0x15 }, 0, 1);
                    }
                    catch (Exception ex)
                    {
                        DBUtils.WriteLog("_refNo : " + _refNo + "\n" + ex.ToString(), EventLogEntryType.Error, category: 3);
                        this._jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", (new DBExceptions.DBTransactionException("E031")).ToJson())
                        );

                        this._wait.Set();
                        this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                        return;
                    }

                    // After a successful NAK, the transaction ends with E010.
                    DBUtils.WriteLog("_refNo : " + _refNo + "\nLRC Fail DataReceivedHandler", EventLogEntryType.Error, category: 10);
                    this._jsonResponse = new JObject(
                        new JProperty("status", false),
                        new JProperty("response", (new DBExceptions.DBTransactionException("E010")).ToJson())
                    );

                    this._wait.Set();
                    this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                    return;
                }

                // If the frame will not decode into tags, a reply carrying DB27 "D05" is sent
                // back. Its command is the paired opposite of the last one received (0x91<->0x92,
                // 0x98<->0x99).
                JObject recvJson;
                // A decoding failure, such as E018 or a JSON error from a BLOCK tag, is answered
                // with a D05 error frame instead of ending the call.
                try
                {
                    recvJson = this.ReceivedDataToJson();
                }
                catch (Exception)
                {
                    List<byte[]> tmpData = new List<byte[]>();
                    byte[] DB81 = DBUtils.tagToTLV("DB81", _refNo, false);
                    tmpData.Add(DB81);
                    byte[] DB27 = DBUtils.tagToTLV("DB27", "D05", false);
                    tmpData.Add(DB27);
                    // Commands outside the four pairs are used unchanged as the reply command.
                    byte tmpCmd = this._last_command;
                    if (this._last_command == 0x92)
                    {
                        tmpCmd = 0x91;
                    }
                    else if (this._last_command == 0x91)
                    {
                        tmpCmd = 0x92;
                    }
                    else if (this._last_command == 0x99)
                    {
                        tmpCmd = 0x98;
                    }
                    else if (this._last_command == 0x98)
                    {
                        tmpCmd = 0x99;
                    }

                    byte[] tmpMsgData = DBUtils.prepareMsgData(tmpData.SelectMany(a => a).ToArray(), tmpCmd);
                    byte[] tmpTxnData = DBUtils.prepareTxnData(tmpData.SelectMany(a => a).ToArray(), tmpMsgData, 3);

                    this._txnData.Clear();
                    this._txnData.Add(tmpTxnData);
                    // On ACK the handler stays subscribed for the terminal's next frame. Only a
                    // failed send ends the call with an error.
                    DBExceptions.DBTransactionException sendResult = this.SendMsgToTerminal();
                    if (sendResult != null)
                    {
                        this._jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", sendResult.ToJson())
                        );

                        this._wait.Set();
                        this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                    }
                    // After a successful error reply the handler returns without setting _wait, so
                    // the caller keeps waiting.
                    return;
                }

                // The raw frame is read again so that its command byte at index 5 can choose the
                // branch.
                var recvData = this._recData.SelectMany(a => a).ToArray();

                // A 0x99 frame is an ISO request that the terminal wants relayed. The bank's reply
                // goes back to the terminal as another 0x99 message, and the call then keeps
                // waiting for the final response.
                if (recvData[5] == 0x99)
                {
                    // The decoded tags of the frame are encrypted and posted to the bank. A null
                    // result means that the token or the HTTP call failed.
                    JObject response = this.SendISOToTalnoTia(recvJson);
                    String isoData = "";
                    JsonDataStructure.JsonISOResponse retData = null;
                    string ret = null;
                    // A null response leaves isoData empty and ret null, so the terminal still
                    // gets a 0x99 frame, but with only the IDs and DB81.
                    if (response != null)
                    {
                        if (("" + response["status_code"]).ToLower() == "ok")
                        {
                            retData = JsonConvert.DeserializeObject<JsonDataStructure.JsonISOResponse>("" + response);
                            // ret below is taken from the raw response, not from retData, so
                            // lp_res_data still appears in it. prepareISOAppData skips that key
                            // without logging.
                            if (retData.ret.lp_res_data != null)
                            {
                                this._lp_res_data = retData.ret.lp_res_data;
                                retData.ret.lp_res_data = null;
                            }
                            if (!string.IsNullOrEmpty(retData.ret._id))
                            {
                                this._mongoID = retData.ret._id;
                            }

                            if (!string.IsNullOrEmpty(retData.ret.response_msg))
                            {
                                _responseMSG = retData.ret.response_msg;
                            }
                            // The DB98 field in the bank reply becomes the DB99 payload sent to
                            // the terminal. prepareISOAppData skips DB98 itself when it copies the
                            // other reply fields.
                            isoData = retData.ret.DB98;
                        }
                        else
                        {
                            // On a non-OK status the error body is logged, but any DB98 that is
                            // present is still relayed to the terminal.
                            DBUtils.WriteLog("_refNo : " + _refNo + "\n" + response["msg"]["body"], EventLogEntryType.Error, category: 5);

                            try
                            {
                                // A missing ret object throws here and is logged, and isoData
                                // stays empty. A missing DB98 field gives an empty string instead.
                                isoData = "" + response["ret"]["DB98"];
                            }
                            catch (Exception ex)
                            {
                                DBUtils.WriteLog("_refNo : " + _refNo + "\nDB98 baihgui : " + ex.ToString(), EventLogEntryType.Error);
                            }
                        }

                        // The whole ret object is passed on as JSON text, and prepareISOAppData
                        // maps its fields to tags.
                        ret = "" + response["ret"];
                    }
                    else
                    {
                        DBUtils.WriteLog("db_ref_no : " + _refNo + " send iso iin hariu Null accessToken awch chadsangui", EventLogEntryType.Error);
                    }

                    // The terminal and merchant IDs are taken from the stored settings here, not
                    // from the caller's arguments.
                    string encodedData = DBUtils.ReadRegistry("DBSettings", "data");
                    string decodedData = DBUtils.Decrypt(encodedData, DBUtils.GetPublicKey());
                    JsonDataStructure.JsonRet dbSettings = JsonConvert.DeserializeObject<JsonDataStructure.JsonRet>(decodedData);

                    string terminalID = dbSettings.terminal_ID;
                    string merchantID = dbSettings.merchant_ID;
                    // The stored settings must decode here. Missing settings make Decrypt or the
                    // deserializer fail on the event thread.
                    prepareISOAppData(isoData, terminalID, merchantID, ret);

                    // The relay goes out as command 0x99, whatever the request's own command is.
                    prepareMsgData(0x99);
                    prepareTxnData();
                    // On ACK, _wait is not set and the handler stays attached, so the transaction
                    // continues until the terminal sends its final frame.
                    DBExceptions.DBTransactionException tmpResult = this.SendMsgToTerminal();
                    if (tmpResult != null)
                    {
                        DBUtils.WriteLog("result is False : EO10 db_ref_no : " + _refNo, EventLogEntryType.Error);
                        this._jsonResponse = new JObject(
                            new JProperty("status", false),
                            new JProperty("response", tmpResult.ToJson())
                        );

                        this._wait.Set();
                        this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                        return;
                    }
                }
                else if (recvData[5] == 0x92)
                {
                    // ecr_data holds the hex of the whole raw 0x92 frame from ReceivedDataToJson.
                    // Only that field is encrypted and sent.
                    JObject response = this.SendECRDataToTalnoTia(recvJson);

                    String ecrData = "";
                    JsonDataStructure.JsonECRResponse retData = null;
                    string ret = null;

                    if (response != null)
                    {
                        if (("" + response["status_code"]).ToLower() == "ok")
                        {
                            retData = JsonConvert.DeserializeObject<JsonDataStructure.JsonECRResponse>("" + response);
                            if (!string.IsNullOrEmpty(retData.ret._id))
                            {
                                this._mongoID = retData.ret._id;
                            }

                            if (!string.IsNullOrEmpty(retData.ret.response_msg))
                            {
                                _responseMSG = retData.ret.response_msg;
                            }
                            // The bank's ecr_data is the index prefix followed by ciphertext, in
                            // the same layout that SendECRDataToTalnoTia builds.
                            ecrData = retData.ret.ecr_data;
                        }
                        else
                        {
                            DBUtils.WriteLog("_refNo : " + _refNo + "\n" + response["msg"]["body"], EventLogEntryType.Error, category: 5);
                            try
                            {
                                ecrData = "" + response["ret"]["ecr_data"];
                            }
                            catch (Exception ex)
                            {
                                DBUtils.WriteLog("_refNo : " + _refNo + "\nDB98 baihgui : " + ex.ToString(), EventLogEntryType.Error);
                            }
                        }

                        ret = "" + response["ret"];
                    }
                    else
                    {
                        DBUtils.WriteLog("db_ref_no : " + _refNo + " send data iin hariu Null accessToken awch chadsangui", EventLogEntryType.Error);
                    }

                    // An empty ecr_data, whether from a null response, a failed lookup or a
                    // missing field, leads to the D04 error frame below.
                    if (!string.IsNullOrEmpty(ecrData))
                    {
                        string encodedData = DBUtils.ReadRegistry("DBSettings", "data");
                        string decodedData = DBUtils.Decrypt(encodedData, DBUtils.GetPublicKey());
                        JsonDataStructure.JsonRet dbSettings = JsonConvert.DeserializeObject<JsonDataStructure.JsonRet>(decodedData);

                        // The first 32 characters of network_encryption_key form the base key.
                        byte[] baseKey = DBUtils.stringToByteArray(dbSettings.network_encryption_key.ToString().Substring(0, 32));

                        // The first three 2-character groups of ecrData carry the key indexes.
                        // Decryption starts at character 6.
                        string randIndex1 = int.Parse(DBUtils.byteToString(DBUtils.HexToByteArray(ecrData.Substring(0, 2))), System.Globalization.NumberStyles.HexNumber).ToString();
                        string randIndex2 = int.Parse(DBUtils.byteToString(DBUtils.HexToByteArray(ecrData.Substring(2, 2))), System.Globalization.NumberStyles.HexNumber).ToString();
                        string randIndex3 = int.Parse(DBUtils.byteToString(DBUtils.HexToByteArray(ecrData.Substring(4, 2))), System.Globalization.NumberStyles.HexNumber).ToString();
                        // The indexes are joined with commas, the same format that
                        // GetRandomIndexes gives the sending side.
                        string indexes = randIndex1 + "," + randIndex2 + "," + randIndex3;

                        byte[] publicKey = DBUtils.GetPublicKey(false, indexes);

                        // The key is the base key XORed byte by byte with the key material
                        // selected by those indexes. SendECRDataToTalnoTia builds the same key, so
                        // both directions use one key.
                        byte[] aesKey = new byte[baseKey.Length];
                        for (int i = 0; i < baseKey.Length; i++)
                        {
                            aesKey[i] = (byte)(baseKey[i] ^ publicKey[i]);
                        }

                        String byteData = DBUtils.Decrypt(ecrData.Substring(6, ecrData.Length - 6), aesKey, true);
                        // The bank pads the frame's hex text with null characters.
                        byteData = byteData.Replace("\0", string.Empty);

                        // The decrypted bytes are written as they are, without prepareMsgData or
                        // prepareTxnData, so the bank supplies the complete frame.
                        this._txnData.Clear();
                        this._txnData.Add(DBUtils.HexToByteArray(byteData));

                        // On ACK the handler keeps waiting for the terminal's next frame. A failed
                        // send ends the transaction with that error.
                        DBExceptions.DBTransactionException tmpResult = this.SendMsgToTerminal();
                        if (tmpResult != null)
                        {
                            DBUtils.WriteLog("result is False : EO10 db_ref_no : " + _refNo, EventLogEntryType.Error);
                            this._jsonResponse = new JObject(
                                new JProperty("status", false),
                                new JProperty("response", tmpResult.ToJson())
                            );

                            this._wait.Set();
                            this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                            return;
                        }
                    }
                    else
                    {
                        // When the bank returned no ecr_data, a DB27 "D04" reply with command 0x92
                        // is sent to the terminal instead.
                        List<byte[]> tmpData = new List<byte[]>();
                        byte[] DB81 = DBUtils.tagToTLV("DB81", _refNo, false);
                        tmpData.Add(DB81);
                        byte[] DB27 = DBUtils.tagToTLV("DB27", "D04", false);
                        tmpData.Add(DB27);

                        byte[] tmpMsgData = DBUtils.prepareMsgData(tmpData.SelectMany(a => a).ToArray(), 0x92);
                        byte[] tmpTxnData = DBUtils.prepareTxnData(tmpData.SelectMany(a => a).ToArray(), tmpMsgData, 3);

                        this._txnData.Clear();
                        this._txnData.Add(tmpTxnData);
                        // The result of this send is not turned into a response. On ACK the
                        // handler waits for the terminal's answer to the D04 frame.
                        this.SendMsgToTerminal();
                        return;
                    }
                }
                else if (recvData[5] == 0x96 || recvData[5] == 0x99 || recvData[5] == 0x98)
                {

                }
                else if (recvData[5] == this._command)
                {
                    // Only a frame carrying the request's own command ends the transaction
                    // successfully, with the bank code and _id added.
                    recvJson["bank_mb_code"] = this._bank_mb_code;
                    recvJson["_id"] = this._mongoID;

                    // lp_res_data appears only when an earlier 0x99 relay in this transaction
                    // returned it.
                    if (this._lp_res_data != null)
                    {
                        recvJson["lp_res_data"] = this._lp_res_data;
                    }
                    // 0x11 is settlement print. The BLOCK tags gathered during decoding are
                    // returned as "transactions".
                    if (_command == 0x11)
                    {
                        // _settlData is added as collected, together with the BLOCK tags already
                        // decoded from this frame.
                        recvJson.Add("transactions", _settlData);
                        this._jsonResponse = new JObject(
                        new JProperty("status", true),
                        new JProperty("response", recvJson)
                    );
                    }
                    else
                    {
                        this._jsonResponse = new JObject(
                            new JProperty("status", true),
                            new JProperty("response", recvJson)
                        );
                    }

                    // Set is called only after _jsonResponse is complete, and the handler detaches
                    // so that later frames are ignored.
                    this._wait.Set();
                    this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                    return;
                }
                else
                {
                    // A command byte that does not match the request and has no branch above ends
                    // the call as E010.
                    DBUtils.WriteLog("Command zursun : EO10 db_ref_no : " + _refNo + " Command : " + DBUtils.byteToString(recvData[5]), EventLogEntryType.Error);

                    this._jsonResponse = new JObject(
                        new JProperty("status", false),
                        new JProperty("response", (new DBExceptions.DBTransactionException("E010")).ToJson())
                    );

                    this._wait.Set();
                    this._serialPort.DataReceived -= new SerialDataReceivedEventHandler(DataReceivedHandler);
                    return;
                }
            }

            return;
        }

        /// <summary>
        /// Runs the reply handler on the data already waiting at the port.
        /// </summary>
        public void RaiseEvent()
        {
            // The event args are null, which the handler allows because it never reads them. It
            // then acts on whatever bytes the port holds.
            this.DataReceivedHandler(this._serialPort, null);
        }

        /// <summary>
        /// This disposes the port and returns its argument unchanged, so a response string can be
        /// passed through.
        /// </summary>
        public string Dispose(string jsonRes)
        {
            // Only the port is released. The string passes through unchanged, so a caller can
            // return the response in the same expression.
            if(this._serialPort != null)
            {
                this._serialPort.Dispose();   
            }

            return jsonRes;
        }

        /// <summary>
        /// This copies the ISO payload of a 0x99 frame. Its length is the single BCD byte at index
        /// 8, and the data starts at index 9. Frames shorter than 6 bytes, or with any other
        /// command, throw E010.
        /// </summary>
        private byte[] GetISOFromReceivedData()
        {
            byte[] rawData = this._recData.SelectMany(a => a).ToArray();
            // This one-byte placeholder is replaced by the copy below.
            byte[] isoData = new byte[1];

            if (rawData.Length < 6)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\nrecData.Length < 6", EventLogEntryType.Error, category: 10);
                throw new DBExceptions.DBTransactionException("E010");
            }

            if (rawData[5] != 0x99)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + rawData, EventLogEntryType.Error, category: 10);
                throw new DBExceptions.DBTransactionException("E010");
            }

            // ISO data
            try
            {
                // For example, a length byte of 0x25 gives 25 bytes, copied from indexes 9..33.
                int isoLength = DBUtils.IntFromBCD(rawData[8]);
                isoData = new byte[isoLength];


                // A frame too short for the declared length makes Array.Copy throw, and the catch
                // below reports that as E010.
                Array.Copy(rawData, 9, isoData, 0, isoLength);
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 10);
                throw new DBExceptions.DBTransactionException("E010");
            }


            return isoData;
        }

        /// <summary>
        /// Success means that a fixed page downloaded, and any failure throws E005, so this method
        /// returns true or throws.
        /// </summary>
        private Boolean HandShakeWithDB()
        {
            var result = false;

            try
            {
                WebClient client = new WebClient();
                var response = client.DownloadString("http://www.connectivity.example");
                result = true;
                Console.WriteLine("response : " + response);
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 5);
                throw new DBExceptions.DBTransactionException("E005");
            }
            return result;
        }

        /// <summary>
        /// Every public transaction method follows this pattern: store the wait handle, set the
        /// command byte (0x80 here), fill _appData, and call Execute. The result later arrives in
        /// _jsonResponse.
        /// </summary>
        public string echoTransaction(String refNo, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x80;
            this.prepareEchoAppData(refNo, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// This encrypts the terminal's ISO JSON for the bank. It uses a key made from the stored
        /// network key XOR the key material for three random indexes. The first two hex digits of
        /// each index's little-endian bytes are prefixed to the ciphertext so that the receiver can
        /// rebuild the key. Pending ebarimt data is sent once, then cleared.
        /// </summary>
        private JObject SendISOToTalnoTia(JObject isoJson)
        {
            string accessToken = "";
            try
            {
                // If no token can be had, the method returns null before anything is encrypted,
                // and the relay then sends the terminal a frame without DB99.
                accessToken = this.getAccessToken();
            }
            catch
            {
                DBUtils.WriteLog("SendISOToTalnoTia db_ref_no : " + _refNo + " accessToken awch chadsangui", EventLogEntryType.Error);
                return null;
            }

            // Settings are read fresh on each call for the network key and the IDs sent in the
            // header.
            string encodedData = DBUtils.ReadRegistry("DBSettings", "data");
            string decodedData = DBUtils.Decrypt(encodedData, DBUtils.GetPublicKey());
            JsonDataStructure.JsonRet dbSettings = JsonConvert.DeserializeObject<JsonDataStructure.JsonRet>(decodedData);

            // The first 32 characters of network_encryption_key are converted to bytes, which form
            // the base key.
            byte[] aesKey = DBUtils.stringToByteArray(dbSettings.network_encryption_key.ToString().Substring(0, 32));

            JObject response = null;

            // Three comma-separated indexes are chosen for each call, so each call can have a
            // different key.
            string indexes = DBUtils.GetRandomIndexes();

            byte[] publicKey = DBUtils.GetPublicKey(false, indexes);
            // The XOR is done in place and runs over the base key length, so the key material for
            // the indexes must be at least as long.
            for (int i = 0; i < aesKey.Length; i++)
            {
                aesKey[i] = (byte)(aesKey[i] ^ publicKey[i]);
            }

            // The terminal's decoded tags are serialized as JSON text and encrypted with the mixed
            // key.
            string encryptedData = DBUtils.Encrypt((isoJson).ToString(), aesKey, true);

            string[] arr = indexes.Split(',');
            // BitConverter is little-endian here, so the first two hex characters are the low byte
            // of each Int16 index.
            byte[] randIndex1 = BitConverter.GetBytes(Int16.Parse(arr[0], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US")));
            byte[] randIndex2 = BitConverter.GetBytes(Int16.Parse(arr[1], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US")));
            byte[] randIndex3 = BitConverter.GetBytes(Int16.Parse(arr[2], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US")));

            // For example, index 300 is 0x012C, its little-endian bytes are 2C 01, and the prefix
            // becomes "2c".
            string left1 = (DBUtils.byteToString(randIndex1)).Substring(0, 2);
            string left2 = (DBUtils.byteToString(randIndex2)).Substring(0, 2);
            string left3 = (DBUtils.byteToString(randIndex3)).Substring(0, 2);

            // The three prefixes are lower-cased and placed in front of the ciphertext, two
            // characters each, so the receiver reads the first six characters as indexes.
            string concatData = left1.ToLower() + left2.ToLower() + left3.ToLower() + encryptedData;

            JObject hdr = new JObject(
                new JProperty("ref_no", this._refNo),
                new JProperty("terminal_ID", dbSettings.terminal_ID),
                new JProperty("merchant_ID", dbSettings.merchant_ID),
                new JProperty("iso_data_1", concatData)
            );

            // The ebarimt data uses the same key and index prefix as the ISO data.
            if (this._ebarimt_data != null)
            {
                string encryptedData_1 = DBUtils.Encrypt("" + (this._ebarimt_data).ToString(), aesKey, true);
                string concatData_1 = left1.ToLower() + left2.ToLower() + left3.ToLower() + encryptedData_1;
                hdr.Add("ebarimt_data_1", concatData_1);
                this._ebarimt_data = null;
            }
            JObject isoObject = new JObject(
                new JProperty("hdr", hdr)
            );


            try
            {
                // Any HTTP or parsing exception is logged and returned as null, and the relay
                // handles null as a failed bank call.
                response = DBUtils.GetTalnotiaHttpResponse(isoObject, this._apiUrl, accessToken);
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 5);
                return null;
            }
            return response;
        }

        /// <summary>
        /// This follows SendISOToTalnoTia with the ECR endpoint for the configured mode. Only the
        /// ecr_data field is encrypted. Pending additional_data is sent once, then cleared.
        /// </summary>
        private JObject SendECRDataToTalnoTia(JObject dataJson)
        {
            string accessToken = "";
            // When no settings are stored, this production endpoint stays in use.
            string apiUrl = "https://api.paygate.example/ecr";

            string encodedData = DBUtils.ReadRegistry("DBSettings", "data");
            if (!string.IsNullOrEmpty(encodedData))
            {
                string decodedData = DBUtils.Decrypt(encodedData, DBUtils.GetPublicKey());
                JsonDataStructure.JsonRet ret = JsonConvert.DeserializeObject<JsonDataStructure.JsonRet>(decodedData);
                if ("prod" == ret.mode)
                {
                    apiUrl = "https://api.paygate.example/ecr";
                }
                else
                {
                    apiUrl = "https://api_test.paygate.example/ecr";
                }
            }

            try
            {
                // The token is fetched after the endpoint is chosen. Its failure returns null,
                // which leads to the D04 reply.
                accessToken = this.getAccessToken();
            }
            catch
            {
                DBUtils.WriteLog("SendECRDataToTalnoTia db_ref_no : " + _refNo + " accessToken awch chadsangui", EventLogEntryType.Error);
                return null;
            }

            // The settings are read and decrypted again here without a check for empty data.
            string decodedData1 = DBUtils.Decrypt(DBUtils.ReadRegistry("DBSettings", "data"), DBUtils.GetPublicKey());
            JsonDataStructure.JsonRet dbSettings = JsonConvert.DeserializeObject<JsonDataStructure.JsonRet>(decodedData1);

            byte[] aesKey = DBUtils.stringToByteArray(dbSettings.network_encryption_key.ToString().Substring(0, 32));

            JObject response = null;

            string indexes = DBUtils.GetRandomIndexes();

            byte[] publicKey = DBUtils.GetPublicKey(false, indexes);
            // A separate array is used so that aesKey keeps the unmixed base key.
            byte[] aesKeyConcat = new byte[aesKey.Length];
            for (int i = 0; i < aesKey.Length; i++)
            {
                aesKeyConcat[i] = (byte)(aesKey[i] ^ publicKey[i]);
            }

            // Only the hex frame text is encrypted, while the rest of the header goes as plain
            // JSON.
            string encryptedData = DBUtils.Encrypt(dataJson["ecr_data"].ToString(), aesKeyConcat, true);

            string[] arr = indexes.Split(',');
            byte[] randIndex1 = BitConverter.GetBytes(Int16.Parse(arr[0], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US")));
            byte[] randIndex2 = BitConverter.GetBytes(Int16.Parse(arr[1], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US")));
            byte[] randIndex3 = BitConverter.GetBytes(Int16.Parse(arr[2], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US")));

            string left1 = (DBUtils.byteToString(randIndex1)).Substring(0, 2);
            string left2 = (DBUtils.byteToString(randIndex2)).Substring(0, 2);
            string left3 = (DBUtils.byteToString(randIndex3)).Substring(0, 2);

            string concatData = left1.ToLower() + left2.ToLower() + left3.ToLower() + encryptedData;

            JObject hdr = new JObject(
                new JProperty("ref_no", this._refNo),
                new JProperty("terminal_ID", dbSettings.terminal_ID),
                new JProperty("merchant_ID", dbSettings.merchant_ID),
                new JProperty("ecr_data", concatData)
            );

            if (this._additional_data != null)
            {
                // Additional data uses the same mixed key and index prefix as ecr_data.
                string encrytedData = DBUtils.Encrypt("" + (this._additional_data).ToString(), aesKeyConcat, true);
                string concatData_1 = left1.ToLower() + left2.ToLower() + left3.ToLower() + encrytedData;
                hdr.Add("additional_data", concatData_1);
                this._additional_data = null;
            }
            JObject ecrObject = new JObject(
                new JProperty("hdr", hdr)
            );


            try
            {
                response = DBUtils.GetTalnotiaHttpResponse(ecrObject, apiUrl, accessToken);
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\n" + e.ToString(), EventLogEntryType.Error, category: 5);
                return null;
            }
            return response;
        }

        /// <summary>
        /// Command 0x81, with the same three tags as the echo request.
        /// </summary>
        public string workingKeyTransaction(String refNo, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x81;
            this.prepareWorkingKeyAppData(refNo, terminal_id, merchant_id);
            return this.Execute();
        }


        /// <summary>
        /// Command 0x01 is the only command that Execute checks against the health check's amount
        /// limits.
        /// </summary>
        public string saleTransaction(String amount, String refNo, String vatps_bill_type, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x01;
            this.prepareSaleAppData(amount, refNo, vatps_bill_type, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x06. The password is optional and is sent only when it is not empty.
        /// </summary>
        public string voidTransaction(String traceNum, String refNo, String terminal_id, string merchant_id, AutoResetEvent wait, string password = null)
        {
            this._wait = wait;
            this._command = 0x06;
            this.prepareVoidAppData(traceNum, refNo, terminal_id, merchant_id, password);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x05, with the reference, IDs and amount.
        /// </summary>
        public string cashBackTransaction(String refNo, String amount, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x05;
            this.prepareCashBackAppData(refNo, amount, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x04. The rrn refers to the transaction being refunded.
        /// </summary>
        public string refundTransaction(String refNo, String amount, String rrn, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x04;
            this.prepareRefundAppData(refNo, amount, rrn, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x20, which sends the two IDs.
        /// </summary>
        public string getLastTransaction(String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x20;
            this.prepareLastTxnAppData(terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x87. It reuses the last-transaction builder, so only the IDs are sent.
        /// </summary>
        public string getCitizenIdentityCard(String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x87;
            this.prepareLastTxnAppData(terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x86, with the requested NFC card type.
        /// </summary>
        public string readCardByNFC(String nfc_card_type, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x86;
            this.prepareReadNFCTxnAppData(nfc_card_type, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x85, with the reference and bonus card type.
        /// </summary>
        public string readBonusCard(String ref_no, String bonus_card_type, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x85;
            this.prepareReadBonusCardAppData(ref_no, bonus_card_type, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x10. The arguments are reordered for the builder, which takes the counts and
        /// amounts first and the reference afterwards.
        /// </summary>
        public string settlementTransaction(String refNo, string saleCount, String saleAmount, String voidCount, String voidAmount, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x10;
            this.prepareSettlementAppData(saleCount, saleAmount, voidCount, voidAmount, refNo, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x11. DataReceivedHandler adds the collected BLOCK tags to this reply as
        /// "transactions".
        /// </summary>
        public string settlementPrintTransaction(String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x11;
            this.prepareSettlementPrintAppData(terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x60 for a single VAT bill. isVatps is sent as DBE1.
        /// </summary>
        public string saleConfirmTransaction(String refNo, String traceNo, String ddtd, String terminal_id, string merchant_id, string isVatps, String billAmount, String lottery, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x60;
            this.prepareSaleConfirmAppData(refNo, traceNo, ddtd, terminal_id, merchant_id, isVatps, billAmount, lottery);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x60 for several bills, one tag group each. A null list throws in the builder
        /// before Execute runs.
        /// </summary>
        public string saleConfirmTransaction(String refNo, String traceNo, String terminal_id, string merchant_id, string isVatps, List<JsonDataStructure.JsonVatpsData> vatps_data, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x60;
            this.prepareSaleConfirmAppData(refNo, traceNo, terminal_id, merchant_id, isVatps, vatps_data);
            return this.Execute();
        }

        /// <summary>
        /// Command 0x03. It sends no amount, but it sends D835 when loyalty data is set.
        /// </summary>
        public string cashSaleTransaction(String refNo, String terminal_id, string merchant_id, AutoResetEvent wait)
        {
            this._wait = wait;
            this._command = 0x03;
            this.prepareCashSaleAppData(refNo, terminal_id, merchant_id);
            return this.Execute();
        }

        /// <summary>
        /// This is the common path for every command. A health check must return response code
        /// "000" before anything is sent. Its info object is kept in pos_config, applies the amount
        /// limits to sales (command 0x01), and updates registry settings. After that the frame is
        /// built and sent. The result arrives later through DataReceivedHandler and _wait, so the
        /// returned string is always empty.
        /// </summary>
        private string Execute()
        {

            // The switch to the test health check endpoint stays in place for later calls on this
            // instance.
            if (this._is_test)
            {
                this._apiHealthCheckUrl = "https://api_test.paygate.example/hc";
            }
            // The token is fetched here without a catch, so a failure reaches the caller before
            // anything is sent to the terminal.
            var result = DBUtils.LANTATECHealthCheck(_apiHealthCheckUrl, this.getAccessToken());
            if (("" + result["status_code"]).ToLower() == "ok")
            {
                // A non-"000" code throws E023 with the service's own message. A non-OK status
                // throws E023 without one.
                if (("" + result["ret"]["response_code"]) != "000")
                {
                    throw new DBExceptions.DBTransactionException("E023", "" + result["ret"]["response_msg"]);
                }
            }
            else
            {
                throw new DBExceptions.DBTransactionException("E023");
            }

            try
            {
                // SetEnvironmentVariable with this form changes only this process, and
                // prepareConfigData reads the value back before the frame is built.
                Environment.SetEnvironmentVariable("pos_config", "" + result["ret"]["info"]);
            }
            catch
            {
                DBUtils.WriteLog("" + result, EventLogEntryType.Error);
            }

            // This line throws when the health check reply has no parsable info object.
            foreach (KeyValuePair<string, JToken> kvp in JObject.Parse("" + result["ret"]["info"]))
            {
                // The limit checks run only for a sale, and each limit key present in info is
                // checked on its own.
                if (this._command == 1)
                {
                    if (kvp.Key == "one_time_max_limit")
                    {
                        // Sale limits read service_params["amount"], so that field must be set
                        // before a sale is made.
                        decimal amount = System.Decimal.Parse("" + this._service_params["amount"], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"));
                        decimal maxAmount = System.Decimal.Parse("" + kvp.Value, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"));
                        // For example, an amount of "150000.00" against a one_time_max_limit of
                        // "100000" throws E026.
                        if (amount > maxAmount)
                        {
                            throw new DBExceptions.DBTransactionException("E026");
                        }
                    }

                    if (kvp.Key == "one_time_min_limit")
                    {
                        decimal amount = System.Decimal.Parse("" + this._service_params["amount"], System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"));
                        decimal minAmount = System.Decimal.Parse("" + kvp.Value, System.Globalization.NumberStyles.Number, new System.Globalization.CultureInfo("en-US"));
                        if (amount < minAmount)
                        {
                            throw new DBExceptions.DBTransactionException("E025");
                        }
                    }
                }

                // The package size key first runs the registry check and then stores the value as
                // packageMaxSize.
                if (kvp.Key == "update_package_size")
                {
                    DBUtils.CheckPackageSizeReg();
                    DBUtils.SetRegistry("AppSettings", "packageMaxSize", "" + kvp.Value);
                    DBUtils.WriteLog("Set Package size " + kvp.Value, EventLogEntryType.SuccessAudit);
                }

                // Only "normal" and "temp" are stored. Any other provider_type value leaves the
                // registry unchanged.
                if (kvp.Key == "provider_type")
                {
                    if (("" + kvp.Value) == "normal")
                    {
                        DBUtils.SetRegistry("MSPSettings", "providerType", "normal");
                    }
                    else if(("" + kvp.Value) == "temp")
                    {
                        DBUtils.SetRegistry("MSPSettings", "providerType", "temp");
                    }
                }
            }

            // The order matters: config tags must be appended to _appData before the message and
            // frame are built from it.
            this.prepareConfigData();
            // The message is built from _appData with the request's own command, and the frame is
            // then built from that message.
            this.prepareMsgData();
            this.prepareTxnData();

            // On ACK the handler is attached and this method returns. The rest of the transaction
            // runs on the serial event thread.
            DBExceptions.DBTransactionException returnResult = this.SendMsgToTerminal();

            if (returnResult != null)
            {
                DBUtils.WriteLog("_refNo : " + _refNo + "\nresult is False", EventLogEntryType.Warning, category: 10);
                // A write failure, a status timeout or a NAK is thrown to the caller as E031, E030
                // or E006.
                throw returnResult;
            }
            return "";
        }

        /// <summary>
        /// Port cleanup is done by Dispose(string) and CloseSerialPort. This IDisposable member has
        /// an empty body.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
