namespace Birdheim;

// Read by the configuration manager from a setting's description tags.
internal sealed class ConfigurationManagerAttributes
{
    public bool? Browsable;
    public string Category;
    public string DispName;
    public string Description;
    public int? Order;
    public bool? ReadOnly;
    public bool? IsAdvanced;
}
