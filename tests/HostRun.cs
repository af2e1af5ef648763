/*
 * Runs the example host and builds its inputs for the tests. Each device file is a fresh temp
 * path, so a run starts on a new chip and later runs that reuse the path see what earlier runs
 * burned. Run returns the exit code, the text output and the chip read back from that file.
 * HexFile, FuseFile and MacFile write Intel Hex images for --data. Driver puts a driver on a
 * simulated site without the host, and Provision holds the shared argument list for the i.MX8MM
 * production job.
 */
using System;
using System.IO;
using System.Linq;
using AlgoBase;
using SimulatedDevice;

/// <summary>Runs the example host on a chip file of the test's own and data images it writes.</summary>
public static class HostRun
{
    public const string Imx8mm = "AlgoNxpIMX8MM";
    public const string Hash = "000102030405060708090a0b0c0d0e0f101112131415161718191a1b1c1d1e1f";

    /// <summary>
    /// The file does not exist yet, so the first load of this path gives a blank chip with a random
    /// unique ID.
    /// </summary>
    public static string NewDevice() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");

    public static (int Exit, string Output, SimulatedChip Chip) Run(string device, params string[] args)
    {
        var output = new StringWriter();
        // --device is appended after the caller's arguments. Chip is null when no file was left at
        // the path.
        int exit = Host.Run(args.Concat(new[] { "--device", device }).ToArray(), output);
        return (exit, output.ToString(), File.Exists(device) ? SimulatedChip.Load(device) : null);
    }

    /// <summary>An Intel Hex file with one data record per (address, bytes).</summary>
    public static string HexFile(params (int Address, byte[] Data)[] records)
    {
        var path = Path.GetTempFileName();
        // Each record is byte count, address high and low byte, type 0 (data), the data, then a
        // checksum. The checksum is the two's complement of the byte sum. For (0x400, 04 00 00 00)
        // the bytes sum to 0x0C and the line is :0404000004000000F4. Only the low 16 bits of an
        // address are written. The list ends with the end-of-file record.
        File.WriteAllLines(path, records.Select(r =>
        {
            var record = new byte[] { (byte)r.Data.Length, (byte)(r.Address >> 8), (byte)r.Address, 0 }.Concat(r.Data).ToArray();
            return ":" + Convert.ToHexString(record) + ((byte)-record.Sum(b => b)).ToString("X2");
        }).Append(":00000001FF"));
        return path;
    }

    /// <summary>
    /// Each word is written in the machine's byte order, so on little-endian hosts 0x4 becomes 04
    /// 00 00 00.
    /// </summary>
    public static string FuseFile(params (int Address, uint Word)[] words) =>
        HexFile(words.Select(w => (w.Address, BitConverter.GetBytes(w.Word))).ToArray());

    public static string MacFile(params byte[] mac) => HexFile((0, mac));

    /// <summary>A driver on the site of the given chip, configured and initialised.</summary>
    public static BaseAlgo Driver(string name, SimulatedChip chip, Action<BaseAlgo> configure = null)
    {
        // The simulated site is set before configure and Init, so both already see it. A null chip
        // gives an empty socket.
        var driver = Host.CreateDriver(name);
        driver.FpgaApi = new SimulatedFpga(chip);
        configure?.Invoke(driver);
        driver.Init();
        return driver;
    }

    public static string[] Provision(string data) => new[]
    {
        Imx8mm, "program", "--flow", "Production", "--data", data, "--hash", Hash, "--set", "DeviceStateSelection=LockedState"
    };
}
