using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service;
using Xunit;

namespace Talnotia.Tests
{
    /// <summary>The checks that the service makes before a job reaches the terminal.</summary>
    [Collection("bridge")]
    public class RequestChecksTests
    {
        private readonly BridgeFixture _bridge;

        public RequestChecksTests(BridgeFixture bridge)
        {
            _bridge = bridge;
        }

        /// <summary>
        /// Asserts failure and returns "code message", so callers can match on the code prefix or
        /// on the whole text.
        /// </summary>
        private string ErrorOf(JObject result)
        {
            Assert.False((bool)result["status"], result.ToString());
            return (string)result["response"]["Exception"]["ErrorCode"] + " " + (string)result["response"]["Exception"]["ErrorMessage"];
        }

        private string ErrorOf(string serviceName, object serviceParams)
        {
            return ErrorOf(_bridge.Post(serviceName, serviceParams));
        }

        [Fact]
        public void BadJsonMissingAndUnknownServiceName()
        {
            // Each check has its own code: an unparsable body gives E016, a missing service_params
            // gives E099, and an unknown service_name gives E098.
            Assert.StartsWith("E016", ErrorOf(_bridge.Send("{bad")));
            Assert.StartsWith("E099", ErrorOf(_bridge.Send("{\"service_name\": \"getInfo\"}")));
            Assert.StartsWith("E098", ErrorOf("noSuchService", new { }));
        }

        [Fact]
        public void CorsPreflightAndOrigins()
        {
            // Without an Origin header the preflight allows any origin.
            Assert.Equal("*", Options(null).Headers["Access-Control-Allow-Origin"]);
            Assert.Equal("POST", Options(null).Headers["Access-Control-Allow-Methods"]);

            // A page from an origin that the shop did not allow runs no job.
            WebException preflight = Assert.Throws<WebException>(() => Options("http://shop.example"));
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)preflight.Response).StatusCode);
            HttpWebRequest post = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:27028/");
            post.Method = "POST";
            post.Headers.Add("Origin", "http://shop.example");
            using (StreamWriter writer = new StreamWriter(post.GetRequestStream()))
            {
                writer.Write("{\"service_name\": \"getInfo\", \"service_params\": {}}");
            }
            WebException job = Assert.Throws<WebException>(() => post.GetResponse());
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)job.Response).StatusCode);

            // AllowedOrigins is a comma-separated list; here the matching entry is the second one.
            DBUtils.SetRegistry("AppSettings", "AllowedOrigins", "http://pos.example,http://shop.example");
            try
            {
                Assert.Equal("POST", Options("http://shop.example").Headers["Access-Control-Allow-Methods"]);
            }
            finally
            {
                // Reset to the empty value that the refusals above rely on.
                DBUtils.SetRegistry("AppSettings", "AllowedOrigins", "");
            }
        }

        /// <summary>
        /// Callers read only the headers; the response is disposed before it is returned.
        /// </summary>
        private static WebResponse Options(string origin)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:27028/");
            request.Method = "OPTIONS";
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            using (WebResponse response = request.GetResponse())
            {
                return response;
            }
        }

        [Fact]
        public void AmountsAndBillType()
        {
            // A missing amount gives E007. A negative, non-numeric or zero amount gives E018, the
            // same for sale, refund and cash back.
            Assert.Equal("E007 'amount' Параметрыг заавал дамжуулах шаардлагатай.", ErrorOf("doSaleTransaction", new { db_ref_no = "A1" }));
            Assert.StartsWith("E018 'amount'", ErrorOf("doSaleTransaction", new { amount = "-5", db_ref_no = "A1" }));
            Assert.StartsWith("E018 'amount'", ErrorOf("refundTransaction", new { amount = "abc", db_ref_no = "A1", rrn = "1" }));
            Assert.StartsWith("E018 'amount'", ErrorOf("cashBackTransaction", new { amount = "0", db_ref_no = "A1" }));
            // Refund checks rrn after amount, so a valid amount is given here.
            Assert.StartsWith("E007 'rrn'", ErrorOf("refundTransaction", new { amount = "10", db_ref_no = "A1" }));
            Assert.StartsWith("E018 'vatps_bill_type'", ErrorOf("doSaleTransaction", new { amount = "10", db_ref_no = "A1", vatps_bill_type = "2" }));
        }

        [Fact]
        public void SaleConfirmNeedsDdtdOrVatpsData()
        {
            // trace_no is checked before ddtd.
            Assert.StartsWith("E007 'trace_no'", ErrorOf("confirmSaleCompleted", new { db_ref_no = "A1", ddtd = "D" }));
            Assert.StartsWith("E007 'ddtd'", ErrorOf("confirmSaleCompleted", new { db_ref_no = "A1", trace_no = "1" }));
            // With is_vatps "1", a single bill needs vatps_bill_amount besides ddtd.
            Assert.StartsWith("E007 'vatps_bill_amount'", ErrorOf("confirmSaleCompleted", new { db_ref_no = "A1", trace_no = "1", ddtd = "D", is_vatps = "1" }));
            // Each vatps_data entry is checked. The index in the name is zero-based, so [1] is the
            // second entry, the one lacking an amount.
            Assert.StartsWith("E007 'vatps_data[1].vatps_bill_amount'", ErrorOf("confirmSaleCompleted", new
            {
                db_ref_no = "A1", trace_no = "1", is_vatps = "1",
                vatps_data = new object[] { new { ddtd = "D1", vatps_bill_amount = "1" }, new { ddtd = "D2" } }
            }));
        }

        [Fact]
        public void CashSaleNeedsBillIdSuffix()
        {
            // For a cash sale, the first missing field of an empty entry is billIdSuffix.
            Assert.StartsWith("E007 'vatps_data[0].billIdSuffix'", ErrorOf("doCashSaleComplete", new { db_ref_no = "A1", vatps_data = new[] { new { } } }));
        }

        [Fact]
        public void SaleLimitsAndRefusalOfTheHealthCheck()
        {
            // 50 is refused with E025 and 6,000,000 with E026. The comma form is read as an
            // amount, not refused with E018.
            Assert.StartsWith("E025", ErrorOf("doSaleTransaction", new { amount = "50", db_ref_no = "L1" }));
            Assert.StartsWith("E026", ErrorOf("doSaleTransaction", new { amount = "6,000,000", db_ref_no = "L2" }));

            string terminalId = DBUtils.ReadRegistry("AppSettings", "terminalID");
            // With an unknown terminal ID, the health check made before the sale refuses it with
            // E023.
            DBUtils.SetRegistry("AppSettings", "terminalID", "99999999");
            try
            {
                Assert.StartsWith("E023", ErrorOf("doSaleTransaction", new { amount = "500", db_ref_no = "L3" }));
            }
            finally
            {
                DBUtils.SetRegistry("AppSettings", "terminalID", terminalId);
            }
        }

        [Fact]
        public void TerminalJobsNeedInitialization()
        {
            string settings = DBUtils.ReadRegistry("DBSettings", "data");
            // With the stored settings empty, every terminal job gives E001. The other parameters
            // are complete, so no E007 comes first.
            DBUtils.SetRegistry("DBSettings", "data", "");
            try
            {
                Assert.StartsWith("E001", ErrorOf("doSaleTransaction", new { amount = "10", db_ref_no = "N1" }));
                Assert.StartsWith("E001", ErrorOf("confirmSaleCompleted", new { db_ref_no = "N1", trace_no = "1", ddtd = "D", is_vatps = "1", vatps_bill_amount = "1" }));
                Assert.StartsWith("E001", ErrorOf("voidTransaction", new { trace_no = "1", db_ref_no = "N1" }));
                Assert.StartsWith("E001", ErrorOf("refundTransaction", new { amount = "10", db_ref_no = "N1", rrn = "1" }));
                Assert.StartsWith("E001", ErrorOf("cashBackTransaction", new { amount = "10", db_ref_no = "N1" }));
                Assert.StartsWith("E001", ErrorOf("doSettlement", new { db_ref_no = "N1" }));
                Assert.StartsWith("E001", ErrorOf("doCashSaleComplete", new { db_ref_no = "N1" }));
                Assert.StartsWith("E001", ErrorOf("readBonusCard", new { db_ref_no = "N1", bonus_card_type = "x" }));
                Assert.StartsWith("E001", ErrorOf("readCardByNFC", new { nfc_card_type = "x" }));
                foreach (string service in new[] { "getLastTransaction", "getInfo", "getCitizenIdentityCard", "getSettlementDetail" })
                {
                    Assert.StartsWith("E001", ErrorOf(service, new { }));
                }
            }
            finally
            {
                DBUtils.SetRegistry("DBSettings", "data", settings);
            }
        }
    }
}
