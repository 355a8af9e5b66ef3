/*
 * Turns form Question definitions into HTML for web forms. Each F* control is a LiteralControl
 * whose Text holds markup produced by building a standard HtmlControl from its Question and
 * rendering it with Formatter.GetControlHTML. The markup is built only when a Question is
 * supplied, through the constructor or, for two controls, a property setter; the parameterless
 * constructors leave Text empty. Formatter.MakeControl picks the control class from QuestionType.
 * CreateDefaultFormControlRow places that control in a table row beside the question label and its
 * help or required marker. FFormPage instead wraps a prebuilt HTML string as a child control.
 */
namespace Obvetro.Workflow.AppService.FormBuilder.FormControls
{
    using System;
    using System.Text;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.HtmlControls;
    using System.Web.UI.WebControls;
    using Obvetro.Workflow.AppService.Common;

    #region FDisplayLabel

    /// <summary>
    /// Renders a question as a text input tagged as a display label, carrying the question's
    /// DefaultText attribute when one exists.
    /// </summary>
    [ParseChildren(true)]
    [PersistChildren(true)]
    [ToolboxData("<{0}:FDisplayLabel runat=server></{0}:FDisplayLabel>")]
    public class FDisplayLabel : LiteralControl, INamingContainer
    {
        /// <summary>
        /// Name and Value are stored but never read by SetDefault in this control.
        /// </summary>
        private string _name = string.Empty;
        private string _value = string.Empty;
        /// <summary>
        /// Needed by SetDefault, which reads its ClientID, Token and SID.
        /// </summary>
        private Question _question;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Question Question
        {
            get { return _question; }
            set { _question = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public FDisplayLabel()
        {

        }

        /// <summary>
        /// Renders straight away; a null question makes SetDefault fail when it reads ClientID.
        /// </summary>
        public FDisplayLabel(Question question)
        {
            _question = question;
            SetDefault();
        }

        /// <summary>
        /// Assigns Text rather than appending, so calling it again replaces the markup.
        /// </summary>
        protected void SetDefault()
        {
            // ID and Name both take the question's ClientID so the posted field name matches the
            // question.
            HtmlInputText ctrl = new HtmlInputText("text");
            string clientid = _question.ClientID;

            ctrl.ID = clientid;
            ctrl.Name = clientid;

            // Attributes are loaded with the question's own token, one lookup per rendered
            // control.
            QuestionAttributeService qas = new QuestionAttributeService(_question.Token);

            // Find returns null when no attribute has the key DefaultText; the _default_text
            // attribute is then left off.
            QuestionAttribute qa = qas.SelectAllAttributes(_question.SID).Find(delegate(QuestionAttribute q)
            {
                return q.Key == "DefaultText";
            });


            // Custom attribute that marks the input's role in the rendered markup.
            ctrl.Attributes.Add("_obvetro_type", "displaylabel");

            if (qa != null)
            {
                ctrl.Attributes.Add("_default_text", qa.Value);
            }

            // The input element is turned into literal markup, so it is not a server control of
            // this page.
            this.Text = Formatter.GetControlHTML(ctrl);
        }
    }

    #endregion

    #region FDropDownList

    /// <summary>
    /// Renders a question's choices as a select element with the stored default choices preselected
    /// and an empty first option.
    /// </summary>
    [ParseChildren(true)]
    [PersistChildren(true)]
    [ToolboxData("<{0}:FDropDownList runat=server></{0}:FDropDownList>")]
    public class FDropDownList : LiteralControl, INamingContainer
    {
        private string _name = string.Empty;
        private string _value = string.Empty;
        private Question _question;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Question Question
        {
            get { return _question; }
            set { _question = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public FDropDownList()
        {

        }

        /// <summary>
        /// Renders straight away from the question's choices.
        /// </summary>
        public FDropDownList(Question question)
        {
            _question = question;
            SetDefault();
        }

        /// <summary>
        /// Binds the choice list to the select, marks default choices, then inserts the empty
        /// option, overwriting Text.
        /// </summary>
        protected void SetDefault()
        {
            HtmlSelect ctrl = new HtmlSelect();
            
            string clientid = _question.ClientID;
            ctrl.ID = clientid;
            ctrl.Name = clientid;

            QuestionChoiceList qcl = _question.GetChoices();

            ctrl.ID = clientid;
            ctrl.Name = clientid;
            // Choices bind with ChoiceLabel as the visible text and ChoiceValue as the option
            // value.
            ctrl.DataSource = qcl;
            ctrl.DataTextField = "ChoiceLabel";
            ctrl.DataValueField = "ChoiceValue";
            ctrl.DataBind();

            // Marks each choice whose Selected is Yes, looked up by value; FindByValue returns
            // null for a value not in the list, and that choice is skipped.
            foreach (QuestionChoice qc in qcl)
            {
                if (qc.Selected == YesNo.Yes)
                    if (ctrl.Items.FindByValue(qc.ChoiceValue) != null)
                    {
                        ctrl.Items.FindByValue(qc.ChoiceValue).Selected = true;
                    }
            }

            // Blank option added to fix multilingualism bug
            ctrl.Items.Insert(0, string.Empty);

            // The blank option at index 0 is added after the defaults are marked, so it does not
            // shift which options are selected.
            this.Text = Formatter.GetControlHTML(ctrl);
        }
    }

    #endregion

    #region FYesNo

    /// <summary>
    /// Renders a yes/no question as a select built from the YesNo enum, with an empty first option.
    /// </summary>
    [ParseChildren(true)]
    [PersistChildren(true)]
    [ToolboxData("<{0}:FYesNo runat=server></{0}:FYesNo>")]
    public class FYesNo : LiteralControl, INamingContainer
    {
        private string _name = string.Empty;
        private string _value = string.Empty;
        private Question _question;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Question Question
        {
            get { return _question; }
            set { _question = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public FYesNo()
        {

        }

        public FYesNo(Question question)
        {
            _question = question;
            SetDefault();
        }

        /// <summary>
        /// Overwrites Text with the rendered select each time it runs.
        /// </summary>
        protected void SetDefault()
        {
            HtmlSelect ctrl = new HtmlSelect();
            string clientid = _question.ClientID;
            ctrl.ID = clientid;
            ctrl.Name = clientid;

            // EnumService lists the YesNo members using the question's token.
            EnumChoice.EnumService es = new EnumChoice.EnumService(_question.Token, typeof(YesNo));
            // Options use EnumVal as the visible text and EnumKey as the submitted value.
            ctrl.DataSource = es.EnumChoices;
            ctrl.DataTextField = "EnumVal";
            ctrl.DataValueField = "EnumKey";
            ctrl.DataBind();

            // Blank option added to fix multilingualism bug
            ctrl.Items.Insert(0, string.Empty);

            this.Text = Formatter.GetControlHTML(ctrl);
        }
    }

    #endregion

    #region FCheckBoxList

    /// <summary>
    /// Renders a question's choices as a run of checkboxes, each followed by a span holding its
    /// label.
    /// </summary>
    [ParseChildren(true)]
    [PersistChildren(true)]
    [ToolboxData("<{0}:FCheckBoxList runat=server></{0}:FCheckBoxList>")]
    public class FCheckBoxList : LiteralControl, INamingContainer
    {
        private string _name = string.Empty;
        private string _value = string.Empty;
        private Question _question;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Question Question
        {
            get { return _question; }
            // Setting Question renders immediately, appending to whatever Text already holds.
            set { _question = value; SetDefault(); }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public FCheckBoxList()
        {

        }

        public FCheckBoxList(Question question)
        {
            _question = question;
            SetDefault();
        }

        /// <summary>
        /// Appends one checkbox and one label span per choice; nothing clears Text first.
        /// </summary>
        protected void SetDefault()
        {
            string clientid = _question.ClientID;

            // The choices are modified in place below, with escaped labels and filled-in values.
            QuestionChoiceList qcl = _question.GetChoices();
            
            // Default is all with Selected = yes

            int index = 1;
            foreach (QuestionChoice qc in qcl)
            {
                HtmlInputCheckBox ctrl = new HtmlInputCheckBox();
                ctrl.ID = clientid;
                // Escapes bare ampersands and then collapses double escapes. For example, "A & B"
                // becomes "A &amp; B", and "A &amp; B" stays as it is. This mutates the shared
                // choice object.
                qc.ChoiceLabel = qc.ChoiceLabel.Replace("&", "&amp;").Replace("&amp;amp;", "&amp;");

                // A choice without a value takes its already escaped label as the value, so a
                // label "A & B" yields the value "A &amp; B".
                if (qc.ChoiceValue == string.Empty)
                {
                    qc.ChoiceValue = qc.ChoiceLabel;
                }

                ctrl.Value = qc.ChoiceValue;

                // A stored default wins; otherwise the box is checked when Value, as set before
                // rendering, equals the choice's value.
                if (qc.Selected == YesNo.Yes && ctrl.Value != string.Empty)
                {
                    ctrl.Checked = true;
                }
                else if (this.Value == qc.ChoiceValue)
                {
                    ctrl.Checked = true;
                }

                this.Text += Formatter.GetControlHTML(ctrl);
                // HtmlEncode turns the already escaped "&amp;" into "&amp;amp;", and the Replace
                // brings it back to a single "&amp;".
                this.Text += "<span id=\"" + clientid + "\">" + HttpUtility.HtmlEncode(qc.ChoiceLabel).Replace("&amp;amp;", "&amp;") + "</span><br/>";

                index++;
            }
        }
    }

    #endregion

    #region FRadioButtonList

    /// <summary>
    /// Renders a question's choices as one radio group, each button followed by a span holding its
    /// label.
    /// </summary>
    [ParseChildren(true)]
    [PersistChildren(true)]
    [ToolboxData("<{0}:FRadioButtonList runat=server></{0}:FRadioButtonList>")]
    public class FRadioButtonList : LiteralControl, INamingContainer
    {
        private string _name = string.Empty;
        private string _value = string.Empty;
        private Question _question;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Question Question
        {
            get { return _question; }
            set { _question = value; }
        }

        public string Value
        {
            get { return _value; }
            // SetDefault appends to Text, so setting Value clears Text and renders the radios again,
            // now with the matching one checked. Nothing is rendered until Question is set.
            set { _value = value; if (_question != null) { this.Text = string.Empty; SetDefault(); } }
        }

        public FRadioButtonList()
        {

        }

        public FRadioButtonList(Question question)
        {
            _question = question;
            SetDefault();
        }

        /// <summary>
        /// Appends one radio button and label span per choice; the Value setter clears Text before
        /// calling it again.
        /// </summary>
        protected void SetDefault()
        {
            string clientid = _question.ClientID;

            QuestionChoiceList qcl = _question.GetChoices();

            // Default is all with Selected = yes

            int index = 1;
            foreach (QuestionChoice qc in qcl)
            {
                HtmlInputRadioButton ctrl = new HtmlInputRadioButton();
                // Every button shares the ClientID as its name, so the browser treats them as one
                // group and submits a single value.
                ctrl.Name = clientid;
                // IDs are numbered from 1 to keep them distinct, for example Q1_1, Q1_2 for
                // ClientID Q1.
                ctrl.ID = clientid + "_" + index.ToString();

                qc.ChoiceLabel = qc.ChoiceLabel.Replace("&", "&amp;").Replace("&amp;amp;", "&amp;");
                // Double quotes become single quotes so the label can sit inside a quoted
                // attribute when it is also used as the value.
                qc.ChoiceLabel = qc.ChoiceLabel.Replace("\"", "'");

                if (qc.ChoiceValue == string.Empty)
                {
                    qc.ChoiceValue = qc.ChoiceLabel;
                }
                // The value gets the same escaping as the label; example: a value of 5" & up
                // becomes 5' &amp; up.
                ctrl.Value = qc.ChoiceValue.Replace("&", "&amp;").Replace("&amp;amp;", "&amp;");
                ctrl.Value = ctrl.Value.Replace("\"", "'");

                // A stored default checks the button first; only otherwise is the current Value
                // compared with the choice's stored ChoiceValue.
                if (qc.Selected == YesNo.Yes && ctrl.Value != string.Empty)
                {
                    ctrl.Checked = true;
                }
                else if (this.Value == qc.ChoiceValue)
                {
                    ctrl.Checked = true;
                }

                this.Text += Formatter.GetControlHTML(ctrl);
                this.Text += "<span id=\"" + clientid + "\">" + HttpUtility.HtmlEncode(qc.ChoiceLabel).Replace("&amp;amp;", "&amp;") + "</span><br/>";

                index++;
            }
        }
    }

    #endregion

    #region FPassword

    /// <summary>
    /// Renders a password question as two password inputs, the second for confirmation, both capped
    /// at the question's maximum length.
    /// </summary>
    [ToolboxData("<{0}:FTextBox runat=server></{0}:FTextBox>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FPassword : LiteralControl, INamingContainer
    {
        private string _name = string.Empty;
        private string _value = string.Empty;
        private Question _question;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public Question Question
        {
            get { return _question; }
            set { _question = value; }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public FPassword()
        {

        }

        public FPassword(Question question)
        {
            _question = question;
            SetDefault();
        }

        /// <summary>
        /// Builds both inputs and overwrites Text with the first input, a line break, the second
        /// input and a translated confirm caption.
        /// </summary>
        protected void SetDefault()
        {
            HtmlInputText ctrl = new HtmlInputText("password");
            HtmlInputText ctrl2 = new HtmlInputText("password");
            
            string clientid = _question.ClientID;
            ctrl.ID = clientid;
            ctrl.Name = clientid;
            ctrl.Style.Add(HtmlTextWriterStyle.Width, "125px");

            // The confirmation field reuses ClientID with a _confirm suffix, so the two values
            // post under separate names.
            ctrl2.ID = clientid + "_confirm";
            ctrl2.Name = clientid + "_confirm";
            ctrl2.Style.Add(HtmlTextWriterStyle.Width, "125px");

            // Localizer uses the question's token to translate the tooltip and caption.
            Localizer l = new Localizer(_question.Token);

            ctrl.MaxLength = this.Question.Maxlength;
            ctrl2.MaxLength = this.Question.Maxlength;

            // Example: with Maxlength 20 the text sent for translation is "Maximum of 20
            // characters"; only the first input gets this title.
            ctrl.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));

            this.Text = Formatter.GetControlHTML(ctrl);
            this.Text += "<br />" + Formatter.GetControlHTML(ctrl2) + "  (" + l.Translate("confirm password") + ")";
        }
    }

    #endregion

    #region FFormPage

    /// <summary>
    /// Placeholder that emits a prebuilt HTML string as its only child and renames its naming
    /// container on load.
    /// </summary>
    [ToolboxData("<{0}:FFormPage runat=server></{0}:FFormPage>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FFormPage : PlaceHolder, System.Web.UI.INamingContainer
    {
        private string _html = string.Empty;

        public FFormPage()
        {

        }

        public FFormPage(string HTML)
        {
            _html = HTML;
        }

        public string HTML
        {
            get { return _html; }
            set { _html = value; }
        }

        /// <summary>
        /// Adds the stored HTML as a literal before the base runs, so a change to HTML after child
        /// controls are built is not shown.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.Controls.Add(new LiteralControl(_html));
            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            // NamingContainer is the nearest ancestor naming container, not this control, so this
            // renames that ancestor to IFORM, which changes the client IDs generated under it.
            this.NamingContainer.ID = "IFORM";
            base.OnLoad(e);
        }
    }

    #endregion

    #region Formatter

    /// <summary>
    /// Static helpers that pick a control for each QuestionType, render controls to strings and
    /// build label and help markup.
    /// </summary>
    public class Formatter
    {
        /// <summary>
        /// Builds the default row for a question and renders it to an HTML string through a
        /// StringBuilder-backed writer.
        /// </summary>
        public static string CreateDefaultFormControlRowHTML(Question q)
        {
            TableRow row = CreateDefaultFormControlRow(q);
            StringBuilder sb = new StringBuilder();
            HtmlTextWriter httw = new HtmlTextWriter(new System.IO.StringWriter(sb));
            row.RenderControl(httw);
            return sb.ToString();
        }

        /// <summary>
        /// Builds a two-cell row of label plus control; a display label gets a single centred cell
        /// spanning both columns.
        /// </summary>
        public static TableRow CreateDefaultFormControlRow(Question q)
        {
            TableRow row = new TableRow();

            TableCell cell = new TableCell();
            Label question = new Label();
            question.Text = q.Label;

            // Help markup is appended when the question is required or has help text; it carries
            // the asterisk, the help link, or both.
            if (q.Required == YesNo.Yes || q.Help != string.Empty)
            {
                question.Text += GetHelpSpan(q);
            }

            cell.Controls.Add(question);

            // Add our controls
            TableCell answer = new TableCell();
            // MakeControl returns object, so the result is cast to Control for the cell.
            answer.Controls.Add(MakeControl(q) as Control);
            // For a display label the label cell is built but not added, and the answer cell takes
            // the full width instead.
            if (q.QuestionType != QuestionType.DisplayLabel)
            {
                row.Cells.Add(cell);
            }
            else 
            {
                answer.ColumnSpan = 2;
                answer.Width = new Unit(100, UnitType.Percentage);
                answer.HorizontalAlign = HorizontalAlign.Center;
            }
        
            row.Cells.Add(answer);

            return row;
        }

        /// <summary>
        /// Renders any control into a string; the F* controls use this to turn their HtmlControls
        /// into literal Text.
        /// </summary>
        public static string GetControlHTML(Control c)
        {
            StringBuilder sb = new StringBuilder();
            HtmlTextWriter httw = new HtmlTextWriter(new System.IO.StringWriter(sb));
            c.RenderControl(httw);
            return sb.ToString();
        }

        /// <summary>
        /// Maps a question type to its rendering control; types without their own case, and the
        /// default branch, fall back to FTextBox.
        /// </summary>
        public static object MakeControl(Question q)
        {
            switch (q.QuestionType)
            {
                case QuestionType.DisplayLabel:
                    {
                        return new FDisplayLabel(q);
                    }
                case QuestionType.ShortText:
                    {
                        return new FTextBox(q);
                    }
                case QuestionType.Hidden:
                    {
                        return new FHidden(q);
                    }
                case QuestionType.LongText:
                case QuestionType.RichText:
                    {
                        return new FTextArea(q);
                    }
                case QuestionType.YesNo:
                    {
                        return new FYesNo(q);
                    }
                case QuestionType.MultiChoiceSelectList:
                    {
                        return new FDropDownList(q);
                    }
                // Time zones render as a drop-down of the question's choices.
                case QuestionType.TimeZone:
                    {
                        return new FDropDownList(q);
                    }
                case QuestionType.MultiChoiceCheckbox:
                    {
                        return new FCheckBoxList(q);
                    }
                case QuestionType.MultiChoiceRadioButton:
                    {
                        return new FRadioButtonList(q);
                    }
                case QuestionType.FileAttachment:
                    {
                        return new FHtmlInputFile(q);
                    }
                // Single and multiple file attachments both use FHtmlInputFile.
                case QuestionType.MultiFileAttachment:
                    {
                        return new FHtmlInputFile(q);
                    }
                case QuestionType.Date:
                    {
                        return new FTextBox(q);
                    }
                case QuestionType.Hyperlink:
                    {
                        return new FTextBox(q);
                    }
                case QuestionType.Calendar:
                    {
                        return new FTextBox(q);
                    }
                case QuestionType.Number:
                    {
                        return new FTextBox(q);
                    }
                case QuestionType.EmailAddress:
                    {
                        return new FEmail(q);
                    }
                case QuestionType.SearchBox:
                    {
                        return new FTextBox(q);
                    }
                case QuestionType.Password:
                    {
                        return new FPassword(q);
                    }
                case QuestionType.LineItem:
                    {
                        return new FLineItem(q);
                    }
                case QuestionType.LineItemSum:
                    {
                        return new FLineItemSum(q);
                    }
                default:
                    {
                        return new FTextBox(q);
                    }
            }
        }

        /// <summary>
        /// Returns the application's virtual path, or an empty string at the site root or with no
        /// current request.
        /// </summary>
        public static string GetWebAppPath()
        {
            if (System.Web.HttpContext.Current != null)
            {
                // Returning empty for "/" keeps paths built as GetWebAppPath() + "/iwrequest/..."
                // from starting with a double slash; an app at /forms gives /forms/iwrequest/....
                if (System.Web.HttpContext.Current.Request.ApplicationPath != "/")
                {
                    return System.Web.HttpContext.Current.Request.ApplicationPath;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the span placed after a question label, holding a help popup link when help text
        /// exists and an asterisk when the question is required.
        /// </summary>
        public static string GetHelpSpan(Question q)
        {
            string tagspan = "";

            // The span ID is the question's ClientID plus _help; the markup starts with a space to
            // separate it from the label text.
            tagspan += " <span id=\"" + q.ClientID + "_help\">";

            // The popup opens questionhelp.aspx with the question's SID, under the application
            // path.
            if (q.Help != string.Empty)
            {
                tagspan += " <a href=\"javascript:void(null)\" onclick=\"PopFormHelp('" + GetWebAppPath() + "/iwrequest/questionhelp.aspx?qsid=" + q.SID + "')\">";
                tagspan += "<img src=\"" + GetWebAppPath() + "/app_themes/ObvetroStandard/images/help.gif\" border=\"0\" title=\"Click for help\"/></a>";
            }

            // Example: a required question with no help text gives only the asterisk span inside
            // the outer span.
            if (q.Required == YesNo.Yes)
            {
                tagspan += "<span title=\"RequiredFieldValidator\">*</span>";
            }

            tagspan += "</span>";

            return tagspan;
        }
    }

    #endregion
}
