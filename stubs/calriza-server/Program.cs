// Stand-in for the Calriza servers that deploy Calriza's apps and files: the deploy web service
// verzije.asmx (SOAP 1.1: GetCurrentUpdateNumber, GetFileDependencies, GetExeDependencies,
// GetExeInfo) and the web folders of zips update/datoteke/<update>/<file>.zip and
// update/aplikacije/<update>/<exe>_<version>.zip. Everything is answered from a folder of Calriza
// files, with their real sizes and hashes, and calriza.ini, which names the update, the
// applications with their versions and what each needs.
//   calriza-server <folder of Calriza files> [prefix, default http://*:80/]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace CalrizaServer
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Calriza = "http://calriza.hr/";
        private static string _folder;
        private static Dictionary<string, Dictionary<string, string>> _index;

        public static void Main(string[] args)
        {
            _folder = args[0];
            _index = ReadIndex(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "calriza.ini"));

            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 1 ? args[1] : "http://*:80/");
            listener.Start();
            Console.WriteLine("Calriza server: update {0}, files in {1}", UpdateNumber, _folder);
            while (true)
            {
                var context = listener.GetContext();
                try { Answer(context); }
                catch (Exception ex) { Console.Error.WriteLine(ex); context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        }

        private static Dictionary<string, Dictionary<string, string>> ReadIndex(string path)
        {
            var index = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, string> section = null;
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith(";")))
            {
                if (line.StartsWith("["))
                    index[line.Trim('[', ']')] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                else
                    section[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return index;
        }

        private static int UpdateNumber { get { return int.Parse(_index["update"]["broj"]); } }

        private static string[] Field(string section, string key, int position)
        {
            string value;
            if (!_index[section].TryGetValue(key, out value)) return new string[0];
            var fields = value.Split('|');
            return position < fields.Length ? fields[position].Split(',').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray() : new string[0];
        }

        private static void Answer(HttpListenerContext context)
        {
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/').Split('/');
            if (path.Last().Equals("verzije.asmx", StringComparison.OrdinalIgnoreCase) && context.Request.HttpMethod == "POST")
            {
                var request = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                var names = request.Descendants(Calriza + "string").Select(e => e.Value).ToList();
                Send(context, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(Envelope(request.Name.LocalName, names).ToString(SaveOptions.DisableFormatting)));
                return;
            }

            // update/datoteke/<update>/<file>.zip, update/aplikacije/<update>/<exe>_<version>.zip
            if (path.Length == 4 && path[0] == "update" && path[2] == UpdateNumber.ToString() && path[3].EndsWith(".zip"))
            {
                var name = path[3].Substring(0, path[3].Length - 4);
                string file = null;
                if (path[1] == "datoteke")
                    file = name;
                else if (path[1] == "aplikacije")
                    file = _index["aplikacije"].Keys.FirstOrDefault(exe => Path.GetFileNameWithoutExtension(exe) + "_" + Math.Floor(Version(exe)) == name);
                if (file != null && File.Exists(Path.Combine(_folder, file)))
                {
                    Send(context, "application/zip", Zip(file));
                    return;
                }
            }
            context.Response.StatusCode = 404;
        }

        private static decimal Version(string exe)
        {
            return decimal.Parse(_index["aplikacije"][exe].Split('|')[0].Trim(), CultureInfo.InvariantCulture);
        }

        private static byte[] Zip(string file)
        {
            using (var memory = new MemoryStream())
            {
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
                    zip.CreateEntryFromFile(Path.Combine(_folder, file), file);
                return memory.ToArray();
            }
        }

        private static void Send(HttpListenerContext context, string contentType, byte[] body)
        {
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
        }

        private static XElement Envelope(string operation, List<string> names)
        {
            object result;
            switch (operation)
            {
                case "GetCurrentUpdateNumber":
                    result = UpdateNumber;
                    break;
                case "GetFileDependencies":
                    result = Files(names.SelectMany(n => new[] { n }.Concat(Field("datoteke", n, 0))));
                    break;
                case "GetExeDependencies":
                    result = Files(names.SelectMany(n => Field("aplikacije", n, 2)).SelectMany(n => new[] { n }.Concat(Field("datoteke", n, 0))));
                    break;
                case "GetExeInfo":
                    result = names.Where(n => _index["aplikacije"].ContainsKey(n) && File.Exists(Path.Combine(_folder, n))).Select(n => new XElement(Calriza + "CalrizaExe",
                        new XElement(Calriza + "AplikacijaId", Id("aplikacije", n)),
                        new XElement(Calriza + "Naziv", Field("aplikacije", n, 1).FirstOrDefault()),
                        new XElement(Calriza + "Exe", n),
                        new XElement(Calriza + "BrojVerzije", Version(n).ToString(CultureInfo.InvariantCulture))));
                    break;
                default:
                    throw new InvalidOperationException("Unknown operation " + operation);
            }

            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                new XElement(Soap + "Body",
                    new XElement(Calriza + (operation + "Response"),
                        new XElement(Calriza + (operation + "Result"), result))));
        }

        private static int Id(string section, string name)
        {
            return _index[section].Keys.ToList().FindIndex(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)) + 1;
        }

        /// <summary>
        /// The files of the folder among the names, once each, with their size and hashes.
        /// </summary>
        private static IEnumerable<XElement> Files(IEnumerable<string> names)
        {
            var files = Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            return names.Distinct(StringComparer.OrdinalIgnoreCase).Where(n => files.Contains(n, StringComparer.OrdinalIgnoreCase)).Select(n =>
            {
                var data = File.ReadAllBytes(Path.Combine(_folder, n));
                Func<HashAlgorithm, string> hash = h => { using (h) return BitConverter.ToString(h.ComputeHash(data)).Replace("-", ""); };
                return new XElement(Calriza + "CalrizaFile",
                    new XElement(Calriza + "DatotekaId", files.FindIndex(f => f.Equals(n, StringComparison.OrdinalIgnoreCase)) + 1),
                    new XElement(Calriza + "Naziv", n),
                    new XElement(Calriza + "Datum", File.GetLastWriteTimeUtc(Path.Combine(_folder, n)).ToString("s")),
                    new XElement(Calriza + "SHA1", hash(SHA1.Create())),
                    new XElement(Calriza + "MD5", hash(MD5.Create())),
                    new XElement(Calriza + "Length", data.LongLength));
            });
        }
    }
}
