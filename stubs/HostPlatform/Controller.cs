// Stand-in for the host platform's controllers: plain SQL on its tables (stubs/platform.sql) in the handler's database.
using CommonServiceLocator;
using Intelledox.Model;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Intelledox.Controller
{
  internal static class Database
  {
    public static List<T> Query<T>(Func<SqlDataReader, T> read, string sql, params object[] values)
    {
      var rows = new List<T>();
      using (var conn = new SqlConnection(ServiceLocator.Current.GetInstance<IConfigurationRoot>().GetConnectionString("DefaultConnection")))
      using (var command = new SqlCommand(sql, conn))
      {
        for (var i = 0; i < values.Length; i++)
        {
          command.Parameters.AddWithValue("@p" + i, values[i]);
        }
        conn.Open();
        using (var reader = command.ExecuteReader())
        {
          while (reader.Read())
          {
            rows.Add(read(reader));
          }
        }
      }
      return rows;
    }
  }

  public static class UserController
  {
    public static User GetUser(Guid userGuid)
    {
      return Database.Query(reader => new User { BusinessUnitGuid = (Guid)reader["BusinessUnitGuid"] },
        "SELECT BusinessUnitGuid FROM Users WHERE UserGuid = @p0", userGuid).FirstOrDefault();
    }
  }

  public static class BusinessUnitController
  {
    public static BusinessUnit GetBusinessUnit(Guid businessUnitGuid)
    {
      return Database.Query(reader => new BusinessUnit { BusinessUnitGuid = businessUnitGuid, TenantKey = (Guid)reader["TenantKey"] },
        "SELECT TenantKey FROM BusinessUnit WHERE BusinessUnitGuid = @p0", businessUnitGuid).FirstOrDefault();
    }
  }

  public static class GlobalOptionsController
  {
    public static string GetProduceUrl(Guid businessUnitGuid, bool secure)
    {
      return Database.Query(reader => (string)reader["ProduceUrl"],
        "SELECT ProduceUrl FROM BusinessUnit WHERE BusinessUnitGuid = @p0", businessUnitGuid).FirstOrDefault();
    }
  }

  public static class ConnectorSettingsElementTypeController
  {
    public static List<ConnectorSettingsElementType> GetConnectorSettingsElementTypes(Guid businessUnitGuid, Guid connectorSettingsTypeId)
    {
      return Database.Query(reader => new ConnectorSettingsElementType { ConnectorSettingsElementTypeId = (Guid)reader["ConnectorSettingsElementTypeId"], ElementValue = reader["ElementValue"] as string },
        "SELECT ConnectorSettingsElementTypeId, ElementValue FROM ConnectorSettingsElementType WHERE BusinessUnitGuid = @p0 AND ConnectorSettingsTypeId = @p1",
        businessUnitGuid, connectorSettingsTypeId);
    }
  }

  public static class AnswerFileController
  {
    public static AnswerFile GetAnswerFile(Guid answerFileGuid, Guid tenantKey)
    {
      return Database.Query(reader => new AnswerFile { AnswerFileGuid = answerFileGuid, AnswerFileId = Convert.ToInt32(reader["AnswerFileId"]), ProjectGroupGuid = (Guid)reader["ProjectGroupGuid"] },
        "SELECT AnswerFileId, ProjectGroupGuid FROM AnswerFile WHERE AnswerFileGuid = @p0", answerFileGuid).FirstOrDefault();
    }

    public static void Delete(Guid answerFileGuid)
    {
      Database.Query(reader => 0, "DELETE FROM AnswerFile WHERE AnswerFileGuid = @p0", answerFileGuid);
    }
  }

  public static class ProjectLogController
  {
    public static ProjectLog GetProjectLog(Guid logGuid, Guid tenantKey)
    {
      return Database.Query(reader => new ProjectLog { LogGuid = logGuid, ProjectGroupGuid = (Guid)reader["ProjectGroupGuid"], UserGuid = (Guid)reader["UserGuid"], AnswerFile = reader["AnswerFile"] as string },
        "SELECT ProjectGroupGuid, UserGuid, AnswerFile FROM ProjectLog WHERE LogGuid = @p0", logGuid).FirstOrDefault();
    }

    public static Task InsertAsync(ProjectLog log, bool newRun)
    {
      Database.Query(reader => 0, "INSERT INTO ProjectLog (LogGuid, ProjectGroupGuid, UserGuid, StartTimeUtc) VALUES (@p0, @p1, @p2, @p3)",
        log.LogGuid, log.ProjectGroupGuid, log.UserGuid, log.StartTimeUtc);
      return Task.FromResult(0);
    }

    public static Task UpdateAsync(Guid logGuid, XDocument answerFile, Guid lastGroupGuid, Guid actionListStateId, Guid tenantKey, decimal progress, decimal timeTaken)
    {
      Database.Query(reader => 0, "UPDATE ProjectLog SET AnswerFile = @p1 WHERE LogGuid = @p0", logGuid, answerFile.ToString());
      return Task.FromResult(0);
    }
  }

  public static class EventLogController
  {
    public static void Log(string message, EventLevel level)
    {
      Console.Error.WriteLine(level + ": " + message);
    }
  }
}
