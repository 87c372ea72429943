/*
 * Sends line register and line complete payloads to a remote endpoint. The constructor decrypts
 * the DBSettings registry value and uses its mode and the service name to pick a production or
 * test URL. Each method then gets an access token from DBTransaction and wraps the caller's JSON
 * under "hdr". It sends the result through DBUtils.GetTalnotiaHttpResponse. A failure to get the
 * token is only logged, and the request still goes out.
 */
using System;
using Talnotia.Bridge.Service;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Talnotia.Backend.Service
{
    /// <summary>
    /// Class for feedback.Connection not directly with backend service(Device).
    /// Через dll connection 
    /// </summary>
    public class TalnoTiaFeedback
    {
        /// <summary>
        /// Set only in the constructor; it stays null for any service name other than the two
        /// constants.
        /// </summary>
        private string _apiUrl;

        public TalnoTiaFeedback(string serviceName)
        {
            // Reads the stored value, decrypts it with the public key and parses it; a missing
            // value or invalid JSON makes construction throw.
            JObject DBSettings = JObject.Parse(DBUtils.Decrypt(DBUtils.ReadRegistry("DBSettings",
                        "data"),
                        DBUtils.GetPublicKey(false), false));

            if (serviceName == DBFeedback.LANTATEC_LINE_REGISTER)
            {
                // This is an exact, case-sensitive match, so any mode other than "prod", including
                // "Prod", selects the test endpoint.
                if ("prod" == DBSettings["mode"].ToString())
                {
                    _apiUrl = "https://api.example/card_read/register";
                } 
                else
                {
                    _apiUrl = "https://api-test.example/card_read/register";
                }
            }
            else if (serviceName == DBFeedback.LANTATEC_LINE_COMPLETE)
            {
                if ("prod" == DBSettings["mode"].ToString())
                {
                    _apiUrl = "https://api.example/card_read/complete";
                }
                else
                {
                    _apiUrl = "https://api-test.example/card_read/complete";
                }
            }
        }


        /// <summary>
        /// The HTTP call is not wrapped in a try, so its exceptions reach the caller, and its
        /// response is discarded.
        /// </summary>
        public void LantatecLineRegister(string jsonData)
        {
            DBTransaction TransactionObj = new DBTransaction("");
            string AccessToken= "";

            try
            {
                // If this throws, the error is logged and AccessToken keeps its initial value for
                // the request below.
                AccessToken = TransactionObj.getAccessToken();
            } catch (Exception e)
            {
                DBUtils.WriteLog("LineRegister: " + e.ToString(),
                                                    EventLogEntryType.Error);
            }
            // Example: jsonData {"id":"7"} is sent as {"hdr":{"id":"7"}}; jsonData must be a JSON
            // object, or JObject.Parse throws.
            DBUtils.GetTalnotiaHttpResponse(new JObject(new JProperty("hdr", JObject.Parse(jsonData))), _apiUrl, AccessToken);            
        }

        /// <summary>
        /// Returns the endpoint's response, or an empty JObject if sending failed.
        /// </summary>
        public JObject LantatecLineComplete(string jsonData)
        {
            JObject DBSettings = JObject.Parse(DBUtils.Decrypt(DBUtils.ReadRegistry("DBSettings",
                        "data"),
                        DBUtils.GetPublicKey(false), false));

            JObject response = new JObject();

            DBTransaction TransactionObj = new DBTransaction("");
            string AccessToken = "";
            
            try
            {
                AccessToken = TransactionObj.getAccessToken();
            }
            catch (Exception e)
            {
                DBUtils.WriteLog("LineComplete : " + e.ToString(),
                                                    EventLogEntryType.Error);
            }

            // Parsing happens outside the try below, so malformed jsonData throws to the caller
            // instead of being logged.
            JObject data = new JObject(new JProperty("hdr", JObject.Parse(jsonData)));

            try {                                            
                // On any exception response keeps the empty JObject created above, so the caller
                // gets an empty result rather than an error.
                response = DBUtils.GetTalnotiaHttpResponse(data, _apiUrl, AccessToken);
            }
            catch(Exception e)
            {
                DBUtils.WriteLog("LineComplete : " + e.ToString(),
                                                    EventLogEntryType.Error);
            }

            return response;
        }
    }
}
