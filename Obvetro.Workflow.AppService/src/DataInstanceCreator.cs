/*
 * Builds a list of editable properties by reflecting over the attributes on DataInstance, then
 * reads and writes them as a DataInstance node in one or more XML config files. That list is
 * shared by every method and holds one DIProperty per attribute. LoadDataInstance fills the values
 * and records the update flag and ID. UpdateInstance needs that flag set, and WriteNewInstance
 * needs it cleared, which ClearAttributeValues does. Values are written through
 * CreatePropertyValue or UpdatePropertyValue, which pick the attribute or child-element form, and
 * GetPropValue reads either form back. Each write first copies every file to a backup, which
 * RollBackDIFiles restores.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.IO;

namespace Obvetro.Workflow.AppService
{
  public class DataInstanceCreator
    {
        /// <summary>
        /// These are the same DIProperty objects that GetProperties returns, so a caller that edits
        /// them changes what the next write produces.
        /// </summary>
        private DIPropertyList _propertyList;
        /// <summary>
        /// True only after LoadDataInstance has found the instance in every file. UpdateInstance
        /// requires it, WriteNewInstance refuses to run while it is set, and ClearAttributeValues
        /// resets it.
        /// </summary>
        private bool _updateInstance;
        /// <summary>
        /// Order matters. The first file seeds the name list and is loaded first, and later files
        /// override the values it gave.
        /// </summary>
        private string[] _dataInstanceConfigFiles;
        private string _defaultHostHeader;
        /// <summary>
        /// Compared to each config path by exact string equality, so it must be spelled the same
        /// way as the matching entry in the file array.
        /// </summary>
        private string _taskProcessorConfigFile;
        /// <summary>
        /// Nothing in this class sets it, so it stays false and RenderAsElement alone decides
        /// between the attribute and element forms.
        /// </summary>
        private bool renderAttributeOverride = false;

        /// <summary>
        /// Setting the list also sets the "ignorecontext" property to "no" when no non-blank
        /// hostheader arrives. If no "ignorecontext" property exists, the index stays -1 and the
        /// indexer throws.
        /// </summary>
        public DIPropertyList DIProperties
        {
            set
            {
                int hostHeaderIdx = -1;
                int currentIdx = 0;
                bool hostheaderReceived = false;

                // The given list replaces the one the constructor built. The setter changes no
                // value except the ignorecontext one.
                _propertyList = value;
                foreach (DIProperty p in _propertyList)
                {
                    if (p.Format == "ignorecontext")
                    {
                        // If more than one property has the format "ignorecontext", the last one's
                        // index is kept.
                        hostHeaderIdx = currentIdx;
                    }
                    // p.Value.ToString() throws when a hostheader property has a null Value.
                    if (p.Format == "hostheader" && !string.IsNullOrEmpty(p.Value.ToString().Trim()))
                    {
                        // A hostheader made only of spaces trims to empty, so it does not count as
                        // received.
                        hostheaderReceived = true;
                    }
                    currentIdx++;
                }
                if (!hostheaderReceived)
                {
                    // Example: ignorecontext at index 3 with a blank hostheader sets item 3's
                    // Value to "no", replacing whatever the caller put there.
                    _propertyList[hostHeaderIdx].Value = "no";
                }
            }
           
        }

        public DIPropertyList GetProperties()
        {
            // Sorts in place by Order. Properties whose attribute Order is 0 report 999, so they
            // sort last.
            SortProperty sp = new SortProperty("Order",false);
            DynamicComparer<DIProperty> dc = new DynamicComparer<DIProperty>(sp);
            // Sorting reorders the shared list, which also sets the order in which
            // WriteNewInstance emits attributes and child elements.
            _propertyList.Sort(dc.Compare);
            return _propertyList;
        }

        /// <summary>
        /// Both writes use this. A blank hostheader becomes this value in the task processor file,
        /// and a hostheader equal to it is dropped from the other files.
        /// </summary>
        public string DefaultHostHeader
        {
            get { return _defaultHostHeader; }
            set { _defaultHostHeader = value; }
        }

        public string TaskProcessorConfigFile
        {
            get { return _taskProcessorConfigFile; }
            set { _taskProcessorConfigFile = value; }
        }
 
        /// <summary>
        /// Set only by a successful LoadDataInstance. UpdateInstance finds the node whose id equals
        /// it exactly, with case counting.
        /// </summary>
        private string _updateID = string.Empty;
        /// <summary>
        /// Builds one DIProperty for each DataInstance property that carries a non-deprecated
        /// DIPropAttribute with a non-empty Format. Only the first attribute on each property is
        /// used.
        /// </summary>
        public DataInstanceCreator(string[] DataInstanceConfigFiles)
        {
            _propertyList = new DIPropertyList();
            _dataInstanceConfigFiles = DataInstanceConfigFiles;
            // Reflection reads only public properties. .NET does not promise their order, so the
            // list starts unsorted until GetProperties sorts it.
            System.Type type = typeof(DataInstance);
            PropertyInfo[] piList = type.GetProperties();

            foreach (PropertyInfo pi in piList)
            {
                // Passing false means attributes declared on an overridden base property are not
                // looked up.
                DIPropAttribute[] attbList = (DIPropAttribute[])pi.GetCustomAttributes(typeof(DIPropAttribute), false);
                if (attbList.Length > 0)
                {
                    if (!attbList[0].Deprecated)
                    {
                        if (attbList[0].Format.Length > 0)
                        {
                            // The new property's Value starts null until a load or a caller sets
                            // it.
                            DIProperty p = new DIProperty(attbList[0], pi.PropertyType);

                            // Every allowed-value attribute on the property is copied, not only
                            // the first one.
                            DIPropValAttribute[] attbValList = (DIPropValAttribute[])pi.GetCustomAttributes(typeof(DIPropValAttribute), false);
                            if (attbValList.Length > 0)
                            {
                                foreach (DIPropValAttribute attbVal in attbValList)
                                {
                                    DIPropertyValue pv = new DIPropertyValue(attbVal);
                                    p.AddValue(pv);
                                }

                            }
                            _propertyList.Add(p);
                        }
                    }
                }

            }
 
        }
        /// <summary>
        /// Returns "Success" or an error message; it throws only for a file that is not .config.
        /// Backups are taken before any checks, so an early return still overwrites the previous
        /// backups.
        /// </summary>
        public object WriteNewInstance()
        {
            // Stays "Success" unless a save fails. Every early return replaces it with its own
            // message.
            string result = "Success";
            foreach (string file in _dataInstanceConfigFiles)
            {
                // Checked inside the backup loop, so files listed before a bad name have already
                // been backed up when this throws.
                if (!file.EndsWith(".config"))
                {
                    throw new Exception("File name must be Datainstances.config");
                }
                try
                {
                    // Each file's backup overwrites the last one. RollBackDIFiles copies these
                    // .config.backup files back.
                    System.IO.File.Copy(file, file.Replace(".config", ".config.backup"), true);
                }
                catch (Exception)
                {
                    return ("Failed to backup file:" + file);

                }
            }

            // Checked only after the backups have been taken.
            if (_updateInstance)
            {

                return ("Cannot write new instance with existing instance loaded");
            }
            foreach (string file in _dataInstanceConfigFiles)
            {
                XmlDocument doc = new XmlDocument();
                
                if (!File.Exists(file))
                {
                    return ("File: " + file + " does not exist");
                }
                doc.Load(file);
            
                // Only DataInstance elements directly under a DataInstances root are checked.
                XmlNodeList dinodes = doc.SelectNodes("/DataInstances/DataInstance");
                // Only these four keys are checked for duplicates, compared case-insensitively. A
                // blank value never counts as a duplicate.
                string[] propList = new string[] { "id", "hostheader", "theme", "connection" };
                foreach (XmlNode n in dinodes)
                {
                    foreach (string s in propList)
                    {
                        // A null result means the node has neither an attribute nor a child
                        // element with that name.
                        if (GetPropValue(n, s) != null)
                        {
                            foreach (DIProperty p in _propertyList)
                            {
                                // Example: an existing node with id="Main" and a property id value
                                // of "main" returns "Cannot write duplicate id: main".
                                if (p.Format.Equals(s, StringComparison.CurrentCultureIgnoreCase) && p.Value != null)
                                {
                                    if (p.Value.ToString().Equals(GetPropValue(n, s), StringComparison.CurrentCultureIgnoreCase) && p.Value.ToString().Trim() != "")
                                    {
                                        return "Cannot write duplicate " + s + ": " + p.Value;
                                    }
                                }
                            }

                        }
                    }
                }
               
            }

            // All files were checked above before any is written. A save failure here is collected
            // into the result and does not stop the remaining files.
            foreach (string file in _dataInstanceConfigFiles)
            {
                // Each file is loaded again because the documents from the checking loop are not
                // kept.
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlNode datainstances = doc.SelectSingleNode("/DataInstances");
                // Takes the root's namespace so the new element joins the document's default
                // namespace rather than having none.
                XmlElement dinode = doc.CreateElement("DataInstance", doc.DocumentElement.NamespaceURI);

                foreach (DIProperty p in _propertyList)
                {
                    if (p.Required)
                    {
                        if (p.Value == null)
                        {
                            return ("Property: " + p.Format + " cannot be empty");
                        }
                    }
                    // Only hostheader values are rewritten per file. Every other value is written
                    // as it is.
                    object val = p.Value;
                    // The task processor file gets the default host header when the value is
                    // blank. The other files drop a value equal to the default, so each file is
                    // left empty in a different case.
                    if (p.Format == "hostheader")
                    {
                        if (file == _taskProcessorConfigFile)
                        {
                            if (p.Value.ToString().Trim().Length < 1)
                            {
                                val = _defaultHostHeader;
                            }
                        }
                        else
                        {
                            // Example: with a default of "abc", a value of "abc" becomes "" in an
                            // ordinary file and is then left out, while the task processor file
                            // keeps "abc".
                            if (p.Value.ToString().Trim() == _defaultHostHeader)
                            {
                                val = "";

                            }
                        }
                    }
                    else
                    {
                        // Applies only to properties other than hostheader, so a required
                        // hostheader can still be blank.
                        if (p.Required)
                        {
                            // val cannot be null here, because a required property with a null
                            // value has already returned above.
                            if (val.ToString().Trim().Length < 1)
                            {
                                return ("Property: " + p.Format + " cannot be empty");
                            }
                        }
                    }
                    // Blank values are left out entirely rather than written as empty attributes
                    // or elements.
                    if (val != null)
                    {
                        if (val.ToString().Trim().Length > 0)
                        {
                            CreatePropertyValue(ref dinode, p, ref doc, val.ToString());
                        }
                    }
                }


                try
                {
                    // The append shares the try with Save, so a failure in either is reported as a
                    // save failure for that file.
                    datainstances.AppendChild(dinode);

                    doc.Save(file);
                }
                catch (Exception e)
                {
                    // The first failure replaces "Success". Each later one is appended on its own
                    // line ending in CRLF.
                    if (result == "Success")
                    {
                        result = string.Empty;
                    }
                    result = result + ("Failed to save file: " + file + " Exception: " + e.Message + "\r\n");

                }
            }
            return result;

        }
        /// <summary>
        /// Returns only the IDs present in every file, sorted. A missing file returns a
        /// single-element array holding the error text instead.
        /// </summary>
        public string[] GetDataInstanceNames()
        {
            // Seeded from the first file only, so an ID that exists only in later files never
            // appears in the result.
            List<string> DIList = new List<string>();
            XmlDocument doc = new XmlDocument();
            if (!File.Exists(_dataInstanceConfigFiles[0]))
            {
                return (new string[] { "File: " + _dataInstanceConfigFiles[0] + " does not exist" });
            }
            doc.Load(_dataInstanceConfigFiles[0]);
            
            XmlNodeList dinodes = doc.SelectNodes("/DataInstances/DataInstance");
            foreach (XmlNode n in dinodes)
            {
                if (n.Attributes["id"] != null)
                {
                    DIList.Add(n.Attributes["id"].Value);
                }
            }

         
            // Each later file narrows the list to the IDs it also holds. Example: {A,B,C} in file
            // 1 and {B,C,D} in file 2 leave {B,C}.
            for (int i = 1; i < _dataInstanceConfigFiles.Length; i++)
            {
                XmlDocument doc2 = new XmlDocument();
                if (!File.Exists(_dataInstanceConfigFiles[i]))
                {
                    return (new string[] { "File: " + _dataInstanceConfigFiles[i] + " does not exist" });
                }
                doc2.Load(_dataInstanceConfigFiles[i]);
                List<string> DIList2 = new List<string>();
                XmlNodeList dinodes2 = doc2.SelectNodes("/DataInstances/DataInstance");
                foreach (XmlNode n in dinodes2)
                {
                    if (n.Attributes["id"] != null)
                    {
                         DIList2.Add(n.Attributes["id"].Value);
                    }
                }
                // Removals are gathered first and applied after the loop, because removing from a
                // List during foreach throws.
                List<string> remDIList = new List<string>();
                foreach (string s in DIList)
                {
                     if (!DIList2.Contains(s))
                     {
                        remDIList.Add(s);
                     }
                }
                foreach (string s in remDIList)
                {
                    DIList.Remove(s);
                }

            }
            // Uses the default string comparer, which is culture-sensitive.
            DIList.Sort();
            return DIList.ToArray();
        }
        /// <summary>
        /// Loads the properties from every file, with later files overriding earlier ones.
        /// Properties found in no file are reset to null. The update mode flag is set only when the
        /// instance appears in every file.
        /// </summary>
        public object LoadDataInstance(string name)
        {
            XmlDocument doc = new XmlDocument();
            int instanceCount = 0;
            List<string> changedProps = new List<string>();
            // Cleared at the start, so any failure return leaves the creator out of update mode.
            _updateInstance = false;
            if (!File.Exists(_dataInstanceConfigFiles[0]))
            {
                // This path returns a string array, while the other outcomes return a string, so
                // callers of this object-typed method must handle both.
                return (new string[] { "File: " + _dataInstanceConfigFiles[0] + " does not exist" });
            }
            doc.Load(_dataInstanceConfigFiles[0]);
            XmlNodeList dinodes = doc.SelectNodes("/DataInstances/DataInstance");
            foreach (XmlNode n in dinodes)
            {
                // The ID must match exactly, with case counting, unlike the case-insensitive
                // duplicate check in WriteNewInstance.
                if (n.Attributes["id"] != null && n.Attributes["id"].Value == name)
                {
                    // A second match in the first file means duplicate IDs.
                    if (instanceCount > 0)
                    {
                        return ("Cannot load datainstance: " + name + ". Found duplicate ID's...Big Problem!!!");
                    }

                    instanceCount++;
                    foreach (DIProperty p in _propertyList)
                    {
                        string val = GetPropValue(n, p.Format);
                        // An empty value never overwrites, so a file with an empty value keeps the
                        // value an earlier file gave.
                        if (val != null && ! string.IsNullOrEmpty(val))
                        {
                            p.Value = val;
                            if (!changedProps.Contains(p.Format))
                            {
                                changedProps.Add(p.Format);
                            }
                        }
                    }

                }
            }
            // Later files override earlier ones property by property. Example: theme="A" in file 1
            // and theme="B" in file 2 leave "B".
            for (int i = 1; i < _dataInstanceConfigFiles.Length; i++)
            {
                XmlDocument doc2 = new XmlDocument();
                if (!File.Exists(_dataInstanceConfigFiles[i]))
                {
                    return (new string[] { "File: " + _dataInstanceConfigFiles[i] + " does not exist" });
                }
                doc2.Load(_dataInstanceConfigFiles[i]);
                XmlNodeList dinodes2 = doc2.SelectNodes("/DataInstances/DataInstance");
                foreach (XmlNode n in dinodes2)
                {
                    if (n.Attributes["id"] != null && n.Attributes["id"].Value == name)
                    {
                        // instanceCount can exceed i only when one file already held the ID more
                        // than once. For example, with two matches in file 1 while i is 1, count 2
                        // is greater than 1.
                        if (instanceCount > i)
                        {
                            return ("Cannot load datainstance: " + name + ". Found duplicate ID's...Big Problem!!!");
                        }

                        instanceCount++;
                        foreach (DIProperty p in _propertyList)
                        {
                            string val = GetPropValue(n, p.Format);
                            if (val != null && ! string.IsNullOrEmpty(val))
                            {
                                p.Value = val;
                                if (!changedProps.Contains(p.Format))
                                {
                                    changedProps.Add(p.Format);
                                }
                            }
                        }

                    }
                }

            }

            // Without this reset, values from an earlier load or from caller edits would stay on
            // properties this instance does not set.
            foreach (DIProperty p in _propertyList)
            {
                if (!changedProps.Contains(p.Format))
                {
                    p.Value = null;
                }
            }
            
            // A count lower than the number of files means at least one file lacks the instance.
            // The properties have still been overwritten at this point.
            if (instanceCount < _dataInstanceConfigFiles.Length)
            {
                return ("Datainstance: " + name + " was not found in all files");
            }
            // The flag and the ID are set together, and only here.
            _updateInstance = true;
            _updateID = name;
            return "Success";
        }
        /// <summary>
        /// Returns the creator to new-instance mode. After a successful load, WriteNewInstance
        /// refuses to run until this is called.
        /// </summary>
        public void ClearAttributeValues()
        {

            foreach (DIProperty p in _propertyList)
            {
                p.Value = null;
            }
            _updateInstance = false;
            _updateID = string.Empty;
        }
        /// <summary>
        /// Rewrites the loaded instance in every file. Each file must contain exactly one node with
        /// that ID, and a null value removes the property.
        /// </summary>
        public object UpdateInstance()
        {
            string result = "Success";
            foreach (string file in _dataInstanceConfigFiles)
            {
                if (!file.EndsWith(".config"))
                {
                    throw new Exception("File name must be Datainstances.config");
                }
                try
                {
                    // As in WriteNewInstance, each call replaces the previous backup of every
                    // file.
                    System.IO.File.Copy(file, file.Replace(".config", ".config.backup"), true);
                }
                catch
                {
                    return ("Failed to backup file:" + file);

                }
            }

            // Checked after the backups, so a call with no instance loaded still replaces them.
            if (!_updateInstance)
            {

                return ("No instance data loaded");
            }


            foreach (string file in _dataInstanceConfigFiles)
            {
                XmlDocument doc = new XmlDocument();
               
                if (!File.Exists(file))
                {
                    return ("File: " + file + " does not exist");
                }
                doc.Load(file);
               
                XmlNodeList dinodes = doc.SelectNodes("/DataInstances/DataInstance");
                int occurcount =0;
                int occurval = 0;
                // Every node is scanned. The occurcount limit only stops counting, not the loop.
                for (int i = 0; i < dinodes.Count; i++)
                {
                    // Counting stops at 2, which is enough to detect duplicates. occurval keeps
                    // the index of the last match.
                    if (dinodes[i].Attributes["id"] != null && dinodes[i].Attributes["id"].Value == _updateID && occurcount < 2)
                    {
                        occurcount++;
                        occurval = i;
                    }

                }
                // Each file must hold exactly one node with the loaded ID: two matches and zero
                // matches each return their own message.
                if (occurcount > 1)
                {
                    return "Duplicate nodes found in file: " + file;
                }
                if (occurcount == 0)
                {
                    return "ID: " + _updateID + " not found in file: " + file;
                }
                
                foreach (DIProperty p in _propertyList)
                {
                    if (p.Required)
                    {
                        if (p.Value == null)
                        {
                            return ("Property: " + p.Format + " cannot be empty");
                        }
                    }
                    
                    object val = p.Value;
                    if (p.Format == "hostheader")
                    {
                        if (file == _taskProcessorConfigFile)
                        {
                            if (p.Value.ToString().Trim().Length < 1)
                            {
                                val = _defaultHostHeader;
                            }
                        }
                        else
                        {
                            if (p.Value.ToString().Trim() == _defaultHostHeader)
                            {
                                val = "";

                            }
                        }
                    }
                    else
                    {
                        if (p.Required)
                        {
                            if (val.ToString().Trim().Length < 1)
                            {
                                return ("Property: " + p.Format + " cannot be empty");
                            }
                        }
                    }
                    // The same matched node is reused for every property, at the index of its
                    // single match.
                    XmlNode dinode = dinodes[occurval];

                    // Unlike WriteNewInstance, a blank value that is not null is still written.
                    // For example, a hostheader cleared to "" in an ordinary file becomes an empty
                    // attribute or element rather than being removed.
                    if (val != null)
                    {
                        UpdatePropertyValue(ref dinode, p, ref doc, val.ToString());
                    }
                    else
                    {
                        DeletePropertyValue(ref dinode, p);
                    }
                    
                }
               

                try
                {
                    // Each file is saved on its own, so one failed save does not stop the rest.
                    doc.Save(file);
                }
                catch (Exception e)
                {
                    if (result == "Success")
                    {
                        result = string.Empty;
                    }
                    result = result + ("Failed to save file: " + file + " Exception: " + e.Message + "\r\n");

                }
            }
            return result;

        }

        /// <summary>
        /// Copies each backup over its config file. This undoes only the most recent write, since
        /// every write refreshes the backups first. Loaded values and the update flag stay as they
        /// are.
        /// </summary>
        public object RollBackDIFiles()
        {
            string result = "Success";
            foreach (string file in _dataInstanceConfigFiles)
            {
                try
                {
                    System.IO.File.Copy(file.Replace(".config", ".config.backup"), file,true);
                }
                catch (Exception e)
                {
                    if (result == "Success")
                    {
                        result = string.Empty;
                    }
                    result = result + ("Failed to save file: " + file + " Exception: " + e.Message + "\r\n");

                }
            }
            return result;
        }

        /// <summary>
        /// An attribute takes precedence over a child element. For a child, its first CDATA section
        /// is returned unescaped; otherwise its InnerXml is returned. Returns null when neither
        /// exists.
        /// </summary>
        public string GetPropValue(XmlNode n, string propname)
        {
            string result = null;
      
            // When a node has both an attribute and a child element with this name, the attribute
            // wins.
            if (n.Attributes[propname] != null)
            {
                result = n.Attributes[propname].Value;

            }
            else
            {
                if (n.HasChildNodes)
                {
                    // propname is used directly as an XPath step, so it has to be a valid XML
                    // name.
                    string xpath = "./" + propname;
                    XmlNode child = n.SelectSingleNode(xpath);
                    if (child != null)
                    {
                        // Only the first child is checked for CDATA. Otherwise InnerXml returns
                        // the markup as it stands, so an element holding "a &amp; b" is read as "a
                        // &amp; b", while a CDATA section holding "a & b" is read as "a & b".
                        if (child.HasChildNodes && child.ChildNodes[0] is XmlCDataSection)
                        {
                            result = ((XmlCDataSection)child.ChildNodes[0]).Value;
                        }
                        else
                        {
                            result = child.InnerXml;
                        }
                    }
                    
                }
            }
            return result;
        }

        // The element form of a value. A value with '<' or '&' goes in a CDATA section, which is
        // read back as it is; others stay plain element text.
        private static XmlElement NewValueElement(DIProperty dip, XmlDocument doc, string val)
        {
            // Uses the root's namespace, as new DataInstance elements do.
            XmlElement newele = doc.CreateElement(dip.Format, doc.DocumentElement.NamespaceURI);
            // Setting InnerXml parses the text as markup. Without '<' or '&' the parsed text
            // equals the input, so it reads back unchanged. Example: "R&D" is stored in a CDATA
            // section instead.
            if (val.IndexOfAny(new char[] { '<', '&' }) == -1)
                newele.InnerXml = val;
            else
                newele.AppendChild(doc.CreateCDataSection(val));
            return newele;
        }

        public void CreatePropertyValue(ref XmlElement ele, DIProperty dip, ref XmlDocument doc, string val)
        {
            if (dip.RenderAsElement && (renderAttributeOverride == false))
            {
                ele.AppendChild(NewValueElement(dip, doc, val));
            }
            else
            {
                // SetAttribute escapes the text and replaces any existing attribute of the same
                // name.
                ele.SetAttribute(dip.Format, val);
               
            }
        }
        /// <summary>
        /// Removes any existing element or attribute of the same name, then writes the value in the
        /// configured form. This converts between the attribute and element forms.
        /// </summary>
        public void UpdatePropertyValue(ref XmlNode n, DIProperty dip, ref XmlDocument doc, string val)
        {
            if (dip.RenderAsElement && (renderAttributeOverride == false))
            {
                string xpath = "./" + dip.Format;
                XmlNodeList eleList = n.SelectNodes(xpath);
                // More than one child element with this name throws, and the message uses the
                // node's id attribute.
                if (eleList.Count > 1)
                {
                    throw new Exception("Datainstance, " + n.Attributes["id"].Value + "has more than one node named, " + dip.Format);
                }
                if (eleList.Count == 1)
                {
                    n.RemoveChild(eleList[0]);
                }
                // The new element is appended last, so an updated property moves to the end of the
                // node's children.
                n.AppendChild(NewValueElement(dip, doc, val));
                if (n.Attributes[dip.Format] != null)
                {
                    n.Attributes.RemoveNamedItem(dip.Format);
                }

            }
            else
            {

                string xpath = "./" + dip.Format;
                XmlNodeList eleList = n.SelectNodes(xpath);
                if (eleList.Count > 1)
                {
                    throw new Exception("Datainstance, " + n.Attributes["id"].Value + "has more than one node named, " + dip.Format);
                }
                if (eleList.Count == 1)
                {
                    n.RemoveChild(eleList[0]);
                }
                if (n.Attributes[dip.Format] != null)
                {
                    n.Attributes.RemoveNamedItem(dip.Format);
                }
                // The attribute has no namespace and is matched by its plain name, which is how
                // GetPropValue looks it up.
                XmlAttribute newattb = doc.CreateAttribute(dip.Format);
                newattb.Value = val.ToString();
                // Appended after the old attribute was removed, so the updated attribute moves to
                // the end.
                n.Attributes.Append(newattb);

            }
        }

        /// <summary>
        /// Removes both the attribute and the element form. Like UpdatePropertyValue, it throws
        /// when the node has more than one element with this name.
        /// </summary>
        public void DeletePropertyValue(ref XmlNode n, DIProperty dip)
        {
            if (n.Attributes[dip.Format] != null)
            {
                n.Attributes.RemoveNamedItem(dip.Format);
            }
            string xpath = "./" + dip.Format;
            XmlNodeList eleList = n.SelectNodes(xpath);
            if (eleList.Count > 1)
            {
                throw new Exception("Datainstance, " + n.Attributes["id"].Value + "has more than one node named, " + dip.Format);
            }
            if (eleList.Count == 1)
            {
                n.RemoveChild(eleList[0]);
            }
        }
        
    }
    /// <summary>
    /// Pairs the read-only metadata of one DIPropAttribute with a mutable Value. Every metadata
    /// getter reads straight through to the attribute.
    /// </summary>
    public class DIProperty : ICloneable
    {
        private DIPropAttribute _attb;
        
        private DIPropertyValueList _valList;
        private System.Type _type;
        /// <summary>
        /// Loads store strings here. Writes use ToString, so a caller may set another type and it
        /// is written as its text.
        /// </summary>
        private Object _value;
        public DIProperty(DIPropAttribute Attb,Type Type)
        {
            _attb = Attb;
            _type = Type;
            _valList = new DIPropertyValueList();
        }


        public string Description
        {
            get { return _attb.Description; }
        }

        public string Format
        {
            get { return _attb.Format; }
        }
        public string Default
        {
            get { return _attb.Default; }
        }
        public bool Deprecated
        {
            get { return _attb.Deprecated; }
        }
        public bool Required
        {
            get { return _attb.Required; }
        }
        public DIPropertyValueList ValList
        {
            get { return _valList; }
        }

        public System.Type ValType
        {
            get { return _type; }
        }

        public object Value
        {
            get { return _value; }
            set { _value = value; }
        }


        /// <summary>
        /// An Order of 0 is read as unset and becomes 999, so it sorts after all explicit orders.
        /// </summary>
        public int Order
        {
            get
            {
                if (_attb.Order != 0)
                {
                    return _attb.Order;
                }
                else
                {
                    return 999;
                }
            }
        }

        public bool RenderAsElement
        {
            get
            {
                return _attb.RenderAsElement;
            }
        }

    
        /// <summary>
        /// Adds one allowed value. The constructor of DataInstanceCreator calls this once for each
        /// DIPropValAttribute on the property.
        /// </summary>
        public void AddValue(DIPropertyValue DIValue)
        {
            _valList.Add(DIValue);
        }
        #region ICloneable Members

        /// <summary>
        /// Shallow copy: the clone shares the attribute and the value list with the original.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
            
        }

        #endregion
    }
    /// <summary>
    /// A read-only view of one DIPropValAttribute, giving an allowed value and its description.
    /// </summary>
    public class DIPropertyValue
    {
        private DIPropValAttribute _attbVal;

        public DIPropertyValue(DIPropValAttribute AttbVal)
        {
            _attbVal = AttbVal;
        }
        public string Description
        {
            get 
            {
                return _attbVal.Description;
            }
        }
        public string Value
        {
            get
            {
                return _attbVal.Value;
            }
        }


    }

    /// <summary>
    /// A plain List of DIProperty. Its Sort with a comparison is what GetProperties uses.
    /// </summary>
    public class DIPropertyList : List<DIProperty>
    {
        public DIPropertyList()
        { }  
    }
    
}
