/*
 * Declares the fixed-layout structs and integer enum codes exchanged with native code. Pack = 1
 * removes padding between struct fields, and MarshalAs turns each string into an inline character
 * buffer of fixed size, so field order and SizeConst set the byte layout. Some enums are bit masks
 * meant to be combined with | and tested with &. The rest are plain codes. Every value is written
 * out, so changing or reordering members changes the numbers the native side receives.
 */
using System.Runtime.InteropServices;

namespace iDetector
{
    /// <summary>
    /// With the default ANSI character set, the struct is one 64-byte buffer. A longer strIP is cut
    /// to 63 characters plus the terminating null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ChannelScanInput_Ethernet
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strIP;
    }

    /// <summary>
    /// The packed layout totals 256 bytes: 4 for nProdNo, 32 for strUSBDeviceID, 1 for IsValidID
    /// and 219 for reserved. Changing any SizeConst shifts every later field and the total.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ChannelScanResult_USB
    {
        public int nProdNo;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strUSBDeviceID;
        /// <summary>
        /// Declared as byte, not bool, so it takes exactly one byte. A bool field would marshal by
        /// default as a 4-byte Win32 BOOL and move reserved.
        /// </summary>
        public byte IsValidID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 219)]
        public string reserved;
    }

    /// <summary>
    /// Packs to 132 bytes: the 4-byte command id, then a 128-byte inline name buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct CmdInfo
    {
        public int nCmdID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string strName;
    }

    /// <summary>
    /// Parsing by name needs the full member name:
    /// EnumConvert&lt;Enm_AcqMode&gt;.ParseFromString("Enm_AcqMode_Aed") gives 3, while "Aed" alone
    /// throws.
    /// </summary>
    public enum Enm_AcqMode
    {
        Enm_AcqMode_ClearAcq = 0,
        Enm_AcqMode_Acq2 = 1,
        Enm_AcqMode_AedWndAcq = 2,
        Enm_AcqMode_Aed = 3,
        Enm_AcqMode_Continous = 4,
        Enm_AcqMode_Flush = 5,
        Enm_AcqMode_Pulse = 6,
        Enm_AcqMode_DualEnergy = 7,
    }
    public enum Enm_AedMethod
    {
        Enm_AedMethod_1 = 0,
        Enm_AedMethod_2 = 1,
        Enm_AedMethod_3 = 2,
    }
    /// <summary>
    /// The numbers run against the strength in the names (High 1, Middle 2, Low 3), so comparing
    /// values numerically does not order the levels by strength.
    /// </summary>
    public enum Enm_AntiInterferenceLevel
    {
        Enm_AntiInterference_Default = 0,
        Enm_AntiInterference_High = 1,
        Enm_AntiInterference_Middle = 2,
        Enm_AntiInterference_Low = 3,
    }
    /// <summary>
    /// Each right is one bit and Basic is no bits at all. The values match Enm_Authority_Sdk member
    /// for member, plus ATBT at 0x10000. Without a [Flags] attribute, ToString on a combined value
    /// prints the number instead of the names.
    /// </summary>
    public enum Enm_Authority
    {
        Enm_Authority_Basic = 0,
        Enm_Authority_RawImage = 0x00000001,
        Enm_Authority_UserDetConfig = 0x00000002,
        Enm_Authority_Tomo = 0x00000004,
        Enm_Authority_Test = 0x00002000,
        Enm_Authority_FactoryConfig = 0x00004000,
        Enm_Authority_WriteSN = 0x00008000,
        Enm_Authority_ATBT = 0x00010000,
        /// <summary>
        /// 0x7fffffff sets every bit except the sign bit, so it contains each flag above; for
        /// example, (Full &amp; ATBT) != 0.
        /// </summary>
        Enm_Authority_Full = 0x7fffffff,
    }
    /// <summary>
    /// Same scheme as the other authority enums: Basic is 0, each right is a single bit, and Full
    /// sets all 31 low bits.
    /// </summary>
    public enum Enm_Authority_Alg
    {
        Enm_Authority_Alg_Basic = 0x00000000,
        Enm_Authority_Alg_Grid = 0x00000001,
        Enm_Authority_Alg_Medical = 0x00000002,
        Enm_Authority_Alg_Industry = 0x00000004,
        Enm_Authority_Alg_Security = 0x00000008,
        Enm_Authority_Alg_Full = 0x7fffffff,
    }
    public enum Enm_Authority_Det
    {
        Enm_Authority_Det_Basic = 0x00000000,
        Enm_Authority_Det_RawImage = 0x00000001,
        Enm_Authority_Det_iAEC = 0x00000002,
        Enm_Authority_Det_Tomo = 0x00000004,
        Enm_Authority_Det_Full = 0x7fffffff,
    }
    public enum Enm_Authority_Sdk
    {
        Enm_Authority_SDK_Basic = 0,
        Enm_Authority_SDK_RawImage = 0x00000001,
        Enm_Authority_SDK_UserDetConfig = 0x00000002,
        Enm_Authority_SDK_Tomo = 0x00000004,
        Enm_Authority_SDK_Test = 0x00002000,
        Enm_Authority_SDK_FactoryConfig = 0x00004000,
        Enm_Authority_SDK_WriteSN = 0x00008000,
        Enm_Authority_SDK_Full = 0x7fffffff,
    }
    public enum Enm_Authority_Tools
    {
        Enm_Authority_Tls_Basic = 0x00000000,
        Enm_Authority_Tls_Demo = 0x00000001,
        Enm_Authority_Tls_CustomSupport = 0x00000002,
        Enm_Authority_Tls_Manufacture = 0x00000010,
        Enm_Authority_Tls_Diagnose = 0x00000020,
        Enm_Authority_Tlst_Full = 0x7fffffff,
    }
    public enum Enm_Battery_Warn
    {
        Enm_Battery_Normal = 0,
        Enm_Battery_LowPower = 1,
        Enm_Battery_PowerOff = 2,
    }
    /// <summary>
    /// For the square modes the value is the side length minus one (2x2 is 1, 6x6 is 5, 8x8 is 7).
    /// The 1x2 and 1.33x1.33 entries do not follow this.
    /// </summary>
    public enum Enm_Binning
    {
        Enm_Binning_Null = 0,
        Enm_Binning_2x2 = 1,
        Enm_Binning_3x3 = 2,
        Enm_Binning_4x4 = 3,
        Enm_Binning_6x6 = 5,
        Enm_Binning_8x8 = 7,
        Enm_Binning_1x2 = 0x81,
        Enm_Binning_1_33x1_33 = 0xc9,
    }

    /// <summary>
    /// From 1 to 15, the charge in each name equals the value times 0.6 pC (for example, 8 is 4.8
    /// pC). The 9.6 pC step uses 31 instead of 16.
    /// </summary>
    public enum Enm_COF_PGA
    {
        Enm_COF_PGA_Reserved = 0,
        Enm_COF_PGA_0_6_pC = 1,
        Enm_COF_PGA_1_2_pC = 2,
        Enm_COF_PGA_1_8_pC = 3,
        Enm_COF_PGA_2_4_pC = 4,
        Enm_COF_PGA_3_0_pC = 5,
        Enm_COF_PGA_3_6_pC = 6,
        Enm_COF_PGA_4_2_pC = 7,
        Enm_COF_PGA_4_8_pC = 8,
        Enm_COF_PGA_5_4_pC = 9,
        Enm_COF_PGA_6_0_pC = 10,
        Enm_COF_PGA_6_6_pC = 11,
        Enm_COF_PGA_7_2_pC = 12,
        Enm_COF_PGA_7_8_pC = 13,
        Enm_COF_PGA_8_4_pC = 14,
        Enm_COF_PGA_9_0_pC = 15,
        Enm_COF_PGA_9_6_pC = 31,

    }

    public enum Enm_CaliDataState
    {
        Enm_CaliDataState_NoData = 0,
        Enm_CaliDataState_Valid = 1,
        Enm_CaliDataState_ValidWarn = 2,            //有效，快要过期
        Enm_CaliDataState_OutOfDate = 3,            //无效，已经过期
        Enm_CaliDataState_ParamMisMatch = 4,
    }
    public enum Enm_CommChannel
    {
        Enm_CommChannel_Ethernet = 1,
        Enm_CommChannel_USB = 2,
    }
    /// <summary>
    /// The dynamic variants are the static value plus 16: Cable 1 becomes 17, and MixedMode 10
    /// becomes 26.
    /// </summary>
    public enum Enm_ConnectType
    {
        Enm_ConnType_Off = 0,                            //无连接
        Enm_ConnType_Cable = 1,
        Enm_ConnType_Ethernet = 2,
        Enm_ConnType_RadioFrequency = 3,
        Enm_ConnType_MixedMode = 10,
        Enm_ConnType_Dynamic_Cable = 17,
        Enm_ConnType_Dynamic_MixedMode = 26,
    }
    public enum Enm_ConnectionState
    {
        Enm_ConnState_Unknown = 0,
        Enm_ConnState_HardwareBreak = 1,
        Enm_ConnState_NotConnected = 2,
        Enm_ConnState_LowRate = 3,
        Enm_ConnState_OK = 4,
    }
    public enum Enm_CorrParam_ExpFramePos
    {
        Enm_ExpFramePos_Default = 0,
        Enm_ExpFramePos_DarkAndLight = 1,
        Enm_ExpFramePos_LightAndDark = 2,
    }
    /// <summary>
    /// Hardware steps sit in the low 16 bits. Each software step is its hardware bit shifted left
    /// by 16, so PreOffset 0x1 pairs with 0x10000 and VirtualGrid 0x200 with 0x2000000. One mask
    /// can select both kinds.
    /// </summary>
    public enum Enm_CorrectOption
    {
        Enm_CorrectOp_Null = 0,
        Enm_CorrectOp_HW_PreOffset = 0x00000001,
        Enm_CorrectOp_HW_PostOffset = 0x00000002,
        Enm_CorrectOp_HW_Gain = 0x00000004,
        Enm_CorrectOp_HW_Defect = 0x00000010,
        Enm_CorrectOp_HW_Ghost = 0x00000020,
        Enm_CorrectOp_HW_Lag = 0x00000040,
        Enm_CorrectOp_HW_MicroPhony = 0x00000080,
        Enm_CorrectOp_HW_GridRemoval = 0x00000100,
        Enm_CorrectOp_HW_VirtualGrid = 0x00000200,
        Enm_CorrectOp_SW_PreOffset = 0x00010000,
        Enm_CorrectOp_SW_PostOffset = 0x00020000,
        Enm_CorrectOp_SW_Gain = 0x00040000,
        Enm_CorrectOp_SW_Defect = 0x00100000,
        Enm_CorrectOp_SW_Ghost = 0x00200000,
        Enm_CorrectOp_SW_Lag = 0x00400000,
        Enm_CorrectOp_SW_MicroPhony = 0x00800000,
        Enm_CorrectOp_SW_GridRemoval = 0x01000000,
        Enm_CorrectOp_SW_VirtualGrid = 0x02000000,
    }
    /// <summary>
    /// Values 1 to 9 come in groups of three sizes (1K, 4K, 8K) for 16, 12 and 14 bits in that
    /// order. Values 10 and 11 add the larger 16-bit sizes.
    /// </summary>
    public enum Enm_DataPacketSize
    {
        Enm_DataPacketSize_1K_16bit = 1,
        Enm_DataPacketSize_4K_16bit = 2,
        Enm_DataPacketSize_8K_16bit = 3,
        Enm_DataPacketSize_1K_12bit = 4,
        Enm_DataPacketSize_4K_12bit = 5,
        Enm_DataPacketSize_8K_12bit = 6,
        Enm_DataPacketSize_1K_14bit = 7,
        Enm_DataPacketSize_4K_14bit = 8,
        Enm_DataPacketSize_8K_14bit = 9,
        Enm_DataPacketSize_16K_16bit = 10,
        Enm_DataPacketSize_32K_16bit = 11,
    }
    public enum Enm_DetectorSleepMode
    {
        Enm_DetectorSleepMode_Normal = 0,
        Enm_DetectorSleepMode_Deep = 1,
    }
    public enum Enm_DetectorState
    {
        Enm_State_Unknown = 0,
        Enm_State_Ready = 1,
        Enm_State_Busy = 2,
        Enm_State_Sleeping = 3,
    }
    public enum Enm_DriveMode
    {
        Enm_DriveMode_Single = 0,            //单采模式
        Enm_DriveMode_Dual = 1,
        Enm_DriveMode_Dual2 = 2,
    }

    public enum Enm_DynaFlag
    {
        Enm_DynaFlag_Static = 0,
        Enm_DynaFlag_Dynamic = 1,
    }

    public enum Enm_EthernetProtocol
    {
        Enm_Ethernet_UDP = 0,
        Enm_Ethernet_TCP = 1,
    }

    public enum Enm_EventLevel
    {
        Enm_EventLevel_Info = 0,
        Enm_EventLevel_Warn = 1,
        Enm_EventLevel_Error = 2,
        Enm_EventLevel_Notify = 3,
    }
    /// <summary>
    /// Manual, AEC and Manual2 are single bits, while every mode from Pulse onward has 0x80 set
    /// (128 to 132). Testing the 0x80 bit tells the two groups apart.
    /// </summary>
    public enum Enm_ExpMode
    {
        Enm_ExpMode_Null = 0,              //空的曝光模式
        Enm_ExpMode_Manual = 1,            //手动曝光
        Enm_ExpMode_AEC = 2,               //自动曝光
        Enm_ExpMode_Manual2 = 4,
        Enm_ExpMode_Pulse = 128,           //Pulse模式,
        Enm_ExpMode_Continous = 129,       //Continous模式，
        Enm_ExpMode_Linewise = 130,        //linewise模式
        Enm_ExpMode_Flush = 131,           //flush模式
        Enm_ExpMode_Swap = 132,            //swap模式
    }
    /// <summary>
    /// All values fit in one byte, and 255, the largest byte value, marks no device. The two
    /// ConfigType members share this enum with the device types.
    /// </summary>
    public enum Enm_FW_DeviceType
    {
        Enm_FW_DeviceType_MainFPGA = 1,
        Enm_FW_DeviceType_ReadFPGA1 = 2,
        Enm_FW_DeviceType_ReadFPGA2 = 3,
        Enm_FW_DeviceType_ControlBox = 4,
        Enm_FW_DeviceType_MCU1 = 16,
        Enm_FW_DeviceType_ProdCtrlBox = 18,
        Enm_FW_DeviceType_iAECBox = 19,
        Enm_FW_DeviceType_Dongle = 20,   //dongle update
        Enm_FW_ConfigType_FactoryROM = 192,
        Enm_FW_ConfigType_ShockSensorROM = 193,
        Enm_FW_DeviceType_AllInOne = 240,
        Enm_FW_DeviceType_WebApp = 241,
        Enm_FW_DeviceType_None = 255,
    }

    /// <summary>
    /// As in Enm_CorrectOption, each software value is its hardware bit shifted left by 16: HW_AT 4
    /// pairs with 262144 and HW_BT 8 with 524288. HW_ST has no software counterpart.
    /// </summary>
    public enum Enm_FacCorrectOption
    {
        Enm_FacCorrectOp_NULL = 0,
        Enm_FacCorrectOp_HW_ST = 1,
        Enm_FacCorrectOp_HW_AT = 4,
        Enm_FacCorrectOp_HW_BT = 8,
        Enm_FacCorrectOp_SW_AT = 262144,
        Enm_FacCorrectOp_SW_BT = 524288,
    }
    public enum Enm_FacMapMethod
    {
        Enm_FacMapMethod_Without = 0,
        Enm_FacMapMethod_Shared = 1,         //共享映射
        Enm_FacMapMethod_Exclusive = 2,      //独占映射
        Enm_FacMapMethod_Shared_II = 3,
        Enm_FacMapMethod_Exclusive_II = 4,
    }
    /// <summary>
    /// Members are not listed in numeric order (17 comes before 10), and hex and decimal literals
    /// are mixed. Lookups by value or by name are unaffected, since every value is written out.
    /// </summary>
    public enum Enm_FileTypes
    {
        Enm_File_Offset = 1,
        Enm_File_Gain = 2,
        Enm_File_Defect = 4,
        Enm_File_Lag = 5,
        Enm_File_GridRemoval = 6,
        Enm_File_CertiFile = 7,
        Enm_File_MultiEnergyOffset = 17,
        Enm_File_FactoryGain = 10,
        Enm_File_FactoryDefect = 11,
        Enm_File_DT = 12,
        Enm_File_AT = 13,
        Enm_File_ArmLog = 0xa0, //160 --- 收集armlog文件
        Enm_File_Firmware = 0xa1, //161 --- 升级/回退固件
        Enm_File_CustomFile = 0xa2,
        Enm_File_iAECRegionFile = 0xa3,
        Enm_File_TFT = 0xa4,//164
        Enm_File_WifiCountryCodeDB = 0xa5, //165 --- wifi国家码
        Enm_File_CalibCfg = 0xA6,//166
        Enm_File_FactoryConfigFile = 0xA8,//168
        Enm_File_License = 0xB0, //176 --- 激活文件
        Enm_File_BinningOffset = 0xf1, //241 
        Enm_File_BinningGain = 242,  //0xf2 
        Enm_File_BinningDefect = 0xf4,//244
    }
    public enum Enm_FluroSync
    {
        Enm_FluroSync_FreeRun = 0,                  //FreeRun模式
        Enm_FluroSync_SyncIn = 1,                   //同步IN Trigger模式
        Enm_FluroSync_SyncOut = 2,                  //同步Out Trigger模式
        Enm_FluroSync_SyncIn_Clk = 3,               //同步In Trigger模式（带时钟）
    }
    public enum Enm_FreesyncSubFlow
    {
        Enm_FreesyncSubFlow_Reserved = 0,
        Enm_FreesyncSubFlow_NFNR = 1,
        Enm_FreesyncSubFlow_FFNR = 2,
        Enm_FreesyncSubFlow_3 = 3,
        Enm_FreesyncSubFlow_4 = 4,
        Enm_FreesyncSubFlow_5 = 5,
    }
    public enum Enm_FullWell
    {
        Enm_FullWell_0 = 0,
        Enm_FullWell_1 = 1,
        Enm_FullWell_2 = 2,
        Enm_FullWell_3 = 3,
    }
    public enum Enm_FwUpgradeMethod
    {
        Enm_FwUpgradeMethod_Recover = 0,
        Enm_FwUpgradeMethod_Differences = 1,
    }
    /// <summary>
    /// Here Post is 1 and Pre is 2, the reverse of the bit order of PreOffset and PostOffset in
    /// Enm_CorrectOption, so the two enums cannot be converted by casting.
    /// </summary>
    public enum Enm_HWOffsetType
    {
        Enm_OffsetType_Null = 0,
        Enm_OffsetType_Post = 1,
        Enm_OffsetType_Pre = 2,
    }

}
