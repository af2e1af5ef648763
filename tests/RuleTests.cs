/*
 * Unit tests of the drivers' rules, run directly or through the host. They cover operation queue
 * order per job, fuse masks on programming and verifying, refused empty region lists, the MAC
 * length rule and the i.MX6 ID comparison. The final test covers the error on an empty socket.
 * Direct tests run PowerUp and the pre-region operations first, in that order, before any region
 * operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN;
using SimulatedDevice;
using ViperExceptions;
using Xunit;
using static HostRun;

/// <summary>The rules, branches and error paths the jobs rest on.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("AlgoNxpIMX8MN")]
    [InlineData("AlgoIMX6")]
    [InlineData("AlgoNxpIMX8MNULBGA306")]
    public void FlashContentsQueueOrder(string name)
    {
        // Each driver has its own job enum type, so value 0 is built through Enum.ToObject from
        // the type of its current value.
        var driver = Driver(name, SimulatedChip.CreateNew(), d => d.JobProcessEnum = (Enum)Enum.ToObject(d.JobProcessEnum.GetType(), 0));
        var all = Enumerable.Range(0, driver.MemoryRegions.Count).ToArray();
        // Pre-region operations are dropped. Each region step is named L for a buffer load or F
        // for any other operation, plus its region index, for example "L2 F2".
        string Steps(IEnumerable<DriverOperation> queue) => string.Join(" ", queue
            .Where(op => op.OperationType != DriverOperationType.PreRegionOperation)
            .Select(op => $"{(op.OperationType == DriverOperationType.RegionLoadBuffer ? "L" : "F")}{op.Regions.Single()}"));

        var program = ((IDriverOperationQueue)driver).ConstructOperationQueue(ExecutionFlowType.FlashContents, all);
        Assert.Equal(driver.PreRegionOperations, program.Take(driver.PreRegionOperations.Count).Select(op => op.Operation));
        var data = all.Skip(2);
        // With four regions the expected order is "L2 L3 F2 F3 L1 F1 L0 F0". Regions from 2 up are
        // all loaded before any is flashed, then region 1 and last region 0 are loaded and flashed
        // one at a time.
        Assert.Equal(string.Join(" ", data.Select(i => $"L{i}").Concat(data.Select(i => $"F{i}"))) + " L1 F1 L0 F0", Steps(program));

        driver = Driver(name, SimulatedChip.CreateNew());
        var verify = ((IDriverOperationQueue)driver).ConstructOperationQueue(ExecutionFlowType.FlashContents, all);
        // With the default job there are no loads, only one F step per region in region order.
        Assert.Equal(string.Join(" ", all.Select(i => $"F{i}")), Steps(verify));
    }

    [Fact]
    public void MasksDecideWhatIsBurnedAndVerified()
    {
        var chip = SimulatedChip.CreateNew();
        chip.Fuses[0x19] = 0x5;
        chip.Fuses[0x21] = 0xFF000001;
        // The mask for word 0x18 is set to 0, so that word is never burned.
        var driver = Driver("AlgoNxpIMX8MN", chip, d => ((AlgoNxpIMX8MN)d).EFuseMasks[0x18] = 0);
        driver.PowerUp.Run();
        driver.PreRegionOperations.ForEach(op => op.Run());
        void Run(int region, string operation, params uint[] words)
        {
            var memoryRegion = driver.MemoryRegions[region];
            // The buffer spans the whole region. Word i goes little-endian at byte i*16, and the
            // rest stays zero.
            var data = new byte[memoryRegion.NumSlices * memoryRegion.SliceSizeBytes];
            for (int i = 0; i < words.Length; i++)
                BitConverter.GetBytes(words[i]).CopyTo(data, i * 16);
            var op = (IConsumeDataV3)memoryRegion.Operations.First(o => o.Name == operation);
            op.BeginRange(memoryRegion, 0);
            op.BeginWrite(new Host.MultiSlice { Data = data, NumberOfSlices = memoryRegion.NumSlices });
        }

        Run(2, "Program", 0x11111111, 0, 0x33333333);
        // Word 0x18 stays 0 through its zero mask. Word 0x19 keeps its preset 0x5, since a 0 from
        // the image burns nothing and fuses only go from 0 to 1. Word 0x1A gets 0x33333333.
        Assert.Equal(new uint[] { 0, 0x5, 0x33333333 }, chip.Fuses[0x18..0x1B]);
        // This passes although its first word differs: word 0x18's zero mask leaves it out of the
        // comparison.
        Run(2, "Verify", 0x77777777, 0, 0x33333333);
        // Expected 0x1 against the word preset to 0xFF000001 passes, so the high byte is not
        // compared.
        Run(3, "Verify", 0, 0x00000001);
        var mismatch = Assert.Throws<ViperException>(() => Run(3, "Verify", 0, 0x00000003));
        // The reported actual value is the masked 0x00000001, not the full preset word.
        Assert.Contains("Expected: 0x00000003, Actual: 0x00000001", mismatch.Message);
        Run(0, "Program", 0xFFFFFFFF);
        // All ones burned into word 0, which starts at 0, leaves only the mask's bits: 0x03F0F60C.
        Assert.Equal(0x03F0F60Cu, chip.Fuses[0]);
    }

    [Theory]
    [InlineData("AlgoNxpIMX8MM", ExecutionFlowType.Production, "MAC Address must be specified.")]
    [InlineData("AlgoNxpIMX8MM", ExecutionFlowType.TpVerify, "MAC Address must be specified.")]
    [InlineData("AlgoNxpIMX8MN", ExecutionFlowType.ProgramRange, "ConstructOperationQueue has been called without a region enabled.")]
    [InlineData("AlgoIMX6", ExecutionFlowType.ProgramRange, "ConstructOperationQueue has been called without a region enabled.")]
    [InlineData("AlgoNxpIMX8MNULBGA306", ExecutionFlowType.ProgramRange, "ConstructOperationQueue has been called without a region enabled.")]
    public void EmptyRegionListIsRefused(string name, ExecutionFlowType flow, string message)
    {
        var driver = (IDriverOperationQueue)Driver(name, SimulatedChip.CreateNew());

        // For the i.MX8MM production and test-point flows, the missing MAC is reported before the
        // empty region list.
        Assert.Equal(message, Assert.Throws<ViperException>(() => driver.ConstructOperationQueue(flow, new int[0])).Message);
    }

    [Fact]
    public void MacWriteRefusesNonZeroBytePastTheSixth()
    {
        // The trailing zero is not counted but the non-zero seventh byte is, so seven bytes are
        // reported.
        var (exit, output, chip) = Run(NewDevice(), Provision(MacFile(0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x01, 0x00)));

        Assert.Equal(1, exit);
        Assert.Contains("Write MAC Address: Invalid length - Expected 6 bytes - Received 7 bytes", output);
        // The refusal comes before the MAC word is burned.
        Assert.Equal(0u, chip.Fuses[0x24]);
    }

    [Fact]
    public void Imx6IdCheckRules()
    {
        (int Exit, string Output) Check(params string[] settings)
        {
            // Each check runs on a new blank chip with an empty fuse image. Each setting becomes
            // its own --set pair.
            var args = new List<string> { "AlgoIMX6", "verify", "--data", FuseFile() };
            args.AddRange(settings.SelectMany(s => new[] { "--set", s }));
            var (exit, output, _) = Run(NewDevice(), args.ToArray());
            return (exit, output);
        }

        // 0x0891B01E differs from the chip's ID in the lowest bit, so the check fails.
        var different = Check("ExpectedJtagId=0x0891B01E");
        Assert.Equal(1, different.Exit);
        Assert.Contains("JTAG ID error. Expected=0x0891B01E <-> Actual:0x0891B01D.", different.Output);
        // 0x1891B01D differs only in the top four bits and passes without RevisionSelect. With
        // RevisionSelect, the next check's output reports the mismatch.
        Assert.Equal(0, Check("ExpectedJtagId=0x1891B01D").Exit);
        Assert.Contains("Expected=0x1891B01D <-> Actual:0x0891B01D.", Check("ExpectedJtagId=0x1891B01D", "RevisionSelect=true").Output);
        // An expected ID of 0 passes with RevisionSelect and fails without it.
        Assert.Equal(0, Check("ExpectedJtagId=0", "RevisionSelect=true").Exit);
        Assert.Equal(1, Check("ExpectedJtagId=0").Exit);
    }

    [Fact]
    public void EnterProgrammingModeOnEmptySocketThrowsTheDesignApiMessage()
    {
        // A null chip makes an empty socket. The simulated firmware then answers requests other
        // than the version check with its error reply.
        var driver = Driver("AlgoNxpIMX8MM", null);
        driver.PowerUp.Run();
        driver.PreRegionOperations[0].Run();

        // The first pre-region operation still succeeds, but the second throws the firmware error
        // as a ViperException.
        var error = Assert.Throws<ViperException>(() => driver.PreRegionOperations[1].Run());
        Assert.Equal("SetupConfig: MicroBlaze reported an error", error.Message);
    }
}
