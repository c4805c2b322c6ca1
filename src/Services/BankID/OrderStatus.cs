namespace PTM2.Services.BankID
{
    /// <summary>
    /// State of a BankID order; on the wire "pending", "complete" or "failed".
    /// </summary>
    [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter),
        typeof(Newtonsoft.Json.Serialization.CamelCaseNamingStrategy))]
    public enum OrderStatus
    {
        Pending,
        Complete,
        Failed
    }
}
