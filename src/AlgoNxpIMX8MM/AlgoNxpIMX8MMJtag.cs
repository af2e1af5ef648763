/*
 * Bit-bangs a JTAG port over FPGA pins and wraps a JTAG design object whose calls do IR/DR, memory
 * and OCOTP fuse access. The MbApi-based methods need Init to run first. The shadow-word methods
 * map a fuse index to a shadow-register address and use plain memory access; they report errors in
 * the returned response instead of throwing. The pin-level methods share jtagState and nextTDI:
 * RunFrameRow leaves its last bit unclocked, and the next call made in a Shift state clocks it.
 * Moves between TAP states therefore have to go through the JtagTo and JtagReset methods, which
 * keep jtagState matching the TAP.
 */
using System;
using AlbeRo.Logger;

namespace AlgoNxpIMX8MM
{
    [Serializable]
    public class AlgoNxpIMX8MMJtag
    {
        private AlgoPhy.IAlgoFpgaApi _api;
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// Null until Init creates it from the FPGA API, and every wrapper below dereferences it.
        /// </summary>
        public JtagDesignNxpIMX8MM.AlgoJtagDesignNxpIMX8MM MbApi = null;

        public bool IsDebug = false;
        public bool verboseDebug = false;
        public bool verboseVerboseDebug = false;

        public AlgoNxpIMX8MMJtag()
        {
        }

        public void Init(AlgoPhy.IAlgoFpgaApi api)
        {
            _api = api;
            MbApi = new JtagDesignNxpIMX8MM.AlgoJtagDesignNxpIMX8MM(_api);
            IsDebug = false;
        }

        public AlgoPhy.MbApiResponse ConfigJtag(uint tapInfo, uint targetTap, uint ocOtpBaseAddress)
        {
            return MbApi.SetupConfig(tapInfo, targetTap, ocOtpBaseAddress);
        }

        /// <summary>
        /// Runs JtagInit and then EnterDebugMode. It returns the first failed response, or the
        /// second response if both pass.
        /// </summary>
        public AlgoPhy.MbApiResponse PrepareJtagOcotp()
        {
            AlgoPhy.MbApiResponse status = MbApi.JtagInit();
            if (status.Fail)
            {
                return status;
            }
            status = MbApi.EnterDebugMode();
            if (status.Fail)
            {
                return status;
            }

            return status;
        }

        public AlgoPhy.MbApiResponse LoadIr(uint instruction)
        {
            return MbApi.LoadIr(instruction);
        }

        public AlgoPhy.MbApiResponse CompareDr(uint expectedData, uint mask)
        {
            return MbApi.CompareDr(expectedData, mask);
        }

        public AlgoPhy.MbApiResponse WriteOcotpFuseWord(uint targetAddress, uint sourceData)
        {
            return MbApi.WriteOcotpFuseWord(targetAddress, sourceData);
        }

        public AlgoPhy.MbApiResponse WriteOcotpShadowWord(uint targetAddress, uint sourceData)
        {
            // Fail carries the outcome. The throws below only jump to the catch, which keeps a
            // message already set and otherwise reports the exception text.
            AlgoPhy.MbApiResponse response = new AlgoPhy.MbApiResponse();
            response.Fail = false;
            response.ResponseValue = 6;

            try
            {
                // Valid fuse indices are 0 to 0xff. For example, 0x100 is rejected before any
                // write.
                if (targetAddress > 0xff)
                {
                    response.Fail = true;
                    response.ResponseString = $"WriteOcotpShadowWord: eFuse address > 0xff: 0x{targetAddress:x8}";

                    throw new Exception();
                }

                if (MbApi.WriteMemory(AlgoNxpIMX8MMData.ShadowAddressFromFuseAddress(targetAddress), sourceData).Fail)
                {
                    response.Fail = true;
                    response.ResponseString = $"WriteOcotpShadowWord: Write Error";

                    throw new Exception();
                }

                response.Fail = false;
            }
            catch (Exception ex)
            {
                if (!response.Fail)
                {
                    response.Fail = true;
                    response.ResponseString = $"WriteOcotpShadowWord: Error: {ex}";
                }
            }
            return response;
        }

        public AlgoPhy.MbApiResponseData ReadOcotpFuseWord(uint sourceAddress)
        {
            return MbApi.ReadOcotpFuseWord(sourceAddress);
        }

        public AlgoPhy.MbApiResponseData ReadOcotpShadowWord(uint sourceAddress)
        {
            AlgoPhy.MbApiResponseData response = new AlgoPhy.MbApiResponseData();
            response.Fail = false;
            response.ResponseValue = 6;

            try
            {
                if (sourceAddress > 0xff)
                {
                    response.Fail = true;
                    response.ResponseString = $"ReadOcotpShadowWord: eFuse address > 0xff: 0x{sourceAddress:x8}";

                    throw new Exception();
                }

                AlgoPhy.MbApiResponseData tempResponse = MbApi.ReadMemory(AlgoNxpIMX8MMData.ShadowAddressFromFuseAddress(sourceAddress));
                // At least four bytes must come back. Only the first four are copied, so a longer
                // reply is trimmed to one word.
                if (tempResponse.Fail || tempResponse.ResponseData == null || tempResponse.ResponseData.Length < 4)
                {
                    response.Fail = true;
                    response.ResponseString = $"ReadOcotpShadowWord: Read Error";

                    throw new Exception();
                }
                response.ResponseData = new byte[4];
                Array.Copy(tempResponse.ResponseData, 0, response.ResponseData, 0, 4);

                response.Fail = false;
            }
            catch (Exception ex)
            {
                if (!response.Fail)
                {
                    response.Fail = true;
                    response.ResponseString = $"ReadOcotpShadowWord: Error: {ex}";
                }
            }
            return response;
        }

        public AlgoPhy.MbApiResponseData ReadMem(uint sourceAddress)
        {
            return MbApi.ReadMemory(sourceAddress);
        }

        public AlgoPhy.MbApiResponse WriteMem(uint targetAddress, uint sourceData)
        {
            return MbApi.WriteMemory(targetAddress, sourceData);
        }

        private bool ReadTdo()
        {
            return _api.ReadPin("EX6");
        }

        private enum JtagState
        {
            Unknown = 0,
            Reset = 1,
            ShiftDR = 2,
            ShiftIR = 3
        }
        /// <summary>
        /// Starts as Unknown, so the first transition method resets the TAP before it moves.
        /// </summary>
        private JtagState jtagState;
        /// <summary>
        /// Holds the TDI value of the last, still unclocked bit from a call that ended without
        /// endData. The next call replays it on its opening clock.
        /// </summary>
        private bool nextTDI;

        /// <summary>
        /// Shifts bitCount bits, taking TDI and TMS from the low bit of their arguments upward. It
        /// returns TDO sampled before each bit is applied, with the first sample in bit 0. In a
        /// Shift state it starts with one clock that carries the previous call's deferred TDI, with
        /// TMS high only if some bit of bitsTMS is set. Every bit except the last is clocked in the
        /// loop. With endData the last bit is clocked at the end, with TMS forced high in a Shift
        /// state; otherwise its TDI is saved for the next call.
        /// </summary>
        public uint RunFrameRow(uint bitsTDI, uint bitsTMS, int bitCount, bool endData = false)
        {
            uint bitsTdo = 0;
            char[] sBitTdo = new char[256];
            uint bitMask = 1;

            bool currTDI = nextTDI;
            bool currTMS = false;
            if ((jtagState == JtagState.ShiftDR) || (jtagState == JtagState.ShiftIR))
            {
                currTMS = bitsTMS != 0;
                _api.SetPin("EX9", currTMS); // Set_TMS
                _api.SetPin("EX5", currTDI); // Initial TDI set
                _api.SetPin("EX17", true); // STROBES
                _api.SetPin("EX17", false); // STROBES
            }

            for (int i = bitCount; i > 0; --i)
            {
                bool currTDO = ReadTdo();
                sBitTdo[i - 1] = '0';
                if (currTDO)
                {
                    bitsTdo |= bitMask;
                    sBitTdo[i - 1] = '1';
                }

                currTDI = (bitsTDI & 0x01) != 0;
                currTMS = (bitsTMS & 0x01) != 0;

                _api.SetPin("EX5", currTDI); // Set_TDI
                _api.SetPin("EX9", currTMS); // Set_TMS
                if (i != 1)
                {
                    _api.SetPin("EX17", true); // STROBES
                    _api.SetPin("EX17", false); // STROBES
                }

                bitsTDI /= 2;
                bitsTMS /= 2;
                bitMask *= 2;
            }

            if (endData)
            {
                if ((jtagState == JtagState.ShiftDR) || (jtagState == JtagState.ShiftIR))
                {
                    currTMS = true;
                    _api.SetPin("EX9", currTMS); // Set_TMS
                }
                _api.SetPin("EX17", true); // STROBES
                _api.SetPin("EX17", false); // STROBES
            }
            else
            {
                nextTDI = currTDI;
            }

            return bitsTdo;
        }

        public void JtagReset()
        {
            // Eight TMS-high bits, all of them clocked because endData adds the final clock. This
            // puts the TAP in Test-Logic-Reset from any state.
            RunFrameRow(0x00, 0xff, 8, true); // Reset
            jtagState = JtagState.Reset;
        }

        public void JtagToShiftIR(bool forceChange = false)
        {
            if (jtagState == JtagState.Reset)
            {
                // From Reset, TMS bits 0,1,1,0 clock through Run-Test/Idle, Select-DR-Scan,
                // Select-IR-Scan and Capture-IR. The fifth, low bit is clocked by the next shift
                // call's opening clock, which enters Shift-IR.
                RunFrameRow(0x00, 0x06, 5); // Go to Shift-IR
            }
            else if (jtagState == JtagState.ShiftDR)
            {
                // From Shift-DR, the opening clock with TMS high plus bits 1,1,1,0 pass through
                // Exit1-DR, Update-DR, Select-DR-Scan, Select-IR-Scan and Capture-IR. The final
                // bit is again left for the next call.
                RunFrameRow(0x00, 0x07, 5); // Go to Shift-IR
            }
            else if (jtagState == JtagState.ShiftIR)
            {
                if (forceChange)
                {
                    RunFrameRow(0x00, 0x07, 5); // Go to Shift-IR
                }
            }
            else
            {
                JtagReset();
                RunFrameRow(0x00, 0x06, 5); // Go to Shift-IR
            }
            jtagState = JtagState.ShiftIR;
        }

        public void JtagToShiftDR(bool forceChange = false)
        {
            if (jtagState == JtagState.Reset)
            {
                RunFrameRow(0x00, 0x02, 4); // Go to DR_Scan
            }
            else if (jtagState == JtagState.ShiftIR)
            {
                // From Shift-IR, the opening clock with TMS high plus bits 1,1,0 pass Exit1-IR,
                // Update-IR, Select-DR-Scan and Capture-DR, so the shifted instruction is latched
                // on the way.
                RunFrameRow(0x00, 0x03, 4); // Go to Exit2-IR
            }
            else if (jtagState == JtagState.ShiftDR)
            {
                if (forceChange)
                {
                    RunFrameRow(0x00, 0x03, 4);
                }
            }
            else
            {
                JtagReset();
                RunFrameRow(0x00, 0x02, 4); // Go to DR_Scan
            }
            jtagState = JtagState.ShiftDR;
        }

        /// <summary>
        /// Fills the instruction register with ones, moves to Shift-DR and flushes it with 32
        /// zeros. It then shifts 32 ones and counts the zero bits at the low end of what comes out,
        /// stopping at the first one. For example, a captured 0x00000008 gives 3, and a captured 0
        /// gives 0 because the loop needs a non-zero value.
        /// </summary>
        public int JtagGetDapCount()
        {
            JtagToShiftIR();
            RunFrameRow(0xffffffff, 0, 32);

            JtagToShiftDR();
            RunFrameRow(0x00, 0, 32);
            uint idcode = RunFrameRow(0xffffffff, 0, 32);

            int dapIndex;
            for (dapIndex = 0; idcode != 0 && (idcode & 0x01) == 0; idcode >>= 1)
            {
                dapIndex++;
            }

            return dapIndex;
        }
    }
}
