/*
 * Lists the two environments a PTM API backend can target.
 */
namespace PTM2.Backends.PtmApi;

public enum PtmApiEnv
{
    Production,
    Development
}
