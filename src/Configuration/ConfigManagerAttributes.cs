namespace VelriRen.Configuration
{
    /// <summary>
    /// Tag object handed to ConfigDescription; a configuration manager reads Browsable to hide an entry.
    /// </summary>
    internal sealed class ConfigManagerAttributes
    {
        public bool? Browsable;
    }
}
