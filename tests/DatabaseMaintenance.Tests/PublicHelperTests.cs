/*
 * Tests of the public helpers: the fixed file name each database source has inside a folder, and
 * an enum translator that reads format strings from a resource class by prefixed member name.
 */
using System;
using System.IO;
using Xunit;

namespace DatabaseMaintenance.Tests
{
    public class PublicHelperTests
    {
        [Theory]
        [InlineData(DatabaseSource.Main, "ACS.FDB")]
        [InlineData(DatabaseSource.Logs, "ACS_LOGS.FDB")]
        [InlineData(DatabaseSource.Recordings, "ACS_RECORDINGS.FDB")]
        [InlineData(DatabaseSource.Acs4Licenses, "LICENSE.FDB")]
        public void GivesTheFixedFileNameOfEachSource(DatabaseSource source, string fileName)
        {
            Assert.Equal(Path.Combine("data", fileName), "data".GetDatabaseFilePath(source));
        }

        [Fact]
        public void UndefinedSourceHasNoPath()
        {
            // 9 is no defined DatabaseSource, so no path is given and ArgumentOutOfRangeException
            // is expected.
            Assert.Throws<ArgumentOutOfRangeException>(() => "data".GetDatabaseFilePath((DatabaseSource)9));
        }

        [Fact]
        public void TranslatesProgressWithThePrefixedResource()
        {
            // With the prefix Step_, the private Step_CompressingDatabase is expected to be used
            // and the public unprefixed member ignored. A missing Step_RebuildingDatabase gives a
            // null format, which Translate rejects with ArgumentNullException.
            var translator = new EnumTranslator<Resources, MaintenanceProgressStep>("Step_");

            Assert.Equal("Compressing ACS.FDB", translator.Translate(MaintenanceProgressStep.CompressingDatabase, "ACS.FDB"));
            Assert.Null(translator.GetFormat(MaintenanceProgressStep.RebuildingDatabase));
            Assert.Throws<ArgumentNullException>(() => translator.Translate(MaintenanceProgressStep.RebuildingDatabase));
        }

        private class Resources
        {
            private static string Step_CompressingDatabase => "Compressing {0}";

            public static string CompressingDatabase => "Unprefixed {0}";
        }
    }
}
