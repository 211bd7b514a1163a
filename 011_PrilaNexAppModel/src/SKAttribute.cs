using System;
using System.Linq;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// One per class, and it is inherited by subclasses.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class ModuleNameAttribute : Attribute
    {
        public readonly string ShortName;
        public readonly string DisplayName;

        public ModuleNameAttribute(string shortName, string displayName)
        {
            ShortName = shortName;
            DisplayName = displayName;
        }
    }

    /// <summary>
    /// Not inherited, so an overriding property must repeat the attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class ConfigNameAttribute : Attribute
    {
        public readonly string ConfigType;
        public readonly string ConfigName;

        public ConfigNameAttribute(string configName, string configType = "")
        {
            ConfigName = configName;
            ConfigType = configType;
        }
    }

    /// <summary>
    /// These flags apply only to properties whose rows are variable.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class TableRowsAttribute : Attribute
    {
        /// <summary>
        /// If a variable rows column, indicates whether new rows can be added.
        /// </summary>
        public readonly bool CanAdd;

        /// <summary>
        /// If a variable rows column, indicates whether rows can be deleted.
        /// </summary>
        public readonly bool CanDelete;

        public TableRowsAttribute(bool canAdd, bool canDelete)
        {
            CanAdd = canAdd;
            CanDelete = canDelete;
        }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class FileTypeAttribute : Attribute
    {
        /// <summary>
        /// Kept as one raw string; any splitting is up to the reader.
        /// </summary>
        public readonly string Extensions;

        public FileTypeAttribute(string extensions)
        {
            this.Extensions = extensions;
        }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class SampleFileAttribute : Attribute
    {
        public readonly string SampleFileName;

        public SampleFileAttribute(string sampleFileName)
        {
            SampleFileName = sampleFileName;
        }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class RequiredAttribute : Attribute
    {
        public RequiredAttribute()
        { }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class ReadonlyAttribute : Attribute
    {
        public ReadonlyAttribute()
        { }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class DisplayFormatAttribute : Attribute
    {
        public readonly string Format;

        public DisplayFormatAttribute(string format)
        {
            this.Format = format;
        }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public sealed class TriggerUpdateAttribute : Attribute
    {
        public TriggerUpdateAttribute()
        { }
    }

    /// <summary>
    /// Marks a class as requiring initialization; the attribute carries no data.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public sealed class RequiresInitializationAttribute : Attribute
    {
        public RequiresInitializationAttribute()
        { }
    }

    /// <summary>
    /// UniqueId is passed in as the guid string and is stored as given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
    public sealed class ProcedureAttribute : Attribute
    {
        public readonly string UniqueId;
        public readonly string Name;
        public readonly string Group;

        /// <summary>
        /// A missing group is stored as an empty string, not null.
        /// </summary>
        public ProcedureAttribute(string guid, string name) : this(guid, name, "")
        { }

        public ProcedureAttribute(string guid, string name, string group)
        {
            UniqueId = guid;
            Name = name;
            Group = group;
        }

        /// <summary>
        /// Named properties, so they are set as Version = ... in the attribute usage.
        /// </summary>
        public long Version { get; set; }
        public bool Api { get; set; }
    }

    /// <summary>
    /// Gives a user a picker of text.  The type is typically string, a FilePath, or a FolderPath.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class StaticTextOptionsAttribute : Attribute
    {
        public readonly string[] Options;

        /// <summary>
        /// With no arguments, Options is an empty array, not null.
        /// </summary>
        public StaticTextOptionsAttribute(params string[] options)
        {
            Options = options;
        }

        /// <summary>
        /// If true, value must be in list
        /// </summary>
        public bool Validate { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class DbOptionsAttribute : Attribute
    {
        public DbOptionsAttribute()
        {
        }
        public string ConnectionName {  get; set; }
        public string Schema { get; set; }
        public string Table { get; set; }
        public string Column { get; set; }
        public DbCellPickerMatchType MatchType {  get; set; }
        public bool Validate { get; set; }
        public string GroupColumn { get; set; }
    }

    /// <summary>
    /// Applied to an attribute where the value selectable will be determined by the value of another attribute
    /// e.g.
    /// [StaticTextOptions("Dog", "Cat", "Fish")]
    /// public string Pet {get;set;}
    /// 
    /// [DbOptions(ConnectionName = "Db1", Table, "ODDPETS", Column = "TYPE")]
    /// [DynamicOptionsFor("Pet")]
    /// public string OddPet {get;set;}
    /// 
    /// Usage...
    /// If the value for Pet is "Dog", the picker for OddPet will return all values from ODDPETS.TYPE in database Db1
    /// If the value for pet is "Cat", the picker for OddPet will return a different set of values
    /// If the value for pet is "Fish", the picker for OddPet will return yet another set of values
    /// 
    /// The key value(s) for getting the various ODDPETS values will consist of all columns the DbOptions attribute for Pet.  This attribute will add those columns to its own so it can fetch options.
    /// 
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
    public class DynamicOptionsForAttribute: Attribute
    {
        public readonly string PropertyName;
        /// <summary>
        /// The parameter shadows the field, so the assignment has to go through this.
        /// </summary>
        public DynamicOptionsForAttribute(string PropertyName)
        {
            this.PropertyName = PropertyName;
        }
    }
}
