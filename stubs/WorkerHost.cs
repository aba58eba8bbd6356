// Stand-in for the service that starts the worker; saves each Subset.Property=true|false argument.
using System;
using System.Threading;
using Enterprise.Common.LiteContainer;
using Enterprise.Common.LiteContainer.EagerInitialization;
using Enterprise.Configuration;
using Renvilia.Containers.X64.Antispam;

public static class WorkerHost
{
  public static void Main(string[] args)
  {
    var contentManager = new LiteContainerContentManager();
    var eagerObjectsInitializer = new EagerObjectsInitializer();
    var commonOutprocContainer = AntispamScannerContainer.CreateCommonOutprocContainer(contentManager, eagerObjectsInitializer, false);
    new AntispamScannerContainer(contentManager, eagerObjectsInitializer, commonOutprocContainer);
    eagerObjectsInitializer.Initialize();
    foreach (var service in contentManager.PublishedServices)
    {
      Console.WriteLine("{0}: {1}", service.ContractType.Name, service.Instance.GetType().Name);
    }

    var configurationManager = (ConfigurationManager)commonOutprocContainer.ConfigurationManager();
    foreach (var argument in args)
    {
      var setting = argument.Split('=');
      var property = setting[0].Split('.');
      configurationManager.Save(property[0], property[1], bool.Parse(setting[1]));
      // Lets the switcher's job run before the next setting.
      Thread.Sleep(100);
    }
  }
}
