/*
 * Checks searching a mission by field display name: the results FindAll reports at mission,
 * conversation and line level, the searchable fields gathered from the model, and how
 * SearchComparison matches text with wildcards and letter case.
 */
using System.Collections.Generic;
using System.Linq;

using LORVIVIO.Model.Dialogue;
using LORVIVIO.Model.Dialogue.Search;
using Xunit;

namespace DialogueStar.Tests
{
    public class SearchTests
    {
        private readonly TestProject m_project = new TestProject();

        [Fact]
        public void FindAllListsMatchesOnMissionConversationAndLine()
        {
            MissionDialogue mission = m_project.CreateMission();

            // Without MatchCase, Contains "E" ignores case, so every line matches. Each result
            // reports its root, a one-based line number and the value.
            List<SearchResult> lines = mission.FindAll("Dialogue", SearchType.Text, ComparisonOptions.Contains, SearchOptions.None, "E");
            // IsNotEqualTo "greet" leaves out GREET regardless of case, which leaves SHOP.
            List<SearchResult> roots = mission.FindAll("Root", SearchType.Text, ComparisonOptions.IsNotEqualTo, SearchOptions.None, "greet");
            // Equality ignores case too, so "hb1" finds HB1.
            List<SearchResult> missions = mission.FindAll("Mission Id", SearchType.Text, ComparisonOptions.IsEqualTo, SearchOptions.None, "hb1");

            Assert.Equal(new[] { "GREET:1:Hello.", "GREET:2:Welcome.", "SHOP:1:Buy something." }, lines.Select(r => r.Conversation + ":" + r.Line + ":" + r.Value));
            Assert.All(lines, r => Assert.Equal("mission", r.Mission));
            Assert.Equal(new[] { "SHOP" }, roots.Select(r => r.Value));
            Assert.Equal(new[] { "Mission Id:HB1" }, missions.Select(r => r.Field + ":" + r.Value));
        }

        [Fact]
        public void SearchableFieldsComeFromEveryLevelWithUniqueNames()
        {
            List<SearchableAttribute> fields = SearchableAttribute.FromType(typeof(MissionDialogue));
            List<string> names = fields.Select(field => field.Name).ToList();

            Assert.Contains("Mission Id", names);
            Assert.Contains("Root", names);
            Assert.Contains("Character", names);
            // No two fields may share a display name.
            Assert.Equal(names.Count, names.Distinct().Count());
        }

        [Fact]
        public void ComparisonsByName()
        {
            // The star matches any run of characters and ? matches exactly one. Case is ignored.
            Assert.True(SearchComparison.IsMatch("Hello there", SearchComparison.Names["Is equal to"], SearchOptions.None, "hello*"));
            Assert.True(SearchComparison.IsMatch("Hello", SearchComparison.Names["Is equal to"], SearchOptions.None, "H?llo"));
            Assert.False(SearchComparison.IsMatch("Hello", SearchComparison.Names["Is equal to"], SearchOptions.None, "H?lo"));
            Assert.False(SearchComparison.IsMatch("Hello", SearchComparison.Names["Is not equal to"], SearchOptions.None, "*ELL*"));
            // A dot is a literal character: it is found in "a.b" but does not stand for the - in
            // "a-b".
            Assert.True(SearchComparison.IsMatch("a.b", SearchComparison.Names["Contains"], SearchOptions.None, "."));
            Assert.False(SearchComparison.IsMatch("a-b", SearchComparison.Names["Is equal to"], SearchOptions.None, "a.b"));
            // Number fields offer no Contains comparison.
            Assert.DoesNotContain("Contains", SearchComparison.GetNames(SearchType.NumberField));
        }

        [Fact]
        public void MatchCaseComparesLetterCase()
        {
            // MatchCase makes both equality and Contains compare letter case.
            Assert.False(SearchComparison.IsMatch("Hello", ComparisonOptions.IsEqualTo, SearchOptions.MatchCase, "hello"));
            Assert.False(SearchComparison.IsMatch("Hello", ComparisonOptions.Contains, SearchOptions.MatchCase, "ELL"));
            Assert.True(SearchComparison.IsMatch("Hello", ComparisonOptions.Contains, SearchOptions.None, "ELL"));
        }
    }
}
