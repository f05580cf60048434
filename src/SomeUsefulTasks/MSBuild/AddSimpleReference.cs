/*
 * Adds a plain Reference item with the given Include value to each listed project file and saves
 * it back in place. Each file is loaded, and the ItemGroup holding the first Reference is reused
 * or a new one is appended to the root. A Reference element is then appended unless one with an
 * identical Include already exists anywhere in the document. A duplicate logs an error and skips
 * that file without saving, while an exception logs and ends the task with false.
 */
using System;
using System.Linq;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;
using System.IO;
using System.Xml;

namespace SomeUsefulTasks.MSBuild
{
    public class AddSimpleReference : Task
    {
        [Required]
        public ITaskItem[] SourceFiles
        {
            get;
            set;
        }

        /// <summary>
        /// The value is copied verbatim into Include and also serves as the duplicate key.
        /// </summary>
        [Required]
        public string Reference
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
                    FileInfo fileInfo = new FileInfo(item.ItemSpec);
                    XmlDocument xmldoc = new XmlDocument();
                    // A null resolver keeps Load from fetching external DTDs or entities.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(item.ItemSpec);
                    XmlNamespaceManager xmlnsManager = new XmlNamespaceManager(xmldoc.NameTable);
                    xmlnsManager.AddNamespace("MS", Utils.MSBUILD_NAMESPACE_URI);
                    XmlElement referenceListElement = xmldoc.SelectSingleNode("//MS:ItemGroup/MS:Reference", xmlnsManager) as XmlElement;
                    // With no existing Reference, a new ItemGroup in the MSBuild namespace is
                    // appended to the root element.
                    XmlElement itemGroup = referenceListElement != null ? referenceListElement.ParentNode as XmlElement : xmldoc.DocumentElement.AppendChild(xmldoc.CreateElement("ItemGroup", Utils.MSBUILD_NAMESPACE_URI)) as XmlElement;
                    if (itemGroup != null)
                    {
                        //check if the reference is not already in this project
                        XmlElement elementFound = itemGroup.SelectSingleNode("//MS:Reference[@Include=" + Utils.ToXPathLiteral(Reference) + "]", xmlnsManager) as XmlElement;
                        // The match is exact on the whole Include string, so a value that differs
                        // only in case or in any extra text counts as new.
                        if (elementFound != null)
                        {
                            Log.LogError("Project already has a reference to " + Reference);
                            // Execute still returns true after this logged error unless a later
                            // file throws.
                            continue;
                        }

                        XmlElement newElement = xmldoc.CreateElement("Reference", Utils.MSBUILD_NAMESPACE_URI);
                        XmlAttribute attrInclude = xmldoc.CreateAttribute("Include");
                        attrInclude.Value = Reference;
                        newElement.Attributes.Append(attrInclude);
                        itemGroup.AppendChild(newElement);
                    }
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
