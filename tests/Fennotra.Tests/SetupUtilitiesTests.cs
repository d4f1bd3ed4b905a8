/*
 * Checks that setup.json is read into PackageSetupConfiguration and how its value equality
 * behaves. The UpdateExe alias reaches the Update program's own copy of the SetupUtilities types,
 * which share names with the ones imported here, so both copies can be compared in one test.
 */
extern alias UpdateExe;

using System.Collections.Generic;
using System.IO;
using SetupUtilities;
using Xunit;

namespace Fennotra.Tests
{
    public class SetupUtilitiesTests
    {
        /// <summary>
        /// A null parameter list stays null instead of becoming an empty list; the equality checks
        /// below tell the two apart.
        /// </summary>
        private static ActionStep Step(bool silent, string name, params string[] parameters) =>
            new ActionStep { Silent = silent, ActionCommand = new ActionCommand { Name = name, Params = parameters == null ? null : new List<string>(parameters) } };

        [Fact]
        public void SetupJsonIsReadAsUserControl3ReadsIt()
        {
            var file = Path.Combine(TestEnvironment.NewFolder(), "setup.json");
            // The second step leaves out most fields, so it shows what reading does with absent
            // ones: ActionCommand stays null.
            File.WriteAllText(file, @"{ ""Preinstaller"": [
                { ""Silent"": true, ""Log"": false, ""IsMoveFolder"": false, ""AppFolder"": ""utilities"",
                  ""ActionCommand"": { ""Name"": ""prepare.exe"", ""Params"": [ ""/quiet"", ""/norestart"" ] } },
                { ""Silent"": false, ""IsMoveFolder"": true } ] }");

            ISerializer serializer = new JsonSerializer(new FileReader());
            var setup = serializer.DeserializeFromFile<PackageSetupConfiguration>(file);

            Assert.Equal(2, setup.Preinstaller.Count);
            Assert.False(setup.Preinstaller[0].IsMoveFolder);
            Assert.Equal("utilities", setup.Preinstaller[0].AppFolder);
            Assert.Equal("prepare.exe", setup.Preinstaller[0].ActionCommand.Name);
            Assert.Equal(new[] { "/quiet", "/norestart" }, setup.Preinstaller[0].ActionCommand.Params);
            Assert.True(setup.Preinstaller[1].IsMoveFolder);
            Assert.Null(setup.Preinstaller[1].ActionCommand);
            // The expected first step sets only Silent and the command, yet it is expected to
            // equal the read one whose AppFolder differs, and the second equals a default step
            // despite IsMoveFolder being true; so the comparison this asserts leaves those fields
            // out.
            Assert.Equal(new PackageSetupConfiguration { Preinstaller = new List<ActionStep> { Step(true, "prepare.exe", "/quiet", "/norestart"), new ActionStep() } }, setup);
        }

        [Fact]
        public void EqualsComparesCommandsParamsInOrderAndSteps()
        {
            // A null list equals a null list, but not an empty one.
            Assert.Equal(Step(false, "a.exe", null), Step(false, "a.exe", null));
            Assert.NotEqual(Step(false, "a.exe", null), Step(false, "a.exe"));
            // Parameters compare in order: the same values in another order differ.
            Assert.NotEqual(Step(false, "a.exe", "1", "2"), Step(false, "a.exe", "2", "1"));
            Assert.NotEqual(Step(false, "a.exe", "1"), Step(false, "b.exe", "1"));

            var config = new PackageSetupConfiguration { Preinstaller = new List<ActionStep> { Step(false, "a.exe", "1") } };
            Assert.Equal(new PackageSetupConfiguration { Preinstaller = new List<ActionStep> { Step(false, "a.exe", "1") } }, config);
            // Silent takes part in comparing steps.
            Assert.NotEqual(new PackageSetupConfiguration { Preinstaller = new List<ActionStep> { Step(true, "a.exe", "1") } }, config);
            // A default configuration, with no step list set, differs from one holding a step.
            Assert.NotEqual(new PackageSetupConfiguration(), config);

            // Update's copy compares the same way
            var updateConfig = new UpdateExe::SetupUtilities.PackageSetupConfiguration { Preinstaller = new List<UpdateExe::SetupUtilities.ActionStep>() };
            // In Update's copy too, an empty step list differs from an unset one.
            Assert.False(updateConfig.Equals(new UpdateExe::SetupUtilities.PackageSetupConfiguration()));
        }
    }
}
