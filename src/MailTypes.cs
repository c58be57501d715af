/*
 * Describes the data that crosses the counter's native interface: enums whose values are the codes
 * exchanged, one struct per confirmation, and MailType, which overlays all confirmations at offset
 * 0. A mail received as one block can therefore be read through whichever confirmation its
 * Primitive names. Every confirmation struct starts with Primitive and InstNo, and all but the
 * status pair follow them with Result, so those leading fields read the same through any member of
 * MailType. The status confirmation has two forms: the native one packs the flags into a uint, and
 * StatusType.Value converts between that uint and named bools.
 */
using System.Collections;
using System.Runtime.InteropServices;

namespace ALVOVIK.BelriNex.MailTypes
{
    /// <summary>
    /// Conversions for the byte flags that the native interface takes.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Returns 1 for true and 0 for false.
        /// </summary>
        public static byte ToByte(this bool value)
        {
            return (byte)(value ? 1 : 0);
        }
    }

    #region Enums

    /// <summary>
    /// Identifies a mail; every confirmation has its own primitive.
    /// </summary>
    public enum PrimitiveType : ushort
    {
        /// <summary>
        /// UNKNOWN names no confirmation; a mail handler installed for it receives every mail, as
        /// the tests use it.
        /// </summary>
        UNKNOWN = 0,
        /// <summary>
        /// Values run from 1 to 29 without gaps, so a list holding one confirmation of each kind in
        /// this order has the mail of value n at index n - 1, e.g. FREQCNT_GET_FREQUENCY_CFM (12)
        /// at index 11.
        /// </summary>
        FREQCNT_INIT_CFM = 1,
        FREQCNT_SET_CONNECTION_MODE_CFM = 2,
        FREQCNT_GET_CONNECTION_MODE_CFM = 3,
        FREQCNT_SET_IMPEDANCE_CFM = 4,
        FREQCNT_GET_IMPEDANCE_CFM = 5,
        FREQCNT_SET_DC_COUPLING_CFM = 6,
        FREQCNT_GET_DC_COUPLING_CFM = 7,
        FREQCNT_SET_GATE_TIME_CFM = 8,
        FREQCNT_GET_GATE_TIME_CFM = 9,
        FREQCNT_SET_TRIGGER_LEVEL_CFM = 10,
        FREQCNT_GET_TRIGGER_LEVEL_CFM = 11,
        FREQCNT_GET_FREQUENCY_CFM = 12,
        FREQCNT_WRITE_USERDATA_CFM = 13,
        FREQCNT_READ_USERDATA_CFM = 14,
        FREQCNT_GET_STATUS_CFM = 15,
        FREQCNT_GET_VERSION_CFM = 16,
        FREQCNT_GET_FIRMWARE_INFO_CFM = 17,
        FREQCNT_SET_SYSCLK_CFM = 18,
        FREQCNT_GET_SYSCLK_CFM = 19,
        FREQCNT_SET_REFERENCE_OFFSET_CFM = 20,
        FREQCNT_GET_REFERENCE_OFFSET_CFM = 21,
        FREQCNT_SET_ACCESS_MODE_CFM = 22,
        FREQCNT_GET_ACCESS_MODE_CFM = 23,
        FREQCNT_SET_SERIALNO_CFM = 24,
        FREQCNT_GET_SERIALNO_CFM = 25,
        FREQCNT_SET_NVS_DEFAULT_CFM = 26,
        FREQCNT_GET_TEMPERATURE_CFM = 27,
        FREQCNT_GET_INFO_CFM = 28,
        FREQCNT_GET_MANUFACTURER_INFO_CFM = 29
    };

    /// <summary>
    /// Master takes 10 MHz from an external oscillator; slave uses the internal oscillator.
    /// </summary>
    public enum ConnectionModeType : byte
    {
        FREQCNT_CONNECTIONMODE_MASTER = 0,
        FREQCNT_CONNECTIONMODE_SLAVE = 1
    };

    /// <summary>
    /// The gate time over which a frequency is measured.
    /// </summary>
    public enum GateTimeType : byte
    {
        /// <summary>
        /// Value 2 (1 s) is the gate time that Init restores, and mail traces print it as
        /// GateTime=2.
        /// </summary>
        FREQCNT_GATETIME_10MS = 0,
        FREQCNT_GATETIME_100MS = 1,
        FREQCNT_GATETIME_1S = 2,
        FREQCNT_GATETIME_10S = 3
    };

    /// <summary>
    /// Passed to the native side as the WaitForResult byte.
    /// </summary>
    public enum MeasureModeType : byte
    {
        /// <summary>Answer at once with the last measured value.</summary>
        FREQCNT_MEASUREMODE_LAST_VALUE = 0,
        /// <summary>Measure over the gate time and wait for the result.</summary>
        FREQCNT_MEASUREMODE_WAIT_FOR_RESULT = 1
    };

    /// <summary>
    /// The unit's access modes; the higher modes need a password.
    /// </summary>
    public enum Alvovik2300AccessModeType : byte
    {
        /// <summary>
        /// Each step grants more: user access allows user data writes and the user serial number,
        /// while factory access also allows the factory serial number and NVS defaults.
        /// </summary>
        ALVOVIK2300_ACCESSMODE_DEFAULT = 0,
        ALVOVIK2300_ACCESSMODE_USER = 1,
        ALVOVIK2300_ACCESSMODE_FACTORY = 2
    };

    /// <summary>
    /// Whether SetNvsDefault also stores the default parameters in NVS.
    /// </summary>
    public enum Alvovik2300NvsDefaultModeType : byte
    {
        ALVOVIK2300_NVSDEFAULT_SET = 0,
        ALVOVIK2300_NVSDEFAULT_SET_AND_STORE = 1
    };

    /// <summary>
    /// The counter's result codes.
    /// </summary>
    public enum Alvovik2300ErrorType : byte
    {
        /// <summary>
        /// NONE is 0, so any non-zero code is a failure.
        /// </summary>
        ALVOVIK2300_ERROR_NONE = 0,
        ALVOVIK2300_ERROR_ACCESS_DENIED = 1,
        ALVOVIK2300_ERROR_INVALID_PARAMETER = 2,
        ALVOVIK2300_ERROR_ADDRESS_OUT_OF_RANGE = 3,
        ALVOVIK2300_ERROR_NO_SIGNAL = 4,
        ALVOVIK2300_ERROR_NO_SENSOR = 5
    };

    #endregion

    /// <summary>
    /// The InfoType bytes of GetInfo.
    /// </summary>
    public static class InfoType
    {
        /// <summary>
        /// Only these two channel bytes are accepted; GetInfo with another byte, such as 7, answers
        /// INVALID_PARAMETER.
        /// </summary>
        public const byte FREQCNT_INFO_CHANNEL_A = 0;
        public const byte FREQCNT_INFO_CHANNEL_B = 1;
    }

    #region Structs

    /// <summary>
    /// The password of an access mode.
    /// </summary>
    public struct Alvovik2300PasswordType
    {
        /// <summary>
        /// A wrong value, such as the right one plus 1, answers ACCESS_DENIED and leaves the access
        /// mode unchanged.
        /// </summary>
        public uint Value;
    }

    /// <summary>
    /// The most bytes that one WriteUserdata or ReadUserdata moves.
    /// </summary>
    public unsafe struct UserDataType
    {
        /// <summary>
        /// Fixed 64-byte inline buffer, so the struct is used in unsafe code and
        /// sizeof(UserDataType) is 64; a ReadUserdata for 65 bytes is rejected as
        /// INVALID_PARAMETER.
        /// </summary>
        public fixed byte Data[64];
    }

    /// <summary>
    /// The counter's status flags; Value packs them bit by bit in field order, ResultAvailable
    /// as bit 0.
    /// </summary>
    public struct StatusType
    {
        public bool ResultAvailable;
        public bool OverloadA;
        public bool OverloadB;
        public bool MasterMode;
        public bool UserAccess;
        public bool FactoryAccess;

        /// <summary>
        /// Bits 0 to 5 round-trip between getter and setter; the setter ignores higher bits, so
        /// reading Value back after setting a larger number yields only its low six bits.
        /// </summary>
        public uint Value
        {
            get
            {
                uint retVal = 0;
                // The array order is the bit order: index i of this array becomes bit i of the
                // result.
                BitArray val = new BitArray(new bool[]
                    {ResultAvailable, OverloadA, OverloadB, MasterMode, UserAccess, FactoryAccess});
                for (byte i = 0; i < val.Count; i++)
                {
                    // Example: ResultAvailable, OverloadA and MasterMode set give 1 | 2 | 8 =
                    // 0b1011 = 11.
                    retVal |= (uint)(val[i] ? (1 << i) : 0);
                }
                return retVal;
            }
            set
            {
                // Six entries, one per flag, so only the low six bits of value are examined.
                var orig = new BitArray(6);
                for (byte i = 0; i < orig.Count; i++)
                {
                    // Bit i of value decides flag i; e.g. 0b1011 sets ResultAvailable, OverloadA
                    // and MasterMode and clears the other three.
                    orig[i] = ((value >> i) & 0x1) == 1;
                }

                ResultAvailable = orig[0];
                OverloadA = orig[1];
                OverloadB = orig[2];
                MasterMode = orig[3];
                UserAccess = orig[4];
                FactoryAccess = orig[5];
            }
        }
    }

    /// <summary>
    /// Managed form of the GetStatus confirmation, filled by Blocking.GetStatus.
    /// </summary>
    public struct GetStatusCfmType
    {
        /// <summary>
        /// Status is the decoded StatusType; MailType carries GetStatusCfmType_Native instead,
        /// since six marshalled bools do not have the layout of the native uint.
        /// </summary>
        public PrimitiveType Primitive;
        public byte InstNo;
        public StatusType Status;
        public Alvovik2300ErrorType ErrorCode;
    }

    /// <summary>
    /// Native form of the GetStatus confirmation: Status as StatusType.Value.
    /// </summary>
    public struct GetStatusCfmType_Native
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        /// <summary>
        /// Packed as StatusType.Value produces it; assign it to StatusType.Value to get the named
        /// flags.
        /// </summary>
        public uint Status;
        /// <summary>The last result code that was not ALVOVIK2300_ERROR_NONE.</summary>
        public Alvovik2300ErrorType ErrorCode;
    }

    /// <summary>
    /// HwVersion and FwVersion here equal those that GetVersion reports later.
    /// </summary>
    public struct InitCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        public ushort HwVersion;
        public ushort FwVersion;
    }

    public struct SetConnectionModeCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetConnectionModeCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// Master mode also shows as the MasterMode status flag.
        /// </summary>
        public ConnectionModeType Mode;
    }

    public struct SetImpedanceCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetImpedanceCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// 1 after SetImpedance(true), 0 after Init restores the default.
        /// </summary>
        public byte LowImp;
    }

    public struct SetDcCouplingCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetDcCouplingCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// 1 after SetDcCoupling(true).
        /// </summary>
        public byte DcCoupled;
    }

    public struct SetGateTimeCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetGateTimeCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        public GateTimeType GateTime;
    }

    public struct SetTriggerLevelCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetTriggerLevelCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// Signed, so negative levels such as -120 or -5 round-trip; PosEdge and Auto carry the
        /// flags as 0 or 1.
        /// </summary>
        public short TrigLvl;
        public byte PosEdge;
        public byte Auto;
    }

    public struct GetFrequencyCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>The frequency in Hz.</summary>
        public double Frequency;
    }

    public struct WriteUserdataCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct ReadUserdataCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// Addr and ByteCount echo the request even when Result reports an error, as a 2-byte read
        /// at 255 shows.
        /// </summary>
        public ushort Addr;
        public byte ByteCount;
        /// <summary>
        /// Only the first ByteCount bytes belong to the answer.
        /// </summary>
        public UserDataType Data;
    }

    public struct GetVersionCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// 16 bits here, while PcIntf.GetDllVersion returns a uint; the tests widen this field to
        /// compare them.
        /// </summary>
        public ushort DllVersion;
        public ushort HwVersion;
        public ushort FwVersion;
    }

    public struct GetFirmwareInfoCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        public ushort FwVersion;
        /// <summary>The sum of the firmware image that the version came from.</summary>
        public ushort ImageSum;
    }

    public struct SetSysclkCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetSysclkCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>The system clock in Hz.</summary>
        public uint Sysclk;
    }

    public struct SetReferenceOffsetCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetReferenceOffsetCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// A ushort, so SetReferenceOffset cannot take 65536 or more and throws OverflowException.
        /// </summary>
        public ushort Offset;
    }

    public struct SetAccessModeCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetAccessModeCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// Falls back to DEFAULT after SetNvsDefault with SET_AND_STORE.
        /// </summary>
        public Alvovik2300AccessModeType AccessMode;
    }

    public struct SetSerialnoCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetSerialnoCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// SetSerialno(true, …) sets the factory number under factory access, SetSerialno(false, …)
        /// the user number under user access.
        /// </summary>
        public uint FactorySerialNo;
        public uint UserSerialNo;
    }

    public struct SetNvsDefaultCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
    }

    public struct GetTemperatureCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>The temperature in degrees Celsius.</summary>
        public double Temperature;
    }

    public struct GetInfoCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// Echoes the requested channel byte; Overload is 1 when that channel is overloaded.
        /// </summary>
        public byte InfoType;
        public byte Overload;
    }

    public struct GetManufacturerInfoCfmType
    {
        public PrimitiveType Primitive;
        public byte InstNo;
        public Alvovik2300ErrorType Result;
        /// <summary>
        /// The parameterless Blocking.GetInfo returns this confirmation; the tests expect model
        /// number 2300.
        /// </summary>
        public ushort ManufacturerNo;
        public ushort ModelNo;
    }

    #endregion

    /// <summary>
    /// A mail as the native side hands it over: a union of every confirmation, each at offset 0.
    /// Read Primitive first, then the matching confirmation.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public class MailType
    {
        /// <summary>
        /// Primitive shares its two bytes with the Primitive field that starts every confirmation,
        /// so after assigning any confirmation, as in new MailType { GetTriggerLevelCfm = … },
        /// Primitive names it. Writing one member overwrites the bytes of all others. MailType is a
        /// class with explicit layout, so Marshal.PtrToStructure can build one from a queued mail's
        /// pointer.
        /// </summary>
        [FieldOffset(0)] public PrimitiveType Primitive;
        /// <summary>
        /// InitCfm also serves as a generic view of InstNo, because InstNo follows Primitive in
        /// every confirmation.
        /// </summary>
        [FieldOffset(0)] public InitCfmType InitCfm;
        [FieldOffset(0)] public SetConnectionModeCfmType SetConnectionModeCfm;
        [FieldOffset(0)] public GetConnectionModeCfmType GetConnectionModeCfm;
        [FieldOffset(0)] public SetImpedanceCfmType SetImpedanceCfm;
        [FieldOffset(0)] public GetImpedanceCfmType GetImpedanceCfm;
        [FieldOffset(0)] public SetDcCouplingCfmType SetDcCouplingCfm;
        [FieldOffset(0)] public GetDcCouplingCfmType GetDcCouplingCfm;
        [FieldOffset(0)] public SetGateTimeCfmType SetGateTimeCfm;
        [FieldOffset(0)] public GetGateTimeCfmType GetGateTimeCfm;
        [FieldOffset(0)] public SetTriggerLevelCfmType SetTriggerLevelCfm;
        [FieldOffset(0)] public GetTriggerLevelCfmType GetTriggerLevelCfm;
        [FieldOffset(0)] public GetFrequencyCfmType GetFrequencyCfm;
        [FieldOffset(0)] public WriteUserdataCfmType WriteUserdataCfm;
        [FieldOffset(0)] public ReadUserdataCfmType ReadUserdataCfm;
        /// <summary>
        /// The union holds the native status form; pass Status through StatusType.Value to get the
        /// flags.
        /// </summary>
        [FieldOffset(0)] public GetStatusCfmType_Native GetStatusCfm;
        [FieldOffset(0)] public GetVersionCfmType GetVersionCfm;
        [FieldOffset(0)] public GetFirmwareInfoCfmType GetFirmwareInfoCfm;
        [FieldOffset(0)] public SetSysclkCfmType SetSysclkCfm;
        [FieldOffset(0)] public GetSysclkCfmType GetSysclkCfm;
        [FieldOffset(0)] public SetReferenceOffsetCfmType SetReferenceOffsetCfm;
        [FieldOffset(0)] public GetReferenceOffsetCfmType GetReferenceOffsetCfm;
        [FieldOffset(0)] public SetAccessModeCfmType SetAccessModeCfm;
        [FieldOffset(0)] public GetAccessModeCfmType GetAccessModeCfm;
        [FieldOffset(0)] public SetSerialnoCfmType SetSerialnoCfm;
        [FieldOffset(0)] public GetSerialnoCfmType GetSerialnoCfm;
        [FieldOffset(0)] public SetNvsDefaultCfmType SetNvsDefaultCfm;
        [FieldOffset(0)] public GetTemperatureCfmType GetTemperatureCfm;
        [FieldOffset(0)] public GetInfoCfmType GetInfoCfm;
        [FieldOffset(0)] public GetManufacturerInfoCfmType GetManufacturerInfoCfm;
    }
}
