/*
 * Brings the target into the state the later fuse steps rely on. It clocks the TAP pins directly,
 * configures the JTAG design from the job parameters, loads the IDCODE instruction and reads the
 * data register, then runs the OCOTP preparation. Each response is checked, and any failure aborts
 * with an I/O error that carries the response text. The ID read back is logged, and it is stored
 * in the shared AlgoNxpIMX8MMData only after every step has passed, so a failed run leaves the
 * stored ID unchanged.
 */
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace AlgoNxpIMX8MM
{
    public class AlgoNxpIMX8MMEnterProgMode : IRun
    {
        private AlgoNxpIMX.IMXParameters _parms;
        private AlgoPhy.IAlgoFpgaApi _api;
        private AlgoNxpIMX8MMData _imxData;
        private AlgoNxpIMX8MMJtag _nxpJtag;

        private const uint IDCODE_INSTR = 14u;

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        public AlgoNxpIMX8MMEnterProgMode(AlgoPhy.IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;

            Enabled = true;
        }

        public bool Optional => false;

        /// <summary>
        /// The getter returns true whatever is assigned, so this step cannot be switched off, and
        /// the constructor's assignment has no effect.
        /// </summary>
        public bool Enabled { get => true; set { } }

        public string Name => "NXP i.MX Enter Programming Mode";

        public bool ModifiesDevice => false;

        public void Run()
        {
            // Ten TMS bits with the low eight set. Outside a Shift state, the loop clocks eight
            // cycles with TMS high and one with TMS low, and leaves the tenth bit driven but
            // unclocked. jtagState is not updated here, and the returned TDO bits are not used.
            _nxpJtag.RunFrameRow(0u, 255u, 10, false);
            AlgoPhy.MbApiResponse response =
                _nxpJtag.ConfigJtag(_parms.TapInfo, _parms.TargetTap, _parms.OcOtpBaseAddress);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.InternalErrorIOFailure, response.ResponseString);
            }

            response = _nxpJtag.LoadIr(IDCODE_INSTR);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.InternalErrorIOFailure, response.ResponseString);
            }

            response = _nxpJtag.CompareDr(0, 0);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.InternalErrorIOFailure, response.ResponseString);
            }
            uint jtagId = response.ResponseValue;
            Logger.Info($"JTAG_ID = 0x{jtagId:X8} ");

            response = _nxpJtag.PrepareJtagOcotp();
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.InternalErrorIOFailure, response.ResponseString);
            }

            _imxData.JtagId = jtagId;
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial => false;
    }
}
