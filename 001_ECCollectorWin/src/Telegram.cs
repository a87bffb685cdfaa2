/*
 * Holds a meter's manufacturer, ident number, version, type and key as settable strings, without
 * any validation.
 */
using System;

namespace ECCollectorWin
{
    public class Telegram
    {
        public string Manufacturer { get; set; }
        public string Identnumber { get; set; }
        public string Version { get; set; }
        public string Type { get; set; }
        public string Key { get; set; }
    }
}
