namespace ZalmeVex.Core.Ports;

/// <summary>
/// The keys staff punch in besides their PIN (txt_code primary, doom.allDevices
/// receptionist_codes, age 12): a sticker code meaning the holder's
/// identity to the ПРО programme. Keys and PINs are one directory; both
/// mutations go out to Stratus and come back before the projection
/// changes (Decisions (b), zalmeVexServer.receptionist operations).
/// Port. Assignment sweeps the old owner off the code in the same
/// transaction—a directory with two answers for one code is no directory.
/// </summary>
public interface IUserKeyStore
{
    /// <summary>
    /// The assigned user of the code, the PIN-holding receptionist among
    /// several (zalmeVexServer.receptionist.getReceptionistByCode:
    /// receptionist IS TRUE order by priority desc), or null.
    /// </summary>
    Task<UserInfo?> FindUserAsync(string code, CancellationToken cancellationToken = default);

    /// <summary>
    /// Receptionist.assignCodeToUser (REPLACING codes ON CONFLICT, age
    /// 12): Stratus first, then the projection of both sides.
    /// </summary>
    Task AssignAsync(
        long userId, string code, long byUserId, DateTime at,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// How many keys the user holds (UserKeysController sizes its paging
    /// with it before listing).
    /// </summary>
    Task<int> CountForUserAsync(long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Receptionist.removeReceptionistCode for every code the user holds,
    /// one code at a time—the operation takes one code
    /// (ReceptionistData.removeKeys, age 3).
    /// </summary>
    Task RemoveForUserAsync(long userId, CancellationToken cancellationToken = default);
}
