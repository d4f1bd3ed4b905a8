using System.Windows;
using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl1.xaml
    /// </summary>
    public partial class UserControl1 : UserControl
    {
        /// <summary>
        /// Only loads the XAML layout; this control holds no further logic.
        /// </summary>
        public UserControl1()
        {
            InitializeComponent();
        }
    }
}
