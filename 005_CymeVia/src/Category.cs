/*
 * Wraps a category name so that categories sort by that name, using the string's culture-sensitive
 * CompareTo.
 */
using System;

namespace CymeVia {
    public class Category : IComparable<Category> {
        public string Name { get; private set; }

        public Category( string cName ) {
            this.Name = cName;
        }

        public int CompareTo( Category other ) {
            return this.Name.CompareTo( other.Name );
        }

    }
}
