/*
 * MSBuild task that rewrites the OutputPath of configuration-specific property groups in each
 * listed project file and saves each file in place. Each file is loaded, and its PropertyGroup
 * elements in the MSBuild 2003 namespace are scanned. Groups whose Condition mentions Debug or
 * Release get a fixed relative bin folder. Files are handled in order, and the first failure stops
 * the run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

using System.Xml;

namespace Zenletia.Vertex.MSBuild
{
    public class FixOutputPath : Task // is a subclass of a Task.
    {
        /// <summary>
        /// Backing store for SourceFiles. MSBuild fills it from the task's item list before Execute
        /// runs.
        /// </summary>
        private ITaskItem[] sourceFiles;

        /// <summary>
        /// List of project files to clean
        /// </summary>
        [Required]
        public ITaskItem[] SourceFiles
        {
            get { return sourceFiles; }
            set { sourceFiles = value; }
        }

        public override bool Execute()
        {
            foreach (ITaskItem item in SourceFiles)
            {
                try
                {
                    Log.LogMessage("Processing " + item.ItemSpec);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(item.ItemSpec);

                    XmlNamespaceManager namespaceManager = new XmlNamespaceManager(doc.NameTable);
                    // The prefix is needed because XPath does not match unprefixed names against
                    // the default namespace that MSBuild project files declare.
                    namespaceManager.AddNamespace("MS", "http://schemas.microsoft.com/developer/msbuild/2003");

                    foreach (XmlElement element in doc.SelectNodes("//MS:PropertyGroup", namespaceManager))
                    {
                        if (element.Attributes["Condition"] != null)
                        {
                            // Condition is tested by case-sensitive substring, so '
                            // '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' ' matches here. A
                            // group with no OutputPath child is left unchanged.
                            if (element.Attributes["Condition"].Value.Contains("Debug"))
                            {
                                if (element["OutputPath"] != null)
                                {
                                    element["OutputPath"].InnerText = ".\\bin\\Debug";
                                }
                            }

                            // This is not an else, so a condition containing both words is set to
                            // Debug first and then overwritten with Release.
                            if (element.Attributes["Condition"].Value.Contains("Release"))
                            {
                                if (element["OutputPath"] != null)
                                {
                                    element["OutputPath"].InnerText = ".\\bin\\Release";
                                }
                            }
                        }
                    }

                    
                    doc.Save(item.ItemSpec);
                }
                catch (Exception e)
                {
                    // Files processed before the failing one have already been saved, and the
                    // remaining files are not touched.
                    Log.LogErrorFromException(e);
                    return false;
                }

            }
            return true;
        }
    }
}
