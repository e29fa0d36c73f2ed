// Stand-in for the host's parameters manager (ParametersManager.*): models (MDL#), configurations
// (CFG#), groups (GRP#), parameters (PRM#) and attributes (ATB#), resolved by path, loaded from the
// data files of src/Data by ParametersModelLoader. Attribute values are held, converted to the
// attribute's type by ChangeFrom, and raise ValueChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ParametersManager.Descriptors.DataTypes;
using ParametersManager.Valorizations;
using ParametersManager.Valorizations.Attributes;
using ParametersManager.Valorizations.Attributes.Enum;
using ParametersManager.Valorizations.Configurations;
using ParametersManager.Valorizations.Groups;
using ParametersManager.Valorizations.Model;
using ParametersManager.Valorizations.Parameters;

namespace ParametersManager.Descriptors.DataTypes
{
    /// <summary>A data type, known by its id ("UInt16", "Int16", "Boolean", ...).</summary>
    public partial interface IDataType
    {
        string Id { get; }
    }

    public partial class PmDataType : IDataType
    {
        public PmDataType(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }
}

namespace ParametersManager.Valorizations
{
    /// <summary>A node of a model: its id, its path from the model and its parent.</summary>
    public partial interface IElement
    {
        string Id { get; }
        string Path { get; }
        IElement Parent { get; }
    }

    /// <summary>Builds paths of nodes such as MDL#Environment|CFG#States|PRM#X|ATB#value.</summary>
    public static partial class ElementPath
    {
        public const string _ModelIndicator = "MDL";
        public const string _ConfigurationIndicator = "CFG";
        public const string _GroupIndicator = "GRP";
        public const string _ParameterIndicator = "PRM";
        public const string _AttributeIndicator = "ATB";
        public const string _NodeSeparator = "|";
        public const string _TypeSeparator = "#";

        public static string _CreateNode(string indicator, string id)
        {
            return indicator + _TypeSeparator + id;
        }

        public static string _CreatePathFromNodes(params string[] nodes)
        {
            return string.Join(_NodeSeparator, nodes);
        }
    }

    /// <summary>One node of the stand-in's tree; its children are keyed by their node ("PRM#X").</summary>
    public abstract partial class PmElement : IElement
    {
        private readonly Dictionary<string, PmElement> children = new Dictionary<string, PmElement>();
        private readonly List<PmElement> order = new List<PmElement>();

        protected PmElement(string indicator, string id, PmElement parent)
        {
            Indicator = indicator;
            Id = id;
            ParentElement = parent;
        }

        public string Indicator { get; private set; }
        public string Id { get; private set; }
        public PmElement ParentElement { get; private set; }
        public IElement Parent { get { return ParentElement; } }
        public string Node { get { return ElementPath._CreateNode(Indicator, Id); } }

        public string Path
        {
            get { return ParentElement == null ? Node : ParentElement.Path + ElementPath._NodeSeparator + Node; }
        }

        public IEnumerable<T> Children<T>() where T : class
        {
            return order.OfType<T>();
        }

        public PmElement Child(string node)
        {
            PmElement child;
            children.TryGetValue(node, out child);
            return child;
        }

        public void AddChild(PmElement child)
        {
            if (!children.ContainsKey(child.Node))
            {
                order.Add(child);
            }
            else
            {
                order[order.IndexOf(children[child.Node])] = child;
            }
            children[child.Node] = child;
        }

        /// <summary>Takes the child of this node away, as in a model that lacks it.</summary>
        public void RemoveChild(string node)
        {
            order.Remove(Child(node));
            children.Remove(node);
        }

        /// <summary>Resolves a path relative to this node, one node at a time.</summary>
        public PmElement Resolve(string relativePath)
        {
            PmElement element = this;
            foreach (string node in relativePath.Split(new[] { ElementPath._NodeSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                element = element.Child(node);
                if (element == null)
                {
                    return null;
                }
            }
            return element;
        }

        public IAttribute GetAttribute(string id)
        {
            if (id == null)
            {
                return null;
            }
            return (id.Contains(ElementPath._TypeSeparator) ? Resolve(id) : Child(ElementPath._CreateNode(ElementPath._AttributeIndicator, id))) as IAttribute;
        }

        public override string ToString()
        {
            return Path;
        }
    }
}

namespace ParametersManager.Valorizations.Model
{
    public partial interface IModel : IElement
    {
        IGroup GetGroup(string id);
        IConfiguration GetConfiguration(string id);
        byte[] GetFileContent(string fileName, string version);
        bool SetFileContent(string fileName, string version, byte[] content);
    }

    public partial class PmModel : PmElement, IModel
    {
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        public PmModel(string id)
            : base(ElementPath._ModelIndicator, id, null)
        {
        }

        public IGroup GetGroup(string id)
        {
            return Resolve(id.Contains(ElementPath._TypeSeparator) ? id : ElementPath._CreateNode(ElementPath._GroupIndicator, id)) as IGroup;
        }

        public IConfiguration GetConfiguration(string id)
        {
            return Resolve(id.Contains(ElementPath._TypeSeparator) ? id : ElementPath._CreateNode(ElementPath._ConfigurationIndicator, id)) as IConfiguration;
        }

        public byte[] GetFileContent(string fileName, string version)
        {
            byte[] content;
            files.TryGetValue(fileName + "/" + version, out content);
            return content;
        }

        public bool SetFileContent(string fileName, string version, byte[] content)
        {
            files[fileName + "/" + version] = content;
            return true;
        }
    }
}

namespace ParametersManager.Valorizations.Configurations
{
    public partial interface IConfiguration : IElement
    {
        IAttribute GetAttribute(string id);
        IParameter GetParameter(string id);
        IList<IParameter> GetParameters();
        IConfiguration GetSubConfiguration(string id);
        object GetChild(string path);
    }

    public partial class PmConfiguration : PmElement, IConfiguration
    {
        public PmConfiguration(string id, PmElement parent)
            : base(ElementPath._ConfigurationIndicator, id, parent)
        {
        }

        public IParameter GetParameter(string id)
        {
            return Resolve(id.Contains(ElementPath._TypeSeparator) ? id : ElementPath._CreateNode(ElementPath._ParameterIndicator, id)) as IParameter;
        }

        public IList<IParameter> GetParameters()
        {
            return Children<IParameter>().ToList();
        }

        public IConfiguration GetSubConfiguration(string id)
        {
            return Child(ElementPath._CreateNode(ElementPath._ConfigurationIndicator, id)) as IConfiguration;
        }

        /// <summary>The element at this path from the configuration (PRM#X|ATB#Value).</summary>
        public object GetChild(string path)
        {
            return Resolve(path);
        }
    }
}

namespace ParametersManager.Valorizations.Groups
{
    public partial interface IGroup : IElement
    {
        IAttribute GetAttribute(string id);
        IParameter GetParameter(string id);
        IList<IParameter> GetParameters();
        IList<IGroup> GetSubgroups();
        Dictionary<string, IExtendedAttribute> GetAttributes();
    }

    /// <summary>A group: attributes of its own, parameters of the model's configurations, subgroups.</summary>
    public partial class PmGroup : PmElement, IGroup
    {
        private readonly List<IParameter> parameters = new List<IParameter>();

        public PmGroup(string id, PmElement parent)
            : base(ElementPath._GroupIndicator, id, parent)
        {
        }

        public void AddParameter(IParameter parameter)
        {
            parameters.Add(parameter);
        }

        public IParameter GetParameter(string id)
        {
            return parameters.FirstOrDefault(p => p.Id == id || p.Path == id);
        }

        public IList<IParameter> GetParameters()
        {
            return parameters.ToList();
        }

        public IList<IGroup> GetSubgroups()
        {
            return Children<IGroup>().ToList();
        }

        /// <summary>The group's own attributes by id.</summary>
        public Dictionary<string, IExtendedAttribute> GetAttributes()
        {
            return Children<IAttribute>().ToDictionary(a => a.Id, a => (IExtendedAttribute)a);
        }
    }
}

namespace ParametersManager.Valorizations.Parameters
{
    public partial interface IParameter : IElement
    {
        IAttribute GetAttribute(string id);
    }

    public partial class PmParameter : PmElement, IParameter
    {
        public PmParameter(string id, PmElement parent)
            : base(ElementPath._ParameterIndicator, id, parent)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    public delegate void AttributeValueChangedEventHandler(object sender, IAttribute attribute);

    /// <summary>An attribute as its text.</summary>
    public partial interface IExtendedAttribute : IElement
    {
        string AsString();
    }

    public partial interface IAttribute : IExtendedAttribute
    {
        IDataType DataType { get; }
        event AttributeValueChangedEventHandler ValueChanged;
        bool AsBoolean();
        object AsObject();
    }

    /// <summary>An attribute holding one value of its data type.</summary>
    public partial class PmAttribute : PmElement, IAttribute
    {
        private object value;

        public PmAttribute(string id, PmElement parent, string dataTypeId, string initialValue)
            : base(ElementPath._AttributeIndicator, id, parent)
        {
            DataType = new PmDataType(dataTypeId);
            value = Convert(initialValue);
        }

        public IDataType DataType { get; private set; }
        public event AttributeValueChangedEventHandler ValueChanged;

        public object Value
        {
            get { return value; }
        }

        /// <summary>Converts a value, or its text, to this attribute's type.</summary>
        protected virtual object Convert(object source)
        {
            if (source == null)
            {
                return null;
            }
            switch (DataType.Id)
            {
                case "String":
                    return System.Convert.ToString(source, CultureInfo.InvariantCulture);
                case "Boolean":
                    return source is string ? bool.Parse((string)source) : System.Convert.ToBoolean(source, CultureInfo.InvariantCulture);
                default:
                    Type type = Type.GetType("System." + DataType.Id, true);
                    return source is string ? System.Convert.ChangeType(decimal.Parse((string)source, CultureInfo.InvariantCulture), type, CultureInfo.InvariantCulture)
                                            : System.Convert.ChangeType(source, type, CultureInfo.InvariantCulture);
            }
        }

        public virtual string AsString()
        {
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public bool AsBoolean()
        {
            return System.Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public object AsObject()
        {
            return value;
        }

        /// <summary>Takes the value converted to this attribute's type; raises ValueChanged when it changed.</summary>
        public bool ChangeFrom(object source, object newValue)
        {
            object converted = Convert(newValue);
            bool changed = !object.Equals(converted, value);
            value = converted;
            if (changed && ValueChanged != null)
            {
                ValueChanged(source, this);
            }
            return true;
        }
    }
}

namespace ParametersManager.Valorizations.Attributes
{
    /// <summary>An attribute of type String.</summary>
    public partial class StringAttribute : PmAttribute
    {
        public StringAttribute(string id, PmElement parent, string initialValue)
            : base(id, parent, "String", initialValue)
        {
        }
    }
}

namespace ParametersManager.Valorizations.Attributes.Enum
{
    /// <summary>An attribute whose value is one code of a list of named values.</summary>
    public partial class EnumAttribute<T> : PmAttribute
    {
        private readonly List<string> names;

        public EnumAttribute(string id, PmElement parent, IEnumerable<string> names, string initialValue)
            : base(id, parent, "Enum", names.ToList().IndexOf(initialValue).ToString(CultureInfo.InvariantCulture))
        {
            this.names = names.ToList();
        }

        /// <summary>A name of the list becomes its code; the code is held as a T.</summary>
        protected override object Convert(object source)
        {
            if (source is string && names != null && names.Contains((string)source))
            {
                source = names.IndexOf((string)source);
            }
            return source == null ? null : System.Convert.ChangeType(source is string ? decimal.Parse((string)source, CultureInfo.InvariantCulture) : source, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>The numeric value of a named code, -1 when the name is not one of the list.</summary>
        public int GetNumericValue(string name)
        {
            return names.IndexOf(name);
        }

        public override string AsString()
        {
            int code = System.Convert.ToInt32(AsObject(), CultureInfo.InvariantCulture);
            return names != null && code >= 0 && code < names.Count ? names[code] : base.AsString();
        }
    }
}

namespace ParametersManager.Architecture
{
    /// <summary>The port of a parameters manager: its models and any element by path.</summary>
    public partial interface IParametersManagerPort
    {
        IList<IModel> GetModels();
        IModel GetModel(string id);
        object GetElement(string path);
        IAttribute GetAttribute(string path);
    }

    /// <summary>A parameters manager brick of the host, holding its models.</summary>
    public partial class ParametersManagerBrick : IParametersManagerPort
    {
        private readonly List<PmModel> models = new List<PmModel>();

        public ParametersManagerBrick(string id)
        {
            PMId = id;
            parameterManagerPort = this;
        }

        public string PMId { get; private set; }
        public IParametersManagerPort parameterManagerPort { get; private set; }

        public IList<IModel> GetModels()
        {
            return models.Cast<IModel>().ToList();
        }

        public IModel GetModel(string id)
        {
            string node = id.Contains(ElementPath._TypeSeparator) ? id : ElementPath._CreateNode(ElementPath._ModelIndicator, id);
            return models.FirstOrDefault(m => m.Node == node);
        }

        public PmModel GetOrAddModel(string id)
        {
            PmModel model = (PmModel)GetModel(id);
            if (model == null)
            {
                model = new PmModel(id);
                models.Add(model);
            }
            return model;
        }

        public object GetElement(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            int separator = path.IndexOf(ElementPath._NodeSeparator, StringComparison.Ordinal);
            PmModel model = (PmModel)GetModel(separator < 0 ? path : path.Substring(0, separator));
            return model == null || separator < 0 ? model : model.Resolve(path.Substring(separator + 1));
        }

        public IAttribute GetAttribute(string path)
        {
            return GetElement(path) as IAttribute;
        }
    }

    /// <summary>
    /// Loads a data file into a parameters manager. Each line is an element path from its model,
    /// then its attributes as id:type=value (type Enum(A,B,...) for named codes), and, for a group,
    /// the paths of its parameters (from the model, or full), resolved once every line is loaded.
    /// </summary>
    public static class ParametersModelLoader
    {
        public static void Load(ParametersManagerBrick pm, string file)
        {
            List<Action> members = new List<Action>();
            foreach (string rawLine in File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
                {
                    continue;
                }
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                string[] nodes = words[0].Split(new[] { ElementPath._NodeSeparator }, StringSplitOptions.None);
                PmModel model = pm.GetOrAddModel(nodes[0].Substring(nodes[0].IndexOf('#') + 1));
                PmElement element = model;
                foreach (string node in nodes.Skip(1))
                {
                    element = element.Child(node) ?? Add(element, node);
                }
                foreach (string word in words.Skip(1))
                {
                    int colon = word.IndexOf(':');
                    if (colon < 0)
                    {
                        PmGroup group = (PmGroup)element;
                        string member = word.StartsWith(model.Node + ElementPath._NodeSeparator, StringComparison.Ordinal) ? word.Substring(model.Node.Length + 1) : word;
                        members.Add(() => group.AddParameter((IParameter)model.Resolve(member)));
                        continue;
                    }
                    int equal = word.IndexOf('=', colon);
                    string type = word.Substring(colon + 1, equal - colon - 1);
                    element.AddChild(CreateAttribute(word.Substring(0, colon), element, type, word.Substring(equal + 1)));
                }
            }
            members.ForEach(add => add());
        }

        private static PmElement Add(PmElement parent, string node)
        {
            string id = node.Substring(node.IndexOf('#') + 1);
            PmElement child;
            switch (node.Substring(0, node.IndexOf('#')))
            {
                case ElementPath._ConfigurationIndicator: child = new PmConfiguration(id, parent); break;
                case ElementPath._GroupIndicator: child = new PmGroup(id, parent); break;
                case ElementPath._ParameterIndicator: child = new PmParameter(id, parent); break;
                default: throw new InvalidDataException("unknown node " + node);
            }
            parent.AddChild(child);
            return child;
        }

        private static PmAttribute CreateAttribute(string id, PmElement parent, string type, string value)
        {
            value = value.Replace("%20", " ");
            if (type.StartsWith("Enum(", StringComparison.Ordinal))
            {
                return new UInt32EnumAttribute(id, parent, type.Substring(5, type.Length - 6).Split(','), value);
            }
            if (type == "UInt16")
            {
                return new UInt16Attribute(id, parent, value);
            }
            if (type == "Int16")
            {
                return new Int16Attribute(id, parent, value);
            }
            if (type == "String")
            {
                return new StringAttribute(id, parent, value);
            }
            if (type == "ListOfStrings")
            {
                return new ListOfStringsAttribute(id, parent, value);
            }
            return type == "Boolean" ? new BooleanAttribute(id, parent, value) : new PmAttribute(id, parent, type, value);
        }
    }
}

namespace Ps2ParametersManager
{
    using ParametersManager.Architecture;

    /// <summary>The drive's parameters manager brick.</summary>
    public partial class Ps2ParametersManagerBrick : ParametersManagerBrick
    {
        /// <summary>The drive's configurations.</summary>
        public enum eConfId
        {
            CONF0 = 0,
            CONF1 = 1,
            CONF2 = 2,
        }

        public Ps2ParametersManagerBrick(string id)
            : base(id)
        {
        }

        /// <summary>The numeric value of an enum code (its name) of the parameter's Value.</summary>
        public int GetNumericValueForEnumCode(string code, ParametersManager.Valorizations.Parameters.IParameter parameter)
        {
            return ((ParametersManager.Valorizations.Attributes.Enum.EnumAttribute<uint>)parameter.GetAttribute("Value")).GetNumericValue(code);
        }
    }
}
