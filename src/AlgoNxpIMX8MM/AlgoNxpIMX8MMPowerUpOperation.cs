using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoNxpIMX8MM
{
    [Serializable()]
    public class AlgoNxpIMX8MMPowerUpOperation : IRun, IOperation
    {
        #region Fields & Constructors
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private readonly AlgoNxpIMX.IMXParameters _parms;

        private readonly AlgoNxpIMX8MMJtag _nxpJtag;

        private bool _enabled = true;

        private AlgoPhy.IAlgoFpgaApi _api;


        public AlgoNxpIMX8MMPowerUpOperation(AlgoPhy.IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag)
        {
            this._api = api;
            this._parms = parameters;
            this._nxpJtag = nxpJtag;

            // Both rails default to 3.3 V so the first power-up has a defined level; set
            // VccVoltage and VioVoltage before Run to use another level.
            VccVoltage = 3.3f;  // Default value, for intial power op.
            VioVoltage = 3.3f;  // Default value, for intial power op.
        }

        #endregion

        #region Properties

        // This power up operation also sets the Vcc and Vio (1.8/3.3) value.
        public float VccVoltage { get; set; }

        public float VioVoltage { get; set; }

        #endregion

        #region IOperation Members

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "NXP i.MX Power Up";

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        #endregion

        #region FpgaExtenderOperation Members

        public void Run()
        {
            // The soft processor is put in reset before any pin is driven, so it stays held while
            // the chip is powered.
            _api.MBControl(AlgoPhy.MBControlE.Reset, true);

            // Setup and power up the device. Steer the VCC/VIO properly.
            _api.SetPin("EX11", false);         // Disable TAMPER
            _api.SetPin("EX10", true);          // Disable ~Power ON Reset from silicon
            _api.SetPin("EX13", false);         // Keep VCC Disabled
            _api.SetPin("EX16", true);          // Disable VIO
            _api.SetPin("EX15", false);         // Clear SJC_DISABLE (Low = enable JTAG)
            _api.SetPin("EX12", false);         // Disable SRD (inverted)
            _api.SetPin("EX17", false);         // Disable System_JTAG_nSEL
            _api.SetPin("EX9", false);          // Disable ~ReadyForBoot
            _api.SetPin("EX5", false);          // Disable ~WarmReset to Silicon
            _api.SetPin("EX18", false);         // Select XTAL2, showing serial data on factory test points        
            // Vcc is raised while the VCC switch (EX13) is still open; the switch is closed only
            // after the supply level has been set.
            _api.VccPowerUp(VccVoltage);        // Turn ON Vcc
            _api.SetPin("EX13", true);          // Re-enable voltage switch VCC
            _api.VioPowerUp(VioVoltage);        // No delay between changing voltages.
            // Both rails get 20 ms to settle before the reset pulse.
            Thread.Sleep(20);

            // Reset the SoC with first time power up sequence...
            //   Apply and Toggle ~WARM_RESET signal.
            //   This pulse is meant to cause the BOOT_MODE initialization pins to be recognized. 
            _api.SetPin("EX10", false);
            // Each reset level is held for 10 ms, and the pulse ends with EX10 low.
            Thread.Sleep(10);
            _api.SetPin("EX10", true);
            Thread.Sleep(10);
            _api.SetPin("EX10", false);
            Thread.Sleep(10);

            // Open i.MX8M JTAG port. 

            _api.SetPin("EX17", true);                   // Select System JTAG

            // Toggle ~TRST
            _api.SetPin("EX17", false);                   // remove reset to SJC
            // EX18 is driven high here, between the two EX17 edges, after being held low during
            // power-up.
            _api.SetPin("EX18", true);                    // remove reset to SJC
            _api.SetPin("EX17", true);                    // remove reset to SJC
            // Eight zero bits are shifted out once the port is selected, before any other JTAG
            // traffic.
            _nxpJtag.RunFrameRow(0x0, 0x0, 8, false);    // This will put a bunch of zeros on the data line
        }


        #region Unused Interface Members

        /// <summary>
        /// Returns false, meaning no errors; this step has nothing to configure.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Throw out any flags, booleans, etc that makes sense, but
            // this Operation doesn't appear to have any.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion


        #region IDriver Members

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        #endregion

        #endregion
    }
}
