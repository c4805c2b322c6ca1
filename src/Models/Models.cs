/*
 * Shared enums for choosing an API region, checking email availability and reporting login
 * outcomes.
 */
namespace PTM2.Models;

/// <summary>Defines a PTM API endpoint.</summary>
public enum ApiRegion
{
    Row,
    Usa,
    Count
}

public enum EmailAvailability
{
    Available,
    Reserved,
    Error
}

public enum LoginResult
{
    Success,
    UnverifiedEmail,
    InvalidCredentials,
    ConnectionError
}
