using System;
using System.Threading;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoNxpIMX8MM;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX6
{
    /// <summary>
    /// Power-down step. It drives the mode and boot control pins low before removing supply, so the
    /// device is not powered down while still in debug or boot mode.
    /// </summary>
    [Serializable]
    public class AlgoIMX6PowerDownOperation : IRun
    {
        private readonly IAlgoFpgaApi _api;
        private readonly IMXParameters _parms;
        private readonly AlgoNxpIMX8MMJtag _nxpJtag;

        public AlgoIMX6PowerDownOperation(IAlgoFpgaApi api, IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _nxpJtag = nxpJtag;
        }

        /// <summary>
        /// The order is kept: control pins first, then a 10 ms settle, then VCC before VIO, then a
        /// 50 ms wait before the next step can run.
        /// </summary>
        public void Run()
        {
            _api.SetPin("EX10", false); // JTAG_MOD to 0
            _api.SetPin("EX11", false);
            _api.SetPin("EX18", false);  // Set Boot mode signals to a default value
            _api.SetPin("EX16", false);  // Set Boot mode signals to a default value
            _api.SetPin("EX15", false);
            // This lets the pin levels settle before supplies are switched off.
            Thread.Sleep(10);
            _api.VccPowerDown(); // Set dut power off
            // VCC is switched off before VIO, which supplies the I/O.
            _api.VioPowerDown(); // Set dut power off
            //necessary when powering down 72ch board from pickering which has 200mA over current mode to copper rev 4 to avoid VCC_MAIN goes into over current mode
            Thread.Sleep(50);
        }

        #region IOperation Members
        public bool Optional => false;
        private bool _enabled = true;

        public bool Enabled { get => _enabled; set => _enabled = value; }

        public string Name => "NXP i.MX6 Power Down";

        public bool ModifiesDevice => false;


        public bool RunSerial => false;


        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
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
    }
}
