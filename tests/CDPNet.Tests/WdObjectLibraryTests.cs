/*
 * xUnit tests that load a sample site-selection model from Models/sample-model.xml in the build
 * output and check WdObjectLibrary from loading through scoring. Static helpers load the model
 * from a path or an XmlDocument, run it against its own alternatives, build a sites table with a
 * matching parameter list, and map result rows to name and score pairs. Expected scores follow
 * from the model's lowest-criterion weights 0.5, 0.3 and 0.2 for Habitat, Access and Cost, and
 * several tests trace them. The tests cover the three load routes, model description, parameter
 * setting, internal and external scoring, contributions, trade-offs, sensitivity and the error
 * every retrieval reports before a model is loaded.
 */
using System.Data;
using System.Xml;
using CDPNet;
using WDObjNet;
using Xunit;

namespace CDPNet.Tests
{
    public class WdObjectLibraryTests
    {
        /// <summary>
        /// Resolved against the test output folder, so the model file must be copied there with the
        /// build.
        /// </summary>
        internal static readonly string SamplePath = Path.Combine(AppContext.BaseDirectory, "Models", "sample-model.xml");

        internal static WdObjectLibrary LoadSample() => new WdObjectLibrary(SamplePath);

        /// <summary>
        /// Fails the test at the first step that goes wrong, using the library's error description
        /// as the message for a failed load; external alternatives are switched off so Execute
        /// scores the model's own Site A and Site B.
        /// </summary>
        internal static WdObjectLibrary LoadInternal(XmlDocument model)
        {
            var lib = new WdObjectLibrary(model, "test");
            Assert.True(lib.IsModelLoaded, lib.Error.ErrorDescription);
            Assert.True(lib.SetModelParameters(new Dictionary<string, string> { { "Results_UseExternalAlts", "false" } }));
            Assert.Equal(0, lib.Execute().ErrorNumber);
            return lib;
        }

        internal static XmlDocument SampleXml()
        {
            var doc = new XmlDocument();
            doc.Load(SamplePath);
            return doc;
        }

        /// <summary>
        /// Keys each row by its "Name"; ToDictionary throws if two rows share a name.
        /// </summary>
        internal static Dictionary<string, double> Scores(DataTable results) =>
            results.Rows.Cast<DataRow>().ToDictionary(r => r["Name"].ToString(), r => Convert.ToDouble(r["DecisionScore"]));

        // key field "fid", display field "site", one column per lowest criterion
        internal static List<EMDSParameter_CDP> SiteParameters() => new List<EMDSParameter_CDP>
        {
            new EMDSParameter_CDP(0, "hab", "Habitat", 1, false, false, 0),
            new EMDSParameter_CDP(1, "acc", "Access", 2, false, false, 0),
            new EMDSParameter_CDP(2, "cost", "Cost", 3, false, false, 0),
            new EMDSParameter_CDP(3, "site", "site", 0, false, true, 0),
            new EMDSParameter_CDP(4, "fid", "fid", 0, true, false, 0)
        };

        /// <summary>
        /// Each row's values go in column order fid, site, hab, acc, cost; with no rows it returns
        /// an empty table with those columns, as the not-loaded test uses.
        /// </summary>
        internal static DataTable Sites(params object[][] rows)
        {
            var dt = new DataTable("sites");
            dt.Columns.Add("fid", typeof(int));
            dt.Columns.Add("site", typeof(string));
            dt.Columns.Add("hab", typeof(double));
            dt.Columns.Add("acc", typeof(double));
            dt.Columns.Add("cost", typeof(double));
            foreach (object[] row in rows) dt.Rows.Add(row);
            return dt;
        }

        [Fact]
        public void LoadsModelFromFileXmlDocumentAndStream()
        {
            // The using declaration keeps the stream open until the test ends, after the third
            // library has read it.
            using var stream = File.OpenRead(SamplePath);
            var libs = new[]
            {
                LoadSample(),
                new WdObjectLibrary(SampleXml(), "sample"),
                new WdObjectLibrary(stream, new List<EMDSParameter_CDP>())
            };

            // All three load routes, by path, XmlDocument and stream, must yield the same model:
            // same name, two alternatives and no model parameters.
            foreach (var lib in libs)
            {
                Assert.True(lib.IsModelLoaded, lib.Error.ErrorDescription);
                Assert.Equal("Sample site selection", lib.HierarchyName);
                Assert.Equal(2, lib.RetrieveAlternatives().Rows.Count);
                Assert.Empty(lib.RetrieveModelParameters());
            }
            var engine = new WDObj();
            Assert.True(engine.LoadModel(SamplePath));
            Assert.Empty(engine.RetrieveModelParameters());
        }

        [Fact]
        public void DescribesTheModel()
        {
            var lib = LoadSample();

            Assert.Equal("Sample site selection", lib.HierarchyName);
            Assert.Equal(string.Empty, lib.HierarchyNote);
            Assert.Equal(new[] { "Goal", "Criteria", "Alternatives" }, lib.RetrieveLevels().Rows.Cast<DataRow>().Select(r => r["Name"].ToString()));
            Assert.Equal(3, lib.RetrieveAllCriteria(1).Rows.Count);
            DataTable lowest = lib.RetrieveLowestCriteria();
            Assert.Equal(new[] { "Habitat", "Access", "Cost" }, lowest.Rows.Cast<DataRow>().Select(r => r["Name"].ToString()));
            // These weights drive every expected score below.
            Assert.Equal(new[] { 0.5, 0.3, 0.2 }, lowest.Rows.Cast<DataRow>().Select(r => (double)r["ModelWeights"]));
            Assert.Equal(3, lib.RetrieveLlCriteria().Rows.Count);
            Assert.Equal(new[] { "Site A", "Site B" }, lib.RetrieveAlternatives().Rows.Cast<DataRow>().Select(r => r["AltHBName"].ToString()));
            DataRow siteB = lib.RetrieveAltRawRatings().Rows[1];
            Assert.Equal(90.0, Convert.ToDouble(siteB["Access"]));
            Assert.Equal(new[] { 0.5, 0.3, 0.2 }, lib.RetrieveWeights().Rows.Cast<DataRow>().Select(r => (double)r["PriorityValue"]));
        }

        [Fact]
        public void SetsEmdsAndModelParameters()
        {
            var lib = LoadSample();

            Assert.True(lib.UpdateEmdsParameters(SiteParameters()));
            Assert.Equal(0, lib.Error.ErrorNumber);

            bool taken = lib.SetModelParameters(new Dictionary<string, string>
            {
                { "Results_UseExternalAlts", "false" },
                { "Results_Decimal_places", "1" },
                { "Contributions_TargetHBlock", "0" },
                { "Contributions_LevelIndex", "1" },
                { "Tradeoffs_ReferenceLCIndex", "1" }
            });

            Assert.True(taken);
            Assert.Equal(0, lib.Execute().ErrorNumber);
            // Site A scores 0.59 with default settings, as the next tests show; with
            // "Results_Decimal_places" set to "1" it rounds to 0.6.
            Assert.Equal(0.6, Scores(lib.RetrieveResults())["Site A"]);
        }

        [Fact]
        public void UpdateWithoutAKeyFieldAnswersFalse()
        {
            var lib = LoadSample();

            // Removing the one entry flagged as key field, fid, must make the update fail and
            // leave a nonzero error number.
            Assert.False(lib.UpdateEmdsParameters(SiteParameters().Where(p => !p.IsKeyField).ToList()));
            Assert.NotEqual(0, lib.Error.ErrorNumber);
        }

        [Fact]
        public void ScoresTheModelsOwnAlternatives()
        {
            var lib = LoadSample();
            lib.SetModelParameters(new Dictionary<string, string> { { "Results_UseExternalAlts", "false" } });

            EMDSErrorInfo error = lib.Execute();

            Assert.Equal(0, error.ErrorNumber);
            DataTable results = lib.RetrieveResults();
            Assert.Equal(new[] { "Site A", "Site B" }, results.Rows.Cast<DataRow>().Select(r => r["Name"].ToString()));
            // Site A's 0.59 equals the sum of its level-1 contributions 0.4 + 0.09 + 0.1 checked
            // in RetrievesContributionsTradeOffsAndSensitivity.
            Assert.Equal(new Dictionary<string, double> { { "Site A", 0.59 }, { "Site B", 0.53 } }, Scores(results));
        }

        [Fact]
        public void ScoresExternalAlternativesWithAndWithoutMappingTable()
        {
            DataTable sites = Sites(new object[] { 7, "P", 40, 90, 70 }, new object[] { 8, "Q", 80, 30, 50 }, new object[] { 9, "R", 100, 100, 0 });
            // P rated 40, 90, 70 gives 0.5·0.40 + 0.3·0.90 + 0.2·(1 − 0.70) = 0.53, Q gives 0.40 +
            // 0.09 + 0.10 = 0.59 and R gives 0.5 + 0.3 + 0.2 = 1.0, so the numbers fit a Cost term
            // that counts one minus its rating.
            var expected = new Dictionary<int, double> { { 7, 0.53 }, { 8, 0.59 }, { 9, 1.0 } };

            var byParameters = LoadSample();
            byParameters.UpdateEmdsParameters(SiteParameters());
            DataTable scored = byParameters.ExecuteAgainstDataTable(sites);
            Assert.Equal(0, byParameters.Error.ErrorNumber);
            // Scores are keyed by "ogc_fid", which carries the source fid values 7, 8 and 9, both
            // in the returned table and in RetrieveResults.
            Assert.Equal(expected, scored.Rows.Cast<DataRow>().ToDictionary(r => (int)r["ogc_fid"], r => (double)r["PriorityScores"]));
            Assert.Equal(expected, byParameters.RetrieveResults().Rows.Cast<DataRow>().ToDictionary(r => (int)r["ogc_fid"], r => (double)r["DecisionScore"]));

            var byMapping = LoadSample();
            DataTable mapping = byMapping.GetEmptyMappingTable();
            string[] sourceFields = { "site", "fid", "hab", "acc", "cost" };
            // The empty mapping table's rows are filled in the order site, fid, hab, acc, cost,
            // and this route must give the same scores as the parameter route.
            for (int i = 0; i < sourceFields.Length; i++) mapping.Rows[i]["DataSourcesFieldNames"] = sourceFields[i];
            byMapping.ExecuteAgainstDataTable(sites, mapping);
            Assert.Equal(0, byMapping.Error.ErrorNumber);
            Assert.Equal(expected, byMapping.RetrieveResults().Rows.Cast<DataRow>().ToDictionary(r => (int)r["ogc_fid"], r => (double)r["DecisionScore"]));
        }

        [Fact]
        public void RetrievesContributionsTradeOffsAndSensitivity()
        {
            var lib = LoadInternal(SampleXml());

            int target = 0, level = 1;
            // At level 1 Site A's contributions are weight times rating, and 0.4 + 0.09 + 0.1 =
            // 0.59 matches its decision score.
            DataRow siteA = lib.RetrieveContributions(ref target, ref level).Rows.Cast<DataRow>().Single(r => r["Alternatives"].ToString() == "Site A");
            Assert.Equal(new[] { 0.4, 0.09, 0.1 }, new[] { "Habitat", "Access", "Cost" }.Select(c => Math.Round((double)siteA[c], 3)));

            int reference = 1;
            DataTable tradeoffs = lib.RetrieveTradeOffs(ref reference);
            Assert.Equal(0, lib.Error.ErrorNumber);
            // The values fit Habitat's weight divided by each criterion's weight, 0.5/0.5 = 1.0,
            // 0.5/0.3 = 1.667 and 0.5/0.2 = 2.5, with the sign negative for Cost.
            Assert.Equal(new[] { 1.0, 1.667, -2.5 }, tradeoffs.Rows.Cast<DataRow>().Select(r => (double)r["Target Tradeoff Value"]));
            int notLowest = 0;
            // Index 0 is not a lowest criterion, so the call sets an error, moves the reference to
            // 1 through the ref parameter, and still returns the same trade-off values.
            DataTable defaulted = lib.RetrieveTradeOffs(ref notLowest);
            Assert.NotEqual(0, lib.Error.ErrorNumber);
            Assert.Equal(1, notLowest);
            Assert.Equal(1.667, (double)defaulted.Rows[1]["Target Tradeoff Value"]);

            DataTable sensitivity = lib.RetrieveSensitivity(-1);
            Assert.Equal(0, lib.Error.ErrorNumber);
            Assert.Equal(3, sensitivity.Rows.Count);
            // Site A leads, so Site B is the usurper in the row of each of the three criteria.
            Assert.All(sensitivity.Rows.Cast<DataRow>(), r => Assert.Equal("Site B", r["UsurperName"]));
        }

        [Fact]
        public void SensitivityFindsTheCrossOverOfAScoreFallingOnePerUnitOfPriority()
        {
            // Site B rated 0, 100, 0: its score falls from 1 by exactly 1 per unit of Habitat's priority
            XmlDocument model = SampleXml();
            XmlNodeList siteB = model.SelectNodes("//AltRating[AltName='Site B']/RawWeights");
            string[] ratings = { "0", "100", "0" };
            // The three RawWeights nodes selected for Site B are written in order, taken as
            // Habitat, Access and Cost.
            for (int i = 0; i < ratings.Length; i++) siteB[i].InnerText = ratings[i];
            var lib = LoadInternal(model);

            DataRow habitat = lib.RetrieveSensitivity(-1).Rows.Cast<DataRow>().Single(r => r["SubCriterion"].ToString() == "Habitat");

            // The cross-over comes back as formatted text with a " points" suffix, not as a
            // number.
            Assert.Equal("38.75 points", habitat["CrossOverWeight"]);
        }

        [Fact]
        public void RetrievalsBeforeALoadAnswerModelNotLoaded()
        {
            var lib = new WdObjectLibrary(new List<EMDSParameter_CDP>());
            int notLoaded = lib.Engine.errorDescribe(ErrorType.eeModelNotLoaded).ErrorNumber;
            int target = 0, level = 1, reference = 1;
            var calls = new Func<DataTable>[]
            {
                lib.RetrieveLevels, lib.RetrieveLowestCriteria, () => lib.RetrieveAllCriteria(1), lib.RetrieveLlCriteria,
                lib.RetrieveAlternatives, () => lib.RetrieveAltRawRatings(), lib.RetrieveWeights, lib.RetrieveResults,
                () => lib.RetrieveContributions(ref target, ref level), () => lib.RetrieveTradeOffs(ref reference),
                () => lib.RetrieveSensitivity(-1), () => lib.ExecuteAgainstDataTable(Sites())
            };

            Assert.NotEqual(0, notLoaded);
            foreach (var call in calls)
            {
                // Reset before each call so each assertion sees only the error set by that call.
                lib.Error.ErrorNumber = 0;
                call();
                Assert.Equal(notLoaded, lib.Error.ErrorNumber);
            }
            // Execute reports the same not-loaded error through its return value.
            Assert.Equal(notLoaded, lib.Execute().ErrorNumber);
        }
    }
}
