using ZalmeVex.Core.Domain;
using ZalmeVex.Core.Domain.Documents;
using ZalmeVex.Core.Ports;

namespace ZalmeVex.Core.Application;

/// <summary>Вид на уред.</summary>
public enum DeviceKind
{
    /// <summary>
    /// Phone is 0, so a default DeviceKind is Phone.
    /// </summary>
    Phone, Screen, Till, Scanner
}

/// <summary>Чиј е телефонот.</summary>
public enum PhoneMode
{
    /// <summary>Своја маса. Поставените се комат со неа.</summary>
    Own,
    /// <summary>Заедничка. Мораат да се фатат.</summary>
    Shared
}

/// <summary>Какво е сканирањето.</summary>
public enum PhoneScanState
{
    /// <summary>Се додаде.</summary>
    Added,
    /// <summary>Се врати истото. Со вибрација.</summary>
    Repeated,
    /// <summary>Не го знаеме. На каса, за да не паднат дупликати.</summary>
    Unknown,
    /// <summary>Другиот конобар е на смена. Не се додава.</summary>
    Busy
}

/// <summary>
/// Честарот кажува дали се гледа сè. На каса,
/// без него, секој скен е нов ред.
/// </summary>
public enum DeviceVerdict
{
    /// <summary>
    /// Unsettled is 0, so a default DeviceVerdict reads as Unsettled.
    /// </summary>
    Unsettled = 0,
    Printed = 1,
    PartReceiptClosed = 2
}
