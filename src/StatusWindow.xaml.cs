/*
 * Code-behind for a WPF window; the constructor only loads its XAML-defined content.
 */
using System.Windows;

namespace ReactFast
{
    public partial class StatusWindow : Window
    {
        public StatusWindow()
        {
            InitializeComponent();
        }
    }
}
