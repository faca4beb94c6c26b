/*
 * Base for parts that share one ComponentContainer; every lookup, add and remove call goes through
 * Container, so it has to be assigned before any of them runs. GetComponents filters Container.All
 * itself, while the other members delegate directly. OnAdded, OnRemoved, Close and Clear are empty
 * hooks for subclasses to override.
 */
using System.Collections.Generic;
 
namespace Swift { 
	/// <summary>
	/// 抽象的组件
	/// </summary>
	public class Component
	{
		#region ICore 成员

		protected string name;
		public string Name { get { return name; } set { name = value; } }

		public ComponentContainer Container { get; set; }

		#region 查找组件
		/// <summary>
		/// Returns each entry of Container.All that is a T, in list order. Null entries fail the is
		/// test, and no match yields an empty array.
		/// </summary>
		public T[] GetComponents<T>() where T : class
		{
		
			List<Component> list = Container.All;
			
			List<T> ret = new List<T>();
			
			for (int i = 0; i < list.Count; ++i)
			{
			
				Component com = list[i];
				
				if (com is T)
				{
				
					ret.Add(com as T);
				
				}
			
			}
		
			return ret.ToArray();
		
		}
		
		public T GetComponent<T>() where T : Component 
		{ 
		
			return Container.Get<T>(); 
		
		}
		
		/// <summary>
		/// Yields null when the lookup result is null or is not a T.
		/// </summary>
		public T GetComponent<T>(string componentName) where T : class
		{
		
			Component com = Container.GetByName(componentName);
			
			if (com is T)
			{
			
				return com as T;
			
			}
			
			return null;
		
		}
		
		public Component GetComponent(string componentName)
		{
		
			return Container.GetByName(componentName);
		
		}
		
		
		#endregion
		
		#region 添加组件
		
		public void AddComponent(Component com)
		{
		
			Container.Add(com);
		
		}
		
		public void AddComponent(string name, Component com)
		{
		
			Container.Add(name, com);
		
		}
		#endregion
		
		#region 移除组件
		
		public Component RemoveComponent(string componentName)
		{
		
			return Container.Remove(componentName);
		
		}
		
		#endregion

		public virtual void  OnAdded() { }
		public virtual void OnRemoved() { }
		
		#region ICloseable 成员
		
		public virtual void Close() { }
		
		public virtual void Clear() { }

		#endregion

		#endregion
	 
	}	
	
}
