/*
 * Stand-in for FreqCntPcIntf.dll, the counter's native PC-interface library, which this machine
 * cannot have; it is not the maker's library. It keeps what FreqCnt.Externs reaches (instances,
 * handlers, mail delivery, the mail queue, configuration, decoding, self-test and firmware
 * update) and, in place of the UART, the port server and the device, simulates one two-channel
 * frequency counter per instance. The structs mirror src/MailTypes.cs field by field.
 *
 * Settings, read with getenv when a request needs them:
 *   FREQCNT_SIM_SIGNAL_HZ         frequency of the input signal (unset: no signal)
 *   FREQCNT_SIM_TEMPERATURE_C     the unit's temperature (unset: no sensor reading)
 *   FREQCNT_SIM_OVERLOAD          overloaded channels: "A", "B" or "AB"
 *   FREQCNT_SIM_USER_PASSWORD     password of the user access mode (unset: it cannot be entered)
 *   FREQCNT_SIM_FACTORY_PASSWORD  password of the factory access mode (unset: likewise)
 *   FREQCNT_SIM_FWU_FILE          the firmware image that CheckFwu checks
 * A firmware image is a 2-byte little-endian version, the payload, then a 2-byte little-endian
 * sum of all the bytes before it.
 */
#include <math.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* PcIntf.ErrorType, PcIntf.LogEntryType, PcIntf.CfgType and PcIntf.DbgCfgType bits */
enum { FREQCNTINTF_ERROR_NONE, FREQCNTINTF_ERROR_INIT, FREQCNTINTF_ERROR_PORTSERVER,
       FREQCNTINTF_ERROR_UNKNOWN_INST, FREQCNTINTF_ERROR_INST_OVERFLOW };
enum { FREQCNTINTF_LOGENTRY_INFO, FREQCNTINTF_LOGENTRY_WARNING, FREQCNTINTF_LOGENTRY_ERROR,
       FREQCNTINTF_LOGENTRY_MAILTRACE };
enum { CFG_LOG_MAILS_TO_FILE = 1, CFG_LOG_MAILS_TO_LOG = 2, CFG_COLLECT_UNHANDLED_MAILS = 4 };
enum { DBG_LOG_DLL_CALLS = 1, DBG_LOG_STD_API_CALLS = 2, DBG_LOG_BLOCKING_API_CALLS = 4,
       DBG_LOG_INTERNAL_CALLS = 8 };

/* The enums of src/MailTypes.cs */
enum { UNKNOWN, FREQCNT_INIT_CFM, FREQCNT_SET_CONNECTION_MODE_CFM, FREQCNT_GET_CONNECTION_MODE_CFM,
       FREQCNT_SET_IMPEDANCE_CFM, FREQCNT_GET_IMPEDANCE_CFM, FREQCNT_SET_DC_COUPLING_CFM,
       FREQCNT_GET_DC_COUPLING_CFM, FREQCNT_SET_GATE_TIME_CFM, FREQCNT_GET_GATE_TIME_CFM,
       FREQCNT_SET_TRIGGER_LEVEL_CFM, FREQCNT_GET_TRIGGER_LEVEL_CFM, FREQCNT_GET_FREQUENCY_CFM,
       FREQCNT_WRITE_USERDATA_CFM, FREQCNT_READ_USERDATA_CFM, FREQCNT_GET_STATUS_CFM,
       FREQCNT_GET_VERSION_CFM, FREQCNT_GET_FIRMWARE_INFO_CFM, FREQCNT_SET_SYSCLK_CFM,
       FREQCNT_GET_SYSCLK_CFM, FREQCNT_SET_REFERENCE_OFFSET_CFM, FREQCNT_GET_REFERENCE_OFFSET_CFM,
       FREQCNT_SET_ACCESS_MODE_CFM, FREQCNT_GET_ACCESS_MODE_CFM, FREQCNT_SET_SERIALNO_CFM,
       FREQCNT_GET_SERIALNO_CFM, FREQCNT_SET_NVS_DEFAULT_CFM, FREQCNT_GET_TEMPERATURE_CFM,
       FREQCNT_GET_INFO_CFM, FREQCNT_GET_MANUFACTURER_INFO_CFM, PRIMITIVE_COUNT };
enum { FREQCNT_CONNECTIONMODE_MASTER, FREQCNT_CONNECTIONMODE_SLAVE };
enum { FREQCNT_GATETIME_10MS, FREQCNT_GATETIME_100MS, FREQCNT_GATETIME_1S, FREQCNT_GATETIME_10S };
enum { ALVOVIK2300_ACCESSMODE_DEFAULT, ALVOVIK2300_ACCESSMODE_USER, ALVOVIK2300_ACCESSMODE_FACTORY };
enum { ALVOVIK2300_ERROR_NONE, ALVOVIK2300_ERROR_ACCESS_DENIED, ALVOVIK2300_ERROR_INVALID_PARAMETER,
       ALVOVIK2300_ERROR_ADDRESS_OUT_OF_RANGE, ALVOVIK2300_ERROR_NO_SIGNAL,
       ALVOVIK2300_ERROR_NO_SENSOR, ERROR_COUNT };
enum { FREQCNT_INFO_CHANNEL_A, FREQCNT_INFO_CHANNEL_B };

#define REPS_USE_DEFAULT_UART 0xFF
#define MAX_INSTANCES 8
#define MAX_MAIL_HANDLERS 16
#define USERDATA_SIZE 64
#define MEMORY_SIZE 256
#define DLL_VERSION 0x0100
#define HW_VERSION 0x0200
#define FIRST_FW_VERSION 0x0100
#define MANUFACTURER_NO 0x0A1B
#define MODEL_NO 2300
#define BAUD_RATE 115200
#define REPS_PROGRAM_ID 1
#define SYSCLK_MASTER 100000000u /* derived from the external 10 MHz reference */
#define SYSCLK_SLAVE 96000000u   /* from the internal oscillator */
#define DEFAULT_REFERENCE_OFFSET 0x8000
#define COLOR_INFO 0x000000
#define COLOR_OK 0x008000
#define COLOR_ERROR 0x0000FF

/* The structs of src/MailTypes.cs */
typedef struct { uint32_t Value; } Alvovik2300PasswordType;
typedef struct { uint8_t Data[USERDATA_SIZE]; } UserDataType;
typedef struct { uint8_t Rsuint8; uint16_t Rsuint16; uint32_t Rsuint32; uint8_t Rsbool; } DbgDataType;

#define CFM_HEAD uint16_t Primitive; uint8_t InstNo; uint8_t Result;
typedef struct { CFM_HEAD } SetCfmType; /* every Set*CfmType and WriteUserdataCfmType */
typedef struct { CFM_HEAD uint16_t HwVersion; uint16_t FwVersion; } InitCfmType;
typedef struct { CFM_HEAD uint8_t Mode; } GetConnectionModeCfmType;
typedef struct { CFM_HEAD uint8_t LowImp; } GetImpedanceCfmType;
typedef struct { CFM_HEAD uint8_t DcCoupled; } GetDcCouplingCfmType;
typedef struct { CFM_HEAD uint8_t GateTime; } GetGateTimeCfmType;
typedef struct { CFM_HEAD int16_t TrigLvl; uint8_t PosEdge; uint8_t Auto; } GetTriggerLevelCfmType;
typedef struct { CFM_HEAD double Frequency; } GetFrequencyCfmType;
typedef struct { CFM_HEAD uint16_t Addr; uint8_t ByteCount; UserDataType Data; } ReadUserdataCfmType;
typedef struct { uint16_t Primitive; uint8_t InstNo; uint32_t Status; uint8_t ErrorCode; } GetStatusCfmType_Native;
typedef struct { CFM_HEAD uint16_t DllVersion; uint16_t HwVersion; uint16_t FwVersion; } GetVersionCfmType;
typedef struct { CFM_HEAD uint16_t FwVersion; uint16_t ImageSum; } GetFirmwareInfoCfmType;
typedef struct { CFM_HEAD uint32_t Sysclk; } GetSysclkCfmType;
typedef struct { CFM_HEAD uint16_t Offset; } GetReferenceOffsetCfmType;
typedef struct { CFM_HEAD uint8_t AccessMode; } GetAccessModeCfmType;
typedef struct { CFM_HEAD uint32_t FactorySerialNo; uint32_t UserSerialNo; } GetSerialnoCfmType;
typedef struct { CFM_HEAD double Temperature; } GetTemperatureCfmType;
typedef struct { CFM_HEAD uint8_t InfoType; uint8_t Overload; } GetInfoCfmType;
typedef struct { CFM_HEAD uint16_t ManufacturerNo; uint16_t ModelNo; } GetManufacturerInfoCfmType;

/* MailType: every confirmation at offset 0 */
typedef union {
    uint16_t Primitive;
    SetCfmType Cfm;
    InitCfmType InitCfm;
    GetConnectionModeCfmType GetConnectionModeCfm;
    GetImpedanceCfmType GetImpedanceCfm;
    GetDcCouplingCfmType GetDcCouplingCfm;
    GetGateTimeCfmType GetGateTimeCfm;
    GetTriggerLevelCfmType GetTriggerLevelCfm;
    GetFrequencyCfmType GetFrequencyCfm;
    ReadUserdataCfmType ReadUserdataCfm;
    GetStatusCfmType_Native GetStatusCfm;
    GetVersionCfmType GetVersionCfm;
    GetFirmwareInfoCfmType GetFirmwareInfoCfm;
    GetSysclkCfmType GetSysclkCfm;
    GetReferenceOffsetCfmType GetReferenceOffsetCfm;
    GetAccessModeCfmType GetAccessModeCfm;
    GetSerialnoCfmType GetSerialnoCfm;
    GetTemperatureCfmType GetTemperatureCfm;
    GetInfoCfmType GetInfoCfm;
    GetManufacturerInfoCfmType GetManufacturerInfoCfm;
} MailType;

/* PcIntf's delegates */
typedef void (*LogHandlerDef)(uint8_t Instance, uint8_t EntryType, const char *LogStr, uint32_t Color);
typedef void (*ErrorHandlerDef)(uint8_t Instance, uint8_t ErrorType, const char *InstName,
                                const char *FuncName, const char *FileName, uint32_t LineNo, const char *ErrMsg);
typedef void (*DefaultErrorHandlerDef)(uint8_t ErrorType, const char *FuncName, const char *FileName,
                                       uint32_t LineNo, const char *ErrMsg);
typedef void (*MailHandlerDef)(uint8_t Instance, MailType *Mail, uint16_t MessageLength);

/* The simulated counter */
typedef struct {
    uint8_t Mode, LowImp, DcCoupled, GateTime, PosEdge, Auto, AccessMode, HasResult, LastError;
    int16_t TrigLvl;
    uint16_t ReferenceOffset, HwVersion, FwVersion, FwSum;
    uint32_t Sysclk, NvsSysclk, FactorySerialNo, UserSerialNo;
    double Frequency;
    uint8_t Memory[MEMORY_SIZE];
} Counter;

typedef struct Instance {
    int Used;
    char Name[64], PortServer[64];
    uint16_t ComPort, Cfg;
    uint32_t MaxWaitingTime;
    LogHandlerDef Log;
    ErrorHandlerDef Error;
    struct { MailHandlerDef Fn; uint16_t Primitive; } Mail[MAX_MAIL_HANDLERS];
    MailType *Queue, ReadCopy;
    uint16_t QueueCount;
    Counter Cnt;
} Instance;

static Instance instances[MAX_INSTANCES + 1]; /* indexed by instance number; 0 is never used */
static DefaultErrorHandlerDef defaultErrorHandler;
static uint16_t dbgCfg;
static DbgDataType testData;

void FreqCntIntf_DecodeMail(const MailType *MailPtr, char *DestBuf, uint32_t *ColorDest);

/* What DecodeMail prints of each confirmation */
enum { F_U8, F_U16, F_S16, F_U32, F_F64, F_RESULT, F_DATA };
typedef struct { const char *Name; uint8_t Kind; uint8_t Offset; } FieldInfo;
typedef struct { const char *Name; uint16_t Size; FieldInfo Fields[5]; } PrimitiveInfo;

#define F(T, m, k) { #m, k, offsetof(T, m) }
#define R(T) F(T, Result, F_RESULT)
#define P(p, T, ...) [p] = { #p, sizeof(T), { R(T), ##__VA_ARGS__ } }
static const PrimitiveInfo primitives[PRIMITIVE_COUNT] = {
    [UNKNOWN] = { "UNKNOWN", sizeof(MailType), { { 0 } } },
    P(FREQCNT_INIT_CFM, InitCfmType, F(InitCfmType, HwVersion, F_U16), F(InitCfmType, FwVersion, F_U16)),
    P(FREQCNT_SET_CONNECTION_MODE_CFM, SetCfmType),
    P(FREQCNT_GET_CONNECTION_MODE_CFM, GetConnectionModeCfmType, F(GetConnectionModeCfmType, Mode, F_U8)),
    P(FREQCNT_SET_IMPEDANCE_CFM, SetCfmType),
    P(FREQCNT_GET_IMPEDANCE_CFM, GetImpedanceCfmType, F(GetImpedanceCfmType, LowImp, F_U8)),
    P(FREQCNT_SET_DC_COUPLING_CFM, SetCfmType),
    P(FREQCNT_GET_DC_COUPLING_CFM, GetDcCouplingCfmType, F(GetDcCouplingCfmType, DcCoupled, F_U8)),
    P(FREQCNT_SET_GATE_TIME_CFM, SetCfmType),
    P(FREQCNT_GET_GATE_TIME_CFM, GetGateTimeCfmType, F(GetGateTimeCfmType, GateTime, F_U8)),
    P(FREQCNT_SET_TRIGGER_LEVEL_CFM, SetCfmType),
    P(FREQCNT_GET_TRIGGER_LEVEL_CFM, GetTriggerLevelCfmType, F(GetTriggerLevelCfmType, TrigLvl, F_S16),
      F(GetTriggerLevelCfmType, PosEdge, F_U8), F(GetTriggerLevelCfmType, Auto, F_U8)),
    P(FREQCNT_GET_FREQUENCY_CFM, GetFrequencyCfmType, F(GetFrequencyCfmType, Frequency, F_F64)),
    P(FREQCNT_WRITE_USERDATA_CFM, SetCfmType),
    P(FREQCNT_READ_USERDATA_CFM, ReadUserdataCfmType, F(ReadUserdataCfmType, Addr, F_U16),
      F(ReadUserdataCfmType, ByteCount, F_U8), F(ReadUserdataCfmType, Data, F_DATA)),
    [FREQCNT_GET_STATUS_CFM] = { "FREQCNT_GET_STATUS_CFM", sizeof(GetStatusCfmType_Native),
      { F(GetStatusCfmType_Native, Status, F_U32), F(GetStatusCfmType_Native, ErrorCode, F_RESULT) } },
    P(FREQCNT_GET_VERSION_CFM, GetVersionCfmType, F(GetVersionCfmType, DllVersion, F_U16),
      F(GetVersionCfmType, HwVersion, F_U16), F(GetVersionCfmType, FwVersion, F_U16)),
    P(FREQCNT_GET_FIRMWARE_INFO_CFM, GetFirmwareInfoCfmType, F(GetFirmwareInfoCfmType, FwVersion, F_U16),
      F(GetFirmwareInfoCfmType, ImageSum, F_U16)),
    P(FREQCNT_SET_SYSCLK_CFM, SetCfmType),
    P(FREQCNT_GET_SYSCLK_CFM, GetSysclkCfmType, F(GetSysclkCfmType, Sysclk, F_U32)),
    P(FREQCNT_SET_REFERENCE_OFFSET_CFM, SetCfmType),
    P(FREQCNT_GET_REFERENCE_OFFSET_CFM, GetReferenceOffsetCfmType, F(GetReferenceOffsetCfmType, Offset, F_U16)),
    P(FREQCNT_SET_ACCESS_MODE_CFM, SetCfmType),
    P(FREQCNT_GET_ACCESS_MODE_CFM, GetAccessModeCfmType, F(GetAccessModeCfmType, AccessMode, F_U8)),
    P(FREQCNT_SET_SERIALNO_CFM, SetCfmType),
    P(FREQCNT_GET_SERIALNO_CFM, GetSerialnoCfmType, F(GetSerialnoCfmType, FactorySerialNo, F_U32),
      F(GetSerialnoCfmType, UserSerialNo, F_U32)),
    P(FREQCNT_SET_NVS_DEFAULT_CFM, SetCfmType),
    P(FREQCNT_GET_TEMPERATURE_CFM, GetTemperatureCfmType, F(GetTemperatureCfmType, Temperature, F_F64)),
    P(FREQCNT_GET_INFO_CFM, GetInfoCfmType, F(GetInfoCfmType, InfoType, F_U8), F(GetInfoCfmType, Overload, F_U8)),
    P(FREQCNT_GET_MANUFACTURER_INFO_CFM, GetManufacturerInfoCfmType,
      F(GetManufacturerInfoCfmType, ManufacturerNo, F_U16), F(GetManufacturerInfoCfmType, ModelNo, F_U16)),
};

static const char *const errorNames[ERROR_COUNT] = {
    "ALVOVIK2300_ERROR_NONE", "ALVOVIK2300_ERROR_ACCESS_DENIED", "ALVOVIK2300_ERROR_INVALID_PARAMETER",
    "ALVOVIK2300_ERROR_ADDRESS_OUT_OF_RANGE", "ALVOVIK2300_ERROR_NO_SIGNAL", "ALVOVIK2300_ERROR_NO_SENSOR",
};

/* Instances and handlers */

static uint8_t NumberOf(const Instance *in)
{
    return (uint8_t)(in - instances);
}

static Instance *Find(uint8_t InstNo)
{
    return InstNo >= 1 && InstNo <= MAX_INSTANCES && instances[InstNo].Used ? &instances[InstNo] : NULL;
}

static void ReportDefault(uint8_t ErrorType, const char *Func, unsigned Line, const char *Msg)
{
    if (defaultErrorHandler)
        defaultErrorHandler(ErrorType, Func, __FILE__, Line, Msg);
}

static void Report(Instance *in, uint8_t ErrorType, const char *Func, unsigned Line, const char *Msg)
{
    if (in->Error)
        in->Error(NumberOf(in), ErrorType, in->Name, Func, __FILE__, Line, Msg);
}

static void Log(Instance *in, uint8_t EntryType, const char *Text, uint32_t Color)
{
    if (in->Log)
        in->Log(NumberOf(in), EntryType, Text, Color);
}

/* With the debug configuration bit set, a call names itself in its instance's log. */
static void Trace(Instance *in, uint16_t DbgBit, const char *Func)
{
    if (dbgCfg & DbgBit)
        Log(in, FREQCNTINTF_LOGENTRY_INFO, Func, COLOR_INFO);
}

/* The instance that a call names; an unknown one goes to the default error handler. */
static Instance *Get(uint8_t InstNo, uint16_t DbgBit, const char *Func)
{
    Instance *in = Find(InstNo);
    char msg[48];

    if (!in) {
        snprintf(msg, sizeof msg, "unknown instance %u", InstNo);
        ReportDefault(FREQCNTINTF_ERROR_UNKNOWN_INST, Func, __LINE__, msg);
        return NULL;
    }
    Trace(in, DbgBit, Func);
    return in;
}
#define GET(InstNo) Get(InstNo, DBG_LOG_DLL_CALLS, __func__)

static void ResetSettings(Counter *c)
{
    c->Mode = FREQCNT_CONNECTIONMODE_SLAVE;
    c->LowImp = 0;
    c->DcCoupled = 0;
    c->GateTime = FREQCNT_GATETIME_1S;
    c->TrigLvl = 0;
    c->PosEdge = 1;
    c->Auto = 1;
    c->AccessMode = ALVOVIK2300_ACCESSMODE_DEFAULT;
}

uint8_t FreqCntIntf_Init(uint8_t *pInstNo, const char *InstName, const char *PortServerName,
                         uint16_t UartComPort, uint16_t MaxBlockTime)
{
    uint16_t port = UartComPort == REPS_USE_DEFAULT_UART ? 1 : UartComPort;
    uint8_t no, error = FREQCNTINTF_ERROR_NONE;
    Instance *in;
    char msg[96];

    *pInstNo = 0;
    for (no = 1; no <= MAX_INSTANCES && instances[no].Used; no++)
        ;
    if (no > MAX_INSTANCES) {
        error = FREQCNTINTF_ERROR_INST_OVERFLOW;
        snprintf(msg, sizeof msg, "no free instance of %d", MAX_INSTANCES);
    } else if (PortServerName && *PortServerName && strcmp(PortServerName, "localhost")) {
        error = FREQCNTINTF_ERROR_PORTSERVER;
        snprintf(msg, sizeof msg, "port server %.40s cannot be reached", PortServerName);
    }
    for (in = &instances[1]; !error && in <= &instances[MAX_INSTANCES]; in++)
        if (in->Used && in->ComPort == port) {
            error = FREQCNTINTF_ERROR_INIT;
            snprintf(msg, sizeof msg, "COM port %u is held by instance %u", port, NumberOf(in));
        }
    if (error) {
        ReportDefault(error, __func__, __LINE__, msg);
        return error;
    }
    in = &instances[no];
    memset(in, 0, sizeof *in);
    in->Used = 1;
    snprintf(in->Name, sizeof in->Name, "%s", InstName ? InstName : "");
    snprintf(in->PortServer, sizeof in->PortServer, "%s", PortServerName ? PortServerName : "");
    in->ComPort = port;
    in->MaxWaitingTime = MaxBlockTime;
    in->Cnt.HwVersion = HW_VERSION;
    in->Cnt.FwVersion = FIRST_FW_VERSION;
    in->Cnt.Sysclk = in->Cnt.NvsSysclk = SYSCLK_SLAVE;
    in->Cnt.ReferenceOffset = DEFAULT_REFERENCE_OFFSET;
    ResetSettings(&in->Cnt);
    *pInstNo = no;
    return FREQCNTINTF_ERROR_NONE;
}

uint16_t FreqCntIntf_GetDllVersion(void)
{
    return DLL_VERSION;
}

static void FillInstanceInfo(Instance *in, uint8_t *MailInstNo, char *InstName, char *PortServerName,
                             uint32_t *UartComPort, uint32_t *UartBaudRate, uint8_t *RepsProgramId)
{
    if (MailInstNo) *MailInstNo = NumberOf(in);
    if (InstName) strcpy(InstName, in->Name);
    if (PortServerName) strcpy(PortServerName, in->PortServer);
    if (UartComPort) *UartComPort = in->ComPort;
    if (UartBaudRate) *UartBaudRate = BAUD_RATE;
    if (RepsProgramId) *RepsProgramId = REPS_PROGRAM_ID;
}

uint8_t FreqCntIntf_GetInstanceInfo(uint8_t Init, uint8_t *IntfInstNoPtr, uint8_t *MailInstNoPtr,
                                    char *InstName, char *PortServerName, uint32_t *UartComPort,
                                    uint32_t *UartBaudRate, uint8_t *RepsProgramId)
{
    Instance *in = IntfInstNoPtr ? Find(*IntfInstNoPtr) : NULL;

    if (!in)
        return 0;
    Trace(in, DBG_LOG_DLL_CALLS, __func__);
    if (Init)
        FillInstanceInfo(in, MailInstNoPtr, InstName, PortServerName, UartComPort, UartBaudRate, RepsProgramId);
    return 1;
}

uint8_t FreqCntIntf_GetThisInstanceInfo(uint8_t InstNo, uint8_t *MailInstNoPtr, char *InstName,
                                        char *PortServerNamePtr, uint32_t *UartComPortPtr,
                                        uint32_t *UartBaudRatePtr, uint8_t *RepsProgramIdPtr)
{
    Instance *in = GET(InstNo);

    if (!in)
        return 0;
    FillInstanceInfo(in, MailInstNoPtr, InstName, PortServerNamePtr, UartComPortPtr, UartBaudRatePtr, RepsProgramIdPtr);
    return 1;
}

uint8_t FreqCntIntf_DeleteInstance(uint8_t InstNo, uint8_t ClosePortServer)
{
    Instance *in = GET(InstNo);

    if (!in)
        return 0;
    free(in->Queue);
    memset(in, 0, sizeof *in);
    return 1;
}

uint8_t FreqCntIntf_CheckConnection(uint8_t Instance, uint16_t TimeOut)
{
    return GET(Instance) != NULL;
}

void FreqCntIntf_InstallMailHandler(uint8_t Instance, MailHandlerDef MailHandler, uint16_t Primitive)
{
    struct Instance *in = GET(Instance);
    int i;

    for (i = 0; in && MailHandler && i < MAX_MAIL_HANDLERS; i++)
        if (!in->Mail[i].Fn) {
            in->Mail[i].Fn = MailHandler;
            in->Mail[i].Primitive = Primitive;
            return;
        }
}

void FreqCntIntf_UninstallMailHandler(uint8_t InstNo, MailHandlerDef Hdl)
{
    Instance *in = GET(InstNo);
    int i;

    for (i = 0; in && i < MAX_MAIL_HANDLERS; i++)
        if (in->Mail[i].Fn == Hdl)
            in->Mail[i].Fn = NULL;
}

void FreqCntIntf_InstallErrorHandler(uint8_t Instance, ErrorHandlerDef ErrorHandler)
{
    struct Instance *in = GET(Instance);

    if (in)
        in->Error = ErrorHandler;
}

void FreqCntIntf_InstallDefaultErrorHandler(DefaultErrorHandlerDef ErrorHandler)
{
    defaultErrorHandler = ErrorHandler;
}

void FreqCntIntf_InstallLogHandler(uint8_t Instance, LogHandlerDef LogHandler)
{
    struct Instance *in = GET(Instance);

    if (in)
        in->Log = LogHandler;
}

/* Mail delivery and the mail queue */

/* Every confirmation of a SendFreqCnt*Req goes through here. */
static void Deliver(Instance *in, const MailType *Mail)
{
    uint16_t length = primitives[Mail->Primitive].Size;
    int i, taken = 0;
    char text[512], path[96];
    uint32_t color;
    MailType copy;
    FILE *file;

    Trace(in, DBG_LOG_INTERNAL_CALLS, __func__);
    for (i = 0; i < MAX_MAIL_HANDLERS; i++) {
        MailHandlerDef fn = in->Mail[i].Fn;
        if (fn && (in->Mail[i].Primitive == UNKNOWN || in->Mail[i].Primitive == Mail->Primitive)) {
            copy = *Mail;
            fn(NumberOf(in), &copy, length);
            taken = 1;
        }
    }
    if (!taken && (in->Cfg & CFG_COLLECT_UNHANDLED_MAILS)) {
        in->Queue = realloc(in->Queue, (in->QueueCount + 1) * sizeof *in->Queue);
        in->Queue[in->QueueCount++] = *Mail;
    }
    if (!(in->Cfg & (CFG_LOG_MAILS_TO_LOG | CFG_LOG_MAILS_TO_FILE)))
        return;
    FreqCntIntf_DecodeMail(Mail, text, &color);
    if (in->Cfg & CFG_LOG_MAILS_TO_LOG)
        Log(in, FREQCNTINTF_LOGENTRY_MAILTRACE, text, color);
    if (!(in->Cfg & CFG_LOG_MAILS_TO_FILE))
        return;
    snprintf(path, sizeof path, "FreqCntIntf_%s.log", in->Name);
    if ((file = fopen(path, "a"))) {
        fprintf(file, "%s\n", text);
        fclose(file);
    }
}

uint16_t FreqCntIntf_GetQueuedMailCount(uint8_t InstNo)
{
    Instance *in = GET(InstNo);

    return in ? in->QueueCount : 0;
}

MailType *FreqCntIntf_ReadQueuedMail(uint8_t InstNo, uint16_t Index)
{
    Instance *in = GET(InstNo);

    if (!in || Index >= in->QueueCount)
        return NULL;
    in->ReadCopy = in->Queue[Index];
    return &in->ReadCopy;
}

void FreqCntIntf_RemoveQueuedMail(uint8_t InstNo, uint16_t Index)
{
    Instance *in = GET(InstNo);

    if (!in || Index >= in->QueueCount)
        return;
    memmove(&in->Queue[Index], &in->Queue[Index + 1], (in->QueueCount - Index - 1) * sizeof *in->Queue);
    in->QueueCount--;
}

void FreqCntIntf_ClearMailQueue(uint8_t InstNo)
{
    Instance *in = GET(InstNo);

    if (in)
        in->QueueCount = 0;
}

/* Configuration and decoding */

void FreqCntIntf_SetConfiguration(uint8_t InstNo, uint16_t Cfg)
{
    Instance *in = GET(InstNo);

    if (in)
        in->Cfg = Cfg;
}

uint16_t FreqCntIntf_GetConfiguration(uint8_t InstNo)
{
    Instance *in = GET(InstNo);

    return in ? in->Cfg : 0;
}

uint32_t FreqCntIntf_SetMaxWaitingTime(uint8_t InstNo, uint32_t NewTime)
{
    Instance *in = GET(InstNo);
    uint32_t before;

    if (!in)
        return 0;
    before = in->MaxWaitingTime;
    in->MaxWaitingTime = NewTime;
    return before;
}

void FreqCntIntf_SetDbgCfg(uint16_t Cfg)
{
    dbgCfg = Cfg;
}

void FreqCntIntf_DecodePrimitive(uint16_t Primitive, char *DestBuf)
{
    if (Primitive < PRIMITIVE_COUNT)
        strcpy(DestBuf, primitives[Primitive].Name);
    else
        sprintf(DestBuf, "UNKNOWN %u", Primitive);
}

void FreqCntIntf_DecodeErrorCode(uint8_t Error, char *DestBuf)
{
    if (Error < ERROR_COUNT)
        strcpy(DestBuf, errorNames[Error]);
    else
        sprintf(DestBuf, "UNKNOWN %u", Error);
}

void FreqCntIntf_DecodeMail(const MailType *MailPtr, char *DestBuf, uint32_t *ColorDest)
{
    const uint8_t *raw = (const uint8_t *)MailPtr;
    const FieldInfo *f = MailPtr->Primitive < PRIMITIVE_COUNT ? primitives[MailPtr->Primitive].Fields : NULL;
    unsigned last = 0, i, error = ALVOVIK2300_ERROR_NONE;
    char *out = DestBuf;

    FreqCntIntf_DecodePrimitive(MailPtr->Primitive, out);
    out += strlen(out);
    out += sprintf(out, " InstNo=%u", MailPtr->Cfm.InstNo);
    for (; f && f->Name; f++) {
        const uint8_t *v = raw + f->Offset;
        out += sprintf(out, " %s=", f->Name);
        switch (f->Kind) {
        case F_U8: last = *v; out += sprintf(out, "%u", last); break;
        case F_U16: out += sprintf(out, "%u", *(const uint16_t *)v); break;
        case F_S16: out += sprintf(out, "%d", *(const int16_t *)v); break;
        case F_U32: out += sprintf(out, "%u", *(const uint32_t *)v); break;
        case F_F64: out += sprintf(out, "%.3f", *(const double *)v); break;
        case F_RESULT: error = *v; FreqCntIntf_DecodeErrorCode(*v, out); out += strlen(out); break;
        case F_DATA: /* the ByteCount bytes that precede in the field list */
            for (i = 0; i < last && i < USERDATA_SIZE; i++)
                out += sprintf(out, "%02X", v[i]);
            break;
        }
    }
    *ColorDest = error == ALVOVIK2300_ERROR_NONE ? COLOR_OK : COLOR_ERROR;
}

/* Firmware update */

/* Reads the image at Path; 0 when it is missing or its sum is wrong. */
static int ReadImage(const char *Path, uint16_t *Version, uint16_t *Sum)
{
    FILE *file = Path ? fopen(Path, "rb") : NULL;
    uint8_t *data;
    uint16_t sum = 0;
    long size, i;
    int ok;

    if (!file)
        return 0;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    data = malloc(size > 0 ? size : 1);
    ok = size >= 4 && fread(data, 1, size, file) == (size_t)size;
    for (i = 0; ok && i < size - 2; i++)
        sum += data[i];
    ok = ok && sum == (data[size - 2] | data[size - 1] << 8);
    if (ok) {
        *Version = data[0] | data[1] << 8;
        *Sum = sum;
    }
    free(data);
    fclose(file);
    return ok;
}

uint8_t FreqCntIntf_CheckFwu(uint8_t InstNo, uint16_t *CurVer, uint16_t *NewVer)
{
    Instance *in = GET(InstNo);
    uint16_t version, sum;

    if (!in)
        return 0;
    *CurVer = *NewVer = 0;
    if (!ReadImage(getenv("FREQCNT_SIM_FWU_FILE"), &version, &sum))
        return 0;
    *CurVer = in->Cnt.FwVersion;
    *NewVer = version;
    return version != in->Cnt.FwVersion;
}

void FreqCntIntf_StartFwu(uint8_t InstNo, const char *App)
{
    Instance *in = GET(InstNo);
    uint16_t version, sum;
    char msg[96];

    if (!in)
        return;
    if (!ReadImage(App, &version, &sum)) {
        snprintf(msg, sizeof msg, "firmware image %.60s is missing or its sum is wrong", App ? App : "");
        Report(in, FREQCNTINTF_ERROR_INIT, __func__, __LINE__, msg);
        return;
    }
    in->Cnt.FwVersion = version;
    in->Cnt.FwSum = sum;
    snprintf(msg, sizeof msg, "firmware updated to version 0x%04X", version);
    Log(in, FREQCNTINTF_LOGENTRY_INFO, msg, COLOR_INFO);
}

/* Self-test */

void FreqCntIntf_DbgTestFuncCall0(void)
{
    testData.Rsbool = 1;
}

uint8_t FreqCntIntf_DbgTestFuncCall8(uint8_t rsuint8data)
{
    return testData.Rsuint8 = rsuint8data;
}

uint16_t FreqCntIntf_DbgTestFuncCall16(uint16_t rsuint16data)
{
    return testData.Rsuint16 = rsuint16data;
}

uint32_t FreqCntIntf_DbgTestFuncCall32(uint32_t rsuint32data)
{
    return testData.Rsuint32 = rsuint32data;
}

void FreqCntIntf_DbgGetIntfTestData1(DbgDataType *TestDataPtr)
{
    *TestDataPtr = testData;
}

void FreqCntIntf_DbgMakeError(uint8_t InstNo)
{
    Instance *in = GET(InstNo);

    if (in)
        Report(in, FREQCNTINTF_ERROR_INIT, __func__, __LINE__, "error made by DbgMakeError");
}

void FreqCntIntf_DbgMakeErrorDefault(void)
{
    ReportDefault(FREQCNTINTF_ERROR_INIT, __func__, __LINE__, "error made by DbgMakeErrorDefault");
}

/* The simulated counter */

/* A request's parameters; each request reads those it takes. */
typedef struct {
    uint8_t A, B;
    int16_t Level;
    uint16_t Addr;
    uint32_t Value;
    const UserDataType *Data;
} Args;

static int Overloaded(char Channel)
{
    const char *channels = getenv("FREQCNT_SIM_OVERLOAD");

    return channels && strchr(channels, Channel);
}

static uint8_t Measure(Counter *c, uint8_t WaitForResult, double *Frequency)
{
    static const double resolution[] = { 100, 10, 1, 0.1 }; /* by GateTimeType */
    const char *signal = getenv("FREQCNT_SIM_SIGNAL_HZ");

    if (WaitForResult > 1)
        return ALVOVIK2300_ERROR_INVALID_PARAMETER;
    if (!signal)
        return ALVOVIK2300_ERROR_NO_SIGNAL;
    if (WaitForResult) {
        c->Frequency = round(atof(signal) / resolution[c->GateTime]) * resolution[c->GateTime];
        c->HasResult = 1;
    }
    *Frequency = c->Frequency;
    return ALVOVIK2300_ERROR_NONE;
}

static uint8_t EnterAccessMode(Counter *c, uint8_t Mode, uint32_t Password)
{
    const char *password = Mode == ALVOVIK2300_ACCESSMODE_USER ? getenv("FREQCNT_SIM_USER_PASSWORD")
                                                               : getenv("FREQCNT_SIM_FACTORY_PASSWORD");

    if (Mode > ALVOVIK2300_ACCESSMODE_FACTORY)
        return ALVOVIK2300_ERROR_INVALID_PARAMETER;
    if (Mode != ALVOVIK2300_ACCESSMODE_DEFAULT && (!password || strtoul(password, NULL, 0) != Password))
        return ALVOVIK2300_ERROR_ACCESS_DENIED;
    c->AccessMode = Mode;
    return ALVOVIK2300_ERROR_NONE;
}

static uint8_t CheckRange(uint16_t Addr, uint8_t ByteCount)
{
    if (ByteCount > USERDATA_SIZE)
        return ALVOVIK2300_ERROR_INVALID_PARAMETER;
    return Addr + ByteCount > MEMORY_SIZE ? ALVOVIK2300_ERROR_ADDRESS_OUT_OF_RANGE : ALVOVIK2300_ERROR_NONE;
}

static uint8_t NeedAccess(Counter *c, uint8_t Mode)
{
    return c->AccessMode < Mode ? ALVOVIK2300_ERROR_ACCESS_DENIED : ALVOVIK2300_ERROR_NONE;
}

/* Computes the confirmation of a request; both twins of every request go through here. */
static MailType Request(Instance *in, uint16_t Primitive, const Args *a)
{
    Counter *c = &in->Cnt;
    uint8_t res = ALVOVIK2300_ERROR_NONE;
    const char *setting;
    MailType m;

    memset(&m, 0, sizeof m);
    switch (Primitive) {
    case FREQCNT_INIT_CFM:
        ResetSettings(c);
        c->Sysclk = c->NvsSysclk;
        m.InitCfm.HwVersion = c->HwVersion;
        m.InitCfm.FwVersion = c->FwVersion;
        break;
    case FREQCNT_SET_CONNECTION_MODE_CFM:
        if (a->A > FREQCNT_CONNECTIONMODE_SLAVE)
            res = ALVOVIK2300_ERROR_INVALID_PARAMETER;
        else
            c->Mode = a->A;
        break;
    case FREQCNT_GET_CONNECTION_MODE_CFM: m.GetConnectionModeCfm.Mode = c->Mode; break;
    case FREQCNT_SET_IMPEDANCE_CFM: c->LowImp = a->A != 0; break;
    case FREQCNT_GET_IMPEDANCE_CFM: m.GetImpedanceCfm.LowImp = c->LowImp; break;
    case FREQCNT_SET_DC_COUPLING_CFM: c->DcCoupled = a->A != 0; break;
    case FREQCNT_GET_DC_COUPLING_CFM: m.GetDcCouplingCfm.DcCoupled = c->DcCoupled; break;
    case FREQCNT_SET_GATE_TIME_CFM:
        if (a->A > FREQCNT_GATETIME_10S)
            res = ALVOVIK2300_ERROR_INVALID_PARAMETER;
        else
            c->GateTime = a->A;
        break;
    case FREQCNT_GET_GATE_TIME_CFM: m.GetGateTimeCfm.GateTime = c->GateTime; break;
    case FREQCNT_SET_TRIGGER_LEVEL_CFM:
        c->TrigLvl = a->Level;
        c->PosEdge = a->A != 0;
        c->Auto = a->B != 0;
        break;
    case FREQCNT_GET_TRIGGER_LEVEL_CFM:
        m.GetTriggerLevelCfm.TrigLvl = c->TrigLvl;
        m.GetTriggerLevelCfm.PosEdge = c->PosEdge;
        m.GetTriggerLevelCfm.Auto = c->Auto;
        break;
    case FREQCNT_GET_FREQUENCY_CFM: res = Measure(c, a->A, &m.GetFrequencyCfm.Frequency); break;
    case FREQCNT_WRITE_USERDATA_CFM:
        if (!(res = NeedAccess(c, ALVOVIK2300_ACCESSMODE_USER)) && !(res = CheckRange(a->Addr, a->B)))
            memcpy(c->Memory + a->Addr, a->Data->Data, a->B);
        break;
    case FREQCNT_READ_USERDATA_CFM:
        m.ReadUserdataCfm.Addr = a->Addr;
        m.ReadUserdataCfm.ByteCount = a->B;
        if (!(res = CheckRange(a->Addr, a->B)))
            memcpy(m.ReadUserdataCfm.Data.Data, c->Memory + a->Addr, a->B);
        break;
    case FREQCNT_GET_STATUS_CFM:
        m.GetStatusCfm.Status = c->HasResult | Overloaded('A') << 1 | Overloaded('B') << 2
            | (c->Mode == FREQCNT_CONNECTIONMODE_MASTER) << 3 | (c->AccessMode == ALVOVIK2300_ACCESSMODE_USER) << 4
            | (c->AccessMode == ALVOVIK2300_ACCESSMODE_FACTORY) << 5;
        m.GetStatusCfm.ErrorCode = c->LastError;
        break;
    case FREQCNT_GET_VERSION_CFM:
        m.GetVersionCfm.DllVersion = DLL_VERSION;
        m.GetVersionCfm.HwVersion = c->HwVersion;
        m.GetVersionCfm.FwVersion = c->FwVersion;
        break;
    case FREQCNT_GET_FIRMWARE_INFO_CFM:
        m.GetFirmwareInfoCfm.FwVersion = c->FwVersion;
        m.GetFirmwareInfoCfm.ImageSum = c->FwSum;
        break;
    case FREQCNT_SET_SYSCLK_CFM:
        c->NvsSysclk = c->Mode == FREQCNT_CONNECTIONMODE_MASTER ? SYSCLK_MASTER : SYSCLK_SLAVE;
        break;
    case FREQCNT_GET_SYSCLK_CFM: m.GetSysclkCfm.Sysclk = c->Sysclk; break;
    case FREQCNT_SET_REFERENCE_OFFSET_CFM: c->ReferenceOffset = (uint16_t)a->Value; break;
    case FREQCNT_GET_REFERENCE_OFFSET_CFM: m.GetReferenceOffsetCfm.Offset = c->ReferenceOffset; break;
    case FREQCNT_SET_ACCESS_MODE_CFM: res = EnterAccessMode(c, a->A, a->Value); break;
    case FREQCNT_GET_ACCESS_MODE_CFM: m.GetAccessModeCfm.AccessMode = c->AccessMode; break;
    case FREQCNT_SET_SERIALNO_CFM:
        if (!(res = NeedAccess(c, a->A ? ALVOVIK2300_ACCESSMODE_FACTORY : ALVOVIK2300_ACCESSMODE_USER)))
            *(a->A ? &c->FactorySerialNo : &c->UserSerialNo) = a->Value;
        break;
    case FREQCNT_GET_SERIALNO_CFM:
        m.GetSerialnoCfm.FactorySerialNo = c->FactorySerialNo;
        m.GetSerialnoCfm.UserSerialNo = c->UserSerialNo;
        break;
    case FREQCNT_SET_NVS_DEFAULT_CFM:
        if ((res = NeedAccess(c, ALVOVIK2300_ACCESSMODE_FACTORY)))
            break;
        if (a->A > 1) {
            res = ALVOVIK2300_ERROR_INVALID_PARAMETER;
            break;
        }
        ResetSettings(c);
        if (a->A) {
            c->ReferenceOffset = DEFAULT_REFERENCE_OFFSET;
            c->NvsSysclk = SYSCLK_SLAVE;
        }
        break;
    case FREQCNT_GET_TEMPERATURE_CFM:
        if ((setting = getenv("FREQCNT_SIM_TEMPERATURE_C")))
            m.GetTemperatureCfm.Temperature = atof(setting);
        else
            res = ALVOVIK2300_ERROR_NO_SENSOR;
        break;
    case FREQCNT_GET_INFO_CFM:
        m.GetInfoCfm.InfoType = a->A;
        if (a->A > FREQCNT_INFO_CHANNEL_B)
            res = ALVOVIK2300_ERROR_INVALID_PARAMETER;
        else
            m.GetInfoCfm.Overload = Overloaded(a->A == FREQCNT_INFO_CHANNEL_A ? 'A' : 'B');
        break;
    case FREQCNT_GET_MANUFACTURER_INFO_CFM:
        m.GetManufacturerInfoCfm.ManufacturerNo = MANUFACTURER_NO;
        m.GetManufacturerInfoCfm.ModelNo = MODEL_NO;
        break;
    }
    m.Primitive = Primitive;
    m.Cfm.InstNo = NumberOf(in);
    if (Primitive != FREQCNT_GET_STATUS_CFM)
        m.Cfm.Result = res;
    if (res != ALVOVIK2300_ERROR_NONE)
        c->LastError = res;
    return m;
}

/* The blocking twin returns the confirmation; the non-blocking twin delivers it as a mail. */
static Instance *Call(uint8_t InstNo, uint16_t Primitive, const Args *a, MailType *m, uint16_t DbgBit, const char *Func)
{
    Instance *in = Get(InstNo, DbgBit, Func);

    memset(m, 0, sizeof *m);
    if (in)
        *m = Request(in, Primitive, a);
    return in;
}

#define PARAMS(...) __VA_ARGS__
#define TWINS(CfmT, Name, Primitive, Member, Params, ...) \
    CfmT FreqCnt##Name##_Blocking(uint8_t InstNo PARAMS Params) \
    { \
        Args a = { 0, __VA_ARGS__ }; \
        MailType m; \
        Call(InstNo, Primitive, &a, &m, DBG_LOG_BLOCKING_API_CALLS, __func__); \
        return m.Member; \
    } \
    void SendFreqCnt##Name##Req(uint8_t InstNo PARAMS Params) \
    { \
        Args a = { 0, __VA_ARGS__ }; \
        MailType m; \
        Instance *in = Call(InstNo, Primitive, &a, &m, DBG_LOG_STD_API_CALLS, __func__); \
        if (in) \
            Deliver(in, &m); \
    }

TWINS(InitCfmType, Init, FREQCNT_INIT_CFM, InitCfm, ())
TWINS(SetCfmType, SetConnectionMode, FREQCNT_SET_CONNECTION_MODE_CFM, Cfm, (, uint8_t Mode), .A = Mode)
TWINS(GetConnectionModeCfmType, GetConnectionMode, FREQCNT_GET_CONNECTION_MODE_CFM, GetConnectionModeCfm, ())
TWINS(SetCfmType, SetImpedance, FREQCNT_SET_IMPEDANCE_CFM, Cfm, (, uint8_t LowImp), .A = LowImp)
TWINS(GetImpedanceCfmType, GetImpedance, FREQCNT_GET_IMPEDANCE_CFM, GetImpedanceCfm, ())
TWINS(SetCfmType, SetDcCoupling, FREQCNT_SET_DC_COUPLING_CFM, Cfm, (, uint8_t DcCoupled), .A = DcCoupled)
TWINS(GetDcCouplingCfmType, GetDcCoupling, FREQCNT_GET_DC_COUPLING_CFM, GetDcCouplingCfm, ())
TWINS(SetCfmType, SetGateTime, FREQCNT_SET_GATE_TIME_CFM, Cfm, (, uint8_t GateTime), .A = GateTime)
TWINS(GetGateTimeCfmType, GetGateTime, FREQCNT_GET_GATE_TIME_CFM, GetGateTimeCfm, ())
TWINS(SetCfmType, SetTriggerLevel, FREQCNT_SET_TRIGGER_LEVEL_CFM, Cfm,
      (, int16_t TrigLvl, uint8_t PosEdge, uint8_t Auto), .Level = TrigLvl, .A = PosEdge, .B = Auto)
TWINS(GetTriggerLevelCfmType, GetTriggerLevel, FREQCNT_GET_TRIGGER_LEVEL_CFM, GetTriggerLevelCfm, ())
TWINS(GetFrequencyCfmType, GetFrequency, FREQCNT_GET_FREQUENCY_CFM, GetFrequencyCfm, (, uint8_t WaitForResult),
      .A = WaitForResult)
TWINS(SetCfmType, WriteUserdata, FREQCNT_WRITE_USERDATA_CFM, Cfm, (, uint16_t Addr, uint8_t ByteCount, UserDataType Data),
      .Addr = Addr, .B = ByteCount, .Data = &Data)
TWINS(ReadUserdataCfmType, ReadUserdata, FREQCNT_READ_USERDATA_CFM, ReadUserdataCfm, (, uint16_t Addr, uint8_t ByteCount),
      .Addr = Addr, .B = ByteCount)
TWINS(GetStatusCfmType_Native, GetStatus, FREQCNT_GET_STATUS_CFM, GetStatusCfm, ())
TWINS(GetVersionCfmType, GetVersion, FREQCNT_GET_VERSION_CFM, GetVersionCfm, ())
TWINS(GetFirmwareInfoCfmType, GetFirmwareInfo, FREQCNT_GET_FIRMWARE_INFO_CFM, GetFirmwareInfoCfm, ())
TWINS(SetCfmType, SetSysclk, FREQCNT_SET_SYSCLK_CFM, Cfm, ())
TWINS(GetSysclkCfmType, GetSysclk, FREQCNT_GET_SYSCLK_CFM, GetSysclkCfm, ())
TWINS(SetCfmType, SetReferenceOffset, FREQCNT_SET_REFERENCE_OFFSET_CFM, Cfm, (, uint16_t Offset), .Value = Offset)
TWINS(GetReferenceOffsetCfmType, GetReferenceOffset, FREQCNT_GET_REFERENCE_OFFSET_CFM, GetReferenceOffsetCfm, ())
TWINS(SetCfmType, SetAccessMode, FREQCNT_SET_ACCESS_MODE_CFM, Cfm,
      (, uint8_t AccessMode, Alvovik2300PasswordType Password), .A = AccessMode, .Value = Password.Value)
TWINS(GetAccessModeCfmType, GetAccessMode, FREQCNT_GET_ACCESS_MODE_CFM, GetAccessModeCfm, ())
TWINS(SetCfmType, SetSerialno, FREQCNT_SET_SERIALNO_CFM, Cfm, (, uint8_t SetPrimary, uint32_t SerialNo),
      .A = SetPrimary, .Value = SerialNo)
TWINS(GetSerialnoCfmType, GetSerialno, FREQCNT_GET_SERIALNO_CFM, GetSerialnoCfm, ())
TWINS(SetCfmType, SetNvsDefault, FREQCNT_SET_NVS_DEFAULT_CFM, Cfm, (, uint8_t Mode), .A = Mode)
TWINS(GetTemperatureCfmType, GetTemperature, FREQCNT_GET_TEMPERATURE_CFM, GetTemperatureCfm, ())
TWINS(GetInfoCfmType, GetInfo, FREQCNT_GET_INFO_CFM, GetInfoCfm, (, uint8_t InfoType), .A = InfoType)
TWINS(GetManufacturerInfoCfmType, GetManufacturerInfo, FREQCNT_GET_MANUFACTURER_INFO_CFM, GetManufacturerInfoCfm, ())
