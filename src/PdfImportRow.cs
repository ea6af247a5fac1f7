/*
 * Defines a mutable record for one imported transaction row, holding its page number and text
 * fields that default to empty strings, included by default.
 */
namespace HouseholdLedger
{
    public sealed class PdfImportRow
    {
        public int Page;
        public bool Include = true;
        public string Date = "";
        public string Content = "";
        public string Merchant = "";
        public string Category = "";
        public string Payment = "";
        public string Amount = "";
        public string Raw = "";
        public string Key = "";
        public string Warning = "";
    }
}
