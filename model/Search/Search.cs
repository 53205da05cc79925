using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LORVIVIO.Model.Dialogue.Search
{
    /// <summary>
    /// Which dialogues a search looks in: the selected one, the open ones, or every dialogue file.
    /// </summary>
    public enum SearchRanges
    {
        Current,
        Opened,
        All
    }

    /// <summary>
    /// What kind of value a searchable field holds.
    /// </summary>
    public enum SearchType
    {
        Text,
        NumberField
    }

    public enum ComparisonOptions
    {
        IsEqualTo,
        IsNotEqualTo,
        Contains
    }

    public enum SearchOptions
    {
        None,
        MatchCase
    }

    /// <summary>
    /// Marks a property that a user can search, under a display name unique across the mission,
    /// conversation and line.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SearchableAttribute : Attribute
    {
        #region Constructor(s)
        public SearchableAttribute(String name, SearchType searchType)
        {
            Name = name;
            SearchType = searchType;
        }
        #endregion // Constructor(s)

        #region Properties
        public String Name { get; private set; }

        public SearchType SearchType { get; private set; }
        #endregion // Properties

        #region Public Methods
        /// <summary>
        /// The searchable properties of a type and, through its collections, of their element
        /// types.
        /// </summary>
        public static List<SearchableAttribute> FromType(Type type)
        {
            List<SearchableAttribute> attributes = new List<SearchableAttribute>();
            foreach (PropertyInfo property in type.GetProperties())
            {
                SearchableAttribute searchable = (SearchableAttribute)GetCustomAttribute(property, typeof(SearchableAttribute));
                if (searchable != null)
                {
                    attributes.Add(searchable);
                }
                else if (property.PropertyType != typeof(String) && property.PropertyType.IsGenericType
                    && typeof(System.Collections.IEnumerable).IsAssignableFrom(property.PropertyType))
                {
                    attributes.AddRange(FromType(property.PropertyType.GetGenericArguments()[0]));
                }
            }
            return attributes;
        }
        #endregion // Public Methods
    } // SearchableAttribute

    /// <summary>
    /// The comparisons by the names a user sees, and how a value is compared.
    /// </summary>
    public static class SearchComparison
    {
        public static readonly IDictionary<String, ComparisonOptions> Names = new Dictionary<String, ComparisonOptions>
        {
            { "Is equal to", ComparisonOptions.IsEqualTo },
            { "Is not equal to", ComparisonOptions.IsNotEqualTo },
            { "Contains", ComparisonOptions.Contains }
        };

        /// <summary>
        /// The comparison names a field of this type offers: a number has no Contains.
        /// </summary>
        public static List<String> GetNames(SearchType searchType)
        {
            return Names.Where(name => searchType == SearchType.Text || name.Value != ComparisonOptions.Contains).Select(name => name.Key).ToList();
        }

        /// <summary>
        /// In an equality text, '*' stands for any run of characters and '?' for one.
        /// </summary>
        public static bool IsMatch(String value, ComparisonOptions comparison, SearchOptions options, String text)
        {
            value = value ?? String.Empty;
            if (comparison == ComparisonOptions.Contains)
            {
                return value.IndexOf(text, options == SearchOptions.MatchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
            }
            String pattern = "^" + Regex.Escape(text).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            bool equal = Regex.IsMatch(value, pattern, (options == SearchOptions.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.Singleline);
            return comparison == ComparisonOptions.IsEqualTo ? equal : !equal;
        }
    } // SearchComparison

    /// <summary>
    /// A value found: its mission, conversation root, line number (0 for none), field and value.
    /// </summary>
    public class SearchResult
    {
        public SearchResult(String mission, String conversation, int line, String field, String value)
        {
            Mission = mission;
            Conversation = conversation;
            Line = line;
            Field = field;
            Value = value;
        }

        public String Mission { get; private set; }

        public String Conversation { get; private set; }

        public int Line { get; private set; }

        public String Field { get; private set; }

        public String Value { get; private set; }
    } // SearchResult
} // LORVIVIO.Model.Dialogue.Search {Namespace}
