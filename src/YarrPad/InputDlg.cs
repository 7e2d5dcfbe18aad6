/*
 * A modal prompt that shows the given title and prompt and focuses the text box. OK sets
 * DialogResult to true, after which InputText gives what was typed.
 */
using System.Windows;

namespace Yarr.YarrPad
{
    public partial class InputDlg : Window
    {
        public InputDlg(string title, string prompt)
        {
            InitializeComponent();
            Title = title;
            promptLabel.Content = prompt;
            inputText.Focus();
        }

        public string InputText
        {
            get { return inputText.Text; }
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
