// STAND-IN for the bank's and the backend's HTTPS servers (terminal setup, OAuth, health check,
// card_read, ECR, update packages, log sync). It keeps all its state in memory and listens on
// plain HTTP; the bridge reaches it through TALNOTIA_API_URL, which keeps only each URL's path.
// Every answer is computed from the request and this state. Key scheme, hex, TLVs and frames
// come from Talnotia's DBUtils, so both sides share one implementation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service;

public class BankServer
{
    private class Terminal
    {
        public string Id, MerchantId, MerchantName, User, Pass, NetworkKey, MacAddress, ReaderId, WorkingKey;
    }

    private class Txn
    {
        public string Rrn, ApprovalCode, Type, TerminalId, Pan;
        public decimal Amount;
        public bool Voided;
        public JArray Ebarimt;
    }

    private static readonly CultureInfo EN_US = new CultureInfo("en-US");
    private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();
    private const string BAD_TOKEN = "Токен буруу байна.";

    private readonly string _email, _password;
    private readonly object _sync = new object();
    private readonly Dictionary<string, Terminal> _terminals = new Dictionary<string, Terminal>();
    private readonly Dictionary<string, Terminal> _tokens = new Dictionary<string, Terminal>();
    private readonly Dictionary<string, Txn> _txns = new Dictionary<string, Txn>();
    private int _terminalCounter;
    private HttpListener _listener;
    private Thread _thread;

    /// <summary>Log entries received by /terminal/log. Lock it while reading during a run.</summary>
    public readonly List<JObject> Logs = new List<JObject>();
    /// <summary>Card lines registered by /card_read/register, by db_ref_no. Lock it while reading during a run.</summary>
    public readonly Dictionary<string, JObject> Lines = new Dictionary<string, JObject>();
    /// <summary>Versions told by /terminal_application_get_complete, by appname. Lock it while reading during a run.</summary>
    public readonly Dictionary<string, string> InstalledVersions = new Dictionary<string, string>();
    /// <summary>The terminal application version that the update endpoints offer.</summary>
    public string AvailableVersion = "106";

    public BankServer(string email, string password)
    {
        _email = email;
        _password = password;
    }

    public void Start(string prefix)
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        _thread = new Thread(Listen) { IsBackground = true, Name = "BankServer" };
        _thread.Start();
    }

    public void Stop()
    {
        HttpListener listener = _listener;
        _listener = null;
        if (listener != null)
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }

    private void Listen()
    {
        while (true)
        {
            HttpListener listener = _listener;
            if (listener == null || !listener.IsListening)
            {
                return;
            }
            HttpListenerContext context;
            try
            {
                context = listener.GetContext();
            }
            catch (Exception)
            {
                if (_listener == null) return;
                continue;
            }
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath.TrimEnd('/');
        string status;
        try
        {
            status = Dispatch(path, context);
        }
        catch (Exception e)
        {
            status = "error (" + e.GetType().Name + ": " + e.Message + ")";
            try { WriteJson(context.Response, Error("Серверийн дотоод алдаа.", "E_INTERNAL")); } catch { }
        }
        finally
        {
            try { context.Response.Close(); } catch { }
        }
        Console.WriteLine(context.Request.HttpMethod + " " + path + " -> " + status);
    }

    private string Dispatch(string path, HttpListenerContext context)
    {
        HttpListenerRequest req = context.Request;
        HttpListenerResponse res = context.Response;
        bool post = req.HttpMethod == "POST";
        JObject reply;
        if (!post && req.HttpMethod == "GET" && path == "/terminal_application_get")
        {
            return AppGet(req, res);
        }
        if (!post && req.HttpMethod == "GET" && path == "/terminal_application_get_complete")
        {
            return AppGetComplete(req, res);
        }
        if (!post && req.HttpMethod == "GET" && path == "/terminal_application_check")
        {
            reply = AppCheck(req);
        }
        else if (post && IsPostPath(path))
        {
            JObject hdr;
            try
            {
                string text;
                using (StreamReader reader = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    text = reader.ReadToEnd();
                }
                hdr = JObject.Parse(text)["hdr"] as JObject ?? new JObject();
            }
            catch (Exception)
            {
                hdr = null;
            }
            if (hdr == null)
            {
                reply = Error("Хүсэлтийн өгөгдөл буруу байна.", "E_REQUEST");
            }
            else if (path == "/terminal/initial_sequence")
            {
                reply = InitialSequence(hdr);
            }
            else if (path == "/oauth/token")
            {
                reply = OAuthToken(hdr);
            }
            else
            {
                Terminal terminal = TokenTerminal(req);
                if (terminal == null)
                {
                    reply = Error(BAD_TOKEN, "E_TOKEN");
                }
                else
                {
                    switch (path)
                    {
                        case "/terminal/initial_sequence/complete": reply = InitialComplete(terminal, hdr); break;
                        case "/hc": reply = HealthCheck(terminal, hdr); break;
                        case "/card_read/send": reply = CardReadSend(terminal, hdr); break;
                        case "/ecr": reply = Ecr(terminal, hdr); break;
                        case "/card_read/register": reply = Register(hdr); break;
                        case "/card_read/complete": reply = Complete(hdr); break;
                        default: reply = TerminalLog(hdr); break;
                    }
                }
            }
        }
        else
        {
            res.StatusCode = 404;
            return "404";
        }
        WriteJson(res, reply);
        return "" + reply["status_code"];
    }

    private static bool IsPostPath(string path)
    {
        switch (path)
        {
            case "/terminal/initial_sequence":
            case "/terminal/initial_sequence/complete":
            case "/oauth/token":
            case "/hc":
            case "/card_read/send":
            case "/ecr":
            case "/card_read/register":
            case "/card_read/complete":
            case "/terminal/log":
                return true;
        }
        return false;
    }

    #region Endpoints

    private JObject InitialSequence(JObject hdr)
    {
        string[] fields = { "contract_no", "request_no", "email", "password" };
        if (fields.Any(f => string.IsNullOrEmpty(Str(hdr, f))) || Str(hdr, "email") != _email || Str(hdr, "password") != _password)
        {
            return Error("Нэвтрэх нэр эсвэл нууц үг буруу байна.", "E_LOGIN");
        }
        Terminal t;
        lock (_sync)
        {
            _terminalCounter++;
            t = new Terminal
            {
                Id = "1300" + (_terminalCounter % 10000).ToString("0000"),
                MerchantId = RandomDigits(15),
                MerchantName = "Talnotia Shop",
                User = "u" + RandomHex(8),
                Pass = RandomHex(16),
                NetworkKey = RandomHex(32).ToUpperInvariant()
            };
            _terminals[t.Id] = t;
        }
        return Ok(new JObject
        {
            ["auth_user"] = t.User,
            ["auth_pass"] = t.Pass,
            ["public_key"] = "",
            ["terminal_ID"] = t.Id,
            ["merchant_ID"] = t.MerchantId,
            ["mode"] = "test",
            ["network_encryption_key"] = t.NetworkKey,
            ["provider_type"] = "normal",
            ["merchant_name"] = t.MerchantName,
            ["merchant_name_hex"] = DBUtils.byteToString(Encoding.UTF8.GetBytes(t.MerchantName)),
            ["group"] = "Talnotia MSP",
            ["username"] = _email
        }, "Терминал амжилттай бүртгэгдлээ.");
    }

    private JObject InitialComplete(Terminal t, JObject hdr)
    {
        lock (_sync)
        {
            // A reader serves one terminal only.
            if (_terminals.Values.Any(x => x != t && x.ReaderId == Str(hdr, "reader_id")))
            {
                return Error("Энэ төхөөрөмж өөр терминалд бүртгэлтэй байна.", "E_READER");
            }
            t.MacAddress = Str(hdr, "mac_address");
            t.ReaderId = Str(hdr, "reader_id");
        }
        return Ok(new JObject { ["response_code"] = "000", ["reader_id"] = t.ReaderId });
    }

    private JObject OAuthToken(JObject hdr)
    {
        string user = Str(hdr, "auth_user"), pass = Str(hdr, "auth_pass");
        lock (_sync)
        {
            Terminal t = _terminals.Values.FirstOrDefault(x => !string.IsNullOrEmpty(user) && x.User == user && x.Pass == pass);
            if (t == null)
            {
                return Error("Нэвтрэх нэр эсвэл нууц үг буруу байна.", "E_LOGIN");
            }
            string token = RandomHex(32);
            // The token is kept until the process ends, although the reply gives expires_in as
            // 3600 seconds, which under OAuth marks the token as expired after that time. The
            // refresh token is never stored, so it cannot be exchanged for a new token here.
            _tokens[token] = t;
            return Ok(new JObject
            {
                ["access_token"] = token,
                ["expires_in"] = "3600",
                ["refresh_token"] = RandomHex(32),
                ["scope"] = "pos",
                ["token_type"] = "Bearer"
            });
        }
    }

    private JObject HealthCheck(Terminal t, JObject hdr)
    {
        string terminalId = Str(hdr, "terminal_ID");
        if (!string.IsNullOrEmpty(terminalId) && terminalId != t.Id)
        {
            return Ok(new JObject { ["response_code"] = "003", ["response_msg"] = ResponseMsg("003") });
        }
        return Ok(new JObject
        {
            ["response_code"] = "000",
            ["response_msg"] = "Холболт хэвийн.",
            ["info"] = new JObject
            {
                ["one_time_max_limit"] = "5000000",
                ["one_time_min_limit"] = "100",
                ["update_package_size"] = "96",
                ["provider_type"] = "normal",
                ["merchant_name"] = t.MerchantName
            }
        });
    }

    private JObject CardReadSend(Terminal t, JObject hdr)
    {
        JObject iso;
        JArray ebarimt = null;
        Dictionary<string, string> f = new Dictionary<string, string>();
        try
        {
            iso = JObject.Parse(Open(Str(hdr, "iso_data_1"), t.NetworkKey));
            if (!string.IsNullOrEmpty(Str(hdr, "ebarimt_data_1")))
            {
                ebarimt = JArray.Parse(Open(Str(hdr, "ebarimt_data_1"), t.NetworkKey));
            }
            byte[] db99 = DBUtils.stringToByteArray(Str(iso, "DB99"));
            for (int i = 0; i < db99.Length;)
            {
                DBConstants.TLV tlv = DBUtils.GetTLVFromResponse(db99, i, 0x99, 0x99);
                if (tlv == null)
                {
                    throw new FormatException("DB99 ends inside a tag");
                }
                if (tlv.code != "undefined_tag")
                {
                    f[tlv.name] = tlv.value;
                }
                i = tlv.index;
            }
        }
        catch (Exception)
        {
            return Error("Терминалын өгөгдлийг задалж чадсангүй.", "E_DECRYPT");
        }
        string type = Get(f, "txn_type"), rrn = Get(f, "rrn"), code = "", rc;
        decimal amount;
        decimal.TryParse(Get(f, "amount"), NumberStyles.Number, EN_US, out amount);
        lock (_sync)
        {
            Txn original;
            _txns.TryGetValue(rrn, out original);
            bool live = original != null && !original.Voided && original.TerminalId == t.Id;
            switch (type)
            {
                case "01":
                case "05":
                    rc = amount > 0 && amount <= 5000000m ? "000" : "051";
                    break;
                case "03":
                    // A cash sale was paid in cash: the bank only registers it.
                    rc = "000";
                    break;
                case "04":
                    rc = live && IsSaleType(original.Type) && amount <= original.Amount ? "000" : "025";
                    break;
                case "06":
                    rc = live ? "000" : "025";
                    if (rc == "000")
                    {
                        original.Voided = true;
                        code = original.ApprovalCode;
                    }
                    break;
                case "10":
                case "60":
                case "80":
                case "85":
                    rc = "000";
                    break;
                default:
                    rc = "012";
                    break;
            }
            if (rc == "000" && (IsSaleType(type) || type == "04"))
            {
                code = RandomHex(3).ToUpperInvariant();
                Txn txn = new Txn { Rrn = NewRrn(), ApprovalCode = code, Type = type, TerminalId = t.Id, Amount = amount, Pan = Get(f, "pan"), Ebarimt = ebarimt };
                _txns[txn.Rrn] = txn;
                if (type != "04")
                {
                    rrn = txn.Rrn;
                }
            }
            else if (IsSaleType(type))
            {
                rrn = "";
            }
        }
        byte[] db98 = DBUtils.tagToTLV("DB27", rc, false)
            .Concat(DBUtils.tagToTLV("DB25", rrn, false))
            .Concat(DBUtils.tagToTLV("DB26", code, false)).ToArray();
        JObject ret = new JObject
        {
            ["DB98"] = DBUtils.byteToString(db98),
            ["response_code"] = rc,
            ["rrn"] = rrn,
            ["approval_code"] = code,
            ["_id"] = RandomHex(12),
            ["response_msg"] = ResponseMsg(rc)
        };
        if (Get(f, "loyalty") == "yes" && rc == "000")
        {
            ret["lp_res_data"] = new JObject
            {
                ["bonus_point"] = (amount / 100m).ToString("0.####", CultureInfo.InvariantCulture),
                ["card_no"] = Get(f, "pan")
            };
        }
        return Ok(ret);
    }

    private JObject Ecr(Terminal t, JObject hdr)
    {
        byte[] frame;
        try
        {
            frame = DBUtils.stringToByteArray(Open(Str(hdr, "ecr_data"), t.NetworkKey).Trim('\0', ' ', '\r', '\n'));
        }
        catch (Exception)
        {
            return Error("ECR өгөгдлийг задалж чадсангүй.", "E_DECRYPT");
        }
        byte lrc = 0;
        for (int i = 1; i < frame.Length - 1; i++)
        {
            lrc ^= frame[i];
        }
        if (frame.Length < 7 || frame[5] != 0x92 || frame[frame.Length - 1] != lrc)
        {
            return Error("ECR өгөгдөл буруу байна (команд эсвэл LRC).", "E_FRAME");
        }
        byte[] key = RandomBytes(16);
        lock (_sync)
        {
            t.WorkingKey = DBUtils.byteToString(key);
        }
        byte[] payload = DBUtils.tagToTLV("DB27", "000", false)
            .Concat(DBUtils.tagToTLV("DBC5", DBUtils.byteToString(key), true))
            .Concat(DBUtils.tagToTLV("DB29", t.Id, false)).ToArray();
        byte[] reply = DBUtils.prepareTxnData(payload, DBUtils.prepareMsgData(payload, 0x92), 1);
        // The frame's hex text is padded with null characters up to the next whole block.
        string text = DBUtils.byteToString(reply);
        return Ok(new JObject
        {
            ["ecr_data"] = Seal(text.PadRight(text.Length / 32 * 32 + 32, '\0'), t.NetworkKey),
            ["_id"] = RandomHex(12),
            ["response_msg"] = ResponseMsg("000")
        });
    }

    private JObject Register(JObject hdr)
    {
        string refNo = Str(hdr, "db_ref_no");
        if (string.IsNullOrEmpty(refNo))
        {
            return Error("db_ref_no талбар хоосон байна.", "E_PARAM");
        }
        lock (Lines)
        {
            Lines[refNo] = (JObject)hdr.DeepClone();
        }
        return Ok(new JObject { ["response_code"] = "000", ["response_msg"] = "Бүртгэгдлээ." });
    }

    private JObject Complete(JObject hdr)
    {
        string refNo = Str(hdr, "db_ref_no"), traceNo = Str(hdr, "trace_no");
        lock (Lines)
        {
            JObject line;
            if (!string.IsNullOrEmpty(refNo) && Lines.TryGetValue(refNo, out line) && SameTrace(Str(line, "trace_no"), traceNo))
            {
                line["completed"] = true;
                line["ddtd"] = Str(hdr, "ddtd");
                line["ebarimt_data"] = hdr["ebarimt_data"]?.DeepClone();
                return Ok(new JObject
                {
                    ["response_code"] = "000",
                    ["response_msg"] = "Гүйлгээ амжилттай хаагдлаа.",
                    ["db_ref_no"] = refNo,
                    ["trace_no"] = traceNo
                });
            }
        }
        return Error("Гүйлгээ олдсонгүй.", "E_NOT_FOUND", new JObject { ["response_code"] = "025", ["response_msg"] = "Гүйлгээ олдсонгүй." });
    }

    private JObject TerminalLog(JObject hdr)
    {
        JArray logs = hdr["logs"] as JArray;
        if (logs == null)
        {
            return Error("logs талбар буруу байна.", "E_PARAM");
        }
        lock (Logs)
        {
            foreach (JToken entry in logs)
            {
                Logs.Add(entry as JObject ?? new JObject { ["message"] = entry });
            }
        }
        return Ok(new JObject { ["received"] = logs.Count });
    }

    private JObject AppCheck(HttpListenerRequest req)
    {
        if (!UpdateAuthorized(req))
        {
            return Error(BAD_TOKEN, "E_TOKEN");
        }
        int version;
        if (string.IsNullOrEmpty(req.Headers["appname"]) || !int.TryParse(req.Headers["version"], NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
        {
            return Error("Програмын нэр эсвэл хувилбар буруу байна.", "E_PARAM");
        }
        return Ok(new JObject { ["update"] = version < int.Parse(AvailableVersion, CultureInfo.InvariantCulture), ["app_version"] = AvailableVersion });
    }

    private string AppGetComplete(HttpListenerRequest req, HttpListenerResponse res)
    {
        string app = req.Headers["appname"], version = req.Headers["version"];
        if (!UpdateAuthorized(req) || string.IsNullOrEmpty(app) || string.IsNullOrEmpty(version))
        {
            WriteJson(res, UpdateAuthorized(req) ? Error("Програмын нэр эсвэл хувилбар буруу байна.", "E_PARAM") : Error(BAD_TOKEN, "E_TOKEN"));
            return "error";
        }
        lock (InstalledVersions)
        {
            InstalledVersions[app] = version;
        }
        WriteJson(res, Ok(new JObject { ["appname"] = app, ["version"] = version }));
        return "ok (" + app + " " + version + ")";
    }

    private string AppGet(HttpListenerRequest req, HttpListenerResponse res)
    {
        string app = req.Headers["appname"];
        if (!UpdateAuthorized(req) || string.IsNullOrEmpty(app))
        {
            WriteJson(res, Error(UpdateAuthorized(req) ? "Програмын нэр хоосон байна." : BAD_TOKEN, "E_PARAM"));
            return "error";
        }
        string version = AvailableVersion;
        byte[] content = new byte[300];
        using (SHA256 sha = SHA256.Create())
        {
            byte[] block = sha.ComputeHash(Encoding.UTF8.GetBytes(app + ":" + version));
            for (int i = 0; i < content.Length; i += block.Length, block = sha.ComputeHash(block))
            {
                Array.Copy(block, 0, content, i, Math.Min(block.Length, content.Length - i));
            }
        }
        byte[] zip;
        using (MemoryStream ms = new MemoryStream())
        {
            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (Stream entry = archive.CreateEntry(app + "_" + version + ".bin").Open())
            {
                entry.Write(content, 0, content.Length);
            }
            zip = ms.ToArray();
        }
        res.StatusCode = 200;
        res.ContentType = "application/zip";
        res.ContentLength64 = zip.Length;
        res.OutputStream.Write(zip, 0, zip.Length);
        return "zip " + zip.Length + " bytes";
    }

    #endregion

    #region Helpers

    private Terminal TokenTerminal(HttpListenerRequest req)
    {
        string auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        lock (_sync)
        {
            Terminal t;
            return _tokens.TryGetValue(auth.Substring(7).Trim(), out t) ? t : null;
        }
    }

    private bool UpdateAuthorized(HttpListenerRequest req)
    {
        return TokenTerminal(req) != null || !string.IsNullOrEmpty(req.Headers["READERID"]);
    }

    /// <summary>The key for three index bytes: the network key's first 16 bytes XOR the indexes' key material.</summary>
    private static byte[] Key(string networkKey, string indexes)
    {
        byte[] key = DBUtils.stringToByteArray(networkKey.Substring(0, 32));
        byte[] material = DBUtils.GetPublicKey(false, indexes);
        for (int i = 0; i < key.Length; i++)
        {
            key[i] ^= material[i];
        }
        return key;
    }

    /// <summary>Decrypts "aabbcc" + hex cipher as the bridge sends it.</summary>
    private static string Open(string data, string networkKey)
    {
        string indexes = Convert.ToInt32(data.Substring(0, 2), 16) + "," + Convert.ToInt32(data.Substring(2, 2), 16) + "," + Convert.ToInt32(data.Substring(4, 2), 16);
        return DBUtils.Decrypt(data.Substring(6), Key(networkKey, indexes), true);
    }

    /// <summary>Encrypts with new random indexes, written in front as three lowercase hex bytes.</summary>
    private static string Seal(string plain, string networkKey)
    {
        string indexes = DBUtils.GetRandomIndexes();
        string prefix = string.Concat(indexes.Split(',').Select(x => int.Parse(x).ToString("x2")));
        return prefix + DBUtils.Encrypt(plain, Key(networkKey, indexes), true);
    }

    private static bool IsSaleType(string type)
    {
        return type == "01" || type == "03" || type == "05";
    }

    private static bool SameTrace(string a, string b)
    {
        long x, y;
        if (long.TryParse(a, out x) && long.TryParse(b, out y))
        {
            return x == y;
        }
        return !string.IsNullOrEmpty(a) && a == b;
    }

    private string NewRrn()
    {
        string rrn;
        do { rrn = RandomDigits(12); } while (_txns.ContainsKey(rrn));
        return rrn;
    }

    private static string ResponseMsg(string rc)
    {
        return "" + (DBConstants.ResponseCodeMap[rc] ?? "Алдаа!!!. (" + rc + ")");
    }

    private static string Str(JObject o, string name)
    {
        JToken v = o[name];
        return v == null || v.Type == JTokenType.Null ? "" : v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);
    }

    private static string Get(Dictionary<string, string> d, string name)
    {
        string v;
        return d.TryGetValue(name, out v) ? v ?? "" : "";
    }

    private static byte[] RandomBytes(int count)
    {
        byte[] data = new byte[count];
        lock (Rng)
        {
            Rng.GetBytes(data);
        }
        return data;
    }

    private static string RandomHex(int bytes)
    {
        return DBUtils.byteToString(RandomBytes(bytes)).ToLowerInvariant();
    }

    private static string RandomDigits(int count)
    {
        return new string(RandomBytes(count).Select(b => (char)('0' + b % 10)).ToArray());
    }

    private static JObject Ok(JObject ret, string body = "Амжилттай.")
    {
        return new JObject
        {
            ["status_code"] = "ok",
            ["msg"] = new JObject { ["body"] = body, ["level"] = "info", ["code"] = "OK" },
            ["ret"] = ret
        };
    }

    private static JObject Error(string body, string code, JObject ret = null)
    {
        return new JObject
        {
            ["status_code"] = "error",
            ["msg"] = new JObject { ["body"] = body, ["level"] = "error", ["code"] = code },
            ["ret"] = ret ?? new JObject()
        };
    }

    private static void WriteJson(HttpListenerResponse res, JObject body)
    {
        byte[] data = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
        res.StatusCode = 200;
        res.ContentType = "application/json; charset=utf-8";
        res.ContentLength64 = data.Length;
        res.OutputStream.Write(data, 0, data.Length);
    }

    #endregion

    static void Main(string[] args)
    {
        string port = args.Length > 0 ? args[0] : "8089";
        string email = args.Length > 1 ? args[1] : "shop@example.mn";
        string password = args.Length > 2 ? args[2] : "secret";
        string prefix = "http://127.0.0.1:" + port + "/";
        BankServer server = new BankServer(email, password);
        server.Start(prefix);
        Console.WriteLine("BankServer listening on " + prefix + " (account " + email + ")");
        Thread.Sleep(Timeout.Infinite);
    }
}
