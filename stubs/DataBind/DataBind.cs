// Stand-in for the data-binding library (see README.md): data contexts, properties that notify when their value changes, holders and setters.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Slash.Unity.DataBind.Core.Data
{
    /// <summary>Base of the data contexts. No public members of its own: contexts are written by XmlSerializer.</summary>
    public class Context
    {
    }

    public class Property<T>
    {
        private T value;

        /// <summary>Fired after Value changed to a different value.</summary>
        public event Action ValueChanged;

        public T Value
        {
            get { return this.value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                {
                    return;
                }
                this.value = value;
                Action handler = this.ValueChanged;
                if (handler != null)
                {
                    handler();
                }
            }
        }
    }
}

namespace Slash.Unity.DataBind.Core.Presentation
{
    /// <summary>
    /// Holds the data context of its game object. Set up in a scene with a context type, it makes a new context of
    /// that type when it wakes.
    /// </summary>
    public class ContextHolder : MonoBehaviour
    {
        private object context;

        /// <summary>The scene's setting: full name of the context type to create on Awake.</summary>
        public string ContextType;

        private void Awake()
        {
            if (this.context == null && !string.IsNullOrEmpty(this.ContextType))
            {
                this.context = Activator.CreateInstance(AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(this.ContextType)).First(t => t != null));
            }
        }

        public object Context
        {
            get { return this.context; }
            set { this.context = value; }
        }
    }
}

namespace Slash.Unity.DataBind.Foundation.Setters
{
    /// <summary>Sets a value on the Target component whenever the bound data value changes.</summary>
    public abstract class ComponentSingleSetter<TComponent, TData> : MonoBehaviour where TComponent : Component
    {
        public TComponent Target;

        protected abstract void OnValueChanged(TData newValue);
    }
}

namespace Slash.Unity.DataBind.Core.Utils
{
    public static class EnumExtensions
    {
        /// <summary>True if every flag of option is set in value.</summary>
        public static bool IsOptionSet(Enum value, Enum option)
        {
            long flags = Convert.ToInt64(option);
            return (Convert.ToInt64(value) & flags) == flags;
        }

        /// <summary>True if at least one flag of option is set in value.</summary>
        public static bool AnyOptionSet(Enum value, Enum option)
        {
            return (Convert.ToInt64(value) & Convert.ToInt64(option)) != 0;
        }
    }
}
