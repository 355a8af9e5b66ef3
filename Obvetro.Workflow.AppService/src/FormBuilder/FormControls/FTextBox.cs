/*
 * Builds the HTML for form-builder input fields from a Question. Each class here is a
 * LiteralControl whose Question-taking constructor calls SetDefault. SetDefault configures an
 * HtmlInputText, HtmlTextArea or HtmlInputFile with the question's ClientID as both id and name,
 * then stores the output of Formatter.GetControlHTML in Text. The configured control is never
 * added to the control tree, so only that string is rendered, and LiteralControl writes Text out
 * without encoding. FTextBox alone branches on QuestionType, appending extra markup after the base
 * input, while FEmail, FDate and FHyperLink check text written to Value and throw
 * ArgumentException on values they reject.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Obvetro.Workflow.AppService.Common;

namespace Obvetro.Workflow.AppService.FormBuilder.FormControls{
	/// <summary>
	/// ToolboxData gives the tag a designer inserts from the toolbox, with {0} replaced by the
	/// registered tag prefix.
	/// </summary>
	[ ToolboxData("<{0}:FTextBox runat=server></{0}:FTextBox>") ]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FTextBox : LiteralControl,INamingContainer
    { 
        string _name = string.Empty;
        string _value = string.Empty;
        /// <summary>
        /// SetDefault reads this field both directly and through the Question property, so it must
        /// be non-null before SetDefault runs.
        /// </summary>
        Question _question;

        public string Name 
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public string Value 
        { 
            set { this._value = value; }           
             get { return this._value; }
        }

        /// <summary>
        /// Builds no markup: Text stays whatever the LiteralControl base holds until a caller sets
        /// it.
        /// </summary>
        public FTextBox(){ 
        }

        /// <summary>
        /// The question is stored before SetDefault because SetDefault dereferences it at once;
        /// passing null fails there with a NullReferenceException.
        /// </summary>
        public FTextBox(Question question) {
             _question = question;
             SetDefault();
        }

        protected void SetDefault()
        {
            // For ContactSearch the visible box is named qid_name, and a hidden input further down
            // carries qid itself. The value posted under the question's id therefore comes from
            // the hidden field, and MaxLength is not set for this type.
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("text");
            // Every id and name below is derived from this value. Example: a ClientID of "q7"
            // gives "q7" for most types, and "q7_name" plus a hidden "q7" for ContactSearch.
            string qid = _question.ClientID;

            if (_question.QuestionType == QuestionType.ContactSearch)
            {
                // The popup path is built on the web app root from Formatter.GetWebAppPath, so it
                // follows wherever the application is mounted.
                string url = Formatter.GetWebAppPath() + "/iwadmin/contact/contact_search.aspx";
                c.ID = qid + "_name";
                c.Name = qid + "_name";
                // Opens the contact search in a 400x320 window, passing both the hidden id and the
                // visible id so both can be filled.
                c.Attributes.Add("onClick", "loadContactSearch('" + url + "',400,320,'" + qid + "','" + c.ID + "')");
            }
            else
            {
                c.ID = qid;
                c.Name = qid;
                // HtmlInputText writes this as the maxlength attribute, so the browser enforces
                // Question.Maxlength on typed input.
                c.MaxLength = this.Question.Maxlength;

            }

            // The Localizer is built from the question's Token, and every translated title below
            // goes through it.
            Localizer l = new Localizer(_question.Token);
            if (_question.QuestionType == QuestionType.SearchBox)
            {
                // Opens the search box in a 400x350 window for this question's SID. blur() moves
                // focus away so the box is filled only through the popup.
                c.Attributes.Add("onClick", "loadFormSearchBox('" + Formatter.GetWebAppPath() + "/iwadmin/form/search_box.aspx?question_id=" + _question.SID + "',400,350,'" + _question.ClientID + "');this.blur();");
                c.Attributes.Add("title", l.Translate("Click to search"));
            }
            else
            {
                // The number is concatenated before translation, so each Maxlength produces its
                // own lookup text. Example: Maxlength 50 gives "Maximum of 50 characters".
                c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            }
            
            // Assigning Text here replaces any earlier value; every later step appends, so the
            // base input is always first in the output.
            Text = Formatter.GetControlHTML(c);

            if (_question.QuestionType == QuestionType.ContactSearch)
            {
                //place a hidden field to contain the SID, for use in creating hyper links to avoid paths to iwapp pages.
                string url = Formatter.GetWebAppPath() + "/iwadmin/contact/contact_search.aspx";
                // The hidden input is appended after the visible box and uses qid as both id and
                // name.
                Text = Text + "<input type=\"hidden\" id=\"" + qid + "\" name=\"" + qid + "\"/>";
            }
            // Only Calendar questions get the picker link, written straight after the input so the
            // script can find the box next to the anchor.
            if (_question.QuestionType == QuestionType.Calendar)
            {
                // initCal receives the anchor element that follows the input.
                Text = Text + " <a href=\"javascript:void(null)\" onClick=\"initCal(this)\">";
                // The icon path is fixed to the obvetrostandard theme, under the web app root.
                Text = Text + "<img src=\"" + Formatter.GetWebAppPath() + "/app_themes/obvetrostandard/images/cal.gif\" border=0 /></a>";
            }

            // For SearchBox, c.ID equals qid, because only ContactSearch uses the "_name" suffix.
            if (_question.QuestionType == QuestionType.SearchBox)
            {
                // The Clear button empties only the visible search box.
                Text = Text + " <button type=\"button\" class=\"button\" onclick=\"document.getElementById('" + c.ID + "').value = ''\">Clear</button>";
            }

            // ContactSearch checks run in this order so its hidden field sits before its Clear
            // button in the markup.
            if (_question.QuestionType == QuestionType.ContactSearch)
            {
                // Both the hidden id field and the visible name box are emptied together, so they
                // never hold a mismatched pair.
                Text = Text + " <button type=\"button\" class=\"button\" onclick=\"document.getElementById('" + qid + "').value = '';document.getElementById('" + qid + "_name').value = ''\">Clear</button>";
            }
        }
    }

    [ ToolboxData("<{0}:FHidden runat=server></{0}:FHidden>") ]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FHidden : LiteralControl,INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public Question Question
        {
        set { this._question = value; }
            get { return this._question; }
        }

        public string Value
        {
            set { this._value = value; }
            get { return this._value; }
        }

        /// <summary>
        /// Builds no markup; Text is filled only through the Question-taking constructor or by a
        /// caller.
        /// </summary>
        public FHidden()
        {
            
        }

        public FHidden(Question question)
        {
            _question = question; 
            SetDefault();  
        }
    
        protected void SetDefault()
        {
            // A hidden field is produced by giving HtmlInputText the type "hidden".
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("hidden");
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            // The question's Maxlength is carried onto the hidden input as its maxlength
            // attribute.
            c.MaxLength = this.Question.Maxlength;

            // The hidden input is the whole of Text, since nothing is appended afterwards.
            this.Text = Formatter.GetControlHTML(c);
        }

    }

    [ToolboxData("<{0}:FTextArea runat=server></{0}:FTextArea>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FTextArea : LiteralControl,INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public string Value
        {
            set { this._value = value; }
            get { return this._value; }
        }

        public FTextArea()
        {
        }

        public FTextArea(Question question)
        {
            _question = question;
            SetDefault();
        }

        protected void SetDefault()
        {
            HtmlTextArea c = new System.Web.UI.HtmlControls.HtmlTextArea();
            string qid = _question.ClientID;

            // The box is always 5 rows by 60 columns, whatever the question's Maxlength.
            c.Rows = 5;
            c.Cols = 60;
            c.ID = qid;
            c.Name = qid;

            Localizer l = new Localizer(_question.Token);
            c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            // HtmlTextArea has no MaxLength property, so the limit is written as a plain
            // attribute. The number goes through the translator like the title does.
            c.Attributes.Add("maxlength", l.Translate(this.Question.Maxlength.ToString()));
            // Text holds only the textarea markup; its body starts empty because no content is set
            // on c.
            this.Text = Formatter.GetControlHTML(c);
        }
    }

    [ToolboxData("<{0}:FEmail runat=server></{0}:FEmail>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FEmail : LiteralControl,INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public string Value
        {
            set
            {
                // Accepts any text with at least one non-"@" character, then "@", then at least
                // one more character. Example: "a@b" passes and "@b" fails. A rejected value
                // throws ArgumentException and leaves the old value unchanged.
                System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"(?<user>[^@]+)@(?<host>.+)");
                if (reg.Match(value).Success)
                    _value = value;
                else
                    throw new ArgumentException("Invalid Email Format");
            }
            get { return this._value; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public FEmail()
        {

        }

        public FEmail(Question question)
        {
            _question = question;
            SetDefault();
        }

        protected void SetDefault()
        {
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("text");
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            Localizer l = new Localizer(_question.Token);
            c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            // MaxLength is set after the title here, which has no effect on the output because
            // both are independent attributes.
            c.MaxLength = this.Question.Maxlength;

            this.Text = Formatter.GetControlHTML(c);
        }
    }

    [ToolboxData("<{0}:FDate runat=server></{0}:FDate>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FDate : LiteralControl, INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public string Value
        {
            set
            {
                // Because the setter assigns _value only after a successful parse, a rejected
                // string leaves the earlier value in place.
                try
                {
                    // Validates with DateTime.Parse under the current culture. The parsed date is
                    // discarded and the original string is kept. Only a FormatException is turned
                    // into ArgumentException.
                    DateTime d = DateTime.Parse(value);
                    _value = value;
                }
                catch (FormatException ex)
                {
                    throw new ArgumentException("Invalid date Format");
                }
            }
            get { return this._value; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }


        public FDate()
        {

        }


        public FDate(Question question)
        {
            _question = question;
            SetDefault();
        }

        protected void SetDefault()
        {
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("text");
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            Localizer l = new Localizer(_question.Token);
            c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            c.MaxLength = this.Question.Maxlength;

            // Text holds the input markup alone; date checking happens only in the Value setter,
            // not in the rendered HTML.
            this.Text = Formatter.GetControlHTML(c);

        }
    }

    [ToolboxData("<{0}:FHyperLink runat=server></{0}:FHyperLink>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FHyperLink : LiteralControl, INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public string Value
        {
            set
            {
                // _value is set only after the Uri constructor succeeds, so a failed value keeps
                // the previous one.
                try
                {
                    Uri u = new Uri(value);
                    _value = value;
                }
                catch (UriFormatException ex)
                {
                    // Only UriFormatException is converted here; any other exception from the Uri
                    // constructor passes out of the setter unchanged.
                    throw new ArgumentException("Invalid URL Format");
                }
            }
            get { return this._value; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public FHyperLink()
        {

        }

        public FHyperLink(Question question)
        {
            _question = question;
            SetDefault();
        }

        protected void SetDefault()
        {
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("text");
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            Localizer l = new Localizer(_question.Token);
            c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            c.MaxLength = this.Question.Maxlength;

            this.Text = Formatter.GetControlHTML(c);

        }
    }



    [ ToolboxData("<{0}:FHtmlInputFile runat=server></{0}:FHtmlInputFile>") ]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FHtmlInputFile : LiteralControl,INamingContainer
    {   
        string _name = string.Empty;
        string _value = string.Empty;        
        Question _question;

        public string Name 
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public string Value 
        { 
            set { this._value = value; }           
             get { return this._value; }
        }

        public FHtmlInputFile(){
        }

        public FHtmlInputFile(Question question) {
             _question = question;
             SetDefault();
        }

        protected void SetDefault()
        {
            // HtmlInputFile renders an input of type file, which the browser posts only if the
            // form uses multipart encoding.
            HtmlInputFile  c = new System.Web.UI.HtmlControls.HtmlInputFile();
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            // The file input gets only an id and a name, with no title or length limit.
            Localizer l = new Localizer(_question.Token);
            
            // Text holds the file input alone, with no trailing markup.
            this.Text = Formatter.GetControlHTML(c);
        }
    }

    [ToolboxData("<{0}:FLineItem runat=server></{0}:FLineItem>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FLineItem : LiteralControl, INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public string Value
        {
            set { this._value = value; }
            get { return this._value; }
        }

        public FLineItem()
        {
        }

        public FLineItem(Question question)
        {
            _question = question;
            SetDefault();
        }

        protected void SetDefault()
        {
            // The input's id and name come from the question's ClientID, and its maxlength from
            // Question.Maxlength, so posted values are keyed by that id.
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("text");
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            Localizer l = new Localizer(_question.Token);
            c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            c.MaxLength = this.Question.Maxlength;

            this.Text = Formatter.GetControlHTML(c);
        }
    }

    [ToolboxData("<{0}:FLineItemSum runat=server></{0}:FLineItemSum>")]
    [ParseChildren(true)]
    [PersistChildren(true)]
    public class FLineItemSum : LiteralControl, INamingContainer
    {
        string _name = string.Empty;
        string _value = string.Empty;
        Question _question;

        public string Name
        {
            set { this._name = value; }
            get { return this._name; }
        }

        public Question Question
        {
            set { this._question = value; }
            get { return this._question; }
        }

        public string Value
        {
            set { this._value = value; }
            get { return this._value; }
        }

        public FLineItemSum()
        {
        }

        public FLineItemSum(Question question)
        {
            _question = question;
            SetDefault();
        }

        protected void SetDefault()
        {
            // As in FLineItem, the markup comes from the question alone; Name and Value do not
            // affect what is rendered.
            HtmlInputText c = new System.Web.UI.HtmlControls.HtmlInputText("text");
            string qid = _question.ClientID;

            c.ID = qid;
            c.Name = qid;
            Localizer l = new Localizer(_question.Token);
            c.Attributes.Add("title", l.Translate("Maximum of " + this.Question.Maxlength.ToString() + " characters"));
            c.MaxLength = this.Question.Maxlength;

            this.Text = Formatter.GetControlHTML(c);
        }
    }
}
