using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX6
{
    [Serializable]
    public class AlgoIMX6PowerUpOperation : IRun
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaApi _api;
        private IMXParameters _parms;
        private readonly global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag _nxpJtag;
        private bool _enabled = true;

        public AlgoIMX6PowerUpOperation(IAlgoFpgaApi api, IMXParameters parameters, global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _nxpJtag = nxpJtag;
            // Default supply levels in volts. Callers can override them through the properties
            // before Run is called.
            VccVoltage = 1.35f;
            VioVoltage = 3.3f;
        }
        #region IOperation

        /// <summary>
        /// Property required by IOperation interface.
        /// </summary>
        public float VccVoltage { get; set; }

        /// <summary>
        /// Property required by IOperation interface.
        /// </summary>
        public float VioVoltage { get; set; }

        /// <summary>
        /// From IOperation.
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// From ViperUI
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// From ViperUI
        /// </summary>
        public string Name
        {
            get { return "NXP i.MX6 Power Up"; }
        }

        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Tells Viper to execute this algorithm via RunSerial()
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        #endregion

        #region IRun Members

        public void Run()
        {
            // Detaches the main board before the pins are driven, so the power-up below always
            // starts from a known state.
            _api.MBControl(MBControlE.Disconnect, true);
            
            //PRE-POV state or reset these pins.
            _api.SetPin("EX10", false); //POR/PE_N set to LOW
            _api.SetPin("EX12", false); //BYPASS = false
            _api.SetPin("EX17", false); //HCS = false
            _api.SetPin("EX9",  false); //HWCFG = false
            _api.SetPin("EX5",  false); //HRESP = false
            _api.SetPin("EX18", false); //I/O Power = off
            // SWCFG is the only control line driven high in the pre-power state, since the device
            // does not power up without it.
            _api.SetPin("EX16", true);  //SWCFG = true - This is needed to power the entire device.
            _api.SetPin("EX15", false); //Vcc Power = off

            // Vio is raised before Vcc, and the I/O power pin is only switched on after both rails
            // are set.
            _api.VioPowerUp(VioVoltage);  //Vio Power Up
            // power sequencing may need to be adjusted
            _api.VccPowerUp(VccVoltage);
            // Each 50 ms wait lets the previous step settle before the next one, so the whole
            // sequence takes at least 150 ms.
            System.Threading.Thread.Sleep(50);
            _api.SetPin("EX18", true); // Turn Vio power on
            System.Threading.Thread.Sleep(50);
            // Releasing POR last keeps the chip in reset until both supplies and the I/O power pin
            // are on.
            _api.SetPin("EX10", true); // POD_SYS_POR_B set to HIGH
            System.Threading.Thread.Sleep(50);
        }

        #endregion

        #region IAlgorithm API V1

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IConsumeData Members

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
    }
}
