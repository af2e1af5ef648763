/*
 * Checks a MAC address supplied by the caller against the two MAC fuse words read over JTAG.
 * BeginWrite does all the work. It clears the shared verified flag, validates and length-checks
 * the input, reads both fuse words and compares each under its mask. It then caches the address
 * when none is held and sets the flag only once every check has passed. Any mismatch, bad length
 * or failed read throws and leaves MacAddressVerified false. The other range and write callbacks
 * do nothing.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoNxpIMX8MM
{
    [Serializable]
    public class NxpIMX8MMDataObjectVerifyOperation : IConsumeDataV3
    {
        private AlgoNxpIMX.IMXParameters _parms;
        private AlgoPhy.IAlgoFpgaApi _api;
        private AlgoNxpIMX8MMData _imxData;
        private AlgoNxpIMX8MMJtag _nxpJtag;
        private bool _enabled = true; // default enabled always

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        public NxpIMX8MMDataObjectVerifyOperation(AlgoPhy.IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag, AlgoNxpIMX8MM.DeviceState deviceStateSelection)
        {
            _parms = parameters;
            _api = api;
            _imxData = imxData;
            _nxpJtag = nxpJtag;
        }

        public long SliceSize
        {
            get
            {
                return _parms.PageSize;
            }
        }

        public void BeginWrite(IMultiSlice slice)
        {
            // Cleared first so that any exception below leaves the flag false rather than holding
            // a result from an earlier run.
            _imxData.MacAddressVerified = false;

            Logger.Info(" -- Verify MAC Address --");

            // NumberOfSlices is the input byte count and must fit within Data. Data bytes beyond
            // it are ignored.
            if (slice == null || slice.Data == null || slice.NumberOfSlices > slice.Data.Length)
            {
                throw new ViperException(ErrorCodes.VerifyMismatch, "Verify MAC Address: *** No data to verify or data too short! ***");
            }

            long byteCount = slice.NumberOfSlices;
            byte[] inData = new byte[byteCount];
            Array.Copy(slice.Data, 0, inData, 0, byteCount);

            int inDataLength = inData.Length;
            // Input longer than MAC_ADDRESS_LENGTH is accepted only if every extra byte is zero.
            // The first non-zero extra byte, at index i, sets the length to i + 1, which then
            // fails the check below. For example, with L = MAC_ADDRESS_LENGTH, L + 2 bytes ending
            // in 0x01 give a length of L + 2 and are rejected, while L + 2 bytes ending in zeros
            // count as L.
            if (inDataLength > AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH)
            {
                inDataLength = (int)AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH;
                for (int i = inDataLength; i < inData.Length; ++i)
                {
                    if (inData[i] != 0)
                    {
                        inDataLength = i + 1;

                        break;
                    }
                }
            }
            // Input shorter than MAC_ADDRESS_LENGTH always fails here.
            if (inDataLength != AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH)
            {
                throw new ViperException(ErrorCodes.InternalErrorDataLength, $"Verify MAC Address: Invalid length - Expected {AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH} bytes - Received {inDataLength} bytes");
            }
            if (slice.SliceOffset != 0)
            {
                throw new ViperException(ErrorCodes.InternalErrorDataOffset, $"Verify MAC Address: Internal error - Unexpected data offset: 0x{slice.SliceOffset:x8}");
            }

            // These are the same two consecutive fuse words the read operation uses, starting at
            // the fuse index of the MAC shadow address.
            uint regWordAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.MACADDRESS_SHADOW_ADDRESS);
            AlgoPhy.MbApiResponseData responseFuse1 = _nxpJtag.ReadOcotpFuseWord(regWordAddress);
            ++regWordAddress;
            AlgoPhy.MbApiResponseData responseFuse2 = _nxpJtag.ReadOcotpFuseWord(regWordAddress);
            ++regWordAddress;
            if (responseFuse1 == null || responseFuse1.Fail || responseFuse2 == null || responseFuse2.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyMismatch, "MAC Address failed verification");
            }
            if (responseFuse1.ResponseData == null || responseFuse1.ResponseData.Length != 4 || responseFuse2.ResponseData == null || responseFuse2.ResponseData.Length != 4)
            {
                throw new ViperException(ErrorCodes.InternalErrorReadBufferLength, "Verify MAC Address: Internal error - Read data length");
            }
            int byteIndex = 0;
            // Reads 4 bytes at index 4 below, so pad inData to two words.
            if (inData.Length < 2 * sizeof(uint))
                Array.Resize(ref inData, 2 * sizeof(uint));
            // Input bytes 0 to 3 are compared with the first fuse word under MACADDRESS0_MASK, and
            // bytes 4 to 7 with the second under MACADDRESS1_MASK. Bits outside each mask may
            // differ freely.
            uint verifyFuse1 = AlgoNxpIMX8MMData.UintFromByteArray(inData, byteIndex);
            byteIndex += 4;
            uint readFuse1 = AlgoNxpIMX8MMData.UintFromByteArray(responseFuse1.ResponseData, 0);
            uint mask1 = AlgoNxpIMX8MMData.MACADDRESS0_MASK;
            uint verifyFuse2 = AlgoNxpIMX8MMData.UintFromByteArray(inData, byteIndex);
            byteIndex += 4;
            uint readFuse2 = AlgoNxpIMX8MMData.UintFromByteArray(responseFuse2.ResponseData, 0);
            uint mask2 = AlgoNxpIMX8MMData.MACADDRESS1_MASK;
            if ((readFuse1 & mask1) != (verifyFuse1 & mask1) ||
                (readFuse2 & mask2) != (verifyFuse2 & mask2))
            {
                throw new ViperException(ErrorCodes.VerifyMismatch, "MAC Address failed verification");
            }
            // A MAC already cached at the right length is not replaced; otherwise the first
            // MAC_ADDRESS_LENGTH input bytes are stored.
            if (_imxData.MacAddress == null || _imxData.MacAddress.Length != AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH)
            {
                _imxData.MacAddress = new byte[AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH];
                Array.Copy(inData, _imxData.MacAddress, _imxData.MacAddress.Length);
            }
            _imxData.MacAddressVerified = true;
        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        public void EndRange()
        {
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public bool Optional => true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Verify";

        public bool ModifiesDevice => false;

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
