// Stand-in for the scanning libraries that the worker's containers wire: the scanner chain, the
// Moebius controller, KSN and proxy helpers, with only the constructors and members they call.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Common.Ksn;
using Common.X64.Ksn;
using Enterprise.Common.Ksn;
using Enterprise.Common.Logging;
using Enterprise.Common.ServiceInfrastructure;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets.Miscellaneous;
using Enterprise.Updater.Tasks.UpdaterTransactions;
using Exchange.Scanning.Antispam.Interfaces;
using Exchange.Scanning.Antispam.Interop;
using BusinessRules.Antispam;

namespace Enterprise.Scanning.Antispam
{
  public interface IAntispamScanner
  {
  }

  public interface IMimeParser
  {
  }

  public interface IJalsanorSessionPoolResetter
  {
  }

  public interface IAntispamScannerWorkingSet : IAntispamScanner, IMimeParser, IJalsanorSessionPoolResetter
  {
  }

  public enum MessageProcessorEvents
  {
  }

  public sealed class JalsanorDatabaseWithSessionPoolParameters
  {
    public JalsanorDatabaseWithSessionPoolParameters(ISubsetUpdatingNotifier subsetUpdatingNotifier,
      ISubsetTypeManager subsetTypeManager, IConfigurationManager configurationManager,
      IComponentLogger componentLogger, int globalSessionsCountLimit, AdvancedSemaphore sessionsSemaphore)
    {
    }
  }

  public sealed class AntispamLogLevelProvider
  {
    public AntispamLogLevelProvider(IConfigurationManager configurationManager)
    {
    }
  }

  public sealed class AntispamScannerParameters
  {
    public AntispamScannerParameters(ObjectStore objectStore, IJalsanorEngine engine, string databasePath,
      string pluginsPath, JalsanorDatabaseWithSessionPoolParameters databaseParameters,
      AdvancedSemaphore parallelScanningsSemaphore, AntispamLogLevelProvider logLevelProvider)
    {
    }
  }

  public sealed class AntispamScanner : IAntispamScannerWorkingSet
  {
    public AntispamScanner(AntispamScannerParameters parameters)
    {
    }
  }

  public sealed class TestableAntispamScannerDecorator : IAntispamScannerWorkingSet
  {
    public TestableAntispamScannerDecorator(IAntispamScannerWorkingSet scanner)
    {
    }
  }

  public sealed class AntispamScannerProblemsEmulatingWrapper : IAntispamScannerWorkingSet
  {
    public AntispamScannerProblemsEmulatingWrapper(IAntispamScannerWorkingSet scanner,
      IComponentLogger componentLogger, ManualResetEventSlim scannerSuspender)
    {
    }
  }

  public sealed class SynchronizedAntispamEngine : IJalsanorEngine
  {
    public SynchronizedAntispamEngine(IJalsanorEngine engine)
    {
    }
  }

  public sealed class AntispamCompilationArtifactsCheckingBasesSmokeTester : IBasesSmokeTester
  {
    readonly string _basesFolder;

    public AntispamCompilationArtifactsCheckingBasesSmokeTester(string basesFolder)
    {
      _basesFolder = basesFolder;
    }

    // The bases pass when their folder exists and holds a file.
    public bool Test()
    {
      return Directory.Exists(_basesFolder) && Directory.EnumerateFiles(_basesFolder).Any();
    }
  }
}

namespace Enterprise.Scanning.Antispam.Moebius
{
  public interface IMoebiusController
  {
    void StartAsync();

    void Stop();
  }

  public interface IMoebiusRestarter
  {
    void RestartMoebius();
  }

  public sealed class MoebiusController : IMoebiusController
  {
    readonly Exchange.Scanning.Antispam.Interop.Moebius _moebius;
    readonly MoebiusInitData _initData;
    readonly JobExecuter _jobExecuter;
    readonly IComponentLogger _componentLogger;
    volatile bool _started;

    public MoebiusController(Exchange.Scanning.Antispam.Interop.Moebius moebius, MoebiusInitData initData,
      JobExecuter jobExecuter, JobExecuter delayedJobExecuter, TimeSpan restartDelay,
      IComponentLogger componentLogger, IBasesSmokeTester basesSmokeTester,
      Func<IJalsanorSessionPoolResetter> sessionPoolResetter,
      NoServerSelectedMessageSuppresser noServerSelectedMessageSuppresser)
    {
      _moebius = moebius;
      _initData = initData;
      _jobExecuter = jobExecuter;
      _componentLogger = componentLogger;
    }

    public void StartAsync()
    {
      _started = true;
      _jobExecuter.Execute(() =>
      {
        if (_started)
        {
          _moebius.Start(_initData);
          _componentLogger.Write(EventSeverity.Verbose, "Moebius started");
        }
      });
    }

    public void Stop()
    {
      _started = false;
      _moebius.Stop();
      _componentLogger.Write(EventSeverity.Verbose, "Moebius stopped");
    }
  }
}

namespace Enterprise.Scanning.Common.Ksn
{
  public interface IProxySettingsUpdatedEventProvider
  {
    event Action ProxySettingsUpdated;
  }

  // Raises ProxySettingsUpdated whenever one of the proxy subsets is updated.
  public sealed class KsnProxySettingsUpdater : IProxySettingsUpdatedEventProvider
  {
    public KsnProxySettingsUpdater(ISubsetUpdatingNotifier subsetUpdatingNotifier)
    {
      subsetUpdatingNotifier.SubsetUpdated += subsetType =>
      {
        if ((subsetType == typeof(IProxySettings2) || subsetType == typeof(IProxyAuthenticationLoginSubset)
          || subsetType == typeof(IProxyAuthenticationPasswordSubset)) && ProxySettingsUpdated != null)
        {
          ProxySettingsUpdated();
        }
      };
    }

    public event Action ProxySettingsUpdated;
  }
}

namespace Common.X64.Ksn
{
  public sealed class AntispamKsnOnOffSwitcher
  {
    public static readonly Type[] MonitoredSubsetTypes = Type.EmptyTypes;

    public AntispamKsnOnOffSwitcher(Func<AntispamInfrastructure> antispamInfrastructure,
      Func<AntispamKsnStatisticsPermissionChecker> antispamKsnStatisticsPermissionChecker,
      IConfigurationManager configurationManager, ISubsetUpdatingNotifier subsetUpdatingNotifier)
    {
    }
  }
}

namespace Common.Ksn
{
  public sealed class AntispamKsnStatisticsPermissionChecker
  {
    public AntispamKsnStatisticsPermissionChecker(Func<AntispamKsnOnOffSwitcher> antispamKsnOnOffSwitcher,
      IComponentLogger componentLogger)
    {
    }
  }
}

namespace BusinessRules.Antispam
{
  public sealed class NoServerSelectedMessageSuppresser
  {
    public NoServerSelectedMessageSuppresser(IKsnStateChangeNotifier ksnStateChangeNotifier)
    {
    }
  }
}
