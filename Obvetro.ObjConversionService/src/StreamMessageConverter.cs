/*
 * Converts message bodies between streams and in-memory shapes. Incoming XML or JSON text becomes
 * a dictionary with lowercased keys, or a list of such dictionaries. Outgoing data can be a header
 * row followed by data rows, a dictionary, or name-value rows; it is wrapped under a root name and
 * written as compact JSON or as XML. Both outgoing entry points pick XML when the content type
 * contains "xml" and JSON otherwise. ConvertEnumerableToJsonObj builds every JSON result and
 * ConvertEnumerableToXmlWriter builds every XML result, and the streams they yield are in memory
 * and rewound to their start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Obvetro.ObjConversionService
{
	public class StreamMessageConverter
    {
        /// <summary>
        /// Reads the whole stream as UTF-8 and picks a parser from the first non-blank character:
        /// '&lt;' means XML, '[' means a JSON array, and anything else a JSON object. Each property
        /// value must be a scalar, since it is cast to JValue and a nested object or array makes
        /// that cast throw. Keys are lowercased, so two keys differing only in case make
        /// ToDictionary throw.
        /// </summary>
        public object ConvertStreamMessageToDictionary(Stream serializedData)
        {
            string jsonText = null;

            // Disposing the reader also disposes the caller's stream.
            using (StreamReader reader = new StreamReader(serializedData, Encoding.UTF8))
            {
                jsonText = reader.ReadToEnd().Trim(); 
            }


            if (jsonText.StartsWith("<"))//if payload is XML
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(jsonText);
                // SerializeXmlNode wraps the root in a property named after it, and XML text
                // becomes string values: <order><id>5</id></order> gives {"order":{"id":"5"}}, so
                // First.First below is the root's content {"id":"5"}.
                jsonText = JsonConvert.SerializeXmlNode(doc.DocumentElement);
                JToken element = JObject.Parse(jsonText).First.First;

                // If the first child has child elements of its own (text alone does not count), the
                // body is read as a list of records; otherwise the root's children form one record.
                if (doc.DocumentElement.FirstChild?.FirstChild is XmlElement)
                {
                    // For <rows><row><a>1</a></row><row><a>2</a></row></rows> the root's content
                    // is {"row":[...]}; stepping in once more reaches the repeated element, which
                    // is an array when it repeats and a single object when there is only one row.
                    element = element.First.First;

                    List<Dictionary<string, object>> returnList = new List<Dictionary<string, object>>();

                    // A single record is still returned as a one-item list, so callers get the
                    // same shape either way.
                    if (element is JArray)
                        (element as JArray).ToList().ForEach(o => returnList.Add((o as JObject).Properties().ToDictionary(p => p.Name.ToLowerInvariant(), p => (Object)((JValue)p.Value).Value)));
                    else
                        returnList.Add((element as JObject).Properties().ToDictionary(p => p.Name.ToLowerInvariant(), p => (Object)((JValue)p.Value).Value));

                    return returnList;
                }

                //Dictionary
                return ((JObject)element).Properties().ToDictionary(p => p.Name.ToLowerInvariant(), p => (Object)((JValue)p.Value).Value);
            }
            else if (jsonText.StartsWith("["))
            {//if payload is List<Dictionary>
                // Each array item must be a JSON object; the as-cast turns anything else into null
                // and the Properties call then throws.
                var array = JArray.Parse(jsonText);
                List<Dictionary<string, object>> returnList = new List<Dictionary<string, object>>();
                (array as IEnumerable<JToken>).ToList().ForEach(o => returnList.Add((o as JObject).Properties().ToDictionary(p => p.Name.ToLowerInvariant(), p => (Object)((JValue)p.Value).Value)));

                return returnList;
            }
            else
            {//if payload is Dictionary
                return JObject.Parse(jsonText).Properties().ToDictionary(p => p.Name.ToLowerInvariant(), p => (Object)((JValue)p.Value).Value);
            }
        }
        /// <summary>
        /// Chooses the format by substring, so "application/xml" and "text/XML" both give XML,
        /// while any other value, "json" included, gives compact JSON. A null contentType throws on
        /// IndexOf.
        /// </summary>
        public Stream ConvertEnumerableToMessage(object dataToSerialize, MessageConvertFormat convertFormat = MessageConvertFormat.List, string contentType = "json", string rootName = "response")
        {
            if (contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return ConvertEnumerableToXmlMessage(dataToSerialize, convertFormat, rootName);
            }
            return ConvertEnumerableToJsonMessage(dataToSerialize, convertFormat, rootName);            
        }
        public string ConvertObjectToJson(object input)
        {
            return JsonConvert.SerializeObject(input);
        }


        /// <summary>
        /// Routes exactly as ConvertEnumerableToMessage does, but returns a loaded XmlDocument or
        /// the JObject itself instead of a stream; an XmlDocument placed as a dictionary value is
        /// later embedded raw by the XML writer.
        /// </summary>
        public object ConvertEnumerableToSerializable(object dataToSerialize, MessageConvertFormat convertFormat = MessageConvertFormat.List, string contentType = "json", string rootName = "response")
        {
            if (contentType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) != -1)
            {
                XmlDocument result = new XmlDocument();
                result.XmlResolver = null;
                // The writer has already rewound its stream, so Load reads the document from the
                // start.
                result.Load(ConvertEnumerableToXmlWriter(dataToSerialize, convertFormat, rootName).BaseStream);
                return result;
            }
            return ConvertEnumerableToJsonObj(dataToSerialize, convertFormat, rootName);
        }

        /// <summary>
        /// Builds {rootName: data}. In the List and StringArray formats the first row holds column
        /// names and each later row becomes an object: [["Id","Name"],[1,"a"]] gives
        /// {"response":[{"id":1,"name":"a"}]}. An empty sequence makes First throw, and a row
        /// longer than the header indexes past propertyNames.
        /// </summary>
        private JObject ConvertEnumerableToJsonObj(object dataToSerialize, MessageConvertFormat convertFormat, string rootName)
        {
            JContainer data = null;

            if (convertFormat == MessageConvertFormat.List || convertFormat == MessageConvertFormat.StringArray)
            {
                object[] propertyNames = (dataToSerialize as IEnumerable<object[]>).First().ToArray();
                JArray jsonList = new JArray();

                (dataToSerialize as IEnumerable<object[]>).Skip(1).ToList().ForEach(d =>
                {
                    var obj = new JObject();
                    for (int i = 0; i < d.Length; i++)
                    {
                        if (d[i] is IEnumerable<object[]>)
                        {
                            // A cell holding rows of its own becomes an array of arrays, with each
                            // inner row kept positional and unnamed.
                            JArray subArray = new JArray((d[i] as IEnumerable<object[]>).Select(ai => new JArray(ai)));

                            obj.Add(new JProperty(propertyNames[i].ToString().ToLowerInvariant(), subArray));
                        }
                        else
                            obj.Add(new JProperty(propertyNames[i].ToString().ToLowerInvariant(), d[i]));
                    }

                    jsonList.Add(obj);
                });

                data = jsonList;
            }
            else if (dataToSerialize is Dictionary<string, object>)
            {
                // Enum values are written by name instead of by number; other values, null
                // included, go into JProperty unchanged.
                data = new JObject((dataToSerialize as Dictionary<string, object>).Select(d => (d.Value == null || !d.Value.GetType().IsEnum) ? new JProperty(d.Key.ToLowerInvariant(), d.Value) : new JProperty(d.Key.ToLowerInvariant(), d.Value.ToString())));
            }
            else
            {
                // Each row here is a [name, value] pair; a one-column row (Milestone's choices) is its own value.
                data = new JObject((dataToSerialize as IEnumerable<object[]>).Select(d => d.Length > 1 ? d : new[] { d[0], d[0] }).Select(d => (d[1] == null || !d[1].GetType().IsEnum) ? new JProperty(d[0].ToString().ToLowerInvariant(), d[1]) : new JProperty(d[0].ToString().ToLowerInvariant(), d[1].ToString())));
            }

            return new JObject(new JProperty(rootName, data));
        }

        /// <summary>
        /// Serializes without indentation into a new UTF-8 buffer that the caller reads from
        /// position zero.
        /// </summary>
        private Stream ConvertEnumerableToJsonMessage(object dataToSerialize, MessageConvertFormat convertFormat, string rootName)
        {
            JObject jsonMessage = ConvertEnumerableToJsonObj(dataToSerialize, convertFormat, rootName);

            return new MemoryStream(Encoding.UTF8.GetBytes(jsonMessage.ToString(Newtonsoft.Json.Formatting.None))) { Position = 0 };
        }

        private Stream ConvertEnumerableToXmlMessage(object dataToSerialize, MessageConvertFormat convertFormat, string rootName)
        {
            return ConvertEnumerableToXmlWriter(dataToSerialize, convertFormat, rootName).BaseStream;
        }

        /// <summary>
        /// Writes the whole message into a MemoryStream and returns the writer so its BaseStream
        /// can be read. The writer is left open because closing an XmlTextWriter also closes its
        /// stream.
        /// </summary>
        private XmlTextWriter ConvertEnumerableToXmlWriter(object dataToSerialize, MessageConvertFormat convertFormat, string rootName)
        {
            MemoryStream ms = new MemoryStream();
            XmlTextWriter messageWriter = new XmlTextWriter(ms, Encoding.UTF8);


            if (convertFormat == MessageConvertFormat.List || convertFormat == MessageConvertFormat.StringArray)
            {
                object[] propertyNames = (dataToSerialize as IEnumerable<object[]>).First().ToArray();

                messageWriter.WriteStartElement(rootName);
                // The item element name is the root name minus its last character, so "users"
                // gives <user> rows; an empty root name makes Substring throw.
                String arrayItemName = rootName.Substring(0, rootName.Length - 1);

                (dataToSerialize as IEnumerable<object[]>).Skip(1).ToList().ForEach(d =>
                {
                    messageWriter.WriteStartElement(arrayItemName.ToLowerInvariant());
                    // A null row still yields an empty item element, so the number of item
                    // elements matches the number of data rows.
                    if (d != null)
                    {
                        for (int i = 0; i < d.Length; i++)
                        {
                            var propName = propertyNames[i].ToString();
                            messageWriter.WriteStartElement(propName.ToLowerInvariant());
                            if (d[i] != null)
                            {
                                if (d[i] is IEnumerable<object[]>)
                                {
                                    // Nested rows are named the same way: a "Tags" column gives
                                    // <tag> elements whose cells are <tag_0>, <tag_1> and so on,
                                    // by position.
                                    String itemName = propName.Substring(0, propName.Length - 1);
                                    (d[i] as IEnumerable<object[]>).ToList().ForEach(si =>
                                    {
                                        messageWriter.WriteStartElement(itemName.ToLowerInvariant());
                                        for (int j = 0; j < si.Length; j++)
                                        {
                                            messageWriter.WriteStartElement((itemName + "_" + j).ToLowerInvariant());
                                            // As in the top-level cells: a null stays an empty element.
                                            if (si[j] != null)
                                                messageWriter.WriteValue(si[j] is Guid || si[j] is DBNull ? si[j].ToString() : si[j]);
                                            messageWriter.WriteEndElement();
                                        }
                                        messageWriter.WriteEndElement();
                                    });
                                }
                                else
                                {
                                    // Guid and DBNull go through ToString, and DBNull gives an
                                    // empty string and so an empty element; other values use
                                    // WriteValue's typed text conversion.
                                    messageWriter.WriteValue(d[i] is Guid || d[i] is DBNull ? d[i].ToString() : d[i]);
                                }
                            }
                            messageWriter.WriteEndElement();
                        }
                    }
                    messageWriter.WriteEndElement();
                });

                messageWriter.WriteEndElement();
            }
            else
            {
                messageWriter.WriteStartElement(rootName);

                // Outside the List and StringArray formats, each dictionary entry or [name, value]
                // row becomes one child element of the root.
                if (dataToSerialize is Dictionary<string, object>)
                {
                    (dataToSerialize as Dictionary<string, object>).ToList().ForEach(d =>
                    {
                        messageWriter.WriteStartElement(d.Key.ToLowerInvariant());
                        if (d.Value != null)
                        {
                            if (d.Value is XmlDocument)
                            {
                                // An XmlDocument value is inserted as its root element's markup,
                                // unescaped, nesting one message inside another.
                                messageWriter.WriteRaw((d.Value as XmlDocument).DocumentElement.OuterXml);
                            }
                            else if (d.Value.GetType().IsEnum)
                            {
                                messageWriter.WriteValue(d.Value.ToString());
                            }
                            else
                            {
                                messageWriter.WriteValue(d.Value);
                            }
                        }
                        messageWriter.WriteEndElement();
                    });
                }
                else
                {
                    (dataToSerialize as IEnumerable<object[]>).ToList().ForEach(d =>
                    {
                        // Unlike the JSON builder, which doubles a one-cell row, this path needs
                        // every row to have at least two cells and a string name in the first.
                        messageWriter.WriteStartElement((d[0] as string).ToLowerInvariant());
                        if (d[1] != null)
                        {
                            if (d[1] is XmlDocument)
                            {
                                messageWriter.WriteRaw((d[1] as XmlDocument).DocumentElement.OuterXml);
                            }
                            else if (d[1].GetType().IsEnum)
                            {
                                messageWriter.WriteValue(d[1].ToString());
                            }
                            else
                            {
                                messageWriter.WriteValue(d[1]);
                            }
                        }
                        messageWriter.WriteEndElement();
                    });
                }

                messageWriter.WriteEndElement();
            }

            messageWriter.Flush();
            // Rewinding here lets both ConvertEnumerableToXmlMessage and the XmlDocument load read
            // from the start without seeking themselves.
            messageWriter.BaseStream.Position = 0;

            return messageWriter;
        }
    }

    /// <summary>
    /// List and StringArray take the header-plus-rows path; every other member takes the
    /// key-value path.
    /// </summary>
    public enum MessageConvertFormat
    {
        /// <summary>
        /// The numbers are set explicitly, so reordering the members does not change what a stored
        /// or transmitted value means.
        /// </summary>
        List = 0,
        SingleObject = 1,
        AutoDetect = 2,
        None = 3,
        Wrapped = 4,
        Dictionary = 5,
        StringArray = 6
    }
}
