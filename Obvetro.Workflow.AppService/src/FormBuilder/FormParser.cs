/*
 * Converts a form's layout HTML into an XML document and keeps it in _xDoc, then works on that one
 * document in place. ImportQuestions creates Question and QuestionChoice records for the inputs,
 * textareas, selects, radio groups and checkbox groups it finds, and renames each imported control
 * so its name equals the question's ClientID. GetFormValues reads posted values into
 * InstanceTaskData items. ValidateForm and FillFromInstance write values and validation messages
 * back into _xDoc, and GetFormDisplayHTML returns the edited markup. Each LoadHTML call replaces
 * _xDoc and _root, so every later call works on the most recently loaded layout.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Threading;
using System.Globalization;

using Obvetro.Workflow.AppService.FormBuilder.FormControls;

namespace Obvetro.Workflow.AppService.FormBuilder
{

	/// <summary>
	/// Parses form layout HTML into questions, and fills and validates form values.
	/// </summary>
	public class FormParser
	{
		/// <summary>
		/// Translates the validation messages and the fallback "Undefined" labels that are used by
		/// the select and list imports.
		/// </summary>
		private Common.Localizer _localizer;
        protected enum BindType { Request, Database }
        /// <summary>
        /// The member names are lowercase because ImportList puts ToString() of the value straight
        /// into an XPath test on the type attribute, which must match the HTML value exactly
        /// ("radio", "checkbox").
        /// </summary>
        protected enum _listType { radio, checkbox, dropdown }
        protected System.Collections.ArrayList _colRadios;
        protected System.Collections.ArrayList _colCheckboxes;

		/// <summary>
		/// Supplies the token for every service, the form and page ids that new questions are
		/// stamped with, and the Questions list that filling, validation and dynamic options
		/// iterate.
		/// </summary>
		private FormPage _formpage;
		/// <summary>
		/// Parsed layout wrapped in a single root element; the import, fill and validate methods
		/// all edit this document rather than the HTML strings.
		/// </summary>
		private XmlDocument _xDoc;
		private XmlElement _root;
		/// <summary>
		/// Overwritten on every load with the error text the SGML reader collected while repairing
		/// the HTML.
		/// </summary>
		public string errors ="";
		/// <summary>
		/// Raw HTML as passed to LoadHTML; when it is empty, the dynamic option generation step is
		/// skipped.
		/// </summary>
		private string _layoutHTML = string.Empty;
		/// <summary>
		/// The raw HTML wrapped in the root element, with the listed uppercase tags lowered so the
		/// lowercase XPath queries find them.
		/// </summary>
		private string _htmlSource = string.Empty;
		private string _cleanHTML = string.Empty;
		/// <summary>
		/// Starts at 1 and rises once per created question. Adding it to the number of existing
		/// questions gives each new question the next ordinal: with 3 existing questions, the first
		/// new one gets 4 and the second gets 5. It is never reset, so repeated imports on one
		/// instance keep counting up.
		/// </summary>
		private int _newquestioncount = 1;

		private Question.QuestionService _questionservice;
		private QuestionChoice.QuestionChoiceService _questionchoiceservice;
		private QuestionAttributeService _questionAttrService;


		/// <summary>
		/// Constructor for obvetro forms (iapprove)
		/// </summary>
		/// <param name="formPage"></param>
		public FormParser(FormPage formPage)
		{
			// _formpage is set before LoadHTML because GetDefaultHTML and MakeDynamicQuestions
			// both read it during the load.
			_formpage = formPage;
			_questionservice = new Question.QuestionService(formPage.Token);
			_questionchoiceservice = new QuestionChoice.QuestionChoiceService(_formpage.Token);
			_questionAttrService = new QuestionAttributeService(_formpage.Token);
			_localizer = new Common.Localizer(_formpage.Token);
			// A stored layout wins; otherwise a default table layout is generated from the page's
			// questions, so _xDoc always exists once construction finishes.
			if(_formpage.Layout != string.Empty)
			{
				LoadHTML(_formpage.Layout);
			}
			else
			{
				LoadHTML(GetDefaultHTML());
			}
		}

		/// <summary>
		/// Constructor for 3rd party forms with only layout
		/// </summary>
		/// <param name="formPage"></param>
		/// <param name="SourceHTML"></param>
		public FormParser(FormPage formPage, string SourceHTML)
		{
			// Loads the supplied HTML as is and ignores any layout stored on the page.
			_formpage = formPage;
			_questionservice = new Question.QuestionService(formPage.Token);
			_questionchoiceservice = new QuestionChoice.QuestionChoiceService(_formpage.Token);
			_questionAttrService = new QuestionAttributeService(_formpage.Token);
			_localizer = new Common.Localizer(_formpage.Token);
			LoadHTML(SourceHTML);

		}

		/// <summary>
		/// Imports questions from blank form
		/// </summary>
		/// <param name="SourceHTML"></param>
		/// <returns>Obvetro-styled form html for display/editing</returns>
		public string ImportQuestions(string SourceHTML)
		{
			//ImportQuestions, 
			LoadHTML(SourceHTML);
			// The order decides the ordinals: all new text-like inputs are numbered first, then
			// textareas, selects, radio groups and checkbox groups, whatever their positions in
			// the layout. ImportInputs skips radios and checkboxes so that the two ImportList
			// passes can group them.
			ImportInputs();
			ImportTextAreas();
			ImportSelects();
			ImportList(FormParser._listType.radio);
			ImportList(FormParser._listType.checkbox);
			//return updated Layout
			return GetFormDisplayHTML();
		}

		/// <summary>
		/// Imports textbox and checkbox inputs
		/// </summary>
		private void ImportInputs()
		{
            // Filled from id if present, else from name; the question is matched and created under
            // this value.
            string clientID = string.Empty;
            _colRadios = new ArrayList();
            _colCheckboxes = new ArrayList();
            
            XmlNode new_node = null;
			// Matches every input, including radios, checkboxes and buttons; the type switch below
			// decides which ones become questions.
			XmlNodeList inputList = _root.SelectNodes("//input");
	
			foreach(XmlNode control in inputList) 
			{
				//get id
				if(control.Attributes["id"] != null && control.Attributes["id"].Value != string.Empty)
				{
					clientID = control.Attributes["id"].Value;
				}
				else if(control.Attributes["name"] != null && control.Attributes["name"].Value != string.Empty)
				{
					clientID = control.Attributes["name"].Value;
				}
				
				// Controls whose client id already belongs to a question on this form are left
				// untouched, which makes re-importing the same layout add only new controls.
				if(clientID == string.Empty || IsNewQuestion(clientID))
				{

					// get control type
					string cntrlType = "";
					// A custom type attribute, when present, overrides the HTML type. This is how
					// kinds that HTML lacks, such as "displaylabel", are declared on a plain
					// input.
					XmlAttribute inputType = control.Attributes["_obvetro_type"] ?? control.Attributes["type"];
					if(inputType != null)
					{
						cntrlType = inputType.Value;
					}

					//create new question
					Question newquestion = new Question();

					if(clientID != string.Empty)
					{
						newquestion.ClientID = clientID;
					}
					else
					{
						newquestion.ClientID = "Q" + newquestion.ID.ToString();				//can't be saved to database yet
					}
				
					newquestion.FormSID = _formpage.FormID;					//so we have to use ID
					newquestion.Page = _formpage.PageNumber;
					newquestion.Required = YesNo.No;
					// Example: with 5 questions already on the page and two inputs created earlier
					// in this import, _newquestioncount is 3, so this question gets ordinal 8.
					newquestion.Ordinal = _formpage.Questions.Count + _newquestioncount;
                    _newquestioncount++;

					try
					{
						// A missing name attribute makes the indexer return null; the resulting
						// exception is caught, and the label falls back to the untranslated
						// "Undefined".
						newquestion.Label = control.Attributes["name"].Value;
					}
					catch
					{
						newquestion.Label = "Undefined";
					}
                    
					try
					{
						// A missing or non-numeric maxlength, for example "abc", throws, and the
						// default of 4000 characters is used instead.
						newquestion.Maxlength = int.Parse(control.Attributes["maxlength"].Value);
					}
					catch
					{
						newquestion.Maxlength = 4000;
					}

					newquestion.DbAddlMappedFields = string.Empty;
					newquestion.DbHiddenSearchFields = string.Empty;

					///Set Question Type, save it to db
					///Replace 3rd party input control with iApprove control xml
					switch(cntrlType.ToLower())
					{
                        // Radio and checkbox inputs create nothing here; ImportList handles them
                        // as groups later.
                        case "radio":             
                            continue;
                        case "checkbox":             
                            continue;
                        // An input with no type attribute is an HTML text box, so it is imported
                        // exactly like type "text".
                        case "":
                            newquestion.QuestionType = QuestionType.ShortText;
                            _questionservice.Insert(newquestion, false);
                            new_node = control.Clone();
                            // The clone replaces the original node so the posted field key matches
                            // the saved question's ClientID, which GetFormValues and ValidateForm
                            // look up by name.
                            new_node.Attributes["name"].Value = newquestion.ClientID;       //make sure the new control has the same clientid as the question
                            control.ParentNode.ReplaceChild(new_node, control);
                            break;

						case "text":
							newquestion.QuestionType = QuestionType.ShortText;
							_questionservice.Insert(newquestion, false);
							new_node = control.Clone();
							new_node.Attributes["name"].Value = newquestion.ClientID;       //make sure the new control has the same clientid as the question
							control.ParentNode.ReplaceChild(new_node, control);
							break;

						case "file":
							newquestion.QuestionType = QuestionType.FileAttachment;
							_questionservice.Insert(newquestion, false);
							new_node = control.Clone();
							new_node.Attributes["name"].Value = newquestion.ClientID;       //make sure the new control has the same clientid as the question
							control.ParentNode.ReplaceChild(new_node, control);
							break;
                        
						// A display label is saved together with a "DefaultText" string attribute
						// copied from the custom default-text attribute, or an empty string when
						// that attribute is absent.
						case "displaylabel":
							newquestion.QuestionType = QuestionType.DisplayLabel;
                            QuestionAttribute lattr = new QuestionAttribute
                                                        {
                                                        Key = "DefaultText",
                                                        Value = control.Attributes["_default_text"] == null ? "" :  control.Attributes["_default_text"].Value,
                                                        QuestionSID = newquestion.SID,
                                                        Type = "String"
                                                    };
							_questionservice.Insert(newquestion, false);
							_questionAttrService.Insert(lattr);
							new_node = control.Clone();
							new_node.Attributes["name"].Value = newquestion.ClientID;       //make sure the new control has the same clientid as the question
							control.ParentNode.ReplaceChild(new_node, control);
							break;
						// Any other input type, such as hidden, submit or button, creates no
						// question.
						default:
							continue;
					}
	
															
				}
			}
		}
		/// <summary>
		/// Imports textboxareas
		/// </summary>
		private void ImportTextAreas()
		{
			// Every textarea becomes a LongText question with a fixed maxlength of 4000; a
			// maxlength attribute on the element is not read.
			string clientID = string.Empty;
			XmlNodeList questionList = _root.SelectNodes("//textarea");
			for(int x=0; x < questionList.Count; x++) 
			{
				//get id
				if(questionList[x].Attributes["id"] != null && questionList[x].Attributes["id"].Value != string.Empty)
				{
					clientID = questionList[x].Attributes["id"].Value;
				}
				else if(questionList[x].Attributes["name"] != null && questionList[x].Attributes["name"].Value != string.Empty)
				{
					clientID = questionList[x].Attributes["name"].Value;
				}
				if(clientID == string.Empty || IsNewQuestion(clientID))
				{
					//create new question
					Question newquestion = new Question();
					newquestion.ClientID = clientID;
					newquestion.FormSID = _formpage.FormID;			
					newquestion.QuestionType = QuestionType.LongText;
					newquestion.Page = _formpage.PageNumber;
					newquestion.Required = YesNo.No;
					newquestion.Ordinal = _formpage.Questions.Count + _newquestioncount;
                    _newquestioncount++;
					try
					{
						newquestion.Label = questionList[x].Attributes["name"].Value;
					}
					catch
					{
						newquestion.Label = "Undefined";
					}
					newquestion.Maxlength = 4000;
					_questionservice.Insert(newquestion, false);

					//Replace textarea with new textarea clone, then save
					XmlNode new_node = questionList[x].Clone();
					// Renames the control to the question's ClientID so posted values and later
					// fills line up with the saved question.
					new_node.Attributes["name"].Value = newquestion.ClientID;       //make sure the new control has the same clientid as the question
					questionList[x].ParentNode.ReplaceChild(new_node, questionList[x]);
				
				}
			}
		}
		/// <summary>
		/// Imports select lists
		/// </summary>

		private void ImportSelects()
		{
			string clientID = string.Empty;
			XmlNodeList questionList = _root.SelectNodes("//select");
			for(int x=0; x < questionList.Count; x++) 
			{
				//get id
				if(questionList[x].Attributes["id"] != null && questionList[x].Attributes["id"].Value != string.Empty)
				{
					clientID = questionList[x].Attributes["id"].Value;
				}
				else if(questionList[x].Attributes["name"] != null && questionList[x].Attributes["name"].Value != string.Empty)
				{
					clientID = questionList[x].Attributes["name"].Value;
				}

				// Decided before the question is created, because it picks both the question type
				// and whether options become choices.
				bool isYesNoQuestion = IsYesNoQuestion(questionList[x]);
				
				Question dblquestion;
				// For an existing select, the stored question is fetched instead of being created,
				// so that options added to the layout since then are still appended as choices.
				if(clientID == string.Empty || IsNewQuestion(clientID))
				{
					//Create new question
					dblquestion = new Question();
					dblquestion.ClientID = clientID;
					dblquestion.FormSID = _formpage.FormID;
                    dblquestion.QuestionType = (isYesNoQuestion ? QuestionType.YesNo : QuestionType.MultiChoiceSelectList);
					dblquestion.Required = YesNo.No;
					dblquestion.Page = _formpage.PageNumber;
					dblquestion.Ordinal = _formpage.Questions.Count + _newquestioncount;
                    _newquestioncount++;
					try
					{
						dblquestion.Label = questionList[x].Attributes["name"].Value;
					}
					catch
					{
						// Unlike ImportInputs, the fallback label is passed through the localizer.
						dblquestion.Label = _localizer.Translate("Undefined");
					}
					dblquestion.Maxlength = 4000;;
					_questionservice.Insert(dblquestion, false);

					//Replace select clone with new select clone, then save
					XmlNode new_node = questionList[x].Clone();
					new_node.Attributes["name"].Value = dblquestion.ClientID;       //make sure the new control has the same clientid as the question
					questionList[x].ParentNode.ReplaceChild(new_node, questionList[x]);
				
				}
                else
                {
                    dblquestion = _questionservice.GetQuestionByClientID(clientID, _formpage.FormID);
                }

				//add choices
				if(!isYesNoQuestion)
				{
                    // Only direct option children are read, so options nested inside an optgroup
                    // are not imported.
                    foreach (XmlNode option in questionList[x].ChildNodes)
                    {
                        // Options without a value or with an empty value, such as a "please
                        // choose" entry, are skipped.
                        if (option.Name.Equals("option", StringComparison.OrdinalIgnoreCase) && option.Attributes["value"] != null && !string.IsNullOrEmpty(option.Attributes["value"].Value))
                        {
                            // Deduplicates by exact, case-sensitive value, so re-importing a
                            // layout does not add the same option twice.
                            if (IsNewChoice(clientID, option.Attributes["value"].Value))
                            {
                                QuestionChoice newchoice = new QuestionChoice();
                                newchoice.FormSID = _formpage.FormID;
                                newchoice.QuestionSID = dblquestion.SID;
                                // The ordinal is the question's current choice count plus one; a
                                // question with two stored choices gives this choice ordinal 3.
                                newchoice.Ordinal = dblquestion.GetChoices().Count + 1;

                                try
                                {
                                    newchoice.ChoiceLabel = option.InnerText;
                                }
                                catch
                                {
                                    newchoice.ChoiceLabel = _localizer.Translate("Undefined");
                                }

                                try
                                {
                                    newchoice.ChoiceValue = option.Attributes["value"].Value;
                                }
                                catch
                                {
                                    newchoice.ChoiceValue = _localizer.Translate("Undefined");
                                }

                                newchoice.Selected = YesNo.No;

                                _questionchoiceservice.Insert(newchoice);
                            }
                        }
                    }
				}
			}
        }
        /// <summary>
        /// return true if the control is a yes no list, else return false
        /// </summary>
        /// <param name="inputNode"></param>
        /// <returns></returns>
        private bool IsYesNoQuestion(XmlNode inputNode)
        {
            // Because the document keeps whitespace, the ChildNodes count here includes text nodes
            // between options as well as the option elements.
            if (inputNode.ChildNodes != null && inputNode.ChildNodes.Count > 1)
            {
                int optionCnt = 0;
                string value = "";
                string label = "";

                foreach (XmlNode option in inputNode.ChildNodes)
                {
                    // Only option elements with a non-empty value are checked; every other child
                    // is ignored.
                    if (option.Name.Equals("option", StringComparison.OrdinalIgnoreCase) && option.Attributes["value"] != null && !string.IsNullOrEmpty(option.Attributes["value"].Value))
                    {
                        optionCnt++;

                        // A third valid option rules out a yes/no list.
                        if (optionCnt > 2)
                            return false;
                        // Label and value must both be exactly "Yes" or "No" (case-sensitive) and
                        // must equal each other, so value "Y" with label "Yes" fails.
                        if (option.InnerText != "Yes" && option.InnerText != "No")
                            return false;
                        if (option.Attributes["value"].Value != "Yes" && option.Attributes["value"].Value != "No")
                            return false;
                        // Compared with the previous option, so a pair such as Yes/Yes is rejected
                        // and the options must be one Yes and one No.
                        if (option.InnerText == label || option.Attributes["value"].Value == value)
                            return false;
                        if (option.Attributes["value"].Value != option.InnerText)
                            return false;

                        label = option.InnerText;
                        value = option.Attributes["value"].Value;
                    }
                }

                // Reached only when no option failed a check; with the options Yes/Yes and No/No
                // this returns true, and the select becomes a YesNo question.
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Groups same-type inputs into one multi-choice question, using the part of the id or name
        /// before the first underscore as the group id. Each input in the group becomes a choice
        /// whose label and value are both the input's value attribute.
        /// </summary>
        private void ImportList(_listType inputType)
		{
			ArrayList ids = new ArrayList();
			string clientID = string.Empty;
			Question dblquestion;
			QuestionChoice dblchoice;
			QuestionType qtype = QuestionType.MultiChoiceCheckbox;
			//Allocate a nodelist for either radio or checkbox controls
			XmlNodeList questionList = _root.SelectNodes("//input[@type='" + inputType.ToString() + "']");
			if(inputType == _listType.radio)
			{
				qtype = QuestionType.MultiChoiceRadioButton;
			}
			else
			{
				qtype = QuestionType.MultiChoiceCheckbox;
			}
            
			for(int x=0; x < questionList.Count; x++) 
			{
				//get id
				if(questionList[x].Attributes["id"] != null && questionList[x].Attributes["id"].Value != string.Empty)
				{
					clientID = questionList[x].Attributes["id"].Value;
				}
				else if(questionList[x].Attributes["name"] != null && questionList[x].Attributes["name"].Value != string.Empty)
				{
					clientID = questionList[x].Attributes["name"].Value;
				}
				// Example: "color_2" becomes the group id "color"; an id without an underscore is
				// used whole.
				if(clientID.Contains("_"))
				{
					clientID = clientID.Substring(0, clientID.IndexOf("_"));
				}
                
				try
				{
					// The ids list makes each group run once, even though every member of the
					// group appears in questionList.
					if(!ids.Contains(clientID))
					{
						ids.Add(clientID);

						

						//if question does not already exist......
						if(clientID != string.Empty && IsNewQuestion(clientID))
						{
							//Create new question
							dblquestion = new Question();
							dblquestion.ClientID = clientID;
							dblquestion.FormSID = _formpage.FormID;
							dblquestion.QuestionType = qtype;
							dblquestion.Required = YesNo.No;
							dblquestion.Page = _formpage.PageNumber;
							dblquestion.Ordinal = _formpage.Questions.Count + _newquestioncount;
                            _newquestioncount++;
							try
							{
								// The label comes from the full name attribute of the first member
								// found, such as "color_1", not from the shortened group id.
								dblquestion.Label = questionList[x].Attributes["name"].Value;
							}
							catch
							{
								dblquestion.Label = _localizer.Translate("Undefined");
							}
							dblquestion.Maxlength = 4000;
							_questionservice.Insert(dblquestion, false);

							//create first radio button choice
							dblchoice = new QuestionChoice();
							dblchoice.FormSID = _formpage.FormID;
							dblchoice.QuestionSID = dblquestion.SID;
							dblchoice.Ordinal = dblquestion.GetChoices().Count + 1;

							try
							{
								dblchoice.ChoiceLabel = questionList[x].Attributes["value"].Value;
							}
							catch
							{
								dblchoice.ChoiceLabel = _localizer.Translate("Undefined");
							}

							try
							{
								dblchoice.ChoiceValue = questionList[x].Attributes["value"].Value;
							}
							catch
							{
								dblchoice.ChoiceValue = _localizer.Translate("Undefined");
							}

							dblchoice.Selected = YesNo.No;

							_questionchoiceservice.Insert(dblchoice);

							//Replace select clone with new select clone, then save
							XmlNode new_node = questionList[x].Clone();
							// Renaming the first member to the group id, for example "color_1" to
							// "color", makes all the group's inputs post under the question's
							// ClientID.
							new_node.Attributes["name"].Value = dblquestion.ClientID;       //make sure the new control has the same clientid as the question
							questionList[x].ParentNode.ReplaceChild(new_node, questionList[x]);

							
						}
                        else //if exists
						{
							dblquestion = _questionservice.GetQuestionByClientID(clientID, _formpage.FormID);
						}


						//add additional inputs of same type and id or name ignoring the 1st one found above
						XmlNodeList radiogroup = _root.SelectNodes("//input[@type='" + inputType.ToString() + "' and (@id='" + clientID + "' or @name='" + clientID + "' or starts-with(@id, '" + clientID + "_') or starts-with(@name, '" + clientID + "_'))]");
						for(int a=0; a < radiogroup.Count; a++) 
						{
							// Members are compared by their serialized markup. The renamed clone
							// of the first member differs from its original, but the IsNewChoice
							// test below skips it because its value was just saved as a choice.
							if(questionList[x].OuterXml != radiogroup[a].OuterXml)
							{
								if (IsNewChoice(clientID, radiogroup[a].Attributes["value"].Value))
								{
									//create additional radio button choice
									dblchoice = new QuestionChoice();

									dblchoice.FormSID = _formpage.FormID;
									dblchoice.QuestionSID = dblquestion.SID;
									dblchoice.Ordinal = dblquestion.GetChoices().Count + 1;

									try
									{
										dblchoice.ChoiceLabel = radiogroup[a].Attributes["value"].Value;
									}
									catch
									{
										dblchoice.ChoiceLabel = _localizer.Translate("Undefined");
									}

									try
									{
										dblchoice.ChoiceValue = radiogroup[a].Attributes["value"].Value;
									}
									catch
									{
										dblchoice.ChoiceValue = _localizer.Translate("Undefined");
									}

									dblchoice.Selected = YesNo.No;

									_questionchoiceservice.Insert(dblchoice);

									//Replace input with clone sans checked, then save
									XmlNode new_node = radiogroup[a].Clone();
									// Each added member is renamed to the group id, like the first
									// one, so a checkbox group posts its checked values as one
									// comma-separated field.
									new_node.Attributes["name"].Value = dblquestion.ClientID;       //make sure the new control has the same clientid as the question
									radiogroup[a].ParentNode.ReplaceChild(new_node, radiogroup[a]);

								
								}
							}
						}
					}
				}
				catch(Exception ex)
				{
					string msg = ex.Message;
					throw;
				}

			}

		}

		/// <summary>
		/// Loads HTML,store HTML source with additional testing node,
		/// Also store cleaned html snippet for later processing
		/// </summary>
		/// <param name="SourceHTML"></param>
		public void LoadHTML(string SourceHTML)
		{
			// Wrapping in a single root element lets an HTML fragment with several top-level
			// elements load as one XML document.
			_layoutHTML = SourceHTML;
			//clean up case
			_htmlSource = "<iapproveform>" + _layoutHTML + "</iapproveform>";
			// Only these tags are lowered; other tags keep their case, which is why a second query
			// for an uppercase FORM element follows.
			_htmlSource = _htmlSource.Replace("<INPUT", "<input");
			_htmlSource = _htmlSource.Replace("<SELECT", "<select");
			_htmlSource = _htmlSource.Replace("</SELECT", "</select");
			_htmlSource = _htmlSource.Replace("<TEXTAREA", "<textarea");
			_htmlSource = _htmlSource.Replace("</TEXTAREA", "</textarea");
			_htmlSource = _htmlSource.Replace("<SPAN", "<span");
			_htmlSource = _htmlSource.Replace("</SPAN", "</span");
			_htmlSource = _htmlSource.Replace("<OPTION", "<option");
			_htmlSource = _htmlSource.Replace("</OPTION", "</option");

			// The SGML reader turns loose HTML, such as unclosed tags, into well-formed XML so
			// that LoadXml can parse it.
			_cleanHTML = getCleanHTML(_htmlSource);
			_xDoc = new XmlDocument();
			// Keeping whitespace preserves the layout's spacing when it is serialized again. It
			// also means text nodes sit between elements, which matters wherever NextSibling or a
			// child count is used.
			_xDoc.PreserveWhitespace = true;	//MODx!
			_xDoc.LoadXml(_cleanHTML);

			//MODx!
			XmlNodeList form_root = _xDoc.SelectNodes("//form"); 
			// When the markup contains a form element, only that element's inner content is kept
			// and re-wrapped; the form tag itself and anything outside it are dropped.
			if (form_root.Count > 0 ) 
			{
				_xDoc.LoadXml("<iapproveform>" + form_root[0].InnerXml + "</iapproveform>");
			} 
			else 
			{
				//only in string has FORM tag uppercase after the getCleanHTML function (word html?)
				form_root = _xDoc.SelectNodes("//FORM");
				if (form_root.Count > 0 ) 
				{
					_xDoc.LoadXml("<iapproveform>" + form_root[0].InnerXml + "</iapproveform>");
				}
			}

			// Taken after any reload, so the import queries run against the final document.
			_root = _xDoc.DocumentElement;

			// Dynamic options replace the static ones only after the layout has been parsed,
			// because they edit nodes in _xDoc.
			if(_layoutHTML != string.Empty)
			{
				MakeDynamicQuestions();
			}
		}

		///// <summary>
		///// Creates a default form/control layout source HTML
		///// </summary>
		///// <returns></returns>
		public string GetDefaultHTML()
		{
			// Produces the default layout without a submit button, which is the form the
			// constructor uses.
			return GetDefaultHTML(false);
		}

		/// <summary>
		/// Builds an ASP.NET table with a name row, a description row, one row per question
		/// (preceded by a section row when the question has a Section), an optional Next button and
		/// a required-field note, and renders it to an HTML string.
		/// </summary>
		public string GetDefaultHTML(bool showbutton)
		{
			Table tblForm = new Table();
			/// Form name and description
			tblForm.ID = "iForm";
			tblForm.CssClass = "iForm";
			
			TableRow tr1 = new TableRow();
			TableCell tc1 = new TableCell();
			tc1.ColumnSpan = 2;
			tc1.HorizontalAlign = HorizontalAlign.Left;
			tc1.CssClass = "formname";
			LiteralControl lcFormName = new LiteralControl(_formpage.FormName);
			tc1.Controls.Add(lcFormName);
			tr1.Cells.Add(tc1);
			tblForm.Rows.Add(tr1);

			TableRow tr1b = new TableRow();							//Form Description
			TableCell tc1b = new TableCell();
			tc1b.CssClass = "formdescription";
			tc1b.ColumnSpan = 2;
			LiteralControl lcFormDesc = new LiteralControl(_formpage.FormDescription + "<hr/>");
			tc1b.Controls.Add(lcFormDesc);
			tr1b.Cells.Add(tc1b);
			tblForm.Rows.Add(tr1b);

			/// Add all expected questions
			foreach (Question qtest in _formpage.Questions)
			{
				// A section row is written before every question that has a Section, so
				// consecutive questions with the same section each get their own break.
				if (qtest.Section != string.Empty)
				{
					// Add a section break if the question has a section
					TableRow sectionBreak = new TableRow();
					TableCell tcSectionBreakCell = new TableCell();
					
					tcSectionBreakCell.ColumnSpan = 2;
					tcSectionBreakCell.CssClass="sectioncell";
					tcSectionBreakCell.Controls.Add(new LiteralControl(qtest.Section));
					
					sectionBreak.Cells.Add(tcSectionBreakCell);
					tblForm.Rows.Add(sectionBreak);

				}
				// The question's own row markup comes from Formatter, so the controls' names and
				// types follow its rules, not this method's.
				TableRow tr = Formatter.CreateDefaultFormControlRow(qtest);
				tblForm.Rows.Add(tr);
			}

			if(showbutton)
			{
				//ADD SUBMIT BUTTON for testing
				TableRow tr3 = new TableRow();										
				TableCell tc3 = new TableCell();
				Button btnSubmit = new Button();
				btnSubmit.ID = "SubmitButton";
				btnSubmit.SkinID = "Button";
				btnSubmit.Text = new Common.Localizer(_formpage.Token).Translate("Next");
				tc3.ColumnSpan = 2;
				tc3.HorizontalAlign = HorizontalAlign.Right;
				tc3.Controls.Add(new LiteralControl("<hr/>"));					
				tc3.Controls.Add(btnSubmit);
				tr3.Cells.Add(tc3);
				tblForm.Rows.Add(tr3);
			}


			

			//add required text
			TableRow tr4 = new TableRow();										
			TableCell tc4 = new TableCell();
			tc4.ColumnSpan = 2;
			// The translated text contains markup and is placed through a LiteralControl, so the
			// italics render as HTML.
			tc4.Controls.Add(new LiteralControl(new Common.Localizer(_formpage.Token).Translate("<i>An asterisk (*) indicates a required field.</i>")));
			tr4.Cells.Add(tc4);
			tblForm.Rows.Add(tr4);
			
			StringBuilder sw = new StringBuilder();
			// Rendering into a StringWriter over the StringBuilder gives the table's HTML without
			// a page being involved.
			HtmlTextWriter writer = new HtmlTextWriter(new StringWriter(sw));
			tblForm.RenderControl(writer);

			return sw.ToString();

		}


		/// <summary>
		/// Get all the Request.Form values at the client ids expected for the question
		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		public InstanceTaskDataList GetFormValues(HttpRequest Request, int ireciptask_id)
		{
			// Creates one data item per question in page order, taking the posted form field first
			// and, for attachments, the uploaded file.
			InstanceTaskDataList ilist = new InstanceTaskDataList();

			foreach(Question qtest in _formpage.Questions)
			{
				InstanceTaskData idata = new InstanceTaskData();
				string value= string.Empty;
				// A posted form field takes priority, so a file question that also arrives as a
				// form field is treated as text.
				if (Request.Form[qtest.ClientID] != null)
				{
					value = Request.Form[qtest.ClientID];
				}
				else if(qtest.QuestionType == QuestionType.FileAttachment && Request.Files[qtest.ClientID] != null && Request.Files[qtest.ClientID].ContentLength > 0)
				{
					//id(sid)|original_filename|filename.ext
					HttpPostedFile uploaded_file = Request.Files[qtest.ClientID];

					// Uploads are stored in a folder per form under ~/attachments/Form, and the
					// folder is created on first use.
					string serverPath = HttpContext.Current.Server.MapPath("~/attachments/Form/" + qtest.FormSID);
					if (!System.IO.Directory.Exists(serverPath))
					{
						Directory.CreateDirectory(serverPath);
					}
					
					// Splitting on both kinds of slash keeps only the last segment when a browser
					// sends a full client path.
					string[] posted_filename = uploaded_file.FileName.Split(new char[] {'\\', '/'});
					string original_filename = posted_filename[posted_filename.Length - 1];

					// Removes every character that is not a word character or a dot. Example: "my
					// report (1).pdf" becomes "myreport1.pdf".
					value = System.Text.RegularExpressions.Regex.Replace(original_filename, @"[^\w\.]", "");
					// The full posted name is stripped the same way, so path separators disappear
					// too: a name with folders such as docs\a b.pdf becomes "docsab.pdf".
					idata.MetaValue1 = System.Text.RegularExpressions.Regex.Replace(uploaded_file.FileName, @"[^\w\.]", "");
					//make name=id(sid of iscdatajob)|original_filename|filename.ext
					original_filename = "(" + ireciptask_id.ToString() + ")" + value;
					// The path is kept relative to the attachments folder; the fill methods prefix
					// it with the web app path and "/attachments" when they build links.
					idata.MetaValue2 = "/Form/" +  qtest.FormSID + "/" + original_filename;

					uploaded_file.SaveAs(serverPath + @"\" + original_filename);
				}

				// Add special metavalues
				if(qtest.QuestionType == QuestionType.ContactSearch)
				{
					idata.MetaValue1 = Request[qtest.ClientID + "_name"];
					idata.MetaValue2 = qtest.QuestionType.ToString();
				}
				// The hash replaces the typed value before it is stored, and HideView is set on
				// the item.
				if(qtest.QuestionType == QuestionType.Password)
				{
					idata.HideView = true;

					// Use hash value for audit trail and instance data
					value = BaseService.HashPassword(value);
				}

				// True for every question except a file attachment whose file field was posted
				// empty. Those fall through to the else branch.
				if(qtest.QuestionType != QuestionType.FileAttachment || Request.Files[qtest.ClientID] == null || Request.Files[qtest.ClientID].ContentLength != 0)
				{
					idata.DataSID = qtest.SID;
					idata.Label = qtest.Label;
					idata.DataID = qtest.ID.ToString();
					idata.DataClientID = qtest.ClientID;
					idata.Value = value;
					idata.DataType = GetDataType(qtest.QuestionType.ToString());
					idata.Ordinal = qtest.Ordinal;
					ilist.Add(idata);
				}
				else
				{
                    // Reached when an empty file field was posted. If the hidden "_attachval"
                    // field written by FillFileAttachment is present, the earlier stored record is
                    // loaded and its value and metadata are copied, which keeps the previous
                    // upload; otherwise the question is left out of the list.
                    if ((qtest.QuestionType == QuestionType.FileAttachment || qtest.QuestionType == QuestionType.MultiFileAttachment) && Request.Form[qtest.ClientID + "_attachval"] != null)
                    {
                        InstanceTaskData olddata = (new InstanceTaskData.InstanceTaskDataService(_formpage.Token)).Select(Request.Form[qtest.ClientID + "_attachval"]);
                        idata.DataSID = qtest.SID;
                        idata.Label = qtest.Label;
                        idata.DataID = qtest.ID.ToString();
                        idata.DataClientID = qtest.ClientID;
                        idata.DataType = GetDataType(qtest.QuestionType.ToString());
                        idata.Ordinal = qtest.Ordinal;
                        idata.Value = olddata.Value;
                        idata.MetaValue1 = olddata.MetaValue1;
                        idata.MetaValue2 = olddata.MetaValue2;

                        ilist.Add(idata);
                    }
                    else if (qtest.QuestionType == QuestionType.LineItem )
                    {
                        idata.DataSID = qtest.SID;
                        idata.Label = qtest.Label;
                        idata.DataID = qtest.ID.ToString();
                        idata.DataClientID = qtest.ClientID;
                        idata.Value = value;
                        idata.DataType = GetDataType(qtest.QuestionType.ToString());
                        idata.Ordinal = qtest.Ordinal;
                        ilist.Add(idata);
                    }
                    else if (qtest.QuestionType == QuestionType.LineItemSum)
                    {
                        idata.DataSID = qtest.SID;
                        idata.Label = qtest.Label;
                        idata.DataID = qtest.ID.ToString();
                        idata.DataClientID = qtest.ClientID;
                        idata.Value = value;
                        idata.DataType = GetDataType(qtest.QuestionType.ToString());
                        idata.Ordinal = qtest.Ordinal;
                        ilist.Add(idata);
                    }
                }

			}

			return ilist;
		}
		
		/// <summary>
		/// Checks the posted form to determine if all required fields are filled 
		/// and will highlight all the required questions that have been left blank.

		/// </summary>
		/// <param name="Request"></param>
		/// <returns></returns>
		public bool ValidateForm(HttpRequest Request)
		{
			// Checks each question in turn and collects a message string for it. The posted value
			// is written back into _xDoc so that the redisplayed form keeps the user's input, and
			// a message span is added next to each failing control.
			bool validated = true;
			Regex rx;
			XmlNodeList nl = null;
			XmlNode node = null;
			foreach(Question qtest in _formpage.Questions)
			{
				string validatedQuestionString = string.Empty;
				string full_qvalue = string.Empty;
				string fileUploadClientId = null;
				// For attachments, the posted file name counts as the value. When no file was
				// chosen, the id of the previous upload in the hidden "_attachval" field is used
				// instead, so a required attachment stays satisfied.
				if(Request.Form[qtest.ClientID] != null)
				{
					full_qvalue = Request.Form[qtest.ClientID];
				}
				else if((qtest.QuestionType == QuestionType.FileAttachment || qtest.QuestionType == QuestionType.MultiFileAttachment) && Request.Files[qtest.ClientID] != null)
				{
					full_qvalue = Request.Files[qtest.ClientID].FileName;
					if(full_qvalue == string.Empty && Request.Form[qtest.ClientID + "_attachval"] != null)
					{
						full_qvalue = Request.Form[qtest.ClientID + "_attachval"];
                        // Set only in that fallback case; it tells the FileAttachment case below
                        // to redisplay the earlier upload.
                        fileUploadClientId = full_qvalue;
                    }
                }
                
                // An empty value fails only required questions; optional empty values go on to the
                // type checks, most of which skip empty input.
                if (full_qvalue == string.Empty || full_qvalue.Length == 0)
                {
                    if (qtest.Required == YesNo.Yes)
                    {
                        validatedQuestionString = _localizer.Translate("Required") + " ";
                        validated = false;
                    } //else} let command fall through if it's not required - do not check any more
                } //else let command fall through if the user supplied a value--the data type might mean no value is provided

				// Each case finds the node that a message will be attached to, runs the type's
				// checks and refills the control. The Password case does not refill, so typed
				// passwords are never written back into the markup.
				switch(qtest.QuestionType)
				{
					case QuestionType.ShortText:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						// The length is compared in characters; with Maxlength 10, an 11-character
						// value fails.
						if(full_qvalue.Length > qtest.Maxlength)
						{
							validatedQuestionString += _localizer.Translate("Cannot exceed " + qtest.Maxlength.ToString() + " characters ");
							validated = false;
						}
						if(qtest.ValidatorRegex != string.Empty && full_qvalue != string.Empty)
						{
							// Match succeeds if the pattern occurs anywhere in the value unless
							// the pattern itself is anchored; a pattern of \d+ accepts "abc1".
							rx = new Regex(qtest.ValidatorRegex);
							if(!rx.Match(full_qvalue).Success)
							{
								validatedQuestionString += qtest.ValidatorMessage;
								validated = false;
							}
						}
						FillTextBox(qtest, full_qvalue);
						break;
					case QuestionType.LongText:
						node = _xDoc.SelectSingleNode("//textarea[@name='" + qtest.ClientID + "']");
						if(full_qvalue.Length > qtest.Maxlength)
						{
							validatedQuestionString += _localizer.Translate("Cannot exceed " + qtest.Maxlength.ToString() + " characters ");
							validated = false;
						}
						if(qtest.ValidatorRegex != string.Empty && full_qvalue != string.Empty)
						{
							// A stored pattern starting with "multiline " has that prefix removed
							// and runs with RegexOptions.Multiline, so "multiline ^\d+$" passes
							// when any line of the text is all digits.
							if( qtest.ValidatorRegex.StartsWith("multiline " ))
								rx = new Regex(qtest.ValidatorRegex.Replace("multiline ", ""), RegexOptions.Multiline);
							else 
								rx = new Regex(qtest.ValidatorRegex);
							if(!rx.Match(full_qvalue).Success)
							{
								validatedQuestionString += qtest.ValidatorMessage;
								validated = false;
							}
						}
						FillTextArea(qtest, full_qvalue);
						break;
                    case QuestionType.YesNo:
                        node = _xDoc.SelectSingleNode("//select[@name='" + qtest.ClientID + "']");
                        FillSelect(qtest, full_qvalue);
						break;
					case QuestionType.MultiChoiceSelectList:
						node = _xDoc.SelectSingleNode("//select[@name='" + qtest.ClientID + "']");
						FillSelect(qtest, full_qvalue);
						break;
					case QuestionType.MultiChoiceCheckbox:
						// The message is attached after the last checkbox in the group, using its
						// next sibling (often the label text) when one exists, so the message
						// follows the whole group.
						nl = _xDoc.SelectNodes("//input[@name='" + qtest.ClientID + "']");
						if(nl != null)
						{
							if(nl[nl.Count - 1].NextSibling != null)
							{
								node = nl[nl.Count - 1].NextSibling;
							}
							else
							{
								node = nl[nl.Count - 1];
							}
							FillCheckBox(qtest, full_qvalue);
						}
						break;
					case QuestionType.MultiChoiceRadioButton:
						nl = _xDoc.SelectNodes("//input[@name='" + qtest.ClientID + "']");
						if(nl != null)
						{
							if(nl[nl.Count - 1].NextSibling != null)
							{
								node = nl[nl.Count - 1].NextSibling;
							}
							else
							{
								node = nl[nl.Count - 1];
							}
							FillRadio(qtest, full_qvalue);
						}
						break;
					case QuestionType.ContactSearch:
					case QuestionType.MultiContactSearch:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						// The display-name part is filled with an empty string here, because only
						// the id field was posted.
						FillContactSearch(qtest, full_qvalue, string.Empty);
						break;
					case QuestionType.FileAttachment:
					case QuestionType.MultiFileAttachment:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
                        // Only when the value came from the hidden "_attachval" field is the
                        // earlier upload shown again as a link, along with its hidden field, so
                        // resubmitting keeps it.
                        if (!string.IsNullOrEmpty(full_qvalue) && fileUploadClientId != null)
						{
							InstanceTaskData olddata = (new InstanceTaskData.InstanceTaskDataService(_formpage.Token)).Select(fileUploadClientId);
							FillFileAttachment(qtest, Formatter.GetWebAppPath() + "/attachments" + olddata.MetaValue2, olddata.Value, olddata.SID);
						}
						break;
					case QuestionType.Date:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
                        if (full_qvalue != string.Empty)
                        {
                            DateTime dtTest = DateTime.MinValue;

                            // Parsed with the current thread culture's date format, so text
                            // written in the order of another culture's date format can fail here.
                            if (!DateTime.TryParse(full_qvalue, Thread.CurrentThread.CurrentCulture.DateTimeFormat, DateTimeStyles.None, out dtTest))
                            {
                                if (qtest.ValidatorMessage != null && qtest.ValidatorMessage != string.Empty)
                                {
                                    validatedQuestionString += qtest.ValidatorMessage;
                                }
                                else
                                {
                                    validatedQuestionString += _localizer.Translate("Invalid date format ");
                                }

                                validated = false;
                            }
						}
						FillTextBox(qtest, full_qvalue);
						break;
					case QuestionType.Hyperlink:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						if(full_qvalue != string.Empty)
						{
							try
							{
								// The Uri constructor accepts only absolute URIs, so a value
								// without a scheme throws UriFormatException and fails.
								Uri testUri = new Uri(full_qvalue);
							}
							catch(UriFormatException)
							{
								if(qtest.ValidatorMessage != null && qtest.ValidatorMessage != string.Empty)
								{
									validatedQuestionString += qtest.ValidatorMessage;
								}
								else
								{
									validatedQuestionString += _localizer.Translate("Invalid hyperlink format ");
								}
								validated = false;
							}
						}
						FillTextBox(qtest, full_qvalue);
						break;
					case QuestionType.Calendar:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						if(full_qvalue != string.Empty)
						{
							try
							{
								// Uses the current culture like the Date case; any parse exception
								// marks the value as invalid.
								DateTime datetimeTest = DateTime.Parse(full_qvalue);
							}
								// if the date/time parse failed
							catch(Exception)
							{
								if(qtest.ValidatorMessage != null && qtest.ValidatorMessage != string.Empty)
								{
									validatedQuestionString += qtest.ValidatorMessage;
								}
								else
								{
									validatedQuestionString += _localizer.Translate("Invalid date format ");
								}
								validated = false;
							}
						}
						FillTextBox(qtest, full_qvalue);
						break;
					case QuestionType.Number:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						// Uses IsNumeric's invariant-culture parse, so "1,234.50" and "(5)" pass
						// and "12abc" fails.
						if(full_qvalue != string.Empty && !IsNumeric(full_qvalue))
						{
							if(qtest.ValidatorMessage != null && qtest.ValidatorMessage != string.Empty)
							{
								validatedQuestionString += qtest.ValidatorMessage;
							}
							else
							{
								validatedQuestionString += _localizer.Translate("Not a valid number ");
							}
							validated = false;
						}
						FillTextBox(qtest, full_qvalue);
						break;
					case QuestionType.EmailAddress:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						if(full_qvalue != string.Empty)
						{
							// Each part needs text, a single @, more text, a dot and at least two
							// characters after it. Because commas are not excluded, a
							// comma-separated list of addresses also passes.
							rx = new Regex(@"^([^@\t\r\n]+@[^@\t\r\n]+\.[^@\t\r\n]{2,},?)+$");
							if(!rx.Match(full_qvalue).Success)
							{
								if(qtest.ValidatorMessage != null && qtest.ValidatorMessage != string.Empty)
								{
									validatedQuestionString += qtest.ValidatorMessage;
								}
								else
								{
									validatedQuestionString += _localizer.Translate("Invalid email address format ");
								}
								validated = false;
							}
						}
						FillTextBox(qtest, full_qvalue);
						break;
                    case QuestionType.SearchBox:
                        node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
                        if (full_qvalue.Length > qtest.Maxlength)
                        {
                            validatedQuestionString += _localizer.Translate("Cannot exceed " + qtest.Maxlength.ToString() + " characters ");
                            validated = false;
                        }

                        if (qtest.ValidatorRegex != string.Empty && full_qvalue != string.Empty)
                        {
                            rx = new Regex(qtest.ValidatorRegex);
                            if (!rx.Match(full_qvalue).Success)
                            {
                                validatedQuestionString += qtest.ValidatorMessage;
                                validated = false;
                            }
                        }

                        FillTextBox(qtest, full_qvalue);
                        break;
					case QuestionType.Password:
						node = _xDoc.SelectSingleNode("//input[@name='" + qtest.ClientID + "']");
						if(full_qvalue.Length > qtest.Maxlength)
						{
							validatedQuestionString += _localizer.Translate("Cannot exceed " + qtest.Maxlength.ToString() + " characters ");
							validated = false;
						}
						if(qtest.ValidatorRegex != string.Empty && full_qvalue != string.Empty)
						{
							rx = new Regex(qtest.ValidatorRegex);
							if(!rx.Match(full_qvalue).Success)
							{
								validatedQuestionString += qtest.ValidatorMessage;
								validated = false;
							}
						}
                        // The value must equal the companion field named with "_confirm" appended;
                        // if that field is missing, it is null and never equals the posted string.
                        string second_qvalue = Request.Form[qtest.ClientID + "_confirm"];

                        if (full_qvalue != second_qvalue)
                        {
                            validatedQuestionString += _localizer.Translate("Password confirmation does not match.");
                            validated = false;
                        }
						break;
				}
				// When there is a message, the control is wrapped in a span that holds a clone of
				// the control plus a "validationMessage" span. Messages are joined, so an empty
				// required field can show "Required " followed by a type message.
				if(validatedQuestionString != string.Empty)
				{
					// A message with no matching control in the layout cannot be shown, so
					// validation stops with an exception naming the form and the ClientID.
					if(node == null)
					{
						throw new Exception("Error validating form: " + _formpage.FormName + ", Question ID: " + qtest.ClientID);
					}
					XmlElement new_span = _xDoc.CreateElement("span");
					XmlElement validation_message_span = _xDoc.CreateElement("span");
					validation_message_span.InnerText = validatedQuestionString;
					XmlAttribute validateClass = _xDoc.CreateAttribute("class");
					validateClass.Value = "validationMessage";
					validation_message_span.Attributes.Append(validateClass);

					new_span.AppendChild(node.Clone());
					// For Calendar questions, the two siblings that follow the input are moved
					// into the wrapper as well, so they stay next to it.
					if(qtest.QuestionType == QuestionType.Calendar)
					{
						new_span.AppendChild(node.NextSibling.Clone());
						new_span.AppendChild(node.NextSibling.NextSibling.Clone());
						node.ParentNode.RemoveChild(node.NextSibling);
						node.ParentNode.RemoveChild(node.NextSibling);
					}
					new_span.AppendChild(validation_message_span);

					node.ParentNode.ReplaceChild(new_span, node);
				}
			}
			return validated;

		}

		/// <summary>
		/// Fill for output / review / resubmit
		/// </summary>
		/// <param name="instanceData"></param>
		public void FillFromInstance(InstanceTaskDataList instanceData)
		{
			// Matches each stored item to a question by ClientID or by SID and hands it to the
			// fill method for that question's type. Items whose question no longer exists are
			// ignored.
			var allQuestions = _formpage.Questions;
			instanceData.ForEach
			(
			    delegate(InstanceTaskData dataItem)
				{
                    Question fillQuestion = allQuestions.Find(q => (q.ClientID == dataItem.DataClientID 
                                                            || q.SID == dataItem.DataSID ));

					if(fillQuestion != null)
					{
						// Any type not listed below, such as ShortText, Date, Number or
						// EmailAddress, ends in FillTextBox.
						if(fillQuestion.QuestionType == QuestionType.MultiChoiceSelectList)
						{
							FillSelect(fillQuestion, dataItem.Value);
						}
						else if(fillQuestion.QuestionType == QuestionType.LongText)
						{
							FillTextArea(fillQuestion, dataItem.Value);
						}
						else if(fillQuestion.QuestionType == QuestionType.MultiChoiceCheckbox)
						{
							FillCheckBox(fillQuestion, dataItem.Value);
						}
						else if(fillQuestion.QuestionType == QuestionType.MultiChoiceRadioButton)
						{
							FillRadio(fillQuestion, dataItem.Value);
						}
                        else if (fillQuestion.QuestionType == QuestionType.YesNo)
                        {
                            FillSelect(fillQuestion, dataItem.Value);
                        }
						else if(fillQuestion.QuestionType == QuestionType.FileAttachment || fillQuestion.QuestionType == QuestionType.MultiFileAttachment)
						{
                            var attr = new Hashtable();
                            // A new Hashtable replaces the question's Attributes before the stored
                            // value is added under "value".
                            fillQuestion.Attributes = attr;
                            fillQuestion.Attributes.Add("value", dataItem.Value);
							FillFileAttachment(fillQuestion, Formatter.GetWebAppPath() + "/attachments" + dataItem.MetaValue2, dataItem.Value, dataItem.SID);
						}
						else if(fillQuestion.QuestionType == QuestionType.ContactSearch || fillQuestion.QuestionType == QuestionType.MultiContactSearch)
						{
							FillContactSearch(fillQuestion, dataItem.Value, dataItem.MetaValue1);
						}
						else if(fillQuestion.QuestionType == QuestionType.Hyperlink)
						{
							FillHyperlink(fillQuestion, dataItem.Value);
						}
						else if(fillQuestion.QuestionType == QuestionType.LineItem)
						{
                            // The whole list is passed because one line item question is made up
                            // of many stored rows.
                            FillLineItem(fillQuestion, dataItem, instanceData);
						}
						else if(fillQuestion.QuestionType == QuestionType.LineItemSum)
						{
                            FillLineItemSum(fillQuestion, dataItem);
						}
						else
						{
							FillTextBox(fillQuestion, dataItem.Value);
						}
					}
				}
			);

		}


		/// <summary>
		/// Returns HTML for form display w/out xml nodes for <fullform> and in correct case
		/// </summary>
		/// <returns></returns>
		public string GetFormDisplayHTML()
		{
			// Takes the inner XML of the wrapper root, so the wrapper itself is not emitted.
			// Removing the CDATA markers turns HTML that the fill methods inserted as CDATA
			// (attachment links, line item tables) into live markup, and the two namespace
			// declarations are stripped from the output.
			string formattedform = _xDoc.SelectSingleNode("//iapproveform")
				.InnerXml
				.Replace("<![CDATA[","")
				.Replace("]]>","")
				.Replace("xmlns:fc=\"junk\"","")
				.Replace("xmlns:asp=\"junk\"","");
			return formattedform;
		}

		/// <summary>
		/// Replaces dynamic questions with dynamic content
		/// </summary>
		private void MakeDynamicQuestions()
		{		
			// Only list questions that have a source query, a value column and a label column get
			// new options. A failure is logged per question, so one bad query does not stop the
			// others or the load.
			foreach(Question dynq in _formpage.Questions)
			{
				if(!string.IsNullOrEmpty(dynq.DbSourceQuery) && !string.IsNullOrEmpty(dynq.DbSourceValueColumn) && !string.IsNullOrEmpty(dynq.DbSourceLabelColumn))
				{
					try
					{
						switch(dynq.QuestionType)
						{
							case QuestionType.MultiChoiceSelectList:
								MakeDynamicSelect(dynq);
								break;
							case QuestionType.MultiChoiceCheckbox:
								MakeDynamicCheckBox(dynq);
								break;
							case QuestionType.MultiChoiceRadioButton:
								MakeDynamicRadio(dynq);
								break;
							default:
								break;
						}
					}
					catch(Exception e)
					{
						BaseService logging = new BaseService(_formpage.Token);
						logging.LogError(e);
					}
				}
			}
		}

		///// <summary>
		///// Generates dynamic options for radios and replaces parent node for a specific radio button question
		///// </summary>
		///// <param name="q"></param>
		private void MakeDynamicRadio(Question q)
		{

			// The inputs are collected before any spans are removed, so the loop below still sees
			// every static radio that has the question's name.
			XmlNodeList radiobuttons = _xDoc.SelectNodes("//input[@name='" + q.ClientID + "']");

			//reset inital radio button questions (save the first)
			foreach(XmlNode nl in _xDoc.SelectNodes("//span[@id='" + q.ClientID + "']"))
			{
				try
				{
					// Each span that carries the question's id is removed along with the node
					// after it; when there is no next sibling, the failed removal is ignored.
					nl.ParentNode.RemoveChild(nl.NextSibling);
				}
				catch
				{
                    // ignored
				}
				nl.ParentNode.RemoveChild(nl);
			}

			bool firstRadio = true;
			foreach(XmlNode nl in radiobuttons)
			{
				XmlDocumentFragment root = _xDoc.CreateDocumentFragment();
				
				// The first radio is replaced by the whole generated radio list, parsed from the
				// FRadioButtonList markup that Formatter renders; the remaining static radios are
				// deleted. That markup must be well-formed XML for InnerXml to accept it.
				if(firstRadio)
				{
					////REMOVE REQUIRED MESSAGE SPAN, BELOW THE FIRST RADIO IF EXISTS ////
					if(nl.ParentNode.SelectSingleNode("span[@id='" + q.ClientID + "_help']") != null)
					{
						nl.ParentNode.RemoveChild(nl.ParentNode.SelectSingleNode("span[@id='" + q.ClientID + "_help']"));
					}

					string fc_radiogroup = Formatter.GetControlHTML((FRadioButtonList)Formatter.MakeControl(q));

					root.InnerXml = fc_radiogroup;
					nl.ParentNode.ReplaceChild(root, nl);
					firstRadio = false;
				}
				else
				{
					//delete subsequent controls
					nl.ParentNode.RemoveChild(nl);
				}
			}
		}

		///// <summary>
		///// Generates dynamic options for checkboxes
		///// </summary>
		///// <param name="q"></param>
		private void MakeDynamicCheckBox(Question q)
		{
			// Follows the same steps as MakeDynamicRadio, using a generated FCheckBoxList.
			XmlNodeList nl = _xDoc.SelectNodes("//input[@name='" + q.ClientID + "']");

			if(nl != null)
			{
				//reset inital checkbox questions (save the first)
				foreach(XmlNode nl2 in _xDoc.SelectNodes("//span[@id='" + q.ClientID + "']"))
				{
					try
					{
						nl2.ParentNode.RemoveChild(nl2.NextSibling);
					}
					catch
					{
                        // ignored
					}
					nl2.ParentNode.RemoveChild(nl2);
				}

				// for new generation of checkboxes
				bool firstCheckbox = true;
				foreach(XmlNode checkbox in nl)
				{
					if(firstCheckbox)
					{
						if(checkbox.ParentNode.SelectSingleNode("span[@id='" + q.ClientID + "_help']") != null)
						{
							checkbox.ParentNode.RemoveChild(checkbox.ParentNode.SelectSingleNode("span[@id='" + q.ClientID + "_help']"));
						}

						XmlDocumentFragment root = _xDoc.CreateDocumentFragment();
						string fc_checkboxlist = Formatter.GetControlHTML((FCheckBoxList)Formatter.MakeControl(q));
						root.InnerXml = fc_checkboxlist;

						checkbox.ParentNode.ReplaceChild(root, checkbox);
						firstCheckbox = false;
					}
					else
					{
						checkbox.ParentNode.RemoveChild(checkbox);
					}
				}
			}
		}

		///// <summary>
		///// Generates auto dynamic select-options and replaces existing options for a specific select question
		///// </summary>
		///// <param name="q"></param>
		private void MakeDynamicSelect(Question q)
		{

			// Only the options are swapped: the generated select is parsed in its own document and
			// its inner XML is copied in, so the existing select element keeps its name and
			// attributes.
			XmlNode node = _xDoc.SelectSingleNode("//select[@name='" + q.ClientID + "']");

			if(node != null) //only transform what exists
			{
				//create FDropDownList control for dynamic rendering
				FDropDownList tempctrl = (FDropDownList)Formatter.MakeControl(q);

				XmlDocument xdoc_temp = new XmlDocument();
				//load control so that we can replace select option xml sections (so we get a select list with only the dynamic values)
				xdoc_temp.LoadXml(Formatter.GetControlHTML(tempctrl));
				//replace select list options with our new options.
				node.InnerXml = xdoc_temp.SelectSingleNode("//select").InnerXml;
			}
		}
        /// <summary>
        /// The sum question's grandparent element is removed from the layout, because FillLineItem
        /// prints the sum as the last row of the line item table.
        /// </summary>
        private void FillLineItemSum(Question q, InstanceTaskData dataItem)
        {
            XmlNode srcqnode = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "']");
            srcqnode = srcqnode.ParentNode.ParentNode; //z-index/relative div is parent["td"]["div"]
            srcqnode.ParentNode.RemoveChild(srcqnode);
        }

        private void FillLineItem(Question q, InstanceTaskData dataItem, InstanceTaskDataList instanceData)
        {
            // Only the item whose MetaValue1 is "0" builds the table; every other row item returns
            // here, so the table is inserted once.
            if (dataItem.MetaValue1 != "0")
                return;
            XmlNode srcqnode = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "']");
            string lineitemsid = dataItem.DataSID;
            // Collects the rows of this line item for the same recipient task, matching DataSID
            // case-insensitively or, when DataSID is empty, matching Property.
            List<InstanceTaskData> lineItemTempry = instanceData.FindAll(idata => idata.InstanceRecipTaskSID.Equals(dataItem.InstanceRecipTaskSID) && ((idata.DataSID != string.Empty && idata.DataSID.Equals(lineitemsid, StringComparison.OrdinalIgnoreCase)) || (idata.DataSID == string.Empty && idata.Property.Equals(lineitemsid))));


            // Rows are sorted by MetaValue1 as strings, so "10" comes before "2".
            List<InstanceTaskData> columnList = (from d in lineItemTempry 
                                                orderby d.MetaValue1
                                                select d).ToList();

            Question.QuestionService questionService = new Question.QuestionService(_formpage.Token);
            QuestionLineItemColumn.QuestionLineItemColumnService lineItemService = new QuestionLineItemColumn.QuestionLineItemColumnService(_formpage.Token);
            QuestionLineItemColumnList lineItemColumn = lineItemService.List(lineitemsid);
            string[] splitSeparator = { ";;" };
            string exlStr = "";
            string htmlStr = "";
            htmlStr += "<table border='1'>";
            htmlStr += "<tr>";
            //make the header of the table
            for (int t = 0; t < lineItemColumn.Count; t++)
            {
                exlStr += lineItemColumn[t].ColumnLabel + "\t";
                htmlStr += "<td><b>" + lineItemColumn[t].ColumnLabel + "</b></td>";
            }
            exlStr += "\n\r";
            htmlStr += "</tr>";
            //make the body of the table
            for (int t = 0; t < columnList.Count; t++)
            {
                // Cells are separated by ";;". Each value ends with the separator, so the last,
                // empty piece is skipped: "5;;apple;;" gives two cells. Cell c is formatted with
                // column c's style.
                string[] valueArray = columnList[t].Value.Split(splitSeparator, StringSplitOptions.None);
                htmlStr += "<tr>";
                for (int c = 0; c < valueArray.Length - 1; c++)
                {
                    string value = questionService.FormatLineItemValue(valueArray[c], lineItemColumn[c].ColumnStyle);
                    exlStr += value + "\t";
                    htmlStr += "<td>" + HttpUtility.HtmlEncode(value) + "</td>";
                }
                exlStr += "\n\r";
                htmlStr += "</tr>";
            }


            // show line item sum
            Question lineItemSum = questionService.GetLineItemSumFromLineItem(lineitemsid);
            if (lineItemSum != null)
            {
                // The sum row uses the first stored item of the linked sum question for the same
                // task and is drawn in bold below the body rows.
                List<InstanceTaskData> lineSumList = (from d in instanceData.FindAll(idata => idata.InstanceRecipTaskSID.Equals(dataItem.InstanceRecipTaskSID) && ((idata.DataSID != string.Empty && idata.DataSID.Equals(lineItemSum.SID, StringComparison.OrdinalIgnoreCase)) || (idata.DataSID == string.Empty && idata.Property.Equals(lineItemSum.SID))))
                                                      orderby d.MetaValue1
                                                      select d).ToList();
                if (lineSumList != null && lineSumList.Count() > 0)
                {
                    htmlStr += "<tr>";
                    string[] valueArray = lineSumList[0].Value.Split(splitSeparator, StringSplitOptions.None);
                    for (int c = 0; c < valueArray.Length - 1; c++)
                    {
                        string value = questionService.FormatLineItemValue(valueArray[c], lineItemColumn[c].ColumnStyle);
                        exlStr += value + "\t";
                        htmlStr += "<td><b>" + HttpUtility.HtmlEncode(value) + "</td>";
                    }
                    exlStr += "\n\r";
                    htmlStr += "</tr>";
                }
            }

            htmlStr += "</table>";
            // The table is inserted as CDATA and the input is removed; GetFormDisplayHTML later
            // strips the CDATA markers so that the table is output as markup.
            srcqnode.ParentNode.InsertAfter(_xDoc.CreateCDataSection(htmlStr), srcqnode);
            srcqnode.ParentNode.RemoveChild(srcqnode);
            
        }

		private void FillTextBox(Question q, string qvalue)
		{
			// Fills only the first input with this name, setting its value attribute or adding one
			// when it is missing.
			XmlNode node = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "']");
			if(node != null)
			{
				if(node.Attributes["value"] != null)
				{
					node.Attributes["value"].Value = qvalue;
				}
				else
				{
					XmlAttribute qvalueAttr = _xDoc.CreateAttribute("value");
					qvalueAttr.Value = qvalue;
					node.Attributes.Append(qvalueAttr);
				}
			}
		}
		private void FillFileAttachment(Question q, string qvalue, string qvalue2, string datasid)
		{
			XmlNode node = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "']");
			if(node != null)
			{
				if(qvalue != string.Empty)
				{
					// qvalue is the link URL and qvalue2 is the link text. The hidden "_attachval"
					// field carries the stored data SID, which GetFormValues and ValidateForm read
					// to keep the earlier file.
					string hyperlinkhtml = "<br /><a href=\"" + qvalue + "\" target=\"_blank\">" + qvalue2 + "</a>" + 
				                         "<input type=\"hidden\" name=\"" + q.ClientID + "_attachval\" value=\"" + datasid + "\" />";
					node.ParentNode.InsertAfter(_xDoc.CreateCDataSection(hyperlinkhtml), node);
				}
				else
				{
					if(node.Attributes["value"] != null)
					{
						node.Attributes["value"].Value = datasid;
					}
					else
					{
						XmlAttribute qvalueAttr = _xDoc.CreateAttribute("value");
						qvalueAttr.Value = qvalue;
						node.Attributes.Append(qvalueAttr);
					}
				}
			}
		}
		private void FillContactSearch(Question q, string qvalue, string qvalue2)
		{
			XmlNode node = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "']");
			XmlNode node2 = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "_name']");
			// The main input receives qvalue and the "_name" companion input receives the display
			// name in qvalue2.
			if(node != null)
			{
				if(node.Attributes["value"] != null)
				{
					node.Attributes["value"].Value = qvalue;
				}
				else
				{
					XmlAttribute qvalueAttr = _xDoc.CreateAttribute("value");
					qvalueAttr.Value = qvalue;
					node.Attributes.Append(qvalueAttr);
				}

				if(node2 != null && node2.Attributes["value"] != null)
				{
					node2.Attributes["value"].Value = qvalue2;
				}
				else
				{
					XmlAttribute qvalueAttr = _xDoc.CreateAttribute("value");
					qvalueAttr.Value = qvalue2;
                    if (node2 == null)
					{
						node.Attributes.Append(qvalueAttr);
					}
					else
					{
						node2.Attributes.Append(qvalueAttr);
					}
				}
			}

		}
		private void FillHyperlink(Question q, string qvalue)
		{
			XmlNode node = _xDoc.SelectSingleNode("//input[@name='" + q.ClientID + "']");
			if(node != null)
			{
				if(qvalue != string.Empty)
				{
					Uri link;
					// Only absolute URIs with the http, https, ftp or mailto scheme become a link
					// that opens in a new window. Any other value replaces the input as plain
					// text, so the filled form shows it read-only.
					if (Uri.TryCreate(qvalue, UriKind.Absolute, out link)
						&& (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps
							|| link.Scheme == Uri.UriSchemeFtp || link.Scheme == Uri.UriSchemeMailto))
					{
						XmlElement hyperlinknode = _xDoc.CreateElement("a");
						hyperlinknode.SetAttribute("href", qvalue);
						hyperlinknode.SetAttribute("target", "_blank");
						hyperlinknode.InnerText = qvalue;
						node.ParentNode.ReplaceChild(hyperlinknode, node);
					}
					else
					{
						node.ParentNode.ReplaceChild(_xDoc.CreateTextNode(qvalue), node);
					}
				}
				else
				{
					if(node.Attributes["value"] != null)
					{
						node.Attributes["value"].Value = qvalue;
					}
					else
					{
						XmlAttribute qvalueAttr = _xDoc.CreateAttribute("value");
						qvalueAttr.Value = qvalue;
						node.Attributes.Append(qvalueAttr);
					}
				}
			}
		}

		private void FillTextArea(Question q, string qvalue)
		{
			XmlNode node = _xDoc.SelectSingleNode("//textarea[@name='" + q.ClientID + "']");
			if(node != null)
			{
				// InnerText stores the value as escaped text, so markup typed by a user is shown
				// literally.
				node.InnerText = qvalue;
			}
		}

		private void FillRadio(Question q, string qvalue)
		{
			XmlNodeList nl = _xDoc.SelectNodes("//input[@name='" + q.ClientID + "']");
			if(nl != null)
			{
				char[] comma = {','};
				// ", " is first reduced to "," so "a, b" splits into "a" and "b"; a choice value
				// that itself contains a comma is split as well.
				string[] values = qvalue.Replace(", ", ",").Split(comma);
				for(int x = 0; x < values.Length; x++)
				{
					// Every value pass also unchecks the non-matching inputs, so when several
					// values are given, only the radio matching the last one stays checked: "a,b"
					// leaves only b checked.
					foreach(XmlNode n in nl)
					{
						if(values[x] == n.Attributes["value"].Value)
						{
							if(n.Attributes["checked"] != null)
							{
								n.Attributes["checked"].Value = "true";
							}
							else
							{
								XmlAttribute checkedAttr = _xDoc.CreateAttribute("checked");
								checkedAttr.Value = "true";
								n.Attributes.Append(checkedAttr);
							}
						}
						else if(n.Attributes["checked"] != null)
						{
							n.Attributes.Remove(n.Attributes["checked"]);
						}
					}
				}

			}
			
		}

		private void FillCheckBox(Question q, string qvalue)
		{
			XmlNodeList nl = _xDoc.SelectNodes("//input[@name='" + q.ClientID + "']");
			if(nl != null)
			{
				char[] comma = {','};
				List<string> values = new List<string>();
				values.AddRange(qvalue.Replace(", ", ",").Split(comma));
				// Every listed value is checked and every other box is unchecked, so "x, y" checks
				// x and y and clears the rest.
				foreach(XmlNode n in nl)
				{
					if(values.Contains(n.Attributes["value"].Value))
					{
						if(n.Attributes["checked"] != null)
						{
							n.Attributes["checked"].Value = "true";
						}
						else
						{
							XmlAttribute checkedAttr = _xDoc.CreateAttribute("checked");
							checkedAttr.Value = "true";
							n.Attributes.Append(checkedAttr);
						}
					}
					else if(n.Attributes["checked"] != null)
					{
						n.Attributes.Remove(n.Attributes["checked"]);
					}
				}

			}
		}

        private void FillSelect(Question q, string qvalue)
        {
            XmlNode node = _xDoc.SelectSingleNode("//select[@name='" + q.ClientID + "']");
			
            if (node != null)
            {
                // The option whose value equals qvalue is selected and other options lose their
                // selection.
                XmlNodeList nodeList = node.SelectNodes("//select[@name='" + q.ClientID + "']/option");
                foreach (XmlNode n in nodeList)
                {
                    if (n.Attributes.Count > 0 && n.Attributes["value"] != null && n.Attributes["value"].Value != null && n.Attributes["value"].Value == qvalue)
                    {
                        if (n.Attributes["selected"] != null)
                        {
                            n.Attributes["selected"].Value = "true";
                        }
                        else
                        {
                            XmlAttribute selectedAttr = _xDoc.CreateAttribute("selected");
                            n.Attributes.Append(selectedAttr);
                            n.Attributes["selected"].Value = "true";
                        }
                    }
                    else if (n.Attributes.Count > 0 && n.Attributes["value"] != null && n.Attributes["value"].Value != null && n.Attributes["value"].Value == "SELECTED_PLACEHOLDER")
                    {
                        XmlAttribute selectedAttr = _xDoc.CreateAttribute("selected");
                        n.Attributes.Append(selectedAttr);
                        n.Attributes["selected"].Value = "true";
                        n.Attributes["value"].Value = qvalue;
                        n.InnerText = qvalue;
                    }
                    else if (n.Attributes.Count > 0 && n.Attributes["selected"] != null)
                    {
                        n.Attributes.Remove(n.Attributes["selected"]);
                    }
                }
            }
        }




		/// <summary>
		/// Maps a QuestionType name to the stored data type. For example, "MultiChoiceRadioButton"
		/// and "YesNo" become List, "Calendar" becomes DateTime, and any name not listed, such as
		/// "Number", becomes String.
		/// </summary>
		public static DataType GetDataType(string datatype)
		{
			if(datatype.StartsWith("MultiChoice") || datatype=="YesNo")
			{
				return DataType.List;						//all are multichoice lists (select|radio|checkbox)
			}
			else if(datatype=="Date" || datatype=="Calendar")
			{
				return DataType.DateTime;					//literally datetime
			}
			else if(datatype=="FileAttachment" || datatype=="MultiFileAttachment")
			{
				return DataType.FileAttachment;
			}
			else if(datatype=="LineItem")
			{
				return DataType.LineItem;
			}
            else if (datatype == "LineItemSum")
            {
                return DataType.LineItemSum;			
            }
            else
			{
				return DataType.String;						//all else are strings
			}
		}

		/// <summary>
		/// Returns true if cliendid has no question match in Q table!
		/// </summary>
		/// <param name="clientid"></param>
		/// <returns></returns>
		private bool IsNewQuestion(string clientid)
		{
			// An empty client id always counts as new. Otherwise any exception from the lookup is
			// taken to mean that no question has this id on the form.
			bool isnew = true;
			if(clientid != string.Empty)
			{
				try
				{
					_questionservice.GetQuestionByClientID(clientid, _formpage.FormID);
					isnew = false;
				}
				catch
				{
                    // assume this is the one that is new
				}
			}

			return isnew;
		}

		private bool IsNewChoice(string clientid, string choicevalue)
		{
			// Returns false only when the question is found and already has a choice with exactly
			// the same value (case-sensitive); a failed lookup or an empty client id counts as
			// new.
			bool isnew = true;
			if (clientid != string.Empty)
			{
				try
				{
					Question qid = _questionservice.GetQuestionByClientID(clientid, _formpage.FormID);
					var choice = qid.GetChoices().Find(c => c.ChoiceValue == choicevalue);
					if (choice != null)
					{
						isnew = false;
					}
				}
				catch
				{
                    // assume this is the one that is new
				}
			}

			return isnew;
		}

		/// <summary>
		/// Returns groupname (_QX_) for use with radios and checkboxes.  If the name has no "_" after the group start,
		/// the whole name is returned
		/// </summary>
		/// <param name="inputNode"></param>
		/// <returns></returns>
		private static string GetListID(System.Xml.XmlNode inputNode)
		{
			string ret = string.Empty;
			ret = inputNode.Attributes["name"].Value;
			int nbegin = ret.IndexOf("_Q");
			if(nbegin == -1)
			{
				nbegin = 0;
			}
			int nend = ret.IndexOf("_", nbegin);
			if(nend != -1)
			{
				ret = ret.Substring(nbegin, nend - nbegin);
			}
			return ret;
		}

		private string getCleanHTML(string dirtyHTML)
		{
			//could break if other tags need closing, not sure how reliable (ignoring these errors)
			string cleaned = string.Empty;
			try
			{
				// Repairs the HTML into well-formed XML and records the reader's error text in the
				// public errors field.
				SGMLReaderHelper reader = new SGMLReaderHelper();
				
				cleaned = reader.ProcessString(dirtyHTML);
				errors = reader.Errors;
			}
			catch( Exception ex)
			{
				throw ex;
			}
			return cleaned;
		}

		public static bool IsNumeric(object Expression)
		{
			double retNum;

			// Parses with the invariant culture and NumberStyles.Any, which allows whitespace,
			// signs, parentheses, thousands separators and exponents: "(1,000.5)" and "1e3" pass.
			// A null argument becomes an empty string and fails.
			bool isNum = Double.TryParse(Convert.ToString(Expression), System.Globalization.NumberStyles.Any, System.Globalization.NumberFormatInfo.InvariantInfo, out retNum);
			return isNum;
		}
	}
}
