/*
 * A plain data holder pairing a page number with that page's text.
 */
namespace HouseholdLedger {
public sealed class PdfTextPage { public int Page; public string Text; }
}
