using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service.DBExceptions;
using static Talnotia.Bridge.Service.JsonDataStructure;

namespace Talnotia.Bridge.Service
{
    /// <summary>
    /// Shared helpers of the bridge: registry settings, logging, keys and ciphers, the terminal's
    /// frames and tags, and the requests to the bank's API.
    /// </summary>
    public static class DBUtils
    {
        /// <summary>
        /// Writing under HKEY_LOCAL_MACHINE needs administrator rights; a failed write ends as
        /// E004.
        /// </summary>
        private const string REGISTRY_KEY = @"SOFTWARE\Talnotia";
        private const string LOG_SOURCE = "Talnotia";
        /// <summary>
        /// Part of the hashed key material in GetPublicKey. Changing it leaves the stored settings
        /// undecryptable.
        /// </summary>
        private const string KEY_SEED = "Talnotia.Bridge.PublicKey";
        /// <summary>
        /// When set (for example to http://127.0.0.1:8089), every request keeps its path and goes
        /// to this address instead of the scheme and host written in the code.
        /// </summary>
        public const string API_URL_SETTING = "TALNOTIA_API_URL";
        /// <summary>
        /// Amounts are parsed and printed with "," for thousands and "." for decimals, as in
        /// "1,234.50".
        /// </summary>
        private static readonly CultureInfo EN_US = new CultureInfo("en-US");
        /// <summary>
        /// The update worker's thread writes here too, so every access holds the lock.
        /// </summary>
        private static readonly List<JObject> _logEntries = new List<JObject>();

        #region Registry

        public static string ReadRegistry(string subKey, string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY + "\\" + subKey))
                {
                    // A missing key, a non-string value or any exception gives null.
                    return key == null ? null : key.GetValue(name) as string;
                }
            }
            catch (Exception e)
            {
                WriteLog("ReadRegistry " + subKey + "\\" + name + " : " + e.ToString(), EventLogEntryType.Error);
                return null;
            }
        }

        public static void SetRegistry(string subKey, string name, string value)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY + "\\" + subKey))
                {
                    key.SetValue(name, value);
                }
            }
            catch (Exception e)
            {
                WriteLog("SetRegistry " + subKey + "\\" + name + " : " + e.ToString(), EventLogEntryType.Error, errorCode: 4);
                throw new DBTransactionException("E004", e);
            }
        }

        /// <summary>
        /// The terminal can be initialized only while no settings are stored.
        /// </summary>
        public static bool CanInitialize()
        {
            // A failed registry read also gives null, so it reads as "can initialize".
            return string.IsNullOrEmpty(ReadRegistry("DBSettings", "data"));
        }

        /// <summary>
        /// Logs the stored package size when the health check is about to replace it.
        /// </summary>
        public static void CheckPackageSizeReg()
        {
            string stored = ReadRegistry("AppSettings", "packageMaxSize");
            if (string.IsNullOrEmpty(stored))
            {
                WriteLog("packageMaxSize is not stored yet", EventLogEntryType.Information);
            }
        }

        private static JsonRet ReadSettings()
        {
            // The settings are encrypted with the key from the stored Indexes, not bound to the
            // board. It throws when no settings are stored, and SyncLog checks CanInitialize
            // before calling it.
            return JsonConvert.DeserializeObject<JsonRet>(Decrypt(ReadRegistry("DBSettings", "data"), GetPublicKey(false)));
        }

        #endregion

        #region Logging

        /// <summary>
        /// Writes to the event log and keeps the entry for the next SyncLog. A log that cannot be
        /// written never stops a job.
        /// </summary>
        public static void WriteLog(string message, EventLogEntryType type, int errorCode = 0, short category = 0)
        {
            // The entry is queued even when the event log write below fails.
            lock (_logEntries)
            {
                _logEntries.Add(new JObject(
                    new JProperty("date", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")),
                    new JProperty("type", type.ToString()),
                    new JProperty("error_code", errorCode),
                    new JProperty("category", category),
                    new JProperty("message", message)));
            }
            try
            {
                // Creating a source needs administrator rights. That failure and any other are
                // swallowed.
                if (!EventLog.SourceExists(LOG_SOURCE))
                {
                    EventLog.CreateEventSource(LOG_SOURCE, "Application");
                }
                EventLog.WriteEntry(LOG_SOURCE, message, type, errorCode, category);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the entries logged since the last sync to the bank's API in one request.
        /// </summary>
        public static void SyncLog()
        {
            // Without settings there is no mode or token, so the entries stay queued for a later
            // call.
            if (CanInitialize())
            {
                return;
            }
            JArray logs;
            lock (_logEntries)
            {
                if (_logEntries.Count == 0)
                {
                    return;
                }
                // Entries are taken out before the request. A failed request does not put them
                // back; only its own error entry is queued for the next sync.
                logs = new JArray(_logEntries);
                _logEntries.Clear();
            }
            try
            {
                // Any mode other than "prod" goes to the test host.
                string url = "prod" == ReadSettings().mode ? "https://api.talnotia.example/terminal/log" : "https://api-test.talnotia.example/terminal/log";
                JObject body = new JObject(new JProperty("hdr", new JObject(
                    new JProperty("reader_id", ReadRegistry("AppSettings", "terminalSN")),
                    new JProperty("logs", logs))));
                GetTalnotiaHttpResponse(body, url, getAccessToken());
            }
            catch (Exception e)
            {
                WriteLog("SyncLog : " + e.ToString(), EventLogEntryType.Error, errorCode: 5);
            }
        }

        #endregion

        #region Keys and ciphers

        /// <summary>
        /// Three key indexes, "a,b,c". Each fits one byte, since the relay data carries it so.
        /// </summary>
        public static string GetRandomIndexes()
        {
            // Each index is 0–255 from a cryptographic generator, for example "7,200,31".
            byte[] indexes = new byte[3];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(indexes);
            }
            return indexes[0] + "," + indexes[1] + "," + indexes[2];
        }

        /// <summary>
        /// The key of the stored settings, from the stored indexes, as hex text.
        /// </summary>
        public static string GetPublicKey(bool boardBound = false)
        {
            return byteToString(GetPublicKey(boardBound, ReadRegistry("AppSettings", "Indexes")));
        }

        /// <summary>
        /// 32 bytes of key material for the indexes; bound to this board's ID when asked.
        /// </summary>
        public static byte[] GetPublicKey(bool boardBound, string indexes)
        {
            // For example the seed, then ":7,200,31", then ":" and the board serial when
            // boardBound. A board-bound key changes when the serial changes or WMI falls back to
            // the machine name.
            string material = KEY_SEED + ":" + indexes + (boardBound ? ":" + getMotherBoardID() : "");
            using (SHA256 sha = SHA256.Create())
            {
                // 32 hash bytes make an AES-256 key.
                return sha.ComputeHash(Encoding.UTF8.GetBytes(material));
            }
        }

        public static string Encrypt(string plainText, string key, bool isHex = false)
        {
            return Encrypt(plainText, HexToByteArray(key), isHex);
        }

        /// <summary>
        /// AES-CBC with PKCS7 padding; the random IV leads the cipher text. The result is hex text
        /// when isHex, else Base64.
        /// </summary>
        public static string Encrypt(string plainText, byte[] key, bool isHex)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                // A fresh IV per call makes equal texts encrypt differently. Decrypt takes it from
                // the first 16 bytes.
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(data, 0);
                cipher.CopyTo(data, aes.IV.Length);
                return isHex ? byteToString(data) : Convert.ToBase64String(data);
            }
        }

        public static string Decrypt(string cipherText, string key, bool isHex = false)
        {
            return Decrypt(cipherText, HexToByteArray(key), isHex);
        }

        public static string Decrypt(string cipherText, byte[] key, bool isHex)
        {
            // isHex must match the form that Encrypt produced.
            byte[] data = isHex ? HexToByteArray(cipherText) : Convert.FromBase64String(cipherText);
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[16];
                // Data shorter than 16 bytes throws here. A wrong key most often throws on the
                // padding check.
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(data, 16, data.Length - 16);
                return Encoding.UTF8.GetString(plain);
            }
        }

        public static byte[] stringToByteArray(string hex)
        {
            // With an odd length the last digit is ignored; non-hex digits throw FormatException.
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return data;
        }

        public static byte[] HexToByteArray(string hex)
        {
            return stringToByteArray(hex);
        }

        public static string byteToString(byte[] data)
        {
            // The result is uppercase with no separators: { 0x0A, 0xFF } gives "0AFF".
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static string byteToString(byte data)
        {
            return data.ToString("X2");
        }

        /// <summary>
        /// The board's serial number through WMI; the machine's name where WMI is not there.
        /// </summary>
        public static string getMotherBoardID()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject board in searcher.Get())
                    {
                        // Only the first board is read; a null serial gives "".
                        return "" + board["SerialNumber"];
                    }
                }
            }
            catch (Exception e)
            {
                WriteLog("getMotherBoardID : " + e.Message, EventLogEntryType.Warning);
            }
            // This is also reached when the query returns no board.
            return Environment.MachineName;
        }

        #endregion

        #region BCD, tags and frames

        /// <summary>
        /// The value × 100 as 12 BCD digits in 6 bytes.
        /// </summary>
        public static byte[] decimalToBCD(decimal value)
        {
            // Round uses banker's rounding. For example 12.345 becomes 1234.5, then 1234, then
            // "000000001234", then 00 00 00 00 12 34. CleanTag keeps amounts below 10^10 so they
            // fit in 12 digits.
            return stringToByteArray(decimal.Round(value * 100, 0).ToString("000000000000", CultureInfo.InvariantCulture));
        }

        public static int IntFromBCD(byte[] data)
        {
            return (int)LongFromBCD(data);
        }

        public static int IntFromBCD(byte data)
        {
            return IntFromBCD(new byte[] { data });
        }

        private static long LongFromBCD(byte[] data)
        {
            long value = 0;
            foreach (byte b in data)
            {
                // Two digits per byte, high nibble first: 0x12 0x34 gives 1234. Nibbles above 9
                // are not checked.
                value = value * 100 + (b >> 4) * 10 + (b & 0x0F);
            }
            return value;
        }

        public static byte[] tagToTLV(string tag, string value)
        {
            // This form always takes the value as a BCD amount or as hex, never as text.
            return tagToTLV(tag, value, true);
        }

        /// <summary>
        /// Tag (2 bytes), length (1 BCD byte) and value. With isBCD the value goes as a BCD amount
        /// when the tag is a "BCD" one, else as the bytes that its hex text stands for; without it
        /// the value goes as UTF-8 text.
        /// </summary>
        public static byte[] tagToTLV(string tag, string value, bool isBCD)
        {
            // A null value is sent with zero length.
            value = value ?? "";
            byte[] data;
            if (!isBCD)
            {
                data = Encoding.UTF8.GetBytes(value);
            }
            else if (GetAttribute(tag) == "BCD")
            {
                // Amounts like "1,234.50" parse, because the parse uses the en-US culture.
                data = value.Length == 0 ? new byte[0] : decimalToBCD(decimal.Parse(value, NumberStyles.Number, EN_US));
            }
            else
            {
                data = HexToByteArray(value);
            }
            // A single BCD length byte holds at most 99.
            if (data.Length > 99)
            {
                throw new DBTransactionException("E018", string.Format("'{0}' Хувьсагчийн утга зөрөөтэй байна.", tag));
            }
            byte[] tlv = new byte[3 + data.Length];
            HexToByteArray(tag).CopyTo(tlv, 0);
            // The length goes in BCD: 25 bytes are written as 0x25, not 0x19.
            tlv[2] = HexToByteArray(data.Length.ToString("00"))[0];
            data.CopyTo(tlv, 3);
            return tlv;
        }

        private static string GetAttribute(string tag)
        {
            DBConstants.TagInfo info;
            return DBConstants.TALNOTIA_TAG_INFOS.TryGetValue(tag, out info) ? info.attribute : null;
        }

        /// <summary>
        /// Reads the tag at index. Null when the data ends inside it. An unknown tag gives code
        /// "undefined_tag"; a BLOCK gives its record as JSON text.
        /// </summary>
        public static DBConstants.TLV GetTLVFromResponse(byte[] data, int index, byte command, byte lastCommand)
        {
            if (index + 3 > data.Length)
            {
                return null;
            }
            // byteToString prints uppercase, so the code matches the table's keys.
            string code = byteToString(new byte[] { data[index], data[index + 1] });
            int length = IntFromBCD(data[index + 2]);
            if (index + 3 + length > data.Length)
            {
                return null;
            }
            byte[] value = new byte[length];
            Array.Copy(data, index + 3, value, 0, length);

            // index is set before the value is decoded, so the caller can step past unknown tags
            // too.
            DBConstants.TLV tlv = new DBConstants.TLV { index = index + 3 + length, code = code, name = code };
            DBConstants.TagInfo info;
            if (!DBConstants.TALNOTIA_TAG_INFOS.TryGetValue(code, out info))
            {
                tlv.code = "undefined_tag";
                tlv.value = byteToString(value);
                return tlv;
            }
            tlv.name = info.name;
            if (info.attribute == "BCD")
            {
                // Example: 00 00 01 23 45 67 gives 1234567, shown as "12,345.67".
                tlv.value = length == 0 ? "" : (LongFromBCD(value) / 100m).ToString("N2", EN_US);
            }
            else if (info.attribute == "HEX")
            {
                tlv.value = byteToString(value);
            }
            else if (info.attribute == "BLOCK")
            {
                JObject record = new JObject();
                for (int i = 0; i < value.Length;)
                {
                    // The block's bytes are read with the same reader. A truncated inner tag makes
                    // the whole block null, and the caller treats that as a bad reply.
                    DBConstants.TLV field = GetTLVFromResponse(value, i, command, lastCommand);
                    if (field == null)
                    {
                        return null;
                    }
                    if (field.code != "undefined_tag")
                    {
                        // A name repeated in one block keeps its last value.
                        record[field.name] = field.value;
                    }
                    i = field.index;
                }
                tlv.value = record.ToString(Formatting.None);
            }
            else
            {
                tlv.value = Encoding.UTF8.GetString(value);
            }
            return tlv;
        }

        /// <summary>
        /// The header between STX and the payload: word count (2 BCD bytes, the payload + 3),
        /// 0x00, 0x01 and the command.
        /// </summary>
        public static byte[] prepareMsgData(byte[] appData, byte cmd)
        {
            // For example, 10 payload bytes give 13, sent as 0x00 0x13.
            byte[] wordCount = HexToByteArray((appData.Length + 3).ToString("0000"));
            // The command lands at frame index 5 (STX, two count bytes, 0x00, 0x01), where
            // SendCmdToTerminal compares it with the reply's.
            return new byte[] { wordCount[0], wordCount[1], 0x00, 0x01, cmd };
        }

        /// <summary>
        /// STX, header, payload and the LRC: the XOR of every byte after STX.
        /// </summary>
        public static byte[] prepareTxnData(byte[] appData, byte[] msgData, int stx)
        {
            byte[] frame = new byte[1 + msgData.Length + appData.Length + 1];
            frame[0] = (byte)stx;
            msgData.CopyTo(frame, 1);
            appData.CopyTo(frame, 1 + msgData.Length);
            // The LRC covers every byte after STX except its own slot, so it is computed last.
            frame[frame.Length - 1] = LRC(frame);
            return frame;
        }

        private static byte LRC(byte[] frame)
        {
            byte lrc = 0;
            for (int i = 1; i < frame.Length - 1; i++)
            {
                lrc ^= frame[i];
            }
            return lrc;
        }

        /// <summary>
        /// Checks each value against its tag before anything is sent; empty values pass.
        /// </summary>
        public static void CleanTag(List<Tuple<string, string>> tagList)
        {
            foreach (Tuple<string, string> tag in tagList)
            {
                // Empty values skip these checks, but tagToTLV still sends them with zero length.
                if (string.IsNullOrEmpty(tag.Item2))
                {
                    continue;
                }
                DBConstants.TagInfo info;
                DBConstants.TALNOTIA_TAG_INFOS.TryGetValue(tag.Item1, out info);
                string name = info == null ? tag.Item1 : info.name;
                bool fits = info != null;
                decimal amount;
                if (fits && info.attribute == "BCD")
                {
                    // The 10^10 bound keeps value × 100 within 12 BCD digits: 9,999,999,999.99
                    // gives 999999999999.
                    fits = decimal.TryParse(tag.Item2, NumberStyles.Number, EN_US, out amount) && amount >= 0 && amount < 10000000000m;
                }
                else if (fits && info.attribute == "HEX")
                {
                    // The regex allows whole bytes only, from 1 to 99, matching the length byte's
                    // limit.
                    fits = Regex.IsMatch(tag.Item2, "^([0-9A-Fa-f]{2}){1,99}$");
                }
                else if (fits)
                {
                    // ANS and BLOCK values are measured in UTF-8 bytes. A tag missing from the
                    // table always fails.
                    fits = Encoding.UTF8.GetByteCount(tag.Item2) <= 99;
                }
                if (!fits)
                {
                    throw new DBTransactionException("E018", string.Format("'{0}' Хувьсагчийн утга зөрөөтэй байна.", name));
                }
            }
        }

        #endregion

        #region Terminal commands

        /// <summary>
        /// Sends one frame and reads the terminal's reply on its own, without the event handler:
        /// ACK, reply, LRC check, ACK back. Returns the reply's fields by name.
        /// </summary>
        public static JObject SendCmdToTerminal(byte[] txnData, string portNum)
        {
            SerialPort port;
            try
            {
                // 115200 baud, 8 data bits, no parity, one stop bit, no handshake.
                port = new SerialPort(portNum, 115200, Parity.None, 8, StopBits.One);
                port.Handshake = Handshake.None;
                port.ReadTimeout = 30000;
                port.Open();
            }
            catch (Exception e)
            {
                WriteLog("SendCmdToTerminal " + portNum + " : " + e.ToString(), EventLogEntryType.Error, category: 3);
                throw new DBTransactionException("E003", e);
            }
            try
            {
                try
                {
                    port.Write(txnData, 0, txnData.Length);
                }
                catch (Exception e)
                {
                    WriteLog("SendCmdToTerminal : " + e.ToString(), EventLogEntryType.Error, category: 3);
                    throw new DBTransactionException("E031", e);
                }

                List<byte> frame = new List<byte>();
                try
                {
                    // ReadTimeout applies to each ReadByte call. The ACK must come within 3 s,
                    // then each reply byte within 30 s.
                    port.ReadTimeout = 3000;
                    int status = port.ReadByte();
                    port.ReadTimeout = 30000;
                    // Any byte other than ACK 0x06 is E006. A timeout here becomes E030 in the
                    // catch below.
                    if (status != 0x06)
                    {
                        throw new DBTransactionException("E006");
                    }
                    // Bytes before the reply's STX 0x01 are skipped; frame is still empty at this
                    // point.
                    while (frame.Count == 0 && port.ReadByte() != 0x01) { }
                    frame.Add(0x01);
                    frame.Add((byte)port.ReadByte());
                    frame.Add((byte)port.ReadByte());
                    // The word count plus STX, its own two bytes and the LRC. For example, count
                    // 0x00 0x13 gives 13 + 4 = 17 bytes.
                    int total = IntFromBCD(new byte[] { frame[1], frame[2] }) + 4;
                    while (frame.Count < total)
                    {
                        frame.Add((byte)port.ReadByte());
                    }
                }
                catch (DBTransactionException)
                {
                    // E006 passes through as it is, not wrapped as E030.
                    throw;
                }
                catch (Exception e)
                {
                    WriteLog("SendCmdToTerminal : " + e.ToString(), EventLogEntryType.Error, category: 3);
                    throw new DBTransactionException("E030", e);
                }

                byte[] reply = frame.ToArray();
                // A reply needs at least STX, count, 0x00, 0x01, command and LRC. Byte 4 must be
                // 0x01, the LRC must match and the command must echo the one sent. Otherwise NAK
                // 0x15 is sent back.
                if (reply.Length < 7 || reply[4] != 0x01 || reply[reply.Length - 1] != LRC(reply) || reply[5] != txnData[5])
                {
                    port.Write(new byte[] { 0x15 }, 0, 1);
                    WriteLog("SendCmdToTerminal bad reply : " + byteToString(reply), EventLogEntryType.Error, category: 10);
                    throw new DBTransactionException("E010");
                }
                // The ACK goes only after the checks pass.
                port.Write(new byte[] { 0x06 }, 0, 1);

                // The payload lies between the six header bytes and the LRC.
                byte[] payload = new byte[reply.Length - 7];
                Array.Copy(reply, 6, payload, 0, payload.Length);
                JObject json = new JObject();
                for (int i = 0; i < payload.Length;)
                {
                    DBConstants.TLV pair = GetTLVFromResponse(payload, i, txnData[5], reply[5]);
                    if (pair == null)
                    {
                        // A tag cut off by the end of the payload gives E018.
                        throw new DBTransactionException("E018");
                    }
                    if (pair.code != "undefined_tag")
                    {
                        json[pair.name] = pair.value;
                    }
                    i = pair.index;
                }
                return json;
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so they cannot replace the result or the
                    // exception in flight.
                    port.Close();
                }
                catch
                {
                }
            }
        }

        public static byte[] PreparePingAppData()
        {
            // With no payload the frame is 7 bytes, with word count 3.
            return new byte[0];
        }

        public static byte[] PrepareMasterKeyAppData(string component1, string component2, string component3)
        {
            // All three components are checked before anything is built or sent.
            CleanTag(new List<Tuple<string, string>>
            {
                Tuple.Create("DBC1", component1),
                Tuple.Create("DBC2", component2),
                Tuple.Create("DBC3", component3)
            });
            List<byte> data = new List<byte>();
            data.AddRange(tagToTLV("DBC1", component1, true));
            data.AddRange(tagToTLV("DBC2", component2, true));
            data.AddRange(tagToTLV("DBC3", component3, true));
            return data.ToArray();
        }

        public static byte[] PrepareInitializeAppData(string terminalId, string merchantId, string merchantName, string merchantNameHex)
        {
            List<byte> data = new List<byte>();
            // Text tags go as UTF-8 and the name's hex as raw bytes. These values are not passed
            // through CleanTag; over 99 bytes, tagToTLV throws E018.
            data.AddRange(tagToTLV("DB29", terminalId, false));
            data.AddRange(tagToTLV("DB2A", merchantId, false));
            data.AddRange(tagToTLV("DB3C", merchantName, false));
            data.AddRange(tagToTLV("DB3D", merchantNameHex, true));
            return data.ToArray();
        }

        public static byte[] PrepareUpdateModeAppData(string appVersion)
        {
            return tagToTLV("DBA2", appVersion, false);
        }

        #endregion

        #region The bank's API

        /// <summary>
        /// The URL that a request goes to: with API_URL_SETTING set, its scheme and host replace the URL's own.
        /// </summary>
        public static string GetApiUrl(string url)
        {
            string baseUrl = Environment.GetEnvironmentVariable(API_URL_SETTING);
            if (!string.IsNullOrEmpty(baseUrl))
            {
                // The path starts at the first "/" after "://". A URL with no path gets the base
                // plus "/".
                int path = url.IndexOf('/', url.IndexOf("://") + 3);
                url = baseUrl.TrimEnd('/') + (path < 0 ? "/" : url.Substring(path));
            }
            return url;
        }

        /// <summary>
        /// The helper that the requests go through. Failures arrive as E005.
        /// </summary>
        private static byte[] SendRequest(string url, byte[] body, string accessToken, NameValueCollection headers = null)
        {
            url = GetApiUrl(url);
            try
            {
                // TLS 1.2 is added to the protocols already enabled, for the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // A null body makes a GET; any body, even empty, makes a POST.
                request.Method = body == null ? "GET" : "POST";
                request.ContentType = "application/json";
                request.Timeout = 60000;
                if (headers != null)
                {
                    request.Headers.Add(headers);
                }
                // An empty token sends no Authorization header.
                if (!string.IsNullOrEmpty(accessToken))
                {
                    request.Headers.Add("Authorization", "Bearer " + accessToken);
                }
                if (body != null)
                {
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (MemoryStream result = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(result);
                    return result.ToArray();
                }
            }
            catch (Exception e)
            {
                // Error statuses throw from GetResponse too, so they also end as E005. The URL
                // logged is the one after the override.
                WriteLog("Request " + url + " : " + e.ToString(), EventLogEntryType.Error, errorCode: 5, category: 5);
                throw new DBTransactionException("E005", e);
            }
        }

        public static JObject GetTalnotiaHttpResponse(JObject body, string url, string accessToken = "")
        {
            byte[] reply = SendRequest(url, Encoding.UTF8.GetBytes(body.ToString()), accessToken);
            try
            {
                // A reply that is not JSON is also E005.
                return JObject.Parse(Encoding.UTF8.GetString(reply));
            }
            catch (Exception e)
            {
                throw new DBTransactionException("E005", e);
            }
        }

        public static JObject LANTATECHealthCheck(string url, string accessToken)
        {
            JObject body = new JObject(new JProperty("hdr", new JObject(
                new JProperty("terminal_ID", ReadRegistry("AppSettings", "terminalID")),
                new JProperty("reader_id", ReadRegistry("AppSettings", "terminalSN")))));
            return GetTalnotiaHttpResponse(body, url, accessToken);
        }

        public static string getAccessToken()
        {
            return getAccessToken(null);
        }

        public static string getAccessToken(DBTransaction transaction)
        {
            JsonRet settings = ReadSettings();
            JsonGETToken tokenRequest = new JsonGETToken();
            tokenRequest.setValueFromRet(settings);
            string url = "https://api.paygate.example/oauth/token";
            // The test host is used when the transaction is a test or the mode is not "prod".
            if ((transaction != null && transaction._is_test) || "prod" != settings.mode)
            {
                url = "https://api_test.paygate.example/oauth/token";
            }
            JObject response = GetTalnotiaHttpResponse(new JObject(new JProperty("hdr", JObject.FromObject(tokenRequest))), url);
            // status_code is compared case-insensitively with "ok". msg.body becomes the message,
            // and is empty when missing.
            if (("" + response["status_code"]).ToLower() != "ok")
            {
                throw new DBTransactionException("E005", "" + response["msg"]?["body"]);
            }
            return "" + response["ret"]["access_token"];
        }

        private static NameValueCollection UpdateHeaders(string accessToken, string appName, string readerId)
        {
            NameValueCollection headers = new NameValueCollection { { "appname", appName } };
            // READERID is sent only when there is no token.
            if (string.IsNullOrEmpty(accessToken))
            {
                headers.Add("READERID", readerId);
            }
            return headers;
        }

        /// <summary>
        /// Whether a newer terminal application than version exists; its version is left in the
        /// app_version environment variable for the update mode command.
        /// </summary>
        public static bool CheckUpdatePinpad(string accessToken, string appName, string version, string readerId)
        {
            NameValueCollection headers = UpdateHeaders(accessToken, appName, readerId);
            headers.Add("version", version);
            JObject response = JObject.Parse(Encoding.UTF8.GetString(
                SendRequest("https://api.talnotia.example/terminal_application_check", null, accessToken, headers)));
            if (("" + response["status_code"]).ToLower() != "ok")
            {
                throw new DBTransactionException("E020", "" + response["msg"]?["body"]);
            }
            // The value is set for this process only.
            Environment.SetEnvironmentVariable("app_version", "" + response["ret"]["app_version"]);
            return (bool)response["ret"]["update"];
        }

        /// <summary>
        /// Saves the update as PP_Update.zip beside the assembly.
        /// </summary>
        public static bool DownloadUpdateFile(string accessToken, string appName, string readerId)
        {
            byte[] zip = SendRequest("https://api.talnotia.example/terminal_application_get", null, accessToken,
                UpdateHeaders(accessToken, appName, readerId));
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // An earlier zip is overwritten. An empty reply is still written, and the method then
            // returns false.
            File.WriteAllBytes(Path.Combine(exePath, "PP_Update.zip"), zip);
            return zip.Length > 0;
        }

        #endregion
    }
}
