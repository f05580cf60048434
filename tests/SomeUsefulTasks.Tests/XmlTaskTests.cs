/*
 * Checks how XmlTask edits plain XML files through TaskRun in three cases. It sets an attribute on
 * a matching element in each listed file. It replaces an element's inner XML. It fails without
 * touching the file when nothing matches.
 */
using Xunit;

namespace SomeUsefulTasks.Tests
{
    public class XmlTaskTests
    {
        private const string Config = "<configuration><appSettings><add key='Mode' value='Test' /></appSettings></configuration>";

        [Fact]
        public void XmlTask_SetsAttributeOfFoundElementInEveryFile()
        {
            // SourceFiles lists two files separated by ';', and each one must be edited. In
            // b.config only the add whose key is Mode gets the value, while the one keyed Other
            // stays as it was.
            using var run = new TaskRun(
                "<Zenletia.Vertex.MSBuild.XmlTask SourceFiles='a.config;b.config' XmlTag='add' SearchAttributeTag='key' SearchAttributeValue='Mode' AttributeChange='true' ModifiedAttribute='value' ModifiedValue='Example' />",
                ("a.config", Config), ("b.config", "<configuration><add key='Other' /><add key='Mode' /></configuration>"));

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("<add key=\"Mode\" value=\"Example\" />", run.Read("a.config"));
            // The rewritten file uses double quotes and two-space indentation, so the expected
            // text is written that way after normalizing line endings.
            Assert.Contains("<add key=\"Other\" />\n  <add key=\"Mode\" value=\"Example\" />", run.Read("b.config").Replace("\r\n", "\n"));
        }

        [Fact]
        public void XmlTask_ReplacesInnerXmlOfElementFoundByTagAlone()
        {
            using var run = new TaskRun(
                "<Zenletia.Vertex.MSBuild.XmlTask SourceFiles='a.config' XmlTag='appSettings' SearchAttributeValue='-' AttributeChange='false' ModifiedAttribute='-' ModifiedValue='&lt;clear /&gt;' />",
                ("a.config", Config));

            Assert.Equal(0, run.ExitCode);
            string config = run.Read("a.config");
            Assert.Contains("<clear />", config);
            Assert.DoesNotContain("Mode", config);
        }

        [Fact]
        public void XmlTask_LogsErrorWhenNoElementMatches()
        {
            using var run = new TaskRun(
                "<Zenletia.Vertex.MSBuild.XmlTask SourceFiles='a.config' XmlTag='add' SearchAttributeTag='key' SearchAttributeValue='Missing' AttributeChange='true' ModifiedAttribute='value' ModifiedValue='Example' />",
                ("a.config", Config));

            Assert.Equal(1, run.ExitCode);
            Assert.Contains("error : Couldn't find Xml Node - add", run.Output);
            // The file still matches Config exactly, single quotes included, so it was not
            // rewritten.
            Assert.Equal(Config, run.Read("a.config"));
        }
    }
}
