/*
 * Compares the JTAG ID that AlgoIMX6EnterProgMode stored in the shared AlgoNxpIMX8MMData with a
 * configured expected value, and throws ProgMemIdError on a mismatch. RevisionSelect chooses the
 * mode. When it is true, all 32 bits are compared, and an expected value of 0 skips the check.
 * When it is false, bits 31..28 are cleared on both sides before comparing. For example, expected
 * 0x1234ABCD against actual 0x5234ABCD passes with RevisionSelect off (both become 0x0234ABCD) and
 * throws with it on.
 */
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoPhy;
using AlgoFoundation;
using AlgoNxpIMX8MM;


namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX6
{
    public class AlgoIMX6IdCheck : IRun
    {
        #region private fields
        private IMXParameters _parms;
        private IAlgoFpgaApi? _api;
        /// <summary>
        /// Source of the actual ID, so AlgoIMX6EnterProgMode.Run has to fill JtagId before this
        /// step runs.
        /// </summary>
        AlgoNxpIMX8MMData _imxData;
        AlgoNxpIMX8MMJtag _nxpJtag;

        #endregion

        #region Constructors

        public AlgoIMX6IdCheck(IAlgoFpgaApi api, IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;
            Enabled = true;
            RevisionSelect = false;
            // Defaults to the parameter's JtagId, and RevisionSelect starts false, so by default a
            // masked comparison is done against that value.
            ExpectedJtagId = _parms.JtagId;
        }
        #endregion

        #region private methods

        #endregion

        #region public methods

        #endregion

        #region IOperation Members

        [Configurable(
            Label = "Check device version number",
            Access = ConfigurationAccess.Always | ConfigurationAccess.Restricted,
            Comment = "If enabled, the version number of the device will be also checked. Bits 31..28 of the JTAGID.",
            Presentation = ConfigurationPresentation.Checkbox)]
        public bool RevisionSelect { get; set; }

        /// <summary>
        /// The first argument matches the Label of RevisionSelect, so this field depends on that
        /// checkbox being true.
        /// </summary>
        [Configurable(
            Label = "Expected JTAG ID value",
            Access = ConfigurationAccess.Always | ConfigurationAccess.Restricted,
            Comment =
                "Enter the expected JTAG ID[31:0] including the revision bits field. Entering 0 turns ID Check off.",
        Presentation = ConfigurationPresentation.Textbox)]
        [DependentConfigurable(
             "Check device version number",
             Condition.Equal,
              true)]
        public uint ExpectedJtagId { get; set; }

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        public bool Enabled { get => true; set { } }
        public string Name => "ID check";
        public bool ModifiesDevice => false;

        public void Run()
        {
            uint jtagIdExpectedValue;
            uint jtagIdValue;
            if (RevisionSelect)
            {
                // The zero test is only in this branch; with RevisionSelect false, an expected
                // value of 0 is compared like any other.
                if (ExpectedJtagId == 0)   // a value of 0 disables ID Check
                {
                    return;
                }
                jtagIdExpectedValue = ExpectedJtagId;
                jtagIdValue = _imxData.JtagId;
            }
            else
            {
                // Keeps bits 27..0; for example 0xF0000001 becomes 0x00000001.
                jtagIdExpectedValue = ExpectedJtagId & 0x0fffffff;   // mask off the revision bits for comparison
                jtagIdValue = _imxData.JtagId & 0x0fffffff;  // mask off the revision bits for comparison
            }

            // Compares both values after the same masking, so the error message shows them in the
            // form that was actually compared.
            if (jtagIdValue != jtagIdExpectedValue)
            {
                throw new ViperException(ErrorCodes.ProgMemIdError,
                    $"DUT{_parms.DutId}: JTAG ID error. Expected=0x{jtagIdExpectedValue:X8} <-> Actual:0x{jtagIdValue:X8}.");
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        #region IDriver not supported Members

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
