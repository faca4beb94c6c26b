using System.Collections.Generic;

namespace Swift
{
    /// <summary>
    /// Components in the order added; a component joins in Add and leaves in Remove.
    /// </summary>
    public class ComponentContainer
    {
        public List<Component> All = new List<Component>();

        public T Get<T>() where T : Component
        {
            return All.Find(com => com is T) as T;
        }

        public Component GetByName(string name)
        {
            return All.Find(com => com.Name == name);
        }

        public void Add(Component com)
        {
            Add(com.Name, com);
        }

        public void Add(string name, Component com)
        {
            com.Name = name;
            // A Core keeps the container it owns.
            if (!(com is Core))
            {
                com.Container = this;
            }
            All.Add(com);
            com.OnAdded();
        }

        public Component Remove(string name)
        {
            Component com = GetByName(name);
            if (com == null)
            {
                return null;
            }

            All.Remove(com);
            com.OnRemoved();
            return com;
        }
    }
}
