/*
 * Creates, dials and hangs up a Windows RAS VPN phonebook entry through DotRas, choosing the
 * action from the first argument (install, connect or disconnect). Main checks the argument count
 * for that mode, calls the matching handler and prints one JSON object built from the handler's
 * message. Install writes the entry to the all-users phonebook, and connect dials that same
 * phonebook after first hanging up any live connection with the entry name. Any exception from
 * argument checks or DotRas calls is caught in Main and printed as success false with the message
 * and the full exception text.
 */
using DotRas;
using System;
using System.Linq;
using System.Text;

namespace VpnConfigurator
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (args.Length < 1) throw new ArgumentException("No execution mode provided (install, connect, disconnect).");

                // The mode is matched without regard to case, so "Connect" becomes "connect", but
                // the other arguments are passed on exactly as given.
                string mode = args[0].ToLowerInvariant();
                string result = string.Empty;

                switch (mode)
                {
                    case "install":
                        // The count includes the mode itself, so 4 means three values after it.
                        if (args.Length != 4) throw new ArgumentException("Usage: install <AdapterName> <Protocol> <ServerIp>");
                        result = HandleInstall(args[1], args[2], args[3]);
                        break;

                    case "connect":
                        if (args.Length != 4) throw new ArgumentException("Usage: connect <AdapterName> <User> <Pass>");
                        result = HandleConnect(args[1], args[2], args[3]);
                        break;

                    case "disconnect":
                        if (args.Length != 2) throw new ArgumentException("Usage: disconnect <AdapterName>");
                        result = HandleDisconnect(args[1]);
                        break;

                    default:
                        throw new ArgumentException($"Unknown mode: {mode}");
                }

                // Null is passed for the exception, so a successful run prints no exception_detail
                // field.
                WriteJsonResponse(true, result, null);
            }
            catch (Exception ex)
            {
                WriteJsonResponse(false, ex.Message, ex.ToString());
            }
        }

        // --- EXPLICIT MANUAL JSON BUILDER ---
        private static void WriteJsonResponse(bool success, string message, string fullException)
        {
            // Helper to escape JSON characters
            string SafeJson(string input)
            {
                // Null or empty text becomes "", so the message field is still written as a quoted
                // string.
                if (string.IsNullOrEmpty(input)) return "";
                // Backslashes are escaped first; doing it later would double the backslashes just
                // added for quotes and newlines. Carriage returns are dropped, so a CRLF pair ends
                // up as a single \n.
                return input
                    .Replace("\\", "\\\\")
                    .Replace("\"", "\\\"")
                    .Replace("\r", "")
                    .Replace("\n", "\\n")
                    .Replace("\t", "\\t");
            }

            // Force strictly lowercase "true"/"false" for JSON standard compliance
            string successStr = success ? "true" : "false";
            string safeMessage = SafeJson(message);
            string safeException = SafeJson(fullException);

            // Build the JSON string manually
            StringBuilder json = new StringBuilder();
            json.Append("{");
            json.Append("\"success\": " + successStr + ",");
            json.Append("\"message\": \"" + safeMessage + "\"");

            // With a null exception this gives {"success": true,"message": "..."}.
            if (!string.IsNullOrEmpty(safeException))
            {
                json.Append(", \"exception_detail\": \"" + safeException + "\"");
            }

            json.Append("}");

            Console.WriteLine(json.ToString());
        }

        // --- HANDLERS ---

        private static string HandleInstall(string adapterName, string protocol, string serverIp)
        {
            // Input like "pptp" becomes "PPTP", and any other protocol is rejected before the
            // phonebook is opened.
            protocol = protocol.ToUpperInvariant();
            if (protocol != "PPTP" && protocol != "L2TP") throw new ArgumentException("Protocol must be either 'PPTP' or 'L2TP'.");

            using (RasPhoneBook pbk = new RasPhoneBook())
            {
                pbk.Open(RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers));
                // Removing an entry with the same name first lets install replace an existing
                // entry instead of adding a duplicate name.
                if (pbk.Entries.Contains(adapterName)) pbk.Entries.Remove(adapterName);

                RasDevice vpnDevice = RasDevice.GetDeviceByName("(PPTP)", RasDeviceType.Vpn);

                RasVpnStrategy strategy = (protocol == "PPTP") ? RasVpnStrategy.PptpOnly : RasVpnStrategy.L2tpOnly;
                RasEntry entry = RasEntry.CreateVpnEntry(adapterName, serverIp, strategy, vpnDevice);

                // The options set after Add are written to the phonebook only by the Update call
                // at the end.
                pbk.Entries.Add(entry);
                entry.Options.PreviewDomain = false;
                entry.Options.ShowDialingProgress = false;
                entry.Options.PromoteAlternates = false;
                entry.Options.DoNotNegotiateMultilink = false;
                entry.Options.RemoteDefaultGateway = true;

                if (protocol == "L2TP")
                {
                    // L2TP authenticates with a client pre-shared key stored through
                    // UpdateCredentials.
                    entry.Options.UsePreSharedKey = true;
                    entry.UpdateCredentials(RasPreSharedKey.Client, "<PRE_SHARED_KEY>");
                }
                else
                {
                    // The PPTP branch requires encryption and, of the four methods set here,
                    // leaves only MS-CHAP v2 enabled.
                    entry.Options.UsePreSharedKey = false;
                    entry.EncryptionType = RasEncryptionType.Require;
                    entry.Options.RequireEncryptedPassword = true;
                    entry.Options.RequirePap = false;
                    entry.Options.RequireChap = false;
                    entry.Options.RequireMSChap = false;
                    entry.Options.RequireMSChap2 = true;
                    entry.Options.SoftwareCompression = true;
                }

                entry.Update();
                return $"Successfully installed and configured VPN entry '{adapterName}'.";
            }
        }

        private static string HandleConnect(string adapterName, string user, string pass)
        {
            // The result is ignored: a live connection is hung up so the dial starts fresh, and
            // having none is not an error.
            HandleDisconnect(adapterName);

            using (RasDialer dialer = new RasDialer())
            {
                dialer.EntryName = adapterName;
                dialer.PhoneBookPath = RasPhoneBook.GetPhoneBookPath(RasPhoneBookType.AllUsers);
                dialer.Credentials = new System.Net.NetworkCredential(user, pass);
                // Dial blocks until the connection is made; a failure throws and becomes the JSON
                // error in Main.
                dialer.Dial();
            }
            return $"Successfully connected to '{adapterName}'.";
        }

        private static string HandleDisconnect(string adapterName)
        {
            // Only the first active connection whose entry name matches exactly, including case,
            // is hung up.
            var conn = RasConnection.GetActiveConnections().FirstOrDefault(c => c.EntryName == adapterName);
            if (conn != null)
            {
                conn.HangUp();
                return "Disconnected successfully.";
            }
            return $"No active connection found for '{adapterName}'.";
        }
    }
}
