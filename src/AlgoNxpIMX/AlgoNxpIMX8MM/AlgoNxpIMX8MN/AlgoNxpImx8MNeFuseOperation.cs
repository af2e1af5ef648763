using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using AlgoNxpIMX8MM;

using AlgoPhy;

using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;

using ViperExceptions;
using AlgoFoundation;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN
{
    /// <summary>
    /// Viper eFuse memory region and operations.
    /// </summary>
    public class AlgoNxpImx8MNeFuseOperation : MemoryRegionV4
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AlgoNxpImx8MNeFuseOperation(string name, long numSlices, long sliceSizeBytes, byte blankState, long memoryMapOffset, IDictionary<string, string> regionFeature, IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag) :
            base(name, numSlices, sliceSizeBytes, 0, blankState, sliceSizeBytes, false, memoryMapOffset, regionFeature)
        {
            Operations.Add(new AlgoImx8MNeFuseWriteOperation(parameters, nxpJtag));
            Operations.Add(new AlgoImx8MNeFuseReadOperation(parameters, nxpJtag));
            Operations.Add(new AlgoImx8MNeFuseVerifyOperation(parameters, nxpJtag));
        }

        #region eFuseOperations

        /// <summary>
        /// Base class for both eFuse program and verify operations.
        /// </summary>
        [Serializable]
        public abstract class AlgoImxFuseOperation
        {
            /// <summary>
            /// Shared by every operation instance as it is static.
            /// </summary>
            protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

            protected IMXParameters _parms;
            protected AlgoNxpIMX8MMJtag _nxpJtag;

            protected uint _startOffset;
            protected IMemoryRegion _currentRegion;

            /// <summary>
            /// Returns operation name.
            /// </summary>
            public abstract string Name { get; }

            /// <summary>
            /// Returns true if operation modifies the device or file.
            /// </summary>
            public abstract bool ModifiesDevice { get; }

            #region Base implementation
            /// <summary>
            /// Simple validation, always succeeds.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            { 
                // Returns false despite the summary.
                return false; 
            }

            /// <summary>
            /// Simple test, always succeeds.
            /// </summary>
            public virtual bool Test(Collection<DriverValidationError> errors) 
            {
                return false; 
            }

            /// <summary>
            /// Returns the current value.
            /// </summary>
            public string Get(String msg) { return null; }

            /// <summary>
            /// Sets the current value.
            /// </summary>
            public string Put(String cmd) { return null; }

            /// <summary>
            /// Returns true if the operation is optional.
            /// </summary>
            public bool Optional { get { return false; } }

            /// <summary>
            /// Enables this operation.
            /// </summary>
            public bool Enabled { get; set; } = true;
            #endregion
        }

        /// <summary>
        /// eFuse write operation.
        /// </summary>
        [Serializable]
        public class AlgoImx8MNeFuseWriteOperation : AlgoImxFuseOperation, IConsumeDataV3, ISliceOperationV3
        {
            /// <summary>
            /// Operation name.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "Program";
                }
            }

            /// <summary>
            /// Returns true if operation modifies the device or file.
            /// </summary>
            public override bool ModifiesDevice
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// Shadow size to write should match our specification, 16bytes.
            /// </summary>
            public long SliceSize { get { return _parms.PageSize; } }

            public AlgoImx8MNeFuseWriteOperation(IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag)
            {
                _parms = parameters;
                _nxpJtag = nxpJtag;
            }

            /// <summary>
            /// Program the eFuse shadow slice data.
            /// </summary>
            /// <param name="slice"><see cref="IMultiSlice"/> shadow data to program.</param>
            public void BeginWrite(IMultiSlice slice)
            {
                var shadow = new byte[slice.Length];
                Array.Copy(slice.Data, 0, shadow, 0, slice.Length);
                // Each 16-byte shadow step carries one fuse word in its first four bytes; the
                // other twelve are never read.
                for (int item = 0; item < slice.Length; item += 16)
                {
                    // Maps the shadow offset to a mask entry, one per 16 bytes starting at offset
                    // 1024; offset 1040 gives index 1. Offsets below 1024 give a negative index
                    // and throw.
                    long maskIndex = ((_startOffset + item) - AlgoNxpIMX8MMData.FUSE_SHADOW_BASE_OFFSET) / AlgoNxpIMX8MMData.FUSE_SHADOW_INCREMENT_PER_WORD;
                    // A zero mask marks the whole word as not to be burned, so it is skipped even
                    // if the image holds data for it.
                    if (_parms.eFuseMasks[maskIndex] != 0x00000000)
                    {
                        // Mask is applied on Burning eFuses
                        var shadowUint = AlgoNxpIMX8MMData.UintFromByteArray(shadow, item) & _parms.eFuseMasks[maskIndex];
                        // Zero words are skipped because burning zero changes no fuse and costs a
                        // JTAG write.
                        if (shadowUint != 0x00000000)
                        {
                            uint fuseAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(_startOffset + (uint)item);
                            MbApiResponse response = _nxpJtag.WriteOcotpFuseWord(fuseAddress, shadowUint);
                            if (response.Fail)
                            {
                                throw new ViperException(ErrorCodes.FileIOLoadFailed, $"   DUT{_parms.DutId}: Write eFUSE Address {fuseAddress:X2} FAILED");
                            }
                        }
                    }
                }
            }

            public void EndWrite(IMultiSlice slice) { }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                // Image address of the range start: the region's memory map offset plus the
                // region-relative slice offset, e.g. 1024 + 16 gives 1040; the mask index and fuse
                // address are both derived from it.
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes + region.MemoryMapOffset);
            }

            public void EndRange(int[] rangeCrc) { }

            public void EndRange()
            {
            }
        }

        /// <summary>
        /// eFuse verify operation.
        /// </summary>
        [Serializable]
        public class AlgoImx8MNeFuseVerifyOperation : AlgoImxFuseOperation, IConsumeDataV3, ISliceOperationV3
        {
            /// <summary>
            /// Operation name.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "Verify";
                }
            }

            /// <summary>
            /// Returns true if operation modifies the device or file.
            /// </summary>
            public override bool ModifiesDevice
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Shadow size to write should match our specification, 16bytes.
            /// </summary>
            public long SliceSize { get { return _parms.PageSize; } }

            public AlgoImx8MNeFuseVerifyOperation(IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag)
            {
                _parms = parameters;
                _nxpJtag = nxpJtag;
            }

            /// <summary>
            /// Verify the eFuse shadow slice data.
            /// </summary>
            /// <param name="slice"><see cref="IMultiSlice"/> shadow data to verify.</param>
            public void BeginWrite(IMultiSlice slice)
            {
                var shadow = new byte[slice.Length];
                Array.Copy(slice.Data, 0, shadow, 0, slice.Length);
                for (int item = 0; item < slice.Length; item += 16)
                {
                    long maskIndex = ((_startOffset + item) - AlgoNxpIMX8MMData.FUSE_SHADOW_BASE_OFFSET) / AlgoNxpIMX8MMData.FUSE_SHADOW_INCREMENT_PER_WORD;
                    // Only the bits set in this mask are compared; a zero mask excludes the word
                    // from verification entirely.
                    uint eFuseMask = _parms.eFuseMasks[maskIndex];
                    if (eFuseMask != 0x00000000)
                    {
                        // Mask is applied on Burning eFuses
                        var shadowUint = AlgoNxpIMX8MMData.UintFromByteArray(shadow, item);
                        // Words that are zero in the image are not read back, so unexpected burned
                        // bits there are not reported.
                        if (shadowUint != 0x00000000)
                        {
                            uint fuseAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(_startOffset + (uint)item);
                            MbApiResponseData response = _nxpJtag.ReadOcotpFuseWord(fuseAddress);
                            // A null response is treated the same as a failed transfer.
                            if(response == null || response.Fail)
                            {
                                throw new ViperException(ErrorCodes.FileIOLoadVerifyFailed, $"   DUT{_parms.DutId} - eFUSE Address 0x{fuseAddress:X2} failed verification.");
                            }
                            else
                            {
                                uint dataUInt = AlgoNxpIMX8MMData.UintFromByteArray(response.ResponseData, 0);
                                // Masking both sides lets bits that may not be burned differ
                                // between image and device without failing.
                                if ((dataUInt & eFuseMask) != (shadowUint & eFuseMask))
                                {
                                    throw new ViperException(ErrorCodes.FileIOLoadVerifyFailed, $"   DUT{_parms.DutId} - eFUSE Address {fuseAddress:X2} failed verification. Expected: 0x{(shadowUint & eFuseMask):X8}, Actual: 0x{(dataUInt & eFuseMask):X8}.");
                                }
                            }
                        }
                    }
                }
            }

            public void EndWrite(IMultiSlice slice) { }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes + region.MemoryMapOffset);
            }

            public void EndRange(int[] rangeCrc) { }

            public void EndRange()
            {
            }
        }

        /// <summary>
        /// eFuse read operation.
        /// </summary>
        [Serializable]
        public class AlgoImx8MNeFuseReadOperation : AlgoImxFuseOperation, IProduceDataV3
        {
            /// <summary>
            /// Operation name.
            /// </summary>
            public override string Name
            {
                get
                {
                    return "Read";
                }
            }

            /// <summary>
            /// Returns true if operation modifies the device or file.
            /// </summary>
            public override bool ModifiesDevice
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Shadow size to write should match our specification, 16bytes.
            /// </summary>
            public long SliceSize { get { return _parms.PageSize; } }

            /// <summary>
            /// Set by BeginRange; Read relies on it having run first.
            /// </summary>
            uint _readStartAddress = 0;

            public AlgoImx8MNeFuseReadOperation(IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag)
            {
                _parms = parameters;
                _nxpJtag = nxpJtag;
            }

            public void Read(IMultiSlice dataSlice)
            {
                // Fills only the first four bytes of each 16-byte step; the remaining bytes keep
                // whatever the slice already held.
                for (int item = 0; item < dataSlice.Length; item += 16)
                {
                    uint fuseAddress = AlgoNxpIMX8MMData.FuseAddressFromShadowAddress(_readStartAddress + (uint)item);
                    var response = _nxpJtag.ReadOcotpFuseWord(fuseAddress);

                    if (response == null || response.Fail)
                    {
                        throw new ViperException(ErrorCodes.FileIOReadFailed, 
                            $"Read eFUSE Address 0x{fuseAddress:X2}: Read FAILED");
                    }

                    // The copy below writes exactly this length into the slice, so any other
                    // length would misplace or overrun the word.
                    if( response.ResponseData == null || response.ResponseData.Length != 4)
                    {
                        throw new ViperException(ErrorCodes.InvalidStateData,
                            $"Read eFUSE Address 0x{fuseAddress:X2}: Internal error - Read data length");
                    }

                    Array.Copy(response.ResponseData, 0, dataSlice.Data, item, response.ResponseData.Length);
                }
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                _currentRegion = region;
                _startOffset = (uint)(startSliceIndex * region.SliceSizeBytes);
                // Like write and verify, reading adds the region's memory map offset before
                // converting to a fuse address.
                _readStartAddress = _startOffset + (uint)_currentRegion.MemoryMapOffset;
            }

            public void EndRange()
            {
            }

            public void EndRange(int[] rangeCrc) { }
        }

        #endregion
    }

}
