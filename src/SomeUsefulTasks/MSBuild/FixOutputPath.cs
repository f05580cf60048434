/*
 * Resets OutputPath in the Debug and Release PropertyGroups of each listed project file to
 * .\bin\Debug or .\bin\Release, then saves the file in place. Only groups that have a Condition
 * attribute and an existing OutputPath child are changed, and no element is created.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Xml;

namespace SomeUsefulTasks.MSBuild
{
    public class FixOutputPath : Task
    {
        [Required]
        public ITaskItem[] SourceFiles
        {
            get;
            set;
        }

        public override bool Execute()
        {
            foreach (ITaskItem item in SourceFiles)
            {
                try
                {
                    Log.LogMessage("Processing " + item.ItemSpec);
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(item.ItemSpec);
                    XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmldoc.NameTable);
                    xmlnsManager.AddNamespace("MS", Utils.MSBUILD_NAMESPACE_URI);
                    XmlNodeList propertyGroups = xmldoc.SelectNodes("//MS:PropertyGroup", xmlnsManager);
                    foreach (XmlElement propertyGroup in propertyGroups)
                    {
                        if (propertyGroup.Attributes["Condition"] != null)
                        {
                            // The Condition is tested with a case-sensitive substring check, so a
                            // lowercase debug does not match.
                            if (propertyGroup.Attributes["Condition"].Value.Contains("Debug") && propertyGroup["OutputPath"] != null)
                            {
                                propertyGroup["OutputPath"].InnerText = @".\bin\Debug";
                            }
                            // The two checks are independent, so a Condition containing both words
                            // ends with .\bin\Release because this check runs second.
                            if (propertyGroup.Attributes["Condition"].Value.Contains("Release") && propertyGroup["OutputPath"] != null)
                            {
                                propertyGroup["OutputPath"].InnerText = @".\bin\Release";
                            }
                        }
                    }
                    // The file is saved even if no group matched.
                    xmldoc.Save(item.ItemSpec);
                }
                catch (Exception e)
                {
                    Log.LogErrorFromException(e);
                    // The first failing file ends the task; earlier files remain rewritten.
                    return false;
                }
            }
            return true;
        }
    }
}
