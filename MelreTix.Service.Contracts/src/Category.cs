/*
 * Data contract for one node of a category tree, with a converter to and from the workflow-layer
 * Category. Import walks the tree recursively, so each subcategory becomes its own contract.
 * Export produces a single node with only its flat fields. Both then pass the shared identity
 * fields through BaseContract.Converter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace MelreTix.Service.Contracts
{
    [DataContract()]
    [XmlRoot(Namespace = "api.obvetro.com", ElementName = "category")]
    public class Category : BaseContract
    {

        [DataMember()]
        public string Name { get; set; }
        [DataMember()]
        public string Description { get; set; }
        [DataMember()]
        public string NodeLevel { get; set; }
        [DataMember()]
        public string CategorySID { get; set; }
        [DataMember()]
        public string ParentName { get; set; }
        [DataMember()]
        public bool HasItems { get; set; }
        [DataMember()]
        public List<Category> SubCategories { get; set; }

        #region Converter
        public class Converter
        {
            public static Category Import(Obvetro.Workflow.AppService.Category category)
            {
                var contractCat = new Category
                {
                    Name = category.Name,
                    Description = category.Description,
                    HasItems = category.HasItems,
                    CategorySID = category.CategorySID,
                    ParentName = category.ParentName,
                    NodeLevel = category.NodeLevel,
                    SubCategories = new List<Category>((from c in category.SubCategories
                                                        select Import(c)))
                };

                BaseContract.Converter.Import(category, contractCat);

                return contractCat;
            }
            /// <summary>
            /// SubCategories are not carried over, so the returned object has only this node's
            /// fields plus ID, SID and Token.
            /// </summary>
            public static Obvetro.Workflow.AppService.Category Export(Category category)
            {
                var appCat = new Obvetro.Workflow.AppService.Category
                {
                    Name = category.Name,
                    Description = category.Description,
                    HasItems = category.HasItems,
                    CategorySID = category.CategorySID,
                    ParentName = category.ParentName,
                    NodeLevel = category.NodeLevel
                };

                BaseContract.Converter.Export(category, appCat);

                return appCat;
            }
        }
        #endregion

        #region Nested List class
        /// <summary>
        /// Collection wrapper, serialized under the categorylist XML root element.
        /// </summary>
        [DataContract()]
        [XmlRoot(Namespace = "api.obvetro.com", ElementName = "categorylist")]
        public class List : ObjectList
        {
            [DataMember()]
            public List<Category> Items { get; set; }
        }
        #endregion
    }
}
