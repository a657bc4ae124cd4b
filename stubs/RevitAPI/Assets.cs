// Stand-in for the Revit API's rendering assets: typed properties found by index or name,
// each with its connected assets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    /// <summary>
    /// Imitates Revit's rendering assets and extensible storage: properties form a tree, with
    /// AssetProperties holding children by index or name and any property listing connected ones,
    /// while SchemaBuilder registers each schema GUID once per process and Entity.Set checks field
    /// name and type against it.
    /// </summary>
    public enum AssetType
    {
        Appearance,
    }

    public class AssetProperty
    {
        internal readonly List<AssetProperty> Connected = new List<AssetProperty>();

        public AssetProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public IList<AssetProperty> GetAllConnectedProperties() => Connected;
        public AssetProperty GetConnectedProperty(int index) => Connected[index];
    }

    public class AssetProperties : AssetProperty
    {
        internal readonly List<AssetProperty> Properties = new List<AssetProperty>();

        public AssetProperties(string name) : base(name) { }

        public int Size => Properties.Count;
        public AssetProperty Get(int index) => Properties[index];
        public AssetProperty FindByName(string name) => Properties.FirstOrDefault(p => p.Name == name);
    }

    public class Asset : AssetProperties
    {
        public Asset(string name) : base(name) { }

        public string LibraryName { get; internal set; } = "";
    }

    public class AssetPropertyValue<T> : AssetProperty
    {
        public AssetPropertyValue(string name, T value) : base(name)
        {
            Value = value;
        }

        public T Value { get; }
    }

    public class AssetPropertyString : AssetPropertyValue<string>
    {
        public AssetPropertyString(string name, string value) : base(name, value) { }
    }

    public class AssetPropertyInteger : AssetPropertyValue<int>
    {
        public AssetPropertyInteger(string name, int value) : base(name, value) { }
    }

    public class AssetPropertyEnum : AssetPropertyValue<int>
    {
        public AssetPropertyEnum(string name, int value) : base(name, value) { }
    }

    public class AssetPropertyBoolean : AssetPropertyValue<bool>
    {
        public AssetPropertyBoolean(string name, bool value) : base(name, value) { }
    }

    public class AssetPropertyDouble : AssetPropertyValue<double>
    {
        public AssetPropertyDouble(string name, double value) : base(name, value) { }
    }

    public class AssetPropertyFloat : AssetPropertyValue<float>
    {
        public AssetPropertyFloat(string name, float value) : base(name, value) { }
    }

    public class AssetPropertyDistance : AssetPropertyValue<double>
    {
        public AssetPropertyDistance(string name, double value, DisplayUnitType unit) : base(name, value)
        {
            DisplayUnitType = unit;
        }

        public DisplayUnitType DisplayUnitType { get; }
    }

    public class AssetPropertyDoubleArray2d : AssetPropertyValue<IList<double>>
    {
        public AssetPropertyDoubleArray2d(string name, IList<double> value) : base(name, value) { }
    }

    public class AssetPropertyDoubleArray3d : AssetPropertyValue<IList<double>>
    {
        public AssetPropertyDoubleArray3d(string name, IList<double> value) : base(name, value) { }

        public IList<double> GetValueAsDoubles() => Value;
    }

    public class AssetPropertyDoubleArray4d : AssetPropertyValue<IList<double>>
    {
        public AssetPropertyDoubleArray4d(string name, IList<double> value) : base(name, value) { }

        public IList<double> GetValueAsDoubles() => Value;
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel
    {
        Public,
        Vendor,
        Application,
    }

    public class Schema
    {
        internal Schema(Guid guid, string name, Dictionary<string, Type> fields)
        {
            GUID = guid;
            SchemaName = name;
            Fields = fields;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }
        internal Dictionary<string, Type> Fields { get; }
    }

    public class FieldBuilder
    {
        public FieldBuilder SetDocumentation(string text) => this;
    }

    /// <summary>
    /// Schemas are registered once per process by GUID, as in Revit.
    /// </summary>
    public class SchemaBuilder
    {
        static readonly Dictionary<Guid, Schema> registered = new Dictionary<Guid, Schema>();
        readonly Guid guid;
        readonly Dictionary<string, Type> fields = new Dictionary<string, Type>();
        string name;

        public SchemaBuilder(Guid guid)
        {
            this.guid = guid;
        }

        public SchemaBuilder SetSchemaName(string name)
        {
            this.name = name;
            return this;
        }

        public SchemaBuilder SetDocumentation(string text) => this;
        /// <summary>
        /// Access levels and documentation are ignored here, so no schema limits who reads or
        /// writes its entities.
        /// </summary>
        public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

        public FieldBuilder AddSimpleField(string fieldName, Type type)
        {
            fields.Add(fieldName, type);
            return new FieldBuilder();
        }

        public Schema Finish()
        {
            lock (registered)
            {
                if (registered.ContainsKey(guid))
                {
                    throw new InvalidOperationException("A schema with this GUID already exists.");
                }
                return registered[guid] = new Schema(guid, name, fields);
            }
        }
    }

    public class Entity
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        // An invalid entity, as GetEntity answers for an element that holds none.
        public Entity() { }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        public void Set<T>(string field, T value)
        {
            if (!Schema.Fields.TryGetValue(field, out var type) || type != typeof(T))
            {
                throw new ArgumentException("No field " + field + " of type " + typeof(T).Name);
            }
            values[field] = value;
        }

        /// <summary>
        /// For a field the schema lacks, this stub answers default(T), where Revit throws.
        /// </summary>
        public T Get<T>(string field) => values.TryGetValue(field, out var value) ? (T)value : default(T);
    }
}
