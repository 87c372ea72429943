using System;
using Newtonsoft.Json.Linq;

namespace Talnotia.Bridge.Service.DBExceptions
{
    /// <summary>
    /// Every failure of a job is reported with one of the codes of DBConstants.DBErrorCodeMap.
    /// The text is the map's message unless the caller passes its own (E023 passes the bank's).
    /// </summary>
    public class DBTransactionException : Exception
    {
        private string _errorCode;
        private string _errorMessage;

        public DBTransactionException(string errorCode) : this(errorCode, "" + DBConstants.DBErrorCodeMap[errorCode])
        {
        }

        public DBTransactionException(string errorCode, Exception innerException)
            : base("" + DBConstants.DBErrorCodeMap[errorCode], innerException)
        {
            _errorCode = errorCode;
            _errorMessage = "" + DBConstants.DBErrorCodeMap[errorCode];
        }

        public DBTransactionException(string errorCode, string errorMessage) : base(errorMessage)
        {
            _errorCode = errorCode;
            _errorMessage = errorMessage;
        }

        public string get_error_msg()
        {
            return _errorMessage;
        }

        public JObject ToJson()
        {
            return new JObject(new JProperty("Exception", new JObject(
                new JProperty("ErrorCode", _errorCode),
                new JProperty("ErrorMessage", _errorMessage))));
        }
    }
}
