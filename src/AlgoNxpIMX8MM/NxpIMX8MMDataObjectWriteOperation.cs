using System;
using System.Collections.ObjectModel;

using AlgoFoundation;
using AlgoNxpIMX;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.Driver;

using ViperExceptions;
using AlbeRo.Logger;

namespace AlgoNxpIMX8MM
{
    #region NxpIMX8MMDataObjectWriteOperation

    [Serializable]
    public class NxpIMX8MMDataObjectWriteOperation : IConsumeDataV3
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private IMXParameters _parms;
        private IAlgoFpgaApi _api;
        private AlgoNxpIMX8MMData _imxData;
        private AlgoNxpIMX8MMJtag _nxpJtag;
        private bool _enabled = true;
        
        public NxpIMX8MMDataObjectWriteOperation(IAlgoFpgaApi api, IMXParameters parameters, AlgoNxpIMX8MMData imxData, AlgoNxpIMX8MMJtag nxpJtag, AlgoNxpIMX8MM.DeviceState deviceStateSelection)
        {
            _parms = parameters;
            _api = api;
            _imxData = imxData;
            _nxpJtag = nxpJtag;
        }

        #region ISliceOperationV3 Members

        public long SliceSize
        {
            get { return _parms.PageSize; }
        }

        #endregion

        #region IConsumeDataV3 Members
        
        public void BeginWrite(IMultiSlice slice)
        {
            Logger.Info(" -- Write MAC Address --");

            //Gets true upon successful write
            _imxData.MacAddressVerified = false;

            // Make sure data is at least as long as the body of the data block,
            // which contains the actual data to be written.
            if ((slice == null) || (slice.Data == null) || (slice.NumberOfSlices > slice.Data.Length))
                throw new ViperException(ErrorCodes.UnknownError, "Write MAC Address: *** No data to write or data too short! ***");

            // NumberOfSlices is used as the byte count of the payload, and the check above
            // guarantees Data holds that many bytes.
            long nBytes = slice.NumberOfSlices;  //Length of the actual data
            byte[] data = new byte[nBytes];
            Array.Copy(slice.Data, 0, data, 0, nBytes);

            // When data is spread out to a lot more bytes than it actually needs there's a good chance 
            //   only the first few nBytes are correct and the rest are NULL
            //    Check retrofit for i.mx6QD
            int checkLen = data.Length > AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH ? (int)AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH : data.Length;

            if (data.Length > AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH)
            {
                // Validate that every byte at the end of the array is zero after byte 6. 
                for (int x = checkLen; x < data.Length; x++)
                {
                    if (data[x] != 0)
                    {
                        checkLen = x + 1;
                        break;
                    }
                }
            }
        
            if (checkLen != AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH)
                throw new ViperException(ErrorCodes.UnknownError, String.Format("Write MAC Address: Invalid length - Expected {0} bytes - Received {1} bytes", AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH, checkLen));

            // The entire MAC address must be written in a single block operation. Hence,
            // the slice offset must be zero.
            if (slice.SliceOffset != 0)
                throw new ViperException(ErrorCodes.OffsetOutOfRange, String.Format("Write MAC Address: Internal error - Unexpected data offset: 0x{0:x8}", slice.SliceOffset));

            // The second fuse word is read as a full uint, so pad the data to two words.
            if (data.Length < 2 * sizeof(uint))
                Array.Resize(ref data, 2 * sizeof(uint));

            long index = 0;

            // MAC Address fuses are located in HW_OCOTP_MAC0, at address 0x640-64C.
            uint fuseAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(AlgoNxpIMX8MMData.MACADDRESS_SHADOW_ADDRESS);
            uint dataToWrite = AlgoNxpIMX8MMData.UintFromByteArray(data, (int)index); index += sizeof(uint);
            dataToWrite &= AlgoNxpIMX8MMData.MACADDRESS0_MASK;
            MbApiResponse firstWordResponse = _nxpJtag.WriteOcotpFuseWord(fuseAddress, dataToWrite);
            ++fuseAddress;
            // The second fuse word is burned only after the first has succeeded.
            if (firstWordResponse.Fail)
                throw new ViperException(ErrorCodes.UnknownError, "Write MAC Address FAILED");

            dataToWrite = AlgoNxpIMX8MMData.UintFromByteArray(data, (int)index); index += sizeof(uint);
            dataToWrite &= AlgoNxpIMX8MMData.MACADDRESS1_MASK;
            MbApiResponse secondWordResponse = _nxpJtag.WriteOcotpFuseWord(fuseAddress, dataToWrite);
            ++fuseAddress;

            if (secondWordResponse.Fail)
                throw new ViperException(ErrorCodes.UnknownError, "Write MAC Address FAILED");

            // Only the six address bytes are stored, and only after both fuse writes have
            // succeeded.
            _imxData.MacAddress = new byte[AlgoNxpIMX8MMData.MAC_ADDRESS_LENGTH];
            Array.Copy(data, _imxData.MacAddress, _imxData.MacAddress.Length);
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Do nothing...
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Do nothing...
        }

        public void EndRange(int[] rangeCrc)
        {
            // Do nothing...
        }

        public void EndRange()
        {
            // Do nothing...
        }

        #endregion

        //Not used for this operation.
        #region IAlgorithm API V1

        /// <summary>
        /// Used for REB-guided algo feature, not used at the moment. 2/4/2014
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// From ViperUI.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// From ViperUI.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name
        {
            get { return "Program"; }
        }

        public bool ModifiesDevice
        {
            get { return true; }
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IConsumeData Members

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
        #endregion

      
    }
    #endregion
}
