using System.IO;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service;
using Xunit;

namespace Talnotia.Tests
{
    /// <summary>The library's own jobs, called as the example program calls them.</summary>
    [Collection("bridge")]
    public class LibraryJobsTests
    {
        private const string Key1 = "0123456789ABCDEFFEDCBA9876543210";
        private const string Key2 = "11111111111111111111111111111111";
        private const string Key3 = "22222222222222222222222222222222";
        private readonly BridgeFixture _bridge;

        public LibraryJobsTests(BridgeFixture bridge)
        {
            _bridge = bridge;
        }

        [Fact]
        public void ConfigureStoresThePort()
        {
            // Configure reports status as the string "True", not as a JSON boolean.
            Assert.Equal("True", (string)_bridge.ConfigureResult["status"]);
            Assert.Equal(_bridge.Port, DBUtils.ReadRegistry("AppSettings", "PortNumber"));
        }

        [Fact]
        public void InitializeStoresTheIssuedSettingsOnce()
        {
            Assert.True((bool)_bridge.InitResult["status"], _bridge.InitResult.ToString());
            string terminalId = (string)_bridge.InitResult["response"]["terminal_ID"];
            Assert.Equal(terminalId, DBUtils.ReadRegistry("AppSettings", "terminalID"));
            Assert.StartsWith("PP", DBUtils.ReadRegistry("AppSettings", "terminalSN"));
            // Once the settings are stored, the library refuses to initialize again.
            Assert.False(DBUtils.CanInitialize());

            // The same credentials a second time give E008 rather than a fresh initialization.
            JObject again = JObject.Parse(TalnoTiaTransaction.Initialize("C-1001", "R-2001", BridgeFixture.Email, BridgeFixture.Password, _bridge.Port));
            Assert.Equal("E008", (string)again["response"]["Exception"]["ErrorCode"]);

            // Bad credentials come back as a plain string in response, not as an Exception object
            // with a code.
            JObject refused = JObject.Parse(TalnoTiaTransaction.Initialize("C-1001", "R-2001", BridgeFixture.Email, "wrong", _bridge.Port));
            Assert.False((bool)refused["status"]);
            Assert.Equal("Нэвтрэх нэр эсвэл нууц үг буруу байна.", (string)refused["response"]);

            // The bank refuses to complete a second terminal on the same reader.
            string[] keys = { "DBSettings", "data", "AppSettings", "Indexes", "AppSettings", "terminalID" };
            // keys holds section/name pairs, so saved has 6 / 2 = 3 entries. Entry i is read from
            // keys[2i] and keys[2i+1].
            string[] saved = new string[keys.Length / 2];
            for (int i = 0; i < saved.Length; i++)
            {
                saved[i] = DBUtils.ReadRegistry(keys[2 * i], keys[2 * i + 1]);
            }
            // The terminal's state file is saved as well as the registry. Restoring both in
            // finally leaves the shared fixture initialized for the other tests.
            string state = File.ReadAllText(_bridge.TerminalStatePath);
            // Clearing the stored settings makes Initialize runnable again, here with other IDs.
            DBUtils.SetRegistry("DBSettings", "data", "");
            try
            {
                JObject incomplete = JObject.Parse(TalnoTiaTransaction.Initialize("C-1002", "R-2002", BridgeFixture.Email, BridgeFixture.Password, _bridge.Port));
                Assert.False((bool)incomplete["status"], incomplete.ToString());
                Assert.Equal("Энэ төхөөрөмж өөр терминалд бүртгэлтэй байна.", (string)incomplete["response"]);
            }
            finally
            {
                for (int i = 0; i < saved.Length; i++)
                {
                    DBUtils.SetRegistry(keys[2 * i], keys[2 * i + 1], saved[i]);
                }
                File.WriteAllText(_bridge.TerminalStatePath, state);
            }
        }

        [Fact]
        public void SetMasterKeyAnswersTheKeyCheckValue()
        {
            // On success the key check value is 6 characters long.
            JObject result = JObject.Parse(TalnoTiaTransaction.SetMasterKey(Key1, Key2, Key3, _bridge.Port));
            Assert.Equal("000", (string)result["response_code"]);
            Assert.Equal(6, ((string)result["key_check_value"]).Length);

            // A malformed first key is refused with E018.
            JObject refused = JObject.Parse(TalnoTiaTransaction.SetMasterKey("XYZ", Key2, Key3, _bridge.Port));
            Assert.Equal("E018", (string)refused["response"]["Exception"]["ErrorCode"]);
        }

        [Fact]
        public void WorkingKeyDownloadRelaysThroughEcr()
        {
            // The master key is set here again because test order is not fixed.
            TalnoTiaTransaction.SetMasterKey(Key1, Key2, Key3, _bridge.Port);
            // WorkingKeyDownload and EchoTest take no port; they use the one Configure stored.
            JObject result = JObject.Parse(TalnoTiaTransaction.WorkingKeyDownload());
            Assert.True((bool)result["status"], result.ToString());
            Assert.False(string.IsNullOrEmpty((string)result["response"]));
        }

        [Fact]
        public void EchoTestRelaysThroughIso()
        {
            JObject result = JObject.Parse(TalnoTiaTransaction.EchoTest("E-1"));
            Assert.True((bool)result["status"], result.ToString());
            Assert.Equal("000", (string)result["response"]["response_code"]);
            Assert.Equal("E-1", (string)result["response"]["db_ref_no"]);
        }

        [Fact]
        public void PinPadUpdateSendsTheNewVersionOnce()
        {
            // Unlike the other jobs, PinPadUpdate returns a JObject rather than JSON text.
            JObject result = TalnoTiaTransaction.PinPadUpdate();
            Assert.Equal("Програмын шинэчлэл амжилттай хийгдлээ.", (string)result["response"]);
            lock (_bridge.Server.InstalledVersions)
            {
                Assert.Equal(_bridge.Server.AvailableVersion, _bridge.Server.InstalledVersions["TALNOTIA_POS"]);
            }

            // With the offered version already installed, a second call reports that nothing newer
            // exists.
            JObject again = TalnoTiaTransaction.PinPadUpdate();
            Assert.Equal("Одоогоор програмын шинэ хувилбар гараагүй байна.", (string)again["response"]);

            // A terminal whose remote update is switched off refuses update mode: the update fails.
            string version = _bridge.Server.AvailableVersion;
            string state = File.ReadAllText(_bridge.TerminalStatePath);
            JObject locked = JObject.Parse(state);
            locked["remote_update"] = "off";
            File.WriteAllText(_bridge.TerminalStatePath, locked.ToString());
            // The offered version is raised by one (e.g. "7" becomes "8") so that an update is
            // offered. Otherwise the no-new-version path would run instead of the refusal.
            _bridge.Server.AvailableVersion = (int.Parse(version) + 1).ToString();
            try
            {
                JObject refused = TalnoTiaTransaction.PinPadUpdate();
                Assert.False((bool)refused["status"], refused.ToString());
                // The refusal is reported with the message mapped to response code "005".
                Assert.Equal(DBConstants.ResponseCodeMap["005"], (string)refused["response"]);
            }
            finally
            {
                _bridge.Server.AvailableVersion = version;
                File.WriteAllText(_bridge.TerminalStatePath, state);
            }
        }
    }
}
