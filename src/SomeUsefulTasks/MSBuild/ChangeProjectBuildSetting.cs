/*
 * Sets or appends to one property inside the conditioned PropertyGroups of each listed project
 * file. Execute walks every PropertyGroup that has a Condition attribute and filters them by
 * ConfigurationType. It makes sure a child element named Setting exists and hands it to
 * ModifySetting, which either overwrites the element's text or appends NewValue, depending on Add.
 * Each file is saved after the walk, and an exception stops the loop and returns false.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.Xml;

namespace SomeUsefulTasks.MSBuild
{
    public class ChangeProjectBuildSetting : Task
    {
        [Required]
        public ITaskItem[] SourceFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Null or All, in any case, selects every conditioned group; any other value must appear
        /// as a case-sensitive substring of the Condition, e.g. Debug matches
        /// '$(Configuration)|$(Platform)' == 'Debug|AnyCPU'.
        /// </summary>
        public string ConfigurationType
        {
            get;
            set;
        }

        [Required]
        public string Setting
        {
            get;
            set;
        }

        /// <summary>
        /// True appends NewValue to the existing text; false replaces the text.
        /// </summary>
        public bool Add
        {
            get;
            set;
        }

        public string NewValue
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
                        // PropertyGroups without a Condition attribute are left unchanged.
                        if (propertyGroup.Attributes["Condition"] != null)
                        {
                            if ((ConfigurationType == null) || (ConfigurationType.Equals("All", StringComparison.CurrentCultureIgnoreCase)) ||
                                (propertyGroup.Attributes["Condition"].Value.Contains(ConfigurationType)))
                            {
                                // The indexer returns the first child element whose name is
                                // Setting, so only that one is changed if several exist.
                                if (propertyGroup[Setting] != null)
                                {
                                    ModifySetting(propertyGroup[Setting]);
                                }
                                else
                                {
                                    // The element is created in the MSBuild namespace so that it
                                    // matches its siblings and the following indexer lookup finds
                                    // it.
                                    propertyGroup.AppendChild(xmldoc.CreateElement(Setting, Utils.MSBUILD_NAMESPACE_URI));
                                    ModifySetting(propertyGroup[Setting]);
                                    Log.LogWarning("Element was created");
                                }
                            }
                        }
                    }
                    // The file is saved even if no group matched.
                    xmldoc.Save(item.ItemSpec);
                }
                catch (Exception e)
                {
                    Log.LogErrorFromException(e);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Example with Add true: existing text DEBUG and NewValue ;TRACE give DEBUG;TRACE; with
        /// Add false the text becomes ;TRACE.
        /// </summary>
        private void ModifySetting(XmlElement SettingElement)
        {
            if (Add)
            {
                SettingElement.InnerText += NewValue;
            }
            else
            {
                SettingElement.InnerText = NewValue;
            }
        }

    }
}
