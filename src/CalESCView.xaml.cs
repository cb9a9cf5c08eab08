/*
 * Code-behind of a XAML view: the constructor loads its markup.
 */
namespace Calibrator
{
    public partial class CalESCView
    {
        public CalESCView()
        {
            InitializeComponent();
        }
    }
}
