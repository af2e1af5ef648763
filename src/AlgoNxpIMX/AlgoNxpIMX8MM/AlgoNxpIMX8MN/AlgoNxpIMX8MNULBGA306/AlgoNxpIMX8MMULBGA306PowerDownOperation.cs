/*
 * Drives the target's control pins low and then removes both supplies, as the power-down step of a
 * device operation sequence. Run clears five EX pins, waits 10 ms, drops Vcc and then Vio, and
 * waits another 50 ms before it returns. The stored API object carries every pin and supply call,
 * and the remaining interface members return fixed values.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoPhy;
using AlbeRo.Viper.DriverInterface.Driver;

namespace AlgoNxpIMX.AlgoNxpIMX8MM.AlgoNxpIMX8MN.AlgoNxpIMX8MNULBGA306;

[Serializable]
public class AlgoNxpIMX8MMULBGA306PowerDownOperation : IRun, IOperation
{
    private readonly IAlgoFpgaApi _api;
    private readonly IMXParameters _parms;
    private readonly global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag _nxpJtag;
    /// <summary>
    /// Starts true and changes only through the Enabled setter; Run does not read it.
    /// </summary>
    private bool _enabled = true;

    public AlgoNxpIMX8MMULBGA306PowerDownOperation(IAlgoFpgaApi api, IMXParameters parameters,
                                                   global::AlgoNxpIMX8MM.AlgoNxpIMX8MMJtag nxpJtag)
    {
        _api = api;
        _parms = parameters;
        _nxpJtag = nxpJtag;
    }

    //===============================================================================================================

    #region IOperation Members


    public void Run()
    {
        // Only five pins are cleared here; EX12, EX17, EX9 and EX5, which power-up also drives
        // low, are left as they are.
        _api.SetPin("EX10", false);
        _api.SetPin("EX11", false);
        _api.SetPin("EX18", false);
        _api.SetPin("EX16", false);
        _api.SetPin("EX15", false);
        Thread.Sleep(10);
        // Vcc is removed before Vio, the reverse of the order in which power-up applies them.
        _api.VccPowerDown();
        _api.VioPowerDown();
        Thread.Sleep(50);
    }

    //===============================================================================================================

    #endregion //IOperation Members

    #region IDriverRun

    #region IOperation Members

    public bool Optional
    {
        get { return false; }
    }

    public bool Enabled
    {
        get { return _enabled; }
        set { _enabled = value; }
    }

    public string Name
    {
        get { return "NXP i.MX8MNUL BGA306 Power Down"; }
    }

    public bool ModifiesDevice
    {
        get { return false; }
    }

    public bool RunSerial
    {
        get { return false; }
    }

    public bool Validate(Collection<DriverValidationError> errors)
    {
        // Validate and Test always return false and add nothing to the errors collection.
        return false;
    }

    public virtual bool Test(Collection<DriverValidationError> errors)
    {
        return false;
    }
    //===========================================================================================================

    #endregion

    #endregion

    #region IDriverService Members

    public byte[] GetData(byte[] dat)
    {
        // All four data-service members return null whatever input they receive.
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

    #endregion
}
