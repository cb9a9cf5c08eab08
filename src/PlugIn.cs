/*
 * Registers the calibration tool with the host: a translated title, an icon from the assembly's
 * resources, and CalibratorViewModel as the type to open.
 */
using HostShare.Service;
using System;
using System.Windows.Media.Imaging;

namespace Calibrator
{
    public class PlugIn : IPlugIn
    {
        public string Title => HostShare.Tr.Get("Calibrator.Text");

        public BitmapImage Logo => new BitmapImage(new Uri("pack://application:,,,/Calibrator;Component/logo.ico"));

        public object Tag { get; set; }

        

        public Type ViewMode => typeof(CalibratorViewModel);

    }
}
