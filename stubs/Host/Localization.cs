/*
 * Stand-in for the CMS's localization service (the host): reads the XML language files in a
 * folder, each shaped <languages><language id="en"><a><b>text</b></a></language></languages>, and
 * answers GetString("/a/b") with that text, keys matched without regard to case.
 */
using System.Xml.Linq;

namespace EPiServer.Framework.Localization
{
    public class LocalizationService
    {
        private readonly Dictionary<string, string> _strings = new(StringComparer.OrdinalIgnoreCase);

        public LocalizationService(string folder)
        {
            foreach (var file in Directory.GetFiles(folder, "*.xml"))
            {
                foreach (var leaf in XDocument.Load(file).Descendants("language").Descendants().Where(e => !e.HasElements))
                {
                    var path = leaf.AncestorsAndSelf().TakeWhile(e => e.Name != "language").Reverse().Select(e => e.Name.LocalName);
                    _strings["/" + string.Join("/", path)] = leaf.Value;
                }
            }
        }

        public string GetString(string resourceKey)
        {
            return GetString(resourceKey, $"[Missing text '{resourceKey}']");
        }

        public string GetString(string resourceKey, string fallback)
        {
            return _strings.TryGetValue(resourceKey, out var text) ? text : fallback;
        }
    }
}
