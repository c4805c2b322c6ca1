using PTM2.Models;

namespace PTM2.Backends.PtmApi;

/// <summary>
/// PTM API options: the environment, the servers per region in the order they are tried, and the
/// client id sent with every request.
/// </summary>
public class PtmApiConfig
{
    public PtmApiEnv Env { get; set; }
    public List<PtmApiServer> Servers { get; set; } = new();
    public string ClientId { get; set; } = "";
}

public class PtmApiServer
{
    public ApiRegion Region { get; set; }
    public string Url { get; set; } = "";
}
