// Stand-in for the text-to-image web service that CK_AI_IMAGE_ENDPOINT points at (the "provider
// adapter" of the AI DESIGN view, KingdomUI.3.cs GenerateAiDesign). It is a plain stand-in with no
// model: POST /generate takes the multipart fields prompt, style and aspect_ratio and answers
// {"image_url": ...}; a GET of that URL returns a PNG drawn from a stable hash of the request, so the
// same prompt always gives the same picture, at the asked aspect ratio.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using StbImageWriteSharp;

namespace TorreTor.AiServer
{
    static class Program
    {
        sealed record ImageRequest(string Prompt, string Style, string Aspect);

        // Ids are the request's hash, so the same request gives the same URL; the table only has
        // to remember which request an id stands for until it is fetched.
        static readonly ConcurrentDictionary<string, ImageRequest> images = new ConcurrentDictionary<string, ImageRequest>();

        static int Main(string[] args)
        {
            int port = 5085;
            string env = Environment.GetEnvironmentVariable("AI_SERVER_PORT");
            if (!string.IsNullOrWhiteSpace(env) && !int.TryParse(env, out port)) { Console.Error.WriteLine("AI_SERVER_PORT is not a number: " + env); return 2; }
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
                else { Console.Error.WriteLine("usage: AiServer [--port N]   (or the AI_SERVER_PORT setting; default 5085)"); return 2; }
            }
            string root = "http://127.0.0.1:" + port + "/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(root);
            listener.Start();
            Console.WriteLine("AI image stand-in listening on " + root + "generate");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Handle(context, root); }
                catch (Exception e) { Console.Error.WriteLine(e); TryReply(context.Response, 500, "application/json", Json("error", "internal error: " + e.Message)); }
            }
        }

        static void Handle(HttpListenerContext context, string root)
        {
            HttpListenerRequest req = context.Request;
            string path = req.Url.AbsolutePath;
            Console.WriteLine(req.HttpMethod + " " + path);
            if (path == "/generate")
            {
                if (req.HttpMethod != "POST") { Reply(context.Response, 405, "application/json", Json("error", "POST the fields prompt, style and aspect_ratio")); return; }
                // An Authorization header may come with the request; no key is checked here.
                byte[] body;
                using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
                Dictionary<string, string> fields = ReadForm(req.ContentType, body);
                fields.TryGetValue("prompt", out string prompt);
                if (string.IsNullOrWhiteSpace(prompt)) { Reply(context.Response, 400, "application/json", Json("error", "prompt is required")); return; }
                fields.TryGetValue("style", out string style);
                fields.TryGetValue("aspect_ratio", out string aspect);
                var request = new ImageRequest(prompt.Trim(), (style ?? "").Trim(), (aspect ?? "").Trim());
                string id = Hash(request.Prompt + "\n" + request.Style + "\n" + request.Aspect).ToString("x16");
                images[id] = request;
                Reply(context.Response, 200, "application/json", Json("image_url", root + "images/" + id + ".png"));
            }
            else if (req.HttpMethod == "GET" && path.StartsWith("/images/") && path.EndsWith(".png")
                && images.TryGetValue(path.Substring(8, path.Length - 12), out ImageRequest image))
                Reply(context.Response, 200, "image/png", Draw(image));
            else Reply(context.Response, 404, "application/json", Json("error", "not found"));
        }

        // Reads multipart/form-data, what UnityWebRequest.Post sends for a list of form sections.
        static Dictionary<string, string> ReadForm(string contentType, byte[] body)
        {
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            string boundary = Parameter(contentType ?? "", "boundary");
            if (boundary == null) return fields;
            // Latin-1 maps each byte to one char, so the text can be cut at the boundaries and each
            // value turned back into its bytes to be read as UTF-8.
            string text = Encoding.Latin1.GetString(body);
            foreach (string part in text.Split("--" + boundary))
            {
                int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (split < 0) continue;
                string headers = part.Substring(0, split);
                string value = part.Substring(split + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                foreach (string header in headers.Split("\r\n"))
                    if (header.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase) && Parameter(header, "name") is string name)
                        fields[name] = Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(value));
            }
            return fields;
        }

        // A header parameter such as boundary=xyz or name="prompt" (quoted or not).
        static string Parameter(string header, string key)
        {
            foreach (string piece in header.Split(';'))
            {
                string p = piece.Trim();
                if (!p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) continue;
                return p.Substring(key.Length + 1).Trim('"');
            }
            return null;
        }

        // The picture: a diagonal gradient between two colours taken from the prompt's hash, a
        // pattern picked by the style, and a few discs placed by a generator seeded from the hash.
        static byte[] Draw(ImageRequest r)
        {
            (int w, int h) = r.Aspect switch { "16:9" => (640, 360), "9:16" => (360, 640), _ => (512, 512) };
            ulong seed = Hash(r.Prompt);
            (byte, byte, byte) a = Hue(seed % 360, 0.55), b = Hue((seed >> 16) % 360, 0.9);
            int cell = 16 + (int)((seed >> 32) % 48);
            var discs = new List<(int x, int y, int radius, (byte, byte, byte) colour)>();
            ulong s = seed | 1;
            for (int i = 0; i < 3 + (int)(seed >> 40) % 5; i++)
                discs.Add(((int)(Next(ref s) % (ulong)w), (int)(Next(ref s) % (ulong)h), 20 + (int)(Next(ref s) % 80), Hue(Next(ref s) % 360, 0.75)));
            string style = r.Style.ToLowerInvariant();
            var pixels = new byte[w * h * 3];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    double t = (x + (double)y) / (w + h);
                    double r0 = a.Item1 + (b.Item1 - a.Item1) * t, g0 = a.Item2 + (b.Item2 - a.Item2) * t, b0 = a.Item3 + (b.Item3 - a.Item3) * t;
                    bool mark = style switch
                    {
                        "game texture" => ((x / cell) + (y / cell)) % 2 == 0,          // tiles
                        "model sheet" => x % cell == 0 || y % cell == 0,              // grid lines
                        "illustration" => (x + y) / (cell / 2) % 2 == 0,             // diagonal stripes
                        _ => ((int)Math.Sqrt((x - w / 2.0) * (x - w / 2.0) + (y - h / 2.0) * (y - h / 2.0)) / cell) % 2 == 0, // rings
                    };
                    double k = mark ? 0.8 : 1.0;
                    foreach (var d in discs)
                        if ((x - d.x) * (x - d.x) + (y - d.y) * (y - d.y) < d.radius * d.radius) { (r0, g0, b0, k) = (d.colour.Item1, d.colour.Item2, d.colour.Item3, 1.0); }
                    int o = (y * w + x) * 3;
                    pixels[o] = (byte)(r0 * k); pixels[o + 1] = (byte)(g0 * k); pixels[o + 2] = (byte)(b0 * k);
                }
            using var png = new MemoryStream();
            new ImageWriter().WritePng(pixels, w, h, ColorComponents.RedGreenBlue, png);
            return png.ToArray();
        }

        static (byte, byte, byte) Hue(ulong degrees, double value)
        {
            double hh = degrees / 60.0, f = hh - Math.Floor(hh), v = 255 * value, p = v * 0.25, q = v * (1 - 0.75 * f), u = v * (0.25 + 0.75 * f);
            (double r, double g, double b) = ((int)hh % 6) switch { 0 => (v, u, p), 1 => (q, v, p), 2 => (p, v, u), 3 => (p, q, v), 4 => (u, p, v), _ => (v, p, q) };
            return ((byte)r, (byte)g, (byte)b);
        }

        // FNV-1a over the UTF-8 bytes: stable across processes, unlike string.GetHashCode.
        static ulong Hash(string text)
        {
            ulong h = 14695981039346656037UL;
            foreach (byte c in Encoding.UTF8.GetBytes(text)) { h ^= c; h *= 1099511628211UL; }
            return h;
        }

        static ulong Next(ref ulong s) { s ^= s << 13; s ^= s >> 7; s ^= s << 17; return s; }

        static byte[] Json(string key, string value) =>
            Encoding.UTF8.GetBytes("{\"" + key + "\": \"" + System.Text.Json.JsonEncodedText.Encode(value).ToString() + "\"}");

        static void Reply(HttpListenerResponse response, int status, string type, byte[] body)
        {
            response.StatusCode = status;
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        static void TryReply(HttpListenerResponse response, int status, string type, byte[] body)
        {
            try { Reply(response, status, type, body); } catch (Exception) { }
        }
    }
}
