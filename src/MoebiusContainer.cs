/*
 * Wires the Moebius antispam component into the out-of-process service container: a Moebius
 * instance, a controller that drives it, and a switcher that starts or stops the controller from
 * persisted settings. Each piece is a lazily built singleton whose factory resolves its
 * dependencies from the common, Jalsanor and antispam scanner containers on first call. The
 * switcher is added to the eager initializer so it is built during startup instead of on first
 * use.
 */
using Enterprise.Containers;
using Enterprise.Scanning.Antispam.Moebius;
using Exchange.Scanning.Antispam.Interfaces;
using Exchange.Scanning.Antispam.Interop;
using System;
using Enterprise.Configuration;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;

namespace Renvilia.Containers.X64.Antispam
{
  public sealed class MoebiusContainer:OutprocServiceLiteContainerBase<RenviliaOutprocServiceContainer>
  {
    readonly AntispamScannerContainer _antispamScannerContainer;
    readonly RenviliaJalsanorCommonContainer _renviliaKasCommonContainer;

    readonly Func<Moebius> _moebius;
    readonly Func<MoebiusController> _moebiusController;
    readonly Func<IMoebiusRestarter> _moebiusSwitcher;

    public MoebiusContainer(ILiteContainerContentManager container,
      IEagerObjectsInitializer eagerObjectsInitializer,
      RenviliaOutprocServiceContainer commonOutprocContainer,
      RenviliaJalsanorCommonContainer renviliaKasCommonContainer,
      AntispamScannerContainer antispamScannerContainer)
      : base(container, eagerObjectsInitializer, commonOutprocContainer)
    {
      _renviliaKasCommonContainer = renviliaKasCommonContainer;
      _antispamScannerContainer = antispamScannerContainer;
      // The controller factory calls this delegate, so the controller shares this single Moebius
      // instance.
      _moebius = RegisterSingleton(()=>new Moebius(_renviliaKasCommonContainer.AntispamInfrastructure(),
        _renviliaKasCommonContainer.JalsanorLoader()));

      // Besides the paths and executers, the controller receives a fixed two-minute interval and
      // the scanner container's smoke tester and session pool resetter.
      _moebiusController=RegisterSingleton(()=>new MoebiusController(
        _moebius(),
        new MoebiusInitData(
        _renviliaKasCommonContainer.DatabasePath(),
        _renviliaKasCommonContainer.AntispamServicePath(),
        _renviliaKasCommonContainer.PluginsPath()),
        CommonOutprocContainer.JobExecuter(), CommonOutprocContainer.DelayedJobExecuter(), TimeSpan.FromMinutes(2), CommonOutprocContainer.ComponentLogger(),
        _antispamScannerContainer.BasesSmokeTester(),
        _antispamScannerContainer.JalsanorSessionPoolResetter,
        renviliaKasCommonContainer.NoServerSelectedMessageSuppresser()));

      _moebiusSwitcher=RegisterSingletonWithPersistenceManager(()=>_moebiusSwitcher,
        () =>
        {
          // Resolves the engine before the switcher is constructed; the returned value is
          // discarded.
          _antispamScannerContainer.JalsanorEngine();
          return new MoebiusSwitcher(_moebiusController(),
            _renviliaKasCommonContainer.KsnProxySettingsUpdater());
        }, (configurer, moebiusSwitcher) => configurer
          .AddPersistedProperty(()=>moebiusSwitcher.AntispamGeneralSettings, false)
          .AddPersistedProperty(()=>moebiusSwitcher.MoebiusSettings, false));

      EagerObjectsInitializer.Add(()=>_moebiusSwitcher());
    }
  }
}
