/*
 * Turns an HTML form fragment into server-control markup. The constructor wraps the source in one
 * root element, runs it through SGMLReaderHelper to get well-formed XML, and loads that into an
 * XmlDocument. getiAppproveForm then makes three passes over that shared document, in order:
 * inputs, textareas, selects. Each pass swaps every matched element in place for a fragment built
 * by one of the make* methods. Radio and checkbox inputs that share a list ID are merged into one
 * list control, and colRadios and colCheckboxes record the IDs already merged. The result is the
 * root's inner XML, with CDATA markers and the placeholder namespace declarations removed by
 * string replacement.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Security.Principal;
using Obvetro.Workflow.AppService.FormBuilder;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Web.Security;
using Obvetro.ObjConversionService;

using MongoDB.Driver;
using MongoDB.Bson;
using Obvetro.DataService;

namespace Obvetro.Workflow.AppService.FormBuilder
{
    /// <summary>
    /// Holds one parsed form for the life of the instance, so getiAppproveForm rewrites xDoc in
    /// place and is meant to run once per instance.
    /// </summary>
    public class HTMLFormConverter
    {

        /// <summary>
        /// The document every conversion pass reads and changes; the make* methods also create
        /// fragments from it so they can be inserted there.
        /// </summary>
        protected XmlDocument xDoc;
        protected XmlElement root;
        /// <summary>
        /// List IDs (as returned by GetListID) of radio groups already turned into a radio list, so
        /// later buttons of the same group are skipped.
        /// </summary>
        protected System.Collections.ArrayList colRadios;
        protected System.Collections.ArrayList colCheckboxes;
        protected string cleanHTML = "";
        /// <summary>
        /// Parser messages from SGMLReaderHelper for the last clean; filled by the constructor.
        /// </summary>
        public string errors = "";
        /// <summary>
        /// The HTML exactly as passed in, before wrapping and cleaning.
        /// </summary>
        public string sourceHTML = "";
        /// <summary>
        /// Supplies Token and FormID to the question lookup in IsNewQuestion.
        /// </summary>
        private FormPage _formpage;

        public HTMLFormConverter(string htmlSource, FormPage formpage)
        {
            // Create the xmlDoc
            sourceHTML = htmlSource;
            // LoadXml needs exactly one document element, and getiAppproveForm selects
            // //iapproveform to unwrap the output again.
            htmlSource = "<iapproveform>" + htmlSource + "</iapproveform>";
            cleanHTML = getCleanHTML(htmlSource);
            xDoc = new XmlDocument();
            // Keeps the whitespace text between elements so the output layout follows the source.
            xDoc.PreserveWhitespace = true;
            // If the cleaned string is still not well-formed, LoadXml throws XmlException, and
            // nothing here catches it, so the constructor fails.
            xDoc.LoadXml(cleanHTML);
            root = xDoc.DocumentElement;
            colRadios = new System.Collections.ArrayList();
            colCheckboxes = new System.Collections.ArrayList();
            _formpage = formpage;

        }

        /// <summary>
        /// Returns true only when GetQuestionByClientID returns without throwing; an empty clientid
        /// or any exception from the lookup gives false.
        /// </summary>
        private bool IsNewQuestion(string clientid)
        {
            Question.QuestionService service = new Question.QuestionService(_formpage.Token);
            bool theanswer = false;
            if (clientid != string.Empty)
            {
                try
                {
                    Question dr = service.GetQuestionByClientID(clientid, _formpage.FormID);
                    // The returned question is not examined; reaching this line is the only test.
                    theanswer = true;
                }
                catch { }
            }
            return theanswer;
        }


        /// <summary>
        /// Each pass runs its own XPath query over the document as the previous pass left it.
        /// </summary>
        public string getiAppproveForm()
        {
            convertInputs(false, false);
            convertTextAreas(false, false);
            convertSelectLists(false, false);
            // Output the XML
            xDoc.Normalize();
            // The replacements act on the serialized text, so CDATA sections keep their content
            // but lose their markers, and the xmlns declarations the make* methods add to every
            // generated element are removed.
            return xDoc.SelectSingleNode("//iapproveform").InnerXml.Replace("<![CDATA[", "").Replace("]]>", "").Replace("xmlns:fc=\"junk\"", "").Replace("xmlns:asp=\"junk\"", "");
        }

        /// <summary>
        /// Convert all input nodes of type "text" into TextBoxes, buttons into ButtonForms
        /// </summary>
        private void convertInputs(bool createnew, bool deleteold)
        {

            XmlNodeList nds = root.SelectNodes("//input");
            int count = nds.Count;
            string clientid = string.Empty;

            foreach (XmlNode xNode in nds)
            {
                XmlDocumentFragment xmlNewDocFrag = xDoc.CreateDocumentFragment();
                string _type = "";
                try
                {
                    // With no type attribute the indexer yields null and the access throws; the
                    // empty catch leaves _type as "", so the input becomes a text box.
                    _type = xNode.Attributes["type"].Value;
                }
                catch { }

                // Lower-casing lets type="Radio" or "CHECKBOX" match; types not listed (hidden,
                // password, etc.) leave the fragment empty.
                switch (_type.ToLower())
                {
                    case "":
                        xmlNewDocFrag.InnerXml = makeTextBox(xNode);
                        break;
                    case "text":
                        xmlNewDocFrag.InnerXml = makeTextBox(xNode);
                        break;
                    case "button":
                        xmlNewDocFrag.InnerXml = makeButton(xNode);
                        break;
                    case "submit":
                        xmlNewDocFrag.InnerXml = makeButton(xNode);
                        break;
                    case "file":
                        xmlNewDocFrag.InnerXml = makeFile(xNode);
                        break;
                    case "radio":
                        // Every button of a group maps to the same list ID; only the first one met
                        // builds the whole list, and the ones met later find their ID recorded and
                        // leave the fragment empty.
                        clientid = GetListID(xNode);
                        if (this.colRadios.Contains(clientid))
                        {
                            break;
                        }

                        xmlNewDocFrag.InnerXml = convertList(xNode, _listType.radio);
                        this.colRadios.Add(clientid);
                        break;

                    case "checkbox":
                        clientid = GetListID(xNode);
                        if (!this.colCheckboxes.Contains(clientid))
                        {
                            xmlNewDocFrag.InnerXml = convertList(xNode, _listType.checkbox);
                            this.colCheckboxes.Add(clientid);
                        }
                        break;

                }


                // An empty fragment means a type that was not handled, a group already merged, or
                // a make* method that failed, and in each case the original element stays.
                if (xmlNewDocFrag.InnerXml != "")
                {
                    xNode.ParentNode.ReplaceChild(xmlNewDocFrag, xNode);

                }
            }
        }

        /// <summary>
        /// Example: id "F1_Q12_3" gives start 2 (the "_Q") and the next "_" at 6, so the result is
        /// "_Q12"; with no "_Q", "abc_d" gives "abc". An empty id gives "", and a missing id
        /// attribute throws to the caller.
        /// </summary>
        private static string GetListID(XmlNode inputNode)
        {
            string returnString = string.Empty;
            string id = inputNode.Attributes["id"].Value;
            int tempStart = id.IndexOf("_Q");
            if (tempStart == -1) tempStart = 0;
            // The check avoids calling IndexOf with a start index past the end, which would throw.
            int tempEnd = tempStart < id.Length ? id.IndexOf("_", tempStart + 1) : -1;
            if (tempEnd == -1) tempEnd = id.Length;
            return id.Substring(tempStart, tempEnd - tempStart);
        }

        private void convertTextAreas(bool createnew, bool deleteold)
        {
            XmlNodeList nds = root.SelectNodes("//textarea");
            int count = nds.Count;

            foreach (XmlNode xNode in nds)
            {
                XmlDocumentFragment xmlNewDocFrag = xDoc.CreateDocumentFragment();
                // Each textarea is replaced by whatever makeMulitLineTextBox returns.
                xmlNewDocFrag.InnerXml = makeMulitLineTextBox(xNode);
                xNode.ParentNode.ReplaceChild(xmlNewDocFrag, xNode);

            }
        }

        private void convertSelectLists(bool createnew, bool deleteold)
        {
            XmlNodeList nds = root.SelectNodes("//select");
            int count = nds.Count;
            foreach (XmlNode xNode in nds)
            {
                XmlDocumentFragment xmlNewDocFrag = xDoc.CreateDocumentFragment();
                xmlNewDocFrag.InnerXml = makeDropDown(xNode);
                xNode.ParentNode.ReplaceChild(xmlNewDocFrag, xNode);
            }
        }


        /// <summary>
        /// Builds a list control from the first radio or checkbox of a group, then turns it and
        /// every other input with the same list ID into ListItems inside that control, removing
        /// those other inputs from the document.
        /// </summary>
        private string convertList(XmlNode firstItem, _listType listType)
        {
            string listID = GetListID(firstItem);


            try
            {

                XmlDocumentFragment xmlNewDocFrag = xDoc.CreateDocumentFragment();
                switch (listType)
                {

                    case _listType.radio:
                        xmlNewDocFrag.InnerXml = makeRadioList(firstItem);
                        break;
                    case _listType.checkbox:
                        xmlNewDocFrag.InnerXml = makeCheckboxList(firstItem);
                        break;
                }




                #region original XML Inputs

                XmlDocumentFragment xmlNewDocFrag2 = xDoc.CreateDocumentFragment();
                xmlNewDocFrag2.InnerXml = makeListItem(firstItem);
                // FirstChild is the list element produced above; if makeRadioList or
                // makeCheckboxList returned "", it is null and the append throws into the catch
                // below.
                xmlNewDocFrag.FirstChild.AppendChild(xmlNewDocFrag2);
                // Quotes are stripped so the ID cannot end the XPath string literal. contains() is
                // only a first filter: "_Q1" also matches "_Q12", hence the exact GetListID test
                // below.
                XmlNodeList nds = root.SelectNodes("//input[@id[contains(.,'" + listID.Replace("'", "") + "')]]");

                foreach (XmlNode xNode2 in nds)
                {
                    // Comparing OuterXml skips the first item, which is already added; another
                    // input whose markup is exactly the same is skipped as well.
                    if (firstItem.OuterXml != xNode2.OuterXml && GetListID(xNode2) == listID)
                    {
                        XmlDocumentFragment xmlNewDocFrag3 = xDoc.CreateDocumentFragment();
                        xmlNewDocFrag3.InnerXml = makeListItem(xNode2);
                        xmlNewDocFrag.FirstChild.AppendChild(xmlNewDocFrag3);
                        xNode2.ParentNode.RemoveChild(xNode2);
                    }
                }

                #endregion


                // A fragment's OuterXml is the markup of its children, here the single list
                // element with its items.
                return xmlNewDocFrag.OuterXml;
            }

            catch (Exception ex)
            {
                string test = ex.Message;
                // On any failure the caller gets "" and leaves the first input in place.
                return string.Empty;
            }

        }

        #region make Runtime objects

        /// <summary>
        /// Copies every source attribute except id, type and name onto an FTextBox. A missing id
        /// makes the indexer return null and the access throw, giving "".
        /// </summary>
        private string makeTextBox(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                // The prefix must be declared for the fragment parser to accept this markup;
                // getiAppproveForm strips the declaration from the final output.
                htmlout = "<fc:FTextBox id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:fc=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name")
                    {
                        // Escaping turns quotes, ampersands and angle brackets into entities so a
                        // value cannot end the attribute or the tag.
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
            }
            catch
            {
                htmlout = string.Empty;
            }
            return htmlout;
        }

        /// <summary>
        /// Only attributes are carried over; text between the textarea tags is not copied onto the
        /// control.
        /// </summary>
        private string makeMulitLineTextBox(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<fc:FTextBox id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" TextMode=\"MultiLine\" runat=\"server\" xmlns:fc=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        private string makeButton(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<asp:Button id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:asp=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        /// <summary>
        /// Keeps a plain HTML file input, including its name, and drops any source runat so the
        /// attribute is written once.
        /// </summary>
        private string makeFile(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<input type=\"file\" id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "runat")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }
        /// <summary>
        /// Produces a single RadioButton control from one input, using the same attribute filter as
        /// the text box.
        /// </summary>
        private string makeRadio(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<asp:RadioButton id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:asp=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        private string makeCheckbox(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<asp:CheckBox id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:asp=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        /// <summary>
        /// value is left off the list itself because the first input's value is written as that
        /// input's ListItem in convertList.
        /// </summary>
        private string makeRadioList(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<fc:FRadioButtonList id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:fc=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name" && a.Name != "value")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }

                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        private string makeCheckboxList(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<fc:FCheckBoxList id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:fc=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name" && a.Name != "value")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }

                htmlout += "/>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        /// <summary>
        /// The control markup is parsed into a fragment first so each child of the select can be
        /// appended as a ListItem before it is serialized again.
        /// </summary>
        private string makeDropDown(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<fc:FDropDownList id=\"" + EscapeXml(sourceXMLNode.Attributes["id"].Value) + "\" runat=\"server\" xmlns:fc=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "name" && a.Name != "value")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += "/>";
                XmlDocumentFragment xmlNewDocFrag = xDoc.CreateDocumentFragment();
                xmlNewDocFrag.InnerXml = htmlout;


                #region move children to inside the listbox

                XmlNode dropdownNode = xmlNewDocFrag.FirstChild;


                // With whitespace preserved, text nodes between options come here too; their
                // Attributes is null, so makeListItem throws internally and returns "", and
                // appending that empty fragment adds nothing.
                foreach (XmlNode li in sourceXMLNode.ChildNodes)
                {
                    XmlDocumentFragment xmlItem = xDoc.CreateDocumentFragment();
                    xmlItem.InnerXml = makeListItem(li);
                    dropdownNode.AppendChild(xmlItem);

                }


                #endregion

                htmlout = xmlNewDocFrag.InnerXml;
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        /// <summary>
        /// Item text is the node's inner text, or else its value attribute: &lt;option
        /// value="3"&gt;Three&lt;/option&gt; gives a ListItem with value="3" and text Three, and a
        /// radio input with value="Y" gets text Y. If there is no text and no value, the indexer
        /// returns null and the call fails, giving "".
        /// </summary>
        private string makeListItem(XmlNode sourceXMLNode)
        {
            string htmlout = "";
            try
            {
                htmlout = "<asp:ListItem xmlns:asp=\"junk\"";
                foreach (XmlAttribute a in sourceXMLNode.Attributes)
                {
                    if (a.Name != "id" && a.Name != "type" && a.Name != "runat" && a.Name != "name")
                    {
                        htmlout += " " + a.Name + "=\"" + EscapeXml(a.Value) + "\"";
                    }
                }
                htmlout += ">";
                htmlout += EscapeXml(sourceXMLNode.InnerText != "" ? sourceXMLNode.InnerText : sourceXMLNode.Attributes["value"].Value);
                htmlout += "</asp:ListItem>";
            }
            catch (Exception ex)
            {
                string test = ex.Message;
                htmlout = string.Empty;
            }
            return htmlout;
        }

        #endregion

        private static string EscapeXml(string value)
        {
            // Replaces <, >, &, " and ' with their XML entities.
            return System.Security.SecurityElement.Escape(value);
        }

        private string getCleanHTML(string dirtyHTML)
        {
            string result = "";
            try
            {
                SGMLReaderHelper readerhelper = new SGMLReaderHelper();
                // The SGML reader parses loose HTML and writes it back as well-formed XML; its
                // messages are kept in errors.
                result = readerhelper.ProcessString(dirtyHTML);
                errors = readerhelper.Errors;
            }
            catch (Exception ex)
            {
                // Failures reach the constructor, which then fails before any document is loaded.
                throw ex;
            }
            return result;
        }

        /// <summary>
        /// Chooses which list container convertList builds.
        /// </summary>
        private enum _listType
        {
            radio,
            checkbox,
            dropdown
        }
    }

}
