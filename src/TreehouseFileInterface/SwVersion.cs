namespace TreehouseFileInterface
{
    /// <summary>
    /// Version and licensing values the Document Manager needs.
    /// </summary>
    public static class SwVersion
    {
        /// <summary>
        /// Registry value, under the program's own key, that holds the Document Manager licence
        /// key issued to the licensee.
        /// </summary>
        private const string DocumentManagerLicenseKeyValue = "DocumentManagerLicenseKey";

        /// <summary>
        /// Returns the licensee's Document Manager key from the registry, or "" when none is set.
        /// </summary>
        public static string SwDocumentManagerLicenseKey()
        {
            string licenseKey;
            TreehouseUI.RegistryUtils.GetRegistryValue(DocumentManagerLicenseKeyValue, out licenseKey);
            return licenseKey;
        }
    }
}
