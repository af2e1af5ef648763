/*
 * Powers the target down. It asserts the EX10 reset pin, calls VioPowerDown, drives EX13 low,
 * calls VccPowerDown and then waits 50 ms before returning. Unlike the enter and lock steps,
 * Enabled here is a real flag that callers can clear.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoNxpIMX8MM
{
    [Serializable]
    public class AlgoNxpIMX8MMPowerDownOperation : IRun
    {
        private readonly AlgoPhy.IAlgoFpgaApi _api;
        private readonly AlgoNxpIMX.IMXParameters _parms;
        private readonly AlgoNxpIMX8MMJtag _nxpJtag;

        private bool _enabled = true; // default enabled always

        public AlgoNxpIMX8MMPowerDownOperation(AlgoPhy.IAlgoFpgaApi api, AlgoNxpIMX.IMXParameters parameters, AlgoNxpIMX8MMJtag nxpJtag)
        {
            _api = api;
            _parms = parameters;
            _nxpJtag = nxpJtag;
        }

        public void Run()
        {
            // Reset is asserted before either supply call, and VioPowerDown runs before
            // VccPowerDown.
            _api.SetPin("EX10", true);  // SetResetOn
            _api.VioPowerDown();

            _api.SetPin("EX13", false); // Configure_R (PowerLicense_Control - LogLic2)
            _api.VccPowerDown();

            // Blocks the calling thread, so the next step cannot start until 50 ms after the
            // power-down calls.
            Thread.Sleep(50);
        }

        public bool Optional => false;

        public bool Enabled
        {
            get => _enabled;
            set => _enabled = value;
        }

        public string Name => "NXP i.MX Power Down";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
    }
}
