/*
 * A combo box entry that carries an integer Value beside its content.
 */
using System.Windows.Controls;

namespace I2CEvalKit2.viewmodel
{
    public class PinControlItem : ComboBoxItem
    {
        public int Value { get; set; }
    }
}
