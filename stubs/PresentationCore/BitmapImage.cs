// Stand-in for WPF's PresentationCore, which does not run on this machine: only the type that PlugIn.Logo names,
// so that the runtime can load PlugIn in the example and the tests. They never read Logo.
namespace System.Windows.Media.Imaging
{
    public class BitmapImage
    {
    }
}
