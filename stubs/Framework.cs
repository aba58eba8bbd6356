// Stand-in for the maker's service framework, with only the members that the worker's code calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Common.Logging;
using Enterprise.Common.Services.Wcf;
using Enterprise.Configuration;
using Renvilia.Containers;

namespace Enterprise.Common
{
  public sealed class NullIsOkAttribute : Attribute
  {
  }
}

namespace Enterprise.Common.LiteContainer
{
  public interface ILiteContainerContentManager
  {
    void PublishServices(Func<PublishedService[]> services, IEagerObjectsInitializer eagerObjectsInitializer,
      LoggingAspectApplier loggingAspectApplier, IComponentLogger componentLogger,
      WcfServicePipeSecurityType securityType, EventSeverity severity);
  }

  // Keeps the published services for the host to call, in place of serving them on a pipe.
  public sealed class LiteContainerContentManager : ILiteContainerContentManager
  {
    public PublishedService[] PublishedServices { get; private set; }

    public void PublishServices(Func<PublishedService[]> services, IEagerObjectsInitializer eagerObjectsInitializer,
      LoggingAspectApplier loggingAspectApplier, IComponentLogger componentLogger,
      WcfServicePipeSecurityType securityType, EventSeverity severity)
    {
      eagerObjectsInitializer.Add(() => PublishedServices = services());
    }
  }
}

namespace Enterprise.Common.LiteContainer.EagerInitialization
{
  public interface IEagerObjectsInitializer
  {
    void Add(Action initializer);
  }

  public sealed class EagerObjectsInitializer : List<Action>, IEagerObjectsInitializer
  {
    public void Initialize()
    {
      ForEach(initializer => initializer());
    }
  }
}

namespace Enterprise.Common.Services.Wcf
{
  public enum WcfServicePipeSecurityType
  {
    LocalServiceOnly
  }

  public sealed class PublishedService
  {
    public Type ContractType { get; private set; }

    public object Instance { get; private set; }

    public static PublishedService CreatePublishedService<T>(T instance, bool isSingleInstance, bool includeExceptionDetails)
    {
      return new PublishedService { ContractType = typeof(T), Instance = instance };
    }
  }
}

namespace Enterprise.Common.Logging
{
  public enum EventSeverity
  {
    Error,
    Verbose
  }

  public interface IComponentLogger
  {
    void Write(EventSeverity severity, string message);
  }

  public sealed class ComponentLogger : IComponentLogger
  {
    readonly string _component;
    readonly bool _shouldWriteOnlyErrors;

    public ComponentLogger(string component, bool shouldWriteOnlyErrors)
    {
      _component = component;
      _shouldWriteOnlyErrors = shouldWriteOnlyErrors;
    }

    public void Write(EventSeverity severity, string message)
    {
      if (!_shouldWriteOnlyErrors || severity == EventSeverity.Error)
      {
        Console.Error.WriteLine("{0} {1}: {2}", _component, severity, message);
      }
    }
  }

  public sealed class LoggingAspectApplier
  {
  }

  public sealed class OutprocLogging
  {
    public OutprocLogging(IComponentLogger componentLogger)
    {
      LoggingAspectApplier = new LoggingAspectApplier();
      ComponentLogger = componentLogger;
    }

    public LoggingAspectApplier LoggingAspectApplier { get; private set; }

    public IComponentLogger ComponentLogger { get; private set; }
  }
}

namespace Enterprise.Common.Threading
{
  public sealed class AdvancedSemaphore : SemaphoreSlim
  {
    public AdvancedSemaphore(int count)
      : base(count)
    {
    }
  }

  public sealed class JobExecuter
  {
    public void Execute(Action job)
    {
      Task.Run(job);
    }
  }
}

namespace Enterprise.Common.ServiceInfrastructure
{
  public sealed class ServiceProvider : Dictionary<Type, object>
  {
    public T GetService<T>()
    {
      object service;
      return TryGetValue(typeof(T), out service) ? (T)service : default(T);
    }
  }

  public sealed class ObjectStore
  {
  }
}

namespace Enterprise.Common.Services.ServiceProcessManagement
{
  public enum FailedComponentId
  {
    Antispam
  }

  public static class ProcessCrashHandlerGetterFactory
  {
    public static Func<Action> Create(FailedComponentId failedComponentId)
    {
      return () => () => Console.Error.WriteLine("The watchdog restarts {0}", failedComponentId);
    }
  }
}

namespace Renvilia.Containers.Watchdog
{
  public static class RenviliaMemoryUsageLimitationPolicyFactory
  {
    public static long GetJalsanorScannerPolicy()
    {
      return 2L * 1024 * 1024 * 1024;
    }
  }
}

namespace Enterprise.Configuration.Subsets.Miscellaneous
{
  public interface IProxySettings2
  {
  }

  public interface IProxyAuthenticationLoginSubset
  {
  }

  public interface IProxyAuthenticationPasswordSubset
  {
  }
}

namespace Enterprise.Common.Localizing
{
  public static class ResourcesStringsResourceProviderHelper
  {
    public static string GetString_Antispam_UnhandledException(object error)
    {
      return "An unhandled exception occurred in the antispam engine: " + error;
    }
  }
}

namespace Enterprise.Common.Ksn
{
  public interface IKsnStateChangeNotifier
  {
  }
}

namespace Enterprise.Updater.Tasks.UpdaterTransactions
{
  public interface IBasesSmokeTester
  {
    bool Test();
  }
}

namespace Enterprise.Configuration
{
  public interface IConfigurationManager
  {
    T Load<T>();
  }

  public interface ISubsetUpdatingNotifier
  {
    event Action<Type> SubsetUpdated;
  }

  public interface ISubsetTypeManager
  {
  }

  public sealed class ConfigurationManager : IConfigurationManager, ISubsetUpdatingNotifier, ISubsetTypeManager
  {
    readonly Type[] _subsetTypes;
    readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

    public ConfigurationManager(IEnumerable<Type> subsetTypes)
    {
      _subsetTypes = subsetTypes.ToArray();
    }

    public event Action<Type> SubsetUpdated;

    // A live view of the subset: each property reads the saved value on every call.
    public T Load<T>()
    {
      var subset = DispatchProxy.Create<T, SubsetView>();
      ((SubsetView)(object)subset).Read = property =>
      {
        object value;
        return _values.TryGetValue(typeof(T).Name + "." + property, out value) ? value : null;
      };
      return subset;
    }

    // The service notifies the worker only of the subsets it monitors.
    public void Save(string subset, string property, object value)
    {
      _values[subset + "." + property] = value;
      var subsetType = _subsetTypes.FirstOrDefault(type => type.Name == subset);
      if (subsetType != null && SubsetUpdated != null)
      {
        SubsetUpdated(subsetType);
      }
    }
  }

  public class SubsetView : DispatchProxy
  {
    internal Func<string, object> Read { get; set; }

    protected override object Invoke(MethodInfo targetMethod, object[] args)
    {
      var value = Read(targetMethod.Name.Substring("get_".Length));
      return value ?? (targetMethod.ReturnType.IsValueType ? Activator.CreateInstance(targetMethod.ReturnType) : null);
    }
  }
}

namespace Enterprise.Containers
{
  public abstract class OutprocServiceLiteContainerBase<TCommonOutprocContainer>
    where TCommonOutprocContainer : RenviliaOutprocServiceContainer
  {
    protected OutprocServiceLiteContainerBase(ILiteContainerContentManager container,
      IEagerObjectsInitializer eagerObjectsInitializer, TCommonOutprocContainer commonOutprocContainer)
    {
      Container = container;
      EagerObjectsInitializer = eagerObjectsInitializer;
      CommonOutprocContainer = commonOutprocContainer;
    }

    protected ILiteContainerContentManager Container { get; private set; }

    protected IEagerObjectsInitializer EagerObjectsInitializer { get; private set; }

    protected TCommonOutprocContainer CommonOutprocContainer { get; private set; }

    public Func<T> RegisterSingleton<T>(Func<T> factory)
    {
      var instance = new Lazy<T>(factory);
      return () => instance.Value;
    }

    // Only the optional reactive-tests container overrides, and it is not shipped.
    public Func<T> RegisterOverridableSingleton<T>(Func<Func<T>> self, Func<T> factory)
    {
      return RegisterSingleton(factory);
    }

    public Func<TService> RegisterSingletonWithPersistenceManager<TService, T>(Func<Func<TService>> self,
      Func<T> factory, Action<PersistenceConfigurer<T>, T> configure)
      where T : TService
    {
      return RegisterSingleton<TService>(() =>
      {
        var instance = factory();
        configure(new PersistenceConfigurer<T>(instance, CommonOutprocContainer.ConfigurationManager(),
          CommonOutprocContainer.SubsetUpdatingNotifier()), instance);
        return instance;
      });
    }
  }

  public sealed class PersistenceConfigurer<T>
  {
    readonly T _instance;
    readonly IConfigurationManager _configurationManager;
    readonly ISubsetUpdatingNotifier _subsetUpdatingNotifier;

    public PersistenceConfigurer(T instance, IConfigurationManager configurationManager,
      ISubsetUpdatingNotifier subsetUpdatingNotifier)
    {
      _instance = instance;
      _configurationManager = configurationManager;
      _subsetUpdatingNotifier = subsetUpdatingNotifier;
    }

    // Assigns the subset to the property now and again on every update of that subset.
    public PersistenceConfigurer<T> AddPersistedProperty<TSubset>(Expression<Func<TSubset>> property, bool saveChanges)
    {
      var propertyInfo = (PropertyInfo)((MemberExpression)property.Body).Member;
      Action assign = () => propertyInfo.SetValue(_instance, _configurationManager.Load<TSubset>());
      assign();
      _subsetUpdatingNotifier.SubsetUpdated += subsetType =>
      {
        if (subsetType == typeof(TSubset))
        {
          assign();
        }
      };
      return this;
    }
  }
}

namespace Common.Containers
{
  public static class OptionalContainerLoader
  {
    public static void Load(string typeName, object[] arguments)
    {
      var type = Type.GetType(typeName);
      if (type != null)
      {
        Activator.CreateInstance(type, arguments);
      }
    }
  }
}
