/*
 * Runs FixOutputPath and RemoveCOMReference under both namespaces with the same inputs and asserts
 * the same edits, so each pair must behave alike on SampleProject. Only the report for a missing
 * COM reference differs: one task logs a warning and the other an error. The last theory checks
 * this by passing the expected text with each task.
 */
using Xunit;

namespace SomeUsefulTasks.Tests
{
    /// <summary>
    /// FixOutputPath and RemoveCOMReference stand in both parts of the library, each part with its own.
    /// </summary>
    public class TwinTaskTests
    {
        [Theory]
        [InlineData("SomeUsefulTasks.MSBuild.FixOutputPath")]
        [InlineData("Zenletia.Vertex.MSBuild.FixOutputPath")]
        public void FixOutputPath_SetsDebugAndReleaseOutputPaths(string task)
        {
            // With only SourceFiles given, both output paths in SampleProject must be replaced.
            using var run = new TaskRun($"<{task} SourceFiles='A.csproj' />", ("A.csproj", TaskRun.SampleProject));

            Assert.Equal(0, run.ExitCode);
            string project = run.Read("A.csproj");
            Assert.Contains(@"<OutputPath>.\bin\Debug</OutputPath>", project);
            Assert.Contains(@"<OutputPath>.\bin\Release</OutputPath>", project);
        }

        [Theory]
        [InlineData("SomeUsefulTasks.MSBuild.RemoveCOMReference")]
        [InlineData("Zenletia.Vertex.MSBuild.RemoveCOMReference")]
        public void RemoveCOMReference_RemovesOnlyThatReference(string task)
        {
            using var run = new TaskRun($"<{task} SourceFiles='A.csproj' ComReferenceName='MSXML2' />", ("A.csproj", TaskRun.SampleProject));

            Assert.Equal(0, run.ExitCode);
            string project = run.Read("A.csproj");
            // No trace of MSXML2 may remain anywhere, while the other COM reference stays.
            Assert.DoesNotContain("MSXML2", project);
            Assert.Contains("<COMReference Include=\"Scripting\" />", project);
        }

        [Theory]
        [InlineData("SomeUsefulTasks.MSBuild.RemoveCOMReference", "warning : COM reference to Missing was not found in this project")]
        [InlineData("Zenletia.Vertex.MSBuild.RemoveCOMReference", "error : no se pudo")]
        public void RemoveCOMReference_ReportsMissingReference(string task, string report)
        {
            using var run = new TaskRun($"<{task} SourceFiles='A.csproj' ComReferenceName='Missing' />", ("A.csproj", TaskRun.SampleProject));

            // The exit code is not asserted, since one task only warns and the other logs an
            // error.
            Assert.Contains(report, run.Output);
        }
    }
}
