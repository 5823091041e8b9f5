/*
 * Does the host's part, so a person can run the plug-in: it loads the plug-in, its keys and dials,
 * prints what the host would show, and takes typed lines in place of the console device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Loupedeck;
using Loupedeck.VisionSetPlugin;

var plugin = new VisionSetPlugin();
// Subscribed before Load, so a status reported while the plug-in loads is printed too.
plugin.StatusChanged += () => Console.WriteLine($"status: {plugin.Status} {plugin.StatusMessage}");
plugin.Load();

var application = new VisionSetApplication();
Console.WriteLine($"application: {application.ProcessName} {application.BundleName} {application.GetApplicationStatus()}");

// Each action gets its plug-in before it is loaded, as the host does.
var command = new VisionSetCommand { Plugin = plugin };
var adjustment = new VisionSetAdjustment { Plugin = plugin };
// These handlers are hooked before the actions load, so anything raised while loading is already
// shown.
command.ParametersUpdated += () => List("keys", command);
adjustment.ParametersUpdated += () => List("dials", adjustment);
command.ImageUpdated += ShowKeys;
adjustment.ValueUpdated += ShowDials;
command.Load();
adjustment.Load();

String line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    // Splitting drops empty entries, so extra spaces do not matter, and each pattern matches on
    // the number of words: "turn grade.exposure 3" gives three words and 3 ticks, while a count
    // that is not a number falls through to the usage line.
    switch (line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        case ["press", var id]: command.Press(id); break;
        case ["turn", var id, var n] when Int32.TryParse(n, out var ticks): adjustment.Turn(id, ticks); break;
        // A dial press reaches the dial's command only when the dial has a reset.
        case ["reset", var id]: adjustment.Press(id); break;
        // A null id stands for every key and every dial.
        case ["show"]: ShowKeys(null); ShowDials(null); break;
        default: Console.WriteLine("type one of: press ID | turn ID N | reset ID | show | quit"); break;
    }
}
command.Unload();
adjustment.Unload();
plugin.Unload();

void List(String what, PluginDynamicAction action)
{
    Console.WriteLine(what + ":");
    foreach (var parameter in action.Parameters)
        Console.WriteLine($"  {parameter.Name} \"{parameter.DisplayName}\" ({parameter.GroupName})");
}

// a null id: all of them
IEnumerable<String> Ids(PluginDynamicAction action, String id) => id != null ? new[] { id } : action.Parameters.Select(p => p.Name);

// Also the image handler: a null id from the action redraws all keys.
void ShowKeys(String id)
{
    foreach (var key in Ids(command, id))
    {
        var image = command.Image(key);
        Console.WriteLine($"key {key} \"{command.DisplayName(key)}\" fill {image.Fill} text \"{image.Text}\" {image.TextColor}");
    }
}

void ShowDials(String id)
{
    foreach (var dial in Ids(adjustment, id)) Console.WriteLine($"dial {dial} = {adjustment.Value(dial)}");
}
