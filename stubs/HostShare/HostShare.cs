// Stand-in for the host program's HostShare assembly, which can't be had here: the language table, the message
// boxes (on the console), the aircraft admin, and the plug-in interface the host loads.
using System;
using System.Windows.Media.Imaging;

namespace HostShare
{
    public static class Tr
    {
        /// <summary>
        /// The host's language table is not here, so the key stands for its text.
        /// </summary>
        public static string Get(string key) => key;
    }

    public enum InfoBoxResult
    {
        Yes,
        No,
    }

    public class InfoBoxViewModel
    {
        public void Info(string text) => Console.WriteLine($"[Info] {text}");

        public void Warn(string text) => Console.WriteLine($"[Warn] {text}");

        /// <summary>
        /// Asks on the console: a line "y" answers Yes, anything else No.
        /// </summary>
        public InfoBoxResult YesNo(string text)
        {
            Console.WriteLine($"[YesNo] {text} (y/n)");
            return Console.ReadLine()?.Trim() == "y" ? InfoBoxResult.Yes : InfoBoxResult.No;
        }
    }

    public interface IGXEvent
    {
    }
}

namespace HostShare.UAV
{
    public class UAVSelectEvent : IGXEvent
    {
    }

    public class UAVAdmin
    {
        /// <summary>
        /// Null while no aircraft is connected.
        /// </summary>
        public Component.UAV.UAV CurrUAV { get; set; }
    }
}

namespace HostShare.Service
{
    public interface IPlugIn
    {
        string Title { get; }
        BitmapImage Logo { get; }
        object Tag { get; set; }
        Type ViewMode { get; }
    }

    public class ServiceInfoBox
    {
        public void Info(string text) => Console.WriteLine($"[Info] {text}");

        public void Error(string text) => Console.WriteLine($"[Error] {text}");
    }
}
