/*
 * Builds signature file names: doc.xml gives doc_SGN.sgn, and index 2 gives doc_SGN2.sgn.
 */
using System;
using System.IO;

namespace EDODB
{
	
    internal static class Extensions
    {
        internal static string FileNameForSignature(this string fileName, int? index = null)
        {
            return Path.GetFileNameWithoutExtension(fileName) + "_SGN" + (index.HasValue ? index.ToString() : String.Empty) + ".sgn";
        }
    }
}
