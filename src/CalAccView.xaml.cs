/*
 * Code-behind of a XAML view: the constructor loads its markup.
 */
namespace Calibrator
{
    public partial class CalAccView
    {
        public CalAccView()
        {
            InitializeComponent();
        }
    }
}
