// Stand-in for the programmer host's framework: the driver interface the host runs drivers
// through (operations, queue steps, validation, configuration attributes) and the driver base
// types (memory regions, catalogue enums). Only the members the drivers and the example call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
        long MemoryMapOffset { get; }
    }

    public interface IMultiSlice
    {
        byte[] Data { get; set; }
        long NumberOfSlices { get; set; }
        long SliceOffset { get; }
        long Length { get; }
    }

    public interface ISliceOperationV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange();
    }

    public interface IConsumeDataV3 : ISliceOperationV3
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IProduceDataV3 : ISliceOperationV3
    {
        void Read(IMultiSlice dataSlice);
    }

    /// <summary>The host's flows. Each driver names them in its own words; the aliases share a value.</summary>
    public enum ExecutionFlowType
    {
        FlashContents,
        Asynchronous = FlashContents,
        OverridenProgramming = FlashContents,
        ProgramRange,
        Synchronous = ProgramRange,
        CustomFlow = ProgramRange,
        Production,
        TpVerify
    }

    /// <summary>The steps of a queue. Each driver names them in its own words; the aliases share a value.</summary>
    public enum DriverOperationType
    {
        PreRegionOperation,
        ExecutePreRegionOperation = PreRegionOperation,
        PreRegion = PreRegionOperation,
        RegionLoadBuffer,
        RegionDataLoad = RegionLoadBuffer,
        RbaDataCreation = RegionLoadBuffer,
        RegionFlashWithData,
        MemoryRegion = RegionFlashWithData,
        RbaDataPush = RegionFlashWithData,
        RegionRangeOperation,
        CustomMemeoryRegion = RegionRangeOperation,
        Region = RegionRangeOperation,
        RegionProgram,
        RegionVerify,
        ReadFrmMultiPorts
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType operationType, IRun operation, int[] regions = null)
        {
            OperationType = operationType;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType OperationType { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public interface IDriverUseCaseDefinitions
    {
        object GetUseCaseMechanism(string key);
        object GetUseCaseObjectTemplate(string key);
    }

    public enum ValidationErrorTypes
    {
        ShortTermAlgError = 1
    }

    public class DriverValidationError
    {
        public enum ErrorCatagory
        {
            DriverConfiguration = 2
        }

        public DriverValidationError(int errorType, string message)
        {
            ErrorType = errorType;
            Message = message;
        }

        public DriverValidationError(ErrorCatagory category, string message) : this((int)category, message)
        {
        }

        public int ErrorType { get; }
        public string Message { get; }
    }

    [Flags]
    public enum ConfigurationAccess
    {
        DeveloperRead = 1,
        DeveloperWrite = 2,
        Algorithm = 4,
        Always = 8,
        Restricted = 16,
        ReadWriteWhileLocked = 32
    }

    public enum ConfigurationPresentation
    {
        Textbox,
        Checkbox,
        ComboBox
    }

    public enum Condition
    {
        Equal
    }

    /// <summary>Marks a setting the host shows to the user.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute()
        {
        }

        public ConfigurableAttribute(string label, ConfigurationAccess access, string comment)
        {
            Label = label;
            Access = access;
            Comment = comment;
        }

        public string Label { get; set; }
        public ConfigurationAccess Access { get; set; }
        public string Comment { get; set; }
        public ConfigurationPresentation Presentation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SecurityConfigurableAttribute : ConfigurableAttribute
    {
        public SecurityConfigurableAttribute(string label, ConfigurationAccess access, string comment, ConfigurationPresentation presentation)
            : base(label, access, comment)
        {
            Presentation = presentation;
        }
    }

    /// <summary>Shows a setting only while another one meets the condition.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string label, Condition condition, object value)
        {
            Label = label;
            Condition = condition;
            Value = value;
        }

        public string Label { get; }
        public Condition Condition { get; }
        public object Value { get; }
    }

    /// <summary>Marks the job process setting with the enum its choices come from.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string label, string comment, Type choices)
        {
            Label = label;
            Comment = comment;
            Choices = choices;
        }

        public string Label { get; }
        public string Comment { get; }
        public Type Choices { get; }
    }
}

namespace AlbeRo.Viper.DriverInterface.Driver.SpecialFeature
{
    public enum SecurityDataUser
    {
        DriverUser
    }

    /// <summary>A secret the host keeps in its HSM; the driver gets the handle and the value.</summary>
    public class KeySpecialFeature
    {
        public KeySpecialFeature(SecurityDataUser user, bool required)
        {
        }

        public string UseCaseTemplateKey { get; set; }
        public string Handle { get; set; }
        public object Value { get; set; }
        public bool Encrypt { get; set; }
        public byte[] EncryptedData { get; set; }
    }
}

namespace AlbeRo.Viper.DriverBase.Driver
{
    using AlbeRo.Viper.DriverInterface.Driver;

    /// <summary>A memory region of the device with the operations the host runs on it.</summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numSlices, long sliceSizeBytes, long startAddress, byte blankState,
            long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset, IDictionary<string, string> regionFeature)
        {
            Name = name;
            NumSlices = numSlices;
            SliceSizeBytes = sliceSizeBytes;
            StartAddress = startAddress;
            BlankState = blankState;
            MinSubRangeSize = minSubRangeSize;
            SingleImagePerRegion = singleImagePerRegion;
            MemoryMapOffset = memoryMapOffset;
            RegionFeature = regionFeature;
        }

        public string Name { get; }
        public long NumSlices { get; }
        public long SliceSizeBytes { get; }
        public long StartAddress { get; }
        public byte BlankState { get; }
        public long MinSubRangeSize { get; }
        public bool SingleImagePerRegion { get; }
        public long MemoryMapOffset { get; }
        public IDictionary<string, string> RegionFeature { get; }
        public List<ISliceOperationV3> Operations { get; } = new List<ISliceOperationV3>();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string family)
        {
            Family = family;
        }

        public string Family { get; }
    }

    public enum DriverFamilyFlag
    {
        Nxp,
        NXP_8M_MINI,
        Imx6,
        SecureMcu
    }

    public enum DriverReleaseStatus
    {
        Development,
        NPR,
        RELEASED,
        Official
    }

    public enum ManufacturerList
    {
        Nxp
    }

    public enum VoltageLevels
    {
        Ttl,
        V33,
        Vext
    }

    [Flags]
    public enum AlgoFlavorbitmask : uint
    {
        None = 0
    }
}
