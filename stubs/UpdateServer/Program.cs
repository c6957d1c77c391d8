// STAND-IN for the BIM SOLID update server (check_update.php, UpdateService's URL).
// It reads the posted {"version": "..."} and compares it with the latest version it was
// started with, answering in UpdateApiResponse's fields (success, update_available,
// latest_version, mandatory, title, message, download_url, code).
//
//   mono stubs/UpdateServer/bin/UpdateServer.exe <port> <latestVersion> [--mandatory]
//        [--title "..."] [--message "..."] [--download-url http://...]
//   BIMSOLID_UPDATE_URL=http://127.0.0.1:<port>/check_update.php
using System;
using System.Net;
using System.Text.RegularExpressions;

namespace UpdateServerStandIn
{
    internal static class Program
    {
        private static string _latest;
        private static bool _mandatory;
        private static string _title = "BIM SOLID update";
        private static string _message = "A new version of BIM SOLID is available.";
        private static string _downloadUrl;

        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <latestVersion> [--mandatory] [--title T] [--message M] [--download-url U]");
                return 2;
            }

            _latest = args[1];
            _downloadUrl = "http://127.0.0.1:" + port + "/download/BIMSolidSetup.exe";
            for (int i = 2; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--mandatory": _mandatory = true; break;
                    case "--title": _title = args[++i]; break;
                    case "--message": _message = args[++i]; break;
                    case "--download-url": _downloadUrl = args[++i]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }

            JsonListener.Serve(port, "Update server stand-in on http://127.0.0.1:" + port + "/check_update.php (latest " + _latest +
                                     (_mandatory ? ", mandatory" : string.Empty) + ")", Answer);
            return 0;
        }

        private static (int, string) Answer(HttpListenerRequest req, string body)
        {
            int code = 200;
            string json;
            string posted = string.Empty;

            if (req.HttpMethod == "POST" && req.Url.AbsolutePath.EndsWith("/check_update.php", StringComparison.OrdinalIgnoreCase))
            {
                var m = Regex.Match(body, "\"version\"\\s*:\\s*\"([^\"]*)\"");
                posted = m.Success ? m.Groups[1].Value : string.Empty;

                if (posted.Length == 0)
                {
                    json = "{\"success\":false,\"code\":\"missing_version\",\"message\":\"No version was posted.\"}";
                }
                else
                {
                    bool newer = IsNewer(_latest, posted);
                    json = "{\"success\":true,\"update_available\":" + (newer ? "true" : "false") +
                           ",\"latest_version\":" + Str(_latest) +
                           ",\"mandatory\":" + (newer && _mandatory ? "true" : "false") +
                           ",\"title\":" + Str(newer ? _title : string.Empty) +
                           ",\"message\":" + Str(newer ? _message : "BIM SOLID is up to date.") +
                           ",\"download_url\":" + Str(newer ? _downloadUrl : string.Empty) +
                           ",\"code\":" + Str(newer ? "update_available" : "up_to_date") + "}";
                }
            }
            else
            {
                code = 404;
                json = "{\"success\":false,\"code\":\"not_found\",\"message\":\"Not found.\"}";
            }

            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + req.HttpMethod + " " + req.Url.AbsolutePath +
                              (posted.Length > 0 ? " version=" + posted : string.Empty) + " -> " + code);
            return (code, json);
        }

        private static bool IsNewer(string latest, string current)
        {
            if (Version.TryParse(Clean(latest), out var l) && Version.TryParse(Clean(current), out var c))
                return Normalize(l) > Normalize(c);
            return !string.Equals(Clean(latest), Clean(current), StringComparison.OrdinalIgnoreCase);
        }

        private static string Clean(string v)
        {
            v = (v ?? string.Empty).Trim();
            if (v.StartsWith("v", StringComparison.OrdinalIgnoreCase)) v = v.Substring(1);
            int plus = v.IndexOfAny(new[] { '+', '-' });
            return plus >= 0 ? v.Substring(0, plus) : v;
        }

        private static Version Normalize(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

        private static string Str(string s) =>
            "\"" + (s ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }
}
