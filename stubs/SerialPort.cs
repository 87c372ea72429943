// STAND-IN: the card terminal on its serial port. Mono's System.IO.Ports.SerialPort cannot open a
// port here and never raises DataReceived, so this file replaces it in builds that are not on
// Windows (see Talnotia/Talnotia.csproj). Behind the port sits a simulated terminal
// (StubTerminal) that answers each frame from the request's tags. Only the members that the
// bridge calls are here.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service;

namespace System.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    /// <summary>
    /// This event args class has no EventType property, unlike the real class, which reports
    /// whether characters or an end-of-file byte arrived.
    /// </summary>
    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort : IDisposable
    {
        private readonly string _portName;
        private readonly Queue<byte> _inbound = new Queue<byte>();
        private StubTerminal _terminal;
        private Thread _eventThread;
        private volatile bool _open;

        /// <summary>
        /// The baudRate, parity, dataBits and stopBits arguments are ignored here. The real class
        /// keeps them and applies them to the port when it opens.
        /// </summary>
        public SerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits)
        {
            _portName = portName;
        }

        /// <summary>
        /// Handshake is only stored here. The real class applies this flow control to the port.
        /// </summary>
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; } = -1;
        public bool IsOpen { get { return _open; } }
        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Any port name opens here, because a simulated terminal answers it. The real class throws
        /// IOException when the named port does not exist.
        /// </summary>
        public void Open()
        {
            if (_open)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            _terminal = new StubTerminal(_portName, Deliver);
            _open = true;
            _eventThread = new Thread(RaiseEvents) { IsBackground = true, Name = "SerialPort " + _portName };
            _eventThread.Start();
        }

        public void Close()
        {
            _open = false;
            if (_terminal != null)
            {
                _terminal.Stop();
            }
        }

        public void Dispose()
        {
            Close();
        }

        public int BytesToRead
        {
            get
            {
                CheckOpen();
                lock (_inbound)
                {
                    return _inbound.Count;
                }
            }
        }

        /// <summary>
        /// There are no argument checks here. A null buffer, or an offset and count that run past
        /// its end, fail only with the array's own exception. The real class throws
        /// ArgumentNullException, ArgumentOutOfRangeException or ArgumentException before reading
        /// anything.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            if (count == 0)
            {
                return 0;
            }
            lock (_inbound)
            {
                WaitForData();
                int read = 0;
                while (read < count && _inbound.Count > 0)
                {
                    buffer[offset + read++] = _inbound.Dequeue();
                }
                return read;
            }
        }

        public int ReadByte()
        {
            CheckOpen();
            lock (_inbound)
            {
                WaitForData();
                return _inbound.Dequeue();
            }
        }

        /// <summary>
        /// As with Read, this method has no argument checks. The real class rejects a null buffer
        /// or an offset and count outside it with its own argument exceptions.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            CheckOpen();
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            _terminal.Receive(data);
        }

        /// <summary>Called with the lock held; throws TimeoutException as a real port does.</summary>
        private void WaitForData()
        {
            DateTime deadline = ReadTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(ReadTimeout);
            while (_inbound.Count == 0)
            {
                TimeSpan left = deadline - DateTime.Now;
                if (left <= TimeSpan.Zero || !_open)
                {
                    throw new TimeoutException("The operation has timed out.");
                }
                Monitor.Wait(_inbound, left > TimeSpan.FromMilliseconds(200) ? TimeSpan.FromMilliseconds(200) : left);
            }
        }

        /// <summary>The terminal's bytes arrive here, as they would on the wire.</summary>
        private void Deliver(byte[] data)
        {
            lock (_inbound)
            {
                foreach (byte b in data)
                {
                    _inbound.Enqueue(b);
                }
                Monitor.PulseAll(_inbound);
            }
        }

        /// <summary>Raises DataReceived from the port's own thread while data waits and a handler is attached.</summary>
        private void RaiseEvents()
        {
            // DataReceived is raised again on every pass while bytes wait unread, about every 20
            // ms. The real port raises the event when bytes arrive, not repeatedly for bytes
            // already announced.
            while (_open)
            {
                SerialDataReceivedEventHandler handler = DataReceived;
                bool pending;
                lock (_inbound)
                {
                    pending = _inbound.Count > 0;
                }
                if (handler == null || !pending)
                {
                    Thread.Sleep(20);
                    continue;
                }
                // An exception from the handler is caught and logged here, and the loop goes on.
                // The real class does not catch exceptions thrown by a DataReceived handler.
                try
                {
                    handler(this, new SerialDataReceivedEventArgs());
                }
                catch (Exception e)
                {
                    Console.WriteLine("SerialPort " + _portName + " DataReceived handler failed: " + e.Message);
                }
            }
        }

        private void CheckOpen()
        {
            if (!_open)
            {
                throw new InvalidOperationException("The port is closed.");
            }
        }
    }

    /// <summary>
    /// The simulated terminal. It gets every byte that the host writes and hands its own bytes to
    /// the port through the deliver callback. Every reply is computed from the request's tags and
    /// the terminal's state, which lives in a JSON file per port so that it outlasts the process.
    /// </summary>
    internal class StubTerminal
    {
        private static readonly object FileLock = new object();
        private static readonly CultureInfo EnUs = new CultureInfo("en-US");
        private readonly string _path;
        private readonly Action<byte[]> _deliver;
        private readonly Random _rnd = new Random();
        private readonly List<byte> _buf = new List<byte>();
        private readonly object _sync = new object();
        private JObject _st;
        private byte[] _last;
        private bool _resent;
        private Relay _relay;
        private volatile bool _stopped;

        /// <summary>A request waiting for the host's answer to the terminal's 0x99 or 0x92 frame.</summary>
        private class Relay
        {
            public byte Cmd;
            public List<string[]> Req;
            public string Trace, Amount, Pan, Rrn;
            public string[] Totals;
            public DateTime Deadline;
        }

        public StubTerminal(string portName, Action<byte[]> deliver)
        {
            _deliver = deliver;
            _path = Path.Combine(Path.GetTempPath(), "talnotia-terminal-" + Regex.Replace(portName ?? "", "[^A-Za-z0-9]", "_") + ".json");
            Load();
        }

        /// <summary>Bytes written by the host: ACK/NAK of the last frame, or (parts of) a frame.</summary>
        public void Receive(byte[] data)
        {
            lock (_sync)
            {
                _buf.AddRange(data);
                while (_buf.Count > 0)
                {
                    byte b = _buf[0];
                    if (b < 1 || b > 3)
                    {
                        _buf.RemoveAt(0);
                        if (b == 0x15 && _last != null && !_resent)
                        {
                            _resent = true;
                            byte[] again = _last;
                            ThreadPool.QueueUserWorkItem(_ => Send(again, false));
                        }
                        continue;
                    }
                    if (_buf.Count < 3)
                    {
                        break;
                    }
                    int total = DBUtils.IntFromBCD(new[] { _buf[1], _buf[2] }) + 4;
                    if (total < 7)
                    {
                        _buf.RemoveAt(0);
                        continue;
                    }
                    if (_buf.Count < total)
                    {
                        break;
                    }
                    byte[] frame = _buf.GetRange(0, total).ToArray();
                    _buf.RemoveRange(0, total);
                    byte lrc = 0;
                    for (int i = 1; i < total - 1; i++)
                    {
                        lrc ^= frame[i];
                    }
                    if (lrc != frame[total - 1])
                    {
                        _deliver(new byte[] { 0x15 });
                        continue;
                    }
                    _deliver(new byte[] { 0x06 });
                    ThreadPool.QueueUserWorkItem(_ => { Thread.Sleep(150); Process(frame); });
                }
            }
        }

        public void Stop()
        {
            _stopped = true;
        }

        private void Process(byte[] frame)
        {
            byte[] reply;
            lock (_sync)
            {
                if (_stopped)
                {
                    return;
                }
                try
                {
                    reply = Handle(frame);
                }
                catch (Exception e)
                {
                    Console.WriteLine("StubTerminal: command " + frame[5].ToString("X2") + " failed: " + e.Message);
                    reply = Reply(frame[5], "DB27", "012");
                }
            }
            if (reply != null)
            {
                Send(reply, true);
            }
        }

        /// <summary>Each frame goes in two chunks, split at a random point, as a real port may deliver it.</summary>
        private void Send(byte[] frame, bool isNew)
        {
            int cut;
            lock (_rnd)
            {
                if (isNew)
                {
                    _last = frame;
                    _resent = false;
                }
                cut = _rnd.Next(1, frame.Length);
            }
            if (!_stopped)
            {
                _deliver(frame.Take(cut).ToArray());
            }
            Thread.Sleep(30);
            if (!_stopped)
            {
                _deliver(frame.Skip(cut).ToArray());
            }
        }

        private byte[] Handle(byte[] frame)
        {
            byte cmd = frame[5];
            List<string[]> req = Parse(frame.Skip(6).Take(frame.Length - 7).ToArray());
            if (_relay != null && DateTime.Now > _relay.Deadline)
            {
                _relay = null;
            }
            if (cmd == 0x99 || cmd == 0x98 || cmd == 0x92 || cmd == 0x91)
            {
                // The host's answer to a relay (0x98/0x91 carry its D05 error); late ones are dropped.
                Relay pending = _relay;
                _relay = null;
                Load();
                return pending == null ? null : Finish(pending, req);
            }
            _relay = null;
            Load();
            switch (cmd)
            {
                case 0x70:
                    return Reply(cmd, "DBA1", S("term_app_name"), "DBA2", S("version"), "DBA6", S("reader_id"), "DB27", "000");
                case 0x89:
                    _st["terminal_id"] = Get(req, "DB29") ?? "";
                    _st["merchant_id"] = Get(req, "DB2A") ?? "";
                    _st["merchant_name"] = Get(req, "DB3C") ?? "";
                    Save();
                    return Reply(cmd, "DBA6", S("reader_id"), "DB29", S("terminal_id"), "DB2A", S("merchant_id"), "DB27", "000");
                case 0x88:
                    byte[] key = new byte[16];
                    foreach (string tag in new[] { "DBC1", "DBC2", "DBC3" })
                    {
                        string part = Get(req, tag);
                        if (part == null || part.Length != 32)
                        {
                            return Reply(cmd, "DB27", "012");
                        }
                        byte[] bytes = DBUtils.HexToByteArray(part);
                        for (int i = 0; i < 16; i++)
                        {
                            key[i] ^= bytes[i];
                        }
                    }
                    using (SHA256 sha = SHA256.Create())
                    {
                        _st["kcv"] = DBUtils.byteToString(sha.ComputeHash(key)).Substring(0, 6);
                    }
                    _st["master_key"] = DBUtils.byteToString(key);
                    Save();
                    return Reply(cmd, "DB27", "000", "DBC4", S("kcv"));
                case 0x71:
                    if (string.IsNullOrEmpty(Get(req, "DBA2")))
                    {
                        return Reply(cmd, "DB27", "012");
                    }
                    if (S("remote_update") == "off")
                    {
                        // Remote update is switched off in the terminal's own settings.
                        return Reply(cmd, "DB27", "005");
                    }
                    _st["pending_version"] = Get(req, "DBA2");
                    _st["update_parts"] = new JArray();
                    Save();
                    // In update mode the terminal names the version that it is about to take.
                    return Reply(cmd, "DB27", "000", "DBA1", S("term_app_name"), "DBA2", S("pending_version"));
                case 0x82:
                    int partNum;
                    JArray parts = (JArray)_st["update_parts"];
                    if (S("pending_version") == "" || !int.TryParse(Get(req, "D882"), out partNum))
                    {
                        return Reply(cmd, "DB27", "012");
                    }
                    if (!parts.Any(p => (int)p == partNum))
                    {
                        parts.Add(partNum);
                        Save();
                    }
                    return Reply(cmd, "DB27", "000", "D882", Get(req, "D882"), "D883", Get(req, "D883"));
                case 0x40:
                    int totalParts;
                    if (S("pending_version") == "" || !int.TryParse(Get(req, "D883"), out totalParts) || ((JArray)_st["update_parts"]).Count != totalParts)
                    {
                        return Reply(cmd, "DB27", "012");
                    }
                    _st["version"] = S("pending_version");
                    _st["pending_version"] = "";
                    _st["update_parts"] = new JArray();
                    Save();
                    return Reply(cmd, "DB27", "000", "DBA1", S("term_app_name"), "DBA2", S("version"));
                case 0x11:
                    List<string> blocks = new List<string> { "DB27", "000" };
                    foreach (JObject e in Journal)
                    {
                        blocks.Add("DBB1");
                        blocks.Add(DBUtils.byteToString(Tlvs("DB0B", E(e, "trace_no"), "DB16", E(e, "txn_type"), "DB04", E(e, "amount"), "DB25", E(e, "rrn"), "DB26", E(e, "approval_code"))));
                    }
                    return Reply(cmd, blocks.ToArray());
                case 0x20:
                    if (Journal.Count == 0)
                    {
                        return Reply(cmd, "DB27", "025");
                    }
                    JObject last = (JObject)Journal.Last;
                    return Reply(cmd, "DB0B", E(last, "trace_no"), "DB16", E(last, "txn_type"), "DB04", E(last, "amount"), "DB25", E(last, "rrn"),
                        "DB26", E(last, "approval_code"), "DB02", Mask(E(last, "pan")), "DB81", E(last, "db_ref_no"), "DB0D", E(last, "date"),
                        "DB0C", E(last, "time"), "DB27", "000");
                case 0x86:
                    return Reply(cmd, "DB27", "000", "D876", Get(req, "D876"), "D877", S("card.card_uid"));
                case 0x87:
                    if (S("card.register_no") == "")
                    {
                        // No identity card in the reader: the terminal keeps waiting for one.
                        return null;
                    }
                    return Reply(cmd, "DB27", "000", "D871", S("card.register_no"), "D872", S("card.last_name"), "D873", S("card.first_name"));
                case 0x81:
                    _relay = new Relay { Cmd = cmd, Req = req, Deadline = DateTime.Now.AddSeconds(60) };
                    return Reply(0x92, "DB29", S("terminal_id"), "DBA6", S("reader_id"), "DBC4", S("kcv"));
                case 0x01: case 0x03: case 0x04: case 0x05: case 0x06: case 0x10: case 0x60: case 0x85: case 0x80:
                    return StartRelay(cmd, req);
                default:
                    return Reply(cmd, "DB27", "012");
            }
        }

        /// <summary>Sends the ISO request of cmd to the host as a 0x99 frame.</summary>
        private byte[] StartRelay(byte cmd, List<string[]> req)
        {
            Relay r = new Relay { Cmd = cmd, Req = req, Deadline = DateTime.Now.AddSeconds(60) };
            if (cmd == 0x01 || cmd == 0x03 || cmd == 0x04 || cmd == 0x05)
            {
                r.Trace = NextTrace();
                r.Amount = Get(req, "DB04");
                r.Pan = cmd == 0x03 ? null : S("card.pan");
                r.Rrn = cmd == 0x04 ? Get(req, "DB25") ?? "" : null;
            }
            else if (cmd == 0x06 || cmd == 0x60)
            {
                JObject e = Find(Get(req, "DB0B"));
                if (e == null || (cmd == 0x06 && (bool)e["voided"]))
                {
                    return Reply(cmd, "DB27", "025");
                }
                r.Trace = E(e, "trace_no");
                if (cmd == 0x06)
                {
                    r.Amount = E(e, "amount");
                    r.Rrn = E(e, "rrn");
                }
            }
            else if (cmd == 0x10)
            {
                r.Trace = NextTrace();
                r.Totals = Totals();
            }
            else if (cmd == 0x85)
            {
                r.Pan = S("card.pan");
            }
            List<string> iso = new List<string> { "DB16", cmd.ToString("X2") };
            Add(iso, "DB0B", r.Trace);
            Add(iso, "DB04", r.Amount);
            Add(iso, "DB02", r.Pan);
            Add(iso, "DB25", r.Rrn);
            Add(iso, "D835", Get(req, "D835") == null ? null : "yes");
            Add(iso, "D879", cmd == 0x85 ? S("card.bonus_card_no") : null);
            _relay = r;
            return Reply(0x99, "DB81", Get(req, "DB81") ?? "", "DB29", S("terminal_id"), "DB2A", S("merchant_id"), "DB99", DBUtils.byteToString(Tlvs(iso.ToArray())));
        }

        /// <summary>The final reply to a relayed request, from the host's answer.</summary>
        private byte[] Finish(Relay r, List<string[]> ans)
        {
            byte cmd = r.Cmd;
            string refNo = Get(r.Req, "DB81") ?? "";
            if (cmd == 0x81)
            {
                string wk = Get(ans, "DBC5");
                string code = Get(ans, "DB27") ?? "012";
                if (wk != null && wk.Length == 32)
                {
                    _st["working_key"] = wk;
                    Save();
                    code = "000";
                }
                return Reply(cmd, "DB27", code, "DB81", refNo, "DB29", Get(r.Req, "DB29"), "DB2A", Get(r.Req, "DB2A"));
            }
            List<string[]> bank = Get(ans, "DB99") == null ? new List<string[]>() : Parse(DBUtils.HexToByteArray(Get(ans, "DB99")));
            string rc = Or(Get(ans, "DB27"), Or(Get(bank, "DB27"), "D04"));
            string rrn = Or(Get(ans, "DB25"), Get(bank, "DB25") ?? "");
            string auth = Or(Get(ans, "DB26"), Get(bank, "DB26") ?? "");
            switch (cmd)
            {
                case 0x06:
                    JObject voided = Find(r.Trace);
                    if (rc == "000" && voided != null)
                    {
                        voided["voided"] = true;
                        Save();
                    }
                    return Reply(cmd, "DB27", rc, "DB0B", r.Trace, "DB04", r.Amount, "DB25", r.Rrn, "DB81", refNo);
                case 0x10:
                    if (!string.Equals(Get(r.Req, "DB85"), r.Totals[4], StringComparison.OrdinalIgnoreCase))
                    {
                        rc = "095";
                    }
                    if (rc == "000")
                    {
                        _st["journal"] = new JArray();
                        Save();
                    }
                    return Reply(cmd, "DB27", rc, "DB81", refNo, "D861", r.Totals[0], "D862", r.Totals[1], "D863", r.Totals[2], "D864", r.Totals[3], "DB85", r.Totals[4]);
                case 0x60:
                    List<string[]> amounts = r.Req.Where(t => t[0] == "DBE5").ToList();
                    List<string[]> ddtds = r.Req.Where(t => t[0] == "DBE7").ToList();
                    bool good = ddtds.Count > 0 && ddtds.All(t => t[1].Length > 0) && amounts.All(t => Amount(t[1]) > 0);
                    return Reply(cmd, "DB27", rc, "DBEB", good ? "000" : "001", "DB0B", r.Trace, "DB81", refNo);
                case 0x85:
                    return Reply(cmd, "DB27", rc, "D879", S("card.bonus_card_no"), "D878", Get(r.Req, "D878"), "DB81", refNo);
                case 0x80:
                    return Reply(cmd, "DB27", rc, "DB81", refNo, "DB29", Get(r.Req, "DB29"), "DB2A", Get(r.Req, "DB2A"));
            }
            rrn = Or(rrn, r.Rrn);
            JObject entry = new JObject
            {
                ["trace_no"] = r.Trace, ["txn_type"] = cmd.ToString("X2"), ["amount"] = r.Amount ?? "", ["rrn"] = rrn,
                ["approval_code"] = auth, ["pan"] = r.Pan ?? "", ["db_ref_no"] = refNo,
                ["date"] = DateTime.Now.ToString("yyyyMMdd"), ["time"] = DateTime.Now.ToString("HHmmss"), ["voided"] = false
            };
            if (rc == "000")
            {
                Journal.Add(entry);
                Save();
            }
            List<string> kv = new List<string> { "DB27", rc, "DB04", E(entry, "amount"), "DB0B", r.Trace, "DB25", rrn, "DB26", auth,
                "DB02", Mask(r.Pan), "DB81", refNo, "DB29", S("terminal_id"), "DB2A", S("merchant_id"), "DB0D", E(entry, "date"), "DB0C", E(entry, "time") };
            Add(kv, "D835", Get(r.Req, "D835") == null ? null : "yes");
            return Reply(cmd, kv.ToArray());
        }

        /// <summary>The open batch: sale count and total, void count and total, and its DB85 block.</summary>
        private string[] Totals()
        {
            int saleCount = 0, voidCount = 0;
            decimal saleTotal = 0, voidTotal = 0;
            foreach (JObject e in Journal)
            {
                if ((bool)e["voided"])
                {
                    voidCount++;
                    voidTotal += Amount(E(e, "amount"));
                }
                else if (new[] { "01", "03", "05" }.Contains(E(e, "txn_type")))
                {
                    saleCount++;
                    saleTotal += Amount(E(e, "amount"));
                }
            }
            byte[] block = new byte[16];
            Array.Copy(DBUtils.decimalToBCD(saleCount), 3, block, 0, 2);
            Array.Copy(DBUtils.decimalToBCD(saleTotal), 0, block, 2, 6);
            Array.Copy(DBUtils.decimalToBCD(voidCount), 3, block, 8, 2);
            Array.Copy(DBUtils.decimalToBCD(voidTotal), 0, block, 10, 6);
            return new[] { saleCount.ToString(), saleTotal.ToString("N2", EnUs), voidCount.ToString(), voidTotal.ToString("N2", EnUs), DBUtils.byteToString(block) };
        }

        private JArray Journal { get { return (JArray)_st["journal"]; } }

        private JObject Find(string trace)
        {
            int n;
            return int.TryParse(trace, out n) ? Journal.Cast<JObject>().LastOrDefault(e => int.Parse(E(e, "trace_no")) == n) : null;
        }

        private string NextTrace()
        {
            int n = (int)_st["next_trace"];
            _st["next_trace"] = n % 999999 + 1;
            Save();
            return n.ToString("000000");
        }

        private void Load()
        {
            lock (FileLock)
            {
                try
                {
                    if (File.Exists(_path))
                    {
                        _st = JObject.Parse(File.ReadAllText(_path));
                        return;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("StubTerminal: cannot read " + _path + ": " + e.Message);
                    if (_st != null)
                    {
                        return;
                    }
                }
                byte[] uid = new byte[8];
                _rnd.NextBytes(uid);
                _st = new JObject
                {
                    ["reader_id"] = "PP" + Digits(8), ["term_app_name"] = "TALNOTIA_POS", ["version"] = "105", ["next_trace"] = 1,
                    ["journal"] = new JArray(), ["terminal_id"] = "", ["merchant_id"] = "", ["merchant_name"] = "", ["master_key"] = "",
                    ["kcv"] = "", ["working_key"] = "", ["pending_version"] = "", ["update_parts"] = new JArray(),
                    ["card"] = new JObject
                    {
                        ["pan"] = "4000001234567899", ["card_uid"] = DBUtils.byteToString(uid), ["register_no"] = "УБ90010112",
                        ["last_name"] = "Батболд", ["first_name"] = "Дорж", ["bonus_card_no"] = "9496" + Digits(12)
                    }
                };
                Save();
            }
        }

        /// <summary>Written beside the file and renamed over it, so another process never reads half of it.</summary>
        private void Save()
        {
            lock (FileLock)
            {
                string tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, _st.ToString(), new UTF8Encoding(false));
                if (File.Exists(_path))
                {
                    File.Replace(tmp, _path, null);
                }
                else
                {
                    File.Move(tmp, _path);
                }
            }
        }

        private string Digits(int count)
        {
            StringBuilder digits = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                digits.Append(_rnd.Next(10));
            }
            return digits.ToString();
        }

        private string S(string path)
        {
            return (string)_st.SelectToken(path) ?? "";
        }

        private static string E(JObject entry, string name)
        {
            return (string)entry[name] ?? "";
        }

        private static string Or(string value, string fallback)
        {
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static void Add(List<string> kv, string tag, string value)
        {
            if (value != null)
            {
                kv.Add(tag);
                kv.Add(value);
            }
        }

        private static decimal Amount(string text)
        {
            decimal value;
            return decimal.TryParse(text, NumberStyles.Number, EnUs, out value) ? value : 0;
        }

        private static string Mask(string pan)
        {
            return pan == null || pan.Length < 10 ? pan ?? "" : pan.Substring(0, 6) + new string('*', pan.Length - 10) + pan.Substring(pan.Length - 4);
        }

        private static string Get(List<string[]> tags, string code)
        {
            string[] tag = tags.FirstOrDefault(t => t[0] == code);
            return tag == null ? null : tag[1];
        }

        /// <summary>The payload's tags in order (repeated tags kept), as [code, value].</summary>
        private static List<string[]> Parse(byte[] payload)
        {
            List<string[]> tags = new List<string[]>();
            for (int i = 0; i < payload.Length;)
            {
                DBConstants.TLV tlv = DBUtils.GetTLVFromResponse(payload, i, 0, 0);
                if (tlv == null)
                {
                    break;
                }
                if (tlv.code != "undefined_tag")
                {
                    tags.Add(new[] { tlv.code, tlv.value });
                }
                i = tlv.index;
            }
            return tags;
        }

        /// <summary>Tag/value pairs as TLVs; amounts, hex and blocks go with isBCD, text without.</summary>
        private static byte[] Tlvs(params string[] kv)
        {
            List<byte> data = new List<byte>();
            for (int i = 0; i + 1 < kv.Length; i += 2)
            {
                data.AddRange(DBUtils.tagToTLV(kv[i], kv[i + 1], DBConstants.TALNOTIA_TAG_INFOS[kv[i]].attribute != "ANS"));
            }
            return data.ToArray();
        }

        private static byte[] Reply(byte cmd, params string[] kv)
        {
            byte[] payload = Tlvs(kv);
            return DBUtils.prepareTxnData(payload, DBUtils.prepareMsgData(payload, cmd), 1);
        }
    }
}
