/*
 * Talks to the MicroBlaze firmware through a mailbox of words in its memory, using only
 * MBWriteMemory and MBReadMemory of the site's FPGA API. Each public method sends its fixed
 * request code and up to three argument words through the private Request. Request writes the
 * arguments, clears the reply word, posts the code, polls the reply word a bounded number of times
 * and then clears the request word. A done reply yields the result word. An error reply or no
 * reply yields a failed response that names the call. Every call finishes its whole exchange
 * before it returns, and all calls share the same mailbox words.
 */
using AlgoNxpIMX8MM;
using AlgoPhy;

namespace JtagDesignNxpIMX8MM
{
    /// <summary>
    /// Design API of the MicroBlaze JTAG firmware. Each call writes its arguments to the scratch
    /// words, posts a request code in the request word and waits for the reply word.
    /// </summary>
    public class AlgoJtagDesignNxpIMX8MM
    {
        /// <summary>
        /// Mailbox words: the arguments sit in the three words from 0x1FEC to 0x1FF4, the result
        /// word sits just below them, and the request and reply words sit at the top.
        /// </summary>
        public const uint MB_REQUEST_ADDRESS = 0x1FF8;
        public const uint MB_REPLY_ADDRESS = 0x1FFC;
        public const uint MB_ARG0_ADDRESS = 0x1FEC;
        public const uint MB_ARG1_ADDRESS = 0x1FF0;
        public const uint MB_ARG2_ADDRESS = 0x1FF4;
        public const uint MB_RESULT_ADDRESS = 0x1FE8;

        /// <summary>
        /// Only these two reply values end the polling in Request; any other value read counts as
        /// no answer yet.
        /// </summary>
        public const uint MB_REPLY_DONE = 0x6700AA55;
        public const uint MB_REPLY_ERROR = 0x6700EE55;

        /// <summary>
        /// Reads of the reply word before a request counts as unanswered, the bound the start-up
        /// handshake uses.
        /// </summary>
        public const int MB_MAX_REPLY_READS = 10;

        /// <summary>
        /// Request codes written to MB_REQUEST_ADDRESS. Request clears that word to 0 after every
        /// call, so 0 is never used as a code.
        /// </summary>
        public const uint MB_REQ_SETUP_CONFIG = 0x1;
        public const uint MB_REQ_JTAG_INIT = 0x2;
        public const uint MB_REQ_ENTER_DEBUG_MODE = 0x3;
        public const uint MB_REQ_LOAD_IR = 0x4;
        public const uint MB_REQ_COMPARE_DR = 0x5;
        public const uint MB_REQ_WRITE_FUSE_WORD = 0x6;
        public const uint MB_REQ_READ_FUSE_WORD = 0x7;
        public const uint MB_REQ_WRITE_MEMORY = 0x8;
        public const uint MB_REQ_READ_MEMORY = 0x9;

        /// <summary>
        /// The site's FPGA API. Every mailbox access of this instance goes through it, with verbose
        /// set to false.
        /// </summary>
        private readonly IAlgoFpgaApi _api;

        public AlgoJtagDesignNxpIMX8MM(IAlgoFpgaApi api)
        {
            _api = api;
        }

        /// <summary>
        /// The three values go to ARG0, ARG1 and ARG2 in that order. The MbApiResponseData that
        /// Request builds is returned as its base type.
        /// </summary>
        public MbApiResponse SetupConfig(uint tapInfo, uint targetTap, uint ocOtpBaseAddress)
        {
            return Request("SetupConfig", MB_REQ_SETUP_CONFIG, tapInfo, targetTap, ocOtpBaseAddress);
        }

        public MbApiResponse JtagInit()
        {
            return Request("JtagInit", MB_REQ_JTAG_INIT);
        }

        public MbApiResponse EnterDebugMode()
        {
            return Request("EnterDebugMode", MB_REQ_ENTER_DEBUG_MODE);
        }

        public MbApiResponse LoadIr(uint instruction)
        {
            return Request("LoadIr", MB_REQ_LOAD_IR, instruction);
        }

        /// <summary>
        /// Reads the data register and compares the bits of mask; ResponseValue holds the value read.
        /// </summary>
        public MbApiResponse CompareDr(uint expectedData, uint mask)
        {
            // expectedData goes to ARG0 and mask to ARG1.
            return Request("CompareDr", MB_REQ_COMPARE_DR, expectedData, mask);
        }

        public MbApiResponse WriteOcotpFuseWord(uint targetAddress, uint sourceData)
        {
            return Request("WriteOcotpFuseWord", MB_REQ_WRITE_FUSE_WORD, targetAddress, sourceData);
        }

        public MbApiResponseData ReadOcotpFuseWord(uint sourceAddress)
        {
            // On success ResponseValue holds the fuse word, and ResponseData holds the same word
            // as four bytes. On failure ResponseData stays null and ResponseValue stays 0.
            return Request("ReadOcotpFuseWord", MB_REQ_READ_FUSE_WORD, sourceAddress);
        }

        public MbApiResponse WriteMemory(uint targetAddress, uint sourceData)
        {
            return Request("WriteMemory", MB_REQ_WRITE_MEMORY, targetAddress, sourceData);
        }

        public MbApiResponseData ReadMemory(uint sourceAddress)
        {
            return Request("ReadMemory", MB_REQ_READ_MEMORY, sourceAddress);
        }

        /// <summary>
        /// Posts one request. The result word comes back in ResponseValue and, little-endian, in
        /// ResponseData.
        /// </summary>
        private MbApiResponseData Request(string call, uint request, params uint[] arguments)
        {
            // Argument i goes to argumentAddresses[i], so at most three arguments fit; a fourth
            // would throw IndexOutOfRangeException. Argument words left unused keep whatever an
            // earlier call wrote to them.
            uint[] argumentAddresses = { MB_ARG0_ADDRESS, MB_ARG1_ADDRESS, MB_ARG2_ADDRESS };
            for (int i = 0; i < arguments.Length; i++)
            {
                _api.MBWriteMemory(arguments[i], argumentAddresses[i], false);
            }

            // The reply word is cleared before the request is posted, so a done or error value
            // left by the previous call cannot end this call's polling at once.
            _api.MBWriteMemory(0x0, MB_REPLY_ADDRESS, false);
            // The request code is written only after all arguments are in place, so the firmware
            // never sees a request whose arguments are half written.
            _api.MBWriteMemory(request, MB_REQUEST_ADDRESS, false);

            uint reply = 0;
            // At most MB_MAX_REPLY_READS (10) reads, with no wait between them. The loop stops
            // early on done or error. If none of the 10 reads sees either value, reply keeps the
            // last value read.
            for (int i = 0; i < MB_MAX_REPLY_READS && reply != MB_REPLY_DONE && reply != MB_REPLY_ERROR; i++)
            {
                reply = _api.MBReadMemory(MB_REPLY_ADDRESS, false);
            }
            // The request word is cleared after done, after error and after no answer alike, so
            // the firmware no longer sees a pending request.
            _api.MBWriteMemory(0x0, MB_REQUEST_ADDRESS, false);

            // Fail is true for every reply but done. The result word is read only when the call
            // succeeds.
            var response = new MbApiResponseData { Fail = reply != MB_REPLY_DONE };
            if (response.Fail)
            {
                response.ResponseString = reply == MB_REPLY_ERROR
                    ? $"{call}: MicroBlaze reported an error"
                    : $"{call}: MicroBlaze did not answer";
                return response;
            }

            response.ResponseValue = _api.MBReadMemory(MB_RESULT_ADDRESS, false);
            var data = new byte[4];
            response.ResponseData = AlgoNxpIMX8MMData.ByteArrayFromUint(response.ResponseValue, ref data);
            return response;
        }
    }
}
