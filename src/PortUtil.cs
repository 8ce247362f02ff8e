using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace QuameTro {
    internal static class PortUtil {
        /// <summary>
        /// The COM ports that Windows maps under SERIALCOMM, in port-number order. usbOnly leaves
        /// out the built-in ports, whose device names start with \Device\Serial. Each call returns
        /// a new list that the caller may change.
        /// </summary>
        public static List<string> ListPorts(bool usbOnly) {
            var ports = new List<string>();
            using (var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM")) {
                if (key == null) return ports;
                foreach (var device in key.GetValueNames()) {
                    if (usbOnly && device.StartsWith(@"\Device\Serial", StringComparison.OrdinalIgnoreCase)) continue;
                    var port = Convert.ToString(key.GetValue(device), CultureInfo.InvariantCulture);
                    if (Regex.IsMatch(port, "^COM[0-9]+$", RegexOptions.IgnoreCase)) ports.Add(port.ToUpperInvariant());
                }
            }
            return ports.OrderBy(p => int.Parse(p.Substring(3), CultureInfo.InvariantCulture)).ToList();
        }

        public static string NormalizePort(string port) {
            var p = (port ?? "").Trim().ToUpperInvariant();
            if (!Regex.IsMatch(p, "^COM[1-9][0-9]*$")) throw new ReaderException("Enter a COM port such as COM4");
            return p;
        }

        /// <summary>
        /// The ports of gate equipment, from the appSettings key GateReservedPorts
        /// (comma-separated), matched ignoring case.
        /// </summary>
        public static HashSet<string> GateReservedPorts() {
            var value = ConfigurationManager.AppSettings["GateReservedPorts"] ?? "";
            return new HashSet<string>(value.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0), StringComparer.OrdinalIgnoreCase);
        }
    }
}
