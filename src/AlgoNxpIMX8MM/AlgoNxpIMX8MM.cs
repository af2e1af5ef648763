/*
 * Sets up a driver for provisioning a secure microcontroller over JTAG. The constructor fixes the
 * device identity and defaults. Init builds one shared IMXParameters block and the chains of
 * pre-region, region and post-region operations, all sharing the same FPGA API and helper objects.
 * ConstructOperationQueue turns those lists into an ordered queue that depends on the execution
 * flow type, the selected job process and whether any regions are enabled. Put, the use-case
 * lookups and the empty-socket test use objects that only Init creates, so Init must run before
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy.FpgaDesign;
using Newtonsoft.Json;
using AlgoBase;
using AlgoFoundation;
using Net.Pkcs11Interop.HighLevelAPI;
using System.ComponentModel;
using ViperExceptions;

namespace AlgoNxpIMX8MM
{
    [Serializable]
    public class AlgoNxpIMX8MM : BaseAlgo, IDriverOperationQueue, IDriverUseCaseDefinitions
    {
        #region IMX_8MM

        // Define Device State Minimum = 0
        public enum DeviceState
        {
            // When the device was never provisioned, set state to UNDEFINED
            [Description("Undefined State - Please select Provisioning")]
            UndefinedState = 0,
            
            //LOCKED State
            [Description("LOCKED State: All Provisioning is done")]
            LockedState = 3,
        }

        /// <summary>
        /// These codes are compared as integers against JobProcessEnum throughout: 4 queues a
        /// program step then a verify step, and 5 queues only the verify step.
        /// </summary>
        public enum JobProgVerifyProcess
        {
            [Description("Security Provisioning and Verification ")]
            SecureProgramAndVerifyBelle = 4,

            [Description("Security Verification only ")]
            SecureVerifyOnlyBelle = 5,
        }

        /// <summary>
        /// The attribute applies to the compiler-generated backing field, so binary serialization
        /// skips the helper and a deserialized instance does not carry it. Only the constructor
        /// creates it.
        /// </summary>
        [field: NonSerialized]
        public AlgoNxpIMX8MMData NxpDataHelper
        {
            get;
            set;

        }

        [field: NonSerialized]
        public AlgoNxpIMX8MMJtag NxpJtagHelper
        {
            get;
            set;

        }


        public Enum JobBceProcessEnum { get; set; }

        public uint TapInfo { get; set; }

        public uint TargetTap { get; set; }

        public uint OcOtpBaseAddress { get; set; }

        [ProcessAttributes("Device State:", "Select the desired state for the device.", typeof(DeviceState))]
        public DeviceState DeviceStateSelection { get; set; }

        #endregion
        /// <summary>
        /// Excluded from XML serialization. Both dictionaries stay null until Init builds them.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, IMechanism> IMX8mmMechanisms;

        [XmlIgnore]
        public Dictionary<string, List<IObjectAttribute>> IMX8mmAttributes;
        public AlgoNxpIMX8MM()
        {
            FamilyFlag = DriverFamilyFlag.SecureMcu;
            ReleaseStatus = DriverReleaseStatus.Official;
            Manufacturer = ManufacturerList.Nxp;
            Name = "NXP i.MX8M Mini Secure Element";
            Keywords = "Melrator Provisioning NXP i.MX8M Mini";
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = (uint)AlgoFlavorbitmask.None;
            DeviceId = 0x44C9;
            MemorySize = "8kB";
            DevicePackage = "BGA486";
            AdapterListString = "110118";
            DeviceMenuName = "IMX8MM";
            PartNamesString = "IMX8M Mini";

            // These are only defaults. Init copies whatever values they hold at that moment into
            // IMXPara.
            TapInfo = 0x4;
            TargetTap = 0;
            OcOtpBaseAddress = 0x3035_0000;
            // Named memory mapping to the memory values stored on the DUT
            DataObjectCount = 1;

            NumUserPages = 8;
            PageSize = 1;

            // Must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned,
            // because it reads their current values. Changing any of them afterwards does not
            // update DriverId.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);


            // Device/Algo Features
            IoVoltageLevels = 0;

            DriverFeature = "Melrator Provisioning of High Assurance Boot and MAC Address";

            FootNotes = @"This support sets up an NXP i.MX8M Mini device for Melrator.
The following information is required:

- The High Assurance Boot (HAB, Secure Boot) Verification Public Key hash.
- The MAC address to be provisioned to the device.

These are provisioned into the OTP fuses (eFuses) of the device.

In addition, these provisioned OTP fuse areas are locked, and the HAB enforcement fuses are set.
    ";


            PinResourceFilter = new string[]
           {
                "EX5",
                "EX6",
                "EX9",
                "EX10&SKIP",
                "EX11",
                "EX12",
                "EX13&SKIP",
                "EX15",
                "EX16",
                "EX17",
                "EX18"
           };


            // The data helper receives this instance, while the JTAG helper is created on its own.
            // Both get the FPGA API only later, in Init.
            NxpDataHelper = new AlgoNxpIMX8MMData(this);
            NxpJtagHelper = new AlgoNxpIMX8MMJtag();
            // With program-and-verify (4) as the default and the undefined device state set just
            // below, Validate reports an error until a device state is chosen.
            JobProcessEnum = JobProgVerifyProcess.SecureProgramAndVerifyBelle;

            DeviceStateSelection = DeviceState.UndefinedState;


            // set versioning info
            AlgoVersioning = new AlgoVersioning("MB_3_V03");
        }

        ~AlgoNxpIMX8MM()
        {
        }

        #region iMX8MM Properties

        public AlgoNxpIMX.IMXParameters IMXPara { set; get; }

        public long DataObjectCount { get; set; }

        [Configurable("Smallest possible number of bytes that can be programmed", ConfigurationAccess.DeveloperRead | ConfigurationAccess.DeveloperWrite,
            "Can be as small as one byte.")]
        public long PageSize { get; set; }

        #endregion

        public override void Init()
        {
            // IMXPara is a snapshot. JobProcess, TapInfo, TargetTap and OcOtpBaseAddress are
            // copied here as plain numbers, so changing those properties after Init does not reach
            // the operations that hold this object.
            IMXPara = new AlgoNxpIMX.IMXParameters
            {
                PageSize = 1,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                TapInfo = TapInfo,
                TargetTap = TargetTap,
                OcOtpBaseAddress = OcOtpBaseAddress
            };

            NxpDataHelper.Init(FpgaApi);
            NxpJtagHelper.Init(FpgaApi);

            IMXPara.IsDebug = false;
            NxpJtagHelper.IsDebug = false;

            // Create helper structures to resolve trim, socket and pertinent algorithm references
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // 1. Operations
            PowerUp = new AlgoNxpIMX8MMPowerUpOperation(FpgaApi, IMXPara, NxpJtagHelper);

            // Pre-region operations keep the order they are added in: setup, entering programming
            // mode, then reading the device unique ID. The TpVerify flow runs only the first of
            // them.
            PreRegionOperations.Add(new AlgoNxpIMX8MMSetupMb(FpgaApi, IMXPara, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoNxpIMX8MMEnterProgMode(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            PreRegionOperations.Add(new AlgoNxpIMX8MMReadDeviceUniqueId(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper));
            
            var attributes = new Dictionary<string, string>();
            attributes.Add("IsDataAlgoBound", "true");
            attributes.Add("RunConsumeOperationSerial", "true");
            // A single region is defined, holding write, read and verify operations in that order.
            // These operations and the post-region ones receive DeviceStateSelection as an enum
            // value, so the state must be chosen before Init is called.
            var dataAlgoWriteOp = new AlgoNxpIMX8MMDataObjectOperation("MAC Address", 0x08, 1, 0, 0, 8, false, 0,
                attributes);
            dataAlgoWriteOp.Operations.Add(new NxpIMX8MMDataObjectWriteOperation(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper, DeviceStateSelection));
            dataAlgoWriteOp.Operations.Add(new NxpIMX8MMDataObjectReadOperation(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper, DeviceStateSelection));
            dataAlgoWriteOp.Operations.Add(new NxpIMX8MMDataObjectVerifyOperation(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper, DeviceStateSelection));
            MemoryRegions.Add(dataAlgoWriteOp);

            // The hash write comes before the secure boot lock. ConstructOperationQueue appends
            // the enabled ones after the region steps, whatever the flow type.
            PostRegionOperationsSet2.Add(new AlgoNxpIMX8MMWritePublicKeyHash(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper, DeviceStateSelection));
            PostRegionOperationsSet2.Add(new AlgoNxpIMX8MMLockSecureBoot(FpgaApi, IMXPara, NxpDataHelper, NxpJtagHelper, DeviceStateSelection));

            PowerDown = new AlgoNxpIMX8MMPowerDownOperation(FpgaApi, IMXPara, NxpJtagHelper);

            IMX8mmMechanisms = new Dictionary<string, IMechanism> { };
            // For object templates only the HASH_TEMPLATE key is registered. The mechanism map
            // starts empty, so GetUseCaseMechanism returns null for every key until entries are
            // added to it.
            IMX8mmAttributes = new Dictionary<string, List<IObjectAttribute>> { { "HASH_TEMPLATE", AlgoUseCaseAttr.GetHashAttributes(0) } };
        }

        #region IDriverOperationQueue Implementation

        /// <summary>
        /// Production queues every enabled pre-region operation, then RegionProgram plus
        /// RegionVerify for job 4, only RegionVerify for job 5, or no region step for any other
        /// value, each step covering all enabledRegions at once. TpVerify queues the first
        /// pre-region operation regardless of its Enabled flag, then one ReadFrmMultiPorts step.
        /// Any other type gets only the post-region steps. Example: Production, job 4, regions {0},
        /// all operations enabled gives 3 pre + 2 region + 2 post = 7 entries.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();

            // JobProcessEnum is typed as Enum, so it is converted to int before being compared
            // with the job process codes.
            var jobProcess = Convert.ToInt32(this.JobProcessEnum);

            if (type == ExecutionFlowType.Production)
            {
                foreach (IRun op in PreRegionOperations)
                {
                    if (op.Enabled == false)
                    {
                        continue;
                    }

                    queue.Enqueue(new DriverOperation(DriverOperationType.ExecutePreRegionOperation, op));
                }


                // Null or empty enabledRegions throws before any post-region step is added, so no
                // queue is returned when the MAC address region is not enabled.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // User Page(s)

                    if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.SecureProgramAndVerifyBelle))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RegionProgram, null, enabledRegions));
                        queue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                    }
                    else if (jobProcess == Convert.ToInt32(JobProgVerifyProcess.SecureVerifyOnlyBelle))
                    {
                        queue.Enqueue(new DriverOperation(DriverOperationType.RegionVerify, null, enabledRegions));
                    }
                }
                else
                {
                    // MAC address data needs to be provided
                    throw new ViperException(ErrorCodes.InvalidParameterData, $"MAC Address must be specified.");
                }
            }

            else if (type == ExecutionFlowType.TpVerify)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.ExecutePreRegionOperation, PreRegionOperations[0]));

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.ReadFrmMultiPorts, null, enabledRegions));
                }
                else
                {
                    // MAC address data needs to be provided
                    throw new ViperException(ErrorCodes.InvalidParameterData, $"MAC Address must be specified.");
                }
            }
            foreach (IRun op in PostRegionOperationsSet2)
            {
                if (op.Enabled == false)
                {
                    continue;
                }
                // Post-region steps are queued with the same ExecutePreRegionOperation type used
                // for the pre-region steps.
                queue.Enqueue(new DriverOperation(DriverOperationType.ExecutePreRegionOperation, op));
            }
            return queue;
        }

        #endregion

        /// <summary>
        /// Returns true when errors were found, not when validation passed. The device state check
        /// adds an error only for job processes 4 and 5 while the state is still undefined. The
        /// generic check over all four operation lists can set the flag by itself.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool hasErrors = false;

            // need to select operation to be done before proceeding
            if (DeviceStateSelection == DeviceState.UndefinedState)
            {
                // undefinedstate is not allowed
                if (Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.SecureProgramAndVerifyBelle) ||
                    Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.SecureVerifyOnlyBelle))
                {
                    errors.Add(new DriverValidationError((int)ValidationErrorTypes.ShortTermAlgError, "Please define the 'Device State'."));
                    hasErrors = true;
                }
            }

            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                hasErrors = true;
            }

            return hasErrors;
        }

        /// <summary>
        /// Only algo_read and algo_lfm are recognised. Both overwrite JobProcess on IMXPara with
        /// 255, a value outside the two job process codes, and reply ok. Any other string,
        /// including null, returns unknown command and changes nothing. Relies on Init having
        /// created IMXPara.
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info($"Dut {DutId}: AlgoNxpIMX8MM --> Put(string cmd) is called with: '{cmd}'");
            string ret = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                // Force verify only
                this.IMXPara.JobProcess = 255;
                ret = "ok";
            }

            return ret;
        }

        /// <summary>
        /// Builds JSON shaped as {Version:1, DeviceInfo:{DeviceUniqueId},
        /// HabState:{IsPublicKeyHashEncrypted, PublicKeyHash, MacAddress}} from values the data
        /// helper holds. Any missing byte array is replaced by a single zero byte before it is
        /// converted to a string.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var deviceUniqueId = NxpDataHelper.ConvertByteToString(NxpDataHelper.DeviceUniqueId ?? new byte[] { 0 });
            var devInfo = new { DeviceUniqueId = deviceUniqueId };
            var macAddress = NxpDataHelper.MacAddress;
            // The MAC address is reported only when the helper marks it verified. Otherwise it
            // becomes the same single zero byte used for a missing array, so an unverified address
            // and a missing one look identical in the output.
            if (!NxpDataHelper.MacAddressVerified)
            {
                macAddress = new byte[] { 0 };
            }

            var mac = NxpDataHelper.ConvertByteToString(macAddress ?? new byte[] { 0 });
            var hab = new
            {
                IsPublicKeyHashEncrypted = NxpDataHelper.IsPublicKeyHashEncrypted,
                PublicKeyHash = NxpDataHelper.ConvertByteToString(NxpDataHelper.PublicKeyHashValue ?? new byte[] { 0 }),
                MacAddress = mac
            };
            var devInfoFinal = new { Version = 1, DeviceInfo = devInfo, HabState = hab };
            return JsonConvert.SerializeObject(devInfoFinal);
        }

        /// <summary>
        /// Returns null for unknown keys. It throws if called before Init, because the dictionary
        /// is created there.
        /// </summary>
        public object GetUseCaseMechanism(string key)
        {
            return (IMX8mmMechanisms.TryGetValue(key, out IMechanism value)) ? value : null;
        }

        /// <summary>
        /// After Init only HASH_TEMPLATE resolves, to the list built by GetHashAttributes(0). Other
        /// keys give null.
        /// </summary>
        public object GetUseCaseObjectTemplate(string key)
        {
            return (IMX8mmAttributes.TryGetValue(key, out List<IObjectAttribute> value)) ? value : null;
        }

        /// <summary>
        /// No continuity test is performed here, and the result is false.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// Powers the socket, resets JTAG and reads the DAP count from the JTAG helper, then powers
        /// down. True, meaning the socket is empty, only when the count is below 1. Uses PowerUp
        /// and PowerDown, which Init creates.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            PowerUp.Run();

            NxpJtagHelper.JtagReset();
            int dapCount = NxpJtagHelper.JtagGetDapCount();

            PowerDown.Run();

            var result = dapCount < 1;
            Logger.Info($" *** Dut {this.DutId}: ALGO-EST - End, --- >>> Result {result}  <<< --- *** ");
            return result;
        }

        /// <summary>
        /// True for job process codes 4 and 5, and false for any other value, including 255 as set
        /// by Put.
        /// </summary>
        public override bool IsSecurityProgrammingEnabled()
        {
            return Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.SecureProgramAndVerifyBelle) ||
                Convert.ToInt32(JobProcessEnum) == Convert.ToInt32(JobProgVerifyProcess.SecureVerifyOnlyBelle);
        }
    }
}
