using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Talnotia.Bridge.Service.DBExceptions;

namespace Talnotia.Bridge.Service
{
    /// <summary>
    /// The update dialog. Once shown, it sends the files unpacked into TMP_PP_UPDATE to the terminal
    /// in packages of the stored packageMaxSize, shows the progress and closes. txnType names the
    /// exchange: its first byte is the package command, its second the command that ends the update.
    /// jsonResponse is the terminal's last reply, or an E019 exception when the update failed.
    /// </summary>
    public class DBInstallingForm : Form
    {
        public JObject jsonResponse = new JObject();
        private readonly string _portNum;
        private readonly byte[] _commands;
        private readonly Label _label = new Label();
        private readonly ProgressBar _progressBar = new ProgressBar();
        private readonly BackgroundWorker _worker = new BackgroundWorker();

        public DBInstallingForm(string portNum, string txnType)
        {
            _portNum = portNum;
            // txnType must be hex text of at least two bytes, since SendUpdate reads _commands[0]
            // and _commands[1].
            _commands = DBUtils.HexToByteArray(txnType);

            Text = "Терминалын програм шинэчлэх";
            ClientSize = new System.Drawing.Size(420, 90);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            // There is no close box, so the dialog closes only when the worker completes.
            ControlBox = false;
            _label.SetBounds(12, 12, 396, 24);
            _label.Text = "Шинэчлэлийг терминал руу илгээж байна...";
            _progressBar.SetBounds(12, 44, 396, 24);
            Controls.Add(_label);
            Controls.Add(_progressBar);

            _worker.WorkerReportsProgress = true;
            _worker.DoWork += SendUpdate;
            _worker.ProgressChanged += (sender, e) =>
            {
                _progressBar.Value = e.ProgressPercentage;
                _label.Text = "Шинэчлэлийг терминал руу илгээж байна... " + e.ProgressPercentage + "%";
            };
            _worker.RunWorkerCompleted += (sender, e) => Close();
            // The worker is started from the dialog's thread once the dialog is on screen.
            // ProgressChanged and RunWorkerCompleted then run on that thread, where the controls
            // may be touched.
            Shown += (sender, e) => _worker.RunWorkerAsync();
        }

        private void SendUpdate(object sender, DoWorkEventArgs e)
        {
            try
            {
                string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string[] files = Directory.GetFiles(Path.Combine(exePath, "TMP_PP_UPDATE"), "*", SearchOption.AllDirectories);
                // A missing or non-numeric packageMaxSize throws here, and zero throws on the
                // division below. Every such failure ends as E019.
                int packageSize = int.Parse(DBUtils.ReadRegistry("AppSettings", "packageMaxSize"), CultureInfo.InvariantCulture);
                byte[][] contents = new byte[files.Length][];
                int totalParts = 0;
                for (int i = 0; i < files.Length; i++)
                {
                    contents[i] = File.ReadAllBytes(files[i]);
                    // Ceiling division: a 2500-byte file with a package size of 1000 gives 3
                    // parts. An empty file gives 0 parts and is never sent.
                    totalParts += (contents[i].Length + packageSize - 1) / packageSize;
                }

                int sent = 0;
                for (int i = 0; i < files.Length; i++)
                {
                    for (int offset = 0; offset < contents[i].Length; offset += packageSize)
                    {
                        byte[] part = new byte[Math.Min(packageSize, contents[i].Length - offset)];
                        Array.Copy(contents[i], offset, part, 0, part.Length);
                        // Parts are numbered from 1 across all files, not per file, so part_num
                        // runs up to total_parts.
                        sent++;
                        // D884 goes with isBCD so its hex text becomes raw bytes. A part or file
                        // name over 99 bytes makes tagToTLV throw E018, which ends as E019.
                        byte[] payload = Concat(
                            DBUtils.tagToTLV("D881", Path.GetFileName(files[i]), false),
                            DBUtils.tagToTLV("D882", sent.ToString(), false),
                            DBUtils.tagToTLV("D883", totalParts.ToString(), false),
                            DBUtils.tagToTLV("D884", DBUtils.byteToString(part), true));
                        Send(payload, _commands[0]);
                        // With 3 parts the bar shows 33, 66, then 100.
                        _worker.ReportProgress(sent * 100 / totalParts);
                    }
                }

                // The closing command carries only total_parts; its reply becomes jsonResponse.
                byte[] finish = DBUtils.tagToTLV("D883", totalParts.ToString(), false);
                jsonResponse = Send(finish, _commands[1]);
            }
            catch (Exception ex)
            {
                // A file, registry, port or non-"000" failure all end here, and jsonResponse then
                // holds the exception's JSON, not a reply.
                DBUtils.WriteLog("DBInstallingForm : " + ex.ToString(), EventLogEntryType.Error, errorCode: 19);
                jsonResponse = new DBTransactionException("E019", ex).ToJson();
            }
        }

        private JObject Send(byte[] payload, byte command)
        {
            // The STX value 1 is the 0x01 that SendCmdToTerminal looks for at the start of a
            // reply.
            byte[] frame = DBUtils.prepareTxnData(payload, DBUtils.prepareMsgData(payload, command), 1);
            JObject reply = DBUtils.SendCmdToTerminal(frame, _portNum);
            // A missing response_code becomes "" and counts as a failure.
            if ("" + reply["response_code"] != "000")
            {
                throw new DBTransactionException("E019", "" + DBConstants.ResponseCodeMap["" + reply["response_code"]]);
            }
            return reply;
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream data = new MemoryStream();
            foreach (byte[] part in parts)
            {
                data.Write(part, 0, part.Length);
            }
            return data.ToArray();
        }
    }
}
