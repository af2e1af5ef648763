/*
 * Programs the HAB public key hash into OCOTP fuses over JTAG and verifies it by reading the fuses
 * back, but only for the two secure Belle job processes. The hash bytes come from the HSM through
 * the handle in SecureBootPublicKeyHash; Validate checks that setting beforehand, while Run
 * fetches and checks the actual bytes. In SecureProgramAndVerifyBelle each 4-byte word is written
 * to consecutive fuse addresses and then read back; in SecureVerifyOnlyBelle only the read-back
 * comparison runs. Results go to the shared AlgoNxpIMX8MMData: a verified flag, the encrypt flag,
 * and a plain copy of the hash when it is not encrypted.
 */
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.DriverInterface.Driver.SpecialFeature;
using ViperExceptions;

namespace AlgoNxpIMX8MM
{
    public class AlgoNxpIMX8MMWritePublicKeyHash : IRun, IOperation
    {
        #region Fields & Constructors

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly AlgoNxpIMX.IMXParameters _parms;

        private readonly IAlgoFpgaApi _api;

        private readonly AlgoNxpIMX8MMData _imxData;

        private readonly AlgoNxpIMX8MMJtag _nxpJtag;

        /// <summary>
        /// Exposes the key selection as a security setting that can be read and written while
        /// locked, shown as a combo box.
        /// </summary>
        [SecurityConfigurable("Public Key Hash", ConfigurationAccess.ReadWriteWhileLocked, "Hash of valid Public Key(s) for High Assurance Boot (Secure Boot)", ConfigurationPresentation.ComboBox)]
        public KeySpecialFeature SecureBootPublicKeyHash { get; set; }

        public AlgoNxpIMX8MMWritePublicKeyHash(IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag, AlgoNxpIMX8MM.DeviceState deviceStateSelection)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;

            Enabled = true;

            // Created for the driver user with the HASH_TEMPLATE use case key; Run and Validate
            // later read its Handle, Encrypt, Value and EncryptedData.
            SecureBootPublicKeyHash = new KeySpecialFeature(SecurityDataUser.DriverUser, true)
            {
                UseCaseTemplateKey = "HASH_TEMPLATE"
            };
        }

        #endregion

        #region IOperation Members

        public bool Optional => false;
        
        public bool Enabled
        {
            get => true;
            set { }
        }

        public string Name => "Write HAB Public Key Hash";

        /// <summary>
        /// True because Run can write fuses, even though verify-only jobs write nothing.
        /// </summary>
        public bool ModifiesDevice => true;

        #endregion

        #region FpgaExtenderOperation Members

        public void Run()
        {
            // Any other job process makes Run return without touching the device or the shared
            // flags.
            if (_parms.JobProcess == Convert.ToInt32(AlgoNxpIMX8MM.JobProgVerifyProcess.SecureProgramAndVerifyBelle) ||
                _parms.JobProcess == Convert.ToInt32(AlgoNxpIMX8MM.JobProgVerifyProcess.SecureVerifyOnlyBelle))
            {
                // Both flags are cleared first, so any exception below leaves the shared data
                // marked as unverified and unencrypted.
                _imxData.PublicKeyHashVerified = false;
                _imxData.IsPublicKeyHashEncrypted = false;
                // A null setting, an empty handle, or the all-zero handle literal stops the run
                // before the HSM is queried.
                if (SecureBootPublicKeyHash == null || String.IsNullOrEmpty(SecureBootPublicKeyHash.Handle) || SecureBootPublicKeyHash.Handle == "00000000-0000-0000-0000-000000000000")
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DriverConfigurationSecurityDataNotFound, $" HAB Public Key Hash - *** Not Found *** ");
                }

                var data = _imxData.Ref.HsmCall.GetDataObject(SecureBootPublicKeyHash.Handle);
                if (data == null)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DriverConfigurationSecurityDataNotFound, $" HAB Public Key Hash - *** Not Found *** ");
                }

                // The HSM object must be exactly PUBLICKEY_HASH_LENGTH bytes; a shorter or longer
                // object is rejected, not truncated or padded.
                if (data.Length != AlgoNxpIMX8MMData.PUBLICKEY_HASH_LENGTH)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DriverConfigurationSecurityDataNotFound, string.Format(" HAB Public Key Hash: Invalid data length - Expected {0} bytes - Received {1} ", AlgoNxpIMX8MMData.PUBLICKEY_HASH_LENGTH, data.Length));
                }

                // ****       PROGRAM PUBLIC KEY HASH      *****

                if (_parms.JobProcess == Convert.ToInt32(AlgoNxpIMX8MM.JobProgVerifyProcess.SecureProgramAndVerifyBelle))
                {
                    // The data array contains only the 32 bytes of the Public Key Hash ( 8 32-bit rows).
                    // see defs: PUBLICKEY_HASH_SHADOW_ADDRESS
                    Logger.Info(" -------- Write HAB Public Key Hash --------------------------------------");
                    int j = 0;
                    var fuseAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.PUBLICKEY_HASH_SHADOW_ADDRESS);
                    // Words are taken every 4 bytes from data and written to consecutive fuse
                    // addresses; with 32 bytes this gives 8 writes, at base+0 through base+7.
                    for (int i = 0; i < (data.Length / 4); i++)
                    {
                        var word = AlgoNxpIMX8MMData.UintFromByteArray(data, j);
                        j += 4;

                        var response = _nxpJtag.WriteOcotpFuseWord(fuseAddress, word);
                        // The address is advanced before the failure check, so the message prints
                        // fuseAddress - 1, the word that just failed; a failure on the third word
                        // reports base+2.
                        fuseAddress += 1;
                        if (response.Fail)
                        {
                            throw new ViperException(AlgoFoundation.ErrorCodes.DriverConfigurationSecurityDataNotFound, $"Write to OCOTP eFuses FAILED at address 0x{(fuseAddress - 1):x4}");
                        }
                    }
                }

                // ****       VERIFY PROGRAMMING     *****
                Logger.Info(" -------- Verify HAB Public Key Hash --------------------------------------");
                _imxData.PublicKeyHashVerified = false;

                var verified = true;
                int index = 0;
                // Verification runs in both secure modes and reads the same address range the
                // write loop used.
                var fuseAddressv = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.PUBLICKEY_HASH_SHADOW_ADDRESS);
                for (int i = 0; i < (data.Length / 4); i++)
                {
                    var valueWordRead = _nxpJtag.ReadOcotpFuseWord(fuseAddressv);
                    fuseAddressv += 1;
                    // A failed or malformed read throws at once, but a value mismatch only clears
                    // verified, so every word is still read before the single throw after the
                    // loop.
                    if (valueWordRead.Fail)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.DriverConfigurationSecurityDataInvalidSize, $"Public Key Hash failed verification");
                    }
                    if (valueWordRead.ResponseData == null || valueWordRead.ResponseData.Length != 4)
                    {
                        throw new ViperException(AlgoFoundation.ErrorCodes.InternalError, $"Verify Public Key Hash: Internal error - Read data length");
                    }


                    var valueWord = AlgoNxpIMX8MMData.UintFromByteArray(data, index);
                    index += 4;
                    if (AlgoNxpIMX8MMData.UintFromByteArray(valueWordRead.ResponseData, 0) != valueWord)
                    {
                        verified = false;
                    }
                }
                if (!verified)
                {
                    throw new ViperException(AlgoFoundation.ErrorCodes.DriverConfigurationSecurityDataInvalidSize, $"Public Key Hash failed verification");
                }


                // Reaching this point means every word matched, so verified is true when it is
                // stored below.
                _imxData.IsPublicKeyHashEncrypted = SecureBootPublicKeyHash.Encrypt;

                // The plain hash bytes are kept in the shared data only when the setting is not
                // encrypted; otherwise PublicKeyHashValue keeps whatever it held before.
                if (!SecureBootPublicKeyHash.Encrypt)
                {
                    _imxData.PublicKeyHashValue = new byte[data.Length];
                    Array.Copy(data, _imxData.PublicKeyHashValue, data.Length);
                }

                _imxData.PublicKeyHashVerified = verified;
            }
        }

        /// <summary>
        /// Returns true only when it added an error. An encrypted setting needs EncryptedData of at
        /// least PUBLICKEY_HASH_LENGTH bytes; an unencrypted one needs Value to be a byte array of
        /// exactly that length. Every failing case adds the same single message.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorsWereFound = false;
            // Validate the public key hash exists, if specified
            if (SecureBootPublicKeyHash == null || String.IsNullOrEmpty(SecureBootPublicKeyHash.Handle) || SecureBootPublicKeyHash.Handle == "00000000-0000-0000-0000-000000000000" ||
                (SecureBootPublicKeyHash.Encrypt && (SecureBootPublicKeyHash.EncryptedData == null || SecureBootPublicKeyHash.EncryptedData.Length < AlgoNxpIMX8MMData.PUBLICKEY_HASH_LENGTH)) ||
                (!SecureBootPublicKeyHash.Encrypt && (SecureBootPublicKeyHash.Value == null || !(SecureBootPublicKeyHash.Value is byte[]) || ((byte[])SecureBootPublicKeyHash.Value).Length != AlgoNxpIMX8MMData.PUBLICKEY_HASH_LENGTH)))
            {
                errors.Add(new DriverValidationError(DriverValidationError.ErrorCatagory.DriverConfiguration, "Secure Boot (HAB) Public Key hash is missing or invalid."));
                errorsWereFound = true;
            }

            return errorsWereFound;
        }

        /// <summary>
        /// Test adds no errors and reports false.
        /// </summary>
        public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region IDriver Members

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

        #endregion

        public bool RunSerial => false;

        #endregion
    }
}
