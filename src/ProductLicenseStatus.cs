/*
 * Holds the outcome of a licence or trial check, as built by the licence service.
 */
namespace SqlDebugger.Poc.Extension
{
    internal sealed class ProductLicenseStatus
    {
        public bool ok { get; set; }
        /// <summary>
        /// Every status that the licence service builds sets ok to true, so canUse alone decides
        /// access.
        /// </summary>
        public bool canUse { get; set; }
        public string state { get; set; } = string.Empty;
        public string message { get; set; } = string.Empty;
        public string trialEndsUtc { get; set; }
        public int hoursRemaining { get; set; }
        public string customerName { get; set; }
        public string licenseId { get; set; }
        public int licensedComputers { get; set; }
        public int majorVersion { get; set; }
    }
}
