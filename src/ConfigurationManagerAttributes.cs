namespace CartographyAdmin
{
    // Display hints for a configuration manager, handed to a setting as a tag of its description.
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public int? Order;
        public string Description;
    }
}
