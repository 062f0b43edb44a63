/*
 * Declares the fixed-layout structs and integer enums used to pass values between managed code and
 * an unmanaged interface. The structs cover enum entries, error text, command parameters, raw data
 * blocks, variants and images. Each struct uses sequential layout with one-byte packing, so fields
 * sit in declaration order with no padding and may be unaligned. Strings travel as fixed-size
 * inline buffers and pointers as IntPtr, so the structs hold addresses rather than managed copies
 * of the data behind them. The enums use int as their underlying type and give every member an
 * explicit number, which is what is stored whenever a member is cast or marshaled.
 */
using System;
using System.Runtime.InteropServices;

/***********************************************************************
    此文件有常用C#封装类，可根据实际功能进行扩充
***********************************************************************/

namespace iDetector
{
    /// <summary>
    /// With Pack = 1 and the default ANSI character set, the marshaled size is 4 + 128 + 256 = 388
    /// bytes: the int, then two inline character buffers. Changing a SizeConst or reordering fields
    /// changes that size and every later offset, so unmanaged data of this shape would no longer
    /// line up. Marshal.SizeOf(typeof(EnumItem)) gives the figure to check against.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct EnumItem
    {
        /// <summary>
        /// This field sits at offset 0. With one-byte packing, strName starts right after it at
        /// offset 4 and strDescription at offset 132.
        /// </summary>
        public int nVal;

        /// <summary>
        /// ByValTStr copies the text into a fixed 128-byte buffer. When marshaled outward, a longer
        /// string is cut short and the last slot keeps the terminating null, so at most 127
        /// characters survive. When marshaled back, the string ends at the first null.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public String strName;

        /// <summary>
        /// The same rule applies with a 256-byte buffer: at most 255 characters plus the
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String strDescription;
    };

    /// <summary>
    /// Laid out as a 4-byte code followed by two 256-byte inline buffers, for 516 bytes in all
    /// under one-byte packing. strDescription starts at offset 4 and strSolution at offset 260, and
    /// each keeps at most 255 characters after truncation.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct ErrorInfo
    {
        public int nErrorCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String strDescription;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public String strSolution;
    };

    //参数类型
    public enum IRAY_PARAM_TYPE
    {
        /// <summary>
        /// Only 0 and 100 are named. Any other number cast to IRAY_PARAM_TYPE is still legal C#,
        /// but it matches neither member.
        /// </summary>
        IPT_VARIANT = 0,	//标量
        IPT_BLOCK = 100,	//结构体(数组)
    };

    //标量类型
    public enum IRAY_VAR_TYPE
    {
        /// <summary>
        /// These numbers are what the vt field of IRayVariant stores. Renumbering them changes the
        /// value written for each kind.
        /// </summary>
        IVT_INT = 0,		//int类型
        IVT_FLT = 1,		//浮点类型
        IVT_STR = 2,		//字符串类型
    };

    /// <summary>
    /// var and blc are laid out one after the other rather than overlapped, so the struct always
    /// reserves room for both. The size is 4 bytes for pt, plus the marshaled size of IRayVariant,
    /// plus 8 or 12 bytes for IRayDataBlock depending on pointer width.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct IRayCmdParam
    {
        /// <summary>
        /// pt is 4 bytes at offset 0, because the enum's underlying type is int. Its two members
        /// name a scalar and a block, matching the var and blc fields that follow.
        /// </summary>
        public IRAY_PARAM_TYPE pt;
        public IRayVariant var;
        public IRayDataBlock blc;
    };

    /// <summary>
    /// Holds a count and an address: 8 bytes in a 32-bit process and 12 in a 64-bit one, since
    /// IntPtr follows the process pointer width. With one-byte packing, pData starts at offset 4
    /// with no padding, even where that leaves it unaligned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct IRayDataBlock
    {
        /// <summary>
        /// As a UInt32 the count tops out at 4,294,967,295 and cannot be negative.
        /// </summary>
        public UInt32 uBytes;
        /// <summary>
        /// Only the address is stored, so copying or marshaling this struct copies the pointer
        /// value and not the bytes it points to. That memory lies outside the garbage collector and
        /// has to be read with Marshal methods such as Marshal.Copy while it is still valid.
        /// </summary>
        public IntPtr pData;
    };

    /// <summary>
    /// Three 4-byte ints come first, so pData sits at offset 12. propList follows at offset 16 in a
    /// 32-bit process or 20 in a 64-bit one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct IRayImage
    {
        public int nWidth;
        public int nHeight;
        public int nBytesPerPixel;
        /// <summary>
        /// Copying an IRayImage copies this address, not the pixels. Two copies of the struct
        /// therefore refer to the same unmanaged buffer.
        /// </summary>
        public IntPtr pData;
        /// <summary>
        /// propList is embedded by value, so whatever IRayVariantMap marshals to is added to the
        /// size of IRayImage and must line up with the unmanaged layout too.
        /// </summary>
        public IRayVariantMap propList;	//图像属性，可查询和使用内置参数：Enm_ImageTag
    };

    /// <summary>
    /// vt is a 4-byte IRAY_VAR_TYPE, and val follows immediately at offset 4 under one-byte
    /// packing. The struct's total size is 4 plus the marshaled size of IRayVariantVal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //设置字节对齐
    public struct IRayVariant
    {
        public IRAY_VAR_TYPE vt;
        public IRayVariantVal val;
    };

    //常量
    public enum Enm_IDCCorrMode
    {	//IDC校正方式
        /// <summary>
        /// Only 0 and 1 are named, so a zero-initialized field of this type reads as
        /// Enm_IDCCorrMode_Immutable.
        /// </summary>
        Enm_IDCCorrMode_Immutable = 0,  //不可变
        Enm_IDCCorrMode_Alterable = 1,  //可变
    };

    /// <summary>
    /// The pixel counts 1 and 16 appear only in the member names; the stored values are 0 and 1.
    /// The number therefore cannot stand in for the count.
    /// </summary>
    public enum Enm_IDCCreateTemplMethod
    {	//模板生成方式
        Enm_IDCCreateTemplMethod_Mean1Pixels = 0,
        Enm_IDCCreateTemplMethod_Mean16Pixels = 1,
    };

    /// <summary>
    /// The three rotations are 1, 2 and 3 here, while Enm_ImgAdjMethod numbers the same rotations
    /// 3, 4 and 5. Casting between the two enums therefore changes the meaning.
    /// </summary>
    public enum Enm_IDCRegionAdjMethod
    {	//IDC区域变换
        Enm_IDCRegionAdjMethod_NULL = 0,
        Enm_IDCRegionAdjMethod_ClockwiseRotate90 = 1,
        Enm_IDCRegionAdjMethod_ClockwiseRotate180 = 2,
        Enm_IDCRegionAdjMethod_AnticlockwiseRotate90 = 3,
    };

    /// <summary>
    /// Each named count equals its value (3, 5 or 9), so casting to int yields the region count
    /// directly. Undefined is 0, and any other number has no name.
    /// </summary>
    public enum Enm_IDCRegionType
    {	//IDC区数目
        Enm_IDCRegion_Undefined = 0,
        Enm_IDCRegion_Three = 3,
        Enm_IDCRegion_Five = 5,
        Enm_IDCRegion_Full = 9,
    };

    /// <summary>
    /// Codes reach up to 24 bits, from 0x0100 to 0xFFFFFF (16,777,215), which still fits in the int
    /// underlying type. The larger ones use the third byte, such as 0xC50000, or combine bytes, as
    /// in 0x270100.
    /// </summary>
    public enum Enm_IDCRequest
    {	//IDC校正请求
        Enm_IDCRequest_NULL = 0x0000,				//None IDC correction request

        //IDC分区
        Enm_IDCRequest_RegionChnlSelect = 0x0100,		//选择区域数目和通道
        Enm_IDCRequest_ThresholdSetting = 0x0200,		//IDC门限设置
        Enm_IDCRequest_SensitivitySetting = 0x0500,		//IDC点灵敏度设置

        //IDC内部命令
        Enm_IDCRequest_SensitivityQuery = 0x0600,		//IDC点灵敏度查询
        /// <summary>
        /// Some settings in the 0x07xx block have a query in the 0x08xx block with the same low
        /// byte, for example 0x0704 and 0x0804. Not all do: preset gray pairs 0x0701 with 0x0802,
        /// and the coefficient array pairs 0x0703 with 0x0801. Look each code up by name rather
        /// than adding 0x0100.
        /// </summary>
        Enm_IDCRequest_GeneralCoeffSetting = 0x0700,	//IDC通用自适应系数设置
        Enm_IDCRequest_PresetGraySetting = 0x0701,		//时间预设模式图像灰度设置
        Enm_IDCRequest_PresetDoseSetting = 0x0702,		//剂量预设模式图像剂量设置
        Enm_IDCRequest_CorrFactorSetting = 0x0703,		//系数阵列设置
        Enm_IDCRequest_SensFactorSetting = 0x0704,		//灵敏度场设置
        Enm_IDCRequest_ReguFactorSetting = 0x0706,		//规正系数设置
        Enm_IDCRequest_FacCorrFactorSetting = 0x0707,	//放大模式系数设置
        Enm_IDCRequest_DyCorrFactorSetting = 0x0708,	//动态校正系数设置
        Enm_IDCRequest_DyFacCorrFactorSetting = 0x0709,	//动态放大校正系数设置
        Enm_IDCRequest_DyReguFactorSetting = 0x070A,	//动态规正系数设置

        Enm_IDCRequest_GeneralCoeffQuery = 0x0800,		//IDC通用自适应系数查询
        /// <summary>
        /// Members are not declared in numeric order: 0x0C00 and 0x0D00 appear before 0x0801.
        /// Declaration order says nothing about value order.
        /// </summary>
        Enm_IDCRequest_CtrlBoxRomSetting = 0x0C00,		//控制盒Rom存储
        Enm_IDCRequest_CtrlBoxRomQuery = 0x0D00,		//控制盒Rom查询
        Enm_IDCRequest_CorrFactorQuery = 0x0801,		//系数阵列查询
        Enm_IDCRequest_PresetGrayQuery = 0x0802,		//时间预设模式图像灰度查询
        Enm_IDCRequest_PresetDoseQuery = 0x0803,		//剂量预设模式图像剂量查询
        Enm_IDCRequest_SensFactorQuery = 0x0804,		//灵敏度场查询
        Enm_IDCRequest_ThresholdQuery = 0x0805,			//IDC预设门限查询
        Enm_IDCRequest_ReguFactorQuery = 0x0806,		//规正系数查询
        Enm_IDCRequest_FacCorrFactorQuery = 0x0807,		//放大模式系数查询
        Enm_IDCRequest_DyCorrFactorQuery = 0x0808,		//动模校正系数查询
        Enm_IDCRequest_DyFacCorrFactorQuery = 0x0809,	//动态放大校正系数
        Enm_IDCRequest_RegionSelModeSetting = 0x0A01,	//区域选择方式设置
        Enm_IDCRequest_RegionSelModeQuery = 0x0B01,		//区域选择方式查询
        Enm_IDCRequest_KVCorrectModeQuery = 0x1400,		//KV修正系数查询
        Enm_IDCRequest_Mean16PixelRegionChnlSelect = 0x530000,	//选择16位像素通道和区域

        //IDC状态控制
        Enm_IDCRequest_ActivePanelIDC = 0xC50000,		//激活探测器IDC        
        Enm_IDCRequest_DeactivePanelIDC = 0xC60000,		//休眠探测器IDC
        /// <summary>
        /// Requesting and releasing control share the top byte 0x27 and differ only in the middle
        /// byte: 0x270000 versus 0x270100.
        /// </summary>
        Enm_IDCRequest_IDCCtrlRequest = 0x270000,		//申请IDC控制权
        Enm_IDCRequest_IDCCtrlRelease = 0x270100,		//释放IDC控制权
        /// <summary>
        /// IDLE has all 24 low bits set, which keeps it distinct from Enm_IDCRequest_NULL at 0 and
        /// from every other code here.
        /// </summary>
        Enm_IDCRequest_IDLE = 0xFFFFFF,					//IDLE
        Enm_IDCRequest_RegionSelectQuery = 0x1600,		//长宽符合度查询
    };

    /// <summary>
    /// States run from 0 to 5 with no gaps, so a zero-initialized field of this type reads as
    /// Enm_IDCState_Deactived.
    /// </summary>
    public enum Enm_IDCState
    {	//IDC状态
        Enm_IDCState_Deactived = 0,	//空闲
        Enm_IDCState_DevOffline = 1,	//设备离线
        Enm_IDCState_UnRequested = 2,	//未请求控制权
        Enm_IDCState_UnInitialized = 3,
        Enm_IDCState_Busy = 4,	//忙
        Enm_IDCState_Ready = 5,	//完成
    };

    public enum Enm_ImageEnergyType
    {	//图像能量类型
        /// <summary>
        /// Normal is 0, so a zero-initialized field of this type means the normal energy type.
        /// </summary>
        Enm_ImageEnergy_Normal = 0,
        Enm_ImageEnergy_Energy1 = 1,
        Enm_ImageEnergy_Energy2 = 2,
    };

    public enum Enm_ImageTag
    {	//图像属性
        /// <summary>
        /// The values from 256 to 306 match the baseline TIFF tag numbers, for example 256 for
        /// width, 257 for height and 306 for date-time. The gaps between them (260, 261, 263 to
        /// 269, and so on) have no name here.
        /// </summary>
        Enm_ImageTag_Width = 256,
        Enm_ImageTag_Height = 257,
        Enm_ImageTag_BitsPerSample = 258,
        Enm_ImageTag_Compression = 259,
        Enm_ImageTag_PhotoMetric = 262,
        Enm_ImageTag_Description = 270,
        Enm_ImageTag_Maker = 271,
        Enm_ImageTag_Model = 272,
        Enm_ImageTag_StripOffsets = 273,
        Enm_ImageTag_Orientation = 274,
        Enm_ImageTag_SamplePerPixel = 277,
        Enm_ImageTag_RowsPerStrip = 278,
        Enm_ImageTag_StripByteCounts = 279,
        Enm_ImageTag_XResolution = 282,
        Enm_ImageTag_YResolution = 283,
        Enm_ImageTag_ResolutionUnit = 296,
        Enm_ImageTag_Software = 305,
        Enm_ImageTag_DateTime = 306,
        /// <summary>
        /// The next block starts at 0x8001 (32,769) and runs in steps of one up to 0x8022, well
        /// above the TIFF-numbered block.
        /// </summary>
        Enm_ImageTag_FrameNo = 0x8001,
        Enm_ImageTag_Temperature = 0x8002,
        Enm_ImageTag_RealFrequency = 0x8003,
        Enm_ImageTag_ExposureDelay = 0x8004,
        Enm_ImageTag_AcquireTime = 0x8005,
        Enm_ImageTag_KV = 0x8006,
        Enm_ImageTag_MA = 0x8007,
        Enm_ImageTag_MS = 0x8008,
        Enm_ImageTag_SID = 0x8009,
        Enm_ImageTag_Dose = 0x800A,
        Enm_ImageTag_ExposureLine = 0x800B,
        Enm_ImageTag_CorrectFlag = 0x800C,
        Enm_ImageTag_BinningMode = 0x800D,
        Enm_ImageTag_XRayWindow = 0x800E,
        Enm_ImageTag_FrameRate = 0x800F,
        Enm_ImageTag_BodyPartSection = 0x8010,
        Enm_ImageTag_BodyPart = 0x8011,
        Enm_ImageTag_DoseRate = 0x8012, //图像剂量率，单位 uGy/s
        Enm_ImageTag_AvgValue = 0x8013, //图像各点平均值，提供测试人员进行误差计算用, 此值不能用于表征图像灰度
        Enm_ImageTag_CenterValue = 0x8014, //图像像素中值，5x5区域内25个值的中值, 此值不能用于表征图像灰度
        Enm_ImageTag_ImageQualityNG = 0x8015, //0为合格图像，不行则为不合格
        Enm_ImageTag_LagPositionNG = 0x8016, //已经废弃不使用
        Enm_ImageTag_iRayProductNO = 0x8017, //爱瑞光电生产编号,20+10位以上编码
        Enm_ImageTag_ExposureStatus = 0x8018, //曝光过程中的状态码
        Enm_ImageTag_ImageID = 0x8019, //图像ID
        Enm_ImageTag_EnergyIndex = 0x801A, //能量类型，键值用 Enm_ImageEnergyType 枚举
        Enm_ImageTag_iAECLines = 0x801B, //图像阵列有效区域行数
        Enm_ImageTag_ImageEncrypt = 0x801C, //图像是否加密:0未加密; 1:已加密
        Enm_ImageTag_IdcActivePosAvgValue = 0x801D, //IDC激活位置图像像素平均值
        /// <summary>
        /// These two members are spelled with the prefix Enm_ImageTage_. References to them must
        /// use that exact form.
        /// </summary>
        Enm_ImageTage_ExternalInputLoData = 0x801E,
        Enm_ImageTage_ExternalInputHiData = 0x801F,
        Enm_ImageTag_SlipRing_CoderPoition = 0x8020,
        Enm_ImageTag_SlipRing_HomePulse = 0x8021,
        Enm_ImageTag_SlipRing_InputPulseCnt = 0x8022,
        /// <summary>
        /// The last block starts at 0xA002 (40,962) and runs to 0xA00D. 0xA000 and 0xA001 are not
        /// named.
        /// </summary>
        Enm_ImageTag_FirmwareVer = 0xa002,
        Enm_ImageTag_SoftwareVer = 0xa003,
        Enm_ImageTag_FpdSerialNo = 0xa004,	//探测器序列号，配合灰度的温度读取确保是同一个探测器的数据         
        Enm_ImageTag_Filter = 0xa005,
        Enm_ImageTag_CheckID = 0xa006,
        Enm_ImageTag_PatientID = 0xa007,
        Enm_ImageTag_PatientName = 0xa008,
        Enm_ImageTag_PatientGender = 0xa009,
        Enm_ImageTag_PatientAge = 0xa00A,
        Enm_ImageTag_PatientWeight = 0xa00B,
        Enm_ImageTag_PatientHeight = 0xa00C,
        Enm_ImageTag_PatientSize = 0xa00D,
    };

    /// <summary>
    /// The eight values 0 to 7 have no gaps, so a check 0 &lt;= v &lt;= 7 accepts exactly the named
    /// members.
    /// </summary>
    public enum Enm_ImgAdjMethod
    {	//图像变换方式枚举
        Enm_ImgAdjMethod_NULL = 0,
        Enm_ImgAdjMethod_HorizontalFlip = 1,	//水平翻转
        Enm_ImgAdjMethod_VerticalFlip = 2,	//垂直翻转
        Enm_ImgAdjMethod_ClockwiseRotate90 = 3,	//顺时针旋转90°
        Enm_ImgAdjMethod_ClockwiseRotate180 = 4,	//顺时针旋转180°
        Enm_ImgAdjMethod_AnticlockwiseRotate90 = 5,	//逆时针旋转90°
        Enm_ImgAdjMethod_BackslashFlip = 6,	//反斜杠翻转
        Enm_ImgAdjMethod_SlashFlip = 7,	//斜杠翻转
    };

    public enum Enm_ImgChType
    {	//图像通道类型
        Enm_ImgCh_Ethernet = 0,	//网口
        Enm_ImgCh_Cameralink = 1,	//Cameralink
        Enm_ImgCh_GigeVision = 2,
    };

    public enum Enm_InnerSubFlow
    {	//采集器内发起的情况下的子流程
        Enm_InnerSubFlow_ClearAcq = 0,	//清空采集，会驱动采集图片，采集大于1帧时仅丢弃头几帧图像
        Enm_InnerSubFlow_CycleAcq = 1,	//循环采集，不会出发采集动作，仅采集大于1帧的图像数据
    };

    public enum Enm_IntegrationMethod
    {	//积分方式
        Enm_IntegrationMethod_Normal = 0,	//正常积分
        Enm_IntegrationMethod_MFS = 1,	//多段积分
        Enm_IntegrationMethod_MFSA = 2,	//多段积分平均
    };

    /// <summary>
    /// Null is 0, so a zero-initialized field of this type holds Enm_LicenseKeyMode_Null.
    /// </summary>
    public enum Enm_LicenseKeyMode
    {	//授权码方式
        Enm_LicenseKeyMode_Null = 0,
        Enm_LicenseKeyMode_PCID = 1,	//PCID方式授权
        Enm_LicenseKeyMode_UserCode = 2,
        Enm_LicenseKeyMode_DetSN = 3,
        Enm_LicenseKeyMode_BachID = 4,
    };

    /// <summary>
    /// Values rise from Debug at 0 to Always at 4. An integer comparison such as level &gt;=
    /// Enm_LogLevel_Warn therefore selects Warn, Error and Always.
    /// </summary>
    public enum Enm_LogLevel
    {	//日志等级
        Enm_LogLevel_Debug = 0,	//常规级别，一般不记录日志
        Enm_LogLevel_Info = 1,	//重要日志级别
        Enm_LogLevel_Warn = 2,	//错误日志级别
        Enm_LogLevel_Error = 3,	//出现影响业务逻辑的异常时记录日志1
        Enm_LogLevel_Always = 4,	//强制日志级别，除非强制设置日志级别，否则该级别的信息不会出现，需要云监管
    };

    public enum Enm_MultiEnergy_Process
    {	//多能量处理
        Enm_MultiEnergy_Process_None = 0,	//无特殊处理
        Enm_MultiEnergy_Process_Fusion = 1,	//数据融合30+30 = 40 + 40
    };

    /// <summary>
    /// The numbers do not follow speed: 100M is 5, while 1G is 1 and 10G is 4, so comparing values
    /// does not compare bandwidth. 0 has no name, yet it is what a zero-initialized field of this
    /// type holds.
    /// </summary>
    public enum Enm_NetworkBand
    {	//网络速率
        Enm_NetworkBand_1G = 1,	//1000Mbps
        Enm_NetworkBand_2_5G = 2,	//2500Mbps
        Enm_NetworkBand_5G = 3,	//5000Mbps
        Enm_NetworkBand_10G = 4,	//10000Mbps
        Enm_NetworkBand_100M = 5,	//100Mbps
    };

    public enum Enm_NetworkInterface
    {	//网络接口
        Enm_NetworkInterface_Unknown = 0,	//未知类型
        Enm_NetworkInterface_Cable = 1,	//有线
        Enm_NetworkInterface_Wifi = 2,	//无线
    };

    public enum Enm_OutModeCapTrig
    {	//自触发输出方式
        Enm_OutModeCapTrig_X_ON = 0,	//X-ON模式
        Enm_OutModeCapTrig_Prep = 1,	//公共脉冲信号（自触发）
    };

    /// <summary>
    /// Ten consecutive values whose numbers match their names, so (Enm_PGA)n is named only for n
    /// from 0 to 9.
    /// </summary>
    public enum Enm_PGA
    {	//PGA倍数
        Enm_PGA_0 = 0,
        Enm_PGA_1 = 1,
        Enm_PGA_2 = 2,
        Enm_PGA_3 = 3,
        Enm_PGA_4 = 4,
        Enm_PGA_5 = 5,
        Enm_PGA_6 = 6,
        Enm_PGA_7 = 7,
        Enm_PGA_8 = 8,
        Enm_PGA_9 = 9,
    };

    public enum Enm_PrepCapMode
    {	//PREPMode模式下进行采集的方式
        Enm_PrepCapMode_ClearAcq = 0,	//清空采集，会驱动采集图片，采集大于1帧时仅丢弃头几帧图像
        Enm_PrepCapMode_Acq2 = 1,	//2次采集，不会出发采集动作，仅1次大于1帧的图像数据
    };

    //爱瑞探测器型号
    public enum Enm_ProdType
    {
        /// <summary>
        /// Values are declared out of numeric order: 1 and 6 appear late and 854 near the end, so
        /// position in the list carries no meaning, and Enum.GetValues returns them sorted by
        /// value. A model number that is not listed still casts without error, but Enum.IsDefined
        /// returns false for it and ToString gives the bare number.
        /// </summary>
        Enm_Prd_Mammo1012F = 11,    //Mammo1012F-乳腺
        Enm_Prd_NDT0505F = 12,      //NDT0505F-工业-无SPI、单体、自带固件
        Enm_Prd_Venu1417W = 22,     //Venu1417W-干涉
        Enm_Prd_Senu1417P = 28,     //Senu1417P
        Enm_Prd_Venu1717M2 = 29,    //Venu1717M2-干涉-无影像纵横标签
        Enm_Prd_Venu1417X = 24,     //Venu1417X-干涉
        Enm_Prd_Penu1417P = 25,     //Penu1417P-无影像信息
        Enm_Prd_Mars1417V = 32,     //Mars1417V4
        Enm_Prd_Penu1417P_plus = 33,    //Penu1417P-plus-影像标记
        Enm_Prd_Mars1717V = 37,     //Mars1717V
        Enm_Prd_Venu1717MF	= 38,   //Venu1717MF-干涉
        Enm_Prd_Sars1417 = 39,      //Sars1417
        Enm_Prd_Mars1417X = 42,     //Mars1417X
        Enm_Prd_Mars1717XU = 45,    //Mars1717XU-原Mars1717X仅SPI有差异
        Enm_Prd_Pluto0406X = 46,    //Pluto0406X-0.406平板足芯控制
        Enm_Prd_Mars1012V = 41,     //Mars1012V4
        Enm_Prd_Mercu1717V = 48,    //Mercu1717V
        Enm_Prd_Mercu1616TE = 49,   //Mercu1616TE
        Enm_Prd_Mercu1616VE = 50,   //Mercu1616VE
        Enm_Prd_Mars1717XF = 51,    //Mars1717XF
        Enm_Prd_Mars1417XF = 52,    //Mars1417XF
        Enm_Prd_Mars1717X = 53,     //Mars1717X
        Enm_Prd_Venu1717MN = 58,    //Venu1717MN
        Enm_Prd_Mars1417V2 = 59,    //Mars1417V2-厚膜
        Enm_Prd_Venu1012V = 60,     //Venu1012V-厚膜
        Enm_Prd_NDT1012MA = 61,     //NDT1012MA-假Venu1012V-机械壳厚膜干涉
        Enm_Prd_Mars1717V2 = 62,    //Mars1717V2-厚膜
        Enm_Prd_Jupi0810X = 63,     //Jupi0810X
        Enm_Prd_NDT1012M = 64,      //NDT1012M-改Jupi1012-机械壳
        Enm_Prd_NDT1616HE = 65,     //NDT1616HE-机械壳
        Enm_Prd_Jupi1012X = 66,     //Jupi1012X
        Enm_Prd_NDT0505J = 68,      //NDT0505J无芯片+无SPI
        Enm_Prd_Venu1717X = 72,     //Venu1717X
        Enm_Prd_Jupi0505X = 73,     //Jupi0505X
        Enm_Prd_Mercu1616TN = 75,   //Mercu1616TN
        Enm_Prd_Venu1717MX = 80,    //Venu1717MX
        Enm_Prd_Mars1417V3 = 85,    //Mars1417V3
        Enm_Prd_Pluto0900X = 87,    //Pluto0900X
        Enm_Prd_Venu1012VD = 88,    //Venu1012VD
        Enm_Prd_Venu1717XV = 91,    //Venu1717XV
        Enm_Prd_Mars1717V3 = 92,    //Mars1717V3
        Enm_Prd_Luna1417XM = 93,    //Luna1417XM
        Enm_Prd_Mercu1717V1 = 96,   //Mercu1717V1
        Enm_Prd_Pluto0900X1 = 97,   //Pluto0900X1
        Enm_Prd_NDT1012LA = 98,     //NDT1012LA
        Enm_Prd_Pluto0909X = 100,   //Pluto0909X
        Enm_Prd_Mars1417XM = 101,   //Mars1417XM
        Enm_Prd_Jupi0606X1 = 102,   //Jupi0606X1
        Enm_Prd_Pluto0600X = 104,   //Pluto0600X
        Enm_Prd_NDT1717M = 108,     //NDT1717ML-机械壳-PN3F-171615-K24-4 1E/X SPI
        Enm_Prd_NDT1417MA = 109,    //NDT1417MA-机械壳-PN3F-141414-K30 4 1C/X SPI
        Enm_Prd_Pluto0001X = 111,   //Pluto0001X
        Enm_Prd_Pluto1212X = 117,   //Pluto1212X
        Enm_Prd_Pluto1216X = 118,   //Pluto1216X
        Enm_Prd_Mars1717VS = 119,   //Mars1717VS
        Enm_Prd_Venu1717XS = 121,   //Venu1717XS
        Enm_Prd_Luna1013XE = 123,   //Luna1013XE
        Enm_Prd_NDT0900P = 125,     //NDT0900P
        Enm_Prd_Mars1417VK = 128,   //Mars1417VK
        Enm_Prd_NDT0505J1 = 130,    //NDT0505J1无芯片+无SPI
        Enm_Prd_NDT0406P = 131,     //NDT0406P
        Enm_Prd_NDT0203P = 132,     //NDT0203P
        Enm_Prd_Pluto0406X_CSM = 133,//Pluto0406X_CSM
        Enm_Prd_Jupi0506X = 135,    //Jupi0506X
        Enm_Prd_NDT0202M = 136,     //NDT0202M-机械壳
        Enm_Prd_INDUSTREX3025D = 142,//INDUSTREX3025D
        Enm_Prd_Mercu1717V2 = 156,  //Mercu1717V2
        Enm_Prd_Mercu1717V3 = 159,  //Mercu1717V3
        /// <summary>
        /// These entries carry the smallest numbers in the enum, 1 and 6, although they follow
        /// entries above 150.
        /// </summary>
        Enm_Prd_Venu1717F	= 1,    //Venu1717F-无SPI、单体、自带固件
        Enm_Prd_Mercu0909F = 6,     //Mercu0909F-无SPI、单体、自带固件
        Enm_Prd_NDT0909M = 56,      //NDT0909M-机械壳
        Enm_Prd_Jupi1717X = 47,     //Jupi1717X-镶嵌

        //NormalSync时序(垂直时序)
        Enm_Prd_Jupi0606X = 74,     //Jupi0606X
        Enm_Prd_Jupi1212X = 90,     //Jupi1212X
        Enm_Prd_Jupi1216X = 99,     //Jupi1216X
        Enm_Prd_Jupi0606ZO = 137,   //Jupi0606ZO
        Enm_Prd_Jupi1212ZO = 138,   //Jupi1212ZO
        Enm_Prd_Jupi0808ZO = 139,   //Jupi0808ZO
        Enm_Prd_Jupi0909X = 155,    //Jupi0909X

        Enm_Prd_Pluto0002X = 146,   //Pluto0002X
        Enm_Prd_NDT1417LA = 150,    //NDT1417LA
        Enm_Prd_Mars1724V = 153,    //Mars1724V
        Enm_Prd_Mercu1717XU = 160,  //Mercu1717XU
        Enm_Prd_NDT1717HE = 161,    //NDT1717HE
        Enm_Prd_Mercu1717HE = 164,  //Mercu1717HE
        Enm_Prd_Mercu1717HS = 165,  //Mercu1717HS
        Enm_Prd_Luna1012X = 166,    //Luna1012X
        Enm_Prd_NDT1013LA = 167,    //NDT1013LA

        Enm_Prd_NDT1616HE2 = 168,   //NDT1616HE2
        Enm_Prd_NDT0606HS = 169,    //NDT0606HS
        Enm_Prd_NDT0909HS = 170,    //NDT0909HS
        Enm_Prd_NDT1012HS = 171,    //NDT1012HS

        Enm_Prd_Mars1717X2 = 173,   //Mars1717X2
        Enm_Prd_Mars1417X2 = 174,   //Mars1417X2
        Enm_Prd_NDT1717HS = 177,    //NDT1717HS
        Enm_Prd_NDT1717M3 = 178,    //NDT1717M3
        Enm_Prd_Venu1748V = 152,    //Venu1748V
        Enm_Prd_Jupi1012XL = 175,   //Jupi1012XL

        Enm_Prd_Pluto0002XW = 179,  //Pluto0002XW
        Enm_Prd_Mercu1717DE = 180,  //Mercu1717DE
        Enm_Prd_NDT1717DE = 181,    //NDT1717DE
        Enm_Prd_Mercu0909X = 182,   //Mercu0909X      

        Enm_Prd_NDT1717IL = 184,    //NDT1717IL

        Enm_Prd_Mercu1717VE = 234,  //Mercu1717VE
        Enm_Prd_Mercu1717VN = 187,  //Mercu1717VN
        Enm_Prd_Mercu1717X = 188,   //Mercu1717X
        Enm_Prd_NDT1717M2 = 189,    //NDT1717M2
        Enm_Prd_NDT0303HS = 183,    //NDT0303HS
        Enm_Prd_NDT0506P = 185,     //NDT0506P

        Enm_Prd_Jupi1216XU = 191,   //Jupi1216XU

        Enm_Prd_Mercu1724V = 198,   //Mercu1724V
        Enm_Prd_NDT0208X = 195,     //NDT0208X
        Enm_Prd_Mercu1748V = 196,   //Mercu1748V

        Enm_Prd_NDT1003P = 206,     //NDT1003P
        Enm_Prd_NDT0606M = 202,     //NDT0606M        

        Enm_Prd_NDT0506PX = 208,    //NDT0506PX
        Enm_Prd_NDT0503P = 209,     //NDT0503P
        Enm_Prd_Venu1717XN = 210,   //Venu1717XN
        Enm_Prd_DTDI128_115 = 212,  //DTDI128_115
        Enm_Prd_DTDI1024_230 = 213, //DTDI1024_230
        Enm_Prd_NDT0002P = 214,     //NDT0002P

        Enm_Prd_NDT1503P = 215,     //NDT1503P

        Enm_Prd_Mercu0517X = 218,   //Mercu0517X
        Enm_Prd_Mercu0810X = 219,   //Mercu0810X
        Enm_Prd_Mercu0808X = 220,   //Mercu0808X
        Enm_Prd_Mercu0707X = 222,   //Mercu0707X

        Enm_Prd_Mercu1717V4 = 228,  //Mercu1717V4

        Enm_Prd_Pluto0000X = 229,   //Pluto0000X
        Enm_Prd_NDT1006P = 230,     //NDT1006P

        Enm_Prd_NDT0506PHS = 232,   //NDT0506PHS
        Enm_Prd_NDT1717X = 235,     //NDT1717X
        Enm_Prd_Pluto0909M = 239,   //Pluto0909M
        Enm_Prd_NDT1717X2 = 241,    //NDT1717X2

        Enm_Prd_DTDI512_230 = 245,  //DTDI512_230
        Enm_Prd_DTDI128_460 = 246,  //DTDI128_460

        Enm_Prd_NDT0303OX = 247,    //NDT0303OX
        Enm_Prd_NDT1724M = 248,     //NDT1724M
        Enm_Prd_NDT1748M = 249,     //NDT1748M
        Enm_Prd_Venu1717ZN = 250,   //Venu1717ZN
        Enm_Prd_Pluto1006X = 252,   //Pluto1006X

        Enm_Prd_Mars1717V5 = 255,   //Mars1717V5
        Enm_Prd_Mars1012P = 256,    //Mars1012P
        Enm_Prd_DTDI256_230 = 257,  //DTDI256_230

        Enm_Prd_Pluto0706X = 258,   //Pluto0706X
        Enm_Prd_Pluto0015X = 259,   //Pluto0015X

        Enm_Prd_Mercu0909X1 = 260,  //Mercu0909X1

        Enm_Prd_NDT1717LA = 270,    //NDT1717LA
        Enm_Prd_NDT1717BA = 272,    //NDT1717BA
        Enm_Prd_Luna1717U = 273,    //Luna1717U
        Enm_Prd_Jupi0808X = 274,    //Jupi0808X

        Enm_Prd_NDT1212P = 284,     //NDT1212P
        Enm_Prd_NDT0909P = 285,     //NDT0909P
        Enm_Prd_Mercu0810DE = 287,  //Mercu0810DE
        Enm_Prd_Mercu1417XM = 268,  //Mercu1417XM
        Enm_Prd_NDT1717MA = 288,    //NDT1717MA

        Enm_Prd_Mercu1724HE = 292,  //Mercu1724HE
        Enm_Prd_Jupi0707X = 293,    //Jupi0707X
        Enm_Prd_Mercu0606X1 = 294,  //Mercu0606X1
        Enm_Prd_NDT1717V5 = 299,    //NDT1717V5

        Enm_Prd_NDT1724HE = 301,    //NDT1724HE
        Enm_Prd_NDT1748HE = 302,    //NDT1748HE
        Enm_Prd_Mercu1724VE = 307,  //Mercu1724VE
        Enm_Prd_NDT0506X = 295,     //NDT0506X  

        /// <summary>
        /// 854 is the largest value in the enum, far above the values around 300 declared near it.
        /// </summary>
        Enm_Prd_DTDI128_400 = 854,  //DTDI128_400
        Enm_Prd_Mercu1717HX = 306,  //Mercu1717HX
        Enm_Prd_NDT1616M2 = 242,    //NDT1616M2
        Enm_Prd_Mercu2524HE = 300,  //Mercu2524HE
        Enm_Prd_NDT0203P_VSM = 310, //NDT0203P_VSM
    };

    public enum Enm_ReXferMode
    {	//补传方式，同一个探测器不建议在不同页进行切换     
        /// <summary>
        /// 0 marks that no mode is set, and it is also what a zero-initialized field of this type
        /// holds.
        /// </summary>
        Enm_ReXferMode_Null = 0,    //未设置模式
        Enm_ReXferMode_Packet = 1,	//包补传
        Enm_ReXferMode_Frame = 2,	//帧补传
    };

    public enum Enm_ScannedState
    {	//探测器可连入的状态
        Enm_ScannedState_NotFound = 0,
        Enm_ScannedState_Occupy = 1,	//被占用
        Enm_ScannedState_Standby = 2,	//可用  
    };

    public enum Enm_SignalLevel
    {	//信号电平
        Enm_SignalLevel_Low = 0,	//低电平
        Enm_SignalLevel_High = 1,	//高电平
    };

    /// <summary>
    /// The values are signed around Normal at 0. The sign gives the direction (negative for low,
    /// positive for high) and the magnitude, 1 or 2, gives the degree. Exception at -3 falls
    /// outside that pattern, so Math.Abs alone cannot rank it with the others.
    /// </summary>
    public enum Enm_SignalWarning
    {	//信号告警
        Enm_SignalWarning_Exception = -3,	//异常
        Enm_SignalWarning_LowLow = -2,	//过低
        Enm_SignalWarning_Low = -1,	//偏低
        Enm_SignalWarning_Normal = 0,	//正常
        Enm_SignalWarning_High = 1,	//偏高
        Enm_SignalWarning_HighHigh = 2,	//过高
    };

    public enum Enm_SoftwareSubFlow
    {	//软件发起的情况下的子流程
        Enm_SoftwareSubFlow_Normal = 0,	//采集指定帧的图像数据
        Enm_SoftwareSubFlow_OverlieAcq = 1,	//覆盖采集
    };

    public enum Enm_SubProductNo
    {	//子产品编号
        Enm_SubProductNo_GoS = 0,	//GoS闪烁体
        Enm_SubProductNo_CsI = 1,	//无封装
        Enm_SubProductNo_CsI400 = 2,
        Enm_SubProductNo_CsI550 = 3,	//厚55mg/cm2
        Enm_SubProductNo_CsI500 = 4,	//厚50mg/cm2
        Enm_SubProductNo_CsI600 = 5,	//厚60mg/cm2
        Enm_SubProductNo_CsICMOS1 = 6,	//CsICMOS乳腺机
        Enm_SubProductNo_Reserved7 = 7,	//保留
        Enm_SubProductNo_Reserved8 = 8,	//保留
        Enm_SubProductNo_Reserved9 = 9,	//保留
        Enm_SubProductNo_Reserved10 = 10,	//保留
    };

    /// <summary>
    /// Off is 0 and On is 1, so Convert.ToBoolean((int)value) maps them to false and true.
    /// </summary>
    public enum Enm_Switch
    {	//信号开关
        Enm_Off = 0,	//关
        Enm_On = 1,	//开
    };

    public enum Enm_SyncInClearFlow
    {	//采集器输入信号在清空流程下的行为
        Enm_SyncInClearFlow_Default = 0,	//默认设置
        Enm_SyncInClearFlow_JudgePulseWidth = 1,	//判断脉宽-单帧暗场控制-MAINPω保持低电平
        Enm_SyncInClearFlow_JudgePulseFrequency = 2,	//判断脉冲频率-单帧暗场控制-Pulsed持续输出脉冲信号
        Enm_SyncInClearFlow_JudgePulseWidthPushFirstDark = 3,	//判断暗场,保持MAINPω为低，持续输出脉冲信号 
    };

    public enum Enm_SyncWorkState
    {	//同步信号工作状态
        Enm_SyncWorkState_Unknown = 0,	//未知
        Enm_SyncWorkState_Ready = 1,
        Enm_SyncWorkState_Busy = 2,
    };

    public enum Enm_Temperature_State
    {	//温度状态
        Enm_Temperature_Normal = 0,	//正常
        Enm_Temperature_Warning = 1,	//异常
        Enm_Temperature_PowerOff = 2,	//过压
    };

    /// <summary>
    /// The values run from 0 to 13 with Null at 0, and the dual-energy entries form one contiguous
    /// run from 6 to 10.
    /// </summary>
    public enum Enm_Transaction
    {	//事务
        Enm_Transaction_Null = 0,
        Enm_Transaction_GainGen = 1,	//增益图生成
        Enm_Transaction_DefectGen = 2,	//缺陷图生成
        Enm_Transaction_LagGen = 3,	//本底滞后图生成
        Enm_Transaction_GridGen = 4,	//网格图生成
        Enm_Transaction_Stitching = 5,	//合成图像处理
        Enm_Transaction_DualEnergyAcq = 6,	//双能量采集 
        Enm_Transaction_DualEnergyOffsetGen = 7,	//双能量本底生成 
        Enm_Transaction_DualEnergyGainGen = 8,	//双能量增益图生成 
        Enm_Transaction_DualEnergyDefectGen = 9,	//双能量缺陷图生成 
        Enm_Transaction_DualEnergyGridGen = 10,	//双能量网格图生成   
        Enm_Transaction_FactoryGainGen = 11,	//厂内标定的增益图生成
        Enm_Transaction_FactoryDefectGen = 12,	//厂内标定的缺陷图生成
        Enm_Transaction_GainDefectOptimizeGen = 13,	//增益缺陷优化
    };

    /// <summary>
    /// The values run from 0 through 7 with no gaps.
    /// </summary>
    public enum Enm_TriggerMode
    {	//触发方式
        Enm_TriggerMode_Outer = 0,	//控制分为外触发和内采集
        Enm_TriggerMode_Inner = 1,
        Enm_TriggerMode_Soft = 2,	
        Enm_TriggerMode_Prep = 3,
        Enm_TriggerMode_Service = 4,
        Enm_TriggerMode_FreeSync = 5,
        Enm_TriggerMode_AED_DC = 6,
        Enm_TriggerMode_AED_AC = 7,
    };

    /// <summary>
    /// The values start at 1, so 0 is not a named threshold even though it is the default of a
    /// field of this type. Each step up names a larger dose, from 1 (5 uGy) to 8 (500 uGy).
    /// </summary>
    public enum Enm_TriggerThreshold
    {	//外触发号线加速阀值,单位为微戈瑞uGy
        Enm_TriggerThreshold_5uGy = 1,
        Enm_TriggerThreshold_20uGy = 2,
        Enm_TriggerThreshold_50uGy = 3,
        Enm_TriggerThreshold_100uGy = 4,
        Enm_TriggerThreshold_150uGy = 5,
        Enm_TriggerThreshold_200uGy = 6,
        Enm_TriggerThreshold_300uGy = 7,
        Enm_TriggerThreshold_500uGy = 8,
    };

    public enum Enm_Wifi_BandWidth
    {	//频宽设置
        Enm_Wifi_Band_HT20 = 0,
        Enm_Wifi_Band_HT40_Plus = 1,
        Enm_Wifi_Band_HT40_Minus = 2,
        Enm_Wifi_Band_HT80 = 3,
        Enm_Wifi_Band_HE80 = 4,
    };

    /// <summary>
    /// Values equal the channel numbers but jump from 13 to 36 and from 48 to 149. A loop over
    /// every int from 1 to 165 would therefore mostly hit unnamed values. Enum.GetValues returns
    /// only the 22 named ones.
    /// </summary>
    public enum Enm_Wifi_Channel
    {	//信道设置
        Enm_Wifi_Chnl_1 = 1,
        Enm_Wifi_Chnl_2 = 2,
        Enm_Wifi_Chnl_3 = 3,
        Enm_Wifi_Chnl_4 = 4,
        Enm_Wifi_Chnl_5 = 5,
        Enm_Wifi_Chnl_6 = 6,
        Enm_Wifi_Chnl_7 = 7,
        Enm_Wifi_Chnl_8 = 8,
        Enm_Wifi_Chnl_9 = 9,
        Enm_Wifi_Chnl_10 = 10,
        Enm_Wifi_Chnl_11 = 11,
        Enm_Wifi_Chnl_12 = 12,
        Enm_Wifi_Chnl_13 = 13,
        Enm_Wifi_Chnl_36 = 36,
        Enm_Wifi_Chnl_40 = 40,
        Enm_Wifi_Chnl_44 = 44,
        Enm_Wifi_Chnl_48 = 48,
        Enm_Wifi_Chnl_149 = 149,
        Enm_Wifi_Chnl_153 = 153,
        Enm_Wifi_Chnl_157 = 157,
        Enm_Wifi_Chnl_161 = 161,
        Enm_Wifi_Chnl_165 = 165
    };

    public enum Enm_Wifi_CountryCode
    {	//国家代码设置
        /// <summary>
        /// The country codes run from 0 to 45 with no gaps.
        /// </summary>
        Enm_Wifi_Country_CN = 0,		//中国
        Enm_Wifi_Country_DE = 1,		//德国
        Enm_Wifi_Country_FR = 2,		//法国
        Enm_Wifi_Country_GB = 3,		//英国
        Enm_Wifi_Country_HK = 4,		//香港
        Enm_Wifi_Country_IT = 5,		//意大利
        Enm_Wifi_Country_KR = 6,		//韩国
        Enm_Wifi_Country_NL = 7,		//荷兰
        Enm_Wifi_Country_RU = 8,		//俄罗斯
        Enm_Wifi_Country_US = 9,		//美国
        Enm_Wifi_Country_WW = 10,	//世界
        Enm_Wifi_Country_JP = 11,	//日本
        Enm_Wifi_Country_EU = 12,	//欧盟
        Enm_Wifi_Country_CA = 13,	//加拿大
        Enm_Wifi_Country_BR = 14,	//巴西
        Enm_Wifi_Country_MX = 15,	//墨西哥
        Enm_Wifi_Country_IN = 16,	//印度
        Enm_Wifi_Country_ID = 17,	//印尼
        Enm_Wifi_Country_TW = 18,	//台湾
        Enm_Wifi_Country_NP = 19,	//尼泊尔
        Enm_Wifi_Country_BD = 20,	//孟加拉国
        Enm_Wifi_Country_VN = 21,	//越南
        Enm_Wifi_Country_MY = 22,	//马来西亚
        Enm_Wifi_Country_PK = 23,	//巴基斯坦
        Enm_Wifi_Country_TR = 24,	//土耳其
        Enm_Wifi_Country_EG = 25,	//埃及
        Enm_Wifi_Country_AR = 26,	//阿根廷
        Enm_Wifi_Country_SG = 27,	//新加坡
        Enm_Wifi_Country_TH = 28,	//泰国
        Enm_Wifi_Country_PH = 29,	//菲律宾
        Enm_Wifi_Country_AU = 30,	//澳大利亚
        Enm_Wifi_Country_CO = 31,	//哥伦比亚
        Enm_Wifi_Country_PR = 32,	//波多黎各
        Enm_Wifi_Country_UA = 33,	//乌克兰
        Enm_Wifi_Country_LK = 34,	//斯里兰卡
        Enm_Wifi_Country_IR = 35,	//伊朗
        Enm_Wifi_Country_SA = 36,	//沙特阿拉伯
        Enm_Wifi_Country_ZA = 37,	//南非
        Enm_Wifi_Country_KE = 38,	//肯尼亚
        Enm_Wifi_Country_TZ = 39,	//坦桑尼亚
        Enm_Wifi_Country_GH = 40,	//加纳
        Enm_Wifi_Country_RS = 41,	//塞尔维亚
        Enm_Wifi_Country_DZ = 42,	//阿尔及利亚
        Enm_Wifi_Country_IL = 43,	//以色列
        Enm_Wifi_Country_MA = 44,	//摩洛哥
        Enm_Wifi_Country_AE = 45,	//阿联酋

        /// <summary>
        /// 0xFFFF (65,535) lies far outside the 0 to 45 run of country entries, so a range check
        /// over that run excludes it.
        /// </summary>
        Enm_Wifi_Country_ByLetter = 0xFFFF
    };

    public enum Enm_Wifi_Frequency
    {	//无线频段设置
        Enm_Wifi_Freq_2GHz = 0,
        Enm_Wifi_Freq_5GHz = 1
    };

    public enum Enm_Wifi_Security
    {	//Wifi安全认证设置
        Enm_Wifi_WPA_WPA2_PSK = 0,
        Enm_Wifi_WPA_PSK = 1,
        Enm_Wifi_WPA2_PSK = 2
    };

    public enum Enm_Wifi_TransmitPower
    {	//发射功率设置项
        /// <summary>
        /// Values equal the number in each name, from 8 to 18. 0 to 7 are unnamed, including the
        /// zero default.
        /// </summary>
        Enm_Wifi_TransmitPower_8 = 8,
        Enm_Wifi_TransmitPower_9 = 9,
        Enm_Wifi_TransmitPower_10 = 10,
        Enm_Wifi_TransmitPower_11 = 11,
        Enm_Wifi_TransmitPower_12 = 12,
        Enm_Wifi_TransmitPower_13 = 13,
        Enm_Wifi_TransmitPower_14 = 14,
        Enm_Wifi_TransmitPower_15 = 15,
        Enm_Wifi_TransmitPower_16 = 16,
        Enm_Wifi_TransmitPower_17 = 17,
        Enm_Wifi_TransmitPower_18 = 18
    };

    /// <summary>
    /// Value order does not follow image size: 1 is 1024x640, 8 is 3072x3072 and 11 is 1024x1024.
    /// The resolution must come from the member itself, not from arithmetic on its number.
    /// </summary>
    public enum Enm_Zoom
    {	//局部补采倍率，新产品不支持拉升
        Enm_Zoom_Null = 0,	//NULL
        Enm_Zoom_1024x640 = 1,	//1024x640
        Enm_Zoom_1024x320 = 2,	//pluto局部拉升8倍
        Enm_Zoom_1024x4 = 3,	//Mercu1616TN集成模式
        Enm_Zoom_1024x2 = 4,	//特殊点校正或触发点坐标查询
        Enm_Zoom_1024x1 = 5,	//单行外触发坐标
        Enm_Zoom_512x512 = 6,	//512x512
        Enm_Zoom_256x256 = 7,	//256x256
        Enm_Zoom_3072x3072 = 8,	//全采
        Enm_Zoom_2048x2048 = 9,	//单 2048x2048 A+B拼接
        Enm_Zoom_1536x1536 = 10,	//1536x1536
        Enm_Zoom_1024x1024 = 11,	//1024 * 1024    
        /// <summary>
        /// The last five values, 12 to 16, all have a width of 3072 and differ only in rows: 16,
        /// 32, 48, 72 and 144.
        /// </summary>
        Enm_Zoom_3072x16 = 12,	//3072x16
        Enm_Zoom_3072x32 = 13,	//3072x32采集
        Enm_Zoom_3072x48 = 14,	//3072x48采集
        Enm_Zoom_3072x72 = 15,	//3072x72采集
        Enm_Zoom_3072x144 = 16,	//3072x144采集
    };

}
