/*
 * Declares the settings interfaces the worker reads: a debugging freeze flag, the antispam
 * protection switch and the Moebius switch; the remaining interfaces have no members.
 */
namespace Configuration.SecurityForExchange
{
  public interface IRenviliaDebuggingSettings
  {
    bool IsFreezeOutprocRunEnable { get; }
  }
}

namespace Configuration.SecurityForExchange.Antispam.BusinessRules
{
  public interface IAntispamGeneralSettings
  {
    bool ProtectionEnabled { get; }
  }

  public interface IAntispamBlacklistSettings2
  {
  }
}

namespace Configuration.SecurityForExchange.Antispam.Engine
{
  public interface IMoebiusSettings
  {
    bool IsMoebiusEnabled { get; }
  }

  public interface IAntispamDnsBlacklistSettings
  {
  }

  public interface IAntispamSpamUrlRealtimeBlocklistSettings
  {
  }
}
