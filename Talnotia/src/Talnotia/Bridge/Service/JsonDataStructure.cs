/*
 * Plain data types, nested in one public container, that map the JSON and XML payloads exchanged
 * between the service and the backend. Each response wrapper has the same three parts: a string
 * status_code, a JsonMsg, and a ret payload whose type depends on the call. No JSON renaming
 * attributes are shown, so the property names, including their casing and underscores, act as the
 * keys. JsonGETToken is the only type with behaviour; it builds a token request from the
 * credentials carried in a JsonRet.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;

namespace Talnotia.Bridge.Service
{
    /// <summary>
    /// Class jasonData-g bichsen structure zalgaj ustgah class
    /// </summary>
    public class JsonDataStructure
    {
        /// <summary>
        /// The container class is public, so the nested public types are visible to the service
        /// and the backend client too.
        /// </summary>
        public JsonDataStructure() { }
        /// <summary>
        /// ElviZa.exe deer huleen avdag GET uurchluluhud ashiglagdana
        /// </summary>
        [Serializable]
        [XmlRoot("jsonInitialToken")]
        public class JsonInitialToken
        {            
            /// <summary>
            /// XmlElement fixes the element name inside the jsonInitialToken root, so the name does
            /// not depend on the property's name.
            /// </summary>
            [XmlElement("initial_token")]
            public string initial_token { get; set; }
        }

        /// <summary>
        /// ElviZa.exe deer update terminal hiisen request jasonData-g parseh jason ruu structure-ruu ni zalgaj chadna
        /// darij backend hereglene
        /// </summary>
        [Serializable]        
        public class JsonMsg
        {
            /// <summary>
            /// JsonMsg is reused as the msg part of all four response wrappers in this container.
            /// </summary>
            public string body { get; set; }            
            public string level { get; set; }            
            public string code { get; set; }
        }

        /// <summary>
        /// ElviZa.exe deer update terminal hiisen request jasonData-g parseh jason ruu structure-ruu ni zalgaj chadna
        /// darij backend hereglene.
        /// </summary>
        [Serializable]
        [XmlRoot("ret")]
        public class JsonRet
        {
            /// <summary>
            /// Every field is a string, so numeric or hex values arrive as text and the caller must
            /// convert them; setValueFromRet copies only auth_user and auth_pass.
            /// </summary>
            public string auth_user { get; set; }            
            public string auth_pass { get; set; }            
            public string public_key { get; set; }            
            public string terminal_ID { get; set; }            
            public string merchant_ID { get; set; }
            public string mode { get; set; }
            public string network_encryption_key { get; set; }
            public string board_ID { get; set; }
            public string provider_type { get; set; }
            public string merchant_name { get; set; }
            public string merchant_name_hex { get; set; }
        }

        /// <summary>
        /// Class update terminal hiisen järled ElviZa.exe deer huleen avdag response class
        /// </summary>
        [Serializable]        
        public class JsonResponse
        {
            /// <summary>
            /// The status code is kept as text, not as an int, so comparisons against it must be
            /// string comparisons.
            /// </summary>
            public string status_code { get; set; }            
            public JsonMsg msg { get; set; }            
            public JsonRet ret { get; set; }
        }

        /// <summary>
        /// Uses the same XmlRoot name "ret" as JsonRet, so the XML root element alone cannot tell
        /// the two apart.
        /// </summary>
        [Serializable]
        [XmlRoot("ret")]
        public class JsonISO
        {
            public string DB98 { get; set; }
            public string _id { get; set; }
            public string response_msg { get; set; }
            /// <summary>
            /// A JObject keeps this nested content as an untyped JSON tree, so its shape is not
            /// checked when the response is parsed.
            /// </summary>
            public JObject lp_res_data { get; set; }
        }

        /// <summary>
        /// Same wrapper shape as JsonResponse, with ret holding a JsonISO.
        /// </summary>
        [Serializable]
        public class JsonISOResponse
        {
            public string status_code { get; set; }
            public JsonMsg msg { get; set; }
            public JsonISO ret { get; set; }
        }

        /// <summary>
        /// Same _id and response_msg pair as JsonISO, but the payload is a single ecr_data string
        /// rather than a JSON tree.
        /// </summary>
        public class JsonECR
        {
            public string ecr_data { get; set; }
            public string _id { get; set; }
            public string response_msg { get; set; }
        }

        /// <summary>
        /// Same wrapper shape again, with ret holding a JsonECR.
        /// </summary>
        public class JsonECRResponse
        {
            public string status_code { get; set; }
            public JsonMsg msg { get; set; }
            public JsonECR ret { get; set; }
        }

        /// <summary>
        /// All three values are strings and carry no serialization attributes.
        /// </summary>
        public class JsonVatpsData
        {
            public string ddtd { get; set; }
            public string vatps_bill_amount { get; set; }
            public string vatps_lottery { get; set; }
        }

        public class JsonVatpsDataStructure
        {
            public string billIdSuffix { get; set; }
        }

        /// <summary>
        /// expires_in is a string, so a caller must parse it before doing any time arithmetic.
        /// </summary>
        [Serializable]
        [XmlRoot("jsonToken")]
        public class JsonToken
        {
            public string expires_in { get; set; }
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public string scope { get; set; }
            public string token_type { get; set; }
        }

        /// <summary>
        /// Token response wrapper, with ret holding a JsonToken.
        /// </summary>
        [Serializable]
        [XmlRoot("jsonTokenResponse")]
        public class JsonTokenResponse
        {
            public string status_code { get; set; }
            public JsonMsg msg { get; set; }
            public JsonToken ret { get; set; }
        }

        /// <summary>
        /// Request body for obtaining a token; fill it through setValueFromRet before serializing.
        /// </summary>
        public class JsonGETToken
        {
            public string auth_user { get; set; }
            public string auth_pass { get; set; }  
            public string client_secret { get; set; }  
            public string client_id { get; set; }

            /// <summary>
            /// Copies only the user and password from ret and sets the client fields to fixed
            /// constants; ret must not be null, and every other JsonRet field is ignored.
            /// </summary>
            public void setValueFromRet(JsonRet ret)
            {
                this.auth_user = ret.auth_user;
                this.auth_pass = ret.auth_pass;
                this.client_secret = "<CLIENT_SECRET>";
                this.client_id = "<CLIENT_ID>";
            }
        }

        /// <summary>
        /// XmlSerializer writes elements in declaration order, so DB82 is written before DB41 and
        /// DB3C, not in ascending tag order.
        /// </summary>
        [Serializable]
        [XmlRoot("tlv")]
        public class JsonTLV
        {
            public string DB02 { get; set; }
            public string DB04 { get; set; }
            public string DB0B { get; set; }
            public string DB0C { get; set; }
            public string DB0D { get; set; }
            public string DB0E { get; set; }
            public string DB16 { get; set; }
            public string DB25 { get; set; }
            public string DB26 { get; set; }
            public string DB27 { get; set; }
            public string DB28 { get; set; }
            public string DB29 { get; set; }
            public string DB2A { get; set; }            
            public string DB82 { get; set; }
            public string DB41 { get; set; }
            public string DB3C { get; set; }
            public string DB81 { get; set; }
            public string DB36 { get; set; }
            
        }
    }
}
