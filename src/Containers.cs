/*
 * Wires the shared services of an out-of-process antispam worker and the engine-level objects
 * built on them. RenviliaOutprocServiceContainer builds one instance each of a configuration
 * manager, logger, service provider, object store, job executer and suspender event in its
 * constructor. It exposes each one through a getter that returns that same instance, so every
 * consumer shares it. RenviliaJalsanorCommonContainer takes that shared container through its base
 * class and registers the engine singletons through RegisterSingleton, using the shared notifier
 * and logger. It also derives the engine's folders from the application base directory, and the
 * shared container has to exist before this one is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BusinessRules.Antispam;
using Common.Ksn;
using Enterprise.Common.Ksn;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Common.Logging;
using Enterprise.Common.ServiceInfrastructure;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Containers;
using Enterprise.Scanning.Common.Ksn;
using Exchange.Scanning.Antispam.Interop;

namespace Renvilia.Containers
{
  public class RenviliaOutprocServiceContainer
  {
    public RenviliaOutprocServiceContainer(ILiteContainerContentManager container,
      IEagerObjectsInitializer eagerObjectsInitializer,
      Func<Exception, string> unhandledExceptionMessage,
      string componentName,
      Func<Action> crashHandlerGetter,
      bool shouldWriteOnlyErrors,
      object seventhArgument,
      IEnumerable<Type> subsetTypes,
      Func<RenviliaOutprocServiceContainer, long> memoryUsageLimitGetter,
      object tenthArgument)
    {
      var configurationManager = new ConfigurationManager(subsetTypes);
      var componentLogger = new ComponentLogger(componentName, shouldWriteOnlyErrors);
      var serviceProvider = new ServiceProvider();
      var objectStore = new ObjectStore();
      var jobExecuter = new JobExecuter();
      // Created signaled, so a Wait on it returns at once until someone calls Reset; it is handed
      // out as TestScannerSuspender.
      var testScannerSuspender = new ManualResetEventSlim(true);

      // Each getter closes over a local created above, so repeated calls return the same object
      // instead of building a new one.
      ConfigurationManager = () => configurationManager;
      // The notifier and the type manager are the configuration manager itself, seen through other
      // interfaces.
      SubsetUpdatingNotifier = () => configurationManager;
      SubsetTypeManager = () => configurationManager;
      ComponentLogger = () => componentLogger;
      ServiceProvider = () => serviceProvider;
      ObjectStore = () => objectStore;
      JobExecuter = () => jobExecuter;
      // Delayed jobs go to the same executer instance as ordinary jobs; there is no separate
      // queue.
      DelayedJobExecuter = () => jobExecuter;
      TestScannerSuspender = () => testScannerSuspender;
      Logging = new OutprocLogging(componentLogger);
      ReactiveTestsDefaultContainer = new ReactiveTestsDefaultContainer(componentLogger);
      // Runs last because the getter receives this half-built container: every property above is
      // already set, while MemoryUsageLimit still holds 0 until the getter returns.
      MemoryUsageLimit = memoryUsageLimitGetter(this);

      // A handler is added for each constructed container and is never removed, so with two
      // containers in one process an unhandled exception is logged twice and the crash handler
      // runs twice.
      AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
      {
        componentLogger.Write(EventSeverity.Error, unhandledExceptionMessage((Exception)args.ExceptionObject));
        // The crash handler is fetched only when the exception arrives, after the message has been
        // logged, and the returned Action is invoked at once.
        crashHandlerGetter()();
      };
    }

    public Func<IConfigurationManager> ConfigurationManager { get; private set; }

    public Func<ISubsetUpdatingNotifier> SubsetUpdatingNotifier { get; private set; }

    public Func<ISubsetTypeManager> SubsetTypeManager { get; private set; }

    public Func<IComponentLogger> ComponentLogger { get; private set; }

    public Func<ServiceProvider> ServiceProvider { get; private set; }

    public Func<ObjectStore> ObjectStore { get; private set; }

    public Func<JobExecuter> JobExecuter { get; private set; }

    public Func<JobExecuter> DelayedJobExecuter { get; private set; }

    public Func<ManualResetEventSlim> TestScannerSuspender { get; private set; }

    public OutprocLogging Logging { get; private set; }

    public ReactiveTestsDefaultContainer ReactiveTestsDefaultContainer { get; private set; }

    public long MemoryUsageLimit { get; private set; }
  }

  public sealed class ReactiveTestsDefaultContainer
  {
    readonly IComponentLogger _componentLogger;

    public ReactiveTestsDefaultContainer(IComponentLogger componentLogger)
    {
      _componentLogger = componentLogger;
    }

    /// <summary>
    /// Both the event type and the component name are ignored: every caller gets the one logger
    /// given to the constructor.
    /// </summary>
    public IComponentLogger CreateReactiveTestsComponentLogger<TEvents>(string component)
    {
      return _componentLogger;
    }
  }

  public sealed class RenviliaJalsanorCommonContainer : OutprocServiceLiteContainerBase<RenviliaOutprocServiceContainer>
  {
    public RenviliaJalsanorCommonContainer(ILiteContainerContentManager container,
      IEagerObjectsInitializer eagerObjectsInitializer,
      RenviliaOutprocServiceContainer commonOutprocContainer,
      Func<AntispamKsnStatisticsPermissionChecker> antispamKsnStatisticsPermissionChecker,
      Func<IKsnStateChangeNotifier> ksnStateChangeNotifier)
      : base(container, eagerObjectsInitializer, commonOutprocContainer)
    {
      // The permission checker is passed on as a getter, so this constructor does not resolve it.
      AntispamInfrastructure = RegisterSingleton(() => new AntispamInfrastructure(antispamKsnStatisticsPermissionChecker));
      JalsanorLoader = RegisterSingleton(() => new JalsanorLoader());
      // The KSN notifier getter is called inside the factory, so it is resolved when the factory
      // runs, not during this constructor.
      NoServerSelectedMessageSuppresser = RegisterSingleton(() => new NoServerSelectedMessageSuppresser(ksnStateChangeNotifier()));
      // Takes the notifier from the shared container, so proxy updates come from the same
      // configuration manager that the rest of the worker uses.
      KsnProxySettingsUpdater = RegisterSingleton(() => new KsnProxySettingsUpdater(CommonOutprocContainer.SubsetUpdatingNotifier()));
      // Assigns the shared logger getter itself, so engine messages go to the same logger instance
      // as the worker's own.
      AntispamEngineComponentLogger = CommonOutprocContainer.ComponentLogger;
    }

    public Func<AntispamInfrastructure> AntispamInfrastructure { get; private set; }

    public Func<JalsanorLoader> JalsanorLoader { get; private set; }

    public Func<NoServerSelectedMessageSuppresser> NoServerSelectedMessageSuppresser { get; private set; }

    public Func<KsnProxySettingsUpdater> KsnProxySettingsUpdater { get; private set; }

    public Func<IComponentLogger> AntispamEngineComponentLogger { get; private set; }

    /// <summary>
    /// Every engine path below starts from the application's base directory as reported by
    /// AppContext.
    /// </summary>
    public string AntispamServicePath()
    {
      return AppContext.BaseDirectory;
    }

    public string AntispamBasesFolder()
    {
      // For a base directory of /srv/worker/ this gives /srv/worker/Bases.
      return Path.Combine(AntispamServicePath(), "Bases");
    }

    public string DatabasePath()
    {
      // The engine database is read from the bases folder itself, not from a subfolder.
      return AntispamBasesFolder();
    }

    public string PluginsPath()
    {
      return Path.Combine(AntispamServicePath(), "Plugins");
    }

    public string AntispamWorkingDirectory()
    {
      // The system temporary directory from Path.GetTempPath serves as the working directory, and
      // no per-process subfolder is made.
      return Path.GetTempPath();
    }
  }
}
