/*
 * Exposes fixed names for the plugin's system, logs, data and folder, plus a fixed date, as
 * read-only static properties that callers read directly.
 */
using System;

namespace MelveVo.Plugin.Misc.WaterMark
{
    public static class PluginLog
    {
        public static string SystemName => "ZendatraWaterMark";
        public static string LogName => "ZendatraWaterMarkLog";
        public static string AllMessagesLogName => "ZendatraWaterMarkLogAll";
        public static string SystemName3 => "ZendatraWaterMarkData";
        public static string Folder => "ZendatraWaterMark";
        /// <summary>
        /// Builds a new value on each read, with the time at midnight and DateTimeKind left
        /// Unspecified.
        /// </summary>
        public static DateTime NopCommerceReleaseDate => new DateTime( 2026, 10, 27 );
    }
}
