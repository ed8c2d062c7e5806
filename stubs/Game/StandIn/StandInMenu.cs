// Stand-in: the player's hand on the game's mod menu (BoneMenu): an element found by its path of page names
// ("Doppel/Moves (record in slots)/Walk/Add a slot"), pressed or set, and the whole tree listed.
using System;
using System.Globalization;
using System.IO;
using BoneLib.BoneMenu;

namespace StandIn
{
    public static class StandInMenu
    {
        /// <summary>The element at the path under the root page; names may hold '/', so the longest name that fits is taken.</summary>
        public static Element Find(string path)
        {
            Page page = Page.Root;
            string rest = path;
            while (true)
            {
                Element found = null;
                foreach (Element element in page.Elements)
                    if ((rest == element.Name || rest.StartsWith(element.Name + "/", StringComparison.Ordinal)) && (found == null || element.Name.Length > found.Name.Length))
                        found = element;
                if (found == null) throw new ArgumentException("no menu element \"" + rest + "\" on page \"" + page.Name + "\"");
                if (rest == found.Name) return found;
                if (!(found is PageLinkElement link)) throw new ArgumentException("\"" + found.Name + "\" is not a page");
                page = link.Page;
                rest = rest.Substring(found.Name.Length + 1);
            }
        }

        public static void Press(string path) => Find(path).Press();

        /// <summary>Sets a bool ("true"/"false"), an enum (a value's name) or a number, as the player would pick it.</summary>
        public static void Set(string path, string value)
        {
            switch (Find(path))
            {
                case BoolElement b: b.Set(bool.Parse(value)); break;
                case EnumElement e: e.Set((Enum)Enum.Parse(e.Value.GetType(), value, true)); break;
                case FloatElement f: f.Set(float.Parse(value, CultureInfo.InvariantCulture)); break;
                default: throw new ArgumentException("\"" + path + "\" cannot be set");
            }
        }

        public static void Print(TextWriter to) => Print(Page.Root, "", to);

        static void Print(Page page, string indent, TextWriter to)
        {
            foreach (Element element in page.Elements)
            {
                switch (element)
                {
                    case PageLinkElement link:
                        to.WriteLine(indent + element.Name + "/");
                        Print(link.Page, indent + "  ", to);
                        break;
                    case BoolElement b: to.WriteLine(indent + element.Name + " = " + b.Value); break;
                    case EnumElement e: to.WriteLine(indent + element.Name + " = " + e.Value); break;
                    case FloatElement f: to.WriteLine(indent + element.Name + " = " + f.Value.ToString("0.0#", CultureInfo.InvariantCulture)); break;
                    default: to.WriteLine(indent + element.Name + " ()"); break;
                }
            }
        }
    }
}
