/*
 * Declares nested property containers whose snake_case property names become the JSON keys when
 * Newtonsoft.Json serializes them, with JObject and JArray fields for parts whose shape is left
 * open. Every amount, count and flag is a string, so these values appear in JSON as quoted
 * strings, not numbers or booleans. Unset properties stay null unless they have an initializer.
 */
using Talnotia.Bridge.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace ElviZa
{
    class DBJsonStructure
    {
        public class JsonSaleStructure
        {
            public string db_ref_no { get; set; }
            public string amount { get; set; }
            /// <summary>
            /// Defaults to "1", and pan defaults to an empty string, so both have a value even when
            /// the caller never assigns them.
            /// </summary>
            public string vatps_bill_type { get; set; } = "1";
            public string pan { get; set; } = "";
            /// <summary>
            /// A raw JObject, so any nested shape passes through unchanged.
            /// </summary>
            public JObject loyalty_data { get; set; }

            public JObject additional_data { get; set; }
        }

        public class JsonVoidStructure
        {
            public string trace_no { get; set; }
            public string db_ref_no { get; set; }
        }

        public class JsonRefundStructure
        {
            public string rrn { get; set; }
            public string db_ref_no { get; set; }
            public string amount { get; set; }
        }

        public class JsonCashBackStructure
        {
            public string amount { get; set; }
            public string db_ref_no { get; set; }
        }

        public class JsonSettlementStructure
        {
            public string db_ref_no { get; set; }
            /// <summary>
            /// The counts and totals are strings, so a count of 3 is written as "3", not 3.
            /// </summary>
            public string sale_count { get; set; }
            public string sale_total { get; set; }
            public string void_count { get; set; }
            public string void_total { get; set; }
        }

        public class JsonSaleCompleteStructure
        {
            public string db_ref_no { get; set; }
            /// <summary>
            /// Defaults to "0" as a string, not a bool.
            /// </summary>
            public string is_vatps { get; set; } = "0";
            public string trace_no { get; set; }
            public string ddtd { get; set; }
            /// <summary>
            /// Pins the JSON key to "vatps_data", so renaming the property leaves the key
            /// unchanged.
            /// </summary>
            [JsonProperty("vatps_data")]
            public List<JsonDataStructure.JsonVatpsData> vatps_data { get; set; }
            public string vatps_bill_amount { get; set; }
            public string vatps_lottery { get; set; }
            
            /// <summary>
            /// An untyped array, passed through as given.
            /// </summary>
            public JArray ebarimt_data { get; set; }
        }

        public class JsonCashSaleStructure
        {
            public string db_ref_no { get; set; }
            /// <summary>
            /// Its list elements are JsonVatpsDataStructure, a different type from JsonVatpsData in
            /// the class above.
            /// </summary>
            public List<JsonDataStructure.JsonVatpsDataStructure> vatps_data { get; set; }
            public JObject loyalty_data { get; set; }
        }

        public class JsonReadNFCStructure
        {
            public string nfc_card_type { get; set; }
        }
        public class JsonReadBonusCardtructure
        {
            public string db_ref_no { get; set; }
            public string bonus_card_type { get; set; }
        }
    }
}
