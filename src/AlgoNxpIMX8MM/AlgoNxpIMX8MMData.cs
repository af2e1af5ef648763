using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using System;
using System.Text;
using ViperExceptions;
using AlbeRo.Logger;
using Newtonsoft.Json;

namespace AlgoNxpIMX8MM
{
    public class OptionDescriptionAttribute : Attribute
    {
        public OptionDescriptionAttribute(string description)
        {

        }

        public OptionDescriptionAttribute(string name, string description) : this (description)
        {

        }
    }


    public class AlgoNxpIMX8MMData : MarshalByRefObject
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        #region Register and fuse address defs.

        /// <summary>
        /// Shadow register offsets. The matching fuse word index comes from
        /// FuseAddressFromShadowAddress.
        /// </summary>
        public static uint OCOTP_HW_OCOTP_LOCK = 0x400;
        public static uint OCOTP_HW_OCOTP_UNIQUE_ID = 0x410;
        public static uint OCOTP_HW_OCOTP_BOOT_CFG0 = 0x470;
        public static uint OCOTP_HW_OCOTP_SRK0_SHADOW = 0x580;
        public static uint OCOTP_HW_OCOTP_MAC_ADDR0_SHADOW = 0x640;
        /// <summary>
        /// The SRK and MAC locks share the same lock register, so a lock mask written there covers
        /// both.
        /// </summary>
        public static uint SRK_AND_MAC_LOCK_ADDRESS = OCOTP_HW_OCOTP_LOCK;
        public static uint HAB_LOCK_ADDRESS = OCOTP_HW_OCOTP_BOOT_CFG0;
        public static uint PUBLICKEY_HASH_SHADOW_ADDRESS = OCOTP_HW_OCOTP_SRK0_SHADOW;
        public static uint MACADDRESS_SHADOW_ADDRESS = OCOTP_HW_OCOTP_MAC_ADDR0_SHADOW;

        /// <summary>
        /// Picks the top four bits of the JTAG ID.
        /// </summary>
        public const uint JTAGID_REV_MASK = 0xF0000000U;

        public const uint SHA256_HASH_LENGTH = 32;
        public const uint AES128_KEY_LENGTH = 16;

        public const uint PUBLICKEY_HASH_LENGTH = SHA256_HASH_LENGTH;
        public const uint MAC_ADDRESS_LENGTH = 6;
        public const uint UNIQUE_ID_SIZE = 8;

        /// <summary>
        /// Shadow registers start at 0x400 and are 0x10 apart per fuse word, so the MAC shadow at
        /// 0x640 maps to fuse word 0x24.
        /// </summary>
        public const uint FUSE_SHADOW_BASE_OFFSET = 0x400;
        public const uint FUSE_SHADOW_INCREMENT_PER_WORD = 0x10;
        public const uint SRK_AND_MAC_LOCK_VALUE = 0xC200U;
        public const uint SRK_AND_MAC_LOCK_MASK = 0xC200U;
        public const uint HAB_LOCK_VALUE = 0x02000000;
        public const uint HAB_LOCK_MASK = 0x02000000;

        /// <summary>
        /// The second MAC word keeps only its low 16 bits, because a 6-byte address fills one full
        /// word plus two bytes.
        /// </summary>
        public const uint MACADDRESS0_MASK = 0xFFFFFFFF;
        public const uint MACADDRESS1_MASK = 0x0000FFFF;

        #endregion

        #region IAlgo member variables

        [JsonIgnore]
        public BaseAlgo Ref;

        #endregion

        // IMPORTANT! - The NXP Algorithm uses values stored in this class to pass
        // data between different algorithm functions. Because of this, a new instance
        // of the class MUST NOT BE CREATED when a function is executed. The ClassRef
        // property must be set prior to executing any functionality in this class.

        // Also note that the rest of the maintanence engine may forget about this object,
        // causing it to be destroyed and recreated between operations..which we don't
        // want but need to keep in mind. And if this happens, the global instance of this
        // class will be lost.

        //Initialized to false upon init.
        //Set to true once data has been read.
        public bool IsInitialized { get; set; }

        //All of this data are calculated from the JTAG cycles or config file,
        //and are not identically equal to the HOB data required
        //for updates to the chip via USB.

        //Raw Chip Data
        public uint JtagId { get; set; }
        public byte[] DeviceUniqueId { get; set; }

        public bool IsPublicKeyHashEncrypted { get; set; }
        public byte[] PublicKeyHashValue { get; set; }
        public bool PublicKeyHashVerified { get; set; }

        public byte[] MacAddress { get; set; }
        public bool MacAddressVerified { get; set; }

        /// <summary>
        /// The same instance must be kept across operations, because it carries state such as
        /// MacAddress and its verification flag from one step to the next.
        /// </summary>
        public AlgoNxpIMX8MMData(BaseAlgo classRef)
        {
            IsInitialized = false;
            Ref = classRef;
            PublicKeyHashVerified = false;
            MacAddressVerified = false;
        }

        public AlgoNxpIMX8MMData()
        {
            IsInitialized = false;
            Ref = null;

            PublicKeyHashVerified = false;
            MacAddressVerified = false;
        }

        public void Init(IAlgoFpgaApi api)
        {
            IsInitialized = true;
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Turns the fuse shadow register offset into the fuse word address.
        /// </summary>
        public static uint FuseAddressFromShadowAddress(uint shadowOffset)
        {
            // This assumes shadowOffset is at least 0x400; a smaller value wraps around as an
            // unsigned number instead of throwing.
            return (shadowOffset - FUSE_SHADOW_BASE_OFFSET) / FUSE_SHADOW_INCREMENT_PER_WORD;
        }

        public static uint ShadowAddressFromFuseAddress(uint FuseAddress)
        {
            return (FuseAddress * FUSE_SHADOW_INCREMENT_PER_WORD) + FUSE_SHADOW_BASE_OFFSET;
        }

        /// <summary>
        /// Reads four bytes little-endian, so bytes 01 02 03 04 give 0x04030201. The caller must
        /// supply at least offset+4 bytes.
        /// </summary>
        public static uint UintFromByteArray(byte[] array, int offset)
        {
            return array[offset] +
                   (uint)(array[offset + 1] << 8) +
                   (uint)(array[offset + 2] << 16) +
                   (uint)(array[offset + 3] << 24);
        }

        /// <summary>
        /// Writes little-endian into the caller's array and returns that same array, so 0x04030201
        /// becomes 01 02 03 04 at offset.
        /// </summary>
        public static byte[] ByteArrayFromUint(uint uintValue, ref byte[] byteArray, int offset = 0)
        {
            // Byte array must be large enough starting from the offset to hold the uint value.
            if (byteArray.Length < offset + 4)
                throw new ViperException(ErrorCodes.InvalidBufferSize, "Result byte array too short for uint value.");

            byteArray[offset] = (byte)((uintValue >> 0) & 0x000000FF);
            byteArray[offset + 1] = (byte)((uintValue >> 8) & 0x000000FF);
            byteArray[offset + 2] = (byte)((uintValue >> 16) & 0x000000FF);
            byteArray[offset + 3] = (byte)((uintValue >> 24) & 0x000000FF);

            return byteArray;
        }

        /// <summary>
        /// Returns the values of the byte array as a string of hex values,
        /// each preceded by a space.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder SB = new StringBuilder();

            // Each byte gets a leading space, so the result starts with a space and the caller may
            // need to trim it.
            foreach (byte B in buffer)
            {
                SB.Append(String.Format(" {0:X2}", B));
            }

            return SB.ToString();
        }

        #region Static debug/tuning functions.

        public static void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);

            // A null buffer logs only the start text.
            if (buffer != null)
            {
                foreach (var b in buffer)
                    sb.Append(string.Format("{0:X2} ", b));
            }

            Logger.Info(sb.ToString());
        }
        #endregion
    }
}
