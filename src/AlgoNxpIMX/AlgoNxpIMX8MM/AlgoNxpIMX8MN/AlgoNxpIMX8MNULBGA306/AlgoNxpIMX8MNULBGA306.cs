/*
 * Describes one eFuse-programming device for a JTAG-driven programmer and builds the operations
 * that read, program and verify its fuses. The constructor fills in fixed device data, fuse masks
 * and two helper objects. Init then packs the JTAG and register settings into one IMXParameters
 * object and hands that same object, together with the helpers, to the power, setup and
 * fuse-region operations. ConstructOperationQueue later orders those operations by region index,
 * so the order in which Init adds regions is what the queue depends on. Put and CollectDeviceInfo
 * are small text entry points: one switches the job process, the other reports device IDs as JSON.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoNxpIMX8MM;
using AlgoPhy;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using ViperExceptions;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX8MNULBGA306
{
    [Serializable]
    public class AlgoNxpIMX8MNULBGA306 : BaseAlgo, IDriverOperationQueue
    {
        public AlgoNxpIMX8MNULBGA306()
        {
            // Required Data
            FamilyFlag = DriverFamilyFlag.Nxp;
            ReleaseStatus = DriverReleaseStatus.NPR;

            Manufacturer = ManufacturerList.Nxp;
            Keywords = "i.MX8M Nano eFUSE programming";

            AlgoTypeVersion = 1; // Major for DAP MB
            // DriverId is computed from DeviceId, Version, AlgoTypeVersion and AlgoFlavor further
            // down, so all four must be set before that call.
            Version = 1; // Major for JTAG
            AlgoFlavor = 0;
            DeviceId = 0xED78;
            MemorySize = "8kbit";
            DevicePackage = "BGA306";

            AdapterListString = "210136";
            Name = "i.MX8M Nano UltraLite";
            DeviceMenuName = "IMX8MN3-VP";
            PartNamesString = "IMX8MN3-VP,IMX8MN1-VP,IMX8MN5-VP";

            // Required data
            TapInfo = 0x04;
            TargetTap = 0x00;
            OcOtpBaseAddress = 0x3035_0000;
            // One mask word per fuse word. Init copies this array reference into
            // IMXPara.eFuseMasks, which is how the fuse operations receive it.
            EFuseMasks = new uint[]
            {
                0x03F0_F60C,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,

                0x36F0_FFFF,
                0xFFFF_FF7F,
                0xFFFD_FFFF,
                0xFF00_FFFF,
                0xFF00_FC7B,
                0x0u,
                0x0u,
                0x0u,

                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0x00FF_FFFF,

                0xFFFF_FFFF,
                0x0u,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0x0u,
                0x0000_00F0,
                0x0u,
                0x0u,

                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0x0u,

                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,

                0x0u,
                0x0u,
                0x0u,
                0x0u,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,

                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0xFFFF_FFFF,
                0x0u,
                0x0u,
                0x0u,
                0x0u
            };
            NumUserPages = 8;
            PageSize = 4;
            IoVoltageLevels = VoltageLevels.Ttl;

            // Computed
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            // Text
            DriverFeature =
                "Programming of eFUSEs via the JTAG interface and with the help of the OCOTP_CTRL module.";

            FootNotes =
                    @"This support sets up an NXP i.MX8M Nano device.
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

            // Pin names passed to the base class as a resource filter; they are used only as plain
            // strings here.
            PinResourceFilter = new string[] { "EX5", "EX6", "EX9", "EX10", "EX11", "EX12", "EX15", "EX16", "EX17", "EX18" };

            // The data helper is given this instance. Both helpers get FpgaApi later, in Init, and
            // must not be used before Init runs.
            NxpDataHelper = new AlgoNxpIMX8MMData(this);
            NxpJtagHelper = new AlgoNxpIMX8MMJtag();

            // Verify-only is the default. Data programming must be chosen explicitly, which
            // matters because fuses cannot be reprogrammed.
            JobProcessEnum = JobProgVerifyProcess.VerifyOnly;

            // Algo Versioning

            AlgoVersioning = new AlgoVersioning("MB_3_V03");
        }

        #region --- Constructors and Destructors ---

        ~AlgoNxpIMX8MNULBGA306() { }
        #endregion

        #region --- BaseAlgo Interface ---

        public override void Init()
        {
            // Built first because every operation created below takes this same instance. PageSize
            // is written as the literal 4, not copied from the PageSize property, so the two
            // values have to be kept equal by hand.
            IMXPara = new IMXParameters
            {
                PageSize = 4,
                DutId = base.DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                TapInfo = TapInfo,
                TargetTap = TargetTap,
                OcOtpBaseAddress = OcOtpBaseAddress,

                eFuseMasks = EFuseMasks
            };

            // FpgaApi is passed to both helpers here, before any operation that uses them is
            // created.
            NxpDataHelper.Init(FpgaApi);
            NxpJtagHelper.Init(FpgaApi);

            // --- Set up Debug and LogLevels for algo classes ---
            IMXPara.IsDebug = false;
            NxpJtagHelper.IsDebug = false;

            // Turns the comma-separated strings from the constructor into lists, e.g.
            // "IMX8MN3-VP,IMX8MN1-VP,IMX8MN5-VP" gives three part names.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // --- Power Up and Pre-Region Operations ---
            PowerUp = new AlgoNxpIMX8MMULBGA306PowerUpOperation(FpgaApi, IMXPara, NxpJtagHelper);
            // Pre-region operations run in the order they are added: board setup, then entering
            // programming mode, then reading the unique ID.
            PreRegionOperations.Add(new AlgoNxpIMX8MMSetupMb(FpgaApi, IMXPara, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoNxpIMX8MMEnterProgMode(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoNxpIMX8MMReadDeviceUniqueId(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));

            // --- Set up Memory Regions ---
            IDictionary<string, string> attributes = new Dictionary<string, string> { { "IsDataAlgoBound", "true" } };
            // Used only by the MAC region. It adds the flag that makes that region's consume
            // operation run serially.
            IDictionary<string, string> attributesConsuming = new Dictionary<string, string>
            {
                { "IsDataAlgoBound", "true" },
                { "RunConsumeOperationSerial", "true" }
            };
            // Each region takes its name, word count, page size in bytes, offset and start address
            // in the data file, followed by the attributes and the shared parameters and JTAG
            // helper.
            LockMemoryRegion = new AlgoNxpImx8MNeFuseOperation("LOCK",
           1,     // NumWords
           4,     // PageSize
           0,     // Offset, derived from starting address of 0x400
           0x400,  // starting address of 0x400
           attributes,
           IMXPara,
           NxpJtagHelper
           );

            BootCfgMemoryRegion = new AlgoNxpImx8MNeFuseOperation("BOOT_CFG",
                20,
                4,
                0,
                0x470,
                attributes,
                IMXPara,
                NxpJtagHelper
                );

            SrkMemoryRegion = new AlgoNxpImx8MNeFuseOperation("SRK",
                32,
                4, // 4 bytes per page
                0,
                0x580,
                attributes,
                IMXPara,
                NxpJtagHelper
                );

            SjcMemoryRegion = new AlgoNxpImx8MNeFuseOperation("SJC",
                8,
                4,
                0,
                0x600,
                attributes,
                IMXPara,
                NxpJtagHelper
                );

            UsbIdMemoryRegion = new AlgoNxpImx8MNeFuseOperation("USB_ID",
                1,
                4,
                0,
                0x620,
                attributes,
                IMXPara,
                NxpJtagHelper
                );

            MacMemoryRegion = new AlgoNxpImx8MNeFuseOperation("MAC",
                8,
                4,
                0,
                0x640,
                attributesConsuming,
                IMXPara,
                NxpJtagHelper
                );

            Gp1MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP1",
                2 * 4,
                4,
                0,
                0x780,
                attributes,
                IMXPara,
                NxpJtagHelper
                );

            Gp2MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP2",
                2 * 4,
                4,
                0,
                0x7A0,
                attributes,
                IMXPara,
                NxpJtagHelper
               );

            // 3 * 4 * 4 gives 48 words, the largest region. GP1 and GP2 above each get 2 * 4 = 8
            // words.
            Gp5MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP5",
                3 * 4 * 4,
                4,
                0,
                0x800,
                attributes,
                IMXPara,
                NxpJtagHelper
                );

            // The order of these Add calls fixes the region indices that ConstructOperationQueue
            // uses: LOCK is 0, BOOT_CFG is 1, and the remaining regions are 2 to 8 in the order
            // shown. Reordering these calls changes which region is programmed last.
            MemoryRegions.Add(LockMemoryRegion);
            MemoryRegions.Add(BootCfgMemoryRegion);
            MemoryRegions.Add(SrkMemoryRegion);
            MemoryRegions.Add(SjcMemoryRegion);
            MemoryRegions.Add(UsbIdMemoryRegion);
            MemoryRegions.Add(MacMemoryRegion);
            MemoryRegions.Add(Gp1MemoryRegion);
            MemoryRegions.Add(Gp2MemoryRegion);
            MemoryRegions.Add(Gp5MemoryRegion);

            // --- Power Down Operation ---
            PowerDown = new AlgoNxpIMX8MMULBGA306PowerDownOperation(FpgaApi, IMXPara, NxpJtagHelper);
        }

        public override bool DoContinuityTest()
        {
            //Not in use
            return false;
        }

        public override bool DoEmptySocketTest()
        {
            // Powers up, resets JTAG and counts the DAPs found, then powers down before the result
            // is judged.
            PowerUp.Run();
            NxpJtagHelper.JtagReset();
            int dapCount = NxpJtagHelper.JtagGetDapCount();
            PowerDown.Run();
            // The socket counts as empty (true) when no DAP answers. One or more DAPs means a
            // device is present.
            bool result = (dapCount < 1);
            AlgoPhy.FpgaDesign.Logger.Info($" *** Dut {DutId}: ALGO-EST - End, --- >>> Result {result}  <<< --- *** ");

            return result;
        }

        /// <summary>
        /// Builds the queue in one of two ways. FlashContents queues each region separately in a
        /// fixed order. ProgramRange queues all enabled regions as one range operation. Any other
        /// flow type returns an empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            // The job process comes from JobProcessEnum, not from IMXPara.JobProcess, so setting
            // JobProcess through Put does not change which branch is taken here.
            int selectedProcess = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.FlashContents)
            {
                // With FlashContents, the number of pages in a region block is limited
                foreach (IRun op in base.PreRegionOperations)
                {
                    if (op.Enabled)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOperation, op, null));
                    }
                }

                // --- Region Operations ---

                if (selectedProcess == Convert.ToInt32(JobProgVerifyProcess.DataProgramming))
                {
                    //Start from 2 to skip region[0] and [1], the lock and boot configuration fuses, which are programmed last
                    for (int index = 2; index < MemoryRegions.Count; index++)
                    {
                        // A null enabledRegions simply queues no region operations in this branch;
                        // it does not throw.
                        if (enabledRegions != null && enabledRegions.Contains(index))
                        {
                            // All buffers are loaded before any flashing starts. For example,
                            // enabled regions {0, 3, 5} give: load 3, load 5, flash 3, flash 5,
                            // then load 0, flash 0.
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionLoadBuffer, null, new int[] { index }));
                        }
                    }

                    //Start from 2 to skip region[0] and [1], the lock and boot configuration fuses, which are programmed last
                    for (int index = 2; index < MemoryRegions.Count; index++)
                    {
                        if (enabledRegions != null && enabledRegions.Contains(index))
                        {
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionFlashWithData, null, new int[] { index }));
                        }
                    }

                    //Boot configuration fuses are programmed after all other data regions
                    if (enabledRegions != null && enabledRegions.Contains(1))
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionLoadBuffer, null, new int[] { 1 }));
                        // For LOCK and BOOT_CFG, each load is queued directly before its own
                        // flash.
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionFlashWithData, null, new int[] { 1 }));
                    }

                    //Lock fuses are programmed last, as they may prevent any further programming
                    if (enabledRegions != null && enabledRegions.Contains(0))
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionLoadBuffer, null, new int[] { 0 }));
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionFlashWithData, null, new int[] { 0 }));
                    }
                }
                else if (selectedProcess == Convert.ToInt32(JobProgVerifyProcess.VerifyOnly))
                {
                    // The bound 9 matches the nine regions added in Init; it is written out rather
                    // than read from MemoryRegions.Count. This branch queues only
                    // RegionFlashWithData, with no RegionLoadBuffer, in plain index order.
                    for (int index = 0; index < 9; index++)
                    {
                        if (enabledRegions != null && enabledRegions.Contains(index))
                        {
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionFlashWithData, null, new int[] { index }));
                        }
                    }
                }
            }
            else if (type == ExecutionFlowType.ProgramRange)
            {
                // With ProgramRange, all pages for the contiguous regions are obtained

                foreach (IRun op in base.PreRegionOperations)
                {
                    if (op.Enabled)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOperation, op, null));
                    }
                }
                // Enabled region indices are passed as one array to a single range operation. A
                // null or empty array throws, unlike in the FlashContents branch.
                if (enabledRegions != null && (enabledRegions.Length > 0))
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionRangeOperation, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(
                        ErrorCodes.OperationInterrupted, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return operationQueue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The pre-region and post-region lists, in both sets, are checked; the result is
            // passed straight back.
            if (ValidateOperations(ref errors, base.PreRegionOperations, base.PreRegionOperationsSet2, base.PostRegionOperations, base.PostRegionOperationsSet2))
            {
                return true;
            }
            return false;
        }

        public override string Put(string cmd)
        {
            AlgoPhy.FpgaDesign.Logger.Info($"Dut {DutId}: AlgoNxpIMX8MN --> Put(string cmd) is called with: '{cmd}'");

            string result = "unknown command";

            // Only these two command strings are accepted. Any other string leaves the job process
            // unchanged and returns "unknown command".
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                //hand-hold the algo to always use verify job process
                IMXPara.JobProcess = 255;
                result = "ok"; //supported commands
            }

            return result;
        }
        #endregion

        #region --- Additional Device Interface through Algo ---
        public override string CollectDeviceInfo()
        {
            Dictionary<string, string> additionalInfo = new Dictionary<string, string>();
            Dictionary<string, string> DutErrorInfo = null;

            // If no unique ID has been read yet, a one-byte zero array is converted instead, so
            // the key is still present.
            string uidStr = NxpDataHelper.ConvertByteToString(NxpDataHelper.DeviceUniqueId ?? new byte[1]);
            // The JTAG ID is written in uppercase hex with a 0x prefix.
            additionalInfo.Add("JTAGID", (@"0x" + NxpDataHelper.JtagId.ToString("X")));
            additionalInfo.Add("UniqueID", uidStr);
            // The JSON always has the form {c:1, a:{JTAGID, UniqueID}, d:null}, because no DUT
            // error information is collected.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { c = 1, a = additionalInfo, d = DutErrorInfo });
        }
        #endregion

        #region --- Algo Properties ---

        #region --- Algohandler required ---

        /// <summary>
        /// Shared by every operation created in Init; it is null until Init runs.
        /// </summary>
        public IMXParameters IMXPara
        {
            get;
            set;
        }

        public AlgoNxpIMX8MMData NxpDataHelper
        {
            get;
            set;
        }
        public AlgoNxpIMX8MMJtag NxpJtagHelper
        {
            get;
            set;
        }

        //JTAG Addresses and register addresses, masks like the tms tdi clk sequence
        public uint TapInfo
        {
            get;
            set;
        }
        public uint TargetTap
        {
            get;
            set;
        }

        /// <summary>
        /// Copied into IMXPara in Init. Changing it after Init has no effect on operations that
        /// were already built.
        /// </summary>
        public uint OcOtpBaseAddress
        {
            get;
            set;
        }

        public uint[] EFuseMasks
        {
            get;
            set;
        }
        #endregion


        //eFuses operations
        #region --- IMX8MN regions operations ---

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 LockMemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 BootCfgMemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 SrkMemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 SjcMemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 UsbIdMemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 MacMemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 Gp1MemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 Gp2MemoryRegion
        {
            get;
            set;
        }

        [MemoryRegion("IMX8MN")]
        public MemoryRegionV4 Gp5MemoryRegion
        {
            get;
            set;
        }
        #endregion

        #endregion

        #region --- Job Process Enumeration Class ---
        public Enum JobBceProcessEnum { get; set; }

        /// <summary>
        /// The numeric values matter: ConstructOperationQueue and Init compare and copy them as
        /// integers through Convert.ToInt32.
        /// </summary>
        public enum JobProgVerifyProcess
        {
            [Description("eFuse data programming")]
            DataProgramming = 0,
            [Description("eFuse data verify")]
            VerifyOnly = 1
        };

        #endregion
    }
}
