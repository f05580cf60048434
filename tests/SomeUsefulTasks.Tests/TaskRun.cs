/*
 * All work happens in the constructor, so a test only reads ExitCode, Output and files afterwards,
 * then disposes to remove the folder. Each instance gets its own folder, so runs never see each
 * other's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SomeUsefulTasks.Tests
{
    /// <summary>
    /// Runs task calls as the library's users do: writes the files and a project file that loads
    /// the built SomeUsefulTasks.dll into a temporary folder, then runs dotnet msbuild on it.
    /// </summary>
    public sealed class TaskRun : IDisposable
    {
        /// <summary>
        /// Shared input project with a Debug and a Release PropertyGroup holding distinct
        /// DefineConstants, one Reference and two COMReference items. This lets tests check that an
        /// edit touches only its target.
        /// </summary>
        public const string SampleProject = """
            <Project xmlns="http://schemas.microsoft.com/developer/msbuild/2003">
              <PropertyGroup>
                <ProjectGuid>{0A0A0A0A-0000-4000-8000-00000000000A}</ProjectGuid>
              </PropertyGroup>
              <PropertyGroup Condition=" '$(Configuration)' == 'Debug' ">
                <OutputPath>build\Debug\</OutputPath>
                <DefineConstants>DEBUG</DefineConstants>
              </PropertyGroup>
              <PropertyGroup Condition=" '$(Configuration)' == 'Release' ">
                <OutputPath>build\Release\</OutputPath>
                <DefineConstants>TRACE</DefineConstants>
              </PropertyGroup>
              <ItemGroup>
                <Reference Include="System" />
                <COMReference Include="MSXML2" />
                <COMReference Include="Scripting" />
              </ItemGroup>
            </Project>
            """;

        /// <summary>
        /// Every task a test may call must be listed here, since run.proj declares only these
        /// names.
        /// </summary>
        private static readonly string[] TaskNames =
        {
            "SomeUsefulTasks.MSBuild.AddProjectReference",
            "SomeUsefulTasks.MSBuild.AddSimpleReference",
            "SomeUsefulTasks.MSBuild.ChangeProjectBuildSetting",
            "SomeUsefulTasks.MSBuild.FixOutputPath",
            "SomeUsefulTasks.MSBuild.RemoveCOMReference",
            "Zenletia.Vertex.MSBuild.FixOutputPath",
            "Zenletia.Vertex.MSBuild.RemoveCOMReference",
            "Zenletia.Vertex.MSBuild.XmlTask",
        };

        /// <summary>
        /// calls is raw XML placed inside the target, so its attributes use single quotes and any
        /// markup in values must be escaped. File names may include subfolders.
        /// </summary>
        public TaskRun(string calls, params (string Name, string Text)[] files)
        {
            Folder = Directory.CreateTempSubdirectory("SomeUsefulTasks.Tests").FullName;
            foreach (var (name, text) in files)
            {
                string path = Path.Combine(Folder, name);
                // Creates subfolders such as a/ or b/ taken from the file name before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
            }

            // The library is expected beside the test assembly in the test output folder.
            string tasksAssembly = Path.Combine(AppContext.BaseDirectory, "SomeUsefulTasks.dll");
            string usingTasks = string.Concat(TaskNames.Select(name => $"<UsingTask TaskName='{name}' AssemblyFile='{tasksAssembly}' />"));
            File.WriteAllText(Path.Combine(Folder, "run.proj"), $"<Project>{usingTasks}<Target Name='Run'>{calls}</Target></Project>");

            // -nodeReuse:false makes msbuild end its worker processes after the build, so none
            // stays running with the dll loaded. -tl:off keeps plain log lines such as 'error :
            // ...' that tests search for.
            var start = new ProcessStartInfo("dotnet", "msbuild run.proj -nodeReuse:false -tl:off -nologo")
            {
                WorkingDirectory = Folder,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full output pipe cannot stall
                // both the child and the wait.
                Output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                ExitCode = process.ExitCode;
            }
        }

        public string Folder { get; }

        public int ExitCode { get; }

        public string Output { get; }

        public string Read(string name)
        {
            return File.ReadAllText(Path.Combine(Folder, name));
        }

        public void Dispose()
        {
            // Deletes the folder and everything written into it, including run.proj.
            Directory.Delete(Folder, true);
        }
    }
}
