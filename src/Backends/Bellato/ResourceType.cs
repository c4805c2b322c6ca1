namespace PTM2.Backends.Bellato;

/// <summary>
/// Values after Unknown are mapped from the XML element and attribute types in BellatoApi.
/// </summary>
public enum ResourceType
{
    Unknown,
    ImageFile,
    VideoFile,
    ImageLink,
    InternetUrl,
    InfoLink,
    EvidenceBasedLink
}
