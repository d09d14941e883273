/*
 * Holds a single value and calls the supplied callback after every Set, even when the new value
 * equals the old one.
 */
namespace Norlalor.LabelPrinterDesktop.Core.Settings;

public class SettingsField<T>
{
    private readonly Action _onChange;
    /// <summary>
    /// Until the first Set, Get returns the default of T.
    /// </summary>
    private T _value = default!;

    public SettingsField(Action onChange)
    {
        _onChange = onChange;
    }

    public void Set(T value)
    {
        _value = value;
        _onChange();
    }

    public T Get()
    {
        return _value;
    }
}
