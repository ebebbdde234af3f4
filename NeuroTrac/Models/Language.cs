using System.Globalization;

namespace NeuroTrac.Models
{
    /// <summary>A language the program has a translation for.</summary>
    public class Language
    {
        public Language(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public string Name
        {
            get { return new CultureInfo(Id).NativeName; }
        }
    }
}
