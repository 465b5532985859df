/*
 * Keeps an in-memory list of history text lines for a profile and stores it as XML: a Stats root
 * with one Line element per entry and the text in a text attribute. AddLine appends, Save rewrites
 * the whole file from the list, and Load appends the file's lines to whatever the list already
 * holds. An empty file name makes Save and Load log and return without error. A failed file write
 * or read is logged and rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using ModuleUpdate.Core;

namespace ModuleUpdate.Profile
{
    public class Statistic
    {
        /// <summary>
        /// Returns the live list, so changes made by callers show up in the next Save.
        /// </summary>
        public List<string> History { get { return _lineCollection; } }

        private readonly List<string> _lineCollection = new List<string>();

        public void AddLine(Profile profile)
        {
            // Records the profile's last update time, so it must be called after that time is set,
            // as Update does.
            var timeUpdate = " Date update: " + profile.GetLastUpdate();
            AddLine(timeUpdate);
        }

        public void AddLine(string text)
        {            
            _lineCollection.Add(text);
        }

        public void Save(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Save stats: неверное имя файла.");
                return;
            }
            var doc = new XmlDocument();
            doc.LoadXml("<Stats></Stats>");
           
            // If a line's attribute or element fails, it is logged and the loop continues with the
            // next line.
            foreach (var line in _lineCollection)
            {
                var node = doc.CreateElement("Line");
                var attr = doc.CreateAttribute("text");
                attr.Value = line;

                try
                {
                    if (node.Attributes != null) node.Attributes.Append(attr);
                }
                catch (Exception e)
                {
                    Log.WriteLog("Save stats:"+filename+". Ошибка типа атрибута. " + e);
                }

                try
                {
                    if (doc.DocumentElement != null) doc.DocumentElement.AppendChild(node);
                }
                catch (Exception e)
                {
                    Log.WriteLog("Xml document. Exception: Save stats:"+filename+". Элемент не создан. "+e);
                }
            }

            try
            {
                doc.Save(filename);
            }
            catch (Exception)
            {
                Log.WriteLog("Xml document. Exception: Save stats:" + filename + ". Cохранение файла не возможно.");
                throw;
            }
            
        }

        public void Load(string filename)
        {
            if (String.IsNullOrEmpty(filename))
            {
                Log.WriteLog("Save stats: неверное имя файла.");
                return;
            }

            var doc = new XmlDocument();

            try
            {
                // A missing or malformed file is logged and rethrown; Profile.LoadStats catches
                // it.
                doc.Load(filename);
            }
            catch (Exception)
            {
                Log.WriteLog("Xml document. Exception. Ошибка загрузки файла: " + filename);
                throw;
            }

            if (doc.DocumentElement != null)
            {
                var nodes = doc.DocumentElement.ChildNodes;
                foreach (XmlNode node in nodes)
                {
                    // Non-Line elements are ignored. A Line without a text attribute throws on the
                    // null attribute, which is logged before moving on.
                    try
                    {
                        if (node.Name == "Line")
                            
                            if (node.Attributes != null)
                            {
                                var text = node.Attributes["text"].Value;
                                AddLine(text);
                            }
                    }
                    catch (Exception e)
                    {
                        Log.WriteLog("Xml document. Exception: " + node.Name + ": Атрибут не найден. " + e);
                    }
                }
            }
        }
    }
}
