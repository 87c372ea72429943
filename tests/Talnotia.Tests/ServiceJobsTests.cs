using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service;
using Xunit;

namespace Talnotia.Tests
{
    /// <summary>Every service_name, POSTed to the service's own listener as the POS does.</summary>
    [Collection("bridge")]
    public class ServiceJobsTests
    {
        private readonly BridgeFixture _bridge;

        public ServiceJobsTests(BridgeFixture bridge)
        {
            _bridge = bridge;
        }

        private static string NewRef()
        {
            // Eleven characters, "R" plus ten hex digits, fresh on every call, since a reused
            // db_ref_no is refused with E027 and tests would collide.
            return "R" + Guid.NewGuid().ToString("N").Substring(0, 10);
        }

        private JObject Approved(string serviceName, object serviceParams)
        {
            JObject result = _bridge.Post(serviceName, serviceParams);
            // The whole reply is the failure message, so a refused call shows its error code
            // rather than just "False".
            Assert.True((bool)result["status"], result.ToString());
            Assert.Equal("000", (string)result["response"]["response_code"]);
            return (JObject)result["response"];
        }

        private JObject Sale(string amount, object loyalty = null)
        {
            // A null loyalty argument sends loyalty_data as null, so the sale runs without
            // loyalty.
            return Approved("doSaleTransaction", new { amount, db_ref_no = NewRef(), loyalty_data = loyalty });
        }

        [Fact]
        public void SaleIsRegisteredAndItsRefNoIsNotTakenTwice()
        {
            string refNo = NewRef();
            JObject sale = Approved("doSaleTransaction", new { amount = "1,000.50", db_ref_no = refNo });
            Assert.Equal("1,000.50", (string)sale["amount"]);
            Assert.Equal(12, ((string)sale["rrn"]).Length);
            Assert.Null(sale["_id"]);
            // Lines is locked because the server fills it from its own listener thread.
            lock (_bridge.Server.Lines)
            {
                Assert.Equal(refNo, (string)_bridge.Server.Lines[refNo]["db_ref_no"]);
            }
            Assert.Contains(refNo, DBUtils.ReadRegistry("AppSettings", "LastSuccessTxn"));

            // The same db_ref_no is refused even with a different amount, so the duplicate check
            // is on the reference alone.
            JObject twice = _bridge.Post("doSaleTransaction", new { amount = "20", db_ref_no = refNo });
            Assert.Equal("E027", (string)twice["response"]["Exception"]["ErrorCode"]);

            JObject other = Sale("25,000.00", new { card_no = "LP-1" });
            Assert.Equal("25,000.00", (string)other["amount"]);
            Assert.NotEqual((string)sale["trace_no"], (string)other["trace_no"]);
            Assert.Equal("LP-1", (string)other["lp_data"]["card_no"]);
            // The "250" is the bonus expected for this 25,000.00 sale; it changes if the amount
            // does.
            Assert.Equal("250", (string)other["lp_res_data"]["bonus_point"]);
        }

        [Fact]
        public void ConfirmSaleCompletedWithVatListWithOneBillAndWithoutVat()
        {
            JObject sale = Sale("3,000");
            // The same sale is confirmed three ways: a vatps_data list, one bill given in flat
            // fields, and no is_vatps at all.
            JObject list = Approved("confirmSaleCompleted", new
            {
                db_ref_no = (string)sale["db_ref_no"], trace_no = (string)sale["trace_no"], is_vatps = "1",
                vatps_data = new[]
                {
                    new { ddtd = "DDTD-1", vatps_bill_amount = "1,000", vatps_lottery = "AB123" },
                    new { ddtd = "DDTD-2", vatps_bill_amount = "2,000", vatps_lottery = "AB124" }
                }
            });
            Assert.Equal("000", (string)list["ebarimt_response_code"]);

            JObject one = Approved("confirmSaleCompleted", new
            {
                db_ref_no = (string)sale["db_ref_no"], trace_no = (string)sale["trace_no"], is_vatps = "1",
                ddtd = "DDTD-3", vatps_bill_amount = "3,000", vatps_lottery = "AB125"
            });
            Assert.Equal((string)DBConstants.EbarimtResponseCodeMap["000"], (string)one["ebarimt_rsp_msg"]);

            JObject backend = Approved("confirmSaleCompleted", new { db_ref_no = (string)sale["db_ref_no"], trace_no = (string)sale["trace_no"], ddtd = "DDTD-4" });
            Assert.Equal((string)sale["db_ref_no"], (string)backend["db_ref_no"]);

            // A reference never sold gives status false with response code 025 and no exception.
            JObject unknown = _bridge.Post("confirmSaleCompleted", new { db_ref_no = NewRef(), trace_no = "1", ddtd = "DDTD-5" });
            Assert.False((bool)unknown["status"]);
            Assert.Equal("025", (string)unknown["response"]["response_code"]);
        }

        [Fact]
        public void VoidOfASaleAndOfAnUnknownTrace()
        {
            JObject sale = Sale("700");
            JObject voided = Approved("voidTransaction", new { trace_no = (string)sale["trace_no"], db_ref_no = NewRef() });
            Assert.Equal((string)sale["rrn"], (string)voided["rrn"]);

            // A second void of the same trace gives 025, so a voided sale can no longer be found
            // for void.
            JObject again = _bridge.Post("voidTransaction", new { trace_no = (string)sale["trace_no"], db_ref_no = NewRef() });
            Assert.Equal("025", (string)again["response"]["response_code"]);
        }

        [Fact]
        public void RefundOfASale()
        {
            JObject sale = Sale("900");
            string refNo = NewRef();
            JObject refund = Approved("refundTransaction", new { rrn = (string)sale["rrn"], db_ref_no = refNo, amount = "400" });
            // The amount comes back formatted with two decimals ("400" becomes "400.00"), while a
            // sale echoes "1,000.50" as sent.
            Assert.Equal("400.00", (string)refund["amount"]);
            JObject twice = _bridge.Post("refundTransaction", new { rrn = (string)sale["rrn"], db_ref_no = refNo, amount = "400" });
            Assert.Equal("E027", (string)twice["response"]["Exception"]["ErrorCode"]);
        }

        [Fact]
        public void CashBack()
        {
            string refNo = NewRef();
            Assert.Equal("5,000.00", (string)Approved("cashBackTransaction", new { amount = "5000", db_ref_no = refNo })["amount"]);
            Assert.Contains(refNo, DBUtils.ReadRegistry("AppSettings", "LastSuccessTxn"));
        }

        [Fact]
        public void LastTransactionIsTheLastSale()
        {
            JObject sale = Sale("1,234.56");
            // This holds only if no other sale runs between the two calls, which the shared
            // collection ensures by running its tests one at a time.
            JObject last = Approved("getLastTransaction", new { });
            Assert.Equal((string)sale["trace_no"], (string)last["trace_no"]);
            Assert.Equal("1,234.56", (string)last["amount"]);
        }

        [Fact]
        public void InfoGivesTheStoredIds()
        {
            JObject info = _bridge.Post("getInfo", new { });
            Assert.Equal((string)_bridge.InitResult["response"]["terminal_ID"], (string)info["response"]["terminal_id"]);
            Assert.Equal(DBUtils.ReadRegistry("AppSettings", "terminalSN"), (string)info["response"]["terminal_sn"]);
        }

        [Fact]
        public void CitizenIdentityCard()
        {
            Assert.Equal("УБ90010112", (string)Approved("getCitizenIdentityCard", new { })["register_no"]);

            // With no card in the reader the terminal never answers: the call ends with E017 after its wait.
            string state = File.ReadAllText(_bridge.TerminalStatePath);
            JObject noCard = JObject.Parse(state);
            noCard["card"]["register_no"] = "";
            File.WriteAllText(_bridge.TerminalStatePath, noCard.ToString());
            try
            {
                JObject waited = _bridge.Post("getCitizenIdentityCard", new { });
                Assert.Equal("E017", (string)waited["response"]["Exception"]["ErrorCode"]);
            }
            finally
            {
                // The card is restored in finally so that later tests in the collection still read
                // one even when the assert fails.
                File.WriteAllText(_bridge.TerminalStatePath, state);
            }
        }

        [Fact]
        public void SettlementDetailListsTheTransactions()
        {
            JObject sale = Sale("450");
            JObject detail = Approved("getSettlementDetail", new { });
            Assert.Contains(detail["transactions"], t => (string)t["trace_no"] == (string)sale["trace_no"] && (string)t["amount"] == "450.00");
        }

        [Fact]
        public void ReadCardByNfc()
        {
            JObject card = Approved("readCardByNFC", new { nfc_card_type = "mifare" });
            Assert.Equal(16, ((string)card["card_uid"]).Length);
        }

        [Fact]
        public void SettlementWithTheTerminalsTotals()
        {
            Sale("100");
            // Totals that don't match give 095, and that reply carries the terminal's own counts
            // and totals, which are sent back below.
            JObject wrong = _bridge.Post("doSettlement", new { db_ref_no = NewRef(), sale_count = "999", sale_total = "1" });
            Assert.Equal("095", (string)wrong["response"]["response_code"]);

            JObject settled = Approved("doSettlement", new
            {
                db_ref_no = NewRef(), sale_count = (string)wrong["response"]["sale_count"], sale_total = (string)wrong["response"]["sale_total"],
                void_count = (string)wrong["response"]["void_count"], void_total = (string)wrong["response"]["void_total"]
            });
            Assert.Equal((string)wrong["response"]["sale_total"], (string)settled["sale_total"]);
            // Settlement empties the detail list, so a test that looks for its sale there must
            // make the sale after any settlement.
            Assert.Empty(Approved("getSettlementDetail", new { })["transactions"]);
        }

        [Fact]
        public void CashSaleComplete()
        {
            Approved("doCashSaleComplete", new { db_ref_no = NewRef(), vatps_data = new[] { new { billIdSuffix = "01" } }, loyalty_data = new { card_no = "LP-2" } });
        }

        [Fact]
        public void ReadBonusCard()
        {
            string refNo = NewRef();
            JObject card = Approved("readBonusCard", new { db_ref_no = refNo, bonus_card_type = "loyalty" });
            Assert.StartsWith("9496", (string)card["bonus_card_no"]);
            Assert.Contains(refNo, DBUtils.ReadRegistry("AppSettings", "LastSuccessTxn"));
        }

        [Fact]
        public void TimerSendsTheLogToTheBank()
        {
            _bridge.Post("getInfo", new { });
            Func<bool> synced = () =>
            {
                lock (_bridge.Server.Logs)
                {
                    // A log entry whose message starts with "requestBody" marks that the timer has
                    // sent the log.
                    return _bridge.Server.Logs.Any(entry => ((string)entry["message"]).StartsWith("requestBody"));
                }
            };
            // Polls once a second for up to 80 seconds, since the timer runs on its own schedule
            // after startup.
            for (int i = 0; i < 80 && !synced(); i++)
            {
                Thread.Sleep(1000);
            }
            Assert.True(synced());
        }
    }
}
