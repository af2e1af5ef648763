// Stand-in for the programmer host's framework: the driver base class, its helpers, the HSM the
// host hands in, error codes, exceptions and the logger. Only the members the drivers and the
// example call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoPhy;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace AlgoBase
{
    /// <summary>Base of every driver: settings the host shows, the operation lists it runs.</summary>
    public abstract class BaseAlgo
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        public DriverFamilyFlag FamilyFlag { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string Name { get; set; }
        public string Keywords { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public uint AlgoFlavor { get; set; }
        public long DeviceId { get; set; }
        public uint DriverId { get; set; }
        public string MemorySize { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public long NumUserPages { get; set; }
        public long PageSize { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public string DriverFeature { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public Enum JobProcessEnum { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public int DutId { get; set; }

        public IAlgoFpgaApi FpgaApi { get; set; }
        public HsmApi HsmCall { get; set; }

        public List<int> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract void Init();
        public abstract bool Validate(ref Collection<DriverValidationError> errors);
        public abstract string Put(string cmd);
        public abstract string CollectDeviceInfo();
        public abstract bool DoContinuityTest();
        public abstract bool DoEmptySocketTest();

        public virtual bool IsSecurityProgrammingEnabled()
        {
            return false;
        }

        /// <summary>Asks every operation of the lists to validate; true when any found an error.</summary>
        protected bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            bool hasErrors = false;
            foreach (var op in operationLists.SelectMany(list => list))
            {
                hasErrors |= op.Validate(errors);
            }
            return hasErrors;
        }

        protected static uint CalculateDriverId(long deviceId, int version, int algoTypeVersion, uint algoFlavor)
        {
            return unchecked(((uint)deviceId << 12) | ((uint)(version & 0xF) << 8) | ((uint)(algoTypeVersion & 0xF) << 4) | (algoFlavor & 0xF));
        }

        protected static List<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(int.Parse).ToList();
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string microBlazeCodeVersion)
        {
            MicroBlazeCodeVersion = microBlazeCodeVersion;
        }

        public string MicroBlazeCodeVersion { get; }
    }

    /// <summary>PKCS#11 object templates of the drivers' use cases.</summary>
    public static class AlgoUseCaseAttr
    {
        public static List<IObjectAttribute> GetHashAttributes(int index)
        {
            var factory = new Pkcs11InteropFactories().ObjectAttributeFactory;
            return new List<IObjectAttribute>
            {
                factory.Create(CKA.CKA_CLASS, CKO.CKO_DATA),
                factory.Create(CKA.CKA_TOKEN, true),
                factory.Create(CKA.CKA_LABEL, $"HASH_{index}")
            };
        }
    }

    /// <summary>Stand-in for the host's HSM: keeps data objects by handle.</summary>
    public class HsmApi
    {
        private readonly Dictionary<string, byte[]> _objects = new Dictionary<string, byte[]>();

        public string CreateDataObject(List<IObjectAttribute> template, byte[] value)
        {
            var handle = Guid.NewGuid().ToString();
            _objects[handle] = (byte[])value.Clone();
            return handle;
        }

        public byte[] GetDataObject(string handle)
        {
            return _objects.TryGetValue(handle, out var value) ? (byte[])value.Clone() : null;
        }
    }

    /// <summary>Loads the MicroBlaze design: holds the soft processor in reset, then releases it.</summary>
    public static class MicroBlazeHandler
    {
        public static void LoadByteCode(object design, IAlgoFpgaApi api)
        {
            api.MBControl(MBControlE.Reset, true);
            api.MBControl(MBControlE.Reset, false);
        }
    }
}

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        UnknownError,
        InternalError,
        InternalErrorIOFailure,
        InternalErrorDataLength,
        InternalErrorDataOffset,
        InternalErrorNoReadBuffer,
        InternalErrorReadBufferLength,
        InvalidBufferSize,
        InvalidParameter,
        InvalidParameterData,
        InvalidStateData,
        OffsetOutOfRange,
        VerifyMismatch,
        DriverConfigurationSecurityDataNotFound,
        DriverConfigurationSecurityDataInvalidSize,
        FileIOLoadFailed,
        FileIOLoadVerifyFailed,
        FileIOReadFailed,
        GenericAlgoError,
        ProgMemIdError,
        JTAGOperationError,
        ConfigurationError,
        OperationInterrupted
    }
}

namespace ViperExceptions
{
    public class ViperException : Exception
    {
        public ViperException(AlgoFoundation.ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public AlgoFoundation.ErrorCodes ErrorCode { get; }
    }
}

namespace AlbeRo.Logger
{
    /// <summary>Writes each message as a line to standard output.</summary>
    public class FENBENOLogger
    {
        public void Info(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class FENBENOLogManager
    {
        public static FENBENOLogger GetCurrentClassLogger()
        {
            return new FENBENOLogger();
        }
    }
}
