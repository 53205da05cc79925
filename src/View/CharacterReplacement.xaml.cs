/*
 * Reassigns dialogue lines from one character to another. The caller passes the used names and the
 * full character map, and sets Lines before Replace is pressed. Replace gives each line whose
 * CharacterName equals the chosen name the chosen Guid and name pair, then closes the dialog with
 * a true result.
 */
using LORVIVIO.Model.Dialogue;
using System;
using System.Collections.Generic;
using System.Windows;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for CharacterReplacement.xaml
    /// </summary>
    public partial class CharacterReplacement : Window
    {
        # region Public Properties
        public Dictionary<Guid, String> AllCharacters 
        { 
            get;
            set; 
        }
        public List<String> UsedCharacters 
        { 
            get;
            set; 
        }
        public IEnumerable<Line> Lines 
        { 
            get;
            set; 
        }
        # endregion Public Properties
        # region Constructor(s)
        public CharacterReplacement()
        {
            InitializeComponent();
        }
        public CharacterReplacement(List<String> usedCharacters, Dictionary<Guid, String> allCharacters)
        {
            // The properties are assigned before InitializeComponent so they already hold values
            // when the XAML loads.
            this.AllCharacters = allCharacters;
            this.UsedCharacters = usedCharacters;
            InitializeComponent();
        }
        # endregion // Constructor(s)
        # region Event Handlers
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void ReplaceButton_Click(object sender, RoutedEventArgs e)
        {
            // Both selections are required. Otherwise the dialog stays open and no line changes.
            if (this.ReplaceValue.SelectedItem == null ||
                this.ReplaceWithValue.SelectedItem == null)
            {
                return;
            }

            foreach (Line line in Lines)
            {
                // The casts expect names in ReplaceValue and Guid and name pairs in
                // ReplaceWithValue.
                if (line.CharacterName == ((String)this.ReplaceValue.SelectedItem))
                {
                    line.Character = (KeyValuePair<Guid, String>)this.ReplaceWithValue.SelectedItem;
                }
            }
            this.DialogResult = true;
        }
        # endregion
    } // CharacterReplacement
} // DialogueStar.View
