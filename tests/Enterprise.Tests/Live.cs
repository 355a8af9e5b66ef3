using Xunit;

// The tests share the process's tenant cache (AppDomain data), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Enterprise.Tests
{
  // The loopback hosts of scripts/hosts.sh: the tenant database of the seeded tenant "demo".
  internal static class Live
  {
    public const string TenantConnection = "Server=127.0.0.1;Port=3307;Database=tenant_demo;Uid=app;Pwd=app;SslMode=None";
    public const string DemoTenantGuid = "6D656D6F-0000-4000-8000-000000000001";
  }
}
