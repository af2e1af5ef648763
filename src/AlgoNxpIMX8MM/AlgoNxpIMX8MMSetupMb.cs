using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using JtagDesignNxpIMX8MM;
using ViperExceptions;

namespace AlgoNxpIMX8MM
{
    // This operation sets up the interface to the MicroBlaze.
    [Serializable()]
    public class AlgoNxpIMX8MMSetupMb : IRun, IOperation
    {
        #region Fields & Constructors

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly IAlgoFpgaApi _api;

        private AlgoNxpIMX.IMXParameters _parms;

        private readonly AlgoNxpIMX8MMJtag _nxpJtag;

        private bool _enabled = true;

        public AlgoNxpIMX8MMSetupMb(IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameter, AlgoNxpIMX8MMJtag nxpJtag)
        {
            this._api = api;
            this._parms = parameter;
            this._nxpJtag = nxpJtag;
        }

        #endregion

        #region IOperation Members

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set { }
        }

        public string Name => "Setup MicroBlaze support";

        public bool ModifiesDevice => false;

        #endregion

        #region FpgaExtenderOperation Members

        public void Run()
        {
            // The byte code must be loaded before the handshake, which waits for it to start.
            MicroBlazeHandler.LoadByteCode(this._nxpJtag.MbApi, this._api);
            HandshakeWithMbCodeAtStartup();
        }

        /// <summary>
        /// Two-stage handshake over scratch words. First, wait for the start-up marker at 0x1FFC.
        /// Then write request 0xF to 0x1FF8 and wait for the reply marker at 0x1FFC. A missing
        /// marker after 10 reads throws.
        /// </summary>
        public void HandshakeWithMbCodeAtStartup()
        {
            // Need to wait for scratch area to look a zero or a timeout.
            uint scrVal = _api.MBReadMemory(0x1FEC, false);

            // This counts reads, not time; there is no delay between polls.
            const int MaxReads = 10;
            for (int i = 0; i < MaxReads; i++)
            {
                // We expect zeroes in the scratch area until the MB code boots up, so keep polling.
                scrVal = _api.MBReadMemory(AlgoJtagDesignNxpIMX8MM.MB_REPLY_ADDRESS, false);
                if (scrVal == 0x120055AA)
                {
                    break;
                }
            }

            // Checked after the loop because running out of tries leaves the loop without
            // signalling failure.
            if (scrVal != 0x120055AA)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.InvalidParameter, $" MB - ByteCode did not start up. ");
            }

            // Write the first request (Check Version) to the MB, which should react basically immediately
            _api.MBWriteMemory(0xF, AlgoJtagDesignNxpIMX8MM.MB_REQUEST_ADDRESS, false);

            for (int i = 0; i < MaxReads; i++)
            {
                scrVal = _api.MBReadMemory(AlgoJtagDesignNxpIMX8MM.MB_REPLY_ADDRESS, false);
                if (scrVal == AlgoJtagDesignNxpIMX8MM.MB_REPLY_DONE)
                {
                    break;
                }
            }

            // Same pattern: the loop alone does not distinguish success from running out of tries.
            if (scrVal != AlgoJtagDesignNxpIMX8MM.MB_REPLY_DONE)
            {
                throw new ViperException(AlgoFoundation.ErrorCodes.InvalidParameter, $" MB - ByteCode did not react to first initial handshake. ");
            }

            // Clear
            _api.MBWriteMemory(0x0, AlgoJtagDesignNxpIMX8MM.MB_REQUEST_ADDRESS, false);

            // Clear what we received.
            scrVal = _api.MBReadMemory(AlgoJtagDesignNxpIMX8MM.MB_REPLY_ADDRESS, false);
        }

        #region Unused Interface Members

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
