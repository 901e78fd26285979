// Stand-in for the Reinforced.Typings attributes, which no registry serves here: markers only.
namespace Reinforced.Typings.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class TsInterfaceAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class TsPropertyAttribute : Attribute
    {
        public string Type { get; set; }
    }
}
