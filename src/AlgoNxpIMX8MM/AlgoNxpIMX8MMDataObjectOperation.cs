using System;
using System.Collections.Generic;
using AlbeRo.Viper.DriverBase.Driver;

namespace AlgoNxpIMX8MM
{
    /// <summary>
    /// A class used to create Memory Region V3 instances that represent Nxp i.MX8MM fuses.
    /// The original AlgoNxpIMX8MM.AlgoNxpIMX8MMDataObjectOperation becomes obsolete because it 
    /// doesn't provide complete features to customize fuse memory regions.
    /// </summary>
    public class AlgoNxpIMX8MMDataObjectOperation : MemoryRegionV4
    {
        /// <summary>
        /// Passes every region setting straight to MemoryRegionV4, so a fuse region is defined
        /// entirely by the values given here.
        /// </summary>
        public AlgoNxpIMX8MMDataObjectOperation(
            string name, 
            long numSlices, 
            long sliceSize, 
            long startAddress, 
            byte blankState, 
            long minSubRangeSize, 
            bool singleImagePerRegion, 
            long memoryMapOffset,
            IDictionary<string, string> regionFeature) : base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset, regionFeature)
        {
        }
    }
}
