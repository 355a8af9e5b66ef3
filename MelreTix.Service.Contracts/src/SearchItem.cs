/*
 * Carries one search hit, with its match details and statistics, from the workflow library's
 * SearchItem into the service contract. Only an Import direction exists. The converter copies each
 * field and converts each Stats entry through Stats.Converter. The nested List wraps a collection
 * of hits for serialization.
 */
namespace MelreTix.Service.Contracts
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Web;
    using System.Runtime.Serialization;

    using Obvetro.Workflow.AppService;
    
    [DataContract]
    public class SearchItem 
	{    
		[DataMember] public string Description { get; set; }
        [DataMember] public string Info { get; set; }
        [DataMember] public string LanguageSID { get; set; }
        [DataMember] public int LD { get; set; }
        [DataMember] public string MatchedPhrase { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string[] PossibleMatches { get; set; }
        [DataMember] public string SearchSID { get; set; }
        [DataMember] public string ObjectSID { get; set; }
        [DataMember] public string CategorySID{ get; set; }
        [DataMember] public string CategoryName { get; set; }
        [DataMember] public string SourceText { get; set; }
        [DataMember] public string CurrentPublishStatus { get; set; }
        [DataMember] public DateTime ModifiedDate { get; set; }
        /// <summary>
        /// Inside this class the simple name Stats refers to this property, so the converter below
        /// is reached as Contracts.Stats.Converter. A null source list stays null rather than
        /// becoming empty.
        /// </summary>
        [DataMember] public List<Stats> Stats { get; set; }
        [DataMember] public double Weight { get; set; }

        #region Converter

        public class Converter 
        {
            /// <summary>
            /// Returns null for a null item. Otherwise it fills all sixteen properties of the
            /// contract from the source members of the same name.
            /// </summary>
            public static SearchItem Import(Obvetro.Workflow.AppService.SearchItem searchitem)
            {
                if (searchitem != null)
                {
                    // No base converter call follows, since SearchItem does not derive from
                    // BaseContract.
                    return new SearchItem
                    {
                        Description = searchitem.Description
                        , Info = searchitem.Info
                        , LanguageSID = searchitem.LanguageSID
                        , LD = searchitem.LD
                        , MatchedPhrase = searchitem.MatchedPhrase
                        , Name = searchitem.Name
                        , PossibleMatches = searchitem.PossibleMatches
                        , CurrentPublishStatus = searchitem.CurrentPublishStatus
                        , SearchSID = searchitem.SearchSID
                        , ObjectSID = searchitem.ObjectSID
                        , CategorySID = searchitem.CategorySID
                        , CategoryName = searchitem.CategoryName
                        , ModifiedDate = searchitem.ModifiedDate
                        , SourceText = searchitem.SourceText
                        , Stats = searchitem.Stats != null ? searchitem.Stats.Select(s => Contracts.Stats.Converter.Import(s)).ToList() : null
                        , Weight = searchitem.Weight
                    };
                }
                else
                    return null;
            }
		}

        #endregion  

        [DataContract]
        public class List : ObjectList
        {
            [DataMember]
            public List<SearchItem> Items { get; set; }
        }
    }
}
