/*
 * Shows the result of a folder check as four sections: syntax errors, number errors, existence
 * errors and warnings. The constructor that takes lists appends a status to each error section's
 * header, colours it green or red, and either binds the list or collapses it. The warnings section
 * is hidden entirely when there are none.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for FolderValidation.xaml
    /// </summary>
    public partial class FolderValidation : Window
    {
        #region Constructor(s)
        /// <summary>
        /// Leaves every header and list as the XAML defines them.
        /// </summary>
        public FolderValidation()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Every list must be non-null, because Count is read on each one. The lists are bound as
        /// they are, not copied.
        /// </summary>
        public FolderValidation(List<String> syntaxErrors, 
            List<String> numberErrors, 
            List<String> existenceErrors, 
            List<String> warnings)
        {
            InitializeComponent();
            // With no errors the header reads its XAML text plus " Ok", and the empty list is
            // collapsed so it takes no space.
            if (syntaxErrors.Count == 0)
            {
                SyntaxHeader.Foreground = Brushes.DarkGreen;
                SyntaxHeader.Text += " Ok";
                SyntaxListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                SyntaxHeader.Foreground = Brushes.DarkRed;
                // For three syntax errors this appends " 3 Errors" to the existing header text.
                SyntaxHeader.Text += " " + syntaxErrors.Count.ToString() + " Errors";
                SyntaxListBox.ItemsSource = syntaxErrors;
            }

            if (numberErrors.Count == 0)
            {
                NumbersHeader.Foreground = Brushes.DarkGreen;
                NumbersHeader.Text += " Ok";
                NumbersListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                NumbersHeader.Foreground = Brushes.DarkRed;
                NumbersHeader.Text += " " + numberErrors.Count.ToString() + " Errors";
                NumbersListBox.ItemsSource = numberErrors;
            }

            if (existenceErrors.Count == 0)
            {
                ExistenceHeader.Foreground = Brushes.DarkGreen;
                ExistenceHeader.Text += " Ok";
                ExistenceListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                ExistenceHeader.Foreground = Brushes.DarkRed;
                ExistenceHeader.Text += " " + existenceErrors.Count.ToString() + " Errors";
                ExistenceListBox.ItemsSource = existenceErrors;
            }

            // Unlike the error sections, an empty warnings list hides the header too, rather than
            // showing " Ok".
            if (warnings.Count == 0)
            {
                WarningHeader.Visibility = Visibility.Collapsed;
                WarningListBox.Visibility = Visibility.Collapsed;
            }
            else
            {
                WarningHeader.Foreground = Brushes.Black;
                // Here the header text is replaced, not appended. Two warnings give "2 Warnings",
                // and the colour stays black because warnings are not errors.
                WarningHeader.Text = warnings.Count.ToString() + " Warnings";
                WarningListBox.ItemsSource = warnings;
            }
        }
        #endregion // Constructor(s)
    }
}
