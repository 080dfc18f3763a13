/*
 * Two fixed Guid keys, created once when the type loads and shared read-only by every caller.
 */
using System;

namespace QuickWebConnector
{
  public static class QuickWebConnectorSettings
  {
    public static readonly Guid _settingsType = new Guid("54545109-205f-440f-beae-6938841063dd");
    public static readonly Guid _settingsElement_WhitelistIpAddress = new Guid("60eb14d6-e32a-4ad4-ad41-01d179899606");
  }
}
