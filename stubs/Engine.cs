// Stand-in for the native antispam engine and its interop: allocators, loader, engine and Moebius.
using System;
using Common.Ksn;
using Enterprise.Eka.Interfaces.ZufLight;
using Exchange.Scanning.Antispam.Interfaces;

namespace Enterprise.Eka.Interfaces.ZufLight
{
  public interface IEkaAllocatorFactory
  {
  }
}

namespace Enterprise.Eka.Interop.Managed
{
  public sealed class HeapEkaAllocatorFactory : IEkaAllocatorFactory
  {
  }
}

namespace Exchange.Scanning.Antispam.Interfaces
{
  public interface IJalsanorEngine
  {
  }
}

namespace Exchange.Scanning.Antispam.Interop
{
  public sealed class AntispamInfrastructure
  {
    public AntispamInfrastructure(Func<AntispamKsnStatisticsPermissionChecker> antispamKsnStatisticsPermissionChecker)
    {
    }
  }

  public sealed class JalsanorLoader
  {
  }

  public sealed class JalsanorEngine : IJalsanorEngine
  {
    public JalsanorEngine(AntispamInfrastructure antispamInfrastructure, IEkaAllocatorFactory ekaAllocatorFactory,
      JalsanorLoader jalsanorLoader, string workingDirectory, string servicePath)
    {
    }
  }

  public sealed class MoebiusInitData
  {
    public MoebiusInitData(string databasePath, string servicePath, string pluginsPath)
    {
    }
  }

  public sealed class Moebius
  {
    public Moebius(AntispamInfrastructure antispamInfrastructure, JalsanorLoader jalsanorLoader)
    {
    }

    public void Start(MoebiusInitData initData)
    {
    }

    public void Stop()
    {
    }
  }
}
