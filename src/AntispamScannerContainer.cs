/*
 * Wires up the antispam scanner process as lazily built singletons, publishes the scanner to other
 * local processes and then loads an optional test container. The constructor only stores factory
 * delegates, and a delegate is invoked only once something asks for its object. That is why a
 * lambda may read a field, such as _antispamScannerParameters or JalsanorEngine, that is assigned
 * further down. The scanner is layered from the core AntispamScanner, through a testable
 * decorator, out to a problems-emulating wrapper. That outer wrapper is the object published as
 * IAntispamScanner and IMimeParser and exposed as the session pool resetter.
 */
#region Directives

using System;
using System.Linq;
using System.Threading;
using Enterprise.Common.Ksn;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.Logging;
using Enterprise.Common.ServiceInfrastructure;
using Enterprise.Common.Services;
using Enterprise.Common.Services.ServiceProcessManagement;
using Enterprise.Common.Services.Wcf;
using Enterprise.Common.Threading;
using Enterprise.Configuration;
using Enterprise.Configuration.Subsets;
using Enterprise.Configuration.Subsets.Miscellaneous;
using Enterprise.Containers;
using Enterprise.Eka.Interfaces;
using Enterprise.Eka.Interfaces.ZufLight;
using Enterprise.Eka.Interop.Managed;
using Enterprise.Scanning.Antispam;
using Common.X64.Ksn;
using Renvilia.Containers.Watchdog;
using Common.Ksn;
using Configuration.SecurityForExchange;
using Configuration.SecurityForExchange.Antispam.BusinessRules;
using Configuration.SecurityForExchange.Antispam.Engine;
using Renvilia.Containers;
using BusinessRules.Antispam;
using Common.Containers;
using Resources = Enterprise.Common.Localizing.ResourcesStringsResourceProviderHelper;

#endregion


namespace Renvilia.Containers.X64.Antispam
{
    /// <summary>
    /// Builds on a common out-of-process container, reached through CommonOutprocContainer, for
    /// configuration, logging, notifiers and the object store.
    /// </summary>
    public sealed class AntispamScannerContainer : OutprocServiceLiteContainerBase<RenviliaOutprocServiceContainer>
    {
        /// <summary>
        /// Each Func field is a singleton accessor from RegisterSingleton or
        /// RegisterOverridableSingleton, assigned in the constructor; call it to get the shared
        /// instance.
        /// </summary>
        private readonly Func<AntispamScannerParameters> _antispamScannerParameters;
        private readonly Func<AdvancedSemaphore> _antispamSessionsGlobalSemaphore;
        private readonly Func<IEkaAllocatorFactory> _ekaAllocatorFactory;
        private readonly Func<int> _globalSessionsCountLimit;

        /// <summary>
        /// Created in the constructor after the KSN switcher is registered; the switcher's lambda
        /// reads it only when the switcher is first built.
        /// </summary>
        private readonly RenviliaJalsanorCommonContainer _jalsanorCommonContainer;

        private readonly Func<JalsanorDatabaseWithSessionPoolParameters> _jalsanorDatabaseWithSessionPoolParameters;
        private readonly Func<int> _maximumAntispamParallelScanningsCount;
        private readonly Func<Exchange.Scanning.Antispam.Interop.JalsanorEngine> _unsynchronizedJalsanorEngine;
        private readonly Func<AntispamKsnStatisticsPermissionChecker> _antispamKsnStatisticsPermissionChecker;

        public AntispamScannerContainer(ILiteContainerContentManager container
            , Enterprise.Common.LiteContainer.EagerInitialization.IEagerObjectsInitializer eagerObjectsInitializer
            , RenviliaOutprocServiceContainer commonOutprocContainer)
            : base(container, eagerObjectsInitializer, commonOutprocContainer)
        {
            // Debugging settings are loaded once here, before any other object is built.
            var configuration = base.CommonOutprocContainer
                .ConfigurationManager()
                .Load<IRenviliaDebuggingSettings>();

            // Construction stalls here, polling once per second, for as long as
            // IsFreezeOutprocRunEnable reads true on the loaded settings.
            while (configuration.IsFreezeOutprocRunEnable)
            {
                Thread.Sleep(1000);
            }

			// The permission checker is passed as a wrapping lambda rather than the field itself,
			// because the field is still null at this point and is assigned on the next statement.
			var antispamKsnOnOffSwitcher =
				RegisterSingleton(() => new AntispamKsnOnOffSwitcher(
                    _jalsanorCommonContainer.AntispamInfrastructure
				    , () => _antispamKsnStatisticsPermissionChecker(), base.CommonOutprocContainer.ConfigurationManager(), base.CommonOutprocContainer.SubsetUpdatingNotifier()));

            
			// The checker and the switcher depend on each other; the lambda above breaks the cycle
			// by reading this field only when the switcher is first built.
			_antispamKsnStatisticsPermissionChecker =
				RegisterSingleton(() => new AntispamKsnStatisticsPermissionChecker(
                    antispamKsnOnOffSwitcher, base.CommonOutprocContainer.ComponentLogger()));

            // Receives the permission checker accessor and a lazy lookup of
            // IKsnStateChangeNotifier from the service provider, so the notifier is resolved only
            // when first needed.
            this._jalsanorCommonContainer = new RenviliaJalsanorCommonContainer(
                container,
                eagerObjectsInitializer,
                commonOutprocContainer, 
                _antispamKsnStatisticsPermissionChecker,
                () => this.CommonOutprocContainer.ServiceProvider().GetService<IKsnStateChangeNotifier>());

			// The instance is not stored; it is handed the shared container, the common Jalsanor
			// container and this container.
			new MoebiusContainer(container, eagerObjectsInitializer, commonOutprocContainer, _jalsanorCommonContainer, this);

            // Innermost layer of the scanner chain, built from the scanner parameters registered
            // further down.
            var antispamScannerCore =
                RegisterSingleton<IAntispamScannerWorkingSet>(() => new AntispamScanner(_antispamScannerParameters()));

            // Second layer, wrapping the core scanner's singleton.
            var testableAntispamScannerCore =
                RegisterSingleton<IAntispamScannerWorkingSet>(() => new TestableAntispamScannerDecorator(antispamScannerCore()));

            // Outermost layer, given a reactive-tests logger tagged "Antispam" and the common test
            // scanner suspender; every published scanner role resolves to this one instance.
            var antispamScannerSuspensionWrapper =
                RegisterSingleton(() => new AntispamScannerProblemsEmulatingWrapper(
                    testableAntispamScannerCore(), this.CommonOutprocContainer.ReactiveTestsDefaultContainer.CreateReactiveTestsComponentLogger<MessageProcessorEvents>("Antispam"), this.CommonOutprocContainer.TestScannerSuspender()));

            // Typed view of the outer wrapper as IAntispamScanner for publishing.
            var antispamScanner =
                new Func<IAntispamScanner>(() => antispamScannerSuspensionWrapper());

            // The same wrapper instance also serves as the Jalsanor session pool resetter.
            JalsanorSessionPoolResetter =
                () => antispamScannerSuspensionWrapper();

            // The smoke tester checks the antispam bases folder from the common Jalsanor
            // container.
            BasesSmokeTester = RegisterSingleton<Enterprise.Updater.Tasks.UpdaterTransactions.IBasesSmokeTester>(
                () => new AntispamCompilationArtifactsCheckingBasesSmokeTester(_jalsanorCommonContainer.AntispamBasesFolder()));

            // Defaults to 40 parallel scans unless an override replaces the value.
            _maximumAntispamParallelScanningsCount = RegisterOverridableSingleton(
                () => _maximumAntispamParallelScanningsCount,
                () => 40);

            // Its count comes from the limit above, so with the default at most 40 scans run at
            // once.
            var parallelScanningsSemaphore =
                RegisterSingleton(() => new AdvancedSemaphore(_maximumAntispamParallelScanningsCount()));

            // Bundles the object store, the synchronized engine, the database and plugins paths,
            // the session pool parameters, the parallel-scan semaphore and a log level provider
            // read from configuration.
            _antispamScannerParameters = RegisterSingleton(
                () => new AntispamScannerParameters(
                    this.CommonOutprocContainer.ObjectStore(),
                    JalsanorEngine(),
                    _jalsanorCommonContainer.DatabasePath(),
                    _jalsanorCommonContainer.PluginsPath(),
                    _jalsanorDatabaseWithSessionPoolParameters(),
                    parallelScanningsSemaphore(),
                    new AntispamLogLevelProvider(this.CommonOutprocContainer.ConfigurationManager())));

            // Wraps the raw interop engine in SynchronizedAntispamEngine; the scanner parameters
            // receive this wrapper, not the raw engine.
            JalsanorEngine = RegisterSingleton<Exchange.Scanning.Antispam.Interfaces.IJalsanorEngine>(() => new SynchronizedAntispamEngine(_unsynchronizedJalsanorEngine()));

            // Session pool parameters follow subset updates and get the global session limit and
            // the semaphore that enforces it.
            _jalsanorDatabaseWithSessionPoolParameters = RegisterSingleton(
                () => new JalsanorDatabaseWithSessionPoolParameters(
                    base.CommonOutprocContainer.SubsetUpdatingNotifier(),
                    this.CommonOutprocContainer.SubsetTypeManager(),
                    base.CommonOutprocContainer.ConfigurationManager(),
                    _jalsanorCommonContainer.AntispamEngineComponentLogger(),
                    _globalSessionsCountLimit(),
                    _antispamSessionsGlobalSemaphore()));

            // Raw interop engine, built from the shared infrastructure, an allocator factory, the
            // loader and working and service paths.
            _unsynchronizedJalsanorEngine = RegisterSingleton(() => new Exchange.Scanning.Antispam.Interop.JalsanorEngine(
                _jalsanorCommonContainer.AntispamInfrastructure(),
                _ekaAllocatorFactory(),
                _jalsanorCommonContainer.JalsanorLoader(),
                _jalsanorCommonContainer.AntispamWorkingDirectory(),
                _jalsanorCommonContainer.AntispamServicePath()));

            _ekaAllocatorFactory = RegisterSingleton(() => new HeapEkaAllocatorFactory());

            // Sized from the global session limit, so by default 24 sessions can be held at once.
            _antispamSessionsGlobalSemaphore = RegisterSingleton(() => new AdvancedSemaphore(_globalSessionsCountLimit()));

            // Defaults to 24 global sessions unless overridden.
            _globalSessionsCountLimit = RegisterOverridableSingleton(
                () => _globalSessionsCountLimit,
                () => 24);

			// Both entries are built from the same wrapper singleton and are exposed over a pipe
			// restricted to local service callers, with verbose event severity.
			container.PublishServices(() =>
                new[]
                {
                    PublishedService.CreatePublishedService(antispamScanner(), true, true),
                    PublishedService.CreatePublishedService<IMimeParser>(antispamScannerSuspensionWrapper(), true, true)
                },
            base.EagerObjectsInitializer,
            base.CommonOutprocContainer.Logging.LoggingAspectApplier,
            base.CommonOutprocContainer.Logging.ComponentLogger,
            WcfServicePipeSecurityType.LocalServiceOnly,
            EventSeverity.Verbose);

            // The test container is named by its full type name and receives the container, the
            // eager initializer and this container as constructor arguments.
            OptionalContainerLoader.Load(
                "Renvilia.Containers.ReactiveTests.Optional.AntispamScannerReactiveTestsContainer",
                new object[] { base.Container, base.EagerObjectsInitializer, this });
        }

		/// <summary>
		/// Assigned in the constructor; returns the outer scanner wrapper.
		/// </summary>
		public Func<IJalsanorSessionPoolResetter> JalsanorSessionPoolResetter { get; private set; }

		public Func<Enterprise.Updater.Tasks.UpdaterTransactions.IBasesSmokeTester> BasesSmokeTester { get; private set; }

        /// <summary>
        /// Returns the synchronized wrapper over the raw interop engine.
        /// </summary>
        public Func<Exchange.Scanning.Antispam.Interfaces.IJalsanorEngine> JalsanorEngine { get; private set; }

        /// <summary>
        /// Builds the common container that the constructor receives as commonOutprocContainer.
        /// </summary>
        public static RenviliaOutprocServiceContainer CreateCommonOutprocContainer(ILiteContainerContentManager container, Enterprise.Common.LiteContainer.EagerInitialization.IEagerObjectsInitializer eagerObjectsInitializer, bool shouldWriteOnlyErrors)
		{
            // Monitored settings subsets are the fixed list joined with the KSN switcher's subset
            // types; Union drops any type listed twice.
            return new RenviliaOutprocServiceContainer(container,
                eagerObjectsInitializer,
                exception => Resources.GetString_Antispam_UnhandledException(exception),
                "AntispamEngine",
                ProcessCrashHandlerGetterFactory.Create(FailedComponentId.Antispam),
                shouldWriteOnlyErrors,
                null,
                new[]
                {
                    typeof (IAntispamGeneralSettings),
                    typeof (IMoebiusSettings),
                    typeof (IAntispamBlacklistSettings2),
                    typeof (IAntispamDnsBlacklistSettings),
                    typeof (IAntispamSpamUrlRealtimeBlocklistSettings),
                    typeof (IProxySettings2),
                    typeof (IProxyAuthenticationLoginSubset),
                    typeof (IProxyAuthenticationPasswordSubset),
                }.Union(AntispamKsnOnOffSwitcher.MonitoredSubsetTypes),
                a => RenviliaMemoryUsageLimitationPolicyFactory.GetJalsanorScannerPolicy(),
                null);
		}
    }
}
