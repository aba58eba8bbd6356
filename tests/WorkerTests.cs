/*
 * Exercises the worker container against the stub framework, with standard error captured in a
 * StringWriter and settings changed through ConfigurationManager.Save. Each test gets a fresh
 * content manager, eager initializer and shared container from its constructor. Start builds the
 * worker and then runs the eager initializers, and only that run fills PublishedServices.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Configuration;
using Enterprise.Scanning.Antispam;
using Renvilia.Containers;
using Renvilia.Containers.X64.Antispam;
using Xunit;

public sealed class WorkerTests
{
  /// <summary>
  /// These lines follow the stub logger's "component severity: message" format, so they only match
  /// while the worker logs as AntispamEngine.
  /// </summary>
  const string Started = "AntispamEngine Verbose: Moebius started", Stopped = "AntispamEngine Verbose: Moebius stopped";
  readonly StringWriter _log = new StringWriter();
  readonly LiteContainerContentManager _contentManager = new LiteContainerContentManager();
  readonly EagerObjectsInitializer _eagerObjectsInitializer = new EagerObjectsInitializer();
  readonly RenviliaOutprocServiceContainer _commonOutprocContainer;

  public WorkerTests()
  {
    Console.SetError(_log);
    _commonOutprocContainer = AntispamScannerContainer.CreateCommonOutprocContainer(_contentManager, _eagerObjectsInitializer, false);
  }

  [Fact]
  public void PublishesOneWrapperAsScannerAndMimeParser()
  {
    var worker = Start();
    var services = _contentManager.PublishedServices;
    // Assert.Equal compares the sequences in order, so the scanner contract has to be published
    // before the MIME parser.
    Assert.Equal(new[] { typeof(IAntispamScanner), typeof(IMimeParser) }, services.Select(service => service.ContractType));
    Assert.IsType<AntispamScannerProblemsEmulatingWrapper>(services[0].Instance);
    Assert.Same(services[0].Instance, services[1].Instance);
    Assert.Same(services[0].Instance, worker.JalsanorSessionPoolResetter());
  }

  [Fact]
  public async Task ConstructionWaitsWhileFreezeIsEnabled()
  {
    // The freeze flag is saved before construction so the constructor is already blocked when it
    // starts; after 1.5 s it must still be running, and clearing the flag must let it finish
    // within 5 s.
    Save("IRenviliaDebuggingSettings", "IsFreezeOutprocRunEnable", true);
    var construction = Task.Run(Start);
    await Task.Delay(1500);
    Assert.False(construction.IsCompleted);
    Save("IRenviliaDebuggingSettings", "IsFreezeOutprocRunEnable", false);
    await construction.WaitAsync(TimeSpan.FromSeconds(5));
  }

  [Fact]
  public void MoebiusRunsOnlyWhileEnabledAndProtected()
  {
    Start();
    Save("IMoebiusSettings", "IsMoebiusEnabled", true);
    Thread.Sleep(300);
    // Takes a baseline count so that only lines logged after this point are checked.
    var before = MoebiusLines().Length;
    Assert.DoesNotContain(Started, MoebiusLines());
    Save("IAntispamGeneralSettings", "ProtectionEnabled", true);
    SpinWait.SpinUntil(() => MoebiusLines().Length > before, 5000);
    Save("IProxySettings2", "Enabled", true);
    // The proxy update should add a Stopped and a Started line, so the count must pass before+2
    // (Started, Stopped, Started reaches before+3).
    SpinWait.SpinUntil(() => MoebiusLines().Length > before + 2, 5000);
    Save("IMoebiusSettings", "IsMoebiusEnabled", false);
    // The assertion follows the last Save without waiting, so the test expects the final Stopped
    // line to be logged while Save runs.
    Assert.Equal(new[] { Started, Stopped, Started, Stopped }, MoebiusLines().Skip(before));
  }

  AntispamScannerContainer Start()
  {
    var worker = new AntispamScannerContainer(_contentManager, _eagerObjectsInitializer, _commonOutprocContainer);
    _eagerObjectsInitializer.Initialize();
    return worker;
  }

  void Save(string subset, string property, bool value)
  {
    ((ConfigurationManager)_commonOutprocContainer.ConfigurationManager()).Save(subset, property, value);
  }

  string[] MoebiusLines()
  {
    // Locking Console.Error, the synchronized writer that wraps _log, keeps a background write
    // from landing halfway through the read.
    lock (Console.Error)
    {
      return _log.ToString().Split(Environment.NewLine).Where(line => line.Contains("Moebius")).ToArray();
    }
  }
}
