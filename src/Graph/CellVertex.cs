/*
 * Holds one cell's display data as a graph vertex: its name, formula and computed content, each
 * defaulting to "NA". Two vertices are equal when all three texts match, so in hashed collections
 * they count as a single key.
 */
using Talrotro.OfficeTools.Audit.ViewModels;
using System;

namespace Talrotro.OfficeTools.Audit.Graph
{
    public class CellVertex
    {
        private const string Na = "NA";
        public CellVertex()
        {
            Name = Na;
            Formula = Na;
            Content = Na;
        }
        public string Name { get; set; }

        public string Formula { get; set; }
        
        public string Content { get; set; }

        public static CellVertex GetInstance(string name, string formula, string content)
        {
            return new CellVertex
            {
                Name = name,
                Formula = formula,
                Content = content
            };
        }
        
        public static CellVertex GetInstance(CellViewModel cvm)
        {
            var cv = new CellVertex();
            // Fields are read in the order Content, Formula, Name. If a read throws, the exception
            // is dropped and the remaining fields keep "NA", and a null cvm leaves all three as
            // "NA". A null ComputedValue gives empty text, not "NA".
            try
            {
                cv.Content = cvm.ComputedValue ?? string.Empty;
                cv.Formula = cvm.Formula ?? Na;
                cv.Name = cvm.Name ?? Na;
            }
            catch (Exception)
            { }
            return cv;
        }

        public override bool Equals(object obj)
        {
            var cv = obj as CellVertex;
            if (cv == null)
                return false;
            if (cv.Name != Name)
                return false;
            if (string.Compare(cv.Formula, Formula) != 0)
                return false;

            return string.Compare(cv.Content, Content) == 0 ;
        }

        /// <summary>
        /// Hashes the name only, which is consistent with Equals because equal vertices always
        /// share a name.
        /// </summary>
        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return $"{Name}, {Formula}, {Content}";
        }
    }
}
