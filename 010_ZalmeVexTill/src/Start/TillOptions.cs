using ZalmeVex.Web.Till;

namespace ZalmeVex.Till;

/// <summary>
/// How this till was started: <see cref="Client"/> is the pairing with a master till (null on the
/// master or a till of its own), <see cref="Training"/> opens the training copy of the database, and
/// <see cref="NotRealTill"/> marks a development copy, a pictures run or the demo stick.
/// </summary>
public sealed record TillOptions(ClientConfig? Client, bool Training, bool NotRealTill);
