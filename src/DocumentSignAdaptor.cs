/*
 * Wraps library DocumentSign objects so each one exposes its image bytes as Content, with a
 * FileName that InitFileNameForSigns assigns afterwards.
 */
using System.Collections.Generic;
using System.Linq;
using Korus.Eds.Api;

namespace EDODB
{
    internal class DocumentSignAdaptor
    {
        private readonly DocumentSign _sign;

        internal DocumentSignAdaptor(DocumentSign sign)
        {
            _sign = sign;
        }

        internal byte[] Content
        {
            get { return _sign.Image; }
        }


        internal string FileName { get; set; }
    }

    internal class DocumentSignsAdaptor : List<DocumentSignAdaptor>
    {
        internal DocumentSignsAdaptor(IEnumerable<DocumentSign> signs)
        {
            foreach (var sign in signs)
            {
                Add(new DocumentSignAdaptor(sign));
            }
        }

        internal void InitFileNameForSigns(string fileName)
        {
            // A single signature gets the unnumbered name. Several signatures get names numbered
            // from 1, so three signs get FileNameForSignature(1), (2) and (3). An empty list takes
            // the loop branch and does nothing.
            if (Count == 1)
                this.First().FileName = fileName.FileNameForSignature();
            else
            {
                for (var i = 0; i < Count; i++)
                {
                    this[i].FileName = fileName.FileNameForSignature(i + 1);
                }
            }
        }
    }
}
