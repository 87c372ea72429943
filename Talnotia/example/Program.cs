using System;
using Talnotia.Bridge.Service;

namespace Talnotia.Example
{
    /// <summary>
    /// The library's example: one TalnoTiaTransaction call per command-line verb; prints the JSON
    /// that the call returns.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms dialogs need a single-threaded apartment on the thread that shows them, so
        /// keep this attribute on Main.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // With no arguments the verb is empty, so the switch falls to the usage text and exit
            // code 1.
            string verb = args.Length > 0 ? args[0] : "";
            switch (verb)
            {
                // Each "when" checks the exact argument count, verb included. A wrong count falls
                // to the usage text instead of reading past args.
                case "configure" when args.Length == 2:
                    Console.WriteLine(TalnoTiaTransaction.Configure(args[1]));
                    return 0;
                case "init" when args.Length == 6:
                    Console.WriteLine(TalnoTiaTransaction.Initialize(args[1], args[2], args[3], args[4], args[5]));
                    return 0;
                case "masterkey" when args.Length == 5:
                    Console.WriteLine(TalnoTiaTransaction.SetMasterKey(args[1], args[2], args[3], args[4]));
                    return 0;
                // workingkey and pinpadupdate take no arguments, and any extra ones are ignored.
                case "workingkey":
                    Console.WriteLine(TalnoTiaTransaction.WorkingKeyDownload());
                    return 0;
                case "echo" when args.Length == 2:
                    Console.WriteLine(TalnoTiaTransaction.EchoTest(args[1]));
                    return 0;
                case "pinpadupdate":
                    Console.WriteLine(TalnoTiaTransaction.PinPadUpdate());
                    return 0;
                default:
                    Console.WriteLine("usage: TalnotiaExample configure PORT | init CONTRACT REQUEST EMAIL PASSWORD PORT | "
                        + "masterkey C1 C2 C3 PORT | workingkey | echo REFNO | pinpadupdate");
                    return 1;
            }
        }
    }
}
