/*
 * Deletes a COMReference item, matched by its Include value, from each listed project file and
 * writes the file back. A missing reference only logs a warning, while an exception logs and fails
 * the task, leaving earlier files already saved.
 */
using System;
using Microsoft.Build.Utilities;
using Microsoft.Build.Framework;

namespace SomeUsefulTasks.MSBuild
{
    public class RemoveCOMReference : Task
    {
        [Required]
        public ITaskItem[] SourceFiles
        {
            get;
            set;
        }

        /// <summary>
        /// Compared exactly against the Include attribute after quoting by ToXPathLiteral.
        /// </summary>
        [Required]
        public string ComReferenceName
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
                    System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(item.ItemSpec);
                    System.Xml.XmlNamespaceManager xmlnsManager = new System.Xml.XmlNamespaceManager(xmldoc.NameTable);
                    xmlnsManager.AddNamespace("MS", Utils.MSBUILD_NAMESPACE_URI);
                    // Only the first COMReference with exactly this Include anywhere in the
                    // document is found, so any further duplicates remain.
                    System.Xml.XmlElement comReferenceElement = xmldoc.SelectSingleNode(string.Format("//MS:COMReference[@Include={0}]", Utils.ToXPathLiteral(ComReferenceName)), xmlnsManager) as System.Xml.XmlElement;
                    if (comReferenceElement != null)
                    {
                        // The enclosing ItemGroup stays, even if this leaves it empty.
                        comReferenceElement.ParentNode.RemoveChild(comReferenceElement);
                    }
                    else
                    {
                        Log.LogWarning("COM reference to " + ComReferenceName + " was not found in this project");
                    }

                    // The file is saved whether or not anything was removed.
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
    }
}
