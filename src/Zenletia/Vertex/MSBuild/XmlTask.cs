/*
 * MSBuild task that finds one XML element in each listed file and either sets an attribute on it
 * or replaces its inner markup, then saves the file. The element is located by tag name,
 * optionally narrowed by an attribute value, using an XPath built from the task's properties.
 * Files are processed in order. A missing element or any exception logs an error and stops the
 * task with false, while earlier files stay saved.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

using System.Xml;

namespace Zenletia.Vertex.MSBuild
{
    public class XmlTask : Task // is a subclass of a Task.
    {
        /// <summary>
        /// Path of the file currently being processed, reassigned for each item before loading.
        /// </summary>
        private String _fileName;
        private ITaskItem[] sourceFiles;

        private String _xmlTag;
        /// <summary>
        /// Empty by default, which makes the lookup use the tag name alone and ignore
        /// SearchAttributeValue.
        /// </summary>
        private String _searchAttributeTag = String.Empty;
        private String _searchAttributeValue;
        
        private String _modifiedValue;

        /// <summary>
        /// Selects the edit. True writes ModifiedValue into the attribute named by
        /// ModifiedAttribute, and false replaces the element's content.
        /// </summary>
        private Boolean _attributeChange;
        private String _modifiedAttribute;

        /// <summary>
        /// List of files to modify
        /// </summary>
        [Required]
        public ITaskItem[] SourceFiles
        {
            get { return sourceFiles; }
            set { sourceFiles = value; }
        }

        [Required]
        public String XmlTag
        {
            get
            {
                return _xmlTag;
            }
            set
            {
                _xmlTag = value;
            }
        }

        public String SearchAttributeTag
        {
            get
            {
                return _searchAttributeTag;
            }
            set
            {
                _searchAttributeTag = value;
            }
        }

        [Required]
        public String SearchAttributeValue
        {
            get
            {
                return _searchAttributeValue;
            }
            set
            {
                _searchAttributeValue = value;

            }
        }


        [Required]
        public String ModifiedValue
        {
            get
            {
                return _modifiedValue;
            }
            set
            {
                _modifiedValue = value;

            }
        }

        [Required]
        public Boolean AttributeChange
        {
            get
            {
                return _attributeChange;
            }
            set
            {
                _attributeChange = value;

            }
        }

        [Required]
        public String ModifiedAttribute
        {
            get
            {
                return _modifiedAttribute;
            }
            set
            {
                _modifiedAttribute = value;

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
                    _fileName = item.ItemSpec;
                    doc.Load(_fileName);

                    XmlNode foundNode = null;

                    if (_searchAttributeTag.Length == 0)
                    {
                        // No namespace manager is supplied, so plain names only match elements
                        // that are not in a default namespace. XmlTag is inserted into the XPath
                        // as raw text.
                        foundNode = doc.SelectSingleNode(String.Format("//{0}", _xmlTag));
                    }
                    else
                    {
                        // For example, XmlTag add, SearchAttributeTag key and SearchAttributeValue
                        // Mode give //add[@key='Mode']. Only the first matching element is
                        // changed.
                        foundNode = doc.SelectSingleNode(String.Format("//{0}[@{1}='{2}']", _xmlTag, _searchAttributeTag, _searchAttributeValue));
                    }

                    if (foundNode != null)
                    {
                        if (_attributeChange)
                        {
                            // A missing attribute is created first, so the assignment below always
                            // has a target.
                            if (foundNode.Attributes[_modifiedAttribute] == null)
                            {
                                foundNode.Attributes.Append(doc.CreateAttribute(_modifiedAttribute));
                            }

                            foundNode.Attributes[_modifiedAttribute].Value = _modifiedValue;
                        }
                        else
                        {
                            // ModifiedValue is parsed as markup, so text containing < or & must
                            // form well-formed XML, or an exception is thrown and caught below.
                            foundNode.InnerXml = _modifiedValue;
                        }

                        // The file is only written when an element was found.
                        doc.Save(_fileName);
                    }
                    else
                    {
                        Log.LogError("Couldn't find Xml Node - {0}", _xmlTag);
                        return false;
                    }

                }
                catch (Exception e)
                {
                    // Only the exception message is logged, not its type or stack trace.
                    Log.LogError(e.Message);
                    return false;
                }

            }
            return true;
        }
    }
}
