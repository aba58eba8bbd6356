/*
 * Decides whether the Moebius controller should run, based on two settings objects: assigning
 * either one, or a proxy settings update, re-evaluates that decision. The controller is started
 * asynchronously only when both settings are present and enabled; otherwise it is stopped.
 */
using Configuration.SecurityForExchange.Antispam.BusinessRules;
using Configuration.SecurityForExchange.Antispam.Engine;
using Enterprise.Common;
using Enterprise.Scanning.Antispam.Moebius;
using Enterprise.Scanning.Common.Ksn;

namespace Renvilia.Containers.X64.Antispam
{
  public sealed class MoebiusSwitcher : IMoebiusRestarter
  {
    private IMoebiusSettings _moebiusSettings;
    private IAntispamGeneralSettings _antispamGeneralSettings;

    private readonly IMoebiusController _moebiusController;

    public MoebiusSwitcher(IMoebiusController moebiusController, IProxySettingsUpdatedEventProvider proxySettingsUpdatedEventProvider)
    {
      _moebiusController = moebiusController;
      proxySettingsUpdatedEventProvider.ProxySettingsUpdated += RestartMoebius;
    }

    public IMoebiusSettings MoebiusSettings
    {
      [NullIsOk]
      get { return _moebiusSettings; }
      set
      {
        _moebiusSettings = value;
        CheckMoebiusStatus();
      }
    }

    public IAntispamGeneralSettings AntispamGeneralSettings
    {
      get { return _antispamGeneralSettings; }
      set
      {
        _antispamGeneralSettings = value;
        CheckMoebiusStatus();
      }
    }

    public void RestartMoebius()
    {
      // Stopping first means that, when the check below starts the controller, it starts again
      // after the proxy change.
      _moebiusController.Stop();
      CheckMoebiusStatus();
    }

    private void CheckMoebiusStatus()
    {
      // The null checks come first so the short-circuiting && never dereferences a missing
      // setting. For example, Moebius enabled with general settings still null gives false, which
      // stops the controller.
      var startMoebius=MoebiusSettings != null && AntispamGeneralSettings != null && MoebiusSettings.IsMoebiusEnabled && AntispamGeneralSettings.ProtectionEnabled;
      if (startMoebius)
      {
        _moebiusController.StartAsync();
      }
      else
      {
        _moebiusController.Stop();
      }
    }
  }
}
