namespace ZalmeVex.Web.Till;

/// <summary>The master could not be reached.</summary>
public sealed class MasterUnreachableException(string message, Exception? inner = null)
    : InvalidOperationException(message, inner);
