// Stand-in for the host platform, which loads the handler: its service locator, connection string and client address helpers.
using CommonServiceLocator;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace Intelledox.Common
{
  public static class Functions
  {
    public static string GetProviderlessConnectionString(string connectionString)
    {
      return Regex.Replace(connectionString, "Provider=[^;]*;?", "", RegexOptions.IgnoreCase);
    }
  }
}

namespace Intelledox.Common.Web
{
  public static class Utility
  {
    public static string GetIP()
    {
      return HttpContext.Current.Request.UserHostAddress;
    }
  }
}

namespace Intelledox.QAWizard.Design
{
  public class ServiceModule
  {
    internal readonly Dictionary<Type, object> Singletons = new Dictionary<Type, object>();

    public void BindSingleton(Type type, object instance)
    {
      Singletons[type] = instance;
    }
  }

  public class BasicIocLocator : ServiceLocatorImplBase
  {
    private readonly ServiceModule _module;

    public BasicIocLocator(ServiceModule module)
    {
      _module = module;
    }

    protected override object DoGetInstance(Type serviceType, string key)
    {
      return _module.Singletons[serviceType];
    }

    protected override IEnumerable<object> DoGetAllInstances(Type serviceType)
    {
      return _module.Singletons.Where(binding => binding.Key == serviceType).Select(binding => binding.Value);
    }
  }
}
