/*
 * Drives blocking and non-blocking requests against the fresh counter instance that CounterTest
 * sets up, and checks the answers: inputs that read back, frequency at the gate time's resolution,
 * user data guarded by the access mode, status flags with the sticky last error, and
 * administration that takes effect only on Init or through NVS. Non-blocking tests collect
 * confirmations in a mail handler installed for UNKNOWN, which receives every mail, and compare
 * them with blocking answers. Passwords come from environment variables read once, when the class
 * is first used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ALVOVIK.BelriNex.MailTypes;
using Xunit;

namespace ALVOVIK.BelriNex.Tests
{
    public class CounterTests : CounterTest
    {
        const Alvovik2300ErrorType NONE = Alvovik2300ErrorType.ALVOVIK2300_ERROR_NONE;
        const Alvovik2300ErrorType DENIED = Alvovik2300ErrorType.ALVOVIK2300_ERROR_ACCESS_DENIED;
        const Alvovik2300ErrorType INVALID = Alvovik2300ErrorType.ALVOVIK2300_ERROR_INVALID_PARAMETER;
        const MeasureModeType WAIT = MeasureModeType.FREQCNT_MEASUREMODE_WAIT_FOR_RESULT;
        const MeasureModeType LAST = MeasureModeType.FREQCNT_MEASUREMODE_LAST_VALUE;
        /// <summary>
        /// Static initializers: if a variable is missing, uint.Parse fails and every test in the
        /// class fails with it.
        /// </summary>
        static readonly Alvovik2300PasswordType UserPassword = Password("FREQCNT_SIM_USER_PASSWORD");
        static readonly Alvovik2300PasswordType FactoryPassword = Password("FREQCNT_SIM_FACTORY_PASSWORD");

        [Fact]
        public void Inputs_AreSetAndReadBack()
        {
            Assert.Equal(NONE, Blocking.SetConnectionMode(ConnectionModeType.FREQCNT_CONNECTIONMODE_MASTER).Result);
            Assert.Equal(ConnectionModeType.FREQCNT_CONNECTIONMODE_MASTER, Blocking.GetConnectionMode().Mode);
            Blocking.SetImpedance(true);
            Assert.Equal(1, Blocking.GetImpedance().LowImp);
            Blocking.SetDcCoupling(true);
            Assert.Equal(1, Blocking.GetDcCoupling().DcCoupled);
            Blocking.SetGateTime(GateTimeType.FREQCNT_GATETIME_100MS);
            Assert.Equal(GateTimeType.FREQCNT_GATETIME_100MS, Blocking.GetGateTime().GateTime);
            // Level -120 with PosEdge false and Auto true reads back as (-120, 0, 1), because the
            // flags return as bytes.
            Blocking.SetTriggerLevel(-120, false, true);
            var trigger = Blocking.GetTriggerLevel();
            Assert.Equal((-120, 0, 1), (trigger.TrigLvl, trigger.PosEdge, trigger.Auto));
        }

        [Fact]
        public void GetFrequency_MeasuresAtTheGateTimesResolution_OrRepeatsTheLastValue()
        {
            // FREQCNT_SIM_SIGNAL_HZ is 1234567.89.
            Blocking.SetGateTime(GateTimeType.FREQCNT_GATETIME_10MS);
            // With a 10 ms gate, 1234567.89 Hz is rounded to that gate's 100 Hz step, giving
            // 1234600.
            var first = Blocking.GetFrequency(WAIT);
            Assert.Equal((NONE, 1234600.0), (first.Result, first.Frequency));
            Blocking.SetGateTime(GateTimeType.FREQCNT_GATETIME_10S);
            // LAST repeats the previous measurement even though the gate time has changed since.
            Assert.Equal(1234600.0, Blocking.GetFrequency(LAST).Frequency);
            // With a 10 s gate the step is 0.1 Hz, giving 1234567.9; the last argument compares to
            // six decimals.
            Assert.Equal(1234567.9, Blocking.GetFrequency(WAIT).Frequency, 6);
            // 2 is neither mode and is refused as INVALID.
            Assert.Equal(INVALID, Blocking.GetFrequency((MeasureModeType)2).Result);
        }

        static unsafe byte[] Bytes(UserDataType data, int count)
        {
            // Copies the first count bytes out of the fixed buffer; data is a by-value copy, so
            // the pointer is valid only during this call, and count must not exceed 64.
            return new Span<byte>(data.Data, count).ToArray();
        }

        [Fact]
        public unsafe void Userdata_IsWrittenInUserAccessMode_InsideTheMemory()
        {
            var data = new UserDataType();
            data.Data[0] = 7;
            data.Data[1] = 8;
            data.Data[2] = 9;
            // In the default access mode, writes are denied.
            Assert.Equal(DENIED, Blocking.WriteUserdata(10, 3, data).Result);
            // A password one off the right one is refused and the mode stays default, so the next
            // write is still denied.
            Assert.Equal(DENIED, Blocking.SetAccessMode(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_USER,
                new Alvovik2300PasswordType { Value = UserPassword.Value + 1 }).Result);
            Assert.Equal(DENIED, Blocking.WriteUserdata(10, 3, data).Result);
            Assert.Equal(NONE, Blocking.SetAccessMode(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_USER, UserPassword).Result);
            Assert.Equal(NONE, Blocking.WriteUserdata(10, 3, data).Result);

            // Reading 9 to 13 brackets the bytes written at 10 to 12, so the untouched neighbours
            // read 0.
            var read = Blocking.ReadUserdata(9, 5);
            Assert.Equal((NONE, (ushort)9, (byte)5), (read.Result, read.Addr, read.ByteCount));
            Assert.Equal(new byte[] { 0, 7, 8, 9, 0 }, Bytes(read.Data, 5));
            Assert.Equal(Alvovik2300ErrorType.ALVOVIK2300_ERROR_ADDRESS_OUT_OF_RANGE, Blocking.WriteUserdata(250, 7, data).Result);
            // sizeof(UserDataType) is 64, so 65 bytes are invalid even at address 0.
            Assert.Equal(INVALID, Blocking.ReadUserdata(0, (byte)(sizeof(UserDataType) + 1)).Result);
        }

        [Fact]
        public void StateAndIdentity_ComeFromTheCounter_AndInitRestoresTheDefaults()
        {
            // Both values are moved off their defaults first, so that Init visibly restores the 1
            // s gate and impedance 0.
            Blocking.SetGateTime(GateTimeType.FREQCNT_GATETIME_10MS);
            Blocking.SetImpedance(true);
            var init = Blocking.Init();
            Assert.Equal((PrimitiveType.FREQCNT_INIT_CFM, Counter.InstanceNumber, NONE), (init.Primitive, init.InstNo, init.Result));
            Assert.Equal(GateTimeType.FREQCNT_GATETIME_1S, Blocking.GetGateTime().GateTime);
            Assert.Equal(0, Blocking.GetImpedance().LowImp);

            var version = Blocking.GetVersion();
            // DllVersion is 16 bits in the mail and is widened to compare with GetDllVersion's
            // uint.
            Assert.Equal((Intf.GetDllVersion(), init.HwVersion, init.FwVersion), ((uint)version.DllVersion, version.HwVersion, version.FwVersion));
            var firmware = Blocking.GetFirmwareInfo();
            // No firmware update has run, so the image sum is 0.
            Assert.Equal((init.FwVersion, (ushort)0), (firmware.FwVersion, firmware.ImageSum));
            Assert.Equal(23.5, Blocking.GetTemperature().Temperature);
            // FREQCNT_SIM_OVERLOAD is "A".
            Assert.Equal(1, Blocking.GetInfo(InfoType.FREQCNT_INFO_CHANNEL_A).Overload);
            Assert.Equal(0, Blocking.GetInfo(InfoType.FREQCNT_INFO_CHANNEL_B).Overload);
            Assert.Equal(INVALID, Blocking.GetInfo(7).Result);
            // The parameterless GetInfo returns the manufacturer confirmation.
            Assert.Equal(2300, Blocking.GetInfo().ModelNo);
        }

        [Fact]
        public void GetStatus_BuildsStatusTypeFromTheNativeUint_WithTheLastError()
        {
            // Each call sets one part of the status: master mode, an available result, and INVALID
            // from GetInfo(7). The successful GetGateTime afterwards shows that a later success
            // does not clear the recorded error.
            Blocking.SetConnectionMode(ConnectionModeType.FREQCNT_CONNECTIONMODE_MASTER);
            Blocking.GetFrequency(WAIT);
            Blocking.GetInfo(7);
            Blocking.GetGateTime();
            var status = Blocking.GetStatus();
            Assert.Equal((PrimitiveType.FREQCNT_GET_STATUS_CFM, Counter.InstanceNumber, INVALID),
                (status.Primitive, status.InstNo, status.ErrorCode));
            Assert.True(status.Status.ResultAvailable && status.Status.OverloadA && status.Status.MasterMode);
            Assert.False(status.Status.OverloadB || status.Status.UserAccess || status.Status.FactoryAccess);
            // 0b1011 is bits 0, 1 and 3: ResultAvailable, OverloadA and MasterMode.
            Assert.Equal(0b1011u, status.Status.Value);
        }

        [Fact]
        public void Administration_FollowsTheAccessMode_AndNvs()
        {
            // The user serial (false) needs user access; the factory serial (true) and NVS
            // defaults stay denied until factory access.
            Assert.Equal(DENIED, Blocking.SetSerialno(false, 42).Result);
            Blocking.SetAccessMode(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_USER, UserPassword);
            Assert.Equal(NONE, Blocking.SetSerialno(false, 42).Result);
            Assert.Equal(DENIED, Blocking.SetSerialno(true, 7).Result);
            Assert.Equal(DENIED, Blocking.SetNvsDefault(Alvovik2300NvsDefaultModeType.ALVOVIK2300_NVSDEFAULT_SET).Result);
            Assert.Equal(NONE, Blocking.SetAccessMode(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_FACTORY, FactoryPassword).Result);
            Assert.Equal(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_FACTORY, Blocking.GetAccessMode().AccessMode);
            Assert.Equal(NONE, Blocking.SetSerialno(true, 7).Result);
            var serial = Blocking.GetSerialno();
            Assert.Equal((7u, 42u), (serial.FactorySerialNo, serial.UserSerialNo));

            // The clock before switching to master, used as the reference below.
            uint slaveClock = Blocking.GetSysclk().Sysclk;
            Blocking.SetConnectionMode(ConnectionModeType.FREQCNT_CONNECTIONMODE_MASTER);
            Blocking.SetSysclk();
            Blocking.SetReferenceOffset(1234);
            // SetSysclk does not change the clock that reads back until Init runs.
            Assert.Equal(slaveClock, Blocking.GetSysclk().Sysclk);
            // 65536 does not fit the ushort offset, and the stored offset stays 1234.
            Assert.Throws<OverflowException>(() => Blocking.SetReferenceOffset(65536));
            Assert.Equal(1234, Blocking.GetReferenceOffset().Offset);
            Blocking.Init();
            // After Init the master-mode clock differs from the starting one, while the offset
            // survives Init.
            Assert.NotEqual(slaveClock, Blocking.GetSysclk().Sysclk);
            Assert.Equal(1234, Blocking.GetReferenceOffset().Offset);

            Blocking.SetAccessMode(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_FACTORY, FactoryPassword);
            // Storing defaults drops the access mode to default and resets the offset; after the
            // next Init the clock matches the starting one again.
            Assert.Equal(NONE, Blocking.SetNvsDefault(Alvovik2300NvsDefaultModeType.ALVOVIK2300_NVSDEFAULT_SET_AND_STORE).Result);
            Assert.Equal(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_DEFAULT, Blocking.GetAccessMode().AccessMode);
            Assert.NotEqual(1234, Blocking.GetReferenceOffset().Offset);
            Blocking.Init();
            Assert.Equal(slaveClock, Blocking.GetSysclk().Sysclk);
        }

        [Fact]
        public void EveryNonBlockingRequest_IsConfirmedByItsMail()
        {
            var mails = new List<MailType>();
            var handler = Intf.InstallMailHandler((i, mail, length) => mails.Add(mail), PrimitiveType.UNKNOWN);
            var request = NonBlocking;
            // In the order of PrimitiveType.
            request.Init();
            request.SetConnectionMode(ConnectionModeType.FREQCNT_CONNECTIONMODE_MASTER);
            request.GetConnectionMode();
            request.SetImpedance(true);
            request.GetImpedance();
            request.SetDcCoupling(true);
            request.GetDcCoupling();
            request.SetGateTime(GateTimeType.FREQCNT_GATETIME_10S);
            request.GetGateTime();
            request.SetTriggerLevel(300, true, false);
            request.GetTriggerLevel();
            request.GetFrequency(WAIT);
            request.WriteUserdata(0, 1, new UserDataType());
            request.ReadUserdata(0, 1);
            request.GetStatus();
            request.GetVersion();
            request.GetFirmwareInfo();
            request.SetSysclk();
            request.GetSysclk();
            request.SetReferenceOffset(99);
            request.GetReferenceOffset();
            request.SetAccessMode(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_USER, UserPassword);
            request.GetAccessMode();
            request.SetSerialno(false, 5);
            request.GetSerialno();
            request.SetNvsDefault(Alvovik2300NvsDefaultModeType.ALVOVIK2300_NVSDEFAULT_SET);
            request.GetTemperature();
            request.GetInfo(InfoType.FREQCNT_INFO_CHANNEL_B);
            request.GetManufacturerInfo();
            // Adds no mail: the list below still holds exactly one mail per primitive.
            Assert.Throws<OverflowException>(() => request.SetReferenceOffset(70000));

            // Skip(1) drops UNKNOWN, so the 29 mails must match primitives 1 to 29 in order, and a
            // mail's index is its primitive value minus 1.
            Assert.Equal(Enum.GetValues<PrimitiveType>().Skip(1), mails.Select(m => m.Primitive));
            // InitCfm.InstNo works for any mail, because InstNo follows Primitive in every
            // confirmation.
            Assert.All(mails, m => Assert.Equal(Counter.InstanceNumber, m.InitCfm.InstNo));
            Assert.Equal(ConnectionModeType.FREQCNT_CONNECTIONMODE_MASTER, mails[2].GetConnectionModeCfm.Mode);
            Assert.Equal(1234567.9, mails[11].GetFrequencyCfm.Frequency, 6);
            Assert.Equal(99, mails[20].GetReferenceOffsetCfm.Offset);
            Assert.Equal(Alvovik2300AccessModeType.ALVOVIK2300_ACCESSMODE_USER, mails[22].GetAccessModeCfm.AccessMode);
            Assert.Equal(5u, mails[24].GetSerialnoCfm.UserSerialNo);
            // SetNvsDefault ran under user access only, so it is denied.
            Assert.Equal(DENIED, mails[25].SetNvsDefaultCfm.Result);
            // Keeps the returned handler reachable until all mails have been checked.
            GC.KeepAlive(handler);
        }

        [Fact]
        public void NonBlockingConfirmation_EqualsItsBlockingTwin()
        {
            var mails = new List<(MailType Mail, ushort Length)>();
            var handler = Intf.InstallMailHandler((i, mail, length) => mails.Add((mail, length)), PrimitiveType.UNKNOWN);
            // A waiting measurement comes first, so LAST has a value to repeat in both forms.
            Blocking.GetFrequency(WAIT);
            NonBlocking.GetFrequency(LAST);
            NonBlocking.GetTriggerLevel();
            // Compared as whole structs, including Primitive and InstNo; the length passed to the
            // handler is the marshalled size of that confirmation.
            Assert.Equal(Blocking.GetFrequency(LAST), mails[0].Mail.GetFrequencyCfm);
            Assert.Equal(Marshal.SizeOf<GetFrequencyCfmType>(), mails[0].Length);
            Assert.Equal(Blocking.GetTriggerLevel(), mails[1].Mail.GetTriggerLevelCfm);
            Assert.Equal(Marshal.SizeOf<GetTriggerLevelCfmType>(), mails[1].Length);
            GC.KeepAlive(handler);
        }
    }
}
