/*
 * Adds a ProjectReference to another MSBuild project into each listed project file and rewrites
 * each file in place. Execute first loads the referenced project to read its ProjectGuid. For each
 * source file it then reuses the ItemGroup holding the first Reference, or appends a new
 * ItemGroup, and adds a ProjectReference carrying a relative Include path, the GUID and a display
 * name. A file that already mentions the GUID is skipped with a warning and is not saved. The
 * first exception ends the task with false, and files handled before it stay rewritten.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;
using System.Xml;

namespace SomeUsefulTasks.MSBuild
{
    public class AddProjectReference : Task
    {
        /// <summary>
        /// Project files to edit; each ItemSpec is both loaded and overwritten by Save.
        /// </summary>
        [Required]
        public ITaskItem[] SourceFiles
        {
            get;
            set;
        }

        /// <summary>
        /// The ProjectGuid is read from this file, and its path relative to each source file's
        /// directory goes into Include.
        /// </summary>
        [Required]
        public string AbsolutePathToProject
        {
            get;
            set;
        }

        public override bool Execute()
        {
            FileInfo otherProjectFileInfo = new FileInfo(AbsolutePathToProject);
            if (!otherProjectFileInfo.Exists)
            {
                Log.LogError("File " + AbsolutePathToProject + " could not be found");
                return false;
            }

            XmlDocument otherProjectXML = new XmlDocument();
            // A null resolver keeps Load from fetching external DTDs or entities that the file
            // points to.
            otherProjectXML.XmlResolver = null;
            XmlNamespaceManager otherProjectXMLNsManager = new XmlNamespaceManager(otherProjectXML.NameTable);
            otherProjectXMLNsManager.AddNamespace("MS", Utils.MSBUILD_NAMESPACE_URI);
            otherProjectXML.Load(AbsolutePathToProject);
            // The // search takes the first ProjectGuid anywhere in the document, whichever
            // PropertyGroup holds it.
            XmlElement otherProjectGUIDElement = otherProjectXML.SelectSingleNode("//MS:ProjectGuid", otherProjectXMLNsManager) as XmlElement;

            if (otherProjectGUIDElement == null)
            {
                Log.LogError("No Project Guid could be determined!");
                return false;
            }

            foreach (ITaskItem item in SourceFiles)
            {
                try
                {
                    Log.LogMessage("Processing " + item.ItemSpec);
                    FileInfo fileInfo = new FileInfo(item.ItemSpec);
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(item.ItemSpec);
                    XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmldoc.NameTable);
                    xmlnsManager.AddNamespace("MS", Utils.MSBUILD_NAMESPACE_URI);

                    XmlElement referenceListElement = xmldoc.SelectSingleNode("//MS:ItemGroup/MS:Reference", xmlnsManager) as XmlElement;
                    // New references join the ItemGroup of the first existing Reference, so they
                    // sit with the others; if there is no Reference at all, a fresh ItemGroup is
                    // appended to the root element.
                    XmlElement itemGroup = referenceListElement != null ? referenceListElement.ParentNode as XmlElement : xmldoc.DocumentElement.AppendChild(xmldoc.CreateElement("ItemGroup", Utils.MSBUILD_NAMESPACE_URI)) as XmlElement;
                    if (itemGroup != null)
                    {
                        //check if the project is not referenced already
                        XmlElement elementFound = itemGroup.SelectSingleNode("//MS:Project[text()=" + Utils.ToXPathLiteral(otherProjectGUIDElement.InnerText) + "]", xmlnsManager) as XmlElement;
                        // The leading // in the query makes the duplicate search cover the whole
                        // document, not just itemGroup, and ToXPathLiteral quotes the GUID so
                        // quote characters cannot break the expression.
                        if (elementFound != null)
                        {
                            Log.LogWarning("Project already has a reference to this project!");
                            // continue skips Save, so a freshly appended empty ItemGroup is
                            // dropped along with this file's other in-memory changes.
                            continue;
                        }

                        XmlElement newElement = xmldoc.CreateElement("ProjectReference", Utils.MSBUILD_NAMESPACE_URI);
                        XmlAttribute attrInclude = xmldoc.CreateAttribute("Include");
                        attrInclude.Value = Utils.EvaluateRelativePath(fileInfo.DirectoryName, AbsolutePathToProject);
                        newElement.Attributes.Append(attrInclude);
                        XmlElement projectElement = xmldoc.CreateElement("Project", Utils.MSBUILD_NAMESPACE_URI);
                        projectElement.InnerText = otherProjectGUIDElement.InnerText;
                        XmlElement nameElement = xmldoc.CreateElement("Name", Utils.MSBUILD_NAMESPACE_URI);
                        // The name is the file name with its extension text removed, e.g.
                        // Lib.csproj becomes Lib.
                        nameElement.InnerText = otherProjectFileInfo.Name.Replace(otherProjectFileInfo.Extension, "");
                        newElement.AppendChild(projectElement);
                        newElement.AppendChild(nameElement);
                        itemGroup.AppendChild(newElement);
                    }
                    xmldoc.Save(item.ItemSpec);
                }
                catch (Exception e)
                {
                    Log.LogErrorFromException(e);
                    // Returning here leaves the remaining source files unprocessed.
                    return false;
                }
            }
            return true;

        }

    }
}
