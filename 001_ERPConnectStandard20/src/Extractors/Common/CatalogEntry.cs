/*
 * A name and description pair that sorts by name, deep-copies itself, and reads and writes its two
 * fields as the JSON members "name" and "description". Values set through the constructor, the
 * setters or JSON all pass through the StringHelper calls in the property setters. The copy
 * constructor copies the fields directly, so the values it copies were already processed by those
 * setters.
 */
using System;
using Wellano.Common;
using Wellano.Json;

namespace Wellano.Extractors.Common
{
    internal class CatalogEntry : JsonSerializableObject, IComparable<CatalogEntry>, IDeepCopyable
    {
        private string name;
        private string description;
        
        public CatalogEntry()
        {
        }
        
        public CatalogEntry(string name, string description)
        {
            // A null name is rejected here, but the parameterless constructor and the Name setter
            // still allow a null name.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Description = description;
        }

        protected CatalogEntry(CatalogEntry copyFrom)
        {
            if (copyFrom == null)
            {
                throw new ArgumentNullException(nameof(copyFrom));
            }

            description = copyFrom.description;
            name = copyFrom.name;
        }

        public string Name
        {
            get => name;
            set => name = StringHelper.ToUpperTrimNull(value);
        }

        public string Description
        {
            get => description;
            set => description = StringHelper.TrimNull(value);
        }

        /// <summary>
        /// Uses ordinal comparison, so order follows character codes, not culture. A null other
        /// returns 1, so null sorts before every entry.
        /// </summary>
        public int CompareTo(CatalogEntry other)
        {
            if (other == null)
            {
                return 1;
            }

            return string.CompareOrdinal(name, other.Name);
        }

        /// <summary>
        /// Copies only the two fields; a subclass that overrides this can build its copy on the
        /// protected copy constructor.
        /// </summary>
        public virtual object ObjectCopyDeep() => new CatalogEntry(this);

        protected override void ReadJsonProperty(JsonReader reader, string member)
        {
            // Both known members go through the property setters, so JSON input is processed the
            // same way as assigned values. Unknown members are left to the base reader.
            switch (member)
            {
                case "name":
                    Name = reader.ReadString();
                    return;
                case "description":
                    Description = reader.ReadString();
                    return;
                default:
                    base.ReadJsonProperty(reader, member);
                    return;
            }
        }

        protected override void WriteJsonFields(JsonWriter writer)
        {
            // Base fields are written before name and description.
            base.WriteJsonFields(writer);
            writer.Write("name", name);
            writer.Write("description", description);
        }
    }
}
