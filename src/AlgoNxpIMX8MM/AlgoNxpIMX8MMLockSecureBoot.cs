/*
 * Programs and then checks the two lock words used for secure boot, the SRK hash/MAC lock word and
 * the HAB lock word, through the OCOTP fuse calls of AlgoNxpIMX8MMJtag. Run acts only for the two
 * secure job processes. The program-and-verify process writes both words and then verifies them,
 * the verify-only process goes straight to verification, and any other process leaves the device
 * untouched. Each fuse index comes from a shadow-register address constant in AlgoNxpIMX8MMData,
 * and only the bits under each word's mask are written or compared.
 */
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using System.Collections.ObjectModel;
using System;
using ViperExceptions;

namespace AlgoNxpIMX8MM
{
    public class AlgoNxpIMX8MMLockSecureBoot : IRun
    {
        private AlgoNxpIMX.IMXParameters _parms;
        private AlgoPhy.IAlgoFpgaApi _api;
        private AlgoNxpIMX8MMData _imxData;
        private AlgoNxpIMX8MMJtag _nxpJtag;

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        public AlgoNxpIMX8MMLockSecureBoot(AlgoPhy.IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag, AlgoNxpIMX8MM.DeviceState deviceStateSelection)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;

            Enabled = true;
        }

        public bool Optional => false;

        /// <summary>
        /// The getter always returns true, so assignments, including the constructor's, do not
        /// disable this step.
        /// </summary>
        public bool Enabled { get => true; set { } }

        public string Name => "Lock Secure Boot";

        public bool ModifiesDevice => true;

        public void Run()
        {
            if ((_parms.JobProcess == Convert.ToInt32(AlgoNxpIMX8MM.JobProgVerifyProcess.SecureProgramAndVerifyBelle)) ||
                (_parms.JobProcess == Convert.ToInt32(AlgoNxpIMX8MM.JobProgVerifyProcess.SecureVerifyOnlyBelle)))
            {
                uint regWordAddress;
                uint regOr;
                uint regMask;

                if (_parms.JobProcess == Convert.ToInt32(AlgoNxpIMX8MM.JobProgVerifyProcess.SecureProgramAndVerifyBelle))
                {
                    Logger.Info(" -------- Write HAB Lock bits --------------------------------------");

                    regWordAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.SRK_AND_MAC_LOCK_ADDRESS);
                    // Bits 15, 14 and 9 of the SRK/MAC lock word.
                    regOr = AlgoNxpIMX8MMData.SRK_AND_MAC_LOCK_VALUE;
                    regMask = AlgoNxpIMX8MMData.SRK_AND_MAC_LOCK_MASK;
                    // The value is ANDed with the mask so no bit outside the lock field is
                    // programmed. A failed write throws before the HAB word is touched.
                    if (_nxpJtag.WriteOcotpFuseWord(regWordAddress, regOr & regMask).Fail)
                    {
                        throw new ViperException(ErrorCodes.InternalErrorDataLength, $"SRK Hash and MAC Lock: Write FAILED");
                    }

                    regWordAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.HAB_LOCK_ADDRESS);
                    // Bit 25 of the HAB lock word.
                    regOr = AlgoNxpIMX8MMData.HAB_LOCK_VALUE;
                    regMask = AlgoNxpIMX8MMData.HAB_LOCK_MASK;
                    // The HAB word is written only after the SRK/MAC write succeeded, so a failure
                    // here leaves the first word already written.
                    if (_nxpJtag.WriteOcotpFuseWord(regWordAddress, regOr & regMask).Fail)
                    {
                        throw new ViperException(ErrorCodes.InternalErrorDataLength, $"HAB Lock: Write FAILED");
                    }
                }

                Logger.Info(" -------- Verify HAB Lock bits --------------------------------------");
                // Collects mismatches so both words are read and compared before one combined
                // error is thrown. Read failures and bad lengths still throw at once.
                bool verifyPass = true;

                regWordAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.SRK_AND_MAC_LOCK_ADDRESS);
                regOr = AlgoNxpIMX8MMData.SRK_AND_MAC_LOCK_VALUE;
                regMask = AlgoNxpIMX8MMData.SRK_AND_MAC_LOCK_MASK;
                AlgoPhy.MbApiResponseData response = _nxpJtag.ReadOcotpFuseWord(regWordAddress);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyMismatch, $"SRK Hash and MAC Lock failed verification");
                }
                // Exactly four bytes, one fuse word, are required before the value is decoded.
                if (response.ResponseData == null || response.ResponseData.Length != 4)
                {
                    throw new ViperException(ErrorCodes.InternalErrorReadBufferLength, $"HAB Lock: Internal error - Read data length");
                }
                // Only masked bits count. Any other bits already set in the fuse word are ignored,
                // so a word with extra bits outside the mask still passes.
                if ((AlgoNxpIMX8MMData.UintFromByteArray(response.ResponseData, 0) & regMask) !=
                    (regOr & regMask))
                {
                    verifyPass = false;
                }

                regWordAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.HAB_LOCK_ADDRESS);
                regOr = AlgoNxpIMX8MMData.HAB_LOCK_VALUE;
                regMask = AlgoNxpIMX8MMData.HAB_LOCK_MASK;
                response = _nxpJtag.ReadOcotpFuseWord(regWordAddress);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.VerifyMismatch, $"HAB Lock value failed verification");
                }
                if (response.ResponseData == null || response.ResponseData.Length != 4)
                {
                    throw new ViperException(ErrorCodes.InternalErrorReadBufferLength, $"HAB Lock: Internal error - Read data length");
                }
                if ((AlgoNxpIMX8MMData.UintFromByteArray(response.ResponseData, 0) & regMask) !=
                    (regOr & regMask))
                {
                    verifyPass = false;
                }

                // Thrown if either word differed. In verify-only jobs it reports the state already
                // in the fuses.
                if (!verifyPass)
                {
                    throw new ViperException(ErrorCodes.VerifyMismatch, $"SRK, MAC, and/or HAB Lock values: Verification FAILED");
                }
            }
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
