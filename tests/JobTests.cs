/*
 * End-to-end job tests that run the host on simulated chips and check both the burned fuse words
 * and the printed output. A test that needs state from a job reuses that job's device path. Other
 * tests start on NewDevice blanks, so each blank has its own random unique ID. Failure tests also
 * check that nothing was burned.
 */
using System;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using SimulatedDevice;
using Xunit;
using static HostRun;

/// <summary>One test a job, run the way the host runs it.</summary>
public class JobTests
{
    /// <summary>
    /// Six MAC bytes padded with two zero bytes. A non-zero byte past the sixth is refused, as
    /// RuleTests shows.
    /// </summary>
    private static readonly byte[] Mac = { 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0, 0 };

    /// <summary>
    /// The assertions below expect hex address 0x400 in fuse word 0, 0x470 in word 7, 0x580 in word
    /// 0x18 and 0x590 in word 0x19, a stride of 0x10 per word.
    /// </summary>
    private static readonly string Fuses = FuseFile((0x400, 0x4), (0x470, 0x8), (0x580, 0x11111111), (0x590, 0x22222222));

    [Fact]
    public void Imx8mmProvisioningBurnsMacHashAndLocks()
    {
        var device = NewDevice();
        var (exit, output, chip) = Run(device, Provision(MacFile(Mac)));

        Assert.Equal(0, exit);
        // MAC bytes are packed little-endian: 00 11 22 33 gives 0x33221100 and 44 55 gives 0x5544.
        // The range 0x24..0x26 takes words 0x24 and 0x25 only.
        Assert.Equal(new uint[] { 0x33221100, 0x5544 }, chip.Fuses[0x24..0x26]);
        // The 32 hash bytes fill words 0x18 to 0x1F little-endian. Bytes 00..03 are the first word
        // and 1C..1F the last.
        Assert.Equal(0x03020100u, chip.Fuses[0x18]);
        Assert.Equal(0x1F1E1D1Cu, chip.Fuses[0x1F]);
        // Only bits 0xC200 of word 0 are checked; the other bits may hold anything.
        Assert.Equal(0xC200u, chip.Fuses[0] & 0xC200u);
        Assert.Equal(0x02000000u, chip.Fuses[7]);
        // The last output line is the JSON device info.
        var info = JObject.Parse(output.Trim().Split('\n')[^1]);
        // Fuses[1] is random per chip, so matching its low byte ties the printed ID to this chip.
        // The string starts with a space, hence the three characters.
        Assert.Equal($" {chip.Fuses[1] & 0xFF:X2}", ((string)info["DeviceInfo"]["DeviceUniqueId"])[..3]);
        Assert.Equal(" 00 11 22 33 44 55", (string)info["HabState"]["MacAddress"]);
        Assert.StartsWith(" 00 01 02", (string)info["HabState"]["PublicKeyHash"]);
    }

    [Fact]
    public void Imx8mmVerifyOnlyPassesOnProvisionedChipAndFailsOnBlank()
    {
        var data = MacFile(Mac);
        var device = NewDevice();
        Run(device, Provision(data));
        // This copies the provisioning arguments and adds the verify-only job setting. Because it
        // comes after the other settings, the next line only swaps "program" for "verify".
        string[] verify = [.. Provision(data), "--set", "JobProcessEnum=SecureVerifyOnlyBelle"];
        verify[1] = "verify";

        var provisioned = Run(device, verify);
        Assert.Equal(0, provisioned.Exit);
        // This drives the MAC Verify operation directly on the provisioned chip with just the six
        // MAC bytes. The test passes if no exception is thrown.
        var algo = Driver(Imx8mm, provisioned.Chip);
        algo.PowerUp.Run();
        algo.PreRegionOperations.ForEach(op => op.Run());
        var macVerify = (IConsumeDataV3)algo.MemoryRegions[0].Operations.First(o => o.Name == "Verify");
        macVerify.BeginWrite(new Host.MultiSlice { Data = Mac[..6], NumberOfSlices = 6 });
        var blank = Run(NewDevice(), verify);
        Assert.Equal(1, blank.Exit);
        Assert.Contains("MAC Address failed verification", blank.Output);
        // Words 0x18 to 0x25 cover the hash and MAC, so a failing verify-only run must leave them
        // all blank.
        Assert.All(blank.Chip.Fuses[0x18..0x26], word => Assert.Equal(0u, word));
    }

    [Fact]
    public void Imx8mmTestPointReadGivesTheMac()
    {
        var device = NewDevice();
        Run(device, Provision(MacFile(Mac)));

        var (exit, output, _) = Run(device, Imx8mm, "read", "--flow", "TpVerify");

        Assert.Equal(0, exit);
        // The MAC is printed as all eight stored bytes, including the two zero pad bytes.
        Assert.Contains("MAC Address: 0011223344550000", output);
    }

    [Fact]
    public void Imx8mmValidationRefusesUndefinedStateAndMissingHash()
    {
        var data = MacFile(Mac);
        // Each run leaves out exactly one requirement: the device state on the first, the hash on
        // the second.
        var undefinedState = Run(NewDevice(), Imx8mm, "program", "--flow", "Production", "--data", data, "--hash", Hash);
        var noHash = Run(NewDevice(), Imx8mm, "program", "--flow", "Production", "--data", data, "--set", "DeviceStateSelection=LockedState");

        Assert.Equal(1, undefinedState.Exit);
        Assert.Contains("Please define the 'Device State'.", undefinedState.Output);
        Assert.Equal(1, noHash.Exit);
        Assert.Contains("Secure Boot (HAB) Public Key hash is missing or invalid.", noHash.Output);
        // The hash check refuses the job before anything is burned.
        Assert.All(noHash.Chip.Fuses[0x18..0x26], word => Assert.Equal(0u, word));
    }

    [Theory]
    [InlineData("AlgoNxpIMX8MN")]
    [InlineData("AlgoIMX6")]
    [InlineData("AlgoNxpIMX8MNULBGA306")]
    public void EfuseProgrammingBurnsTheImageWords(string driver)
    {
        var (exit, _, chip) = Run(NewDevice(), driver, "program", "--set", "JobProcessEnum=DataProgramming", "--data", Fuses);

        Assert.Equal(0, exit);
        Assert.Equal(0x4u, chip.Fuses[0]);
        Assert.Equal(0x8u, chip.Fuses[7]);
        // Word 0x1A stays 0 because the image holds no word for it.
        Assert.Equal(new uint[] { 0x11111111, 0x22222222, 0 }, chip.Fuses[0x18..0x1B]);
    }

    [Fact]
    public void EfuseVerifyAndReadOnProgrammedChipVerifyFailsOnAnother()
    {
        var device = NewDevice();
        Run(device, "AlgoNxpIMX8MN", "program", "--set", "JobProcessEnum=DataProgramming", "--data", Fuses);

        Assert.Equal(0, Run(device, "AlgoNxpIMX8MN", "verify", "--data", Fuses).Exit);
        var read = Run(device, "AlgoNxpIMX8MN", "read");
        // The lock word is printed byte by byte, so 0x4 shows as 04000000.
        Assert.Contains("LOCK: 04000000", read.Output);
        // Each fuse word takes a 16-byte slot in the read data. So 0x11111111 and 0x22222222
        // appear with 12 zero bytes between them.
        Assert.Contains("SRK: 1111111100000000000000000000000022222222", read.Output);
        // A new blank chip fails at the first image word, word 0, which it reads as 0.
        var other = Run(NewDevice(), "AlgoNxpIMX8MN", "verify", "--data", Fuses);
        Assert.Equal(1, other.Exit);
        Assert.Contains("eFUSE Address 00 failed verification. Expected: 0x00000004, Actual: 0x00000000.", other.Output);
    }

    [Fact]
    public void RangeFlowProgramsAllRegionsInOneStep()
    {
        var (exit, _, chip) = Run(NewDevice(), "AlgoNxpIMX8MNULBGA306", "program", "--flow", "ProgramRange", "--data", Fuses);

        Assert.Equal(0, exit);
        // One ProgramRange run burns words from the first, second and third image records.
        Assert.Equal(new uint[] { 0x4, 0x8, 0x11111111 }, new[] { chip.Fuses[0], chip.Fuses[7], chip.Fuses[0x18] });
    }

    [Fact]
    public void Imx6WritesClockGatesAndChecksTheJtagId()
    {
        // An empty fuse image is used, so only the memory writes and the ID check happen. The
        // expected ID is the simulated chip's default.
        var (exit, _, chip) = Run(NewDevice(), "AlgoIMX6", "verify", "--data", FuseFile(), "--set", "ExpectedJtagId=0x0891B01D", "--set", "RevisionSelect=true");

        Assert.Equal(0, exit);
        // Memory holds only words written through the firmware's memory write request, so these
        // entries show the driver wrote them.
        Assert.Equal(0xF0C03FFFu, chip.Memory[0x020C4068]);
        Assert.Equal(0xFC3FF00Cu, chip.Memory[0x020C4070]);
    }

    [Theory]
    [InlineData("AlgoNxpIMX8MM")]
    [InlineData("AlgoNxpIMX8MN")]
    [InlineData("AlgoIMX6")]
    [InlineData("AlgoNxpIMX8MNULBGA306")]
    public void EmptySocketTestAnswersFromTheSocket(string driver)
    {
        Assert.Contains("Empty socket test: False", Run(NewDevice(), driver, "est").Output);
        // The same command with --empty must flip the answer.
        Assert.Contains("Empty socket test: True", Run(NewDevice(), driver, "est", "--empty").Output);
    }

    [Theory]
    [InlineData("AlgoNxpIMX8MN", "msgPrimaryData")]
    [InlineData("AlgoIMX6", "BuildIdentifier")]
    [InlineData("AlgoNxpIMX8MNULBGA306", "a")]
    public void EfuseDeviceInfoPutAndContinuity(string driver, string infoKey)
    {
        var device = NewDevice();
        var (_, output, chip) = Run(device, driver, "verify", "--data", FuseFile(), "--set", "ExpectedJtagId=0x0891B01D");
        // Each driver puts its device info under a different key.
        var info = JObject.Parse(output.Trim().Split('\n')[^1])[infoKey];
        var algo = Driver(driver, chip);

        // The ID is printed without leading zeros: 0x0891B01D shows as 0x891B01D.
        Assert.Equal("0x891B01D", (string)info["JTAGID"]);
        var uid = BitConverter.GetBytes(chip.Fuses[1]);
        // The four bytes of Fuses[1] are printed low byte first, each after a space.
        Assert.StartsWith($" {uid[0]:X2} {uid[1]:X2} {uid[2]:X2} {uid[3]:X2}", (string)info["UniqueID"]);
        Assert.Equal("ok", algo.Put("algo_read"));
        Assert.Equal("unknown command", algo.Put("algo_write"));
        // The continuity test must report False on this device.
        Assert.Contains("Continuity test: False", Run(device, driver, "continuity").Output);
    }
}
