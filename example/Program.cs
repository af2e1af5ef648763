// The host's part: loads a driver by class name and runs one operation on the simulated site.
// dotnet run --project example -- <DriverClass> <program|verify|read|est|continuity> [--flow NAME]
//   [--data FILE] [--hash HEX] [--set Name=Value]... [--regions LIST] [--device FILE] [--empty]
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Driver.SpecialFeature;
using AlgoBase;
using Net.Pkcs11Interop.HighLevelAPI;
using SimulatedDevice;
using ViperExceptions;

public static class Host
{
    /// <summary>
    /// Slice handed to region operations. SliceOffset is always 0 and Length follows Data, so each
    /// operation sees the whole region buffer, starting at its first byte.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public byte[] Data { get; set; }
        public long NumberOfSlices { get; set; }
        public long SliceOffset => 0;
        public long Length => Data.Length;
    }

    public static int Main(string[] args)
    {
        return Run(args, Console.Out);
    }

    /// <summary>
    /// args[0] names the driver class and args[1] the command, so fewer than two arguments throw
    /// IndexOutOfRangeException. Returns 1 on a validation error or a ViperException, otherwise 0.
    /// Other exceptions pass out of Run after the chip state is saved.
    /// </summary>
    public static int Run(string[] args, TextWriter output)
    {
        string command = args[1];
        var options = new Dictionary<string, string>();
        var settings = new List<string[]>();
        // Each option except --empty takes the next argument as its value. The key drops the two
        // leading characters, so "--flow Production" gives options["flow"] = "Production". A
        // repeated option keeps its last value, while each --set is added to the list. An option
        // at the end with no value throws IndexOutOfRangeException.
        for (int i = 2; i < args.Length; i++)
        {
            if (args[i] == "--empty")
                options["empty"] = "";
            else if (args[i] == "--set")
                settings.Add(args[++i].Split('=', 2));
            else
                options[args[i].Substring(2)] = args[++i];
        }

        string devicePath = options.GetValueOrDefault("device", "chip.device.json");
        // With --empty no chip is loaded and the simulated site is built with null, and the device
        // file is neither read nor written.
        var fpga = new SimulatedFpga(options.ContainsKey("empty") ? null : SimulatedChip.Load(devicePath));
        var driver = CreateDriver(args[0]);
        driver.FpgaApi = fpga;
        driver.HsmCall = new HsmApi();
        try
        {
            // Settings naming a driver property are applied now, before Init. All others are kept
            // and applied after Init to every operation that has a property of that name. ToList
            // runs the Where now; a lazy query would call SetProperty on the driver only later,
            // after Init. A "--set" value without '=' leaves s[1] missing and throws.
            var operationSettings = settings.Where(s => !SetProperty(driver, s[0], s[1])).ToList();
            driver.Init();
            foreach (var setting in operationSettings)
                AllOperations(driver).ForEach(op => SetProperty(op, setting[0], setting[1]));
            // The hash is stored only when the driver enables security programming; otherwise
            // --hash is ignored. Hex that is not valid throws FormatException, which the catch
            // below does not handle.
            if (options.TryGetValue("hash", out var hashHex) && driver.IsSecurityProgrammingEnabled())
            {
                StoreHash(driver, Convert.FromHexString(hashHex));
            }

            // The socket tests return before validation, power-up and the queue, so no read data
            // or device info is printed.
            if (command == "est")
            {
                output.WriteLine($"Empty socket test: {driver.DoEmptySocketTest()}");
                return 0;
            }
            if (command == "continuity")
            {
                output.WriteLine($"Continuity test: {driver.DoContinuityTest()}");
                return 0;
            }
            if (command == "read")
            {
                // "read" skips validation. The string that Put returns is ignored.
                driver.Put("algo_read");
            }
            else
            {
                var errors = new Collection<DriverValidationError>();
                // Validate returns true when it found errors. Any command other than read, est and
                // continuity comes here, and one that is not program or verify later reads like
                // "read" does.
                if (driver.Validate(ref errors))
                {
                    foreach (var error in errors)
                        output.WriteLine($"Validation error: {error.Message}");
                    return 1;
                }
            }

            // The flow defaults to FlashContents. Aliases such as Synchronous parse to the same
            // value as ProgramRange. An unknown name throws ArgumentException.
            var flow = Enum.Parse<ExecutionFlowType>(options.GetValueOrDefault("flow", "FlashContents"));
            // "--regions 0,2" gives [0, 2], and empty entries are dropped. Without the option
            // every region index from 0 to Count - 1 is used.
            int[] regions = options.TryGetValue("regions", out var list)
                ? list.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray()
                : Enumerable.Range(0, driver.MemoryRegions.Count).ToArray();
            var queue = ((IDriverOperationQueue)driver).ConstructOperationQueue(flow, regions);
            // The image is always 64 KiB. Without --data it is all zero bytes.
            byte[] image = options.TryGetValue("data", out var dataFile) ? ReadIntelHex(dataFile) : new byte[0x10000];
            var readData = new List<(string, byte[])>();
            // PowerUp runs outside the inner try, so PowerDown runs only once PowerUp has
            // returned.
            driver.PowerUp.Run();
            try
            {
                RunQueue(driver, queue, command, image, readData);
            }
            finally
            {
                // Runs even when the queue throws, so the device is powered down and any data read
                // before the failure is still printed.
                driver.PowerDown.Run();
                foreach (var (name, data) in readData)
                    output.WriteLine($"{name}: {Convert.ToHexString(data)}");
                output.WriteLine(driver.CollectDeviceInfo());
            }
            return 0;
        }
        catch (ViperException ex)
        {
            output.WriteLine(ex.Message);
            return 1;
        }
        finally
        {
            // Saves the chip state back to the same file on every way out of Run, including after
            // errors. Nothing is saved when there is no chip.
            fpga.Chip?.Save(devicePath);
        }
    }

    /// <summary>The driver class of that full or short name.</summary>
    public static BaseAlgo CreateDriver(string className)
    {
        // Only the assembly containing AlgoNxpIMX.IMXParameters is searched. First throws
        // InvalidOperationException when no type matches, and with several matches the first in
        // GetTypes order wins.
        var driverType = typeof(AlgoNxpIMX.IMXParameters).Assembly.GetTypes().First(t => t.FullName == className || t.Name == className);
        return (BaseAlgo)Activator.CreateInstance(driverType);
    }

    private static List<object> AllOperations(BaseAlgo driver)
    {
        // PowerUp and PowerDown may be null; SetProperty returns false for null, and StoreHash
        // filters it out. An operation found in several lists appears once for each list.
        var operations = new List<object> { driver.PowerUp, driver.PowerDown };
        operations.AddRange(driver.PreRegionOperations.Concat(driver.PreRegionOperationsSet2)
            .Concat(driver.PostRegionOperations).Concat(driver.PostRegionOperationsSet2));
        operations.AddRange(driver.MemoryRegions.SelectMany(region => region.Operations));
        return operations;
    }

    /// <summary>Sets the named property where the object has it: enums by name, numbers decimal or 0x hex.</summary>
    private static bool SetProperty(object target, string name, string text)
    {
        // Only public instance properties are found, and the name must match exactly, case
        // included.
        var property = target?.GetType().GetProperty(name);
        if (property == null)
            return false;
        // A property declared as Enum, such as JobProcessEnum, takes the enum type of its current
        // value. That value must not be null.
        var type = property.PropertyType == typeof(Enum) ? property.GetValue(target).GetType() : property.PropertyType;
        // Only a lowercase "0x" prefix counts as hex: "0x10" gives 16 through ToUInt64 and is then
        // converted to the property type. A value too large for that type throws
        // OverflowException. Enum names are case-sensitive, and Enum.Parse also accepts numeric
        // text.
        object value = type.IsEnum ? Enum.Parse(type, text)
            : text.StartsWith("0x") ? Convert.ChangeType(Convert.ToUInt64(text.Substring(2), 16), type)
            : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        property.SetValue(target, value);
        return true;
    }

    /// <summary>Creates the hash in the HSM from each key feature's use-case template and hands over handle and value.</summary>
    private static void StoreHash(BaseAlgo driver, byte[] hash)
    {
        foreach (var op in AllOperations(driver).Where(op => op != null))
        {
            // Only properties whose declared type is exactly KeySpecialFeature are filled. The
            // driver must implement IDriverUseCaseDefinitions, and its template must be a
            // List<IObjectAttribute>.
            foreach (var property in op.GetType().GetProperties().Where(p => p.PropertyType == typeof(KeySpecialFeature)))
            {
                var feature = (KeySpecialFeature)property.GetValue(op);
                var template = (List<IObjectAttribute>)((IDriverUseCaseDefinitions)driver).GetUseCaseObjectTemplate(feature.UseCaseTemplateKey);
                // Each feature gets its own HSM object and handle holding the same hash, while
                // Value refers to the one hash array.
                feature.Handle = driver.HsmCall.CreateDataObject(template, hash);
                feature.Value = hash;
            }
        }
    }

    private static void RunQueue(BaseAlgo driver, Queue<DriverOperation> queue, string command, byte[] image, List<(string, byte[])> readData)
    {
        var loaded = new Dictionary<int, byte[]>();
        // Copies the region's part of the image from MemoryMapOffset, NumSlices * SliceSizeBytes
        // bytes long, and caches it. Example: offset 0x1000 with 4 slices of 256 bytes gives bytes
        // 0x1000 to 0x13FF. A region reaching past 64 KiB gets a shorter buffer.
        byte[] Load(int index)
        {
            var region = driver.MemoryRegions[index];
            return loaded[index] = image.Skip((int)region.MemoryMapOffset).Take((int)(region.NumSlices * region.SliceSizeBytes)).ToArray();
        }
        // Runs the region's operation of that name. Only "Read" results are kept, in run order,
        // labelled with the region's name.
        void Operate(int index, string name, byte[] data)
        {
            var result = RunRegionOperation(driver.MemoryRegions[index], name, data);
            if (name == "Read")
                readData.Add((driver.MemoryRegions[index].Name, result));
        }
        // program runs Program and then Verify with the same data, and verify runs only Verify.
        // Any other command reads.
        void HostOperation(int index, byte[] data)
        {
            if (command == "program")
            {
                Operate(index, "Program", data);
                Operate(index, "Verify", data);
            }
            else if (command == "verify")
                Operate(index, "Verify", data);
            else
                Operate(index, "Read", data);
        }

        // Enumerating the queue does not dequeue its steps. A pre-region step runs its own
        // operation and uses no regions. Every other step needs Regions, since null throws here.
        foreach (var step in queue)
        {
            if (step.OperationType == DriverOperationType.PreRegionOperation)
            {
                step.Operation.Run();
                continue;
            }
            foreach (int index in step.Regions)
            {
                switch (step.OperationType)
                {
                    case DriverOperationType.RegionLoadBuffer:
                        Load(index);
                        break;
                    case DriverOperationType.RegionFlashWithData:
                        // Uses the buffer of an earlier RegionLoadBuffer step for this region if
                        // there is one, otherwise loads it now.
                        HostOperation(index, loaded.GetValueOrDefault(index) ?? Load(index));
                        break;
                    case DriverOperationType.RegionRangeOperation:
                        HostOperation(index, Load(index));
                        break;
                    // These three step types run their operation whatever the command is.
                    case DriverOperationType.RegionProgram:
                        Operate(index, "Program", Load(index));
                        break;
                    case DriverOperationType.RegionVerify:
                        Operate(index, "Verify", Load(index));
                        break;
                    case DriverOperationType.ReadFrmMultiPorts:
                        Operate(index, "Read", Load(index));
                        break;
                }
            }
        }
    }

    private static byte[] RunRegionOperation(MemoryRegionV4 region, string name, byte[] data)
    {
        // The slice gets a copy, so an operation that writes into Data does not change the cached
        // buffer.
        var slice = new MultiSlice { Data = (byte[])data.Clone(), NumberOfSlices = region.NumSlices };
        // Throws InvalidOperationException if the region has no operation of that name.
        var op = region.Operations.First(o => o.Name == name);
        op.BeginRange(region, 0);
        // Operations that take data get BeginWrite and then EndWrite with the same slice. All
        // others must produce data, or the cast throws. For a read, the returned Data is whatever
        // the operation left in the slice.
        if (op is IConsumeDataV3 consume)
        {
            consume.BeginWrite(slice);
            consume.EndWrite(slice);
        }
        else
            ((IProduceDataV3)op).Read(slice);
        op.EndRange();
        return slice.Data;
    }

    /// <summary>Intel Hex data image: data records (00) up to the end-of-file record (01).</summary>
    private static byte[] ReadIntelHex(string path)
    {
        // Record layout: byte 0 is the data length, bytes 1 and 2 are the big-endian address, byte
        // 3 is the type, and data starts at byte 4. Example: ":0400100001020304E2" puts 01 02 03
        // 04 at 0x10 to 0x13. Other record types are skipped, so addresses stay 16-bit, and data
        // running past 0xFFFF makes Array.Copy throw.
        var image = new byte[0x10000];
        foreach (var line in File.ReadLines(path).Select(l => l.Trim()).Where(l => l.StartsWith(":")))
        {
            var record = Convert.FromHexString(line.Substring(1));
            if (record[3] == 0x01)
                break;
            if (record[3] == 0x00)
                Array.Copy(record, 4, image, (record[1] << 8) | record[2], record[0]);
        }
        return image;
    }
}
