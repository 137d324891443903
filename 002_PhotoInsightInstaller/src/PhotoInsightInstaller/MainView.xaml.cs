using Microsoft.Win32;
using System.Windows;

namespace PhotoInsightInstaller
{
    public partial class MainView : Window
    {
        public MainView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shared by the Exit buttons on DoNothingTab and CloseTab.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
