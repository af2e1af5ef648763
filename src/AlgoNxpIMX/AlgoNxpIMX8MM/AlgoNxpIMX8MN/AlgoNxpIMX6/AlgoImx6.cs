/*
 * Configures a JTAG eFuse programming driver for one device type and turns a requested job into an
 * ordered queue of driver operations. The constructor fills fixed device data (IDs, fuse masks,
 * part names, helpers) without touching hardware. Init must run next: it builds the IMXPara
 * parameter object from those properties, hands FpgaApi to both helpers, and creates the power-up,
 * pre-region, memory-region and power-down operations that share IMXPara and the JTAG helper.
 * ConstructOperationQueue, Put, DoEmptySocketTest and CollectDeviceInfo then use what Init
 * created.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoPhy.FpgaDesign;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ViperExceptions;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX6
{
    /// <summary>
    /// Driver class that also supplies its own operation queue through IDriverOperationQueue
    /// instead of the base ordering.
    /// </summary>
    [Serializable]
    public class AlgoIMX6 : BaseAlgo,
                                    IDriverOperationQueue

    {
        public override bool DoContinuityTest() { return false; }
        /// <summary>
        /// Powers the socket, resets the JTAG chain and counts debug access ports; the socket
        /// counts as empty only when no DAP answers (count below 1), then power is removed before
        /// the result is logged.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            PowerUp.Run();
            NxpJtagHelper.JtagReset();
            int numDaps = NxpJtagHelper.JtagGetDapCount();
            PowerDown.Run();
            bool ret = numDaps < 1;
            Logger.Info($" *** Dut {DutId}: ALGO-EST - End, --- >>> Result {ret}  <<< --- *** ");
            return ret;
        }

        /// <summary>
        /// Job choices stored in JobProcessEnum; converted to int, DataProgramming is 0 and
        /// VerifyOnly is 1, which is what Init copies into IMXPara.JobProcess and
        /// ConstructOperationQueue compares against.
        /// </summary>
        public enum JobProgVerifyProcess
        {
            [Description("eFuse data programming")]
            DataProgramming,
            [Description("eFuse data verify")]
            VerifyOnly
        };

        public Enum JobBceProcessEnum { get; set; }

        /// <summary>
        /// Sets only static description data; nothing here talks to the FPGA, so it is safe to run
        /// before FpgaApi is available.
        /// </summary>
        public AlgoIMX6()
        {
            // initialize data only. pointers not initialized
            FamilyFlag = DriverFamilyFlag.Imx6;
            ReleaseStatus = DriverReleaseStatus.Development;
            Manufacturer = ManufacturerList.Nxp;
            Keywords = "i.MX6 eFUSE programming";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 0x000102F1; //i.MX6Solo -VM
            MemorySize = "4kbit";
            DevicePackage = "BGA624";
            AdapterListString = "110151"; //item1(v1.1) ADCV01-IMX6_V01 - no BCE
            Name = "i.MX6Solo";
            DeviceMenuName = "IMX6S4-VM";
            PartNamesString = "IMX6S4-VM,IMX6S1-VM,IMX6S5-VM,IMX6S6-VM,IMX6S7-VM,IMX6S8-VM"; 
            TapInfo = 0x445;
            TargetTap = 2;
            OcOtpBaseAddress = 0x021BC000;
            JtagId = 143765533;// 0x0891B01D
            EFuseMasks = new uint[] { 0x004C7F7F, 0x0,        0x0,        0x0,
                                                0x0,        0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF,
                                                0x0,        0x0,        0x0,        0x0,
                                                0x0,        0x0,        0x0,        0x0,
                                                0x0,        0x0,        0x0,        0x0,
                                                0x0,        0x0,        0x0,        0x0,
                                                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF,
                                                0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF, 0xFFFFFFFF,
                                                0xFFFFFFFF, 0x00FFFFFF, 0xFFFFFFFF, 0xFFFFFFFF,
                                                0x0,        0x0,        0xFFFFFFFF, 0xFFFFFFFF,
                                                0x0,        0x0,        0x0,        0x0,
                                                0x0,        0x3F,       0x0,        0x0 };
            NumUserPages = 8;
            PageSize = 4;
            IoVoltageLevels = VoltageLevels.V33;
            // Must stay after the DeviceId, Version, AlgoTypeVersion and AlgoFlavor assignments,
            // because the ID is computed from their current values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            DriverFeature = @"Programming of eFUSEs via the JTAG interface and with the help of the OCOTP_CTRL module.";
            FootNotes = "This support sets up an NXP i.MX6 device.\r\nThe following information is required:\r\n\r\n  a data file with the fuse settings, start address 0x400, little endian format.\r\n  Example for Intel Hex format:\r\n  if you need to program OTP Bank 0, word 7 with value 0x00000008 then the\r\n  data in the file should look like\r\n  :040470000800000080\r\n  Reserved bits in the eFuse mapping are skipped and not programmed and verified.\r\n  The same applies to addresses in the data file that contain only zeros.\r\n\r\nWarning:\r\n  eFuses are One-Time-Programmable!\r\n  Please make sure that the settings are correct, especially for the boot mode and the lock fuses, \r\n  otherwise the microprocessor may be rendered unusable!\r\n    ";
            PinResourceFilter = new string[] { "EX5", "EX6", "EX9", "EX10", "EX12", "EX15", "EX16", "EX17", "EX18" }; //Insert pin numbers in string array below for the pins to which should be kept
            // The data helper receives this instance, while the JTAG helper is created bare; both
            // still need Init(FpgaApi) before use.
            NxpDataHelper = new global::AlgoNxpIMX8MM.AlgoNxpIMX8MMData(this);
            NxpJtagHelper = new global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag();
            // Default job is verify-only, so nothing is programmed unless the job is switched to
            // DataProgramming.
            JobProcessEnum = JobProgVerifyProcess.VerifyOnly;
            AlgoVersioning = new AlgoVersioning("MB_3_V03");
        }

        // Destructor - executed for Garbage Collector, when the class gets freed in memory
        ~AlgoIMX6()
        {

        }

        public IMXParameters IMXPara { get; set; }

        public global::AlgoNxpIMX8MM.AlgoNxpIMX8MMData NxpDataHelper { get; set; }

        public global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag NxpJtagHelper { get; set; }

        [Configurable("JTAG ID", ConfigurationAccess.Algorithm, "JTAG ID")]
        public uint JtagId { get; set; }

        public uint TapInfo { get; set; }
        public uint TargetTap { get; set; }
        public uint OcOtpBaseAddress { get; set; }
        /// <summary>
        /// Forty-eight 32-bit mask words, passed unchanged to IMXPara.eFuseMasks in Init.
        /// </summary>
        public uint[] EFuseMasks { get; set; }


        [MemoryRegion("IMX6")]
        public MemoryRegionV4 LockMemoryRegion { get; set; }
        [MemoryRegion("IMX6")]
        public MemoryRegionV4 BootCfgMemoryRegion { get; set; }
        [MemoryRegion("IMX6")]
        public MemoryRegionV4 SrkMemoryRegion { get; set; }
        [MemoryRegion("IMX6")]
        public MemoryRegionV4 SjcMemoryRegion { get; set; }
        [MemoryRegion("IMX6")]
        public MemoryRegionV4 MacMemoryRegion { get; set; }
        [MemoryRegion("IMX6")]
        public MemoryRegionV4 Gp1MemoryRegion { get; set; }
        [MemoryRegion("IMX6")]
        public MemoryRegionV4 Gp2MemoryRegion { get; set; }

        /// <summary>
        /// Rebuilds IMXPara from the current property values, so any change to JtagId,
        /// JobProcessEnum or the masks must be made before this call to reach the operations.
        /// </summary>
        public override void Init()
        {
            //formerly AlgoBase.Init()
            IMXPara = new IMXParameters
            {
                PageSize = 4,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                JtagId = JtagId,
                TapInfo = TapInfo,
                TargetTap = TargetTap,
                OcOtpBaseAddress = OcOtpBaseAddress,
                eFuseMasks = EFuseMasks,
            };

            // Helpers are bound to FpgaApi before any operation that receives them is created.
            NxpDataHelper.Init(FpgaApi);
            NxpJtagHelper.Init(FpgaApi);

            IMXPara.IsDebug = false;
            NxpJtagHelper.IsDebug = false;

            // String properties from the constructor are parsed into lists only here.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);


            //init UDF that will be executed by engine - main driver part 
            PowerUp = new AlgoIMX6PowerUpOperation(FpgaApi, IMXPara, NxpJtagHelper);
            // Pre-region operations are added in the order they run: setup, enter programming
            // mode, device init, ID check, then reading the unique ID that CollectDeviceInfo later
            // reports.
            PreRegionOperations.Add(new global::AlgoNxpIMX8MM.AlgoNxpIMX8MMSetupMb(FpgaApi, IMXPara, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoIMX6EnterProgMode(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoIMX6InitDevice(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoIMX6IdCheck(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            PreRegionOperations.Add(new global::AlgoNxpIMX8MM.AlgoNxpIMX8MMReadDeviceUniqueId(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));

            Dictionary<string, string> regionAttrDataAlgoBound = new Dictionary<string, string> {
                {"IsDataAlgoBound", "true"}
            };

            // Same as the default attributes plus RunConsumeOperationSerial; only the MAC region
            // uses it.
            Dictionary<string, string> regionAttrRunConsumeOperation = new Dictionary<string, string> {
                {"IsDataAlgoBound", "true"},
                {"RunConsumeOperationSerial", "true" }
            };

            // For LOCK the last numeric argument is 1024, i.e. 0x400, the data file start address
            // named in FootNotes; the other regions use higher values.
            LockMemoryRegion = new AlgoNxpImx8MNeFuseOperation("LOCK", 1, 4, 0, 1024, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            BootCfgMemoryRegion = new AlgoNxpImx8MNeFuseOperation("BOOT_CFG", 12, 4, 0, 1104, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            SrkMemoryRegion = new AlgoNxpImx8MNeFuseOperation("SRK", 32, 4, 0, 1408, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            SjcMemoryRegion = new AlgoNxpImx8MNeFuseOperation("SJC", 8, 4, 0, 1536, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            MacMemoryRegion = new AlgoNxpImx8MNeFuseOperation("MAC", 8, 4, 0, 1568, regionAttrRunConsumeOperation, IMXPara, NxpJtagHelper);
            Gp1MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP1", 1, 4, 0, 1632, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);
            Gp2MemoryRegion = new AlgoNxpImx8MNeFuseOperation("GP2", 1, 4, 0, 1648, regionAttrDataAlgoBound, IMXPara, NxpJtagHelper);

            // Add order fixes each region's index: LOCK 0, BOOT_CFG 1, SRK 2, SJC 3, MAC 4, GP1 5,
            // GP2 6; ConstructOperationQueue addresses regions by these numbers.
            MemoryRegions.Add(LockMemoryRegion);
            MemoryRegions.Add(BootCfgMemoryRegion);
            MemoryRegions.Add(SrkMemoryRegion);
            MemoryRegions.Add(SjcMemoryRegion);
            MemoryRegions.Add(MacMemoryRegion);
            MemoryRegions.Add(Gp1MemoryRegion);
            MemoryRegions.Add(Gp2MemoryRegion);

            PowerDown = new AlgoIMX6PowerDownOperation(FpgaApi, IMXPara, NxpJtagHelper);
        }


        #region IDriverOperationQueue Members - reimplementation to overwrite rpc functionality
        /// <summary>
        /// Builds the queue the engine runs for the given flow; enabled pre-region operations
        /// always come first, and a flow type not handled below yields an empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> pOperationQueue = new Queue<DriverOperation>();

            switch (type)
            {
                case ExecutionFlowType.OverridenProgramming:
                    foreach (IRun operation in PreRegionOperations)
                    {
                        if (operation.Enabled)
                        {
                            pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOperation, operation, null));
                        }
                    }

                    // Programming path: for enabledRegions {0, 1, 4} the queue becomes pre-ops,
                    // load 4, program 4, load 1, program 1, load 0, program 0. A null
                    // enabledRegions adds no region work at all.
                    if (Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.DataProgramming))
                    {
                        //Program all regions in their own class
                        for (int i = 2; i < MemoryRegions.Count; i++)
                        {
                            if (enabledRegions != null && enabledRegions.Contains(i))
                            {
                                pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionDataLoad, null, new int[] { i }));
                            }
                        }

                        for (int i = 2; i < MemoryRegions.Count; i++)
                        {
                            if (enabledRegions != null && enabledRegions.Contains(i))
                            {
                                pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegion, null, new int[] { i }));
                            }
                        }

                        //Program boot config fuses
                        if (enabledRegions!= null && enabledRegions.Contains(1))
                        {
                            pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionDataLoad, null, new int[] { 1 }));
                            pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegion, null, new int[] { 1 }));
                        }

                        //Program lock fuses - last, after all other regions
                        if (enabledRegions != null && enabledRegions.Contains(0))
                        {
                            pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionDataLoad, null, new int[] { 0 }));
                            pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegion, null, new int[] { 0 }));
                        }
                    }
                    else if (Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.VerifyOnly))
                    {
                        //Verify all regions in their own class
                        for (int i = 0; i < 9; i++)
                        {
                            if (enabledRegions != null && enabledRegions.Contains(i))
                            {
                                pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.MemoryRegion, null, new int[] { i }));
                            }

                        }
                    }

                    break;

                case ExecutionFlowType.CustomFlow:
                    foreach (IRun userDefinedOperation in PreRegionOperations)
                    {
                        if (userDefinedOperation.Enabled)
                        {
                            pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.PreRegionOperation, userDefinedOperation, null));
                        }
                    }

                    //Flow V4 regions not supported - check for empty array to avoid unexpected program execution:
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        pOperationQueue.Enqueue(new DriverOperation(DriverOperationType.CustomMemeoryRegion, null, enabledRegions));
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.GenericAlgoError, "ConstructOperationQueue has been called without a region enabled.");
                    }
                    

                    break;
            }


            return pOperationQueue;
        }

        #endregion

        /// <summary>
        /// Validation is delegated to the base check over all four pre/post operation lists.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }


        /// <summary>
        /// Accepts only "algo_read" or "algo_lfm"; either sets IMXPara.JobProcess to 255 and
        /// returns "ok", anything else returns "unknown command" and changes nothing. IMXPara
        /// exists only after Init, and a later Init resets JobProcess from JobProcessEnum.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info($"Dut {DutId}: AlgoIMX6 --> Put(string cmd) is called with: '{cmd}'");

            string result = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                // Only IMXPara changes here; JobProcessEnum keeps its value, so
                // ConstructOperationQueue still branches on the original job.
                IMXPara.JobProcess = 255;
                result = "ok";
            }

            return result;

        }

        /// <summary>
        /// Returns JSON with DeviceInfoVersion 1, a BuildIdentifier holding JTAGID and UniqueID,
        /// and UserData serialised as null.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var buildidentifier = new Dictionary<string, string>();
            Dictionary<string, string> userdata = null;

            // With no unique ID read yet, a one-byte zero array is converted instead, so the entry
            // is still present.
            string uniqueId = NxpDataHelper.ConvertByteToString(NxpDataHelper.DeviceUniqueId ?? new byte[1]);
            // Uses the helper's JtagId, not this class's property; "X" adds no padding, so
            // 0x0891B01D appears as "0x891B01D".
            buildidentifier.Add("JTAGID", "0x" + NxpDataHelper.JtagId.ToString("X"));
            buildidentifier.Add("UniqueID", uniqueId);

            return JsonConvert.SerializeObject(new { DeviceInfoVersion = 1, BuildIdentifier = buildidentifier, UserData = userdata });

        }
    }
}
