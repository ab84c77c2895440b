using System.Windows;

namespace BridaRo
{
    /// <summary>
    /// The almost transparent backdrop placed 50 px around an overlay; it catches the clicks
    /// behind the pop-up.
    /// </summary>
    public partial class BackgroundScreen : Window
    {
        public BackgroundScreen()
        {
            InitializeComponent();
        }
    }
}
