// STAND-IN for the BIM SOLID licence server (the licence API that LicenseGateService's
// URL names, check.php). It answers the plug-in's JSON protocol (POST {"action":
// "login"|"check"|"record_export", "email", "password"|"token", "device_id"}) and REFUSES
// every request: no account is registered here, so the answer is never a valid licence.
// A GET answers 200 (the reachability check of LicenseGateService.IsInternetAvailable).
//
//   mono stubs/LicenseServer/bin/LicenseServer.exe <port>
//   BIMSOLID_LICENSE_URL=http://127.0.0.1:<port>/check.php
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace LicenseServerStandIn
{
    internal static class Program
    {
        private const string RefusalMessage =
            "This email is not registered. Please sign up first. (Local licence server stand-in: every sign-in is refused.)";

        private static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: LicenseServer.exe <port>");
                return 2;
            }

            JsonListener.Serve(port, "Licence server stand-in on http://127.0.0.1:" + port + "/check.php (refuses every sign-in and check)", Answer);
            return 0;
        }

        private static (int, string) Answer(HttpListenerRequest req, string body)
        {
            int code = 200;
            string json;
            string action = Field(body, "action");

            if (req.HttpMethod == "GET" || req.HttpMethod == "HEAD")
            {
                json = "{\"status\":\"ok\"}";
            }
            else if (action == "login" || action == "check" || action == "record_export")
            {
                json = "{\"status\":\"not_registered\",\"error_code\":\"not_registered\",\"message\":\"" + RefusalMessage + "\"," +
                       "\"plan\":null,\"end_date\":null,\"days_left\":0,\"token\":null," +
                       "\"can_reset\":false,\"max_resets\":0,\"used_resets\":0,\"remaining_resets\":0,\"reset_reason\":null}";
            }
            else
            {
                code = 400;
                json = "{\"status\":\"error\",\"error_code\":\"bad_request\",\"message\":\"Unknown action.\"}";
            }

            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + req.HttpMethod + " " + req.Url.AbsolutePath +
                              (action.Length > 0 ? " action=" + action + " email=" + Field(body, "email") : string.Empty) + " -> " + code);
            return (code, json);
        }

        // A string field of a flat JSON object.
        private static string Field(string json, string name)
        {
            var m = Regex.Match(json ?? string.Empty, "\"" + name + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : string.Empty;
        }
    }
}
