using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talnotia.Backend.Service;
using Talnotia.Bridge.Service;
using Talnotia.Bridge.Service.DBExceptions;
using Xunit;

namespace Talnotia.Tests
{
    /// <summary>The rules that the jobs rest on: frames and tags, the reply handler, keys, Execute's
    /// health check data and the backend client.</summary>
    [Collection("bridge")]
    public class RulesTests
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        private readonly BridgeFixture _bridge;

        public RulesTests(BridgeFixture bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Builds a frame with the bridge's own DBUtils calls, so decoding is tested against
        /// exactly what the bridge sends.
        /// </summary>
        private static byte[] Frame(byte command, params byte[][] tags)
        {
            byte[] payload = tags.SelectMany(t => t).ToArray();
            return DBUtils.prepareTxnData(payload, DBUtils.prepareMsgData(payload, command), 1);
        }

        /// <summary>
        /// Sets the private state as if the frame had arrived: the word count from the BCD bytes 1
        /// and 2, and the command from byte 5.
        /// </summary>
        private static DBTransaction Received(byte[] frame)
        {
            DBTransaction transaction = new DBTransaction("T-1");
            typeof(DBTransaction).GetField("_recData", Private).SetValue(transaction, new List<byte[]> { frame });
            typeof(DBTransaction).GetField("_wordCount", Private).SetValue(transaction, DBUtils.IntFromBCD(new[] { frame[1], frame[2] }));
            typeof(DBTransaction).GetField("_command", Private).SetValue(transaction, frame[5]);
            return transaction;
        }

        [Fact]
        public void FrameBuiltByTheBridgeDecodesBack()
        {
            byte[] record = DBUtils.tagToTLV("DB0B", "000007", false).Concat(DBUtils.tagToTLV("DB04", "12.5", true)).ToArray();
            byte[] frame = Frame(0x11,
                DBUtils.tagToTLV("DB04", "1,000.50", true),
                DBUtils.tagToTLV("DB99", "0200A1FF", true),
                DBUtils.tagToTLV("DB27", "000", false),
                DBUtils.tagToTLV("DB27", "051", false),
                DBUtils.tagToTLV("DBB1", DBUtils.byteToString(record), true),
                DBUtils.tagToTLV("DF01", "unknown", false));
            DBTransaction transaction = Received(frame);
            Assert.True(transaction.ReceivedDataLRCCheck());

            JObject json = (JObject)typeof(DBTransaction).GetMethod("ReceivedDataToJson", Private).Invoke(transaction, null);
            // The amount keeps its separators, and an unmapped tag such as DB99 appears under its
            // own name. A second DB27 becomes response_code_1 instead of overwriting the first,
            // and response_msg follows the second code.
            Assert.Equal("1,000.50", (string)json["amount"]);
            Assert.Equal("0200A1FF", (string)json["DB99"]);
            Assert.Equal("000", (string)json["response_code"]);
            Assert.Equal("051", (string)json["response_code_1"]);
            Assert.Equal((string)DBConstants.ResponseCodeMap["051"], (string)json["response_msg"]);
            // Tags without a known name, like DF01, are dropped.
            Assert.Null(json["DF01"]);
            // A nested DBB1 record is decoded into settlement data, with its amount padded to two
            // decimals ("12.5" gives "12.50").
            Assert.Equal("{\"trace_no\":\"000007\",\"amount\":\"12.50\"}", transaction._settlData.Single().ToString(Newtonsoft.Json.Formatting.None));

            // Flipping one bit in the body has to make the LRC check fail.
            frame[7] ^= 0x10;
            Assert.False(Received(frame).ReceivedDataLRCCheck());
        }

        [Fact]
        public void CleanTagRefusesWhatCannotGoIntoItsTag()
        {
            // Empty and null values pass, along with a grouped amount and an even-length hex
            // string.
            DBUtils.CleanTag(new List<Tuple<string, string>> { Tuple.Create("DB04", "1,000.50"), Tuple.Create("DB99", "0AFF"), Tuple.Create("DB81", ""), Tuple.Create("DB02", null as string) });
            foreach (Tuple<string, string> bad in new[] { Tuple.Create("DB04", "abc"), Tuple.Create("DB04", "-1"), Tuple.Create("DB99", "ABC"), Tuple.Create("DB81", new string('x', 100)) })
            {
                // Each refusal is E018, and the message quotes the tag's name.
                DBTransactionException ex = Assert.Throws<DBTransactionException>(() => DBUtils.CleanTag(new List<Tuple<string, string>> { bad }));
                Assert.Equal("E018", (string)ex.ToJson()["Exception"]["ErrorCode"]);
                Assert.Contains("'" + DBConstants.TALNOTIA_TAG_INFOS[bad.Item1].name + "'", ex.get_error_msg());
            }
        }

        [Fact]
        public void ReplyHandlerEndsTheCallOnEveryReply()
        {
            byte[] ping = Frame(0x70);
            // A reply with another command than the request's gives E010.
            JObject other = HandleReply(0x01, (transaction, port) =>
            {
                port.GetType().GetMethod("Write").Invoke(port, new object[] { ping, 0, ping.Length });
                Assert.Equal(0x06, port.GetType().GetMethod("ReadByte").Invoke(port, null));
                Attach(transaction, port);
            });
            Assert.Equal("E010", (string)other["response"]["Exception"]["ErrorCode"]);

            // A reply whose first chunk is a single byte is put together again.
            byte[] reply = Frame(0x70, DBUtils.tagToTLV("DB27", "000", false));
            // The first byte is delivered alone, then the rest after 200 ms. The handler must wait
            // for the whole frame rather than decode one byte.
            JObject split = HandleReply(0x70, (transaction, port) =>
            {
                Attach(transaction, port);
                port.GetType().GetMethod("Deliver", Private).Invoke(port, new object[] { reply.Take(1).ToArray() });
                Thread.Sleep(200);
                port.GetType().GetMethod("Deliver", Private).Invoke(port, new object[] { reply.Skip(1).ToArray() });
            });
            Assert.Equal("000", (string)split["response"]["response_code"]);

            // A frame whose LRC fails gives E010 too, from the port's own thread.
            reply[7] ^= 0x10;
            JObject badLrc = HandleReply(0x70, (transaction, port) =>
            {
                Attach(transaction, port);
                port.GetType().GetMethod("Deliver", Private).Invoke(port, new object[] { reply });
            });
            Assert.Equal("E010", (string)badLrc["response"]["Exception"]["ErrorCode"]);

            // RaiseEvent hands the reply that waits at the port to the handler.
            JObject raised = HandleReply(0x70, (transaction, port) =>
            {
                port.GetType().GetMethod("Write").Invoke(port, new object[] { ping, 0, ping.Length });
                Assert.Equal(0x06, port.GetType().GetMethod("ReadByte").Invoke(port, null));
                for (int i = 0; i < 100 && (int)port.GetType().GetProperty("BytesToRead").GetValue(port) == 0; i++)
                {
                    Thread.Sleep(50);
                }
                Thread.Sleep(100);
                transaction.RaiseEvent();
            });
            Assert.True((bool)raised["status"], raised.ToString());
            Assert.Equal("TALNOTIA_POS", (string)raised["response"]["term_app_name"]);
        }

        /// <summary>Opens the port for a call that waits for command, lets send start the reply, and gives the call's result.</summary>
        private JObject HandleReply(byte command, Action<DBTransaction, object> send)
        {
            DBTransaction transaction = new DBTransaction("T-2");
            // The call sets this event when it finishes. The 10 s limit turns a missing Set into a
            // failure instead of a hang.
            AutoResetEvent wait = new AutoResetEvent(false);
            transaction.OpenSerialPort(_bridge.Port);
            try
            {
                typeof(DBTransaction).GetField("_command", Private).SetValue(transaction, command);
                typeof(DBTransaction).GetField("_wait", Private).SetValue(transaction, wait);
                // The port is the stand-in's SerialPort, whose name clashes with System's here.
                send(transaction, typeof(DBTransaction).GetField("_serialPort", Private).GetValue(transaction));
                Assert.True(wait.WaitOne(10000));
                return transaction._jsonResponse;
            }
            finally
            {
                transaction.CloseSerialPort();
            }
        }

        private static void Attach(DBTransaction transaction, object port)
        {
            EventInfo dataReceived = port.GetType().GetEvent("DataReceived");
            dataReceived.AddEventHandler(port, Delegate.CreateDelegate(dataReceived.EventHandlerType, transaction, "DataReceivedHandler"));
        }

        [Fact]
        public void KeysReadBackOnlyWithTheirIndexes()
        {
            // Text encrypted with GetPublicKey(false) decrypts with GetPublicKey() called without
            // arguments.
            string settings = DBUtils.Encrypt("{\"mode\":\"test\"}", DBUtils.GetPublicKey(false));
            Assert.Equal("{\"mode\":\"test\"}", DBUtils.Decrypt(settings, DBUtils.GetPublicKey()));

            byte[] key = DBUtils.GetPublicKey(false, "1,2,3").Take(16).ToArray();
            string relay = DBUtils.Encrypt("0102", key, true);
            Assert.Equal("0102", DBUtils.Decrypt(relay, key, true));
            // The same indexes in another order give another key. Decryption then either throws or
            // yields different text.
            byte[] other = DBUtils.GetPublicKey(false, "3,2,1").Take(16).ToArray();
            string readBack = null;
            try { readBack = DBUtils.Decrypt(relay, other, true); } catch (CryptographicException) { }
            Assert.NotEqual("0102", readBack);
        }

        [Fact]
        public void PosConfigTagsAreAppendedToTheFrame()
        {
            DBTransaction transaction = new DBTransaction("T-3");
            // Only merchant_name becomes a tag (DB3C); one_time_max_limit adds nothing to the
            // frame.
            Environment.SetEnvironmentVariable("pos_config", "{\"merchant_name\": \"Shop X\", \"one_time_max_limit\": \"5\"}");
            typeof(DBTransaction).GetMethod("prepareConfigData", Private).Invoke(transaction, null);
            List<byte[]> appData = (List<byte[]>)typeof(DBTransaction).GetField("_appData", Private).GetValue(transaction);
            Assert.Equal(DBUtils.byteToString(DBUtils.tagToTLV("DB3C", "Shop X", false)), DBUtils.byteToString(appData.Single()));
        }

        [Fact]
        public void FailedLineCompleteLeavesAnEmptyObjectAndTheServiceAnswering()
        {
            // The backend URL is changed so that the line-complete call fails.
            Environment.SetEnvironmentVariable(DBUtils.API_URL_SETTING, "http://127.0.0.1:9");
            try
            {
                // The failure yields "{}" rather than an exception. The confirm job then fails,
                // while getInfo still succeeds.
                Assert.Equal("{}", DBFeedback.LantatecLineComplete("{\"db_ref_no\": \"X\", \"trace_no\": \"1\"}"));
                JObject confirm = _bridge.Post("confirmSaleCompleted", new { db_ref_no = "X", trace_no = "1", ddtd = "D" });
                Assert.False((bool)confirm["status"]);
                Assert.True((bool)_bridge.Post("getInfo", new { })["status"]);
            }
            finally
            {
                // Restored so that later tests reach the bank server again.
                Environment.SetEnvironmentVariable(DBUtils.API_URL_SETTING, _bridge.ApiUrl);
            }
        }
    }
}
