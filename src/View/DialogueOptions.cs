/*
 * WPF user control whose code-behind only loads its XAML-defined layout at construction, keeping
 * no state and defining no methods of its own.
 */
using System.Windows;
using System.Windows.Controls;
using LORVIVIO.Model.Dialogue;
using LORVIVIO.Base.Logging;
using LORVIVIO.Platform;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for DialogueOptions.xaml
    /// </summary>
    public partial class DialogueOptions : UserControl
    {
        #region Properties
        #endregion // Properties

        #region Constructor(s)
        public DialogueOptions()
        {
            // Loads the control's markup and connects its named elements, so it must run before
            // any code touches those elements.
            this.InitializeComponent();
        }
        #endregion // Constructor(s)

        #region Private Methods
        #endregion
    }
}
