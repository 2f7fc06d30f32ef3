// Часть заглушки движка Unity (stand-in for the Unity engine): атрибуты инспектора и компонентов.
using System;

namespace UnityEngine
{
    public class PropertyAttribute : Attribute
    {
    }

    public sealed class HeaderAttribute : PropertyAttribute
    {
        /// <summary>
        /// These constructors drop their arguments, while Unity's HeaderAttribute,
        /// TooltipAttribute, MinAttribute and RangeAttribute keep them in public fields such as
        /// header, tooltip, min and max.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    public sealed class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public sealed class MinAttribute : PropertyAttribute
    {
        public MinAttribute(float min)
        {
        }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public RangeAttribute(float min, float max)
        {
        }
    }

    public sealed class InspectorNameAttribute : PropertyAttribute
    {
        public InspectorNameAttribute(string displayName)
        {
        }
    }

    public sealed class HideInInspector : Attribute
    {
    }

    public sealed class SerializeField : Attribute
    {
    }

    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }

    public sealed class ExecuteAlways : Attribute
    {
    }

    public sealed class DisallowMultipleComponent : Attribute
    {
    }

    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type required;
        internal readonly Type alsoRequired;

        public RequireComponent(Type requiredComponent) => required = requiredComponent;

        public RequireComponent(Type requiredComponent, Type requiredComponent2)
        {
            required = requiredComponent;
            alsoRequired = requiredComponent2;
        }
    }
}
