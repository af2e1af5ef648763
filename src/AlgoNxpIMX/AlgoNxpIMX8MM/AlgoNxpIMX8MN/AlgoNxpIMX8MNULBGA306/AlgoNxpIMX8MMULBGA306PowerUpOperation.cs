/*
 * Powers the target up and walks it through a fixed pin sequence, then runs one JTAG frame row.
 * Run holds the MicroBlaze in reset and clears nine EX pins. It then applies Vio and Vcc at the
 * voltages held in the two properties and raises EX15. It then toggles EX10 with timed waits
 * before calling the JTAG object. Callers can change VccVoltage and VioVoltage at any point
 * between construction and Run.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX8MNULBGA306;

[Serializable]
public class AlgoNxpIMX8MMULBGA306PowerUpOperation : IRun, IOperation
{
    protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaApi _api;
    private IMXParameters _parms;
    private readonly global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag _nxpJtag;
    private bool _enabled = true;

    public AlgoNxpIMX8MMULBGA306PowerUpOperation(IAlgoFpgaApi api, IMXParameters parameters,
                                                 global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag nxpJtag)
    {
        _api = api;
        _parms = parameters;
        _nxpJtag = nxpJtag;
        // These defaults, 3.3 V for Vcc and 1.8 V for Vio, reach VccPowerUp and VioPowerUp
        // unchanged unless a caller sets the properties first.
        VccVoltage = 3.3f;
        VioVoltage = 1.8f;
    }

    public float VccVoltage { get; set; }
    public float VioVoltage { get; set; }

    #region IOperation Members

    public bool Optional
    {
        get
        {
            return false;
        }
    }

    public bool Enabled
    {
        get
        {
            return _enabled;
        }
        set
        {
            _enabled = value;
        }
    }

    public string Name
    {
        get
        {
            return "NXP i.MXMNUL BGA306 Power Up";
        }
    }

    public bool ModifiesDevice
    {
        get
        {
            return false;
        }
    }
    public bool RunSerial
    {
        get
        {
            // True here, while the power-down step reports false.
            return true;
        }
    }

    public void Run()
    {
        // Holds the MicroBlaze in reset before any pin or supply is touched.
        _api.MBControl(MBControlE.Reset, true);

        // All nine pins are driven low before either supply comes up, so every run starts from the
        // same pin state.
        _api.SetPin("EX10", false);
        _api.SetPin("EX12", false);
        _api.SetPin("EX17", false);
        _api.SetPin("EX9", false);
        _api.SetPin("EX5", false);
        _api.SetPin("EX11", false);
        _api.SetPin("EX18", false);
        _api.SetPin("EX16", false);
        _api.SetPin("EX15", false);
        // Vio is applied before Vcc, and EX15 is raised only after both supplies are on.
        _api.VioPowerUp(VioVoltage);
        _api.VccPowerUp(VccVoltage);
        _api.SetPin("EX15", true);

        Thread.Sleep(50);
        // EX10 stays high for 50 ms, goes low for 10 ms, then goes high again and is still high 10
        // ms later when the JTAG frame runs.
        _api.SetPin("EX10", true);

        Thread.Sleep(50);
        _api.SetPin("EX10", false);

        Thread.Sleep(10);
        _api.SetPin("EX10", true);

        Thread.Sleep(10);
        _nxpJtag.RunFrameRow(0, 0, 8, false);
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }
    //===========================================================================================================
    #endregion //IOperation Members
    #region IDriverService Members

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

    //===========================================================================================================
    #endregion //IDriverService Members
}
