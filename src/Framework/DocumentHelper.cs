/*
 * Wraps changelog text in a one-paragraph FlowDocument, treating null as empty text.
 */
using System.Windows.Documents;

namespace NeuroTrac.Common
{
    public static class DocumentHelper
    {
        public static FlowDocument CreateChangelogDocument(string changelog)
        {
            return new FlowDocument(new Paragraph(new Run(changelog ?? "")));
        }
    }
}
