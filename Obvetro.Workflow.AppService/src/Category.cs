/*
 * Defines a category node that, together with CategoryList, forms a tree for XML serialization.
 * Each Category carries its name, description, level, parent details and an items flag as
 * attributes, and it nests its children as repeated Category elements.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Xml;
using System.Xml.Serialization;

namespace Obvetro.Workflow.AppService
{
    /// <summary>
    /// Used to instatiate new categories
    /// </summary>
    public class Category: BaseObject
	{
        private string _description;
        private string _parentid;
        private string _parentname;
        private string _name;
        private string _nodelevel;
        /// <summary>
        /// Starts as true; only an explicit set changes it.
        /// </summary>
        private bool _hasitems = true;
        /// <summary>
        /// Created empty so that SubCategories is not null unless a caller assigns null.
        /// </summary>
        private CategoryList _subcategories = new CategoryList();

        /// <summary>
        /// Two of the three constructors set _seqcolumn to CATEGORY_ID; the (Token, sid) one does
        /// not.
        /// </summary>
        public Category()
        {
            _seqcolumn = "CATEGORY_ID";
        }

		public Category(Token t)
		{
			_token = t;
			tv = true;
			_seqcolumn = "CATEGORY_ID";
		}	
		
		/// <summary>
		/// Sets only the token and sid, leaving _seqcolumn and tv unset.
		/// </summary>
		public Category(Token t, string sid )
		{
			_token = t;
			_sid = sid;
		}

		[XmlAttribute]
		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
                // Setting Name also copies the value into _historyName.
                _historyName = value;
			}
		}
        
		[XmlAttribute]
		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}

        [XmlAttribute]
        public string NodeLevel
        {
            get
            {
                return _nodelevel;
            }
            set
            {
                _nodelevel = value;
            }
        }

        /// <summary>
        /// CategorySID is backed by _parentid.
        /// </summary>
        [XmlAttribute]
        public string CategorySID
        {
            get
            {
                return _parentid;
            }
            set
            {
                _parentid = value;
            }
        }

        [XmlAttribute]
        public string ParentName
        {
            get
            {
                return _parentname;
            }
            set
            {
                _parentname = value;
            }
        }

        [XmlAttribute]
        public bool HasItems
        {
            get
            {
                return _hasitems;
            }
            set
            {
                _hasitems = value;
            }
        }

        /// <summary>
        /// Serialized as repeated Category child elements with no wrapper element, so the XML
        /// nesting mirrors the tree.
        /// </summary>
        [XmlElement("Category")]
        public CategoryList SubCategories
        {
            get
            {
                return _subcategories;
               
            }
            set
            {
                _subcategories = value;
            }
        }                   
    }
    /// <summary>
    /// List of categories
    /// </summary>
    public class CategoryList : List<Category>
    {
        public CategoryList() { }
    }

}
