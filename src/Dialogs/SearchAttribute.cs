using System;
using System.Collections.Generic;
using System.Linq;

using LORVIVIO.Model.Dialogue.Search;

namespace DialogueStar.Dialogs
{
    /// <summary>
    /// A field a user can search, with the comparisons a search row offers for it.
    /// </summary>
    public class SearchAttribute
    {
        #region Constructor(s)
        public SearchAttribute(String attributeName, SearchType searchType)
        {
            AttributeName = attributeName;
            SearchType = searchType;
        }
        #endregion // Constructor(s)

        #region Properties
        public String AttributeName { get; private set; }

        public SearchType SearchType { get; private set; }

        public List<String> ComparisonNames
        {
            get { return SearchComparison.GetNames(SearchType); }
        }
        #endregion // Properties

        #region Public Methods
        /// <summary>
        /// The searchable fields of a type, through its collections into their element types.
        /// </summary>
        public static List<SearchAttribute> CreateFromType(Type type)
        {
            return SearchableAttribute.FromType(type).Select(searchable => new SearchAttribute(searchable.Name, searchable.SearchType)).ToList();
        }

        public override String ToString()
        {
            return AttributeName;
        }
        #endregion // Public Methods
    } // SearchAttribute
} // DialogueStar.Dialogs {Namespace}
