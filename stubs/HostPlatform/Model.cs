// Stand-in for the host platform's models that the handler reads.
using System;

namespace Intelledox.Model
{
  public class User
  {
    public Guid BusinessUnitGuid { get; set; }
  }

  public class BusinessUnit
  {
    public Guid BusinessUnitGuid { get; set; }
    public Guid TenantKey { get; set; }
  }

  public class AnswerFile
  {
    public Guid AnswerFileGuid { get; set; }
    public int AnswerFileId { get; set; }
    public Guid ProjectGroupGuid { get; set; }
  }

  public class ConnectorSettingsElementType
  {
    public Guid ConnectorSettingsElementTypeId { get; set; }
    public string ElementValue { get; set; }
  }

  public class ProjectLog
  {
    public Guid LogGuid { get; set; }
    public DateTime StartTimeUtc { get; set; }
    public Guid ProjectGroupGuid { get; set; }
    public Guid UserGuid { get; set; }
    public Guid ActionListStateId { get; set; }
    public string AnswerFile { get; set; }
  }

  public enum EventLevel
  {
    Error
  }
}
