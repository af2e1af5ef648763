/*
 * Writes two fixed 32-bit values to two fixed memory addresses through the shared JTAG helper's
 * WriteMem. The write to CCM_CCGR0_ADDR comes first and the write to CCM_CCGR2_ADDR second. If the
 * first fails, it throws a ViperException with JTAGOperationError and the second write is never
 * tried. Nothing is read back or checked after writing.
 */
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoPhy;
using AlgoFoundation;
using AlgoNxpIMX8MM;


namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX6
{
    public class AlgoIMX6InitDevice : IRun
    {
        #region private fields
        private IMXParameters _parms;
        private IAlgoFpgaApi? _api;
        AlgoNxpIMX8MMData _imxData;
        /// <summary>
        /// The only collaborator that Run uses; both writes go through it.
        /// </summary>
        AlgoNxpIMX8MMJtag _nxpJtag;

        #endregion

        #region Constructors

        public AlgoIMX6InitDevice(IAlgoFpgaApi api, IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag)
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
        /// Always true, so this step cannot be turned off by setting Enabled.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string Name => "i.MX6 Init device";
        public bool ModifiesDevice => false;

        public const uint CCM_CCGR0_ADDR = 0x020C4068;   // CCM_CCGR0_ADDR;
        public const uint CCM_CCGR2_ADDR = 0x020C4070;   // CCM_CCGR2_ADDR;

        /// <summary>
        /// The values are written exactly as given; a failed response carries the helper's response
        /// string into the exception.
        /// </summary>
        public void Run()
        {
            var response = _nxpJtag.WriteMem(CCM_CCGR0_ADDR, 0xf0c0_3fff);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);

            response = _nxpJtag.WriteMem(CCM_CCGR2_ADDR, 0xfc3f_f00c);
            if (response.Fail)
                throw new ViperException(ErrorCodes.JTAGOperationError, response.ResponseString);
        }
            
        /// <summary>
        /// Returns false and leaves errors unchanged.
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
