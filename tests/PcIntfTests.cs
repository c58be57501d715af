/*
 * Tests the PC interface rather than measurements: loading the native library, creating instances
 * and their limits, per-instance configuration, mail handlers, the queue of unhandled mails,
 * logging and error routing, decoding mails to text, firmware update from an image file, and the
 * debug echo calls. StartTests builds its own FreqCnt objects without the base class, because it
 * checks behaviour before Init. PcIntfTests gets an initialized instance on COM port 1 from
 * CounterTest, whose log handler fills Log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ALVOVIK.BelriNex.MailTypes;
using Xunit;
using static ALVOVIK.BelriNex.FreqCnt.PcIntf;

namespace ALVOVIK.BelriNex.Tests
{
    public class StartTests
    {
        [Fact]
        public void SetFreqCntDllPath_LoadsTheLibraryFromAFolder_AndThrowsWhereItIsMissing()
        {
            var intf = new FreqCnt().GetPcIntf();
            // A non-zero handle means the library was loaded from the program's own folder; a
            // missing folder raises Win32Exception with the system error code.
            Assert.NotEqual(IntPtr.Zero, intf.SetFreqCntDllPath(AppContext.BaseDirectory));
            var e = Assert.Throws<Win32Exception>(() => intf.SetFreqCntDllPath("/no/such/folder"));
            Assert.Equal(2, e.NativeErrorCode); // ENOENT
        }

        [Fact]
        public void GetBlockingAndGetNonBlocking_ThrowBeforeInit_AndReachTheInstanceAfterIt()
        {
            var counter = new FreqCnt();
            // Before Init there is no instance, so both accessors throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => counter.GetBlocking());
            Assert.Throws<InvalidOperationException>(() => counter.GetNonBlocking());

            // An empty server name and COM port 2 are accepted.
            Assert.Equal(ErrorType.FREQCNTINTF_ERROR_NONE, counter.GetPcIntf().Init("", 2, "counter", 100));
            try
            {
                // 0 means no instance, as after the failed Inits in the next test; after a
                // successful Init the counter and its accessors share one non-zero number.
                Assert.NotEqual(0, counter.InstanceNumber);
                Assert.Equal(counter.InstanceNumber, counter.GetNonBlocking().InstanceNumber);
                Assert.Equal(counter.InstanceNumber, counter.GetBlocking().GetGateTime().InstNo);
            }
            finally
            {
                counter.GetPcIntf().DeleteInstance();
            }
        }
    }

    public class PcIntfTests : CounterTest
    {
        [Fact]
        public void InstanceInfo_DescribesTheInstance_UntilItIsDeleted()
        {
            byte no = Intf.InstanceNumber, mailNo = 0, repsId = 0;
            uint port = 0, baud = 0;
            var name = new StringBuilder(64);
            var server = new StringBuilder(64);
            Assert.NotEqual(0u, Intf.GetDllVersion());
            Assert.True(Intf.GetInstanceInfo(true, ref no, ref mailNo, name, server, ref port, ref baud, ref repsId));
            // PcIntf.Init names the instance after its COM port.
            Assert.Equal(("1", "localhost", 1u, no), (name.ToString(), server.ToString(), port, mailNo));
            port = 0;
            // A null name buffer is accepted.
            Assert.True(Intf.GetThisInstanceInfo(ref mailNo, null, server, ref port, ref baud, ref repsId));
            Assert.Equal(1u, port);
            Assert.True(Intf.CheckConnection(100));

            // After deletion the connection check and the info query fail, and a second delete
            // returns false.
            Assert.True(Intf.DeleteInstance());
            Assert.False(Intf.CheckConnection(100));
            Assert.False(Intf.GetInstanceInfo(false, ref no, ref mailNo, null, null, ref port, ref baud, ref repsId));
            Assert.False(Intf.DeleteInstance());
        }

        [Fact]
        public void Init_RefusesAnotherPortServer_AHeldComPort_AndAFullTable()
        {
            var errors = new List<ErrorType>();
            DefaultErrorHandlerDef handler = (type, func, file, line, msg) => errors.Add(type);
            Intf.InstallDefaultErrorHandler(handler);
            var other = new FreqCnt();
            // A remote server is refused with PORTSERVER.
            Assert.Equal(ErrorType.FREQCNTINTF_ERROR_PORTSERVER, other.GetPcIntf().Init("remotehost", 3, "", 0));
            // REPS_USE_DEFAULT_UART means COM port 1, which this test's instance holds.
            Assert.Equal(ErrorType.FREQCNTINTF_ERROR_INIT, other.GetPcIntf().Init("localhost", REPS_USE_DEFAULT_UART, "", 0));
            // Failed Inits leave the instance number at 0.
            Assert.Equal(0, other.InstanceNumber);

            var more = new List<FreqCnt>();
            try
            {
                // Seven more instances on ports 10 to 16, with this test's own instance, fill the
                // table, so the next Init reports INST_OVERFLOW.
                for (uint port = 10; port < 17; port++)
                {
                    more.Add(new FreqCnt());
                    Assert.Equal(ErrorType.FREQCNTINTF_ERROR_NONE, more.Last().GetPcIntf().Init("localhost", port, "", 0));
                }
                Assert.Equal(ErrorType.FREQCNTINTF_ERROR_INST_OVERFLOW, other.GetPcIntf().Init("localhost", 3, "", 0));
            }
            finally
            {
                // Deleting in finally frees the table for later tests, which share the native
                // library in one process.
                more.ForEach(c => c.GetPcIntf().DeleteInstance());
            }
            // Each failed Init reached the default error handler once, in order.
            Assert.Equal(new[] { ErrorType.FREQCNTINTF_ERROR_PORTSERVER, ErrorType.FREQCNTINTF_ERROR_INIT,
                ErrorType.FREQCNTINTF_ERROR_INST_OVERFLOW }, errors);
            GC.KeepAlive(handler);
        }

        [Fact]
        public void Configuration_IsKeptPerInstance_AndDbgCfgLogsTheCallsOfItsKind()
        {
            // Collecting unhandled mails is off until configured.
            Assert.False(Intf.GetConfiguration().CollectUnhandledMails);
            Intf.SetConfiguration(new CfgType { CollectUnhandledMails = true, ErrorOnTimeouts = true });
            var cfg = Intf.GetConfiguration();
            Assert.True(cfg.CollectUnhandledMails && cfg.ErrorOnTimeouts);
            Assert.False(cfg.LogMailsToFile || cfg.LogMailsToLog || cfg.AssertOnTimeouts);
            // SetMaxWaitingTime returns the previous time: first the 1000 that CounterTest passed
            // to Init, then the 500 just set.
            Assert.Equal(1000u, Intf.SetMaxWaitingTime(500));
            Assert.Equal(500u, Intf.SetMaxWaitingTime(700));

            // Only blocking calls are logged, so the non-blocking request and GetConfiguration add
            // nothing and Log holds one entry; CounterTest.Dispose resets this global setting.
            SetDbgCfg(new DbgCfgType { LogBlockingApiCalls = true });
            Blocking.GetGateTime();
            NonBlocking.GetGateTime();
            Intf.GetConfiguration();
            Assert.Equal(new[] { "FREQCNTINTF_LOGENTRY_INFO FreqCntGetGateTime_Blocking" }, Log);
        }

        [Fact]
        public void MailHandlers_TakeTheirPrimitive_OrEveryMailWithUnknown_UntilUninstalled()
        {
            var gateTimes = new List<PrimitiveType>();
            var all = new List<PrimitiveType>();
            // A handler for one primitive; the second, for UNKNOWN, sees every mail, so a
            // gate-time confirmation reaches both.
            var gateHandler = Intf.InstallMailHandler((i, mail, length) => gateTimes.Add(mail.Primitive),
                PrimitiveType.FREQCNT_GET_GATE_TIME_CFM);
            var allHandler = Intf.InstallMailHandler((i, mail, length) => all.Add(mail.Primitive), PrimitiveType.UNKNOWN);
            NonBlocking.GetGateTime();
            NonBlocking.GetImpedance();
            // Only the gate-time handler remains, so the last request shows up in gateTimes but
            // not in all.
            Intf.UninstallMailHandler(allHandler);
            NonBlocking.GetGateTime();

            Assert.Equal(new[] { PrimitiveType.FREQCNT_GET_GATE_TIME_CFM, PrimitiveType.FREQCNT_GET_GATE_TIME_CFM }, gateTimes);
            Assert.Equal(new[] { PrimitiveType.FREQCNT_GET_GATE_TIME_CFM, PrimitiveType.FREQCNT_GET_IMPEDANCE_CFM }, all);
            GC.KeepAlive(gateHandler);
        }

        [Fact]
        public void LogAndErrorHandlers_GetMailTraces_AndErrors_UntilUninstalled()
        {
            // GateTime=2 is the 1 s gate that Init sets.
            string trace = "FREQCNT_GET_GATE_TIME_CFM InstNo=" + Counter.InstanceNumber + " Result=ALVOVIK2300_ERROR_NONE GateTime=2";
            File.Delete("FreqCntIntf_1.log"); // named after the instance, which PcIntf.Init names after COM port 1
            // Both targets receive the same trace line.
            Intf.SetConfiguration(new CfgType { LogMailsToLog = true, LogMailsToFile = true });
            NonBlocking.GetGateTime();
            Assert.Equal(new[] { "FREQCNTINTF_LOGENTRY_MAILTRACE " + trace }, Log);
            Assert.Equal(new[] { trace }, File.ReadAllLines("FreqCntIntf_1.log"));

            var errors = new List<string>();
            // The per-instance handler receives the function name; the default handler receives
            // the error type.
            ErrorHandlerDef handler = (i, type, name, func, file, line, msg) => errors.Add(func);
            DefaultErrorHandlerDef defaultHandler = (type, func, file, line, msg) => errors.Add(type.ToString());
            Intf.InstallErrorHandler(handler);
            Intf.InstallDefaultErrorHandler(defaultHandler);
            // While the instance handler is installed, the error reaches only it; after removal,
            // the second DbgMakeError adds no entry, and the uninitialized FreqCnt's call reaches
            // the default handler as UNKNOWN_INST.
            Intf.DbgMakeError();
            Intf.InstallErrorHandler(null);
            Intf.DbgMakeError();
            new FreqCnt().GetPcIntf().CheckConnection(0);
            Assert.Equal(new[] { "FreqCntIntf_DbgMakeError", "FREQCNTINTF_ERROR_UNKNOWN_INST" }, errors);
            GC.KeepAlive(handler);
            GC.KeepAlive(defaultHandler);
        }

        [Fact]
        public void MailQueue_CollectsUnhandledMails_OldestFirst()
        {
            // Sent before collecting is enabled, so it is not queued.
            NonBlocking.GetImpedance();
            Intf.SetConfiguration(new CfgType { CollectUnhandledMails = true });
            // This handler takes the gate-time confirmations, so they are not queued, which leaves
            // three unhandled mails.
            var handler = Intf.InstallMailHandler((i, mail, length) => { }, PrimitiveType.FREQCNT_GET_GATE_TIME_CFM);
            NonBlocking.GetGateTime();
            NonBlocking.GetDcCoupling();
            NonBlocking.GetTriggerLevel();
            NonBlocking.GetConnectionMode();
            // Copies the mail behind the returned pointer into a new MailType.
            Func<ushort, MailType> read = index => Marshal.PtrToStructure<MailType>(Intf.ReadQueuedMail(index));

            Assert.Equal(3u, Intf.GetQueuedMailCount());
            Assert.Equal(PrimitiveType.FREQCNT_GET_DC_COUPLING_CFM, read(0).Primitive);
            // Removing index 0 shifts the rest down, so the trigger-level mail becomes index 0.
            Intf.RemoveQueuedMail(0);
            Assert.Equal(PrimitiveType.FREQCNT_GET_TRIGGER_LEVEL_CFM, read(0).Primitive);
            Assert.Equal(PrimitiveType.FREQCNT_GET_CONNECTION_MODE_CFM, read(1).Primitive);
            // An index past the last mail returns a null pointer.
            Assert.Equal(IntPtr.Zero, Intf.ReadQueuedMail(2));
            Intf.ClearMailQueue();
            Assert.Equal(0u, Intf.GetQueuedMailCount());
            GC.KeepAlive(handler);
        }

        [Fact]
        public void Decode_NamesPrimitivesAndResults_AndColoursErrors()
        {
            var text = new StringBuilder(512);
            // Each decode replaces the builder's contents instead of appending to them.
            DecodePrimitive(PrimitiveType.FREQCNT_GET_VERSION_CFM, text);
            Assert.Equal("FREQCNT_GET_VERSION_CFM", text.ToString());
            DecodeErrorCode(Alvovik2300ErrorType.ALVOVIK2300_ERROR_NO_SENSOR, text);
            Assert.Equal("ALVOVIK2300_ERROR_NO_SENSOR", text.ToString());
            // An unknown code is written as UNKNOWN followed by its number.
            DecodeErrorCode((Alvovik2300ErrorType)99, text);
            Assert.Equal("UNKNOWN 99", text.ToString());

            uint okColour = 0, errorColour = 0;
            Blocking.SetTriggerLevel(-5, false, true);
            DecodeMail(new MailType { GetTriggerLevelCfm = Blocking.GetTriggerLevel() }, text, ref okColour);
            Assert.Equal("FREQCNT_GET_TRIGGER_LEVEL_CFM InstNo=" + Counter.InstanceNumber
                + " Result=ALVOVIK2300_ERROR_NONE TrigLvl=-5 PosEdge=0 Auto=1", text.ToString());
            // The colour returned for an error result differs from the one returned for success.
            DecodeMail(new MailType { ReadUserdataCfm = Blocking.ReadUserdata(255, 2) }, text, ref errorColour);
            // Data is printed as hex of the requested bytes, so two zero bytes give 0000.
            Assert.EndsWith("Result=ALVOVIK2300_ERROR_ADDRESS_OUT_OF_RANGE Addr=255 ByteCount=2 Data=0000", text.ToString());
            Assert.NotEqual(okColour, errorColour);
        }

        /// <summary>
        /// Builds an image from the version (low byte first), the payload, and the 16-bit sum of
        /// all preceding bytes (low byte first). Image(0x0203, 0x10) is 03 02 10 15 00, since 3 + 2
        /// + 0x10 = 0x15.
        /// </summary>
        static byte[] Image(ushort version, params byte[] payload)
        {
            var image = new List<byte> { (byte)version, (byte)(version >> 8) };
            image.AddRange(payload);
            int sum = image.Sum(b => b);
            image.AddRange(new[] { (byte)sum, (byte)(sum >> 8) });
            return image.ToArray();
        }

        [Fact]
        public void Fwu_ChecksTheImage_AndUpdatesTheFirmwareFromAGoodOne()
        {
            string path = Environment.GetEnvironmentVariable("FREQCNT_SIM_FWU_FILE");
            // current and next start at 9, so the test can see CheckFwu overwrite them.
            ushort current = 9, next = 9, oldVersion = Blocking.GetVersion().FwVersion;
            File.WriteAllBytes(path, Image(0x0203, 0x10));
            // For an image newer than the running firmware, CheckFwu returns true with the running
            // version in current and the image's version in next.
            Assert.True(Intf.CheckFwu(ref current, ref next));
            Assert.Equal((oldVersion, (ushort)0x0203), (current, next));
            Intf.StartFwu(path);
            Assert.Equal(new[] { "FREQCNTINTF_LOGENTRY_INFO firmware updated to version 0x0203" }, Log);
            var info = Blocking.GetFirmwareInfo();
            // The image's sum 0x15 becomes ImageSum.
            Assert.Equal((0x0203, 0x15), (info.FwVersion, info.ImageSum));
            // The image now matches the running firmware, so there is nothing to update.
            Assert.False(Intf.CheckFwu(ref current, ref next));

            var errors = new List<string>();
            ErrorHandlerDef handler = (i, type, name, func, file, line, msg) => errors.Add(func);
            Intf.InstallErrorHandler(handler);
            var broken = Image(0x0300, 1);
            // Flipping the low bit of the sum's high byte makes the check fail.
            broken[^1] ^= 1;
            File.WriteAllBytes(path, broken);
            Assert.False(Intf.CheckFwu(ref current, ref next));
            // A bad image zeroes both versions; StartFwu reports to the instance handler and
            // leaves the firmware at 0x0203.
            Assert.Equal((0, 0), (current, next));
            Intf.StartFwu(path);
            Assert.Equal(new[] { "FreqCntIntf_StartFwu" }, errors);
            Assert.Equal(0x0203, Blocking.GetVersion().FwVersion);
            GC.KeepAlive(handler);
        }

        [Fact]
        public void SelfTest_EchoesAndKeepsTheValues_AndForcesTheDefaultError()
        {
            Intf.DbgTestFuncCall0();
            // Each call echoes its argument; DbgGetIntfTestData1 then returns the values passed,
            // with the flag set to 1.
            Assert.Equal(0xA5, Intf.DbgTestFuncCall8(0xA5));
            Assert.Equal(0x1234, Intf.DbgTestFuncCall16(0x1234));
            Assert.Equal(0x89ABCDEFu, Intf.DbgTestFuncCall32(0x89ABCDEF));
            var data = new DbgDataType();
            Intf.DbgGetIntfTestData1(ref data);
            // Rsuint32 is signed, so 0x89ABCDEF is compared as its unchecked int value.
            Assert.Equal((0xA5, 0x1234, unchecked((int)0x89ABCDEF), 1), (data.Rsuint8, data.Rsuint16, data.Rsuint32, data.Rsbool));

            var errors = new List<string>();
            DefaultErrorHandlerDef handler = (type, func, file, line, msg) => errors.Add(func + " " + Path.GetFileName(file));
            Intf.InstallDefaultErrorHandler(handler);
            // Reaches the default handler with the native source file; Path.GetFileName drops its
            // directory.
            Intf.DbgMakeErrorDefault();
            Assert.Equal(new[] { "FreqCntIntf_DbgMakeErrorDefault FreqCntPcIntf.c" }, errors);
            GC.KeepAlive(handler);
        }
    }
}
