// The example host: plays the host program's part, loading the plug-in on the stand-in aircraft, then drives
// the screen with the commands read from stdin, one a line (see README.md).
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Calibrator;
using Component.UAV;
using HostShare;
using HostShare.Service;
using HostShare.UAV;
using Stylet;
using StyletIoC;

var aircraft = new Aircraft();
// --mag-log must be followed by a file path. Each non-blank line of that file holds tab-separated
// numbers, parsed with the current culture, and is queued as one magnetometer sample; a later read
// of Mag[i] takes it as X, Y and Z.
var magLog = Array.IndexOf(args, "--mag-log");
if (magLog >= 0)
{
    foreach (var sample in File.ReadLines(args[magLog + 1]).Where(l => l.Trim().Length > 0))
    {
        aircraft.MagSamples.Enqueue(sample.Split('\t').Select(float.Parse).ToArray());
    }
}

// Get returns these bound instances, so every screen the plug-in builds shares one aircraft admin,
// one pair of message boxes and one event aggregator.
var container = new Container();
container.Bind(new UAVAdmin { CurrUAV = new UAV(aircraft) });
container.Bind(new InfoBoxViewModel());
container.Bind(new ServiceInfoBox());
container.Bind<IEventAggregator>(new EventAggregator());
container.Bind<IWindowManager>(new WindowManager());

var plugIn = new PlugIn();
Console.WriteLine($"plug-in: {plugIn.Title}");
// The cast holds only if the plug-in's ViewMode type is a one-active conductor of screens. Its
// Items are the tabs that the tab command numbers.
var screen = (Conductor<IScreen>.Collection.OneActive)container.Get(plugIn.ViewMode);
for (var i = 0; i < screen.Items.Count; i++)
{
    Console.WriteLine($"tab {i}: {screen.Items[i].DisplayName}");
}

string line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    try
    {
        if (line.Length > 0)
        {
            Console.WriteLine(Run(line));
        }
    }
    catch (Exception e)
    {
        // A method called through reflection throws TargetInvocationException, so the inner
        // exception carries the message worth showing.
        Console.WriteLine($"error: {(e.InnerException ?? e).Message}");
    }
}

string Run(string command)
{
    // The line splits into at most two parts, the command and the rest, so an argument may hold
    // spaces: dev MagCalib[0].OftX=1.5 gives dev and MagCalib[0].OftX=1.5.
    var words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    var arg = words.Length > 1 ? words[1] : null;
    var tab = screen.ActiveItem;
    switch (words[0])
    {
        case "tab":
            screen.ActiveItem = screen.Items[int.Parse(arg)];
            return $"active: {screen.ActiveItem.DisplayName}";
        // Gives background work, such as a running sampling loop, time to go on before the next
        // command is read.
        case "sleep":
            Thread.Sleep(int.Parse(arg));
            return "slept";
        case "show":
            return string.Join(Environment.NewLine, tab.GetType()
                .GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Select(p => $"{p.Name} = {Show(p.GetValue(tab))}"));
        case "dev":
            var parts = arg.Split('=', 2);
            // Reads or sets a field of the aircraft's current values directly. An unknown name
            // gets the id UInt32.MaxValue, which Field maps to a null object.
            var (uobj, field) = aircraft.Current.Field(aircraft.Current.FieldId(parts[0]));
            if (uobj == null)
            {
                return $"unknown: {parts[0]}";
            }
            if (parts.Length > 1)
            {
                uobj[field] = parts[1];
            }
            return $"{parts[0]} = {uobj[field]} (saved {aircraft.Saved[uobj.Name][field]})";
    }
    // Name=value sets a public property of the active tab, with the text converted to the
    // property's type, so SelCompassInst=1 gives the int 1. The switch runs first, so a dev line
    // never reaches this.
    if (command.Contains('='))
    {
        var pair = command.Split('=', 2);
        var property = tab.GetType().GetProperty(pair[0].Trim()) ?? throw new ArgumentException($"unknown: {pair[0]}");
        property.SetValue(tab, Convert.ChangeType(pair[1].Trim(), property.PropertyType));
        return $"{property.Name} = {Show(property.GetValue(tab))}";
    }
    const BindingFlags methods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    object target = tab;
    // Any other word calls a method, public or not, on the active tab, else on the conductor. A
    // method with one parameter gets the rest of the line, or null, as its argument.
    var method = tab.GetType().GetMethod(words[0], methods);
    if (method == null)
    {
        target = screen;
        method = screen.GetType().GetMethod(words[0], methods) ?? throw new ArgumentException($"unknown: {words[0]}");
    }
    var result = method.Invoke(target, method.GetParameters().Length == 1 ? new object[] { arg } : null);
    return method.ReturnType == typeof(void) ? $"{words[0]}: done" : $"{words[0]}: {result}";
}

// A table as its columns and rows, a list as its items.
static string Show(object value) => value switch
{
    DataView view => string.Join(Environment.NewLine, new[] { string.Join("\t", view.Table.Columns.Cast<DataColumn>()) }
        .Concat(view.Cast<DataRowView>().Select(row => string.Join("\t", row.Row.ItemArray)))),
    IEnumerable items and not string => string.Join(", ", items.Cast<object>()),
    _ => $"{value}",
};
