#region

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using AlgoBase;
using AlgoFoundation;
using AlgoNxpIMX8MM;
using AlgoPhy;
using AlgoPhy.FpgaDesign;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

#endregion

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN
{
    /// <summary> eFuse programming driver for the i.MX8M Nano. </summary>
    [Serializable]
    public class AlgoNxpIMX8MN : BaseAlgo, IDriverOperationQueue
    {
        #region Private Methods
        /// <summary>
        /// Continuity test is not supported by this driver.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>This method has to:
        /// Check that no DUT is fitted to the socket for either of the following reasons:
        ///
        /// - The DUT pins are physically connected to each other (for instance with a PCB trace). This
        /// could lead to the DUT working by accident.
        /// - Another device which works with the supply voltages that the DUT uses is already in the socket.
        /// This would lead to the DUT booting with the boot-up values from the other device.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            // Power is removed before the result is evaluated, so the socket is never left powered
            // after the check.
            PowerUp.Run();
            NxpJtagHelper.JtagReset();
            var jtagTapCount = NxpJtagHelper.JtagGetDapCount();
            PowerDown.Run();

            // ****** Evaluate Result ******
            var result = (jtagTapCount < 1);
            // The test passes only when no TAP answers after the reset. Any responding TAP means
            // something is in the socket or the pins are bridged, and the test fails.
            Logger.Info($" *** Dut {DutId}: ALGO-EST - End, --- >>> Result {result}  <<< --- *** ");

            return result;
        }
        #endregion

        #region JobProcess Enum
        /// <summary>Property JobBceProcessEnum gets an enumeration value of the current JobProcessEnum settings in this driver.</summary>
        public Enum JobBceProcessEnum { get; set; }
        #endregion JobProcess Enum

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoNxpIMX8MN()
        {
            // Populate Member variables with attribute information
            FamilyFlag = DriverFamilyFlag.NXP_8M_MINI;
            ReleaseStatus = DriverReleaseStatus.RELEASED;
            Manufacturer = ManufacturerList.Nxp;
            Keywords = "i.MX8M Nano eFUSE programming";
            AlgoTypeVersion = 1; // This is the driver code module version number to be bumped when driver interface changes, etc
            Version = 1; // Driver bumps for either mapping or process fix
            AlgoFlavor = 0x0; // Define Algorithm's flavor
            DeviceId = 45716;
            MemorySize = "8kbit";
            DevicePackage = "BGA486";
            AdapterListString = "110118"; // Comma separated list of possible test sockets to be used.
            Name = "i.MX8M Nano";
            DeviceMenuName = "IMX8MN4-VT";
            PartNamesString = "IMX8MN4-VT,IMX8MN1-VT,IMX8MN2-VT,IMX8MN3-VT,IMX8MN5-VT,IMX8MN6-VT";

            TapInfo = 4;
            TargetTap = 0;
            OcOtpBaseAddress = 0x30350000;
            // There are ten rows of eight masks, 80 words in all. Each row comment spans 0x200 of
            // offset, so consecutive entries step by 0x40. The first row therefore covers 0x000,
            // 0x040, ... 0x1C0.
            EFuseMasks = new uint[]
            {
                0x03F0F60C, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x36F0FFFF, // 0x000 - 0x1C0
                0xFFFFFF7F, 0xFFFDFFFF, 0xFF00FFFF, 0xFF00FC7B, 0x00000000, 0x00000000, 0x00000000, 0x00000000, // 0x200 - 0x3C0
                0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, // 0x400 - 0x5C0
                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, // 0x600 - 0x7C0
                0xFFFFFFFF, 0x00FFFFFF, 0xFFFFFFFF, 0x00000000, 0xFFFFFFFF, 0xFFFFFFFF, 0x00000000, 0x000000F0, // 0x800 - 0x9C0
                0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, // 0xA00 - 0xBC0
                0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, 0x00000000, // 0xC00 - 0xDC0
                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0x00000000, 0x00000000, 0x00000000, 0x00000000, // 0xE00 - 0xFC0
                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, // 0x1000 - 0x11C0
                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0x00000000, 0x00000000, 0x00000000, 0x00000000}; // 0x1200 - 0x13C0

            // Eight user pages of four bytes each. Init sets the same page size of 4 on IMXPara
            // separately.
            NumUserPages = 8;
            PageSize = 4;

            IoVoltageLevels = VoltageLevels.Vext;

            // Calculate unique driver ID
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Additional Feature Information About the ALGO
            DriverFeature =
                "Programming of eFUSEs via the JTAG interface and with the help of the OCOTP_CTRL module.";

            // Algo user information in notes field
            FootNotes = @"This support sets up an NXP i.MX8M Nano device.
The following information is required:

  a data file with the fuse settings, start address 0x400, little endian format.
  Example for Intel Hex format:
  if you need to program OTP Bank 0, word 7 with value 0x00000008 then the
  data in the file should look like
  :040470000800000080
  Reserved bits in the eFuse mapping are skipped and not programmed and verified.
  The same applies to addresses in the data file that contain only zeros.

Warning:
  eFuses are One-Time-Programmable!
  Please make sure that the settings are correct, especially for the boot mode and the lock fuses, 
  otherwise the microprocessor may be rendered unusable!
    ";

            //This is used to filter out pin names that are not used in this driver. Please see SmartX Pin Mapping tool
            PinResourceFilter = new[]
            {
                "EX5", "EX6", "EX9", "EX10&SKIP", "EX11", "EX12", "EX13&SKIP", "EX15", "EX16", "EX17", "EX18"
            };

            // Initialize ALGO Data Helper
            NxpDataHelper = new AlgoNxpIMX8MMData(this);
            NxpJtagHelper = new AlgoNxpIMX8MMJtag();

            // Verify is the default, so programming happens only when the job explicitly selects
            // DataProgramming.
            JobProcessEnum = JobProgVerifyProcess.VerifyOnly;

            AlgoVersioning = new AlgoVersioning("MB_3_V03");
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~AlgoNxpIMX8MN()
        {

        }
        #endregion

        #region Local DataMembers
        public IMXParameters IMXPara { get; set; }
        public AlgoNxpIMX8MMData NxpDataHelper { get; set; }
        public AlgoNxpIMX8MMJtag NxpJtagHelper { get; set; }

        /// <summary>
        /// This variable is used to select which device to setup for JTAG communication (TDO/TDI).
        /// </summary>
        public uint TapInfo { get; set; }

        /// <summary>
        /// This variable is used to select which device to setup for consideration (in terms
        /// of addressing) during JTAG communication (TDO/TDI).
        /// </summary>
        public uint TargetTap { get; set; }

        /// <summary>
        /// Base address of the OCOTP register bank.
        /// </summary>
        public uint OcOtpBaseAddress { get; set; }

        public uint[] EFuseMasks { get; set; }
        #endregion

        /// <summary>
        /// Bit-Field Lock related fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 LockMemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field Boot Config related fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 BootCfgMemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field Super Root Key Hash related fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 SrkMemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field Secure JTAG Response related fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 SjcMemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field USB Download VID|PID fusese for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 UsbIdMemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field MAC_FUSE2 (Bank 4 Word 4), MAC_FUSE2(Bank 4 Word 5) and MAC_FUSE (Bank 4 Word 6) related fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 MacMemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field GP1 (Bank 6 Word 0 and Bank 6 Word 1) fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 Gp1MemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field GP2 (Bank 6 Word 4 and Bank 6 Word 5) fuses for all IMX8MN devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 Gp2MemoryRegion { get; set; }

        /// <summary>
        /// Bit-Field GP5 (Bank 8 Word 0 )fuses for all i.MX8M Mini devices...
        /// </summary>
        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 Gp5MemoryRegion { get; set; }

        /// <summary>
        /// Gets called once when this driver gets loaded. Use this method to initialize this driver
        /// </summary>
        /// <remarks>
        /// Called by the PGMApp.exe everytime you load a new driver.  Thus is used to initialize most
        /// of the look-up tables and loading of efuse maps needed by the driver.
        /// </remarks>
        public override void Init()
        {
            // IMXPara copies the constructor's settings once, here. Later changes to TapInfo,
            // TargetTap, OcOtpBaseAddress or JobProcessEnum are not seen by it. EFuseMasks is
            // copied by reference, so the same array is shared.
            IMXPara = new IMXParameters
            {
                // Define Page Size
                PageSize = 4,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                TapInfo = TapInfo,
                TargetTap = TargetTap,
                OcOtpBaseAddress = OcOtpBaseAddress,
                eFuseMasks = EFuseMasks
            };
            //Initialize the Helper Class
            NxpDataHelper.Init(FpgaApi);
            NxpJtagHelper.Init(FpgaApi);
            IMXPara.IsDebug = false;
            NxpJtagHelper.IsDebug = false;
            // Convert comma separated list to ienumerable of possible test adapters allowed
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // A list of partnames as a 0 based array.  They will always get bumped by 1 to come up with dut number
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // All the following methods are called by the PGM.EXE.
            PowerUp = new AlgoNxpIMX8MMPowerUpOperation(FpgaApi, IMXPara, NxpJtagHelper);

            // ------> START - PRE-REGION OPERATIONS <------
            PreRegionOperations.Add(new AlgoNxpIMX8MMSetupMb(FpgaApi, IMXPara, NxpJtagHelper));
            // Pre-region operations are queued in list order, so the setup runs first, then
            // programming mode is entered, then the unique ID is read.
            PreRegionOperations.Add(new AlgoNxpIMX8MMEnterProgMode(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoNxpIMX8MMReadDeviceUniqueId(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));

            // ------> END - PRE-REGION OPERATIONS <------

            // ------> START - REGION OPERATIONS <------
            var regionAttrDataAlgoBound = new Dictionary<string, string> { { "IsDataAlgoBound", "true" } };

            // MAC is the only region built with RunConsumeOperationSerial. All other regions share
            // the single regionAttrDataAlgoBound dictionary, so editing that instance changes all
            // eight of them.
            var regionAttrRunConsumeOperation = new Dictionary<string, string>
            {
                { "IsDataAlgoBound", "true" },
                { "RunConsumeOperationSerial", "true" }
            };

            //                                                                                  Start REGION- Relative     Start REGION- Absolute     END REGION- Absolute   Relative
            //                                                                   Size of region(from image)  Alignment in Image file       Address in Image file      Address in Image file
            //                                                                               (eFuse Bank Id) Size of element                                                     //           (RBA mapping) Device Efuse Region Address
            LockMemoryRegion = new AlgoNxpImx8MNeFuseOperation("LOCK", 1, 4, 0, 1024, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            // Regions are placed by absolute image address, which matches the file format in the
            // foot notes. LOCK starts at 1024 (0x400), the data file start address. BOOT_CFG
            // starts at 1136 (0x470), the address the foot note example uses for OTP Bank 0, word
            // 7.
            BootCfgMemoryRegion = new AlgoNxpImx8MNeFuseOperation("BOOT_CFG", 20, 4, 0, 1136, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            SrkMemoryRegion = new AlgoNxpImx8MNeFuseOperation("SRK", 32, 4, 0, 1408, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            SjcMemoryRegion = new AlgoNxpImx8MNeFuseOperation("SJC", 8, 4, 0, 1536, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            UsbIdMemoryRegion = new AlgoNxpImx8MNeFuseOperation("USB_ID", 1, 4, 0, 1568, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            MacMemoryRegion = new AlgoNxpImx8MNeFuseOperation("MAC", 8, 4, 0, 1600, regionAttrRunConsumeOperation, IMXPara, NxpJtagHelper);
            Gp1MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP1", 8, 4, 0, 1920, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            Gp2MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP2", 8, 4, 0, 1952, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            Gp5MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP5", 48, 4, 0, 2048, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);

            // The Add order fixes the region indices used by ConstructOperationQueue: 0 is LOCK, 1
            // is BOOT_CFG, and 2 to 8 follow in this order.
            MemoryRegions.Add(LockMemoryRegion);
            MemoryRegions.Add(BootCfgMemoryRegion);
            MemoryRegions.Add(SrkMemoryRegion);
            MemoryRegions.Add(SjcMemoryRegion);
            MemoryRegions.Add(UsbIdMemoryRegion);
            MemoryRegions.Add(MacMemoryRegion);
            MemoryRegions.Add(Gp1MemoryRegion);
            MemoryRegions.Add(Gp2MemoryRegion);
            MemoryRegions.Add(Gp5MemoryRegion);
            // ------> END - REGION OPERATIONS <------

            // ------> START - POST-REGION OPERATIONS <------
            PowerDown = new AlgoNxpIMX8MMPowerDownOperation(FpgaApi, IMXPara, NxpJtagHelper);
            // ------> END - POST-REGION OPERATIONS <------
        }


        /// <summary>
        /// This method constructs the queue of operations to execute for this algorithm.
        /// </summary>
        /// <param name="type">What type of flow to use for operation list execution.</param>
        /// <param name="enabledRegions">If type is ExecutionFlowType.SynchronousFine, then pass the regions to operate on in this argument.</param>
        /// <returns>Operation Queue</returns>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var driverOperationQueue = new Queue<DriverOperation>();

            // The queue shape depends on JobProcessEnum, not on IMXPara.JobProcess. In the
            // asynchronous flow, a value other than DataProgramming or VerifyOnly yields a queue
            // with only the pre-region operations.
            var jobProcess = Convert.ToInt32(JobProcessEnum);

            int memRegionIndex;
            if (type == ExecutionFlowType.Asynchronous)
            {
                // Add pre-region operations
                foreach (var op in PreRegionOperations)
                {
                    if (op.Enabled)
                    {
                        driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, op));
                    }
                }

                // Add Region operations for Read
                if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.DataProgramming))
                {
                    // Programming skips indices 0 and 1 here so that boot config and lock are
                    // blown only after every other enabled region. Indices come from the
                    // MemoryRegions.Add order in Init, so reordering those Add calls changes which
                    // region is burned last.
                    for (memRegionIndex = 2; memRegionIndex < MemoryRegions.Count; memRegionIndex++)
                    {
                        if (enabledRegions != null && enabledRegions.Contains(memRegionIndex))
                        {
                            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataCreation, null, new[] { memRegionIndex }));
                        }
                    }
                    // Data for all regions from 2 upward is created before any of it is pushed.
                    // Creation and push are therefore separate passes, not interleaved per region.
                    for (memRegionIndex = 2; memRegionIndex < MemoryRegions.Count; memRegionIndex++)
                    {
                        if (enabledRegions != null && enabledRegions.Contains(memRegionIndex))
                        {
                            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataPush, null, new[] { memRegionIndex }));
                        }
                    }
                    // Boot config region is blown after the other regions
                    if (enabledRegions != null && enabledRegions.Contains(1))
                    {
                        driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataCreation, null, new[] { 1 }));
                        driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataPush, null, new[] { 1 }));
                    }

                    // Lock region is blown last
                    if (enabledRegions != null && enabledRegions.Contains(0))
                    {
                        // Lock is queued after boot config, making it the final region. A null
                        // enabledRegions array queues no region operations at all, only the
                        // pre-region ones.
                        driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataCreation, null, new[] { 0 }));
                        driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataPush, null, new[] { 0 }));
                    }
                }
                else if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.VerifyOnly))
                {
                    // The upper bound 9 is the number of regions added in Init. It does not follow
                    // MemoryRegions.Count, so adding a region needs this bound raised too. Verify
                    // queues only pushes, with no data creation step, and keeps index order 0 to
                    // 8.
                    for (memRegionIndex = 0; memRegionIndex < 9; memRegionIndex++)
                    {
                        if (enabledRegions != null && enabledRegions.Contains(memRegionIndex))
                        {
                            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RbaDataPush, null, new[] { memRegionIndex }));
                        }
                    }
                }
            }
            else if (type == ExecutionFlowType.Synchronous)
            {
                // Add pre-region operations
                foreach (var op in PreRegionOperations)
                {
                    if (op.Enabled)
                    {
                        driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegion, op));
                    }
                }

                // In the synchronous flow, all enabled regions go into one Region operation, in
                // the order the caller passed them. A null or empty array is a configuration
                // error.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.Region, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.ConfigurationError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // A flow type that is neither Asynchronous nor Synchronous gets an empty queue.
            return driverOperationQueue;
        }

        /// <summary>
        /// Validate that all driver operations are properly defined.
        /// </summary>
        /// <param name="errors">Current operations that don't have all their properties specified.</param>
        /// <returns>True if all operations are defined correctly, else False.</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Only the pre- and post-region operation sets are checked. Memory regions are not
            // part of this validation.
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Handles driver commands. "algo_read" and "algo_lfm" switch the job process to read mode.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info($"Dut {DutId}: AlgoNxpIMX8MN --> Put(string cmd) is called with: '{cmd}'");

            var result = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                // 0xFF lies outside the JobProgVerifyProcess values 0 and 1. It is written to
                // IMXPara only and leaves JobProcessEnum unchanged.
                IMXPara.JobProcess = 0xFF;
                result = "ok";
            }
            // Any other command returns "unknown command" and changes no state.
            return result;
        }

        public override string CollectDeviceInfo()
        {
            var msgPrimaryData = new Dictionary<string, string>();
            Dictionary<string, string> msgSecondaryData = null;
            var version = 1;

            // If the unique ID was never read, a one-byte array is passed instead, so the
            // converter never receives null.
            var uniqueId = NxpDataHelper.ConvertByteToString(NxpDataHelper.DeviceUniqueId ?? new byte[1]);
            msgPrimaryData.Add("JTAGID", $"0x{NxpDataHelper.JtagId:X}");
            msgPrimaryData.Add("UniqueID", uniqueId);

            // msgSecondaryData is serialized as an explicit null field alongside version 1.
            return JsonConvert.SerializeObject(new
            {
                version,
                msgPrimaryData,
                msgSecondaryData
            });
        }

        /// <summary>
        /// This enumeration is used to define the job processes for this algorithm.
        /// </summary>
        public enum JobProgVerifyProcess
        {
            [Description("eFuse data programming")]
            DataProgramming = 0,

            [Description("eFuse data verify")]
            VerifyOnly = 1
        }
    }
}
