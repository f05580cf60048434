/*
 * MSBuild task that deletes one COMReference item, chosen by its Include value, from each listed
 * project file and writes the file back. For every file it loads the XML, looks up the first
 * matching COMReference in the MSBuild 2003 namespace, removes it from its parent and saves. A
 * missing reference is logged as an error, but the file is still saved and the loop goes on. An
 * exception stops the loop and fails the task. The dummy class beside it loads one fixed project
 * file and selects its Debug|AnyCPU property group.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

using System.Xml;

namespace Zenletia.Vertex.MSBuild
{
    public class dummy
    {
        public static void Main()
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(@"H:\Vbc\CheckInTest\ActiveX\AxToIntrinsic\MSXML\Temp\OutDir\Project1.vbproj");

            XmlNamespaceManager namespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            namespaceManager.AddNamespace("MS", "http://schemas.microsoft.com/developer/msbuild/2003");

            // The attribute test compares the whole Condition text, so it must match exactly,
            // including the spaces inside the quotes.
            object pGroup = xmlDocument.SelectSingleNode("//MS:PropertyGroup[@Condition=\" '$(Configuration)|$(Platform)' == 'Debug|AnyCPU' \"", namespaceManager);
        }
    }


    public class RemoveCOMReference : Task // is a subclass of a Task.
    {
        private ITaskItem[] sourceFiles;
        /// <summary>
        /// Compared for exact equality with the Include attribute of COMReference elements.
        /// </summary>
        private String _comReferenceName;

    /// <summary>
    /// List of project files to clean
    /// </summary>
        [Required]
        public ITaskItem[] SourceFiles
        {
            get { return sourceFiles; }
            set { sourceFiles = value; }
        }

        [Required]
        public String ComReferenceName
        {
            get {
                return _comReferenceName;
            }
            set {
                _comReferenceName = value;
            }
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
                    namespaceManager.AddNamespace("MS", "http://schemas.microsoft.com/developer/msbuild/2003");


                    // The name is placed between single quotes in the XPath, so the name Foo
                    // yields //MS:COMReference[@Include='Foo']. Only the first match is removed.
                    XmlElement COMReference = doc.SelectSingleNode(String.Format("//MS:COMReference[@Include='{0}']", ComReferenceName), namespaceManager) as XmlElement;
                if (COMReference != null)
                {
                    COMReference.ParentNode.RemoveChild(COMReference);
                }
                else
                    Log.LogError("no se pudo");
                    
                doc.Save(item.ItemSpec);
                 }
                catch (Exception e)
                {
                // Files already saved keep their change, and later files in the list are skipped.
                Log.LogErrorFromException(e);       
                    return false;
                }
               
            }
            return true;
        }
    }
}
