/*
 * Code-behind for the progress dialog; it only loads the XAML-defined layout.
 */
using System.Windows;

namespace Acars.Views.Dialogs
{
    public partial class ProgressBarDialog
    {
        public ProgressBarDialog()
        {
            InitializeComponent();
        }
    }
}
