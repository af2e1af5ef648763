using System;

namespace AlgoNxpIMX
{
    [Serializable]
    public class IMXParameters
    {
        public IMXParameters() 
        {
            DutId = 0;
            JobProcess = 0;
            // The operations step 16 bytes at a time regardless of this value, so it only sets the
            // slice size reported to the framework.
            PageSize = 1;
            IsDebug = false;
            // Stays null until assigned; write and verify index it for every 16-byte step, so it
            // must be set before either runs.
            eFuseMasks = null;
        }

        /// <summary>
        /// DUT Identification
        /// </summary>
        public int DutId { get; set; }

        /// <summary>
        /// Job Process identification
        /// </summary>
        public int JobProcess { get; set; }

        /// <summary>
        /// Page size in bytes
        /// </summary>
        public long PageSize { get; set; }

        /// <summary>
        /// Debug flag
        /// </summary>
        public bool IsDebug { get; set; }

        /// <summary>
        /// JTAG Tap Information. 
        /// Bear in mind that the TAP information shall be in accordance with the Jtag target 
        /// device type, the script is expecting the target TAP as an input parameter also, 
        /// so the user may execute same script by changing this information according to 
        /// the targeted device.
        /// </summary>
        public uint TapInfo { get; set; }

        /// <summary>
        /// JTAG target device
        /// </summary>
        public uint TargetTap { get; set; }

        /// <summary>
        /// OTP Memory Base address
        /// </summary>
        public uint OcOtpBaseAddress { get; set; }

        /// <summary>
        /// JTAG ID
        /// </summary>
        public uint JtagId { get; set; }

        //NXP, some eFuse bit locations are not valid to be burned, a list of non-allowed bits will be placed
        //into this variable and evaluated during the consume and verify.
        public uint[] eFuseMasks { get; set; }
    }
}
