-- The handler's payment table and the stored procedures it calls.
CREATE TABLE QuickWebPayment (
  RequestPaymentId uniqueidentifier NOT NULL PRIMARY KEY,
  UserGuid uniqueidentifier NOT NULL,
  AnswerFileGuid uniqueidentifier NOT NULL,
  LogGuid uniqueidentifier NOT NULL,
  Portal bit NOT NULL DEFAULT 0,
  PortalSave bit NOT NULL DEFAULT 0,
  PaymentAmount decimal(18, 2) NULL,
  SurchargeAmount decimal(18, 2) NULL,
  CardScheme nvarchar(50) NULL,
  ReceiptNumber nvarchar(50) NULL,
  ResponseCode nvarchar(10) NULL,
  ResponseDescription nvarchar(400) NULL,
  SummaryCode nvarchar(10) NULL,
  SummaryDescription nvarchar(50) NULL,
  SettlementDate datetime NULL,
  CreatedDate datetime NULL,
  NotificationDate datetime NULL,
  Notification nvarchar(4000) NULL,
  PassbackDate datetime NULL,
  Passback nvarchar(4000) NULL,
  CancelledDate datetime NULL,
  ProcessingError nvarchar(4000) NULL
)
GO
CREATE PROCEDURE spQuickWeb_GetPayment
  @RequestPaymentId nvarchar(36)
AS
  SELECT UserGuid, AnswerFileGuid, LogGuid, Portal, PortalSave FROM QuickWebPayment WHERE RequestPaymentId = @RequestPaymentId
GO
CREATE PROCEDURE spQuickWeb_SetNotification
  @RequestPaymentId uniqueidentifier,
  @PaymentAmount decimal(18, 2),
  @CardScheme nvarchar(50) = NULL,
  @ReceiptNumber nvarchar(50) = NULL,
  @SurchargeAmount decimal(18, 2),
  @ResponseCode nvarchar(10) = NULL,
  @ResponseDescription nvarchar(400) = NULL,
  @SummaryCode nvarchar(10) = NULL,
  @SummaryDescription nvarchar(50) = NULL,
  @SettlementDate datetime,
  @CreatedDate datetime,
  @NotificationDate datetime,
  @Notification nvarchar(4000) = NULL
AS
  UPDATE QuickWebPayment SET PaymentAmount = @PaymentAmount, CardScheme = @CardScheme, ReceiptNumber = @ReceiptNumber,
    SurchargeAmount = @SurchargeAmount, ResponseCode = @ResponseCode, ResponseDescription = @ResponseDescription,
    SummaryCode = @SummaryCode, SummaryDescription = @SummaryDescription, SettlementDate = @SettlementDate,
    CreatedDate = @CreatedDate, NotificationDate = @NotificationDate, Notification = @Notification
  WHERE RequestPaymentId = @RequestPaymentId
GO
CREATE PROCEDURE spQuickWeb_SetCancel
  @CancelledDate datetime,
  @RequestPaymentId uniqueidentifier
AS
  UPDATE QuickWebPayment SET CancelledDate = @CancelledDate WHERE RequestPaymentId = @RequestPaymentId
GO
CREATE PROCEDURE spQuickWeb_SetPassback
  @RequestPaymentId uniqueidentifier,
  @PaymentAmount decimal(18, 2),
  @CardScheme nvarchar(50) = NULL,
  @ReceiptNumber nvarchar(50) = NULL,
  @SurchargeAmount decimal(18, 2),
  @ResponseCode nvarchar(10) = NULL,
  @ResponseDescription nvarchar(400) = NULL,
  @SummaryCode nvarchar(10) = NULL,
  @SummaryDescription nvarchar(50) = NULL,
  @SettlementDate datetime,
  @CreatedDate datetime,
  @PassbackDate datetime,
  @Passback nvarchar(4000) = NULL
AS
  UPDATE QuickWebPayment SET PaymentAmount = @PaymentAmount, CardScheme = @CardScheme, ReceiptNumber = @ReceiptNumber,
    SurchargeAmount = @SurchargeAmount, ResponseCode = @ResponseCode, ResponseDescription = @ResponseDescription,
    SummaryCode = @SummaryCode, SummaryDescription = @SummaryDescription, SettlementDate = @SettlementDate,
    CreatedDate = @CreatedDate, PassbackDate = @PassbackDate, Passback = @Passback
  WHERE RequestPaymentId = @RequestPaymentId
GO
CREATE PROCEDURE spQuickWeb_SetProcessingError
  @RequestPaymentId nvarchar(36),
  @Error nvarchar(4000) = NULL
AS
  UPDATE QuickWebPayment SET ProcessingError = @Error WHERE RequestPaymentId = @RequestPaymentId
GO
