// Stand-in for the programmer host's framework: the FPGA API of a programmer site (pins, supplies,
// the MicroBlaze soft processor), its responses and the design logger. The site itself is
// SimulatedFpga.
namespace AlgoPhy
{
    public enum MBControlE
    {
        Reset,
        Disconnect
    }

    public interface IAlgoFpgaApi
    {
        void SetPin(string pin, bool level);
        bool ReadPin(string pin);
        void VccPowerUp(float voltage);
        void VioPowerUp(float voltage);
        void VccPowerDown();
        void VioPowerDown();
        void MBControl(MBControlE control, bool assert);
        uint MBReadMemory(uint address, bool verbose);
        void MBWriteMemory(uint data, uint address, bool verbose);
    }

    /// <summary>Answer of one MicroBlaze request.</summary>
    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
        public uint ResponseValue { get; set; }
    }

    public class MbApiResponseData : MbApiResponse
    {
        public byte[] ResponseData { get; set; }
    }
}

namespace AlgoPhy.FpgaDesign
{
    public static class Logger
    {
        public static void Info(string message)
        {
            System.Console.WriteLine(message);
        }
    }
}
