/*
 * Exercises the bend-deduction calibration flow against the real override file: staging overrides,
 * saving them into the effective groove table, exporting and importing, refusing bad files and
 * judging tuning rows. Every test runs between two ResetOverrides calls, one from the constructor
 * and one from Dispose, so no test sees overrides left by another.
 */
using System.Text.Json;

namespace LaserQuotingApp.Tests
{
    public class BendingTests : IDisposable
    {
        private readonly string _exportPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");

        public BendingTests() => ResetOverrides();

        public void Dispose()
        {
            ResetOverrides();
            TestFiles.Delete(_exportPath);
        }

        /// <summary>清空覆写：存一次空表让折弯库缓存失效，再删掉文件。</summary>
        private static void ResetOverrides()
        {
            TestFiles.Delete(AppPaths.BendOverrides);
            BendOverrideStore.Reload();
            BendOverrideStore.Save(out _);
            TestFiles.Delete(AppPaths.BendOverrides);
        }

        /// <summary>
        /// Single throws unless exactly one V12 groove exists for 2.0, so a change to the table
        /// fails the test here.
        /// </summary>
        private static VGroove V12At2mm() => BendDeductionLibrary.GetGrooves(2.0).Single(g => g.VName == "V12");

        [Fact]
        public void CalibrationOverridesTheEffectiveTableUntilRestored()
        {
            BendOverrideStore.SetOverride("2.0", "V12", "90", 3.60, "张工", "试折实测");
            // Save returns false with a reason, and that reason becomes the assertion message.
            Assert.True(BendOverrideStore.Save(out string failure), failure);

            Assert.Equal(3.60, V12At2mm().Deductions["90"]);
            Assert.Contains("90", V12At2mm().TunedAngles);
            // The factory table keeps 3.48 while the effective table shows 3.60, and the
            // operator's name is written to the file.
            Assert.Equal(3.48, BendDeductionLibrary.GetFactoryGroove(2.0, "V12")!.Deductions["90"]);
            Assert.Contains("张工", File.ReadAllText(AppPaths.BendOverrides));

            // ClearOverrides returns how many cells it removed; saving that brings 90° back to the
            // factory 3.48.
            Assert.Equal(1, BendOverrideStore.ClearOverrides("2.0", "V12"));
            Assert.True(BendOverrideStore.Save(out failure), failure);
            Assert.Equal(3.48, V12At2mm().Deductions["90"]);
            Assert.Empty(V12At2mm().TunedAngles);
        }

        [Fact]
        public void ExportedFileImportsBackAndKeepsUnknownCells()
        {
            BendOverrideStore.SetOverride("2.0", "V12", "90", 3.55, "", "");
            BendOverrideStore.SetOverride("2.0", "V99", "90", 4.00, "", "");
            Assert.True(BendOverrideStore.ExportTo(_exportPath, out string failure), failure);
            // A count of 0 after Reload shows the export went only to _exportPath, not to the
            // override file.
            BendOverrideStore.Reload();
            Assert.Equal(0, BendOverrideStore.OverrideCount);

            BendOverrideFile? file = BendOverrideStore.ParseForImport(_exportPath, out failure, out int skipped);
            Assert.NotNull(file);
            // V99 is the unknown die, so it is counted as skipped, yet ReplaceAll still keeps it,
            // giving an OverrideCount of 2.
            Assert.Equal(1, skipped);
            Assert.True(BendOverrideStore.ReplaceAll(file, out failure), failure);

            Assert.Equal(2, BendOverrideStore.OverrideCount);
            Assert.Equal(3.55, V12At2mm().Deductions["90"]);
        }

        /// <summary>
        /// Each case must be refused with a message: text that is not JSON, a newer SchemaVersion,
        /// no Deductions list, a zero Value and an empty Die.
        /// </summary>
        [Theory]
        [InlineData("这不是 JSON")]
        [InlineData("{\"SchemaVersion\":2,\"Deductions\":[]}")]
        [InlineData("{\"SchemaVersion\":1}")]
        [InlineData("{\"Deductions\":[{\"Thickness\":\"2.0\",\"Die\":\"V12\",\"Angle\":\"90\",\"Value\":0}]}")]
        [InlineData("{\"Deductions\":[{\"Thickness\":\"2.0\",\"Die\":\"\",\"Angle\":\"90\",\"Value\":3}]}")]
        public void ImportRefusesBadFiles(string content)
        {
            File.WriteAllText(_exportPath, content);

            Assert.Null(BendOverrideStore.ParseForImport(_exportPath, out string failure, out _));
            Assert.NotEmpty(failure);
        }

        [Fact]
        public void ReloadDropsStagedChangesAndNewerFilesGiveNoOverrides()
        {
            BendOverrideStore.SetOverride("2.0", "V12", "90", 3.60, "", "");
            Assert.Equal(1, BendOverrideStore.OverrideCount);
            BendOverrideStore.Reload();
            Assert.Equal(0, BendOverrideStore.OverrideCount);

            var newer = new BendOverrideFile { SchemaVersion = 2, Deductions = { new DeductionOverride { Thickness = "2.0", Die = "V12", Angle = "90", Value = 3.6 } } };
            File.WriteAllText(AppPaths.BendOverrides, JsonSerializer.Serialize(newer));
            // A newer schema in the override file itself is not an error on Reload; it just yields
            // no overrides.
            BendOverrideStore.Reload();
            Assert.Equal(0, BendOverrideStore.OverrideCount);
        }

        [Fact]
        public void TuneRowChecksValidityToleranceAndFactoryDifference()
        {
            var row = new DeductionTuneRow("120", 2.00, 2.10, true);
            Assert.Equal(("120°", "2.10"), (row.AngleLabel, row.InputText));
            // 2.10 differs from 2.00 by 0.10, inside the 0.60 tolerance.
            Assert.True(row.IsValid && row.DiffersFromFactory && !row.IsOutOfTolerance);

            row.InputText = "2.001";
            // 2.001 rounds to 2.00, the factory value.
            Assert.False(row.DiffersFromFactory);
            row.InputText = "2.7";
            Assert.True(row.IsOutOfTolerance);
            row.InputText = "1.3";
            Assert.True(row.IsOutOfTolerance);

            foreach (string bad in new[] { "abc", "0", "-1", "NaN" })
            {
                row.InputText = bad;
                // Unparsable, zero, negative and NaN inputs make IsValid false, and the other two
                // checks depend on it.
                Assert.False(row.IsValid || row.IsOutOfTolerance || row.DiffersFromFactory);
            }
        }

        [Fact]
        public void DieWidthComesFromTheTableOrSnapsToAStandardWidth()
        {
            Assert.Equal(12, BendDeductionLibrary.RecommendDieWidth(2.0));
            Assert.Equal(50, BendDeductionLibrary.RecommendDieWidth(6.0));
            Assert.Equal(0, BendDeductionLibrary.RecommendDieWidth(0));
        }
    }
}
