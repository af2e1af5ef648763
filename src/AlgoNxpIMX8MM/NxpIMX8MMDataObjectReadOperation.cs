/*
 * Reads the MAC address fuses into the caller's slice buffer. Read sizes the buffer to at least
 * eight bytes and fetches the two consecutive OCOTP fuse words that start at the fuse index of the
 * MAC shadow address. It copies them back to back into bytes 0 to 7. The first MAC_ADDRESS_LENGTH
 * bytes are also cached in the shared AlgoNxpIMX8MMData when no address of that length is held
 * there yet. The range callbacks do nothing.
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
    public class NxpIMX8MMDataObjectReadOperation : IProduceDataV3
    {
        private AlgoNxpIMX.IMXParameters _parms;
        private AlgoPhy.IAlgoFpgaApi _api;
        private AlgoNxpIMX8MMData _imxData;
        private AlgoNxpIMX8MMJtag _nxpJtag;

        public void EndRange()
        {
        }

        public long SliceSize
        {
            get
            {
                return _parms.PageSize;
            }
        }
        private bool _enabled = true; // default enabled always
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        public NxpIMX8MMDataObjectReadOperation(AlgoPhy.IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag, AlgoNxpIMX8MM.DeviceState deviceStateSelection)
        {
            _api = api;
            _parms = parameters;
            _imxData = imxData;
            _nxpJtag = nxpJtag;
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info(" -- Read MAC Address --");

            if (dataSlice == null)
            {
                throw new ViperException(ErrorCodes.InternalErrorNoReadBuffer, "Read MAC Address: *** No read buffer! ***");
            }

            // Two 4-byte fuse words need eight bytes. For example, a request for 4 slices is
            // raised to 8.
            long minBytes = 8;
            if (dataSlice.NumberOfSlices < minBytes)
            {
                dataSlice.NumberOfSlices = minBytes;
            }
            // A buffer whose length differs from NumberOfSlices is replaced by a new zeroed one,
            // dropping its old contents. A buffer of the right length is reused, so with 16 slices
            // bytes 8 to 15 keep whatever they held.
            if (dataSlice.Data == null || dataSlice.NumberOfSlices != dataSlice.Data.Length)
            {
                dataSlice.Data = new byte[dataSlice.NumberOfSlices];
            }

            // Checked after the buffer is resized, so the slice has already been changed when this
            // throws.
            if (dataSlice.SliceOffset != 0)
            {
                throw new ViperException(ErrorCodes.InternalErrorDataOffset, $"Read MAC Address: Internal error - Unexpected data offset: 0x{dataSlice.SliceOffset:x8}");
            }

            uint regWordAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.MACADDRESS_SHADOW_ADDRESS);

            // Both words are read before either response is checked, so the second read runs even
            // when the first has failed.
            AlgoPhy.MbApiResponseData responseFuse1 = _nxpJtag.ReadOcotpFuseWord(regWordAddress);
            ++regWordAddress;
            AlgoPhy.MbApiResponseData responseFuse2 = _nxpJtag.ReadOcotpFuseWord(regWordAddress);
            ++regWordAddress;

            if (responseFuse1 == null || responseFuse1.Fail || responseFuse2 == null || responseFuse2.Fail)
            {
                throw new ViperException(ErrorCodes.InternalErrorNoReadBuffer, "Read MAC Address: Read FAILED");
            }
            // Each response must carry exactly one 4-byte word, which keeps the two copies below
            // inside the 8-byte minimum.
            if (responseFuse1.ResponseData == null || responseFuse1.ResponseData.Length != 4 || responseFuse2.ResponseData == null || responseFuse2.ResponseData.Length != 4)
            {
                throw new ViperException(ErrorCodes.InternalErrorReadBufferLength, "Read MAC Address: Internal error - Read data length");
            }
            int byteIndex = 0;
            Array.Copy(responseFuse1.ResponseData, 0, dataSlice.Data, byteIndex, responseFuse1.ResponseData.Length);
            byteIndex += responseFuse1.ResponseData.Length;
            Array.Copy(responseFuse2.ResponseData, 0, dataSlice.Data, byteIndex, responseFuse2.ResponseData.Length);
            byteIndex += responseFuse2.ResponseData.Length;

            // A value already stored at the right length is kept, so this read does not overwrite
            // it.
            if (_imxData.MacAddress == null || _imxData.MacAddress.Length != AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH)
            {
                _imxData.MacAddress = new byte[AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH];
                Array.Copy(dataSlice.Data, _imxData.MacAddress, _imxData.MacAddress.Length);
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        public bool Optional => true;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "Read";

        public bool ModifiesDevice => false;

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
