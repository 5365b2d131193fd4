/*
 * Adds a fehuroads console command with stats and rebuild-render subcommands and removes it again
 * on plugin shutdown.
 */
using HarmonyLib;
using System.Collections;
using System.Reflection;
using Evtavel.FehuRoads.Plugin;

namespace Evtavel.FehuRoads.Commands;
 
internal static class FehuRoadsCommands
{
    private static Terminal.ConsoleCommand? _command;
    /// <summary>
    /// Reaches Terminal's static commands dictionary by reflection and removes the entry only if it
    /// is still the instance created here, so a command registered by someone else under that name
    /// stays.
    /// </summary>
    internal static void Unregister() { FieldInfo field = AccessTools.Field(typeof(Terminal), "commands"); IDictionary? dictionary = field == null ? null : field.GetValue(null) as IDictionary; if (dictionary != null && ReferenceEquals(dictionary["fehuroads"], _command)) dictionary.Remove("fehuroads"); _command = null; }
    /// <summary>
    /// With no subcommand the usage line is printed; unknown subcommands print nothing.
    /// </summary>
    internal static void Register(FehuRoadsPlugin plugin) { _command = new Terminal.ConsoleCommand("fehuroads", "fehuroads stats | rebuild-render", (Terminal.ConsoleEventArgs args) => { if (args.Length < 2) { args.Context.AddString("fehuroads stats | rebuild-render"); return; } if (args[1] == "stats") args.Context.AddString(plugin.Stats()); else if (args[1] == "rebuild-render") { plugin.InvalidateRender(); args.Context.AddString("FehuRoads renderer invalidated."); } }); }
}
