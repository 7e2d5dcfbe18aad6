/*
 * Code-behind for a user control whose constructor just loads its markup-defined content.
 */
using System.Windows;
using System.Windows.Controls;


namespace Yarr.YarrPad
{
    public partial class ConsoleControl : UserControl 
    {
        public ConsoleControl()
        {
            InitializeComponent();
        }
    }
}
