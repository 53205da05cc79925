// Stand-in for the outside WPF controls' numeric box: a text box that takes only a whole number.
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace LORVIVIO.Base.Windows.Controls
{
    /// <summary>
    /// A text box for entering a whole number; the up and down keys step it by one.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        #region Overrides
        protected override void OnPreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !e.Text.All(c => Char.IsDigit(c) || c == '-');
            base.OnPreviewTextInput(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            int value;
            if ((e.Key == Key.Up || e.Key == Key.Down) && (Int32.TryParse(Text, out value) || Text.Length == 0))
            {
                Text = (value + (e.Key == Key.Up ? 1 : -1)).ToString();
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }
        #endregion // Overrides
    } // NumericUpDown
} // LORVIVIO.Base.Windows.Controls {Namespace}
