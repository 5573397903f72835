/*
 * Holds event values: an eListElement carries a list of strings, and an eVarElement carries a
 * numbered single value.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Evritra.QualityStats
{
    public sealed class eListElement
    {
        public List<string> Values { get; set; }

        public eListElement()
        {
            Values = new List<string>();
        }

        public eListElement(List<string> values)
        {
            Values = values;
        }
    }

    public sealed class eVarElement
    {
        public int Number { get; set; }
        public string Value { get; set; }

        public eVarElement() { Number = 0; Value = string.Empty; }
        public eVarElement(int num, string value)
        {
            // Null is rejected here but empty is allowed; the parameterless constructor uses an
            // empty string, so both constructors leave Value non-null.
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            this.Number = num;
            this.Value = value;
        }
    }
}
