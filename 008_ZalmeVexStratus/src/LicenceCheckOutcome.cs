namespace ZalmeVex.Stratus;

/// <summary>
/// What the licence question came back with. Valid and NotLicensed are the
/// two answers Stratus gives; NoAnswer means nothing came back and must not
/// be read as a withdrawn licence.
/// </summary>
public enum LicenceCheckOutcome
{
    /// <summary>Stratus answered and the shop has a licence.</summary>
    Valid,
    
    /// <summary>Stratus answered and the shop has no licence.</summary>
    NotLicensed,
    
    /// <summary>No answer came back.</summary>
    NoAnswer,
}
