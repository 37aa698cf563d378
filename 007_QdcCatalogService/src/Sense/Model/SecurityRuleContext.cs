namespace QdcCatalogService.Sense.Model
{
    /// <summary>
    /// Where a security rule applies: everywhere, only in the user hub, or only in the management
    /// console.
    /// </summary>
    public enum SecurityRuleContext
    {
        Both = 0,
        HubOnly = 1,
        ConsoleOnly = 2
    }
}
