// Stand-in for the ConfigurationManagerAttributes class that plugins carry for Jotunn's config sync:
// only the field the plugin sets.
public sealed class ConfigurationManagerAttributes
{
    /// <summary>Jotunn syncs such an entry from the server and lets only admins change it.</summary>
    public bool IsAdminOnly;
}
