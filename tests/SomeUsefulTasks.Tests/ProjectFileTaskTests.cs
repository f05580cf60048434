/*
 * Checks the project-file editing tasks end to end. Each test runs them through TaskRun on copies
 * of SampleProject, then asserts on the edited file text, the msbuild exit code and the logged
 * output. Inputs are built inline, written by TaskRun to a fresh temporary folder, and read back
 * before the run is disposed. Success cases assert exit code 0 and the new XML. Failure cases
 * assert exit code 1 or an error or warning line, and that the project text is unchanged where a
 * task refuses to edit.
 */
using System.IO;
using Xunit;

namespace SomeUsefulTasks.Tests
{
    public class ProjectFileTaskTests
    {
        /// <summary>
        /// Target project for AddProjectReference. It holds only a ProjectGuid, which the tests
        /// expect to be copied into the new reference's Project element.
        /// </summary>
        private const string OtherProject = """
            <Project xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
              <PropertyGroup>
                <ProjectGuid>{0B0B0B0B-0000-4000-8000-00000000000B}</ProjectGuid>
              </PropertyGroup>
            </Project>
            """;

        /// <summary>
        /// SampleProject with its only Reference item removed, leaving an ItemGroup of COMReference
        /// items. The add tasks are also checked on this project, which has no existing Reference
        /// item.
        /// </summary>
        private static readonly string NoReferences = TaskRun.SampleProject.Replace("<Reference Include=\"System\" />", "");

        /// <summary>
        /// $(MSBuildThisFileDirectory) expands to run.proj's folder with a trailing separator. So
        /// the absolute path points at b/B.csproj inside the same temporary folder that holds
        /// a/A.csproj.
        /// </summary>
        private const string AddOther = "<SomeUsefulTasks.MSBuild.AddProjectReference SourceFiles='a/A.csproj' AbsolutePathToProject='$(MSBuildThisFileDirectory)b/B.csproj' />";

        [Fact]
        public void AddProjectReference_AddsReferenceWithGuidNameAndRelativePath()
        {
            using var run = new TaskRun(AddOther, ("a/A.csproj", TaskRun.SampleProject), ("b/B.csproj", OtherProject));

            Assert.Equal(0, run.ExitCode);
            string project = run.Read("a/A.csproj");
            // From a/A.csproj to b/B.csproj the relative path is up one folder, then b/B.csproj.
            // Path.Combine builds the expected text with the current platform's separator.
            Assert.Contains($"<ProjectReference Include=\"{Path.Combine("..", "b", "B.csproj")}\">", project);
            Assert.Contains("<Project>{0B0B0B0B-0000-4000-8000-00000000000B}</Project>", project);
            // The Name element is expected to be the target file name without its extension.
            Assert.Contains("<Name>B</Name>", project);

            // The same call on a project without any Reference item must still add the reference.
            using var noReferences = new TaskRun(AddOther, ("a/A.csproj", NoReferences), ("b/B.csproj", OtherProject));
            Assert.Equal(0, noReferences.ExitCode);
            Assert.Contains("<Project>{0B0B0B0B-0000-4000-8000-00000000000B}</Project>", noReferences.Read("a/A.csproj"));
        }

        [Fact]
        public void AddProjectReference_StopsOnMissingProjectOrGuid_AndWarnsWhenAlreadyReferenced()
        {
            // Only A.csproj is written, so the absolute path to B.csproj points at nothing and the
            // build must fail.
            using (var missing = new TaskRun(AddOther, ("a/A.csproj", TaskRun.SampleProject)))
            {
                Assert.Equal(1, missing.ExitCode);
                Assert.Contains("B.csproj could not be found", missing.Output);
            }

            // Here B.csproj exists but has no ProjectGuid, which must also fail the build with an
            // error.
            using (var noGuid = new TaskRun(AddOther, ("a/A.csproj", TaskRun.SampleProject), ("b/B.csproj", "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003' />")))
            {
                Assert.Equal(1, noGuid.ExitCode);
                Assert.Contains("error : No Project Guid could be determined!", noGuid.Output);
            }

            // Inserts a ProjectReference to ../b/B.csproj carrying B's Guid, so the next run finds
            // B already referenced.
            string referencing = TaskRun.SampleProject.Replace("<Reference Include=\"System\" />",
                "<Reference Include=\"System\" /><ProjectReference Include=\"../b/B.csproj\"><Project>{0B0B0B0B-0000-4000-8000-00000000000B}</Project></ProjectReference>");
            using (var already = new TaskRun(AddOther, ("a/A.csproj", referencing), ("b/B.csproj", OtherProject)))
            {
                Assert.Equal(0, already.ExitCode);
                Assert.Contains("warning : Project already has a reference to this project!", already.Output);
                // Comparing the whole text shows that a duplicate reference is only warned about.
                // The build succeeds and the file is left exactly as written.
                Assert.Equal(referencing, already.Read("a/A.csproj"));
            }
        }

        [Fact]
        public void AddSimpleReference_AddsReference()
        {
            using var run = new TaskRun("<SomeUsefulTasks.MSBuild.AddSimpleReference SourceFiles='A.csproj' Reference='System.Xml' />", ("A.csproj", TaskRun.SampleProject));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("<Reference Include=\"System.Xml\" />", run.Read("A.csproj"));

            using var noReferences = new TaskRun("<SomeUsefulTasks.MSBuild.AddSimpleReference SourceFiles='A.csproj' Reference='System.Xml' />", ("A.csproj", NoReferences));
            Assert.Equal(0, noReferences.ExitCode);
            Assert.Contains("<Reference Include=\"System.Xml\" />", noReferences.Read("A.csproj"));
        }

        [Fact]
        public void AddSimpleReference_LogsErrorWhenAlreadyReferenced()
        {
            using var run = new TaskRun("<SomeUsefulTasks.MSBuild.AddSimpleReference SourceFiles='A.csproj' Reference='System' />", ("A.csproj", TaskRun.SampleProject));

            // Adding an existing simple reference is logged as an error rather than a warning. The
            // exit code is not asserted, only that the file is unchanged.
            Assert.Contains("error : Project already has a reference to System", run.Output);
            Assert.Equal(TaskRun.SampleProject, run.Read("A.csproj"));
        }

        [Fact]
        public void ChangeProjectBuildSetting_SetsSettingOfOneConfiguration()
        {
            using var run = new TaskRun("<SomeUsefulTasks.MSBuild.ChangeProjectBuildSetting SourceFiles='A.csproj' ConfigurationType='Debug' Setting='DefineConstants' NewValue='CHANGED' />", ("A.csproj", TaskRun.SampleProject));

            Assert.Equal(0, run.ExitCode);
            string project = run.Read("A.csproj");
            // Only the Debug group's value is replaced, so the Release group keeps TRACE.
            Assert.Contains("<DefineConstants>CHANGED</DefineConstants>", project);
            Assert.Contains("<DefineConstants>TRACE</DefineConstants>", project);

            // Without ConfigurationType every group's DefineConstants is changed, so TRACE no
            // longer appears anywhere.
            using var everyConfiguration = new TaskRun("<SomeUsefulTasks.MSBuild.ChangeProjectBuildSetting SourceFiles='A.csproj' Setting='DefineConstants' NewValue='CHANGED' />", ("A.csproj", TaskRun.SampleProject));
            Assert.Equal(0, everyConfiguration.ExitCode);
            Assert.DoesNotContain("<DefineConstants>TRACE</DefineConstants>", everyConfiguration.Read("A.csproj"));
        }

        [Fact]
        public void ChangeProjectBuildSetting_AppendsForAllConfigurations_AndCreatesMissingSetting()
        {
            // The two calls run in order inside one target, so the second sees the file as the
            // first left it.
            using var run = new TaskRun(
                "<SomeUsefulTasks.MSBuild.ChangeProjectBuildSetting SourceFiles='A.csproj' ConfigurationType='All' Setting='DefineConstants' Add='true' NewValue=';EXTRA' />" +
                "<SomeUsefulTasks.MSBuild.ChangeProjectBuildSetting SourceFiles='A.csproj' ConfigurationType='Release' Setting='WarningLevel' NewValue='4' />",
                ("A.csproj", TaskRun.SampleProject));

            Assert.Equal(0, run.ExitCode);
            string project = run.Read("A.csproj");
            // Add='true' appends NewValue to the existing text: DEBUG plus ;EXTRA gives
            // DEBUG;EXTRA, and TRACE gives TRACE;EXTRA.
            Assert.Contains("<DefineConstants>DEBUG;EXTRA</DefineConstants>", project);
            // Release has no WarningLevel, so a new element is expected right after its
            // DefineConstants at the same indent. Line endings are normalized to \n so the check
            // also holds with CRLF files.
            Assert.Contains("<DefineConstants>TRACE;EXTRA</DefineConstants>\n    <WarningLevel>4</WarningLevel>", project.Replace("\r\n", "\n"));
            // Creating the missing element is reported as a warning, while the build still
            // succeeds.
            Assert.Contains("warning : Element was created", run.Output);
        }
    }
}
