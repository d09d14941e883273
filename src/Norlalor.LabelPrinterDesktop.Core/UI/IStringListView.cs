/*
 * Describes a list of strings with a settable selection and a selection-changed event.
 */
using System;
using System.Collections.Generic;

namespace Norlalor.LabelPrinterDesktop.Core.UI;

public interface IStringListView
{
    IList<string> Items { get; }

    string SelectedItem { get; set; }

    event EventHandler<ValueChangedEventArgs<string>> SelectedItemChanged;
}
