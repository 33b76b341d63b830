/*
 * Holds the settings for one search field as a plain data object. Each property only reads or
 * writes its own private field, with no checks, events or links between values. The code that
 * fills an instance must keep the values consistent itself.
 */
using System;
using System.Web;

namespace RalteNex.Classes
{
    public class SearchAttribute
    {
        /// <summary>
        /// Starts false, like Editable and Composite, so a new instance has every flag off until
        /// one is set.
        /// </summary>
        private bool _Visibility;
        public bool Visibility
        {
            get { return _Visibility; }
            set { _Visibility = value; }
        }

        private bool _Editable;
        public bool Editable
        {
            get { return _Editable; }
            set { _Editable = value; }
        }

        /// <summary>
        /// Every string property starts as null, not empty, until set, so readers of FieldName,
        /// Query and the others must handle null.
        /// </summary>
        private string _FieldName;
        public string FieldName
        {
            get { return _FieldName; }
            set { _FieldName = value; }
        }

        private string _ColumnName;
        public string ColumnName
        {
            get { return _ColumnName; }
            set { _ColumnName = value; }
        }

        private string _PreDefined;
        public string PreDefined
        {
            get { return _PreDefined; }
            set { _PreDefined = value; }
        }

        /// <summary>
        /// Setting Composite does not require Field1, Field2 or Delimiter to be set, since nothing
        /// here ties them together.
        /// </summary>
        private bool _Composite;
        public bool Composite
        {
            get { return _Composite; }
            set { _Composite = value; }
        }

        private string _Field1;
        public string Field1
        {
            get { return _Field1; }
            set { _Field1 = value; }
        }

        private string _Field2;
        public string Field2
        {
            get { return _Field2; }
            set { _Field2 = value; }
        }

        private string _Delimiter;
        public string Delimiter
        {
            get { return _Delimiter; }
            set { _Delimiter = value; }
        }

        /// <summary>
        /// Starts at 0 and takes any int, including negative values, because the setter stores it
        /// unchanged.
        /// </summary>
        private int _Position;
        public int Position
        {
            get { return _Position; }
            set { _Position = value; }
        }

        private string _Query;
        public string Query
        {
            get { return _Query; }
            set { _Query = value; }
        }

        private string _Type;
        public string Type
        {
            get { return _Type; }
            set { _Type = value; }
        }

        private string _Field1Type;
        public string Field1Type
        {
            get { return _Field1Type; }
            set { _Field1Type = value; }
        }

        private string _Field2Type;
        public string Field2Type
        {
            get { return _Field2Type; }
            set { _Field2Type = value; }
        }
    }
}
