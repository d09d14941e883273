/*
 * Event arguments carrying one value of type T, fixed at construction.
 */
namespace Norlalor.LabelPrinterDesktop.Core.UI;

public class ValueChangedEventArgs<T> : EventArgs
{
    public ValueChangedEventArgs(T value)
    {
        Value = value;
    }

    public T Value { get; }
}
