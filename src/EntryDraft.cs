/*
 * A plain data holder for one ledger entry as typed, with every value kept as a string so dates
 * and amounts are not parsed here.
 */
using System.Collections.Generic;

namespace HouseholdLedger
{
    public sealed class EntryDraft
    {
        public bool HasEntryInput { get; set; }
        /// <summary>
        /// Stays null unless a caller assigns it, since no initializer creates the dictionary.
        /// </summary>
        public Dictionary<string, string> OtherInputs { get; set; }
        public string Date { get; set; }
        public string Content { get; set; }
        public string Merchant { get; set; }
        public string Category { get; set; }
        public string Payment { get; set; }
        public string Primary { get; set; }
        public string Secondary { get; set; }
        public string SecondaryAmount { get; set; }
        public string Note { get; set; }
        public string EditingId { get; set; }
    }
}
