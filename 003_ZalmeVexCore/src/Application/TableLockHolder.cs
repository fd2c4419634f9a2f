namespace ZalmeVex.Core.Application;

/// <summary>Who holds a table lock: the device and the user, and since when.</summary>
public sealed record TableLockHolder(string Device, string DeviceName, long UserId, string UserName, DateTime Since);
