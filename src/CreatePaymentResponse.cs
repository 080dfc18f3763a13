/*
 * Plain container of settable result fields, with no logic or checks; only the two amounts are
 * typed, as decimals, and all else is a string.
 */
namespace QuickWebConnector.App_Code
{
  public class CreatePaymentResponse
  {
    public decimal PaymentAmount { get; set; }
    public decimal SurchargeAmount { get; set; }
    public string ReceiptNumber { get; set; }
    public string CardScheme { get; set; }
    public string CardHolderName { get; set; }
    /// <summary>
    /// Both dates are kept as whatever strings the caller sets, since nothing here parses or checks
    /// their format.
    /// </summary>
    public string SettlementDate { get; set; }
    public string CreatedDateTime { get; set; }
    public string ResponseCode { get; set; }
    public string ResponseDescription { get; set; }
    public string SummaryCode { get; set; }
    public string SummaryDescription { get; set; }
  }
}
