/*
 * Static entry points that create a TalnoTiaFeedback keyed by one of two service-name constants,
 * then forward the caller's JSON to it.
 */
using Talnotia.Bridge.Service;

namespace Talnotia.Backend.Service
{
    public class DBFeedback
    {
        /// <summary>
        /// These constants are the exact strings the TalnoTiaFeedback constructor compares against
        /// to pick an endpoint, so both sides must keep using them.
        /// </summary>
        public const string LANTATEC_LINE_REGISTER = "LineRegister";
        public const string LANTATEC_LINE_COMPLETE = "LineComplete";

        /// <summary>
        /// Each call builds a new TalnoTiaFeedback, so the registry settings are reread every time.
        /// </summary>
        public static void LantatecLineRegister(string jsonData)
        {
            TalnoTiaFeedback TalnoTiaFeedbackObj = new TalnoTiaFeedback(DBFeedback.LANTATEC_LINE_REGISTER);
            TalnoTiaFeedbackObj.LantatecLineRegister(jsonData);
        }
        /// <summary>
        /// Returns the response serialized as JSON text; if the HTTP call fails, the empty JObject
        /// is returned as "{}".
        /// </summary>
        public static string LantatecLineComplete(string jsonData)
        {
            TalnoTiaFeedback TalnoTiaFeedbackObj = new TalnoTiaFeedback(DBFeedback.LANTATEC_LINE_COMPLETE);
            return TalnoTiaFeedbackObj.LantatecLineComplete(jsonData).ToString();
        }
    }
}
