using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using ALVOVIK.BelriNex.MailTypes;

namespace ALVOVIK.BelriNex
{
    /// <summary>
    /// Entry point: call GetPcIntf().Init first, then GetBlocking or GetNonBlocking; both throw
    /// while the instance number is still 0.
    /// </summary>
    public class FreqCnt
    {
        /// <summary>
        /// Every entry point here except LoadLibrary resolves against DLL_NAME, either by the
        /// normal search order or by a copy already loaded through SetFreqCntDllPath.
        /// </summary>
        internal class Externs
        {
            internal const string DLL_NAME = "FreqCntPcIntf.dll";

            #region Imports

            /// <summary>
            /// SetLastError lets the failure code be read with Marshal.GetLastWin32Error right
            /// after the call.
            /// </summary>
            [DllImport("kernel32", SetLastError = true)]
            public static extern IntPtr LoadLibrary(
              string libraryName);

            /// <summary>
            /// The first parameter receives the assigned instance number, so callers must pass the
            /// address of a writable byte.
            /// </summary>
            [DllImport(DLL_NAME)]
            unsafe internal static extern PcIntf.ErrorType FreqCntIntf_Init(byte* pInstNo,  string InstName,  string PortServerName,  ushort UartComPort,  ushort MaxBlockTime);

            [DllImport(DLL_NAME)]
            internal static extern ushort FreqCntIntf_GetDllVersion();

            [DllImport(DLL_NAME)]
            internal static extern byte FreqCntIntf_GetInstanceInfo(byte Init,
                ref byte IntfInstNoPtr, ref byte MailInstNoPtr, StringBuilder InstName, StringBuilder PortServerName,
                ref uint UartComPort, ref uint UartBaudRate, ref byte RepsProgramId);
            [DllImport(DLL_NAME)]
            internal static extern byte FreqCntIntf_GetThisInstanceInfo(byte InstNo, ref byte MailInstNoPtr,
                StringBuilder InstName, StringBuilder PortServerNamePtr, ref uint UartComPortPtr, ref uint UartBaudRatePtr,
                ref byte RepsProgramIdPtr);
            [DllImport(DLL_NAME)]
            internal static extern byte FreqCntIntf_DeleteInstance(byte InstNo, byte ClosePortServer);
            [DllImport(DLL_NAME)]
            internal static extern byte FreqCntIntf_CheckConnection(byte Instance, ushort TimeOut);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_InstallMailHandler(byte Instance, [MarshalAs(UnmanagedType.FunctionPtr)] PcIntf.MailHandlerDef MailHandler,
                PrimitiveType Primitive);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_UninstallMailHandler(byte InstNo, PcIntf.MailHandlerDef Hdl);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_InstallErrorHandler(byte Instance, [MarshalAs(UnmanagedType.FunctionPtr)] PcIntf.ErrorHandlerDef ErrorHandler);

            [DllImport(DLL_NAME)]
            internal static extern void
                FreqCntIntf_InstallDefaultErrorHandler([MarshalAs(UnmanagedType.FunctionPtr)] PcIntf.DefaultErrorHandlerDef ErrorHandler);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_InstallLogHandler(byte Instance, [MarshalAs(UnmanagedType.FunctionPtr)] PcIntf.LogHandlerDef LogHandler);

            [DllImport(DLL_NAME)]
            internal static extern IntPtr FreqCntIntf_ReadQueuedMail(byte InstNo, ushort Index);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_RemoveQueuedMail(byte InstNo, ushort Index);
            [DllImport(DLL_NAME)]
            internal static extern ushort FreqCntIntf_GetQueuedMailCount(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_ClearMailQueue(byte InstNo);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_SetConfiguration(byte InstNo, ushort Cfg);
            [DllImport(DLL_NAME)]
            internal static extern ushort FreqCntIntf_GetConfiguration(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern uint FreqCntIntf_SetMaxWaitingTime(byte InstNo, uint NewTime);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DecodeMail(MailTypes.MailType MailPtr,
                StringBuilder DestBuf, ref uint ColorDest);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DecodePrimitive(PrimitiveType Primitive,
                StringBuilder DestBuf);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DecodeErrorCode(Alvovik2300ErrorType Error,
                StringBuilder DestBuf);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_SetDbgCfg(ushort Cfg);

            [DllImport(DLL_NAME)]
            internal static extern byte FreqCntIntf_CheckFwu(byte InstNo, ref ushort CurVer, ref ushort NewVer);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_StartFwu(byte InstNo, string App);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DbgTestFuncCall0();
            [DllImport(DLL_NAME)]
            internal static extern byte FreqCntIntf_DbgTestFuncCall8(byte rsuint8data);
            [DllImport(DLL_NAME)]
            internal static extern ushort FreqCntIntf_DbgTestFuncCall16(ushort rsuint16data);
            [DllImport(DLL_NAME)]
            internal static extern uint FreqCntIntf_DbgTestFuncCall32(uint rsuint32data);

            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DbgGetIntfTestData1(ref PcIntf.DbgDataType TestDataPtr);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DbgMakeError(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void FreqCntIntf_DbgMakeErrorDefault();

            #endregion

            #region Communication mail non-blocking imports

            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetConnectionModeReq(byte InstNo, ConnectionModeType Mode);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetConnectionModeReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetImpedanceReq(byte InstNo, byte LowImp);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetImpedanceReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetDcCouplingReq(byte InstNo, byte DcCoupled);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetDcCouplingReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetGateTimeReq(byte InstNo, GateTimeType GateTime);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetGateTimeReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetTriggerLevelReq(byte InstNo, short TrigLvl, byte PosEdge, byte Auto);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetTriggerLevelReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetFrequencyReq(byte InstNo, MeasureModeType Mode);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntInitReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntWriteUserdataReq(byte InstNo, ushort
                Addr, byte ByteCount, UserDataType Data);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntReadUserdataReq(byte InstNo, ushort Addr, byte ByteCount);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetStatusReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetVersionReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetFirmwareInfoReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetAccessModeReq(byte InstNo,
                Alvovik2300AccessModeType AccessMode, Alvovik2300PasswordType Password);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetAccessModeReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetSerialnoReq(byte InstNo, byte SetPrimary, uint SerialNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetSerialnoReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetNvsDefaultReq(byte InstNo,
                Alvovik2300NvsDefaultModeType Mode);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetTemperatureReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetInfoReq(byte InstNo, byte InfoType);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetSysclkReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetSysclkReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntSetReferenceOffsetReq(byte InstNo, ushort Offset);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetReferenceOffsetReq(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern void SendFreqCntGetManufacturerInfoReq(byte InstNo);

            #endregion

            #region Blocking Imports
            [DllImport(DLL_NAME)]
            internal static extern InitCfmType FreqCntInit_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetConnectionModeCfmType FreqCntSetConnectionMode_Blocking(byte InstNo, ConnectionModeType Mode);
            [DllImport(DLL_NAME)]
            internal static extern GetConnectionModeCfmType FreqCntGetConnectionMode_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetImpedanceCfmType FreqCntSetImpedance_Blocking(byte InstNo, byte LowImp);
            [DllImport(DLL_NAME)]
            internal static extern GetImpedanceCfmType FreqCntGetImpedance_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetDcCouplingCfmType FreqCntSetDcCoupling_Blocking(byte InstNo, byte DcCoupled);
            [DllImport(DLL_NAME)]
            internal static extern GetDcCouplingCfmType FreqCntGetDcCoupling_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetGateTimeCfmType FreqCntSetGateTime_Blocking(byte InstNo, byte GateTime);
            [DllImport(DLL_NAME)]
            internal static extern GetGateTimeCfmType FreqCntGetGateTime_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetTriggerLevelCfmType FreqCntSetTriggerLevel_Blocking(byte InstNo, short TrigLvl, byte PosEdge, byte Auto);
            [DllImport(DLL_NAME)]
            internal static extern GetTriggerLevelCfmType FreqCntGetTriggerLevel_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern GetFrequencyCfmType FreqCntGetFrequency_Blocking(byte InstNo, byte WaitForResult);
            [DllImport(DLL_NAME)]
            internal static extern WriteUserdataCfmType FreqCntWriteUserdata_Blocking(byte InstNo, ushort Addr, byte ByteCount, UserDataType
                Data);
            [DllImport(DLL_NAME)]
            internal static extern ReadUserdataCfmType FreqCntReadUserdata_Blocking(byte InstNo, ushort Addr, byte ByteCount);
            /// <summary>
            /// This returns a native layout with Status as a raw integer; Blocking.GetStatus
            /// converts it to GetStatusCfmType.
            /// </summary>
            [DllImport(DLL_NAME)]
            internal static extern GetStatusCfmType_Native FreqCntGetStatus_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern GetVersionCfmType FreqCntGetVersion_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern GetFirmwareInfoCfmType FreqCntGetFirmwareInfo_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetSysclkCfmType FreqCntSetSysclk_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern GetSysclkCfmType FreqCntGetSysclk_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetReferenceOffsetCfmType FreqCntSetReferenceOffset_Blocking(byte InstNo, ushort Offset);
            [DllImport(DLL_NAME)]
            internal static extern GetReferenceOffsetCfmType FreqCntGetReferenceOffset_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetAccessModeCfmType FreqCntSetAccessMode_Blocking(byte InstNo,
                Alvovik2300AccessModeType AccessMode, Alvovik2300PasswordType Password);
            [DllImport(DLL_NAME)]
            internal static extern GetAccessModeCfmType FreqCntGetAccessMode_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetSerialnoCfmType FreqCntSetSerialno_Blocking(byte InstNo, byte SetPrimary, uint SerialNo);
            [DllImport(DLL_NAME)]
            internal static extern GetSerialnoCfmType FreqCntGetSerialno_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern SetNvsDefaultCfmType FreqCntSetNvsDefault_Blocking(byte InstNo,
                Alvovik2300NvsDefaultModeType Mode);
            [DllImport(DLL_NAME)]
            internal static extern GetTemperatureCfmType FreqCntGetTemperature_Blocking(byte InstNo);
            [DllImport(DLL_NAME)]
            internal static extern GetInfoCfmType FreqCntGetInfo_Blocking(byte InstNo, byte InfoType);
            [DllImport(DLL_NAME)]
            internal static extern GetManufacturerInfoCfmType FreqCntGetManufacturerInfo_Blocking(byte InstNo);
            #endregion
        }

        /// <summary>
        /// These calls wait for the device confirmation and return the native confirmation struct
        /// by value.
        /// </summary>
        public class Blocking
        {
            /// <summary>
            /// Set only through SetInstNo by FreqCnt.GetBlocking; it stays 0 until then.
            /// </summary>
            private byte _instanceNumber = 0;

            public byte InstanceNumber
            {
                get { return _instanceNumber; }
            }

            internal void SetInstNo(byte instno)
            {
                _instanceNumber = instno;
            }

            #region Blocking API

            /// <summary>
            /// Perform a reset of the counter with sets all parameters to default values.\n
            /// This function also updates the global variable with the hardware and software versions.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public InitCfmType Init()
            {
                return Externs.FreqCntInit_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set connection to master (10 MHz from an external oscillator) or slave (uses internal oscillator) mode.
            /// </summary>
            /// <param name="Mode">The connection mode</param>
            /// <returns>Cfm mail struct</returns>
            public SetConnectionModeCfmType SetConnectionMode(ConnectionModeType Mode)
            {
                return Externs.FreqCntSetConnectionMode_Blocking(_instanceNumber, Mode);
            }

            /// <summary>
            /// Reads back the current connection mode.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetConnectionModeCfmType GetConnectionMode()
            {
                return Externs.FreqCntGetConnectionMode_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set impedance to 50 ohms (LowImp TRUE) or high impedance (LowImp FALSE) (on the two measurement inputs Ch.A and Ch.B).
            /// </summary>
            /// <param name="LowImp">Whether to set 50 ohms</param>
            /// <returns>Cfm mail struct</returns>
            public SetImpedanceCfmType SetImpedance(bool LowImp)
            {
                // Convert.ToByte maps true to 1 and false to 0.
                return Externs.FreqCntSetImpedance_Blocking(_instanceNumber, Convert.ToByte(LowImp));
            }

            /// <summary>
            /// Reads back the current impedance setting.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetImpedanceCfmType GetImpedance()
            {
                return Externs.FreqCntGetImpedance_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set DC coupling for all parts of the input chain (DcCoupled TRUE), i.e. trigger level can be set to a non-zero level.
            /// </summary>
            /// <param name="DcCoupled">Whether DC coupling should be set</param>
            /// <returns>Cfm mail struct</returns>
            public SetDcCouplingCfmType SetDcCoupling(bool DcCoupled)
            {
                return Externs.FreqCntSetDcCoupling_Blocking(_instanceNumber, ExtensionMethods.ToByte(DcCoupled));
            }

            /// <summary>
            /// Reads back the current coupling setting.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetDcCouplingCfmType GetDcCoupling()
            {
                return Externs.FreqCntGetDcCoupling_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set a gate time of 10-ms up to 10-s.
            /// </summary>
            /// <param name="GateTime">The gate time to set</param>
            /// <returns>Cfm mail struct</returns>
            public SetGateTimeCfmType SetGateTime(GateTimeType GateTime)
            {
                // The enum is narrowed to a byte here, whereas the non-blocking import takes the
                // enum type directly.
                return Externs.FreqCntSetGateTime_Blocking(_instanceNumber, (byte)GateTime);
            }

            /// <summary>
            /// Reads back the current gate time setting.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetGateTimeCfmType GetGateTime()
            {
                return Externs.FreqCntGetGateTime_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Sets the input trigger level of the input conditioning circuit (only valid when this requested level is not 00h!)\n
            /// and selects whether auto-trigging should be enabled.
            /// </summary>
            /// <param name="TrigLvl">The trigger level (only valid when the requested level is not 00h)</param>
            /// <param name="PosEdge">Whether to trigger on a positive edge</param>
            /// <param name="Auto">Whether to enable auto-triggering</param>
            /// <returns>Cfm mail struct</returns>
            public SetTriggerLevelCfmType SetTriggerLevel(short TrigLvl, bool PosEdge, bool Auto)
            {
                return Externs.FreqCntSetTriggerLevel_Blocking(_instanceNumber, TrigLvl, Convert.ToByte(PosEdge), Convert.ToByte(Auto));
            }

            /// <summary>
            /// Reads back the input trigger level setting.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetTriggerLevelCfmType GetTriggerLevel()
            {
                return Externs.FreqCntGetTriggerLevel_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Measure the input frequency.
            /// </summary>
            /// <param name="Mode">The measure mode to use</param>
            /// <returns>Cfm mail struct</returns>
            public GetFrequencyCfmType GetFrequency(MeasureModeType Mode)
            {
                // The measure mode is passed as the native WaitForResult byte; Convert.ToByte
                // throws if the enum value does not fit in a byte.
                return Externs.FreqCntGetFrequency_Blocking(_instanceNumber, Convert.ToByte(Mode));
            }

            /// <summary>
            /// Write user data to the internal data memory.
            /// </summary>
            /// <param name="Addr">The address to write to</param>
            /// <param name="ByteCount">The amount of bytes to write</param>
            /// <param name="Data">The UserDataType containing the data to write</param>
            /// <returns>Cfm mail struct</returns>
            public WriteUserdataCfmType WriteUserdata(byte Addr, byte ByteCount, UserDataType Data)
            {
                // The byte address limits this blocking overload to addresses 0 through 255,
                // while ReadUserdata accepts a full ushort.
                return Externs.FreqCntWriteUserdata_Blocking(_instanceNumber, Addr, ByteCount, Data);
            }

            /// <summary>
            /// Read user data from the internal data memory.
            /// </summary>
            /// <param name="Addr">The address to read from</param>
            /// <param name="ByteCount">The amount of bytes to read</param>
            /// <returns>Cfm mail struct</returns>
            public ReadUserdataCfmType ReadUserdata(ushort Addr, byte ByteCount)
            {
                return Externs.FreqCntReadUserdata_Blocking(_instanceNumber, Addr, ByteCount);
            }

            /// <summary>
            /// Returns the current status flag settings and (possibly) the last error code
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetStatusCfmType GetStatus()
            {
                // The native struct carries Status as a plain integer. It is rebuilt here into the
                // managed bitfield type, and the remaining fields are copied one by one.
                var nativeCfm = Externs.FreqCntGetStatus_Blocking(_instanceNumber);

                return new GetStatusCfmType
                {
                    // recreate the StatusType bitfield struct from the uint
                    Status = new StatusType { Value = nativeCfm.Status },
                    // copy the other fields
                    Primitive = nativeCfm.Primitive,
                    InstNo = nativeCfm.InstNo,
                    ErrorCode = nativeCfm.ErrorCode
                };
            }

            /// <summary>
            /// Get hardware and software version of DLL and unit firmware.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetVersionCfmType GetVersion()
            {
                return Externs.FreqCntGetVersion_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Get project depending firmware information.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetFirmwareInfoCfmType GetFirmwareInfo()
            {
                return Externs.FreqCntGetFirmwareInfo_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set system clock frequency of the unit. Changes will take effect after the new configuration is reloaded from NVS.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public SetSysclkCfmType SetSysclk()
            {
                return Externs.FreqCntSetSysclk_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Reads back the current system clock setting.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetSysclkCfmType GetSysclk()
            {
                return Externs.FreqCntGetSysclk_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set a new calibration offset of the internal reference oscillator.
            /// </summary>
            /// <param name="Offset">The new offset value to set</param>
            /// <returns>Cfm mail struct</returns>
            public SetReferenceOffsetCfmType SetReferenceOffset(uint Offset)
            {
                // Convert.ToUInt16 throws OverflowException for an Offset above 65535, before
                // anything is sent to the device.
                return Externs.FreqCntSetReferenceOffset_Blocking(_instanceNumber, Convert.ToUInt16(Offset));
            }

            /// <summary>
            /// Reads out the current offset.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetReferenceOffsetCfmType GetReferenceOffset()
            {
                return Externs.FreqCntGetReferenceOffset_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set the access mode. Needs to be ALVOVIK2300_ACCESSMODE_USER to write data!
            /// </summary>
            /// <param name="AccessMode">The new access mode</param>
            /// <param name="Password">A valid password for the requested access mode</param>
            /// <returns>Cfm mail struct</returns>
            public SetAccessModeCfmType SetAccessMode(Alvovik2300AccessModeType AccessMode, Alvovik2300PasswordType Password)
            {
                return Externs.FreqCntSetAccessMode_Blocking(_instanceNumber, AccessMode, Password);
            }

            /// <summary>
            /// Reads the current access mode.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetAccessModeCfmType GetAccessMode()
            {
                return Externs.FreqCntGetAccessMode_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set the unit serial number (factory mode only!)
            /// </summary>
            /// <param name="SetPrimary">
            ///     False: to set the user serial number,
            ///     True: to set the factory serial number (factory access mode only!)
            /// </param>
            /// <param name="SerialNo">The serial number to set</param>
            /// <returns>Cfm mail struct</returns>
            public SetSerialnoCfmType SetSerialno(bool SetPrimary, uint SerialNo)
            {
                return Externs.FreqCntSetSerialno_Blocking(_instanceNumber, SetPrimary.ToByte(), SerialNo);
            }

            /// <summary>
            /// Reads back the current serial numbers.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetSerialnoCfmType GetSerialno()
            {
                return Externs.FreqCntGetSerialno_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Set default values for the unit (factory mode only!)
            /// </summary>
            /// <param name="Mode">0 = set default parameters, but do not store them in NVS, 1 = Set default parameters and store them in NVS</param>
            /// <returns>Cfm mail struct</returns>
            public SetNvsDefaultCfmType SetNvsDefault(Alvovik2300NvsDefaultModeType Mode)
            {
                return Externs.FreqCntSetNvsDefault_Blocking(_instanceNumber, Mode);
            }

            /// <summary>
            /// Reads out current device temperature.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetTemperatureCfmType GetTemperature()
            {
                return Externs.FreqCntGetTemperature_Blocking(_instanceNumber);
            }

            /// <summary>
            /// Gets a channel specific input overload status.
            /// </summary>
            /// <param name="InfoType">Type of information to query (FREQCNT_INFO_CHANNEL_A or FREQCNT_INFO_CHANNEL_B)</param>
            /// <returns>Cfm mail struct</returns>
            public GetInfoCfmType GetInfo(byte InfoType)
            {
                return Externs.FreqCntGetInfo_Blocking(_instanceNumber, InfoType);
            }

            /// <summary>
            /// Retrieves device identification.
            /// </summary>
            /// <returns>Cfm mail struct</returns>
            public GetManufacturerInfoCfmType GetInfo()
            {
                return Externs.FreqCntGetManufacturerInfo_Blocking(_instanceNumber);
            }

            #endregion
        }

        /// <summary>
        /// These only queue a request; any reply arrives as a mail through an installed handler or
        /// the mail queue.
        /// </summary>
        public class NonBlocking
        {
            /// <summary>
            /// Set only through SetInstNo by FreqCnt.GetNonBlocking; it stays 0 until then.
            /// </summary>
            private byte _instanceNumber = 0;

            public byte InstanceNumber
            {
                get { return _instanceNumber; }
            }

            internal void SetInstNo(byte instno)
            {
                _instanceNumber = instno;
            }

            #region NonBlocking API
            /// <summary>
            /// Perform a reset of the counter with sets all parameters to default values.\n
            /// This function also updates the global variable with the hardware and software versions.
            /// </summary>
            public void Init()
            {
                Externs.SendFreqCntInitReq(_instanceNumber);
            }

            /// <summary>
            /// Set connection to master (10 MHz from an external oscillator) or slave (uses internal oscillator) mode.
            /// </summary>
            /// <param name="Mode">The connection mode</param>
            public void SetConnectionMode(ConnectionModeType Mode)
            {
                Externs.SendFreqCntSetConnectionModeReq(_instanceNumber, Mode);
            }
            /// <summary>
            /// Reads back the current connection mode.
            /// </summary>
            public void GetConnectionMode()
            {
                Externs.SendFreqCntGetConnectionModeReq(_instanceNumber);
            }
            /// <summary>
            /// Set impedance to 50 ohms (LowImp TRUE) or high impedance (LowImp FALSE) (on the two measurement inputs Ch.A and Ch.B).
            /// </summary>
            /// <param name="LowImp">Whether to set 50 ohms</param>
            public void SetImpedance(bool LowImp)
            {
                Externs.SendFreqCntSetImpedanceReq(_instanceNumber, LowImp.ToByte());
            }
            /// <summary>
            /// Reads back the current impedance setting.
            /// </summary>
            public void GetImpedance()
            {
                Externs.SendFreqCntGetImpedanceReq(_instanceNumber);
            }
            /// <summary>
            /// Set DC coupling for all parts of the input chain (DcCoupled TRUE), i.e. trigger level can be set to a non-zero level.
            /// </summary>
            /// <param name="DcCoupled">Whether DC coupling should be set</param>
            public void SetDcCoupling(bool DcCoupled)
            {
                Externs.SendFreqCntSetDcCouplingReq(_instanceNumber, DcCoupled.ToByte());
            }
            /// <summary>
            /// Reads back the current coupling setting.
            /// </summary>
            public void GetDcCoupling()
            {
                Externs.SendFreqCntGetDcCouplingReq(_instanceNumber);
            }
            /// <summary>
            /// Set a gate time of 10-ms up to 10-s.
            /// </summary>
            /// <param name="GateTime">The gate time to set</param>
            public void SetGateTime(GateTimeType GateTime)
            {
                Externs.SendFreqCntSetGateTimeReq(_instanceNumber, GateTime);
            }
            /// <summary>
            /// Reads back the current gate time setting.
            /// </summary>
            public void GetGateTime()
            {
                Externs.SendFreqCntGetGateTimeReq(_instanceNumber);
            }
            /// <summary>
            /// Sets the input trigger level of the input conditioning circuit (only valid when this requested level is not 00h!)\n
            /// and selects whether auto-trigging should be enabled.
            /// </summary>
            /// <param name="TrigLvl">The trigger level (only valid when the requested level is not 00h)</param>
            /// <param name="PosEdge">Whether to trigger on a positive edge</param>
            /// <param name="Auto">Whether to enable auto-triggering</param>
            public void SetTriggerLevel(short TrigLvl, bool PosEdge, bool Auto)
            {
                Externs.SendFreqCntSetTriggerLevelReq(_instanceNumber, TrigLvl, PosEdge.ToByte(), Auto.ToByte());
            }
            /// <summary>
            /// Reads back the input trigger level setting.
            /// </summary>
            public void GetTriggerLevel()
            {
                Externs.SendFreqCntGetTriggerLevelReq(_instanceNumber);
            }
            /// <summary>
            /// Measure the input frequency.
            /// </summary>
            /// <param name="Mode">The measure mode to use</param>
            public void GetFrequency(MeasureModeType Mode)
            {
                Externs.SendFreqCntGetFrequencyReq(_instanceNumber, Mode);
            }
            /// <summary>
            /// Write user data to the internal data memory.
            /// </summary>
            /// <param name="Addr">The address to write to</param>
            /// <param name="ByteCount">The amount of bytes to write</param>
            /// <param name="Data">The UserDataType containing the data to write</param>
            public void WriteUserdata(byte Addr, byte ByteCount, UserDataType Data)
            {
                Externs.SendFreqCntWriteUserdataReq(_instanceNumber, Addr, ByteCount, Data);
            }
            /// <summary>
            /// Read user data from the internal data memory.
            /// </summary>
            /// <param name="Addr">The address to read from</param>
            /// <param name="ByteCount">The amount of bytes to read</param>
            public void ReadUserdata(ushort Addr, byte ByteCount)
            {
                Externs.SendFreqCntReadUserdataReq(_instanceNumber, Addr, ByteCount);
            }
            /// <summary>
            /// Returns the current status flag settings and (possibly) the last error code
            /// </summary>
            public void GetStatus()
            {
                Externs.SendFreqCntGetStatusReq(_instanceNumber);
            }
            /// <summary>
            /// Get hardware and software version of DLL and unit firmware.
            /// </summary>
            public void GetVersion()
            {
                Externs.SendFreqCntGetVersionReq(_instanceNumber);
            }
            /// <summary>
            /// Get project depending firmware information.
            /// </summary>
            public void GetFirmwareInfo()
            {
                Externs.SendFreqCntGetFirmwareInfoReq(_instanceNumber);
            }
            /// <summary>
            /// Set system clock frequency of the unit. Changes will take effect after the new configuration is reloaded from NVS.
            /// </summary>
            public void SetSysclk()
            {
                Externs.SendFreqCntSetSysclkReq(_instanceNumber);
            }
            /// <summary>
            /// Reads back the current system clock setting.
            /// </summary>
            public void GetSysclk()
            {
                Externs.SendFreqCntGetSysclkReq(_instanceNumber);
            }
            /// <summary>
            /// Set a new calibration offset of the internal reference oscillator.
            /// </summary>
            /// <param name="Offset">The new offset value to set</param>
            public void SetReferenceOffset(uint Offset)
            {
                // This throws OverflowException for an Offset above 65535, as in the blocking
                // variant.
                Externs.SendFreqCntSetReferenceOffsetReq(_instanceNumber, Convert.ToUInt16(Offset));
            }
            /// <summary>
            /// Reads out the current offset.
            /// </summary>
            public void GetReferenceOffset()
            {
                Externs.SendFreqCntGetReferenceOffsetReq(_instanceNumber);
            }
            /// <summary>
            /// Set the access mode. Needs to be ALVOVIK2300_ACCESSMODE_USER to write data!
            /// </summary>
            /// <param name="AccessMode">The new access mode</param>
            /// <param name="Password">A valid password for the requested access mode</param>
            public void SetAccessMode(Alvovik2300AccessModeType AccessMode, Alvovik2300PasswordType Password)
            {
                Externs.SendFreqCntSetAccessModeReq(_instanceNumber, AccessMode, Password);
            }
            /// <summary>
            /// Reads the current access mode.
            /// </summary>
            public void GetAccessMode()
            {
                Externs.SendFreqCntGetAccessModeReq(_instanceNumber);
            }
            /// <summary>
            /// Set the unit serial number (factory mode only!)
            /// </summary>
            /// <param name="SetPrimary">
            ///     False: to set the user serial number,
            ///     True: to set the factory serial number (factory access mode only!)
            /// </param>
            /// <param name="SerialNo">The serial number to set</param>
            public void SetSerialno(bool SetPrimary, uint SerialNo)
            {
                Externs.SendFreqCntSetSerialnoReq(_instanceNumber, SetPrimary.ToByte(), SerialNo);
            }
            /// <summary>
            /// Reads back the current serial numbers.
            /// </summary>
            public void GetSerialno()
            {
                Externs.SendFreqCntGetSerialnoReq(_instanceNumber);
            }
            /// <summary>
            /// Set default values for the unit (factory mode only!)
            /// </summary>
            /// <param name="Mode">0 = set default parameters, but do not store them in NVS, 1 = Set default parameters and store them in NVS</param>
            public void SetNvsDefault(Alvovik2300NvsDefaultModeType Mode)
            {
                Externs.SendFreqCntSetNvsDefaultReq(_instanceNumber, Mode);
            }
            /// <summary>
            /// Reads out current device temperature.
            /// </summary>
            public void GetTemperature()
            {
                Externs.SendFreqCntGetTemperatureReq(_instanceNumber);
            }
            /// <summary>
            /// Gets a channel specific input overload status.
            /// </summary>
            /// <param name="InfoType">Type of information to query (FREQCNT_INFO_CHANNEL_A or FREQCNT_INFO_CHANNEL_B)</param>
            public void GetInfo(byte InfoType)
            {
                Externs.SendFreqCntGetInfoReq(_instanceNumber, InfoType);
            }
            /// <summary>
            /// Retrieves device identification.
            /// </summary>
            public void GetManufacturerInfo()
            {
                Externs.SendFreqCntGetManufacturerInfoReq(_instanceNumber);
            }

            #endregion
        }

        /// <summary>
        /// Owns setup of a single native interface instance. Init must succeed before the Blocking
        /// and NonBlocking wrappers can be obtained from FreqCnt.
        /// </summary>
        public class PcIntf
        {
            #region Enums

            public enum ErrorType : byte
            {
                FREQCNTINTF_ERROR_NONE = 0,
                FREQCNTINTF_ERROR_INIT = 1,
                FREQCNTINTF_ERROR_PORTSERVER = 2,
                FREQCNTINTF_ERROR_UNKNOWN_INST = 3,
                FREQCNTINTF_ERROR_INST_OVERFLOW = 4
            };

            public enum LogEntryType : byte
            {
                FREQCNTINTF_LOGENTRY_INFO = 0,
                FREQCNTINTF_LOGENTRY_WARNING = 1,
                FREQCNTINTF_LOGENTRY_ERROR = 2,
                FREQCNTINTF_LOGENTRY_MAILTRACE = 3,
                FREQCNTINTF_LOGENTRY_COUNT = 4
            };

            #endregion

            #region Delegates

            public delegate void ErrorHandlerDef(byte Instance, ErrorType ErrorType, string InstName,
                string FuncName, string FileName, uint LineNo, string ErrMsg);

            public delegate void DefaultErrorHandlerDef(ErrorType ErrorType, string FuncName, string FileName,
                uint LineNo, string ErrMsg);

            public delegate void MailHandlerDef(byte Instance, IntPtr MailType, ushort MessageLength);
            public delegate void MailEventHandler(byte Instance, MailType Mail, ushort MailLength);

            public delegate void LogHandlerDef(byte Instance, LogEntryType EntryType, string LogStr, uint Color);

            #endregion

            #region Structs

            public struct CfgType
            {
                public bool LogMailsToFile;
                public bool LogMailsToLog;
                public bool CollectUnhandledMails;
                public bool AssertOnTimeouts;
                public bool ErrorOnTimeouts;

                internal CfgType(ushort val)
                {
                    LogMailsToFile = false;
                    LogMailsToLog = false;
                    CollectUnhandledMails = false;
                    AssertOnTimeouts = false;
                    ErrorOnTimeouts = false;

                    // The fields must all be assigned before the Value setter can run inside a
                    // struct constructor; the setter then overwrites them.
                    Value = val;
                }

                internal ushort Value
                {
                    get
                    {
                        ushort retVal = 0;
                        // Bit order follows the field order: LogMailsToFile is bit 0 and
                        // ErrorOnTimeouts is bit 4. For example, with only LogMailsToLog and
                        // AssertOnTimeouts set, the value is 0x0A.
                        BitArray val = new BitArray(new bool[]
                            {LogMailsToFile, LogMailsToLog, CollectUnhandledMails, AssertOnTimeouts, ErrorOnTimeouts});
                        for (byte i = 0; i < val.Count; i++)
                        {
                            retVal |= (ushort)(val[i] ? (1 << i) : 0);
                        }
                        return retVal;
                    }
                    set
                    {
                        // Only the low 5 bits are read, so any higher bits sent by the native side
                        // are dropped when converting back and forth.
                        var orig = new BitArray(5);
                        for (byte i = 0; i < orig.Count; i++)
                        {
                            orig[i] = ((value >> i) & 0x1) == 1;
                        }

                        LogMailsToFile = orig[0];
                        LogMailsToLog = orig[1];
                        CollectUnhandledMails = orig[2];
                        AssertOnTimeouts = orig[3];
                        ErrorOnTimeouts = orig[4];
                    }
                }
            }

            public struct DbgCfgType
            {
                public bool LogDllCalls;
                public bool LogStdApiCalls;
                public bool LogBlockingApiCalls;
                public bool LogInternalCalls;
                internal DbgCfgType(ushort val)
                {
                    LogDllCalls = false;
                    LogStdApiCalls = false;
                    LogBlockingApiCalls = false;
                    LogInternalCalls = false;

                    Value = val;
                }
                internal ushort Value
                {
                    get
                    {
                        ushort retVal = 0;
                        // LogDllCalls is bit 0 and LogInternalCalls is bit 3. For example,
                        // LogStdApiCalls plus LogInternalCalls gives 0x0A.
                        BitArray val = new BitArray(new bool[]
                            {LogDllCalls, LogStdApiCalls, LogBlockingApiCalls, LogInternalCalls});
                        for (byte i = 0; i < val.Count; i++)
                        {
                            retVal |= (ushort) (val[i] ? (1 << i) : 0);
                        }
                        return retVal;
                    }
                    set
                    {
                        // Only the low 4 bits are read; higher bits are ignored.
                        var orig = new BitArray(4);
                        for (byte i = 0; i < orig.Count; i++)
                        {
                            orig[i] = ((value >> i) & 0x1) == 1;
                        }

                        LogDllCalls = orig[0];
                        LogStdApiCalls = orig[1];
                        LogBlockingApiCalls = orig[2];
                        LogInternalCalls = orig[3];
                    }
                }
            }

            public struct DbgDataType
            {
                public byte Rsuint8;
                public short Rsuint16;
                public int Rsuint32;
                public byte Rsbool;
            }

            #endregion

            #region Private global variables
            /// <summary>
            /// Zero until Init runs; afterwards it holds the number the native side assigned, even
            /// if Init reported an error.
            /// </summary>
            byte _instanceNumber = 0;
            string _portServerName = null;
            uint _uartComPort = 0;

            string _instanceName = null;

            /// <summary>
            /// Public sentinel value for the native UART selection; it is not referenced by this
            /// class.
            /// </summary>
            public const byte REPS_USE_DEFAULT_UART = 0xFF;

            #endregion

            #region Private Functions

            /// <summary>
            /// The callback is required: Init calls it unconditionally, so passing null would throw
            /// after the native instance has already been created.
            /// </summary>
            internal PcIntf(ProcessInstNoDelegate instnoprocfunc)
            {
                ParentInstNoProcFunc = instnoprocfunc;
            }

            internal delegate void ProcessInstNoDelegate(byte instno);
            ProcessInstNoDelegate ParentInstNoProcFunc;

            #endregion

            public byte InstanceNumber
            {
                get { return this._instanceNumber; }
            }
            /// <summary>
            /// Returns the instance name for this counter instance.
            /// </summary>
            public string InstanceName
            {
                get { return _instanceName; }
            }
            /// <summary>
            /// returns the user-supplied port-server name for this counter instance.
            /// </summary>
            public string PortServerName
            {
                get { return _portServerName; }
            }
            /// <summary>
            /// returns the user-supplied COM port number for this counter instance.
            /// </summary>
            public uint UartComPort
            {
                get { return _uartComPort; }
            }

            #region Blocking API.

            /// <summary>
            /// Sets the path of the DLL to use for external calls
            /// </summary>
            /// <param name="path">The path to set</param>
            /// <returns>Return value of kernel32's LoadLibrary</returns>
            public IntPtr  SetFreqCntDllPath(string path)
            {
                // A trailing backslash is added only when it is missing, so "C:\x" and "C:\x\"
                // both resolve to the same file. The check uses the trimmed text, but the
                // untrimmed path is what gets appended to.
                if (!path.Trim().EndsWith("\\")) path += "\\";
                path += Externs.DLL_NAME;

                // Loading the library from an explicit path makes later DllImport calls by bare
                // name bind to this copy. This only works if it runs before the first call into
                // Externs.
                IntPtr retptr = Externs.LoadLibrary(path);
                // GetLastWin32Error is valid here because the LoadLibrary import sets SetLastError
                // = true.
                if (retptr == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), path);
                else
                    return retptr;
            }


            /// <summary>
            /// Initialize the Frequency Counter.
            /// </summary>
            /// <param name="PortServerName">The name of the Port-Server to connect to.</param>
            /// <param name="UartComPort">The UART COM port to use.</param>
            /// <param name="instanceName">Ignored; the COM port number is used as the instance name.</param>
            /// <param name="maxBlockTime">The maximum amount of time to wait for replies.</param>
            /// <returns>The initialization result.</returns>
            public unsafe ErrorType Init( string PortServerName, uint UartComPort, string instanceName, ushort maxBlockTime)
            {
                // The instanceName argument is always overwritten here, so the instance name
                // reported later is the decimal COM port number; for example, port 7 gives the
                // name "7".
                instanceName = UartComPort.ToString();
                _instanceName = instanceName;
                _uartComPort = UartComPort;
                _portServerName = PortServerName;
                byte inst = 0;
                // The native side writes the assigned instance number through this pointer to a
                // local byte. Convert.ToUInt16 throws OverflowException for a port above 65535
                // before any native call is made.
                ErrorType rslt = Externs.FreqCntIntf_Init(&inst, instanceName, PortServerName, Convert.ToUInt16(UartComPort), maxBlockTime);
                // The instance number is stored and passed to the parent even when rslt is an
                // error, so a failed Init can still leave a non-zero number behind.
                _instanceNumber = inst;
                // This pushes the instance number up to the owning FreqCnt, which is the only way
                // GetBlocking and GetNonBlocking learn that Init has run.
                ParentInstNoProcFunc(inst);
                return rslt;
            }
            /// <summary>
            /// Returns the current DLL version.
            /// </summary>
            public uint GetDllVersion()
            {
                return Externs.FreqCntIntf_GetDllVersion();
            }
            /// <summary>
            /// Collects information about this or a another PC-Interface instance.\n
            /// Initialized API mode or not is irrelevant for this function.
            /// </summary>
            /// <param name="Init">TRUE: Return also information about initialized instances (see below).</param>
            /// <param name="IntfInstNoPtr">Pointer to a byte (may be NULL, must match PcIntf instance number).</param>
            /// <param name="MailInstNoPtr">Pointer to a byte (may be NULL).</param>
            /// <param name="InstName">FreqCn PC-IF instance name. May be null.</param>
            /// <param name="PortServerName">PortServer name string. May be null.</param>
            /// <param name="UartComPort">COM-port number.</param>
            /// <param name="UartBaudRate">UART baudrate.</param>
            /// <param name="RepsProgramId">The COM port's REPS program ID.</param>
            public bool GetInstanceInfo(bool Init, ref byte IntfInstNoPtr, ref byte MailInstNoPtr,
                                               StringBuilder InstName, StringBuilder PortServerName,
                                               ref uint UartComPort, ref uint UartBaudRate, ref byte RepsProgramId)
            {
                // Only 1 or 0 is sent for Init. Any non-zero native result counts as success.
                return (Externs.FreqCntIntf_GetInstanceInfo( (byte)(Init?1:0), ref IntfInstNoPtr, ref  MailInstNoPtr,
                                                                     InstName, PortServerName,
                                                                     ref UartComPort, ref  UartBaudRate, ref RepsProgramId) != 0);
            }
            /// <summary>
            /// Collects information about this PC-Interface instance.
            /// </summary>
            /// <param name="MailInstNoPtr">Pointer to the mail instance number assigned to this FreqCn instance (may be NULL).</param>
            /// <param name="InstName">FreqCn instance name.</param>
            /// <param name="PortServerNamePtr">PortServerNamePtr PortServer name string.</param>
            /// <param name="UartComPortPtr">COM-port number.</param>
            /// <param name="UartBaudRatePtr">UART baudrate.</param>
            /// <param name="RepsProgramIdPtr">The COM port's REPS program ID.</param>
            public bool GetThisInstanceInfo(ref byte MailInstNoPtr, StringBuilder InstName, StringBuilder PortServerNamePtr,
                          ref uint UartComPortPtr, ref uint UartBaudRatePtr, ref byte RepsProgramIdPtr)
            {
                return Convert.ToBoolean(Externs.FreqCntIntf_GetThisInstanceInfo(_instanceNumber, ref MailInstNoPtr, InstName,
                                           PortServerNamePtr, ref UartComPortPtr, ref UartBaudRatePtr, ref RepsProgramIdPtr));
            }
            /// <summary>
            /// Deletes this PC-Interface instance (and frees the COM port).
            /// </summary>
            /// <param name="ClosePortServer">TRUE: Additionally: Close the PortServer connection.</param>
            /// <returns>TRUE: Successful.</returns>
            public bool DeleteInstance(bool ClosePortServer = false)
            {
                // ClosePortServer defaults to false, so by default only this instance is removed
                // and the port-server connection stays open.
                return Convert.ToBoolean(Externs.FreqCntIntf_DeleteInstance(_instanceNumber, (byte)(ClosePortServer ? 1 : 0)));
            }
            /// <summary>
            /// Checks the connection to the device.
            /// </summary>
            /// <param name="TimeOut">Maximum time to wait until function times out.</param>
            /// <returns>TRUE: Successful.</returns>
            public bool CheckConnection(ushort TimeOut)
            {
                return Convert.ToBoolean(Externs.FreqCntIntf_CheckConnection(_instanceNumber, TimeOut));
            }
            /// <summary>
            /// Re-routes log output to a user-defined function.
            /// </summary>
            /// <param name="LogHandler">Pointer to user log handler function.<br />
            /// Set LogHandler to NULL for turning off the user-specific log function stream.
            /// </param>
            public void InstallLogHandler([MarshalAs(UnmanagedType.FunctionPtr)] LogHandlerDef LogHandler)
            {
                Externs.FreqCntIntf_InstallLogHandler(_instanceNumber, LogHandler);
            }
            /// <summary>
            /// Installs a mail handler to read received mails from the queue of a specific mail type when they arrive.
            /// </summary>
            /// <param name="handler">Method to handle mails received.</param>
            /// <param name="primitive">The mail type to capture (set to PrimitiveType.UNKNOWN to capture all mails).</param>
            public MailHandlerDef InstallMailHandler(MailEventHandler handler, PrimitiveType primitive)
            {
                // The native side receives only this wrapper delegate. The caller must keep the
                // returned delegate alive for as long as the handler stays installed, otherwise
                // the garbage collector can free it while native code still calls it.
                MailHandlerDef NativeHandler = ((byte Instance, IntPtr MailPtr, ushort MessageLength) =>
                {
                    // The native pointer is copied into a managed MailType before the user handler
                    // runs, so the handler never touches native memory directly.
                    var mail = (MailType)Marshal.PtrToStructure(MailPtr, typeof(MailType));
                    handler(Instance, mail, MessageLength);
                });

                Externs.FreqCntIntf_InstallMailHandler(_instanceNumber, NativeHandler, primitive);
                // The returned delegate is the one UninstallMailHandler needs; passing the
                // original MailEventHandler would not identify the native registration.
                return NativeHandler;
            }
            /// <summary>
            /// Disables a previously installed mail handler (usually to install another one at a later time).
            /// </summary>
            public void UninstallMailHandler(MailHandlerDef Hdl)
            {
                Externs.FreqCntIntf_UninstallMailHandler(_instanceNumber, Hdl);
            }

            /// <summary>
            /// Declares external user function to catch all errors.
            /// </summary>
            /// <param name="ErrorHandler">Pointer to user error handler function (NULL for no error handler).</param>
            public void InstallErrorHandler(ErrorHandlerDef ErrorHandler)
            {
                Externs.FreqCntIntf_InstallErrorHandler(_instanceNumber, ErrorHandler);
            }
            /// <summary>
            /// Declares external user function to catch errors at API initialization.
            /// </summary>
            /// <param name="DefaultErrorHandler">Pointer to user error handler function (NULL for no error handler).</param>
            public void InstallDefaultErrorHandler(DefaultErrorHandlerDef DefaultErrorHandler)
            {
                // There is no instance number here; the handler is global to the native library.
                Externs.FreqCntIntf_InstallDefaultErrorHandler(DefaultErrorHandler);
            }

            /// <summary>
            /// Copies a mail string that is stored in the mail queue into the next mail copy structure.
            /// </summary>
            /// <param name="Index">The queued mail number (0..N-1, N: number of queued  mails).</param>
            /// <returns>Handle of a target mail copy structure.</returns>
            public IntPtr ReadQueuedMail(ushort Index)
            {
                // The returned pointer is native memory and stays unmanaged; read it with
                // Marshal.PtrToStructure as the mail handler does.
                return Externs.FreqCntIntf_ReadQueuedMail(_instanceNumber, Index);
            }
            /// <summary>
            /// Remove a specific mail from the queue (if already read!).
            /// </summary>
            /// <param name="Index">The queued mail number (0..N-1, N: number of queued mails), index==0: oldest mail.</param>
            public void RemoveQueuedMail(ushort Index)
            {
                Externs.FreqCntIntf_RemoveQueuedMail(_instanceNumber, Index);
            }

            /// <summary>
            /// Returns the current number of mails that are stored in the mail queue.
            /// </summary>
            public uint GetQueuedMailCount()
            {
                // The native count is a ushort, so the widened uint result never exceeds 65535.
                return Externs.FreqCntIntf_GetQueuedMailCount(_instanceNumber);
            }
            /// <summary>
            /// Clears the mail queue of all mails.
            /// </summary>
            public void ClearMailQueue()
            {
                Externs.FreqCntIntf_ClearMailQueue(_instanceNumber);
            }

            /// <summary>
            /// Confgure action mode of the PC-Interface.
            /// </summary>
            public void SetConfiguration(CfgType Cfg)
            {
                // The flags are packed by CfgType.Value, with bit 0 as LogMailsToFile.
                Externs.FreqCntIntf_SetConfiguration(_instanceNumber, Cfg.Value);
            }
            /// <summary>
            /// Gets the current PC-Interface configuration.
            /// </summary>
            public CfgType GetConfiguration()
            {
                // This decodes only the five known bits of the native configuration word.
                return new CfgType( Externs.FreqCntIntf_GetConfiguration(_instanceNumber) );
            }
            /// <summary>
            /// Change the maximum amount of time to wait for device response.
            /// </summary>
            /// <param name="NewTime">The time to wait in ms.</param>
            public uint SetMaxWaitingTime(uint NewTime)
            {
                // NewTime above 65535 throws OverflowException, even though the native parameter
                // is a uint.
                return Externs.FreqCntIntf_SetMaxWaitingTime(_instanceNumber, Convert.ToUInt16(NewTime));
            }

            /// <summary>
            /// Decodes a mail into a string.
            /// </summary>
            /// <param name="MailPtr">Pointer to mail to decode.</param>
            /// <param name="DestBuf">Pointer to a string buffer for mail decoding output.</param>
            /// <param name="ColorDest">Pointer to a variable that returns the associated log color.</param>
            public static void DecodeMail(MailType MailPtr, StringBuilder DestBuf, ref uint ColorDest)
            {
                Externs.FreqCntIntf_DecodeMail(MailPtr, DestBuf, ref ColorDest);
            }
            /// <summary>
            /// Decodes a primitive into a string.
            /// </summary>
            /// <param name="Primitive">Primitive value to decode.</param>
            /// <param name="DestBuf">Pointer to a string buffer for decoding output.</param>
            public static void DecodePrimitive(PrimitiveType Primitive, StringBuilder DestBuf)
            {
                Externs.FreqCntIntf_DecodePrimitive(Primitive, DestBuf);
            }
            /// <summary>
            /// Decodes a PC-Interface error value into a string.
            /// </summary>
            /// <param name="Error">Error value to decode.</param>
            /// <param name="DestBuf">Pointer to a string buffer for error value output.</param>
            public static void DecodeErrorCode(Alvovik2300ErrorType Error, StringBuilder DestBuf)
            {
                Externs.FreqCntIntf_DecodeErrorCode(Error, DestBuf);
            }

            /// <summary>
            /// Defines debug configuration of the PC-Interface module per whole process that uses the module.
            /// </summary>
            /// <param name="Cfg">Configuration bit field</param>
            public static void SetDbgCfg(DbgCfgType Cfg)
            {
                // This is process-wide: there is no instance number, so it affects every counter
                // instance.
                Externs.FreqCntIntf_SetDbgCfg(Cfg.Value);
            }
            /// <summary>
            /// Checks the firmware file and returns true if an update is required.
            /// </summary>
            /// <param name="CurVer">Target that returns the current version of the device or 0 if the file checksum didn't match.</param>
            /// <param name="NewVer">Target that returns the version of the device firmware file or 0 if the file checksum didn't match.</param>
            /// <returns>TRUE: Device should be updated</returns>
            public bool CheckFwu(ref ushort CurVer, ref ushort NewVer)
            {
                // Any non-zero native result means an update is required. Per the summary, both
                // versions come back as 0 on a checksum mismatch.
                return Convert.ToBoolean(Externs.FreqCntIntf_CheckFwu(_instanceNumber, ref CurVer, ref NewVer));
            }
            /// <summary>
            /// Starts the update procedure following a successful call of CheckFwu.
            /// </summary>
            /// <param name="App">The file path to the firmware.</param>
            public void StartFwu(string App)
            {
                // The instance number is the only link to the device; StartFwu takes no version
                // data from CheckFwu.
                Externs.FreqCntIntf_StartFwu(_instanceNumber, App);
            }

            /// <summary>
            /// Sends the Interface unit test function call0 (no parameters/return data).
            /// </summary>
            public void DbgTestFuncCall0()
            {
                Externs.FreqCntIntf_DbgTestFuncCall0();
            }
            /// <summary>
            /// Sends the Interface unit test function call8 (byte parameter/return value).
            /// </summary>
            /// <param name="rsuint8data">The byte parameter.</param>
            /// <returns>The return byte value.</returns>
            public byte DbgTestFuncCall8(byte rsuint8data)
            {
                return Externs.FreqCntIntf_DbgTestFuncCall8(rsuint8data);
            }
            /// <summary>
            /// Sends the Interface unit test function call16 (ushort parameter/return value).
            /// </summary>
            /// <param name="rsuint16data">The short parameter.</param>
            /// <returns>The return short value.</returns>
            public ushort DbgTestFuncCall16(ushort rsuint16data)
            {
                return Externs.FreqCntIntf_DbgTestFuncCall16(rsuint16data);
            }
            /// <summary>
            /// Sends the Interface unit test function call32 (uint parameter/return value).
            /// </summary>
            /// <param name="rsuint32data">The int parameter.</param>
            /// <returns>The return int value.</returns>
            public uint DbgTestFuncCall32(uint rsuint32data)
            {
                return Externs.FreqCntIntf_DbgTestFuncCall32(rsuint32data);
            }
            /// <summary>
            /// Returns the Interface unit test data (variable #1).
            /// </summary>
            /// <param name="TestDataPtr">The data to return.</param>
            public void DbgGetIntfTestData1(ref DbgDataType TestDataPtr)
            {
                Externs.FreqCntIntf_DbgGetIntfTestData1(ref TestDataPtr);
            }
            /// <summary>
            /// Forces a PC-Interface error handler call.
            /// </summary>
            public void DbgMakeError()
            {
                Externs.FreqCntIntf_DbgMakeError(_instanceNumber);
            }
            /// <summary>
            /// Forces a PC-Interface default error handler call (e.g. to test initialization error).
            /// </summary>
            public void DbgMakeErrorDefault()
            {
                Externs.FreqCntIntf_DbgMakeErrorDefault();
            }

            #endregion
        }

        #region Private global variables and functions


        /// <summary>
        /// Zero means Init has not yet reported an instance number.
        /// </summary>
        byte _instanceNumber = 0;

        PcIntf pcIntf;
        Blocking blockingIntf;
        NonBlocking nonBlockingIntf;

        #endregion

        public FreqCnt()
        {
        }
        public byte InstanceNumber
        {
            get { return this._instanceNumber; }
        }

        /// <summary>
        /// This is called back by PcIntf.Init; it is the only path that sets the instance number
        /// read by GetBlocking and GetNonBlocking.
        /// </summary>
        internal void ProcessInstNo(byte instno)
        {
            _instanceNumber = instno;
        }
        /// <summary>
        /// The PcIntf is created lazily and reused. It holds ProcessInstNo so that Init can update
        /// this object's instance number.
        /// </summary>
        public PcIntf GetPcIntf()
        {
            if (pcIntf == null)
            {
                pcIntf = new PcIntf(ProcessInstNo);
            }

            return pcIntf;
        }
        public Blocking GetBlocking()
        {
            if (blockingIntf == null)
            {
                blockingIntf = new Blocking();
            }
            // Instance number 0 is treated as "not initialized". The check runs after the wrapper
            // is created, so a failed call still leaves the cached object in place.
            if (_instanceNumber == 0)
            {
                throw new InvalidOperationException("You must initialize frequency counter (call PcIntf.Init) before using it.");
            }
            // The number is copied again on every call, so after a new Init the cached wrapper
            // sends requests to the new instance.
            blockingIntf.SetInstNo(_instanceNumber);
            return blockingIntf;
        }

        public NonBlocking GetNonBlocking()
        {
            if (nonBlockingIntf == null)
            {
                nonBlockingIntf = new NonBlocking();
            }
            // This is the same zero-means-uninitialized guard used in GetBlocking.
            if (_instanceNumber == 0)
            {
                throw new InvalidOperationException("You must initialize frequency counter (call PcIntf.Init) before using it.");
            }
            // The instance number is refreshed on every call, as in GetBlocking.
            nonBlockingIntf.SetInstNo(_instanceNumber);
            return nonBlockingIntf;
        }
    }

}
