// Stand-in for Lucene.Net 2.9's Lucene.Net.Documents, handing on to Lucene.Net 4.8.
extern alias L48;
using System;
using System.Collections;
using Lucene.Net.Util;
using D48 = L48::Lucene.Net.Documents;

namespace Lucene.Net.Documents
{
    public class Document
    {
        internal readonly D48.Document Inner;

        public Document() : this(new D48.Document()) { }

        internal Document(D48.Document inner)
        {
            Inner = inner;
        }

        public void Add(Field field)
        {
            Inner.Add(field.Inner);
        }

        public IList GetFields()
        {
            var fields = new ArrayList();
            foreach (var field in Inner.Fields)
                fields.Add(new Field { Inner = field });
            return fields;
        }

        public string[] GetValues(string name)
        {
            return Inner.GetValues(name);
        }
    }

    public class Field
    {
        public enum Store { YES, NO }
        public enum Index { NO, ANALYZED_NO_NORMS }

        internal L48::Lucene.Net.Index.IIndexableField Inner;

        internal Field() { }

        public Field(string name, string value, Store store, Index index)
        {
            Inner = new D48.Field(name, value, Map.To<D48.Field.Store>(store), Map.To<D48.Field.Index>(index));
        }

        public string Name()
        {
            return Inner.Name;
        }

        public string StringValue()
        {
            var number = Inner.GetNumericValue();
            return number != null ? Convert.ToString(number, System.Globalization.CultureInfo.InvariantCulture) : Inner.GetStringValue();
        }
    }

    public class NumericField : Field
    {
        readonly string name;
        readonly Store store;

        /// <summary>
        /// The index flag is ignored, and the value is always indexed as a 4.8 SingleField, while
        /// Lucene.Net 2.9 leaves a NumericField unindexed when the flag is false.
        /// </summary>
        public NumericField(string name, Store store, bool index)
        {
            this.name = name;
            this.store = store;
        }

        public NumericField SetFloatValue(float value)
        {
            Inner = new D48.SingleField(name, value, Map.To<D48.Field.Store>(store));
            return this;
        }
    }

    public static class DateTools
    {
        public enum Resolution { HOUR }

        public static string DateToString(DateTime date, Resolution resolution)
        {
            return D48.DateTools.DateToString(date, Map.To<D48.DateResolution>(resolution));
        }
    }
}
