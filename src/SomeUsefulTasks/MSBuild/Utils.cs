/*
 * Shared helpers for the project-editing tasks. They provide the MSBuild XML namespace that every
 * task binds to the MS prefix, a relative-path builder for ProjectReference Include values, and a
 * quoter that turns any string into an XPath literal.
 */
using System;
using System.Linq;

namespace SomeUsefulTasks.MSBuild
{
    class Utils
    {
        public const string MSBUILD_NAMESPACE_URI = "http://schemas.microsoft.com/developer/msbuild/2003";
        public static string EvaluateRelativePath(string mainDirPath, string absoluteFilePath)
        {

            // Separators at either end are trimmed so that empty parts do not appear; only the
            // platform separator is split on.
            string[] firstPathParts = mainDirPath.Trim(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar);
            string[] secondPathParts = absoluteFilePath.Trim(System.IO.Path.DirectorySeparatorChar).Split(System.IO.Path.DirectorySeparatorChar);

            int sameCounter = 0;
            for (int i = 0; i < Math.Min(firstPathParts.Length, secondPathParts.Length); i++)
            {
                // The comparison ignores case, e.g. C:\Src and c:\src count as equal parts.
                if (!firstPathParts[i].ToLower().Equals(secondPathParts[i].ToLower()))
                {
                    break;
                }
                sameCounter++;
            }

            // With no shared first part, such as paths on different drives, the absolute path is
            // returned unchanged.
            if (sameCounter == 0)
            {
                return absoluteFilePath;
            }

            string newPath = string.Empty;
            for (int i = sameCounter; i < firstPathParts.Length; i++)
            {
                if (i > sameCounter)
                {
                    newPath += System.IO.Path.DirectorySeparatorChar;
                }
                newPath += "..";
            }
            // For the same directory, C:\src with C:\src\Lib\Lib.csproj gives .\Lib\Lib.csproj.
            if (newPath.Length == 0)
            {
                newPath = ".";
            }
            for (int i = sameCounter; i < secondPathParts.Length; i++)
            {
                newPath += System.IO.Path.DirectorySeparatorChar;
                newPath += secondPathParts[i];
            }
            return newPath;
        }

        /// <summary>
        /// Returns a quoted literal safe to splice into XPath: single quotes by default, double
        /// quotes if the value contains a single quote, and concat otherwise.
        /// </summary>
        public static string ToXPathLiteral(string value)
        {
            if (value == null)
            {
                return "''";
            }
            if (!value.Contains("'"))
            {
                return "'" + value + "'";
            }
            if (!value.Contains("\""))
            {
                return "\"" + value + "\"";
            }
            // With both quote kinds, a'b"c becomes concat('a', "'", 'b"c').
            return "concat('" + value.Replace("'", "', \"'\", '") + "')";
        }
    }
}
