/*
 * Code-behind that sends the tab control's context-menu actions to the shared App.Controller. On
 * load, the tab control is bound to the controller. A right-click on a tab header first selects
 * the mission whose name matches that header, so the Save, Close and Close Others commands that
 * follow act on that mission.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LORVIVIO.Model.Dialogue;
using System.Xml.Serialization;

namespace DialogueStar.View
{
    /// <summary>
    /// Interaction logic for MainTabControl.xaml
    /// </summary>
    public partial class MainTabControl : UserControl
    {
        #region Constructors
        public MainTabControl()
        {
            InitializeComponent();
        }
        #endregion //Constructor(s)

        #region Event Handlers
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.DialogueTabControl.DataContext = App.Controller;
        }

        private void StackPanel_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            StackPanel sp = sender as StackPanel;
            // The first child of the header panel must be a TextBlock holding the mission name;
            // anything else makes this line throw.
            string name = (sp.Children[0] as TextBlock).Text;

            // No break: if two missions share a name, the last one wins, and with no match the
            // selection stays as it was.
            foreach (MissionDialogue mission in App.Controller.Missions)
            {
                if (mission.Name == name)
                {
                    App.Controller.SelectedDialogue = mission;
                }
            }
        }

        private void SaveContext_Click(object sender, RoutedEventArgs e)
        {
            string userName = String.Empty;  // Not going to resolve local status, lets assume its local (which is technically actually true)
            App.Controller.SaveDialogue(App.Controller.SelectedDialogue, false, ref userName);
        }

        private void CloseContext_Click(object sender, RoutedEventArgs e)
        {
            App.Controller.CloseCurrentDialogue();
        }

        private void CloseOthersContext_Click(object sender, RoutedEventArgs e)
        {
            // Loops over a snapshot, so the loop is unaffected if CloseDialogue removes entries
            // from the live Missions collection.
            List<MissionDialogue> temp_missions = new List<MissionDialogue>(App.Controller.Missions);

            foreach (MissionDialogue mission in temp_missions)
            {
                if (mission != App.Controller.SelectedDialogue)
                {
                    App.Controller.CloseDialogue(mission);
                }
            }

            temp_missions.Clear();
            temp_missions = null;
        }

        private void CloseMenuContext_Click(object sender, RoutedEventArgs e)
        {

        }
        #endregion //Event Handlers
    }// MainTabControl
} // DialogueStar.View
