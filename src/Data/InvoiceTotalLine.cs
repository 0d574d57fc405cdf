/*
 * Holds one title and value row of an invoice summary, optionally bold.
 */
namespace SubTotal
{
	public class InvoiceTotalLine
	{
		public string Title { get; set; }
		public string Value { get; set; }
		public bool IsBold { get; set; }
	}
}
