namespace lorveTra
{
    // ---------------------------------------------------------------------------------------------
    //  Licensing constants.
    // ---------------------------------------------------------------------------------------------
    public static class LicenseConfig
    {
        // Where "Buy a license key" points. The Dodo Payments checkout link for lorveTra.
        public const string PurchaseUrl = "https://lorveTra.com/";

        // Where every support/contact mention in the license UI points.
        public const string SupportEmail = "[contact email]";

        // Leave blank to accept a key for any product. When set, a key for any other product is
        // refused - it is checked against the product_id that /licenses/activate reports.
        public const string ExpectedProductId = "pdt_0NWxfeYRKy9gh3BMvlbs9";

        // Dodo's own cap per license key; only used to turn its "limit reached" response into a
        // sentence a person can act on.
        public const int MaxDevices = 3;

        // true = key test mode (test.dodopayments.com, for trying the flow end to end).
        // false = live mode.
        public static bool UseTestMode => false;
    }
}
