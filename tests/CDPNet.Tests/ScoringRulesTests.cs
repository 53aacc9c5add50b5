/*
 * Checks how the CDP library turns weights and ratings into decision scores, using the static
 * helpers of WdObjectLibraryTests. Each test loads the sample model or an edited copy of its XML,
 * runs it on the model's own alternatives or on a table of sites, and compares scores keyed by
 * alternative name. Edited copies go through LoadInternal, which already asserts that the load and
 * the run report no error, so these tests only compare scores or error numbers.
 */
using System.Data;
using System.Xml;
using CDPNet;
using Xunit;
using static CDPNet.Tests.WdObjectLibraryTests;

namespace CDPNet.Tests
{
    public class ScoringRulesTests
    {
        [Fact]
        public void LowerIsBetterScaleRatesTheLowerValueHigher()
        {
            var lib = LoadSample();
            lib.UpdateEmdsParameters(SiteParameters());

            // Both sites rate 50 on Habitat and Access, so only Cost separates them; with weights
            // 0.5, 0.3 and 0.2 the expected scores fit 50 counting as 0.5 on those two: cheap gets
            // 0.25 + 0.15 + 0.18 = 0.58 and dear gets 0.4 + 0.02 = 0.42.
            lib.ExecuteAgainstDataTable(Sites(new object[] { 1, "cheap", 50, 50, 10 }, new object[] { 2, "dear", 50, 50, 90 }));

            // Cost runs from 100 (worst) to 0 (best): 10 gives 0.9, 90 gives 0.1, at weight 0.2
            Assert.Equal(new Dictionary<string, double> { { "cheap", 0.58 }, { "dear", 0.42 } }, Scores(lib.RetrieveResults()));
        }

        [Fact]
        public void RawWeightsThatDoNotSumToOneAreNormalised()
        {
            XmlDocument model = SampleXml();
            // The goal block's descendants are the three lowest criteria; their raw weights become
            // 5, 3 and 2 and every priority vector entry is zeroed, so the scores can only come
            // from the raw weights.
            XmlNodeList goalWeights = model.SelectNodes("//HBlock[HBlockID='0']/Descendants/Descendant");
            string[] raw = { "5", "3", "2" };
            for (int i = 0; i < raw.Length; i++)
            {
                goalWeights[i]["RawWeights"].InnerText = raw[i];
                goalWeights[i]["PVector"].InnerText = "0";
            }

            var lib = LoadInternal(model);

            // 5, 3 and 2 over their sum of 10 give 0.5, 0.3 and 0.2, the sample's own priorities,
            // so the sample's scores of 0.59 and 0.53 must come back.
            Assert.Equal(new Dictionary<string, double> { { "Site A", 0.59 }, { "Site B", 0.53 } }, Scores(lib.RetrieveResults()));
        }

        [Fact]
        public void PhantomBlockCarriesItsAncestorsWeightAndScale()
        {
            // Cost has no sub-criteria: a phantom block carries it down to the lowest level
            var doc = new XmlDocument();
            doc.Load(Path.Combine(AppContext.BaseDirectory, "Models", "phantom-model.xml"));

            var lib = LoadInternal(doc);

            Assert.Equal(new Dictionary<string, double> { { "Site A", 0.7 }, { "Site B", 0.26 } }, Scores(lib.RetrieveResults()));
        }

        [Fact]
        public void AlternativesListedOutOfVerticalOrderKeepTheirOwnRatings()
        {
            XmlDocument model = SampleXml();
            XmlNode alternatives = model.SelectSingleNode("//HBAlternatives");
            // AppendChild on a node already in the document moves it, so Site A ends up listed
            // after Site B; the unchanged expected scores show that each rating follows its
            // alternative, not its place in the list.
            alternatives.AppendChild(alternatives.SelectSingleNode("HBAlternative[AltHBName='Site A']"));

            var lib = LoadInternal(model);

            Assert.Equal(new Dictionary<string, double> { { "Site A", 0.59 }, { "Site B", 0.53 } }, Scores(lib.RetrieveResults()));
        }

        [Fact]
        public void UnreadableRatingGivesAnErrorNotTheNeighboursPriority()
        {
            var sites = new DataTable("sites");
            // Every column is text, so the unparseable n/a can sit in the Access column; the run
            // must then report an error instead of scoring the row.
            foreach (string column in new[] { "fid", "site", "hab", "acc", "cost" }) sites.Columns.Add(column, typeof(string));
            sites.Rows.Add("8", "River bend", "80", "n/a", "50");
            var lib = LoadSample();
            lib.UpdateEmdsParameters(SiteParameters());

            lib.ExecuteAgainstDataTable(sites);

            Assert.NotEqual(0, lib.Error.ErrorNumber);
        }

        [Fact]
        public void BrokenOrMissingModelGivesAnErrorNotAThrow()
        {
            XmlDocument danglingAlternative = SampleXml();
            danglingAlternative.SelectSingleNode("//HBAlternative[AltHBName='Site B']/HBIndex").InnerText = "99";
            // A few bytes that do not form a loadable model.
            using var notXml = new MemoryStream(new byte[] { 0x3c, 0x43, 0x44, 0x50 });

            var libs = new[]
            {
                new WdObjectLibrary(Path.Combine(AppContext.BaseDirectory, "Models", "missing.xml")),
                new WdObjectLibrary(notXml, new List<WDObjNet.EMDSParameter_CDP>()),
                new WdObjectLibrary(danglingAlternative, "dangling")
            };

            // Each of the three constructors, given a missing file, a stream that is not a model,
            // or a model whose Site B points at block index 99, must come back unloaded with an
            // error number set, and none may throw.
            Assert.All(libs, lib => Assert.False(lib.IsModelLoaded));
            Assert.All(libs, lib => Assert.NotEqual(0, lib.Error.ErrorNumber));
        }
    }
}
