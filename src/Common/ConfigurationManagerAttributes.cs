namespace Spyglass
{
    // Read by the Configuration Manager, which finds it by its class name: settings marked
    // advanced show only when the player asks for the advanced ones.
    internal sealed class ConfigurationManagerAttributes
    {
        public bool? IsAdvanced;
    }
}
