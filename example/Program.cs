using System;
using System.Runtime.InteropServices;
using System.Text;
using ALVOVIK.BelriNex.MailTypes;

namespace ALVOVIK.BelriNex.Example
{
    /// <summary>
    /// A short session with a frequency counter through the library, against the native
    /// stand-in of stubs/ that the build puts beside this program.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Decodes a mail with the native library's DecodeMail.
        /// </summary>
        static string Decode(MailType mail)
        {
            var text = new StringBuilder(512);
            uint colour = 0;
            FreqCnt.PcIntf.DecodeMail(mail, text, ref colour);
            return text.ToString();
        }

        public static void Main()
        {
            var counter = new FreqCnt();
            var intf = counter.GetPcIntf();
            intf.SetFreqCntDllPath(AppContext.BaseDirectory);
            FreqCnt.PcIntf.DefaultErrorHandlerDef onError = (type, func, file, line, msg) =>
                Console.WriteLine($"error {type} in {func}: {msg}");
            intf.InstallDefaultErrorHandler(onError);

            var result = intf.Init("localhost", 1, "example", 1000);
            Console.WriteLine($"Init: {result}, instance {counter.InstanceNumber}");
            FreqCnt.PcIntf.LogHandlerDef onLog = (instance, type, text, color) => Console.WriteLine($"log {type}: {text}");
            intf.InstallLogHandler(onLog);

            var blocking = counter.GetBlocking();
            var init = blocking.Init();
            Console.WriteLine($"Counter reset: hardware 0x{init.HwVersion:X4}, firmware 0x{init.FwVersion:X4}");
            blocking.SetGateTime(GateTimeType.FREQCNT_GATETIME_10S);
            blocking.SetImpedance(true);
            var frequency = blocking.GetFrequency(MeasureModeType.FREQCNT_MEASUREMODE_WAIT_FOR_RESULT);
            Console.WriteLine($"Frequency: {frequency.Frequency:F1} Hz ({frequency.Result})");

            // The confirmation of a non-blocking request arrives at the mail handler.
            var handler = intf.InstallMailHandler((instance, mail, length) => Console.WriteLine("Mail: " + Decode(mail)),
                PrimitiveType.FREQCNT_GET_VERSION_CFM);
            counter.GetNonBlocking().GetVersion();

            // No handler takes the temperature confirmation, so it is collected in the mail queue.
            intf.SetConfiguration(new FreqCnt.PcIntf.CfgType { CollectUnhandledMails = true });
            counter.GetNonBlocking().GetTemperature();
            Console.WriteLine($"Queued mails: {intf.GetQueuedMailCount()}");
            Console.WriteLine("Queued: " + Decode(Marshal.PtrToStructure<MailType>(intf.ReadQueuedMail(0))));
            intf.RemoveQueuedMail(0);

            intf.UninstallMailHandler(handler);
            Console.WriteLine($"DeleteInstance: {intf.DeleteInstance()}");
            GC.KeepAlive(onError);
            GC.KeepAlive(onLog);
        }
    }
}
