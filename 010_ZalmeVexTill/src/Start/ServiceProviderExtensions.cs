namespace ZalmeVex.Till;

/// <summary>Looks a service up by type, for pages that take what the till has registered.</summary>
public static class ServiceProviderExtensions
{
    /// <summary>The registered <typeparamref name="T"/>, or null when the till registers none.</summary>
    public static T? Find<T>(this IServiceProvider services) where T : class
        => services.GetService(typeof(T)) as T;
}
