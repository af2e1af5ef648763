/*
 * Reads two JTAG ID values from an i.MX6 target and stores one of them in shared device data for
 * later steps. Run resets the scan state, configures the chain with tap argument 0, loads IR 0 and
 * takes the DR value as the JTAG ID. It then reconfigures for the target TAP, loads the IDCODE
 * instruction and takes a second DR value, which is only logged. After PrepareJtagOcotp it stores
 * the first value in the shared AlgoNxpIMX8MMData, where AlgoIMX6IdCheck reads it. Every failed
 * response throws a ViperException with JTAGOperationError and stops the sequence.
 */
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoPhy;
using AlgoFoundation;
using AlgoNxpIMX8MM;


namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX6
{
    public class AlgoIMX6EnterProgMode : IRun
    {
        #region private fields
        private IMXParameters _parms;
        private IAlgoFpgaApi? _api;
        /// <summary>
        /// Shared with the other i.MX6 steps; Run writes its JtagId, so this step has to run before
        /// AlgoIMX6IdCheck.
        /// </summary>
        private AlgoNxpIMX8MMData _imxData;
        /// <summary>
        /// Carries out every scan in Run; its configuration changes between the two ConfigJtag
        /// calls, so the order of calls matters.
        /// </summary>
        private AlgoNxpIMX8MMJtag _nxpJtag;

        #endregion

        #region Constructors

        public AlgoIMX6EnterProgMode(IAlgoFpgaApi api, IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;
            Enabled = true;
        }

        #endregion

        #region private methods

        #endregion

        #region public methods

        #endregion

        #region IOperation Members

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always reports true and discards writes, so the assignment in the constructor changes
        /// nothing.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string Name => "NXP i.MX Enter Programming Mode";
        public bool ModifiesDevice => false;

        const uint IDCODE_INSTR = 14;     // IDCODE instruction. above unknown instruction selects IDCODE
        const uint SJC_IDCODE_INSTR = 0;  // SJC instruction

        public void Run()
        {
            // Exit RUN-TEST/IDLE state
            _nxpJtag.RunFrameRow(0x0, 0xff, 10, false);

            // Passes 0 where the later call passes TargetTap, so the first ID comes from before
            // the switch to the target TAP.
            var response = _nxpJtag.ConfigJtag(_parms.TapInfo, 0, _parms.OcOtpBaseAddress);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            // set IR to 0
            response = _nxpJtag.LoadIr(SJC_IDCODE_INSTR);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            // The DR value of the response is read as the ID.
            response = _nxpJtag.CompareDr(0, 0);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            // This first value, not the IDCODE read below, is the one stored for the ID check.
            var jtagIdValue = response.ResponseValue;

            // configure jtag for direct scan mode on the target TAP
            response = _nxpJtag.ConfigJtag(_parms.TapInfo, _parms.TargetTap, _parms.OcOtpBaseAddress);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            response = _nxpJtag.LoadIr(IDCODE_INSTR); // IDCODE instruction
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            response = _nxpJtag.CompareDr(0, 0);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            // Used only in the log line below and never stored.
            var idCode = response.ResponseValue;
            Logger.Info($"   DUT{_parms.DutId}: JTAG_ID = 0x{jtagIdValue:X8} ");
            Logger.Info($"   DUT{_parms.DutId}: IDCODE = 0x{idCode:X8} ");

            response = _nxpJtag.PrepareJtagOcotp();
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            // Written only after all earlier steps succeed, so a throw leaves any earlier JtagId
            // in place.
            _imxData.JtagId = jtagIdValue;
        }

        /// <summary>
        /// Returns false and adds nothing to errors.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        #region IDriver not supported Members

        /// <summary>
        /// These IDriver members return null or an empty array and have no effect.
        /// </summary>
        public string Put(string cmd)
        {
            return null;
        }
        public string? Get(string msg)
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
        public bool RunSerial
        {
            get { return false; }
        }
        #endregion

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
    }
    #endregion
}
