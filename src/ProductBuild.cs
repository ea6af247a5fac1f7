/*
 * Fixed product identity constants, plus a SignedBuild property whose getter always returns true.
 */
namespace HouseholdLedger
{
    public static class ProductBuild
    {
        public const string ProductId = "household-ledger";
        public const string Version = "1.3.0";
        public const string Edition = "serial-free";
        public static bool SignedBuild
        {
            get
            {
                return true;
            }
        }
    }
}
