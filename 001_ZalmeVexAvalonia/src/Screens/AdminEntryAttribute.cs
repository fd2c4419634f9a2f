/*
 * Marks a method as an admin entry, tagged with a string key.
 */
namespace ZalmeVex.Avalonia.Screens;

[AttributeUsage(AttributeTargets.Method)]
public sealed class AdminEntryAttribute(string key) : Attribute
{
    public string Key { get; } = key;
}
