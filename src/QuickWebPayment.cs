/*
 * Handles HTTP callbacks from an external payment gateway for an answer file that is waiting on
 * payment. Each request is classified by the parameter it carries: a posted sourceCode means a
 * server-to-server notification, a cancel query value means the user cancelled, and a
 * customRequestPaymentId query value means the browser came back after paying. The payment id is
 * looked up through spQuickWeb_GetPayment to find the user, answer file, log and portal flags, and
 * these feed one of three branches that record the outcome through stored procedures.
 * Notifications and passbacks delete the answer file once a payment is approved, while cancel and
 * passback redirect the browser back into the wizard. Any exception is written against the payment
 * id when one is known, and it is also logged.
 */
using Intelledox.Common;
using Intelledox.Common.Web;
using Intelledox.Controller;
using Intelledox.Model;
using Intelledox.QAWizard.Design;
using Microsoft.Extensions.Configuration;
using CommonServiceLocator;
using QuickWebConnector;
using QuickWebConnector.App_Code;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

namespace QuickWebPayment
{
  /// <summary>
  /// ASP.NET handler. IsReusable returns false, so each request gets a new instance and the
  /// method's locals are never shared across requests.
  /// </summary>
  public class QuickWebPayment : IHttpHandler
  {
    /// <summary>
    /// Sets up configuration and a service locator, classifies the request, and then runs one
    /// branch on a single open connection. Every failure goes to the catch block, which decides
    /// what the caller sees.
    /// </summary>
    public void ProcessRequest(HttpContext context)
    {
      var module = new ServiceModule();

      var config = new ConfigurationBuilder();
      config.SetBasePath(HttpContext.Current.Server.MapPath("~"));

      // When the named connection string exists, its provider-less form is exposed as
      // ConnectionStrings:DefaultConnection. When it is missing, the configuration is built
      // without that entry, but the SqlConnection below still reads the same name directly.
      var conOption = ConfigurationManager.ConnectionStrings["ConnectionString"];
      if (conOption != null)
      {
        var configValues = new Dictionary<string, string>();
        configValues.Add("ConnectionStrings:DefaultConnection", Functions.GetProviderlessConnectionString(conOption.ConnectionString));
        config.AddInMemoryCollection(configValues);
      }

      var configuration = config.Build();
      module.BindSingleton(typeof(IConfigurationRoot), configuration);

      var locator = new BasicIocLocator(module);
      // SetLocatorProvider sets a process-wide static provider, so each request replaces the
      // locator that the previous request installed.
      ServiceLocator.SetLocatorProvider(() => locator);

      // Stays Guid.Empty until a branch parses an id. The catch block checks this to decide
      // whether the error can be stored against a payment record.
      var requestPaymentId = Guid.Empty;
      // Stays Unknown until classification succeeds. Only Notification makes the catch block set
      // status 500.
      var request = QuickWebRequest.Unknown;

      // Gateway dates are read as local times in this zone and converted to UTC before storage.
      // The lookup is outside the try block, so if the zone cannot be found the exception is not
      // handled by this method.
      var timeZone = TimeZoneInfo.FindSystemTimeZoneById("AUS Eastern Standard Time");

      try
      {
        Guid userGuid, answerFileGuid, logGuid;
        bool isPortal;
        bool isPortalSave;

        // The OLE DB provider prefix is stripped because SqlConnection rejects a Provider keyword.
        using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;", "")))
        {
          conn.Open();

          // Order matters here. A form post with sourceCode wins over any query value, and cancel
          // is checked before customRequestPaymentId, so a URL carrying both counts as a cancel.
          // new Guid throws on a malformed id, and then the catch sees the request kind already
          // set but requestPaymentId still empty.
          if (!string.IsNullOrEmpty(context.Request.Form["sourceCode"]))
          {
            request = QuickWebRequest.Notification;
            requestPaymentId = new Guid(context.Request.Form["customRequestPaymentId"]);
          }
          else if (!string.IsNullOrEmpty(context.Request.QueryString["cancel"]))
          {
            request = QuickWebRequest.Cancel;
            requestPaymentId = new Guid(context.Request.QueryString["cancel"]);
          }
          else if (!string.IsNullOrEmpty(context.Request.QueryString["customRequestPaymentId"]))
          {
            request = QuickWebRequest.Passback;
            requestPaymentId = new Guid(context.Request.QueryString["customRequestPaymentId"]);
          }
          else
          {
            // At this point request is still Unknown and requestPaymentId is still empty, so the
            // catch block only logs the error and writes the generic message under the default
            // status.
            throw new Exception("Unknown request, please contact your system administrator");
          }

          using (var command = new SqlCommand())
          {
            command.Connection = conn;
            command.CommandText = "spQuickWeb_GetPayment";
            command.CommandType = System.Data.CommandType.StoredProcedure;
            // Only the first row is read, so any further rows for the same id are ignored.
            command.Parameters.AddWithValue("@RequestPaymentId", requestPaymentId.ToString());
            using (var reader = command.ExecuteReader())
            {
              if (!reader.HasRows)
              {
                throw new Exception("Invalid RequestPaymentId '" + requestPaymentId + "'");
              }
              reader.Read();
              // The id columns go through ToString, so a NULL value gives an empty string and new
              // Guid throws. Portal and PortalSave are cast directly and must hold non-null bit
              // values.
              userGuid = new Guid(reader["UserGuid"].ToString());
              answerFileGuid = new Guid(reader["AnswerFileGuid"].ToString());
              logGuid = new Guid(reader["LogGuid"].ToString());
              isPortal = (bool)reader["Portal"];
              isPortalSave = (bool)reader["PortalSave"];
            }
          }
          // The business unit comes from the paying user's record. It supplies the tenant key and
          // connector settings that every branch relies on.
          var businessUnit = BusinessUnitController.GetBusinessUnit(UserController.GetUser(userGuid).BusinessUnitGuid);
          var answerFile = AnswerFileController.GetAnswerFile(answerFileGuid, businessUnit.TenantKey);
          var settings = ConnectorSettingsElementTypeController.GetConnectorSettingsElementTypes(businessUnit.BusinessUnitGuid, QuickWebConnectorSettings._settingsType);

          //Notification section
          if (request == QuickWebRequest.Notification)
          {
            string whitelistIpAddress = string.Empty;
            if (!Guid.TryParse(context.Request.Form["customRequestPaymentId"], out requestPaymentId))
            {
              throw new Exception("Invalid QuickWeb Payment Id '" + context.Request.Form["customRequestPaymentId"] + "'");
            }
            var response = new CreatePaymentResponse();

            // Make sure just the expected parameters are being parsed
            IEnumerator formKeys = context.Request.Form.GetEnumerator();
            // Only the listed keys are copied into the response, and any other posted field is
            // ignored. decimal.Parse uses the server's current culture and throws on a malformed
            // amount, which ends the notification with status 500 before anything is stored.
            while (formKeys.MoveNext())
            {
              string formKey = (string)formKeys.Current;
              if (formKey == "paymentAmount" && !string.IsNullOrEmpty(context.Request.Form["paymentAmount"]))
              {
                response.PaymentAmount = decimal.Parse(context.Request.Form["paymentAmount"]);
              }
              if (formKey == "surchargeAmount" && !string.IsNullOrEmpty(context.Request.Form["surchargeAmount"]))
              {
                response.SurchargeAmount = decimal.Parse(context.Request.Form["surchargeAmount"]);
              }
              if (formKey == "receiptNumber" && !string.IsNullOrEmpty(context.Request.Form["receiptNumber"]))
              {
                response.ReceiptNumber = context.Request.Form["receiptNumber"];
              }
              if (formKey == "cardScheme" && !string.IsNullOrEmpty(context.Request.Form["cardScheme"]))
              {
                response.CardScheme = context.Request.Form["cardScheme"];
              }
              if (formKey == "settlementDate" && !string.IsNullOrEmpty(context.Request.Form["settlementDate"]))
              {
                response.SettlementDate = context.Request.Form["settlementDate"];
              }
              if (formKey == "createdDateTime" && !string.IsNullOrEmpty(context.Request.Form["createdDateTime"]))
              {
                response.CreatedDateTime = context.Request.Form["createdDateTime"];
              }
              if (formKey == "responseCode" && !string.IsNullOrEmpty(context.Request.Form["responseCode"]))
              {
                response.ResponseCode = context.Request.Form["responseCode"];
              }
              if (formKey == "responseDescription" && !string.IsNullOrEmpty(context.Request.Form["responseDescription"]))
              {
                response.ResponseDescription = context.Request.Form["responseDescription"];
              }
              if (formKey == "summaryCode" && !string.IsNullOrEmpty(context.Request.Form["summaryCode"]))
              {
                response.SummaryCode = context.Request.Form["summaryCode"];
              }
            }
            
            // Maps the gateway summary code to the text stored with the payment; for example, "1"
            // becomes Declined. Any other code, or a missing one, leaves SummaryDescription null,
            // and DeleteAnswerFile then keeps the answer file.
            if (response.SummaryCode == "0")
            {
              response.SummaryDescription = "Approved";
            }
            else if (response.SummaryCode == "1")
            {
              response.SummaryDescription = "Declined";
            }
            else if (response.SummaryCode == "2")
            {
              response.SummaryDescription = "Error";
            }
            else if (response.SummaryCode == "3")
            {
              response.SummaryDescription = "Rejected";
            }

            // If several settings carry the whitelist element id, the last one wins. If none does,
            // the whitelist stays an empty string, which splits into a single empty entry.
            foreach (ConnectorSettingsElementType element in settings)
            {
              if (element.ConnectorSettingsElementTypeId == QuickWebConnectorSettings._settingsElement_WhitelistIpAddress)
              {
                whitelistIpAddress = element.ElementValue;
              }
            }

            var whitelist = whitelistIpAddress.Split(',').ToList();
            var ipAddress = Utility.GetIP();

            if (whitelist.FirstOrDefault(stringToCheck => stringToCheck.Trim() == ipAddress) != null)
            {
              using (var command = new SqlCommand())
              {
                command.Connection = conn;
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "spQuickWeb_SetNotification";
                command.Parameters.AddWithValue("@RequestPaymentId", requestPaymentId);
                command.Parameters.AddWithValue("@PaymentAmount", response.PaymentAmount);
                command.Parameters.AddWithValue("@CardScheme", response.CardScheme);
                command.Parameters.AddWithValue("@ReceiptNumber", response.ReceiptNumber);
                command.Parameters.AddWithValue("@SurchargeAmount", response.SurchargeAmount);
                command.Parameters.AddWithValue("@ResponseCode", response.ResponseCode);
                command.Parameters.AddWithValue("@ResponseDescription", response.ResponseDescription);
                command.Parameters.AddWithValue("@SummaryCode", response.SummaryCode);
                command.Parameters.AddWithValue("@SummaryDescription", response.SummaryDescription);
                // SettlementDate must be eight digits in yyyyMMdd form and is taken as midnight in
                // the zone above. CreatedDateTime is parsed with the server culture. A parse
                // failure throws before ExecuteNonQuery, so nothing is stored for this
                // notification.
                command.Parameters.AddWithValue("@SettlementDate", response.SettlementDate == null ? (object)DBNull.Value : TimeZoneInfo.ConvertTimeToUtc(DateTime.ParseExact(response.SettlementDate, "yyyyMMdd", CultureInfo.InvariantCulture), timeZone));
                command.Parameters.AddWithValue("@CreatedDate", response.CreatedDateTime == null ? (object)DBNull.Value : TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(response.CreatedDateTime), timeZone));
                command.Parameters.AddWithValue("@NotificationDate", DateTime.UtcNow);
                string notification;
                // The raw posted body is read in full and stored next to the parsed fields as the
                // notification text.
                using (Stream receiveStream = context.Request.InputStream)
                {
                  using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                  {
                    notification = readStream.ReadToEnd();
                  }
                }
                command.Parameters.AddWithValue("@Notification", notification);
                command.ExecuteNonQuery();
              }

              // Our responsibility to delete the answer file from disk.
              DeleteAnswerFile(response.SummaryDescription, answerFile);
              // The success text and status 200 acknowledge the notification to the gateway. A
              // caller outside the whitelist reaches the throw below and gets status 500 from the
              // catch block.
              context.Response.Write("Success");
              context.Response.StatusCode = 200;
            }
            else
            {
              throw new Exception("The IP address '" + ipAddress + "' is not in white list '" + whitelistIpAddress + "'");
            }
          }
          //Return from portal section
          else
          {
            // Redirect targets start from the business unit's produce URL, trimmed and then given
            // exactly one trailing slash.
            var portalHost = GlobalOptionsController.GetProduceUrl(businessUnit.BusinessUnitGuid, false).TrimEnd('/') + "/";
            string modifier = string.Empty;
            // Portal takes precedence over PortalSave when both flags are set, so at most one
            // modifier is appended to the redirect URL.
            if (isPortal)
            {
              //the 'hack' jogs the portal so it remembers you're a portal user
              modifier = "&Portal=1";
            }
            else if (isPortalSave)
            {
              //the 'hack' jogs the portal so it remembers you're a portal user
              modifier = "&PortalSave=1";
            }
            // Cancel only records the time and sends the user back to the same answer file with
            // cancel=true. The answer file is not deleted on this path.
            if (request == QuickWebRequest.Cancel)
            {
              using (var command = new SqlCommand())
              {
                command.Connection = conn;
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "spQuickWeb_SetCancel";
                command.Parameters.AddWithValue("@CancelledDate", DateTime.UtcNow);
                command.Parameters.AddWithValue("@RequestPaymentId", requestPaymentId);
                command.ExecuteNonQuery();
              }
              //Return to the portal
              context.Response.Redirect(portalHost + "wizard/" + answerFile.ProjectGroupGuid + "/?AnswerFileId=" + answerFile.AnswerFileId + "&cancel=true" + modifier, false);
            }
            else if (request == QuickWebRequest.Passback)
            {
              // The original log holds the answer file XML. That XML is edited and saved under a
              // new log rather than back into this one.
              var log = ProjectLogController.GetProjectLog(logGuid, businessUnit.TenantKey);

              var paymentResponse = new CreatePaymentResponse();
              // Passback values come from the query string of the browser redirect.
              // Convert.ToDecimal uses the current culture and throws on a malformed amount, which
              // sends the browser the generic error text.
              if (!string.IsNullOrEmpty(context.Request.QueryString["paymentAmount"]))
              {
                paymentResponse.PaymentAmount = Convert.ToDecimal(context.Request.QueryString["paymentAmount"]);
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["surchargeAmount"]))
              {
                paymentResponse.SurchargeAmount = Convert.ToDecimal(context.Request.QueryString["surchargeAmount"]);
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["receiptNumber"]))
              {
                paymentResponse.ReceiptNumber = context.Request.QueryString["receiptNumber"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["responseCode"]))
              {
                paymentResponse.ResponseCode = context.Request.QueryString["responseCode"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["responseDescription"]))
              {
                paymentResponse.ResponseDescription = context.Request.QueryString["responseDescription"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["summaryCode"]))
              {
                paymentResponse.SummaryCode = context.Request.QueryString["summaryCode"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["createdDateTime"]))
              {
                paymentResponse.CreatedDateTime = context.Request.QueryString["createdDateTime"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["settlementDate"]))
              {
                paymentResponse.SettlementDate = context.Request.QueryString["settlementDate"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["cardHolderName"]))
              {
                paymentResponse.CardHolderName = context.Request.QueryString["cardHolderName"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["cardScheme"]))
              {
                paymentResponse.CardScheme = context.Request.QueryString["cardScheme"];
              }
              if (!string.IsNullOrEmpty(context.Request.QueryString["cardScheme"]))
              {
                paymentResponse.CardScheme = context.Request.QueryString["cardScheme"];
              }
              // The id is parsed again from the same query value that classified the request, so
              // it matches the id used for the lookup.
              if (!string.IsNullOrEmpty(context.Request.QueryString["customRequestPaymentId"]))
              {
                requestPaymentId = new Guid(context.Request.QueryString["customRequestPaymentId"]);
              }

              // Same mapping as the notification branch. An unmapped code leaves the description
              // null, and the answer file is then kept.
              if (paymentResponse.SummaryCode == "0")
              {
                paymentResponse.SummaryDescription = "Approved";
              }
              else if (paymentResponse.SummaryCode == "1")
              {
                paymentResponse.SummaryDescription = "Declined";
              }
              else if (paymentResponse.SummaryCode == "2")
              {
                paymentResponse.SummaryDescription = "Error";
              }
              else if (paymentResponse.SummaryCode == "3")
              {
                paymentResponse.SummaryDescription = "Rejected";
              }

              //Update the log so the answer file has the payment status
              var input = new XmlDocument();
              // LoadXml throws if the stored answer file is not well-formed XML, which stops the
              // passback before any new log is created.
              input.LoadXml(log.AnswerFile);

              // Both labels must be present. The id label receives the payment id and the status
              // label is set to PostPayment, so the new log carries both values. A missing label
              // throws before any new log is inserted.
              XmlNode requestPaymentIdNode = input.SelectSingleNode("AnswerFile/AnswerLabels/Label[@name='RequestPaymentId']");
              if (requestPaymentIdNode != null)
              {
                requestPaymentIdNode.InnerText = requestPaymentId.ToString();
              }
              else
              {
                throw new Exception("Unable to find 'RequestPaymentId' label question, see the Infiniti QuickWeb Connector documentation for more information");
              }

              XmlNode paymentStatusNode = input.SelectSingleNode("AnswerFile/AnswerLabels/Label[@name='QuickWebPaymentStatus']");
              if (paymentStatusNode != null)
              {
                paymentStatusNode.InnerText = "PostPayment";
              }
              else
              {
                throw new Exception("Unable to find 'PostPayment' label question, see the Infiniti QuickWeb Connector documentation for more information");
              }

              // A new log is inserted first so that UpdateAsync has a row to write the edited XML
              // into. The browser is later sent to this new LogGuid. The async calls are blocked
              // on because ProcessRequest is synchronous.
              var newLog = new ProjectLog();
              newLog.LogGuid = Guid.NewGuid();
              newLog.StartTimeUtc = DateTime.UtcNow;
              newLog.ProjectGroupGuid = log.ProjectGroupGuid;
              newLog.UserGuid = log.UserGuid;
              ProjectLogController.InsertAsync(newLog, false).GetAwaiter().GetResult();
              ProjectLogController.UpdateAsync(
                newLog.LogGuid,
                System.Xml.Linq.XDocument.Parse(input.OuterXml),
                Guid.Empty,
                newLog.ActionListStateId,
                businessUnit.TenantKey,
                0m,
                0m).GetAwaiter().GetResult();

              // Stores the parsed fields together with the whole raw query string as the passback
              // record. The answer file is deleted only after this write succeeds.
              using (var command = new SqlCommand())
              {
                command.Connection = conn;
                command.CommandText = "spQuickWeb_SetPassback";
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@RequestPaymentId", requestPaymentId);
                command.Parameters.AddWithValue("@PaymentAmount", paymentResponse.PaymentAmount);
                command.Parameters.AddWithValue("@CardScheme", paymentResponse.CardScheme);
                command.Parameters.AddWithValue("@ReceiptNumber", paymentResponse.ReceiptNumber);
                command.Parameters.AddWithValue("@SurchargeAmount", paymentResponse.SurchargeAmount);
                command.Parameters.AddWithValue("@ResponseCode", paymentResponse.ResponseCode);
                command.Parameters.AddWithValue("@ResponseDescription", paymentResponse.ResponseDescription);
                command.Parameters.AddWithValue("@SummaryCode", paymentResponse.SummaryCode);
                command.Parameters.AddWithValue("@SummaryDescription", paymentResponse.SummaryDescription);
                command.Parameters.AddWithValue("@SettlementDate", paymentResponse.SettlementDate == null ? (object)DBNull.Value : TimeZoneInfo.ConvertTimeToUtc(DateTime.ParseExact(paymentResponse.SettlementDate, "yyyyMMdd", CultureInfo.InvariantCulture), timeZone));
                command.Parameters.AddWithValue("@CreatedDate", paymentResponse.CreatedDateTime == null ? (object)DBNull.Value : TimeZoneInfo.ConvertTimeToUtc(DateTime.Parse(paymentResponse.CreatedDateTime), timeZone));
                command.Parameters.AddWithValue("@PassbackDate", DateTime.UtcNow);
                command.Parameters.AddWithValue("@Passback", context.Request.QueryString.ToString());
                command.ExecuteNonQuery();

                // Our responsibility to delete the answer file from disk.
                DeleteAnswerFile(paymentResponse.SummaryDescription, answerFile);
              }

              // Passing false to Redirect skips Response.End, so no thread abort is raised. The
              // method returns normally and the using blocks close the reader, command and
              // connection.
              context.Response.Redirect(portalHost + "wizard/" + log.ProjectGroupGuid + "/?LogGuid=" + newLog.LogGuid + "&customRequestPaymentId=" + context.Request.QueryString["customRequestPaymentId"] + modifier, false);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // A fresh connection is needed because the try block's connection has already been
        // disposed. When requestPaymentId is empty, no command runs and the connection is never
        // opened.
        using (var conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString.Replace("Provider=SQLOLEDB.1;", "")))
        {
          if (requestPaymentId != Guid.Empty)
          {
            //Return an error
            SqlCommand command = new SqlCommand();
            command.Connection = conn;
            command.CommandText = "spQuickWeb_SetProcessingError";
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.Parameters.AddWithValue("@RequestPaymentId", requestPaymentId.ToString());
            command.Parameters.AddWithValue("@Error", ex.Message);
            conn.Open();
            command.ExecuteNonQuery();
          }
        }


        // The payment id is logged even when none was parsed, and in that case it prints as
        // Guid.Empty.
        EventLogController.Log("QuickWeb Payment Handler Error: " + ex.Message + " - RequestPaymentId: " + requestPaymentId, EventLevel.Error);
        context.Response.ContentType = "text/plain";
        // The caller only sees a generic message. The details go to the event log and, when an id
        // is known, to the payment record.
        context.Response.Write("An error has occured please contact your system administrator.");

        // Return error so response status code indicates an error.
        if (request == QuickWebRequest.Notification)
        {
          // Only notifications get status 500, so the gateway can see the failure. Cancel and
          // passback requests come from a browser and keep the default status with the text above.
          context.Response.StatusCode = 500;
        }
      }
    }

    /// <summary>
    /// Removes the stored answer file only when the summary text is exactly Approved. Declined,
    /// Error, Rejected or an unmapped code leaves it in place, and a null answer file is skipped.
    /// </summary>
    private static void DeleteAnswerFile(string summaryDescription, AnswerFile answerFile)
    {
      if (answerFile != null && summaryDescription == "Approved")
      {
        AnswerFileController.Delete(answerFile.AnswerFileGuid);
      }
    }

    /// <summary>
    /// Returning false tells ASP.NET not to reuse this handler instance for later requests.
    /// </summary>
    public bool IsReusable
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// The kinds of request ProcessRequest can classify from the incoming parameters. Unknown is
    /// the value before classification and the value that remains when no known parameter is found.
    /// </summary>
    public enum QuickWebRequest
    {
      Unknown,
      Passback,
      Cancel,
      Notification
    }
  }
}
