// Stand-in of the game's save system (Scribe) for running the mod here; not the game. It writes
// and reads an XML file: values as text (enums as numbers), lists and dictionaries as <li> nodes,
// and deep-saved IExposables as nodes of their own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Verse
{
    /// <summary>
    /// The game has further loading passes after LoadingVars (resolving cross-references and
    /// post-load init). This stub has only LoadingVars, so ExposeData branches for those modes
    /// never run here.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars }
    public enum LookMode { Undefined, Value, Deep }

    public static class Scribe
    {
        public static LoadSaveMode mode = LoadSaveMode.Inactive;
        static XmlDocument doc;
        static XmlElement node;

        public static void SaveTo(string path, IExposable root)
        {
            XmlDocument saving = doc = new XmlDocument();
            node = doc.CreateElement("savegame");
            doc.AppendChild(node);
            Run(LoadSaveMode.Saving, root);
            saving.Save(path);
        }

        public static void LoadFrom(string path, IExposable root)
        {
            doc = new XmlDocument();
            doc.Load(path);
            node = doc.DocumentElement;
            Run(LoadSaveMode.LoadingVars, root);
        }

        static void Run(LoadSaveMode runMode, IExposable root)
        {
            mode = runMode;
            try { root.ExposeData(); }
            finally { mode = LoadSaveMode.Inactive; doc = null; node = null; }
        }

        /// <summary>Saving makes the child node; loading is false when the save has none.</summary>
        public static bool EnterNode(string name)
        {
            XmlElement child = mode == LoadSaveMode.Saving ? (XmlElement)node.AppendChild(doc.CreateElement(name)) : node[name];
            if (child == null) return false;
            node = child;
            return true;
        }

        internal static void EnterNode(XmlElement child) => node = child;

        public static void ExitNode() => node = (XmlElement)node.ParentNode;

        internal static XmlElement Node => node;

        /// <summary>
        /// Enums are written as numbers, where the game writes their names. Read below parses enums
        /// only from numbers.
        /// </summary>
        internal static string Write(object value) =>
            value is Enum ? Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture)
                : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static T Read<T>(string text)
        {
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type.IsEnum) return (T)Enum.ToObject(type, long.Parse(text, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static void WriteItem<T>(T item, LookMode lookMode)
        {
            if (lookMode == LookMode.Deep) ((IExposable)item).ExposeData();
            else node.InnerText = Write(item);
        }

        internal static T ReadItem<T>(LookMode lookMode)
        {
            if (lookMode != LookMode.Deep) return Read<T>(node.InnerText);
            var item = (T)Activator.CreateInstance(typeof(T), true);
            ((IExposable)item).ExposeData();
            return item;
        }

        internal static IEnumerable<XmlElement> Children(string name) => node.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name);
    }

    public static class Scribe_Values
    {
        /// <summary>A null value is not written; a missing key loads the default.</summary>
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Only null is skipped. The game also leaves out a value equal to defaultValue
                // unless forced, while this stub writes it.
                if (value == null) return;
                Scribe.EnterNode(label);
                Scribe.Node.InnerText = Scribe.Write(value);
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.Node[label] == null ? defaultValue : Scribe.Read<T>(Scribe.Node[label].InnerText);
        }
    }

    public static class Scribe_Collections
    {
        /// <summary>A null list is not written; a missing one loads as null.</summary>
        public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (list == null) return;
                Scribe.EnterNode(label);
                foreach (T item in list)
                {
                    Scribe.EnterNode("li");
                    Scribe.WriteItem(item, lookMode);
                    Scribe.ExitNode();
                }
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                list = null;
                if (!Scribe.EnterNode(label)) return;
                list = new List<T>();
                foreach (XmlElement li in Scribe.Children("li").ToList())
                {
                    Scribe.EnterNode(li);
                    list.Add(Scribe.ReadItem<T>(lookMode));
                    Scribe.ExitNode();
                }
                Scribe.ExitNode();
            }
        }

        /// <summary>Each entry is an <li> with a key and a value node.</summary>
        public static void Look<K, V>(ref Dictionary<K, V> dict, string label, LookMode keyLookMode, LookMode valueLookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (dict == null) return;
                Scribe.EnterNode(label);
                foreach (KeyValuePair<K, V> pair in dict)
                {
                    Scribe.EnterNode("li");
                    Scribe.EnterNode("key");
                    Scribe.WriteItem(pair.Key, keyLookMode);
                    Scribe.ExitNode();
                    Scribe.EnterNode("value");
                    Scribe.WriteItem(pair.Value, valueLookMode);
                    Scribe.ExitNode();
                    Scribe.ExitNode();
                }
                Scribe.ExitNode();
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                dict = null;
                if (!Scribe.EnterNode(label)) return;
                dict = new Dictionary<K, V>();
                foreach (XmlElement li in Scribe.Children("li").ToList())
                {
                    Scribe.EnterNode(li);
                    Scribe.EnterNode("key");
                    K key = Scribe.ReadItem<K>(keyLookMode);
                    Scribe.ExitNode();
                    Scribe.EnterNode("value");
                    dict[key] = Scribe.ReadItem<V>(valueLookMode);
                    Scribe.ExitNode();
                    Scribe.ExitNode();
                }
                Scribe.ExitNode();
            }
        }
    }
}
