/*
 * Reads the device's unique ID from two consecutive OCOTP fuse words over JTAG and stores it as
 * eight bytes in the shared AlgoNxpIMX8MMData, where later steps can read DeviceUniqueId. Run
 * converts the unique ID shadow register address to a fuse word address, reads that word and the
 * next, checks both replies, then joins and logs them. The step cannot be disabled and does not
 * change the device.
 */
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoNxpIMX8MM
{
    public class AlgoNxpIMX8MMReadDeviceUniqueId : IRun, IOperation
    {
        #region Fields & Constructors

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly AlgoNxpIMX.IMXParameters _parms;

        private readonly IAlgoFpgaApi _api;

        private readonly AlgoNxpIMX8MMData _imxData;

        private readonly AlgoNxpIMX8MMJtag _nxpJtag;

        public AlgoNxpIMX8MMReadDeviceUniqueId(IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;

            Enabled = true;
        }

        #endregion

        #region IOperation Members

        public bool Optional => false;

        public bool Enabled
        {
            // The getter is fixed to true and the setter discards the value, so the constructor's
            // assignment and any caller's assignment have no effect.
            get => true;
            set { }
        }

        public string Name => "Read Device Unique ID";

        public bool ModifiesDevice => false;

        #endregion

        #region FpgaExtenderOperation Members

        public void Run()
        {
            Logger.Info(" -------- Read Device Unique ID --------------------------------------");

            var fuseAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.OCOTP_HW_OCOTP_UNIQUE_ID);
            // Each read returns one fuse word as 4 bytes, so the second half of the ID is at
            // fuseAddress + 1.
            var valueWord0 = _nxpJtag.ReadOcotpFuseWord(fuseAddress + 0);
            var valueWord1 = _nxpJtag.ReadOcotpFuseWord(fuseAddress + 1);
            // A failed read, a null payload, or a payload that is not exactly 4 bytes throws
            // before DeviceUniqueId is replaced, so an earlier value stays in place.
            if (valueWord0.Fail || valueWord1.Fail ||
                (null == valueWord0.ResponseData || null == valueWord1.ResponseData) ||
                (valueWord0.ResponseData.Length != 4 || valueWord1.ResponseData.Length != 4))
            {
                throw new ViperExceptions.ViperException(AlgoFoundation.ErrorCodes.InternalError, $"Read Device Unique ID: Read FAILED");
            }

            // Note: Don't reformat reset value for printing.
            _imxData.DeviceUniqueId = new byte[8];
            // Word 0 fills indices 0-3 and word 1 fills 4-7, in the byte order the reads returned;
            // the length check above makes the two copies fill the 8-byte buffer exactly.
            Array.Copy(valueWord0.ResponseData, 0, _imxData.DeviceUniqueId, 0, valueWord0.ResponseData.Length);
            Array.Copy(valueWord1.ResponseData, 0, _imxData.DeviceUniqueId, valueWord0.ResponseData.Length, valueWord1.ResponseData.Length);

            AlgoNxpIMX8MMData.WriteBufferToLogFile("Device Unique ID: ", _imxData.DeviceUniqueId);
        }

        #region Unused Interface Members

        /// <summary>
        /// Returning false means no validation errors are reported for this step.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Throw out any flags, booleans, etc that makes sense, but
            // this Operation doesn't appear to have any.
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion


        #region IDriver Members

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        /// <summary>
        /// The data methods return empty arrays, while Put and Get return null.
        /// </summary>
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        #endregion

        public bool RunSerial => false;

        #endregion
    }
}
